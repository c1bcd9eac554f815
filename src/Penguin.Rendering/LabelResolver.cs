/*
 * Builds lookup tables of display labels from the store's English label documents, plus Dutch ones
 * when preferred, and resolves qualified names to those labels. The constructor hands each
 * matching document to LoadLabels, which joins locators, label resources and arcs, and AddLabel
 * stores each label in the two dictionaries. Lookup tries scope-qualified keys first, built from a
 * Clark namespace or a prefix, then the bare local name, and finally returns the name itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObbeRa;

namespace Penguin.Rendering;

public sealed class LabelResolver
{
    /// <summary>
    /// Keyed both by the local name from LabelIdToLocal and by the full locator fragment.
    /// </summary>
    private readonly Dictionary<string, string> labelsByLocal = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed as scope + "_" + local, where scope is the label document's parent directory name.
    /// </summary>
    private readonly Dictionary<string, string> labelsByDomainLocal = new(StringComparer.Ordinal);

    public LabelResolver(TaxonomyStore store, bool preferDutchLabels = false, bool dictionaryLabelsOnly = false)
    {
        // English is loaded first; Dutch documents then load with overwrite set, so their labels
        // replace English ones for the same keys.
        string[] suffixes = preferDutchLabels ? ["-lab-en.xml", "-lab-nl.xml"] : ["-lab-en.xml"];
        foreach (var suffix in suffixes)
        foreach (var document in store.DocumentsEndingWith(suffix))
        {
            if (dictionaryLabelsOnly && !IsDictionaryLabelDocument(document.Path))
                continue;
            // A document that fails to read or parse, including one with duplicate xlink:label
            // values, is skipped, and labels already loaded are kept.
            try
            {
                // For ".../dom/ca/x-lab-en.xml" the scope is "ca"; a path with no directory gives
                // an empty scope, so no scoped entries are added.
                LoadLabels(store.ReadText(document), Path.GetFileName(Path.GetDirectoryName(document.Path) ?? ""), preferDutchLabels && suffix == "-lab-nl.xml");
            }
            catch { }
        }
    }

    /// <summary>
    /// All three kinds of name resolve through the same tables.
    /// </summary>
    public string Metric(string qname) => Lookup(qname);
    public string Member(string qname) => Lookup(qname);
    public string Dimension(string qname) => Lookup(qname);

    private string Lookup(string qname)
    {
        string local = RenderNameUtils.LocalPart(qname);
        // A Clark name "{namespace}local" gets its scopes from the namespace.
        if (qname.StartsWith("{", StringComparison.Ordinal))
        {
            foreach (var scope in ClarkScopes(qname))
            {
                if (labelsByDomainLocal.TryGetValue(scope + "_" + local, out string? scopedLabel))
                    return scopedLabel;
            }
        }
        if (qname.Contains(':'))
        {
            // The prefix is everything before the first colon.
            string prefix = qname.Split(new[] { ':' }, 2)[0];
            foreach (var scope in PrefixScopes(prefix))
            {
                if (labelsByDomainLocal.TryGetValue(scope + "_" + local, out string? scopedLabel))
                    return scopedLabel;
            }
        }
        // With no label found, the local part is returned, or the whole qname if the local part is
        // empty.
        return labelsByLocal.TryGetValue(local, out string? label) ? label : (local.Length == 0 ? qname : local);
    }

    /// <summary>Maps a resolved Clark name's dict/dom namespace segment to lowercase domain tokens for label scoping.</summary>
    private static IEnumerable<string> ClarkScopes(string clarkName)
    {
        int end = clarkName.IndexOf('}');
        // No closing brace, or an empty "{}" namespace, gives no scope.
        if (end <= 1)
            yield break;
        string ns = clarkName[1..end];
        if (ns.Contains("/dict/dim", StringComparison.OrdinalIgnoreCase))
        {
            yield return "dim";
            yield break;
        }

        const string domainMarker = "/dict/dom/";
        int domainIndex = ns.IndexOf(domainMarker, StringComparison.OrdinalIgnoreCase);
        if (domainIndex < 0)
            yield break;
        // A namespace ending "/dict/dom/CA/" yields "ca".
        string domain = ns[(domainIndex + domainMarker.Length)..].Trim('/');
        if (domain.Length > 0)
            yield return domain.ToLowerInvariant();
    }

    /// <summary>
    /// Scopes go from most to least specific: "eba_x_CA" yields "eba_x_CA", then "x_ca", then "ca".
    /// </summary>
    private static IEnumerable<string> PrefixScopes(string prefix)
    {
        yield return prefix;
        if (prefix.StartsWith("eba_", StringComparison.OrdinalIgnoreCase))
        {
            string tail = prefix["eba_".Length..];
            if (tail.Length == 0)
                yield break;
            yield return tail.ToLowerInvariant();
            int underscore = tail.LastIndexOf('_');
            if (underscore >= 0 && underscore < tail.Length - 1)
                yield return tail[(underscore + 1)..].ToLowerInvariant();
            yield break;
        }

        if (prefix.StartsWith("dnb_", StringComparison.OrdinalIgnoreCase))
        {
            string tail = prefix["dnb_".Length..];
            if (tail.Length == 0)
                yield break;
            // Unlike the eba_ case, this tail keeps its original case.
            yield return tail;
            int underscore = tail.LastIndexOf('_');
            if (underscore >= 0 && underscore < tail.Length - 1)
                yield return tail[(underscore + 1)..].ToLowerInvariant();
            yield break;
        }

        if (prefix.StartsWith("s2c_", StringComparison.OrdinalIgnoreCase))
        {
            string tail = prefix["s2c_".Length..];
            if (tail.Length > 0)
                yield return tail.ToLowerInvariant();
        }
    }

    private static bool IsDictionaryLabelDocument(string path)
    {
        // Backslashes are normalized so Windows-style paths also match "/dict/".
        string normalized = path.Replace('\\', '/');
        return normalized.Contains("/dict/", StringComparison.OrdinalIgnoreCase);
    }

    private void LoadLabels(string xml, string scope, bool overwrite)
    {
        var doc = System.Xml.Linq.XDocument.Parse(xml, System.Xml.Linq.LoadOptions.PreserveWhitespace);
        // Maps each locator's xlink:label to the href fragment after '#'.
        var locs = doc.Descendants().Where(e => e.Name.LocalName == "loc")
            .Select(e => (Label: RenderNameUtils.Xlink(e, "label"), Href: RenderNameUtils.Xlink(e, "href")))
            .Where(e => e.Label.Length > 0 && e.Href.Contains('#'))
            .ToDictionary(e => e.Label, e => e.Href[(e.Href.IndexOf('#') + 1)..], StringComparer.Ordinal);
        // Only the standard label role from either namespace is accepted.
        var labelTexts = doc.Descendants().Where(e => e.Name.LocalName == "label" &&
                (RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2003/role/label" || RenderNameUtils.Xlink(e, "role") == "http://www.xbrl.org/2008/role/label") &&
                RenderNameUtils.Xlink(e, "label").Length > 0)
            .ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => e.Value.Trim(), StringComparer.Ordinal);
        // Arcs are matched by element name "arc" or any name ending in "Arc".
        foreach (var arc in doc.Descendants().Where(e => e.Name.LocalName == "arc" || e.Name.LocalName.EndsWith("Arc", StringComparison.Ordinal)))
        {
            if (!locs.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out string? target) || !labelTexts.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out string? text)) continue;
            string local = LabelIdToLocal(target);
            if (local.Length == 0) continue;
            AddLabel(labelsByLocal, local, text, overwrite);
            // Also stored under the full fragment so a full id can be looked up directly.
            AddLabel(labelsByLocal, target, text, overwrite);
            if (scope.Length > 0)
                AddLabel(labelsByDomainLocal, scope + "_" + local, text, overwrite);
        }
    }

    private static void AddLabel(Dictionary<string, string> dictionary, string key, string text, bool overwrite)
    {
        if (key.Length == 0 || text.Length == 0) return;
        // Without overwrite, a longer text replaces an existing label, and so does any text
        // replacing a label that merely equals its key: "Assets" gives way to "Total assets".
        if (!overwrite && dictionary.TryGetValue(key, out string? old) && !old.Equals(key, StringComparison.OrdinalIgnoreCase) && text.Length <= old.Length)
            return;
        dictionary[key] = text;
    }

    private static string LabelIdToLocal(string id)
    {
        // An id such as "dnb_abc" loses only the "dnb_" prefix.
        if (id.StartsWith("dnb_", StringComparison.Ordinal) && id.Length > "dnb_".Length)
            return id["dnb_".Length..];
        // Takes the last letter-led alphanumeric run, dropping a numeric suffix: "eba_ei123_45"
        // gives "ei123".
        var match = System.Text.RegularExpressions.Regex.Match(id, "([A-Za-z][A-Za-z0-9]*?)(?:_\\d+)?$");
        return match.Success ? match.Groups[1].Value : id;
    }
}
