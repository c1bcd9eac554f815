/*
 * Discovers report tables from the entry point schema's imports through a shared TaxonomyStore,
 * which resolves paths and reads document text. LoadEntrypointTableLabels builds the code-to-label
 * map that CandidateTableCodes, ReportedTableCodes and BuildDisplayTitle then consume, so it runs
 * first. FindRendDocument locates a table's rendering file, first under the entry point's scope
 * and then anywhere. LoadDimensionDefaults reads dimension-default arcs from dim-def linkbases and
 * turns both ends into names via HrefToClark, which caches each parsed schema.
 */
using System.Text.Json;
using ObbeRa;
using System.Xml.Linq;

namespace Penguin.Rendering;

/// <summary>Table discovery from entry point schemaRef imports.</summary>
internal static class RenderTableDiscovery
{
    /// <summary>
    /// Loads table codes and labels from the entry point schemaRef imports.
    /// </summary>
    internal static Dictionary<string, string> LoadEntrypointTableLabels(
        TaxonomyStore store,
        string schemaRef,
        List<Diagnostic> diagnostics)
    {
        // Keys are case-insensitive, and an unresolvable schemaRef yields an empty map.
        var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entry = store.ResolveUrl(schemaRef);
        if (entry is null) return labels;

        // Any read, parse or path failure becomes one warning diagnostic, and labels gathered
        // before the failure are still returned.
        try
        {
            var doc = XDocument.Parse(store.ReadText(entry), LoadOptions.PreserveWhitespace);
            foreach (var imp in doc.Descendants().Where(e => e.Name.LocalName == "import"))
            {
                var loc = imp.Attribute("schemaLocation")?.Value ?? "";
                if (!loc.Contains("/tab/", StringComparison.Ordinal)
                    && !loc.Contains("../tab/", StringComparison.Ordinal))
                {
                    continue;
                }

                var tabDoc = store.ResolveRelative(entry, loc);
                if (tabDoc is null) continue;

                // For example, ".../tab/f_01.01/f_01.01.xsd" gives code "F_01.01".
                var code = TableCodeFromPath(tabDoc.Path);
                // Drops the last four characters, the ".xsd" extension, so the label linkbase
                // "f_01.01-lab-en.xml" is looked for beside the schema in the same package.
                var basePath = tabDoc.Path[..^4];
                var labPath = basePath + "-lab-en.xml";
                var label = "";
                var labDoc = new TaxonomyStore.ResolvedDocument(tabDoc.PackageIndex, labPath);
                if (store.Contains(labDoc))
                {
                    // Only the rendering file's name is kept, because locator hrefs in the label
                    // linkbase are matched by substring.
                    var rendPath = Path.GetFileName(basePath) + "-rend.xml";
                    label = ParseTableTitle(store.ReadText(labDoc), rendPath, code);
                }

                // An empty or missing title falls back to the code, and a repeated code overwrites
                // the earlier entry.
                labels[code] = label.Length > 0 ? label : code;
            }
        }
        catch (Exception e)
        {
            diagnostics.Add(new Diagnostic
            {
                Severity = Severity.Warning,
                Code = "render.entrypoint",
                Message = e.Message,
            });
        }

        return labels;
    }

    /// <summary>Reads the table title from the label linkbase of the table's rendering file.</summary>
    private static string ParseTableTitle(string xml, string rendFile, string tableCode)
    {
        // Works in three passes: locators pointing into the rendering file map an xlink label to
        // an href fragment, label resources map an xlink label to role and text, and arcs join the
        // two.
        var locMap = new Dictionary<string, string>();
        var labels = new Dictionary<string, (string Role, string Text)>();
        var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        foreach (var loc in doc.Descendants().Where(e => e.Name.LocalName == "loc"))
        {
            var label = RenderNameUtils.Xlink(loc, "label");
            var href = RenderNameUtils.Xlink(loc, "href");
            if (href.Contains(rendFile, StringComparison.OrdinalIgnoreCase) && href.Contains('#'))
            {
                // When several locators share a label, the last one wins.
                locMap[label] = href[(href.IndexOf('#') + 1)..];
            }
        }

        foreach (var l in doc.Descendants().Where(e => e.Name.LocalName == "label"))
        {
            labels[RenderNameUtils.Xlink(l, "label")] =
                (RenderNameUtils.Xlink(l, "role"), l.Value.Trim());
        }

        foreach (var arc in doc.Descendants().Where(e => e.Name.LocalName == "arc"))
        {
            if (!locMap.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out var loc)
                || !labels.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var label))
            {
                continue;
            }

            // Only fragments starting with "eba_t" whose role ends in "/label" count, and the
            // first qualifying arc in document order decides the title.
            if (loc.StartsWith("eba_t", StringComparison.Ordinal)
                && label.Role.EndsWith("/label", StringComparison.Ordinal))
            {
                return label.Text;
            }
        }

        return tableCode;
    }

    /// <summary>
    /// Tables in order: reported tableCodes first (with their nested entry-point tables),
    /// then all other entry-point tables.
    /// </summary>
    internal static List<string> CandidateTableCodes(
        List<string> filedCodes,
        Dictionary<string, string> tableLabels)
    {
        // The seen set is case-insensitive, so a code reached twice keeps its first position.
        var ordered = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in filedCodes)
        {
            foreach (var candidate in CandidateCodesForIndicator(code, tableLabels))
            {
                if (seen.Add(candidate)) ordered.Add(candidate);
            }
        }

        // Remaining entry-point tables follow in the dictionary's enumeration order.
        foreach (var code in tableLabels.Keys)
        {
            if (seen.Add(code)) ordered.Add(code);
        }

        return ordered;
    }

    /// <summary>
    /// Cell tableCode plus entry-point tables nested under it
    /// (e.g. F_08.02.b covers F_08.02.b.1). Not the whole prefix family.
    /// </summary>
    private static IEnumerable<string> CandidateCodesForIndicator(
        string code,
        Dictionary<string, string> tableLabels)
    {
        // For code "F_08.02.b" with keys F_08.02.b, F_08.02.b.1 and F_08.02.bx, this yields
        // F_08.02.b and then F_08.02.b.1. The dot in the prefix excludes F_08.02.bx.
        if (code.Length == 0) yield break;
        // The code itself is yielded only when it is an entry-point table.
        if (tableLabels.ContainsKey(code)) yield return code;

        var prefix = code + ".";
        foreach (var key in tableLabels.Keys
                     .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                     .OrderBy(k => k, RenderedTableCodeComparer.Instance))
        {
            yield return key;
        }
    }

    /// <summary>
    /// Validation/reporting tables: reported codes plus CandidateCodesForIndicator only.
    /// </summary>
    internal static HashSet<string> ReportedTableCodes(
        List<string> filedCodes,
        Dictionary<string, string> tableLabels)
    {
        var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in filedCodes)
        {
            // Unlike CandidateTableCodes, a filed code is kept even when no entry-point table has
            // that code.
            if (code.Length > 0) reported.Add(code);
            foreach (var candidate in CandidateCodesForIndicator(code, tableLabels))
            {
                reported.Add(candidate);
            }
        }

        return reported;
    }

    internal static TaxonomyStore.ResolvedDocument? FindRendDocument(
        TaxonomyStore store,
        string schemaRef,
        string tableCode)
    {
        // For entry path "x/fws/mod/a.xsd" the search suffix becomes
        // "x/fws/tab/f_01.01/f_01.01-rend.xml", with the code lowercased.
        var entry = store.ResolveUrl(schemaRef);
        if (entry is not null)
        {
            var prefix = ScopePrefix(entry.Path);
            var searchPath = prefix + "tab/" + tableCode.ToLowerInvariant() + "/"
                             + tableCode.ToLowerInvariant() + "-rend.xml";
            // Whichever matching document the store yields first is used.
            var found = store.DocumentsEndingWith(searchPath.Replace('\\', '/')).FirstOrDefault();
            if (found is not null) return found;
        }

        // Fallback with no scope: any rendering file with this code in a matching folder.
        var suffix = "/" + tableCode.ToLowerInvariant() + "/"
                          + tableCode.ToLowerInvariant() + "-rend.xml";
        return store.DocumentsEndingWith(suffix).FirstOrDefault();
    }

    private static string ScopePrefix(string schemaPath)
    {
        // Keeps everything up to and including the slash before the last "/mod/", or nothing when
        // there is none.
        var idx = schemaPath.LastIndexOf("/mod/", StringComparison.OrdinalIgnoreCase);
        return idx < 0 ? "" : schemaPath[..(idx + 1)];
    }

    internal static Dictionary<string, string> LoadDimensionDefaults(TaxonomyStore store)
    {
        // Maps dimension names to default member names, and the first default found across files
        // wins. The schema cache is shared across all files.
        var defaults = new Dictionary<string, string>(StringComparer.Ordinal);
        var typedDims = new Dictionary<string, (string Ns, Dictionary<string, string> Names)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var file in store.DocumentsEndingWith("dim-def.xml"))
        {
            XDocument doc;
            // Unreadable or malformed files are skipped silently.
            try
            {
                doc = XDocument.Parse(store.ReadText(file), LoadOptions.PreserveWhitespace);
            }
            catch
            {
                continue;
            }

            // A locator label names a locator within its own extended link, so locators are keyed
            // by link and label.
            var locs = doc.Descendants()
                .Where(e => e.Name.LocalName == "loc")
                .Select(e => new { Link = e.Parent, Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
                .Where(e => e.Label.Length > 0 && e.Href.Length > 0)
                .ToDictionary(e => (e.Link, e.Label), e => e.Href);

            // Arcs are selected by arcrole alone, whatever their element name.
            foreach (var arc in doc.Descendants()
                         .Where(e => RenderNameUtils.Xlink(e, "arcrole")
                                     == "http://xbrl.org/int/dim/arcrole/dimension-default"))
            {
                if (!locs.TryGetValue((arc.Parent, RenderNameUtils.Xlink(arc, "from")), out var fromHref)
                    || !locs.TryGetValue((arc.Parent, RenderNameUtils.Xlink(arc, "to")), out var toHref))
                {
                    continue;
                }

                var dimClark = HrefToClark(store, file, fromHref, typedDims);
                var memberClark = HrefToClark(store, file, toHref, typedDims);
                if (dimClark.Length > 0 && memberClark.Length > 0)
                {
                    defaults.TryAdd(dimClark, memberClark);
                }
            }
        }

        return defaults;
    }

    private static string HrefToClark(
        TaxonomyStore store,
        TaxonomyStore.ResolvedDocument baseDoc,
        string href,
        Dictionary<string, (string Ns, Dictionary<string, string> Names)> cache)
    {
        // The part after the last '#' is an element id. The file part is resolved relative to the
        // linkbase, and a missing '#' or an unresolved file gives "".
        var hash = href.LastIndexOf('#');
        if (hash < 0) return "";
        var file = href[..hash];
        var fragment = href[(hash + 1)..];
        var doc = store.ResolveRelative(baseDoc, file);
        if (doc is null) return "";

        // Cache key combines package index and path, so equal paths in different packages are
        // parsed separately.
        var key = doc.PackageIndex + ":" + doc.Path;
        if (!cache.TryGetValue(key, out var cached))
        {
            try
            {
                var xdoc = XDocument.Parse(store.ReadText(doc), LoadOptions.PreserveWhitespace);
                var ns = xdoc.Root?.Attribute("targetNamespace")?.Value ?? "";
                var names = xdoc.Descendants(XName.Get("element", "http://www.w3.org/2001/XMLSchema"))
                    .Where(e => e.Attribute("id") is not null && e.Attribute("name") is not null)
                    .ToDictionary(e => e.Attribute("id")!.Value, e => e.Attribute("name")!.Value, StringComparer.Ordinal);
                cached = (ns, names);
            }
            catch
            {
                // A failed parse is cached with an empty namespace, so every later href into that
                // schema returns "" without reparsing.
                cached = ("", new Dictionary<string, string>());
            }

            cache[key] = cached;
        }

        if (cached.Ns.Length == 0) return "";
        // The id is mapped to the element's name, and the fragment itself is used when no element
        // has that id.
        var localName = cached.Names.GetValueOrDefault(fragment, fragment);
        return RenderNameUtils.Clark(cached.Ns, localName);
    }

    /// <summary>
    /// Strips a leading "code:" table prefix from a table label.
    /// </summary>
    internal static string CleanTableLabel(string label, string code)
    {
        // For "F_01.01: Balance sheet" with code "F_01.01", returns "Balance sheet". The prefix
        // test ignores case.
        if (code.Length > 0 && label.StartsWith(code + ":", StringComparison.OrdinalIgnoreCase))
            return label[(code.Length + 1)..].Trim();
        return label;
    }

    internal static string BuildDisplayTitle(string tableCode, Dictionary<string, string> tableLabels)
    {
        // An unknown code uses itself as the label, giving "F_01.01 - F_01.01". Only a label that
        // is exactly "code:" cleans to empty and leaves the bare code.
        var clean = CleanTableLabel(tableLabels.GetValueOrDefault(tableCode, tableCode), tableCode);
        return clean.Length > 0 ? tableCode + " - " + clean : tableCode;
    }

    private static string TableCodeFromPath(string path)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        // Only the first character is uppercased, and the rest keeps its case.
        return name.Length == 0 ? name : char.ToUpperInvariant(name[0]) + name[1..];
    }


    /// <summary>
    /// Uses the same comparer that orders nested codes in CandidateCodesForIndicator.
    /// </summary>
    private static int CompareTableCodes(string left, string right) =>
        RenderedTableCodeComparer.Instance.Compare(left, right);
}
