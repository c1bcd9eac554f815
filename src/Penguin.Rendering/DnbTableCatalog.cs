/*
 * Reads the table tree of a taxonomy's presentation linkbase and answers questions about ordering,
 * grouping and titles for its tables. Load derives the "-pre.xml" file from the entry schema and
 * returns null when no catalog can be built. LoadFromPresentation finds the root of the
 * group-table arcs, and Visit walks that tree depth first. For each table it records the group,
 * the position and a label read from label files beside the table's rendering file. The
 * constructor's lookups then serve CandidateTableCodes, ReportedTableCodes, DisplayTitle and
 * OrderIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using ObbeRa;

namespace Penguin.Rendering;

/// <summary>
/// DNB-specific table catalog derived from the taxonomy's published presentation linkbase.
/// </summary>
internal sealed class DnbTableCatalog
{
    /// <summary>
    /// GroupCode is the code of the nearest enclosing table group. TitleGroupCode holds that code
    /// only on the group's first table, so titles show it once. Order is the 0-based pre-order
    /// position from the walk.
    /// </summary>
    internal sealed class DnbTableInfo
    {
        public string Code { get; init; } = "";
        public string GroupCode { get; init; } = "";
        public string Label { get; init; } = "";
        public string TitleGroupCode { get; init; } = "";
        public int Order { get; init; }
    }

    private readonly List<DnbTableInfo> orderedTables;
    private readonly Dictionary<string, DnbTableInfo> byCode;

    private DnbTableCatalog(List<DnbTableInfo> orderedTables)
    {
        this.orderedTables = orderedTables;
        // ToDictionary throws on codes that are equal ignoring case. Because the constructor runs
        // inside Load's try, such input ends as a warning and no catalog.
        byCode = orderedTables.ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);
        TableLabels = orderedTables.ToDictionary(
            t => t.Code,
            t => t.Label.Length == 0 ? t.Code : t.Label,
            StringComparer.OrdinalIgnoreCase);
    }

    public Dictionary<string, string> TableLabels { get; }

    public static DnbTableCatalog? Load(TaxonomyStore store, string schemaRef, List<Diagnostic> diagnostics)
    {
        var entry = store.ResolveUrl(schemaRef);
        // The presentation file sits beside the schema: "dir/abc.xsd" gives "dir/abc-pre.xml" in
        // the same package.
        if (entry == null || !entry.Path.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)) return null;
        var pre = new TaxonomyStore.ResolvedDocument(entry.PackageIndex,
            entry.Path[..^".xsd".Length] + "-pre.xml");
        if (!store.Contains(pre)) return null;
        // Any exception while parsing or building becomes a render.dnb.catalog warning and a null
        // result.
        try { return LoadFromPresentation(store, pre); }
        catch (Exception ex)
        {
            diagnostics.Add(new Diagnostic { Severity = Severity.Warning, Code = "render.dnb.catalog", Message = ex.Message });
            return null;
        }
    }

    /// <summary>
    /// Known tables keep catalog order and are limited to reported ones unless includeUnreported is
    /// set. Filed codes not yet present, compared ignoring case, are then appended in filed order.
    /// A filed group code is therefore both expanded into its tables and appended itself.
    /// </summary>
    public List<string> CandidateTableCodes(List<string> filedCodes, bool includeUnreported)
    {
        var reported = ReportedTableCodes(filedCodes);
        List<string> result = orderedTables
            .Where(t => includeUnreported || reported.Contains(t.Code))
            .Select(t => t.Code)
            .ToList();
        foreach (string filed in filedCodes)
            if (filed.Length > 0 && !result.Contains(filed, StringComparer.OrdinalIgnoreCase))
                result.Add(filed);
        return result;
    }

    public HashSet<string> ReportedTableCodes(List<string> filedCodes)
    {
        HashSet<string> reported = new(StringComparer.OrdinalIgnoreCase);
        // A filed code counts as reported itself, plus its catalog casing when it names a table,
        // plus every table of the group it names. Filed "g1" with tables A and B in group G1
        // yields g1, A and B.
        foreach (string filed in filedCodes.Where(f => f.Length > 0))
        {
            reported.Add(filed);
            if (byCode.TryGetValue(filed, out DnbTableInfo? concrete)) reported.Add(concrete.Code);
            foreach (DnbTableInfo groupTable in orderedTables.Where(t =>
                t.GroupCode.Equals(filed, StringComparison.OrdinalIgnoreCase)))
                reported.Add(groupTable.Code);
        }
        return reported;
    }

    public string DisplayTitle(string tableCode)
    {
        // Codes outside the catalog fall back to the shared title builder, using this catalog's
        // labels.
        if (!byCode.TryGetValue(tableCode, out DnbTableInfo? info))
            return RenderTableDiscovery.BuildDisplayTitle(tableCode, TableLabels);
        // For group G1 holding A then B, the titles read "A(G1) - label" and "B - label".
        string group = info.TitleGroupCode.Length == 0 ? "" : $"({info.TitleGroupCode})";
        string label = info.Label.Length == 0 ? info.Code : info.Label;
        return $"{info.Code}{group} - {label}";
    }

    /// <summary>
    /// Unknown codes get int.MaxValue, so they sort after every catalog table.
    /// </summary>
    public int OrderIndex(string tableCode) => byCode.TryGetValue(tableCode, out DnbTableInfo? info)
        ? info.Order : int.MaxValue;

    private static DnbTableCatalog? LoadFromPresentation(TaxonomyStore store, TaxonomyStore.ResolvedDocument preDoc)
    {
        XDocument doc = XDocument.Parse(store.ReadText(preDoc), LoadOptions.PreserveWhitespace);
        // Maps each locator's xlink:label to the href of its first occurrence, and drops locators
        // that lack either attribute.
        Dictionary<string, string> locs = doc.Descendants()
            .Where(e => e.Name.LocalName == "loc")
            .Select(e => (Label: RenderNameUtils.Xlink(e, "label"), Href: RenderNameUtils.Xlink(e, "href")))
            .Where(e => e.Label.Length > 0 && e.Href.Length > 0)
            .GroupBy(e => e.Label, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().Href, StringComparer.Ordinal);
        Dictionary<string, List<(string To, double Order)>> children =
            new(StringComparer.Ordinal);
        HashSet<string> incoming = new(StringComparer.Ordinal);
        foreach (XElement arc in doc.Descendants().Where(e =>
            RenderNameUtils.Xlink(e, "arcrole") == "http://www.eurofiling.info/xbrl/arcrole/group-table"))
        {
            string from = RenderNameUtils.Xlink(arc, "from");
            string to = RenderNameUtils.Xlink(arc, "to");
            if (from.Length == 0 || to.Length == 0) continue;
            if (!children.TryGetValue(from, out List<(string To, double Order)>? edges))
                children[from] = edges = [];
            // Passes the arc's 1-based position among its parent's arcs as the fallback order
            // value.
            edges.Add((to, RenderNameUtils.DoubleAttr(arc, "order", edges.Count + 1)));
            incoming.Add(to);
        }

        // The root is the first parent label that no arc points to. If every parent is also a
        // child, the first parent enumerated is taken instead.
        string? root = children.Keys.FirstOrDefault(k => !incoming.Contains(k)) ?? children.Keys.FirstOrDefault();
        if (root == null) return null;
        List<DnbTableInfo> ordered = [];
        HashSet<string> titleGroupSeen = new(StringComparer.OrdinalIgnoreCase);
        Visit(root, "", ordered, titleGroupSeen, locs, children, store, preDoc, new HashSet<string>(StringComparer.Ordinal));
        return ordered.Count == 0 ? null : new DnbTableCatalog(ordered);
    }

    private static void Visit(string label, string currentGroup, List<DnbTableInfo> ordered, HashSet<string> titleGroupSeen,
        Dictionary<string, string> locs, Dictionary<string, List<(string To, double Order)>> children, TaxonomyStore store,
        TaxonomyStore.ResolvedDocument preDoc, HashSet<string> path)
    {
        string href = locs.GetValueOrDefault(label, "");
        string fragment = Fragment(href);
        string effectiveGroup = currentGroup;
        // The dnb_tg test must come first, because group fragments also start with dnb_t. A group
        // node sets the group only for its own subtree. A table also needs its locator to point
        // into a -rend.xml file, and the fragment "dnb_tA01" gives code A01.
        if (fragment.StartsWith("dnb_tg", StringComparison.Ordinal))
            effectiveGroup = fragment["dnb_tg".Length..];
        else if (fragment.StartsWith("dnb_t", StringComparison.Ordinal) &&
                 href.Contains("-rend.xml", StringComparison.OrdinalIgnoreCase))
        {
            string code = fragment["dnb_t".Length..];
            // HashSet.Add is true only for the group's first table, so later tables get no title
            // group.
            string titleGroup = effectiveGroup.Length > 0 && titleGroupSeen.Add(effectiveGroup) ? effectiveGroup : "";
            ordered.Add(new DnbTableInfo
            {
                Code = code,
                GroupCode = effectiveGroup,
                Label = LoadTableLabel(store, preDoc, href, fragment),
                TitleGroupCode = titleGroup,
                Order = ordered.Count
            });
        }

        if (!children.TryGetValue(label, out List<(string To, double Order)>? edges)) return;
        // Sorting by order and then by label keeps sibling order stable when two arcs share the
        // same order value. An arc back to a label on the path from the root closes a cycle and is
        // not followed.
        path.Add(label);
        foreach ((string To, _) in edges.OrderBy(c => c.Order).ThenBy(c => c.To, StringComparer.Ordinal))
            if (!path.Contains(To)) Visit(To, effectiveGroup, ordered, titleGroupSeen, locs, children, store, preDoc, path);
        // Removing the label on return limits the cycle check to the current path. As a result, a
        // table reachable through two parents is recorded twice.
        path.Remove(label);
    }

    private static string LoadTableLabel(TaxonomyStore store, TaxonomyStore.ResolvedDocument preDoc, string href,
        string targetId)
    {
        // Takes the document part of the href, relative to the presentation file; a bare fragment
        // yields no label.
        string rel = href.Contains('#') ? href[..href.IndexOf('#')] : href;
        if (rel.Length == 0) return "";
        TaxonomyStore.ResolvedDocument? rendDoc = store.ResolveRelative(preDoc, rel);
        if (rendDoc == null || !rendDoc.Path.EndsWith("-rend.xml", StringComparison.OrdinalIgnoreCase)) return "";
        string baseLabelPath = rendDoc.Path[..^"-rend.xml".Length];
        // Dutch labels are preferred, and English is tried when the Dutch file is missing or lacks
        // the target. For example, "t/a01-rend.xml" gives "t/a01-lab-nl.xml" and then
        // "t/a01-lab-en.xml".
        foreach (string suffix in new[] { "-lab-nl.xml", "-lab-en.xml" })
        {
            var labDoc = new TaxonomyStore.ResolvedDocument(rendDoc.PackageIndex, baseLabelPath + suffix);
            if (!store.Contains(labDoc)) continue;
            string label = ParseLabelForTarget(store.ReadText(labDoc), targetId);
            if (label.Length > 0) return label;
        }
        return "";
    }

    private static string ParseLabelForTarget(string xml, string targetId)
    {
        XDocument doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        HashSet<string> locLabels = doc.Descendants().Where(e => e.Name.LocalName == "loc")
            .Select(e => (Label: RenderNameUtils.Xlink(e, "label"), Href: RenderNameUtils.Xlink(e, "href")))
            .Where(e => e.Label.Length > 0 && Fragment(e.Href) == targetId)
            .Select(e => e.Label).ToHashSet(StringComparer.Ordinal);
        if (locLabels.Count == 0) return "";
        // Keeps only resources whose role ends in /label, keyed by xlink:label. Two with the same
        // key make ToDictionary throw, and that exception reaches Load's catch.
        Dictionary<string, string> labels = doc.Descendants().Where(e => e.Name.LocalName == "label")
            .Where(e => RenderNameUtils.Xlink(e, "role").EndsWith("/label", StringComparison.Ordinal) &&
                        RenderNameUtils.Xlink(e, "label").Length > 0)
            .ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => e.Value.Trim(), StringComparer.Ordinal);
        // Any element named arc or ending in Arc qualifies. The first one in document order that
        // links a target locator to a kept label supplies the text.
        foreach (XElement arc in doc.Descendants().Where(e => e.Name.LocalName == "arc" ||
                 e.Name.LocalName.EndsWith("Arc", StringComparison.Ordinal)))
            if (locLabels.Contains(RenderNameUtils.Xlink(arc, "from")) &&
                labels.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out string? label))
                return label;
        return "";
    }

    private static string Fragment(string href)
    {
        int i = href.IndexOf('#');
        // Returns the text after the first '#', or "" when there is none.
        return i < 0 ? "" : href[(i + 1)..];
    }
}
