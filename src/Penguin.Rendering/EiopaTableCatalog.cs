/*
 * Builds an ordered catalog of report tables by walking a taxonomy's presentation linkbase, then
 * answers which tables count as reported, how to title them and how to sort them. Load turns the
 * schema reference into a sibling "-pre.xml" file. LoadFromPresentation finds the root of the
 * group-table arcs, and Visit walks it depth-first, calling LoadTableInfo on each table node to
 * read labels, filing indicator codes and z-axis codes from the table's "-rend.xml", "-lab-en.xml"
 * and "-lab-codes.xml" siblings. The table coded S.01.01.01.01 also supplies a map from concepts
 * to filing codes, so facts with a reported status can mark tables as reported. After construction
 * the catalog is only read: ReportedTableCodes feeds CandidateTableCodes, and OrderIndex with
 * OrderTieBreaker give sort keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ObbeRa;

namespace Penguin.Rendering
{
    /// <summary>
    /// All fields are set in the constructor and not changed afterwards, so every query works on
    /// the same snapshot.
    /// </summary>
    internal sealed class EiopaTableCatalog
    {
        private const string FilingIndicatorRole = "http://www.eurofiling.info/xbrl/role/filing-indicator-code";
        private const string VerboseLabelRole = "http://www.xbrl.org/2008/role/verboseLabel";
        /// <summary>
        /// These table codes join the reported set whenever the catalog holds them, whatever the
        /// filed codes or facts say.
        /// </summary>
        private static readonly string[] ContentStatusExceptionTables = new[] { "S.02.02.01.01", "S.22.01.01.01", "S.26.07.01.03", "S.28.02.01.05" };
        /// <summary>
        /// Table codes whose filing code is left out of DisplayTitle; LoadTableInfo applies this
        /// after the filing code lookup, so the list wins over any label file.
        /// </summary>
        private static readonly HashSet<string> SuppressTitleFilingCode = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S.01.01.01.01", "S.02.01.01.01", "S.03.01.01.01", "S.04.05.01.01", "S.04.05.01.02", "S.06.02.01.01",
            "S.06.02.01.02", "S.09.01.01.01", "S.14.02.01.01", "S.17.01.01.01", "S.17.03.01.01", "S.21.02.01.01",
            "S.25.01.01.01", "S.25.01.01.02", "S.26.01.01.01", "S.26.01.01.02", "S.26.02.01.01", "S.26.06.01.01",
            "S.27.01.01.01", "S.29.01.01.01", "S.29.01.01.02",
        };
        /// <summary>
        /// Codes for which EiopaDisplayLabel picks the verbose label whenever both a standard and a
        /// verbose label exist.
        /// </summary>
        private static readonly HashSet<string> PreferVerboseLabels = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "S.07.01.01.01", "S.10.01.01.01", "S.19.01.01.09", "S.22.04.01.02", "S.23.03.01.02", "S.23.03.01.03",
            "S.23.03.01.05", "S.23.04.01.01", "S.23.04.01.03", "S.26.01.01.03", "S.26.02.01.02", "S.26.03.01.03",
            "S.26.04.01.01", "S.26.04.01.09", "S.26.05.01.05", "S.27.01.01.27", "S.29.01.01.02", "S.31.01.01.01",
            "S.31.02.01.01", "T.99.01.01.01",
        };

        /// <summary>
        /// Tables in depth-first visit order; each table's Order equals its index in this list.
        /// </summary>
        private readonly List<EiopaTableInfo> orderedTables;
        private readonly Dictionary<string, EiopaTableInfo> byCode;
        /// <summary>
        /// Several tables can share one filing code, so each key holds a list; tables with an empty
        /// filing code are left out.
        /// </summary>
        private readonly Dictionary<string, List<EiopaTableInfo>> byFilingCode;
        /// <summary>
        /// Order index for every code that got a label, including filing codes and "table.Z" codes,
        /// so OrderIndex can place codes that are not tables.
        /// </summary>
        private readonly Dictionary<string, int> orderByLabelCode;
        /// <summary>
        /// Concept local name to three-part filing code, filled only from the content table's
        /// rules.
        /// </summary>
        private readonly Dictionary<string, string> filingCodeByStatusConcept;

        private EiopaTableCatalog(List<EiopaTableInfo> orderedTables, Dictionary<string, string> tableLabels, Dictionary<string, int> orderByLabelCode, Dictionary<string, string> filingCodeByStatusConcept)
        {
            this.orderedTables = orderedTables;
            this.orderByLabelCode = orderByLabelCode;
            this.filingCodeByStatusConcept = filingCodeByStatusConcept;
            // ToDictionary throws on a duplicate table code; Load catches this and turns it into
            // an Info diagnostic.
            byCode = orderedTables.ToDictionary(t => t.Code, StringComparer.OrdinalIgnoreCase);
            byFilingCode = orderedTables
                .Where(t => t.FilingCode.Length > 0)
                .GroupBy(t => t.FilingCode, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Keys are table codes, filing codes and "table.Z…" codes; the first label added for a
            // key wins.
            TableLabels = tableLabels;
        }

        public Dictionary<string, string> TableLabels { get; }

        /// <summary>
        /// Returns null when the reference does not resolve to an .xsd, when no presentation file
        /// sits beside it, or when the presentation holds no tables. Only an exception thrown while
        /// loading produces a diagnostic, and it has Info severity.
        /// </summary>
        public static EiopaTableCatalog Load(TaxonomyStore store, string schemaRef, List<Diagnostic> diagnostics)
        {
            var schemaDoc = store.ResolveUrl(schemaRef);
            if (schemaDoc is null || !schemaDoc.Path.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase))
                return null;
            // Path[..^4] strips ".xsd", so "mod/x.xsd" becomes "mod/x-pre.xml" in the same
            // package.
            var preDoc = new TaxonomyStore.ResolvedDocument(schemaDoc.PackageIndex, schemaDoc.Path[..^4] + "-pre.xml");
            if (!store.Contains(preDoc))
                return null;
            try
            {
                return LoadFromPresentation(store, preDoc);
            }
            catch (Exception ex)
            {
                diagnostics.Add(new Diagnostic { Severity = Severity.Info, Code = "render.eiopa.catalog", Message = ex.Message });
                return null;
            }
        }

        /// <summary>
        /// Codes come back in catalog order. With includeUnreported every table code is returned;
        /// otherwise only those in the reported set. Filing codes and z-axis entries are not
        /// tables, so they never appear.
        /// </summary>
        public List<string> CandidateTableCodes(List<string> filedCodes, bool includeUnreported, List<RenderFact> facts)
        {
            var reported = ReportedTableCodes(filedCodes, facts);
            return orderedTables
                .Where(t => includeUnreported || reported.Contains(t.Code))
                .Select(t => t.Code)
                .ToList();
        }

        /// <summary>
        /// The set mixes three kinds of code. Each non-empty code from filedCodes or from status
        /// facts is added as it is, then as a table code if one matches, then expanded to every
        /// table that shares it as filing code. For example, "S.02.01" adds itself plus each table
        /// filed under S.02.01.
        /// </summary>
        public HashSet<string> ReportedTableCodes(List<string> filedCodes, List<RenderFact> facts)
        {
            var reported = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var filingCode in filedCodes.Concat(ReportedFilingCodesFromContentTable(facts)).Where(f => f.Length > 0))
            {
                reported.Add(filingCode);
                if (byCode.TryGetValue(filingCode, out var tableByCode))
                    reported.Add(tableByCode.Code);
                if (byFilingCode.TryGetValue(filingCode, out var tablesByFilingCode))
                    foreach (var table in tablesByFilingCode)
                        reported.Add(table.Code);
            }
            foreach (var tableCode in ContentStatusExceptionTables)
                if (byCode.ContainsKey(tableCode)) reported.Add(tableCode);
            // A reported table's z-axis nodes (such as "S.02.01.01.01.Z0010") are reported with it.
            foreach (var table in orderedTables.Where(t => reported.Contains(t.Code)))
                foreach (var zAxisCode in table.ZAxisCodes)
                    reported.Add(table.Code + "." + zAxisCode);
            return reported;
        }

        /// <summary>
        /// Codes not in the catalog fall back to RenderTableDiscovery.BuildDisplayTitle. For a
        /// table "S.05.01.01.01" with title filing code "S.05.01" and label "L", the result is
        /// "S.05.01.01.01(S.05.01) - L". An empty label falls back to the code.
        /// </summary>
        public string DisplayTitle(string tableCode)
        {
            if (!byCode.TryGetValue(tableCode, out var table))
                return RenderTableDiscovery.BuildDisplayTitle(tableCode, TableLabels);
            var titleFilingCode = table.TitleFilingCode.Length == 0 ? "" : "(" + table.TitleFilingCode + ")";
            var label = table.Label.Length == 0 ? table.Code : table.Label;
            return table.Code + titleFilingCode + " - " + label;
        }

        /// <summary>
        /// Uses the table's visit index, then the index recorded for a label code, then
        /// int.MaxValue, so unknown codes sort last.
        /// </summary>
        public int OrderIndex(string tableCode)
        {
            return byCode.TryGetValue(tableCode, out var table) ? table.Order : orderByLabelCode.GetValueOrDefault(tableCode, int.MaxValue);
        }

        /// <summary>
        /// Sorts codes that share an OrderIndex. Any code containing ".Z" (case-insensitive) gives
        /// 2; codes with at most three dot parts, such as "S.02.01", give 0; longer ones, such as
        /// "S.02.01.01.01", give 1. A filing code therefore comes before its first table, and a
        /// table before its z-axis entries.
        /// </summary>
        public int OrderTieBreaker(string code)
        {
            if (code.Contains(".Z", StringComparison.OrdinalIgnoreCase))
                return 2;
            return code.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Length <= 3 ? 0 : 1;
        }

        private static EiopaTableCatalog LoadFromPresentation(TaxonomyStore store, TaxonomyStore.ResolvedDocument preDoc)
        {
            var doc = XDocument.Parse(store.ReadText(preDoc), LoadOptions.PreserveWhitespace);
            // Maps each locator's xlink label to its href; if a label repeats, the first href is
            // kept.
            var locs = doc.Descendants()
                .Where(e => e.Name.LocalName == "loc")
                .Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
                .Where(e => e.Label.Length > 0 && e.Href.Length > 0)
                .GroupBy(e => e.Label, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().Href, StringComparer.Ordinal);
            var children = new Dictionary<string, List<(string Label, double Order)>>(StringComparer.Ordinal);
            var incoming = new HashSet<string>(StringComparer.Ordinal);
            foreach (var e in doc.Descendants().Where(e => RenderNameUtils.Xlink(e, "arcrole") == "http://www.eurofiling.info/xbrl/arcrole/group-table"))
            {
                var from = RenderNameUtils.Xlink(e, "from");
                var to = RenderNameUtils.Xlink(e, "to");
                if (from.Length == 0 || to.Length == 0) continue;
                if (!children.TryGetValue(from, out var list)) children[from] = list = new List<(string, double)>();
                // list.Count + 1 is this arc's 1-based position among its parent's arcs so far.
                list.Add((to, RenderNameUtils.DoubleAttr(e, "order", list.Count + 1)));
                incoming.Add(to);
            }
            // The root is the first source with no incoming arc. If every source also has an
            // incoming arc, the first source is used. No arcs at all means no tables, so null is
            // returned.
            var root = children.Keys.FirstOrDefault(k => !incoming.Contains(k)) ?? children.Keys.FirstOrDefault();
            if (root is null) return null;
            var ordered = new List<EiopaTableInfo>();
            var tableLabels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var orderByLabelCode = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var titleFilingSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Visit(root, "", ordered, tableLabels, orderByLabelCode, titleFilingSeen, locs, children, store, preDoc);
            // Status concepts come from the S.01.01.01.01 table; without it the map stays empty
            // and only filed codes mark tables as reported.
            var filingCodeByStatusConcept = LoadContentStatusConcepts(store, ordered.FirstOrDefault(t => t.Code.Equals("S.01.01.01.01", StringComparison.OrdinalIgnoreCase)));
            return ordered.Count == 0 ? null : new EiopaTableCatalog(ordered, tableLabels, orderByLabelCode, filingCodeByStatusConcept);
        }

        /// <summary>
        /// Preorder walk. A node whose href fragment starts with "s2md_tg" sets the filing code for
        /// all its descendants. A node starting with "s2md_t" whose href points into a "-rend.xml"
        /// file is a table. The "s2md_tg" test must come first, since such fragments also start
        /// with "s2md_t".
        /// </summary>
        private static void Visit(string label, string currentFilingCode, List<EiopaTableInfo> ordered, Dictionary<string, string> tableLabels, Dictionary<string, int> orderByLabelCode, HashSet<string> titleFilingSeen, Dictionary<string, string> locs, Dictionary<string, List<(string Label, double Order)>> children, TaxonomyStore store, TaxonomyStore.ResolvedDocument preDoc)
        {
            var href = locs.GetValueOrDefault(label, "");
            var target = Fragment(href);
            var effectiveFilingCode = currentFilingCode;
            if (target.StartsWith("s2md_tg", StringComparison.Ordinal))
                effectiveFilingCode = ToFilingCode(target["s2md_tg".Length..]);
            else if (target.StartsWith("s2md_t", StringComparison.Ordinal) && href.Contains("-rend.xml", StringComparison.OrdinalIgnoreCase))
            {
                var code = target["s2md_t".Length..];
                var info = LoadTableInfo(store, preDoc, href, target, code, effectiveFilingCode);
                // Order is set before the Add, so it equals this table's index in ordered.
                info.Order = ordered.Count;
                // Only the first table seen with a given title filing code keeps it; HashSet.Add
                // returns false for later ones, which are then cleared.
                if (info.TitleFilingCode.Length > 0 && !titleFilingSeen.Add(info.TitleFilingCode))
                    info.TitleFilingCode = "";
                ordered.Add(info);
                AddLabel(tableLabels, orderByLabelCode, info.Code, info.Label, info.Order);
                // The filing code itself gets the short label of the first table filed under it.
                if (info.FilingCode.Length > 0 && !tableLabels.ContainsKey(info.FilingCode))
                    AddLabel(tableLabels, orderByLabelCode, info.FilingCode, info.ShortLabel, info.Order);
                foreach (var zAxisCode in info.ZAxisCodes)
                    AddLabel(tableLabels, orderByLabelCode, info.Code + "." + zAxisCode, info.Label + " - Z Axis:", info.Order);
            }
            if (!children.TryGetValue(label, out var childArcs)) return;
            // Sibling arcs sort by order, then by label with ordinal comparison, so equal orders
            // still give a fixed sequence.
            foreach (var next in childArcs.OrderBy(c => c.Order).ThenBy(c => c.Label, StringComparer.Ordinal))
                Visit(next.Label, effectiveFilingCode, ordered, tableLabels, orderByLabelCode, titleFilingSeen, locs, children, store, preDoc);
        }

        /// <summary>
        /// FilingCode and TitleFilingCode start as the inherited group code, and a filing indicator
        /// label overrides both. If the href's file part does not resolve to a "-rend.xml", RendDoc
        /// stays null and both labels become the code.
        /// </summary>
        private static EiopaTableInfo LoadTableInfo(TaxonomyStore store, TaxonomyStore.ResolvedDocument preDoc, string href, string targetId, string code, string fallbackFilingCode)
        {
            var info = new EiopaTableInfo { Code = code, FilingCode = fallbackFilingCode, TitleFilingCode = fallbackFilingCode };
            var file = href.Contains('#') ? href[..href.IndexOf('#')] : href;
            var rend = file.Length == 0 ? null : store.ResolveRelative(preDoc, file);
            if (rend is null || !rend.Path.EndsWith("-rend.xml", StringComparison.OrdinalIgnoreCase))
            {
                info.Label = code;
                info.ShortLabel = code;
                return info;
            }
            info.RendDoc = rend;
            // [..^9] removes the 9-character "-rend.xml", so "t/s.02-rend.xml" gives base "t/s.02"
            // for the label files.
            var basePath = rend.Path[..^9];
            var labEn = new TaxonomyStore.ResolvedDocument(rend.PackageIndex, basePath + "-lab-en.xml");
            if (store.Contains(labEn))
            {
                var (shortLabel, verboseLabel) = ParseLabelsForTarget(store.ReadText(labEn), targetId);
                // The short label falls back to the verbose one when the standard label is empty.
                info.ShortLabel = shortLabel.Length == 0 ? verboseLabel : shortLabel;
                info.Label = EiopaDisplayLabel(code, shortLabel, verboseLabel);
            }
            var labCodes = new TaxonomyStore.ResolvedDocument(rend.PackageIndex, basePath + "-lab-codes.xml");
            if (store.Contains(labCodes))
            {
                var byRole = ParseLabelsByRole(store.ReadText(labCodes));
                if (byRole.TryGetValue(targetId, out var labels) && labels.TryGetValue(FilingIndicatorRole, out var fic) && fic.Length > 0)
                {
                    info.FilingCode = fic;
                    info.TitleFilingCode = fic;
                }
                // Z-axis codes are read only when a codes label file exists, since their rc-code
                // labels live there.
                foreach (var zAxisCode in LoadZAxisCodes(store, rend, byRole))
                    info.ZAxisCodes.Add(zAxisCode);
            }
            // After these fallbacks both labels are non-empty: Label falls back to ShortLabel,
            // then to the code, and ShortLabel falls back to Label.
            if (info.Label.Length == 0) info.Label = info.ShortLabel.Length == 0 ? code : info.ShortLabel;
            if (info.ShortLabel.Length == 0) info.ShortLabel = info.Label;
            if (SuppressTitleFilingCode.Contains(info.Code)) info.TitleFilingCode = "";
            return info;
        }


        /// <summary>
        /// Lazily yields one filing code per qualifying fact; repeats are expected, and the
        /// caller's HashSet absorbs them.
        /// </summary>
        private IEnumerable<string> ReportedFilingCodesFromContentTable(List<RenderFact> facts)
        {
            foreach (var fact in facts)
            {
                if (!IsReportedStatus(fact.Value)) continue;
                if (filingCodeByStatusConcept.TryGetValue(fact.LocalName, out var filingCode))
                    yield return filingCode;
            }
        }

        /// <summary>
        /// Only the suffix after the colon is tested, case-insensitively, so any prefix is
        /// accepted.
        /// </summary>
        private static bool IsReportedStatus(string value)
        {
            return value.EndsWith(":x1", StringComparison.OrdinalIgnoreCase) || value.EndsWith(":x59", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// For each ruleNode in the content table's rend file that has an id and a concept qname,
        /// reads the rule's standard label and takes the first code shaped like "S.nn.nn" or
        /// "S.nn.nn.nn". It is cut to three parts, so a label containing "S.05.01.02" maps the
        /// concept to "S.05.01". The first rule per concept wins. A rend file that fails to parse
        /// gives an empty map, but a failing label file throws up to Load.
        /// </summary>
        private static Dictionary<string, string> LoadContentStatusConcepts(TaxonomyStore store, EiopaTableInfo contentTable)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var rend = contentTable?.RendDoc;
            if (rend is null) return result;
            var labEn = new TaxonomyStore.ResolvedDocument(rend.PackageIndex, rend.Path[..^9] + "-lab-en.xml");
            if (!store.Contains(labEn)) return result;
            var labels = ParseLabelsByRole(store.ReadText(labEn));
            XDocument doc;
            try
            {
                doc = XDocument.Parse(store.ReadText(rend), LoadOptions.PreserveWhitespace);
            }
            catch
            {
                return result;
            }
            foreach (var rule in doc.Descendants(XName.Get("ruleNode", "http://xbrl.org/2014/table")))
            {
                var ruleId = rule.Attribute("id")?.Value ?? "";
                if (ruleId.Length == 0) continue;
                var concept = rule.Element(XName.Get("concept", "http://xbrl.org/2008/formula"))?.Element(XName.Get("qname", "http://xbrl.org/2008/formula"))?.Value.Trim() ?? "";
                var local = RenderNameUtils.LocalPart(concept);
                if (local.Length == 0) continue;
                var label = labels.GetValueOrDefault(ruleId)?.GetValueOrDefault("http://www.xbrl.org/2008/role/label", "") ?? "";
                var match = Regex.Match(label, @"\bS\.\d{2}\.\d{2}(?:\.\d{2})?");
                if (match.Success) result.TryAdd(local, ToFilingCode(match.Value));
            }
            return result;
        }

        /// <summary>
        /// Lazily yields the Z codes of a table's z axis. Walks from each z-axis breakdown through
        /// subtree and breakdown arcs in preorder, keeping ids whose rc-code label in codes has the
        /// form Z plus digits and whose element is a concrete rule node. Codes are deduplicated
        /// case-insensitively. If the rend file fails to parse, nothing is yielded.
        /// </summary>
        private static IEnumerable<string> LoadZAxisCodes(TaxonomyStore store, TaxonomyStore.ResolvedDocument rendDoc, Dictionary<string, Dictionary<string, string>> codes)
        {
            XDocument doc;
            try { doc = XDocument.Parse(store.ReadText(rendDoc), LoadOptions.PreserveWhitespace); }
            catch { yield break; }
            var byLabel = doc.Descendants().Where(e => RenderNameUtils.Xlink(e, "label").Length > 0)
                .GroupBy(e => RenderNameUtils.Xlink(e, "label"), StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            var byId = doc.Descendants().Where(e => (e.Attribute("id")?.Value ?? "").Length > 0)
                .GroupBy(e => e.Attribute("id")!.Value, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // OrderBy is stable, so arcs with equal order keep document order, with subtree arcs
            // ahead of breakdown arcs.
            var children = doc.Descendants(XName.Get("definitionNodeSubtreeArc", "http://xbrl.org/2014/table")).Concat(doc.Descendants(XName.Get("breakdownTreeArc", "http://xbrl.org/2014/table")))
                .Select(e => new { From = RenderNameUtils.Xlink(e, "from"), To = RenderNameUtils.Xlink(e, "to"), Order = RenderNameUtils.DoubleAttr(e, "order", 1) })
                .Where(e => e.From.Length > 0 && e.To.Length > 0)
                .GroupBy(e => e.From, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.OrderBy(e => e.Order).Select(e => e.To).ToList(), StringComparer.Ordinal);
            var zRoots = doc.Descendants(XName.Get("tableBreakdownArc", "http://xbrl.org/2014/table")).Where(e => (e.Attribute("axis")?.Value ?? "") == "z").Select(e => RenderNameUtils.Xlink(e, "to")).Where(v => v.Length > 0).ToList();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in zRoots)
            foreach (var id in WalkIds(root, byLabel, children))
            {
                // For example, an rc-code of "Z0010" passes, while "R0010" or a bare "Z" does not.
                if (codes.TryGetValue(id, out var byRole) && byRole.TryGetValue("http://www.eurofiling.info/xbrl/role/rc-code", out var code) && Regex.IsMatch(code, @"^Z\d+$", RegexOptions.IgnoreCase)
                    && byId.TryGetValue(id, out var zNode) && IsConcreteZAxisRule(zNode) && seen.Add(code))
                    yield return code;
            }
        }

        /// <summary>
        /// Only rule nodes that set a concept or at least one explicit dimension count; rule nodes
        /// with neither are skipped.
        /// </summary>
        private static bool IsConcreteZAxisRule(XElement node) => node.Name.LocalName == "ruleNode" && (node.Element(XName.Get("concept", "http://xbrl.org/2008/formula")) != null || node.Elements(XName.Get("explicitDimension", "http://xbrl.org/2008/formula")).Any());

        /// <summary>
        /// A node's own id is yielded before its children's. A label with no element or no id adds
        /// nothing itself, but its children are still walked.
        /// </summary>
        private static IEnumerable<string> WalkIds(string label, Dictionary<string, XElement> byLabel, Dictionary<string, List<string>> children)
        {
            if (byLabel.TryGetValue(label, out var element) && (element.Attribute("id")?.Value ?? "").Length > 0)
                yield return element.Attribute("id")!.Value;
            if (!children.TryGetValue(label, out var childLabels)) yield break;
            foreach (var child in childLabels)
            foreach (var id in WalkIds(child, byLabel, children))
                yield return id;
        }

        /// <summary>
        /// If only one label exists, that one is used. With both, the verbose label wins for codes
        /// in PreferVerboseLabels or when the standard label starts with one of the listed generic
        /// words; otherwise the standard label wins. Two empty labels give "", which LoadTableInfo
        /// later replaces.
        /// </summary>
        private static string EiopaDisplayLabel(string code, string standard, string verbose)
        {
            if (verbose.Length == 0) return NormalizeEiopaLabel(standard);
            if (standard.Length == 0) return NormalizeEiopaLabel(verbose);
            if (PreferVerboseLabels.Contains(code)
                || standard.StartsWith("Total ", StringComparison.OrdinalIgnoreCase)
                || standard.StartsWith("Value ", StringComparison.OrdinalIgnoreCase)
                || standard.StartsWith("Table ", StringComparison.OrdinalIgnoreCase)
                || standard.StartsWith("Variation ", StringComparison.OrdinalIgnoreCase)
                || standard.StartsWith("Technical flows ", StringComparison.OrdinalIgnoreCase)
                || standard.StartsWith("Underwriting risks ", StringComparison.OrdinalIgnoreCase))
                return NormalizeEiopaLabel(verbose);
            return NormalizeEiopaLabel(standard);
        }

        /// <summary>
        /// Two literal, case-sensitive replacements; other text passes through unchanged.
        /// </summary>
        private static string NormalizeEiopaLabel(string label) => label.Replace("Income/gains", "Income gains", StringComparison.Ordinal).Replace(" in \"Own funds\"", " in Own funds", StringComparison.Ordinal);

        /// <summary>
        /// Returns the standard and verbose labels for targetId, or two empty strings when the file
        /// has no labels for it.
        /// </summary>
        private static (string Standard, string Verbose) ParseLabelsForTarget(string xml, string targetId)
        {
            var roles = ParseLabelsByRole(xml);
            return roles.TryGetValue(targetId, out var labels) ? (labels.GetValueOrDefault("http://www.xbrl.org/2008/role/label", ""), labels.GetValueOrDefault(VerboseLabelRole, "")) : ("", "");
        }

        /// <summary>
        /// Result is keyed by the locator's href fragment, then by label role. Each arc links a
        /// locator to a label resource; arcs with an unknown end or empty text are skipped, and a
        /// later arc replaces an earlier one with the same role. A repeated xlink label among
        /// locators or label resources makes ToDictionary throw.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ParseLabelsByRole(string xml)
        {
            var doc = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
            var locTargets = doc.Descendants().Where(e => e.Name.LocalName == "loc").Select(e => new { Label = RenderNameUtils.Xlink(e, "label"), Href = RenderNameUtils.Xlink(e, "href") })
                .Where(e => e.Label.Length > 0 && e.Href.Contains('#')).ToDictionary(e => e.Label, e => Fragment(e.Href), StringComparer.Ordinal);
            var labels = doc.Descendants().Where(e => e.Name.LocalName == "label" && RenderNameUtils.Xlink(e, "label").Length > 0 && RenderNameUtils.Xlink(e, "role").Length > 0)
                .ToDictionary(e => RenderNameUtils.Xlink(e, "label"), e => (Role: RenderNameUtils.Xlink(e, "role"), Text: e.Value.Trim()), StringComparer.Ordinal);
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
            foreach (var arc in doc.Descendants().Where(e => e.Name.LocalName == "arc" || e.Name.LocalName.EndsWith("Arc", StringComparison.Ordinal)))
            {
                if (!locTargets.TryGetValue(RenderNameUtils.Xlink(arc, "from"), out var target) || !labels.TryGetValue(RenderNameUtils.Xlink(arc, "to"), out var label) || label.Text.Length == 0) continue;
                if (!result.TryGetValue(target, out var byRole)) result[target] = byRole = new Dictionary<string, string>(StringComparer.Ordinal);
                byRole[label.Role] = label.Text;
            }
            return result;
        }

        /// <summary>
        /// The first label for a code wins. An empty code or label is ignored, and the order is
        /// recorded only when the label is.
        /// </summary>
        private static void AddLabel(Dictionary<string, string> labels, Dictionary<string, int> orderByCode, string code, string label, int order)
        {
            if (code.Length == 0 || label.Length == 0 || labels.ContainsKey(code)) return;
            labels[code] = label;
            orderByCode[code] = order;
        }

        /// <summary>
        /// Keeps the first three non-empty dot parts: "S.02.01.01.01" gives "S.02.01". Input with
        /// fewer parts is returned unchanged.
        /// </summary>
        private static string ToFilingCode(string code)
        {
            var parts = code.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length >= 3 ? parts[0] + "." + parts[1] + "." + parts[2] : code;
        }

        /// <summary>
        /// Returns the text after the first '#', or "" when there is none; "a.xml#x" gives "x".
        /// </summary>
        private static string Fragment(string href) => href.IndexOf('#') is >= 0 and var idx ? href[(idx + 1)..] : "";

        /// <summary>
        /// Changed during loading only: LoadTableInfo fills the labels and codes, then Visit sets
        /// Order and may clear TitleFilingCode.
        /// </summary>
        internal sealed class EiopaTableInfo
        {
            public int Order { get; set; }
            public TaxonomyStore.ResolvedDocument RendDoc { get; set; }
            public string Code { get; init; } = "";
            public string FilingCode { get; set; } = "";
            public string TitleFilingCode { get; set; } = "";
            public string Label { get; set; } = "";
            public string ShortLabel { get; set; } = "";
            public List<string> ZAxisCodes { get; } = new List<string>();
        }
    }
}
