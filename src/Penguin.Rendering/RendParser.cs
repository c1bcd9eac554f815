/*
 * Reads a table linkbase into a RendLayout. It takes the first table element and follows each of
 * its tableBreakdownArc links on axis x, y or z to a breakdown. From there it follows the
 * breakdown's first breakdownTreeArc to a root node, then builds the node tree through
 * definitionNodeSubtreeArc links sorted by their order attribute. Rule nodes record a concept and
 * explicit-dimension member filters in Clark notation, and other nodes record a dimension aspect.
 * Codes and English labels come from sibling label linkbases, keyed by element id. Any exception
 * becomes a render.rend error diagnostic and a null result.
 */
using ObbeRa;
using System.Linq;
using System.Xml.Linq;

namespace Penguin.Rendering;

// Parses XBRL rendering documents: the table linkbase (*-rend.xml) together with its label linkbases.
internal static class RendParser
{
    /// <summary>
    /// Elements are matched by these exact namespace-qualified names, so elements in any other
    /// namespace are ignored.
    /// </summary>
    private static readonly XNamespace RendNs = "http://xbrl.org/2014/table";
    private static readonly XNamespace FormulaNs = "http://xbrl.org/2008/formula";
    private static readonly XNamespace LinkNs = "http://www.xbrl.org/2003/linkbase";
    private static readonly XNamespace LabelNs = "http://xbrl.org/2008/label";
    private static readonly XNamespace GenericNs = "http://xbrl.org/2008/generic";

    /// <summary>
    /// Returns null both when the document has no table element and when anything throws; only the
    /// second case adds a diagnostic.
    /// </summary>
    public static RendLayout? Parse(TaxonomyStore store, TaxonomyStore.ResolvedDocument rendDoc, List<Diagnostic> diagnostics)
    {
        try
        {
            var text = store.ReadText(rendDoc);
            var doc = XDocument.Parse(text, LoadOptions.PreserveWhitespace);

            // Both maps are keyed by element id, which is how breakdown and node ids below find
            // their code and label; a missing sibling file gives an empty map.
            var rcCodes = LoadLinkedLabels(store, rendDoc, "-lab-codes.xml", "http://www.eurofiling.info/xbrl/role/rc-code");
            var labels = LoadLinkedLabels(store, rendDoc, "-lab-en.xml", "http://www.xbrl.org/2008/role/label");

            // index elements by their xlink label within the whole document; the first one wins
            var byLabel = doc.Descendants().Where(e => RenderNameUtils.Xlink(e, "label").Length > 0).GroupBy(e => RenderNameUtils.Xlink(e, "label")).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

            // Only the first table in document order is laid out; any further tables are ignored.
            var table = doc.Descendants(RendNs + "table").FirstOrDefault();
            if (table is null) return null;

            var tableLabel = RenderNameUtils.Xlink(table, "label");
            // The id attribute is preferred, with the table's xlink label as fallback; breakdowns
            // and nodes use the same rule.
            var layout = new RendLayout { Id = table.Attribute("id")?.Value ?? tableLabel };

            // Breakdowns are added in arc document order; the arc's order attribute is stored on
            // each breakdown but not used to sort here.
            foreach (var arc in doc.Descendants(RendNs + "tableBreakdownArc").Where(a => RenderNameUtils.Xlink(a, "from") == tableLabel))
            {
                var axis = arc.Attribute("axis")?.Value ?? "";
                // A missing or other axis value skips the arc, as do the later checks: an unknown
                // breakdown label, no tree arc, or a tree arc pointing at an unknown label.
                if (axis is not ("x" or "y" or "z")) continue;
                var breakdownLabel = RenderNameUtils.Xlink(arc, "to");
                if (!byLabel.TryGetValue(breakdownLabel, out var breakdownEl)) continue;
                // Only the first breakdownTreeArc leaving the breakdown is used, so each breakdown
                // gets a single root.
                var treeArc = doc.Descendants(RendNs + "breakdownTreeArc").FirstOrDefault(a => RenderNameUtils.Xlink(a, "from") == breakdownLabel);
                if (treeArc is null) continue;
                if (!byLabel.TryGetValue(RenderNameUtils.Xlink(treeArc, "to"), out var rootEl)) continue;
                // The root is given order 0, while every descendant takes the order of the arc
                // that reached it.
                var root = BuildNode(rootEl, RenderNameUtils.Xlink(treeArc, "to"), byLabel, doc, 0, rcCodes, labels);
                AttachChildren(root, RenderNameUtils.Xlink(treeArc, "to"), byLabel, doc, rcCodes, labels);

                // This id, not the xlink label, keys the code and label lookups, so ids must match
                // the label linkbases' href fragments.
                var breakdownModelId = breakdownEl.Attribute("id")?.Value ?? breakdownLabel;
                layout.Breakdowns.Add(new Breakdown
                {
                    Id = breakdownModelId,
                    Axis = axis,
                    Order = RenderNameUtils.DoubleAttr(arc, "order", 1),
                    Root = root,
                    Code = rcCodes.GetValueOrDefault(breakdownModelId, ""),
                    Label = labels.GetValueOrDefault(breakdownModelId, "")
                });
            }

            return layout;
        }
        catch (Exception ex)
        {
            // Only the exception message is kept; the partly built layout is discarded.
            diagnostics.Add(new Diagnostic { Severity = Severity.Error, Code = "render.rend", Message = ex.Message });
            return null;
        }
    }

    // Loads the label linkbase sibling of the rend document (e.g. foo-rend.xml + foo-lab-en.xml).
    private static Dictionary<string, string> LoadLinkedLabels(TaxonomyStore store, TaxonomyStore.ResolvedDocument rendDoc, string suffix, string role)
    {
        // Builds an element-id to text map by joining three lookups. Locator labels map to the
        // fragment after '#' in their href, and label resources of the requested role map to their
        // trimmed text. Each generic arc then links a locator to a label.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // For example, a rend path ending t01-rend.xml with suffix -lab-en.xml resolves to
        // t01-lab-en.xml in the same package.
        var basePath = rendDoc.Path[..^"-rend.xml".Length];
        var doc = new TaxonomyStore.ResolvedDocument(rendDoc.PackageIndex, basePath + suffix);
        // No sibling file means an empty map, so codes and labels fall back to empty strings.
        if (!store.Contains(doc)) return result;

        var xdoc = XDocument.Parse(store.ReadText(doc), LoadOptions.PreserveWhitespace);
        // locators: xlink:label -> target element id within this linkbase
        var locToId = xdoc.Descendants(LinkNs + "loc").Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") }).Where(e => e.Label.Length > 0 && e.Href.Contains('#')).ToDictionary(e => e.Label, e => { var href = e.Href; return href[(href.IndexOf('#') + 1)..]; }, StringComparer.Ordinal);
        // labels of the wanted role: xlink:label -> text
        var labelByLabel = xdoc.Descendants(LabelNs + "label").Where(e => RenderNameUtils.Xlink(e, "role") == role && RenderNameUtils.Xlink(e, "label").Length > 0).ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => e.Value.Trim(), StringComparer.Ordinal);
        // arcs: locator element id -> label text
        foreach (var arc in xdoc.Descendants(GenericNs + "arc"))
            if (locToId.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out var id) && labelByLabel.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var text))
                result.TryAdd(id, text);
        // TryAdd keeps the first arc's text when several arcs leave the same element. ToDictionary
        // above throws on a repeated locator or label key, which Parse turns into a diagnostic.
        return result;
    }

    /// <summary>
    /// Creates one node without children. Any element not named ruleNode is treated as an aspect
    /// node. The abstract attribute is compared case-insensitively, so "True" also counts.
    /// </summary>
    private static Node BuildNode(XElement el, string label, Dictionary<string, XElement> byLabel, XDocument doc, double order,
        Dictionary<string, string> rcCodes, Dictionary<string, string> labels)
    {
        var id = el.Attribute("id")?.Value ?? label;
        var node = new Node
        {
            Id = id,
            Kind = el.Name.LocalName == "ruleNode" ? "rule" : "aspect",
            Abstract = (el.Attribute("abstract")?.Value ?? "false").Equals("true", StringComparison.OrdinalIgnoreCase),
            Order = order,
            Code = rcCodes.GetValueOrDefault(id, ""),
            Label = labels.GetValueOrDefault(id, "")
        };

        // A rule node whose concept qname is missing or blank keeps its concept fields at their
        // defaults.
        if (node.Kind == "rule")
        {
            // <formula:concept> gives the primary item of the rule node
            var conceptEl = el.Element(FormulaNs + "concept")?.Element(FormulaNs + "qname");
            if (conceptEl is not null && conceptEl.Value.Trim().Length > 0)
            {
                node.ConceptQName = conceptEl.Value.Trim();
                node.ConceptClark = QNameToClark(conceptEl, node.ConceptQName);
            }
            // <formula:explicitDimension> gives dimension member filters
            foreach (var dim in el.Elements(FormulaNs + "explicitDimension"))
            {
                // A missing dimension attribute becomes "", which QNameToClark returns unchanged,
                // so the filter below is skipped.
                var dimensionQName = dim.Attribute("dimension")?.Value ?? "";
                var dimensionClark = QNameToClark(dim, dimensionQName);
                var memberEl = dim.Element(FormulaNs + "member")?.Element(FormulaNs + "qname");
                if (dimensionClark.Length > 0 && memberEl is not null && memberEl.Value.Trim().Length > 0)
                {
                    var memberQName = memberEl.Value.Trim();
                    var memberClark = QNameToClark(memberEl, memberQName);
                    // All three maps are keyed by the dimension's Clark name, so a second
                    // explicitDimension on the same dimension overwrites the first.
                    node.RuleFilters[dimensionClark] = memberClark;
                    node.RuleFilterDimensionQNames[dimensionClark] = dimensionQName;
                    node.RuleFilterQNames[dimensionClark] = memberQName;
                }
            }
        }
        else // aspectNode
        {
            // A blank or missing dimensionAspect leaves the aspect fields at their defaults.
            var daEl = el.Element(RendNs + "dimensionAspect");
            if (daEl is not null && daEl.Value.Trim().Length > 0)
            {
                node.AspectDimQName = daEl.Value.Trim();
                node.AspectDimClark = QNameToClark(daEl, node.AspectDimQName);
                var inc = daEl.Attribute("includeUnreportedValue")?.Value ?? "";
                // Only the exact strings "true" or "1" set the flag; "True" or any other value
                // leaves it false.
                node.IncludeUnreportedValue = inc is "true" or "1";
            }
        }
        return node;
    }

    /// <summary>
    /// Attaches children depth-first, completing each child's whole subtree before moving to its
    /// next sibling. Arcs with an empty target, or a target label absent from byLabel, are skipped.
    /// </summary>
    private static void AttachChildren(Node parent, string parentLabel, Dictionary<string, XElement> byLabel, XDocument doc,
        Dictionary<string, string> rcCodes, Dictionary<string, string> labels)
    {
        // OrderBy is a stable sort, so arcs with equal order, including those falling back to 1,
        // keep their document order.
        var children = doc.Descendants(RendNs + "definitionNodeSubtreeArc")
            .Where(a => RenderNameUtils.Xlink(a, "from") == parentLabel)
            .Select(a => new { Order = RenderNameUtils.DoubleAttr(a, "order", 1), To = RenderNameUtils.Xlink(a, "to") })
            .Where(a => a.To.Length > 0)
            .OrderBy(a => a.Order)
            .ToList();

        foreach (var child in children)
        {
            if (!byLabel.TryGetValue(child.To, out var childEl)) continue;
            var node = BuildNode(childEl, child.To, byLabel, doc, child.Order, rcCodes, labels);
            parent.Children.Add(node);
            AttachChildren(node, child.To, byLabel, doc, rcCodes, labels);
        }
    }

    // A QName string ("eba_met:mi42") → Clark notation "{namespace}local", using the prefixes in scope on `element`.
    private static string QNameToClark(XElement element, string qname)
    {
        // Splitting with a count of 2 cuts only at the first colon. A string with no colon is
        // returned as is, and an unbound prefix returns the original qname unchanged. For example,
        // "eba_met:mi42" with eba_met in scope gives "{namespace}mi42".
        var parts = qname.Split(new[] { ':' }, 2);
        if (parts.Length == 1) return parts[0];
        XNamespace? ns = element.GetNamespaceOfPrefix(parts[0]);
        return ns is null ? qname : RenderNameUtils.Clark(ns.NamespaceName, parts[1]);
    }
}
