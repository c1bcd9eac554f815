/*
 * Turns a table layout of x, y and z breakdowns plus an instance of facts into rendered tables,
 * one per z combination. Each axis's breakdown trees are flattened into concrete branches, then
 * expanded into axis combinations: constant branches form a cartesian product and aspect branches
 * take their members from the facts. Build filters facts twice: first against the constraints
 * shared by every cell, then against the layout's concept and dimension universe. Columns, rows
 * and header bands are computed once and reused for every z table. Each table first gets a
 * template cell for every row and column pair, and matching facts then overwrite those cells.
 * ColumnState and RowState carry constraints and open-aspect data from header building to fact
 * placement.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Penguin.Rendering;


/// <summary>
/// Every member is static and no static fields exist, so results depend only on the arguments
/// passed in.
/// </summary>
internal static class LayoutEngine
{
    /// <summary>
    /// Produces metadata-only tables with no instance to read: only the z axis is expanded, so the
    /// result holds one table per z combination, with codes, open-table flags and z chips but no
    /// headers, rows or cells.
    /// </summary>
    public static List<RenderedTable> BuildCatalogOnly(
        string tableCode,
        string title,
        RendLayout layout,
        LabelResolver labels,
        TableEnumerationCatalog? enumerations = null)
    {
        var x = EnumerateBranches(layout.ByAxis("x"));
        var y = EnumerateBranches(layout.ByAxis("y"));
        var z = EnumerateBranches(layout.ByAxis("z"));
        // An empty fact list with includeUnreported set sends EnumerateAspectTuples down its
        // no-facts path, so an open z axis yields one combo of blank aspect picks. With no z
        // breakdowns the single empty combo still gives exactly one table.
        var zCombos = ExpandBranches(tableCode, z, new List<RenderFact>(), new Dictionary<string, RenderContext>(), true);
        // A table counts as open on an axis when any branch on that axis is an aspect node,
        // meaning its rows or columns come from reported members rather than from fixed layout
        // nodes.
        bool isOpenRowTable = y.SelectMany(b => b.Branches).Any(b => b.IsAspect);
        bool isOpenColumnTable = x.SelectMany(b => b.Branches).Any(b => b.IsAspect);
        bool isOpenZTable = IsOpenZTable(z, labels, enumerations);
        return zCombos.Select(zCombo => new RenderedTable
        {
            Code = tableCode,
            ZAxisCode = ComboCode(zCombo),
            Name = title,
            FilingIndicatorCode = tableCode,
            MetadataOnly = true,
            IsOpenTable = isOpenRowTable || isOpenColumnTable,
            IsOpenRowTable = isOpenRowTable,
            IsOpenColumnTable = isOpenColumnTable,
            IsOpenZTable = isOpenZTable,
            ZChips = zCombo.Picks.Select(p => ZChip(p, labels, null)).Where(c => c != null).Select(c => c!).ToList(),
        }).ToList();
    }

    /// <summary>
    /// Returns an empty list when no fact survives filtering and includeUnreported is false.
    /// Otherwise it returns one table per z combination, keeping only tables that received at least
    /// one fact unless includeUnreported is set. The table-wide column, row, header-level and
    /// corner data is built once outside the z loop.
    /// </summary>
    public static List<RenderedTable> Build(
        string tableCode,
        string title,
        RendLayout layout,
        RenderInstance instance,
        LabelResolver labels,
        Dictionary<string, string> defaults,
        bool includeUnreported,
        bool reported,
        TableEnumerationCatalog enumerations,
        TableCellAvailabilityCatalog availability)
    {
        var x = EnumerateBranches(layout.ByAxis("x"));
        var y = EnumerateBranches(layout.ByAxis("y"));
        var z = EnumerateBranches(layout.ByAxis("z"));
        // The shared constraint comes from breakdowns with exactly one non-aspect branch, because
        // that branch applies to every cell. Merging without overwrite means x wins over y, and y
        // over z, when they fix the same dimension.
        var constant = MergeConstantOnly(x, y, z);
        // A fact whose ContextRef is not in Contexts gets a null context, and Matches rejects it.
        // A context that omits a constrained dimension still passes when the required member
        // equals that dimension's default.
        var facts = instance.Facts
            .Where(f => Matches(f, instance.Contexts.GetValueOrDefault(f.ContextRef), constant, defaults))
            .ToList();
        // Exits early so callers get no empty shells for tables with nothing reported.
        if (facts.Count == 0 && !includeUnreported) return new List<RenderedTable>();

        // ConceptUniverse returns null when no non-aspect branch names a concept, and Belongs then
        // accepts any concept.
        var concepts = ConceptUniverse(x, y, z);
        var dims = DimUniverse(x, y, z);
        // The required dimensions are x and y aspect dimensions that a fact's context must carry
        // explicitly. Those with a default member or with IncludeUnreportedValue set are left out.
        var requiredDims = RequiredAspectDims(x, y, z, defaults);
        // Belongs also drops facts whose context carries any dimension the layout never mentions.
        // For example, a context {A, B} is rejected when the layout only knows A.
        facts = facts
            .Where(f => Belongs(f, instance.Contexts.GetValueOrDefault(f.ContextRef), concepts, dims, requiredDims))
            .ToList();
        if (facts.Count == 0 && !includeUnreported) return new List<RenderedTable>();

        // Axes are expanded from the filtered facts, so open axes list only member combinations
        // that survive both filters.
        var xCombos = ExpandBranches(tableCode, x, facts, instance.Contexts, includeUnreported);
        // The column filter applies to x only. It changes nothing unless the table code matches.
        xCombos = FilterEiopaCompatibilityColumns(tableCode, xCombos);
        var yCombos = ExpandBranches(tableCode, y, facts, instance.Contexts, includeUnreported);
        var zCombos = ExpandBranches(tableCode, z, facts, instance.Contexts, includeUnreported);
        bool isOpenRowTable = y.SelectMany(b => b.Branches).Any(b => b.IsAspect);
        bool isOpenColumnTable = x.SelectMany(b => b.Branches).Any(b => b.IsAspect);
        bool isOpenZTable = IsOpenZTable(z, labels, enumerations);

        // BuildColumns returns the per-column states and, through levels, the header bands stacked
        // above the leaf headers.
        var columns = BuildColumns(tableCode, xCombos, labels, enumerations, out var levels);
        var rows = BuildRows(yCombos, labels, enumerations);

        // The corner first comes from the aspect picks in the first y combo. When no fact produced
        // an aspect tuple, the combos hold no aspect picks, so the layout-based overload on the y
        // branches is tried next.
        var (cornerLabel, cornerQname, cornerParts) = YOpenAxisInfo(yCombos, labels);
        if (cornerLabel.Length == 0 && cornerParts.Count == 0)
            (cornerLabel, cornerQname, cornerParts) = YOpenAxisInfo(y, labels);
        // The last fallback is the first non-empty breakdown label among the first y combo's
        // picks.
        if (cornerLabel.Length == 0 && cornerParts.Count == 0)
            cornerLabel = YBreakdownLabel(yCombos);
        var cornerCodes = YOpenAxisCodes(yCombos);
        // Codes follow the same pattern: taken from the combos when they hold aspect picks,
        // otherwise from the layout's aspect branches.
        if (cornerCodes.Count == 0) cornerCodes = YOpenAxisCodes(y);

        var tables = new List<RenderedTable>();
        foreach (var zCombo in zCombos)
        {
            // Headers are shared between the z tables. Rows are cloned because PlaceFacts assigns
            // Cells on each table's rows.
            var table = new RenderedTable
            {
                Code = tableCode,
                ZAxisCode = ComboCode(zCombo),
                Name = title,
                FilingIndicatorCode = tableCode,
                Reported = reported,
                IsOpenTable = isOpenRowTable || isOpenColumnTable,
                IsOpenRowTable = isOpenRowTable,
                IsOpenColumnTable = isOpenColumnTable,
                IsOpenZTable = isOpenZTable,
                RowCornerLabel = cornerLabel,
                RowCornerQname = cornerQname,
                RowCornerCodes = cornerCodes,
                SuperHeaderLevels = levels,
                Headers = columns.Select(c => c.Header).ToList(),
                Rows = rows.Select(r => CloneRowShell(r.Row)).ToList(),
            };
            // Corner parts are non-empty only when the y axis has two or more aspects. Each part
            // is paired by position with a corner code, and an empty code is used when there are
            // fewer codes than parts.
            table.RowCornerParts = cornerParts.Select((p, index) => new RenderedRowCornerPart
            {
                Label = p.Label,
                Qname = p.Qname,
                EnumerationSetId = OpenAxisEnumerationSet(enumerations, p.Qname, index < cornerCodes.Count ? cornerCodes[index] : "", p.Label),
            }).ToList();
            table.ZChips = zCombo.Picks.Select(p => ZChip(p, labels, enumerations)).Where(c => c != null).Select(c => c!).ToList();
            // isOpenZTable is passed as useZAsSheetSource, so z aspect members become cell
            // dimensions with source "sheet" only in open z tables.
            int matched = PlaceFacts(table, columns, rows, facts, instance, zCombo, defaults, labels, enumerations, availability, isOpenZTable);
            // A table that got no fact is kept only when includeUnreported asks for empty tables.
            if (matched > 0 || includeUnreported) tables.Add(table);
        }
        return tables;
    }

    // ---- breakdown -> rules enumeration (shared) ----------------------------

    private static List<BreakdownBranches> EnumerateBranches(List<Breakdown> breakdowns)
    {
        // Flattens each breakdown into its non-abstract nodes in depth-first pre-order, one
        // BranchNode each, and keeps one BreakdownBranches entry per breakdown even when it has no
        // concrete nodes.
        var outList = new List<BreakdownBranches>();
        foreach (var bd in breakdowns)
        {
            var branches = new List<BranchNode>();
            var stack = new List<Node>(); // full ancestor path (including abstracts)
            // Walk yields pre-order with depths, so trimming the stack to depth entries before
            // pushing leaves exactly the path from the root to this node. Example: after root(0),
            // A(1), B(2), reaching C(1) trims the stack to [root] and then pushes C.
            foreach (var (depth, node) in Walk(bd.Root, 0))
            {
                while (stack.Count > depth) stack.RemoveAt(stack.Count - 1);
                stack.Add(node);
                // Abstract nodes stay on the stack, so they still count as ancestors and can
                // contribute rule filters, but they produce no branch of their own.
                if (node.Abstract) continue;
                branches.Add(new BranchNode
                {
                    BreakdownId = bd.Id,
                    Axis = bd.Axis,
                    Indent = Math.Max(0, depth - 1),
                    Node = node,
                    Accumulated = Accumulate(stack),
                    IsAspect = node.Kind == "aspect",
                    AspectDimClark = node.AspectDimClark,
                    AspectDimQName = node.AspectDimQName,
                    Ancestors = stack.Skip(1).Take(Math.Max(0, stack.Count - 2)).ToList(),
                    BreakdownCode = bd.Code,
                    BreakdownLabel = bd.Label,
                });
            }
            outList.Add(new BreakdownBranches { Id = bd.Id, Axis = bd.Axis, Branches = branches });
        }
        return outList;
    }

    /// <summary>
    /// Recursive pre-order traversal that yields each node before its children, with the root at
    /// depth 0. Recursion depth equals tree depth.
    /// </summary>
    private static IEnumerable<(int depth, Node node)> Walk(Node node, int depth)
    {
        yield return (depth, node);
        foreach (var c in node.Children)
        {
            foreach (var item in Walk(c, depth + 1)) yield return item;
        }
    }

    /// <summary>
    /// Folds every node of Kind "rule" on the path into one constraint, top-down. A deeper rule's
    /// concept replaces an ancestor's concept, and a deeper filter on the same dimension replaces
    /// the ancestor's member.
    /// </summary>
    private static Constraint Accumulate(List<Node> path)
    {
        var c = new Constraint();
        foreach (var node in path.Where(n => n.Kind == "rule"))
        {
            if (node.ConceptClark.Length > 0)
            {
                c.ConceptClark = node.ConceptClark;
                c.ConceptQName = node.ConceptQName;
            }
            foreach (var (dim, mem) in node.RuleFilters)
            {
                c.FilterDims[dim] = mem;
                // QNames are copied only when the node supplies them. If a deeper node changes a
                // member without a QName entry, the ancestor's member QName stays in the map.
                if (node.RuleFilterDimensionQNames.TryGetValue(dim, out var dimQname)) c.FilterDimensionQNames[dim] = dimQname;
                if (node.RuleFilterQNames.TryGetValue(dim, out var memQname)) c.FilterMemberQNames[dim] = memQname;
            }
        }
        return c;
    }

    // Merge-style filters used for sheet-level selection and fact matching.
    private static Constraint MergeConstantOnly(params List<BreakdownBranches>[] lists)
    {
        // Breakdowns with more than one branch, or whose only branch is an aspect, vary across
        // cells and so are excluded. For any key, the first writer in argument order wins.
        var c = new Constraint();
        foreach (var l in lists)
            foreach (var bd in l)
            {
                if (bd.Branches.Count != 1 || bd.Branches[0].IsAspect) continue;
                MergeInto(c, bd.Branches[0].Accumulated, overwrite: false);
            }
        return c;
    }

    // A rule-node concept is binding: it defines both the column concept and the set of
    // concepts in the universe.
    private static HashSet<string>? ConceptUniverse(params List<BreakdownBranches>[] lists)
    {
        var concepts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bd in lists.SelectMany(l => l))
        foreach (var br in bd.Branches.Where(b => !b.IsAspect))
        {
            // A node's own concept is preferred. A branch under a rule ancestor with no concept of
            // its own still contributes the inherited concept.
            var concept = br.Node.ConceptClark.Length > 0 ? br.Node.ConceptClark : br.Accumulated.ConceptClark;
            if (concept.Length > 0) concepts.Add(concept);
        }
        return concepts.Count == 0 ? null : concepts;
    }

    /// <summary>
    /// Collects every dimension the layout mentions: aspect dimensions, accumulated filter
    /// dimensions and the node's own rule filters. Belongs treats any other context dimension as
    /// foreign. The result is not null in any path shown, even though the type allows it.
    /// </summary>
    private static HashSet<string>? DimUniverse(params List<BreakdownBranches>[] lists)
    {
        var dims = new HashSet<string>(StringComparer.Ordinal);
        foreach (var bd in lists.SelectMany(l => l))
        foreach (var br in bd.Branches)
        {
            if (br.IsAspect && br.AspectDimClark.Length > 0) dims.Add(br.AspectDimClark);
            foreach (var d in br.Accumulated.FilterDims.Keys) dims.Add(d);
            // The node's own RuleFilters are added as well, which covers nodes whose Kind is not
            // "rule" and that Accumulate therefore skipped.
            foreach (var d in br.Node.RuleFilters.Keys) dims.Add(d);
        }
        return dims;
    }

    /// <summary>
    /// z aspects are excluded so sheet dimensions may be absent. Dimensions with a default are
    /// excluded because omitting them in a context means the default member.
    /// </summary>
    private static HashSet<string> RequiredAspectDims(
        List<BreakdownBranches> x, List<BreakdownBranches> y, List<BreakdownBranches> z,
        Dictionary<string, string> defaults)
    {
        var required = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in x.Concat(y).Concat(z).SelectMany(bd => bd.Branches))
        {
            if (!b.IsAspect || b.Axis == "z" || b.AspectDimClark.Length == 0) continue;
            if (b.Node.IncludeUnreportedValue) continue;
            if (defaults.ContainsKey(b.AspectDimClark)) continue;
            required.Add(b.AspectDimClark);
        }
        return required;
    }

    /// <summary>
    /// Checks are ordered as concept, then no foreign dimensions, then required dimensions. A fact
    /// with no context passes only when nothing is required.
    /// </summary>
    private static bool Belongs(
        RenderFact fact, RenderContext? ctx, HashSet<string>? concepts, HashSet<string>? dims,
        HashSet<string> requiredDims)
    {
        if (concepts != null && !concepts.Contains(fact.QNameClark)) return false;
        if (ctx == null) return requiredDims.Count == 0;
        foreach (var d in ctx.Dimensions.Keys)
            if (!dims!.Contains(d)) return false;
        return requiredDims.All(dim => ctx.Dimensions.ContainsKey(dim));
    }

    /// <summary>
    /// Builds one axis's combos. Constant branches of each breakdown form a cartesian product, and
    /// aspect branches from all breakdowns form tuples taken from facts. Tuples form the outer loop
    /// and constant prefixes the inner loop, so combos are grouped by tuple. Each pick list is
    /// constant picks first, then aspect picks, so the last pick is the final aspect whenever one
    /// exists. All combos from one call have the same pick count.
    /// </summary>
    private static List<AxisCombo> ExpandBranches(
        string tableCode,
        List<BreakdownBranches> breakdowns,
        List<RenderFact> facts,
        Dictionary<string, RenderContext> contexts,
        bool includeUnreported)
    {
        // An axis with no breakdowns yields one empty combo. It adds no constraint and leaves the
        // table count unchanged.
        if (breakdowns.Count == 0) return new List<AxisCombo> { new AxisCombo() };

        // constant optional branches — cartesian expansion
        var constLists = new List<List<BranchPick>>();
        // aspect branches — one per context, caller order preserved
        var aspectSpecs = new List<(BreakdownBranches bd, BranchNode branch)>();
        foreach (var bd in breakdowns)
        {
            var constant = bd.Branches.Where(b => !b.IsAspect).ToList();
            if (constant.Count > 0)
            {
                constLists.Add(constant.Select(r => new BranchPick { BreakdownId = bd.Id, Branch = r }).ToList());
            }
            aspectSpecs.AddRange(bd.Branches.Where(b => b.IsAspect).Select(a => (bd, a)));
        }

        // Only non-empty constant lists are added, so the product is never empty.
        var constCombos = Product(constLists);
        var aspectTuples = EnumerateAspectTuples(tableCode, aspectSpecs, facts, contexts, includeUnreported);

        var combos = new List<AxisCombo>();
        foreach (var aspectTuple in aspectTuples)
        {
            foreach (var prefix in constCombos)
            {
                var picks = prefix.Concat(aspectTuple).ToList();
                var cons = new Constraint();
                // A combo's indent is the deepest indent among its picks.
                int indent = 0;
                foreach (var p in picks)
                {
                    indent = Math.Max(indent, p.Branch.Indent);
                    // Earlier picks win on conflicting concepts or filters, because merging does
                    // not overwrite.
                    MergeInto(cons, p.Branch.Accumulated, overwrite: false);
                    // A reported aspect member or typed value overrides whatever is merged for
                    // that dimension. A blank pick adds no filter, so the combo accepts any value
                    // of that dimension.
                    if (p.AspectMemberClark.Length > 0 && p.Branch.AspectDimClark.Length > 0)
                    {
                        cons.FilterDims[p.Branch.AspectDimClark] = p.AspectMemberClark;
                        cons.FilterDimensionQNames[p.Branch.AspectDimClark] = p.Branch.AspectDimQName;
                        if (p.AspectMemberQName.Length > 0) cons.FilterMemberQNames[p.Branch.AspectDimClark] = p.AspectMemberQName;
                    }
                    else if (p.AspectTypedValue != null && p.Branch.AspectDimClark.Length > 0)
                    {
                        cons.TypedFilters[p.Branch.AspectDimClark] = p.AspectTypedValue;
                        cons.TypedFilterDimensionQNames[p.Branch.AspectDimClark] = p.Branch.AspectDimQName;
                    }
                }
                combos.Add(new AxisCombo { Picks = picks, Constraint = cons, Indent = indent });
            }
        }
        return combos;
    }

    /// <summary>
    /// Only for table code S.06.02.01.02, drops combos whose concept QName, or any pick's node
    /// concept QName, ends with ":ei2978" (case-insensitive). Every other table passes through
    /// unchanged.
    /// </summary>
    private static List<AxisCombo> FilterEiopaCompatibilityColumns(string tableCode, List<AxisCombo> combos)
    {
        if (tableCode.Equals("S.06.02.01.02", StringComparison.OrdinalIgnoreCase))
            return combos.Where(c =>
                !c.Constraint.ConceptQName.EndsWith(":ei2978", StringComparison.OrdinalIgnoreCase) &&
                !c.Picks.Any(p => p.Branch.Node.ConceptQName.EndsWith(":ei2978", StringComparison.OrdinalIgnoreCase))).ToList();
        return combos;
    }

    /// <summary>
    /// Derives the distinct aspect-member tuples, in fact order, from the facts whose context is
    /// known. A tuple's signature is "id=member" joined by "|", with the member as the Clark name,
    /// else the typed value, else empty. Example: facts carrying members x, y, x give two tuples, x
    /// then y.
    /// </summary>
    private static List<List<BranchPick>> EnumerateAspectTuples(
        string tableCode,
        List<(BreakdownBranches bd, BranchNode branch)> aspects,
        List<RenderFact> facts,
        Dictionary<string, RenderContext> contexts,
        bool includeUnreported)
    {
        if (aspects.Count == 0) return new List<List<BranchPick>> { new List<BranchPick>() };

        var seen = new HashSet<string>(StringComparer.Ordinal);
        var tuples = new List<List<BranchPick>>();
        foreach (var fact in facts)
        {
            if (!contexts.TryGetValue(fact.ContextRef, out var ctx)) continue;
            var picks = new List<BranchPick>();
            var sig = new List<string>();
            bool ok = true;
            foreach (var (bd, br) in aspects)
            {
                // An aspect branch without a dimension Clark name rejects every fact, so such
                // layouts fall back to the no-tuple result.
                if (br.AspectDimClark.Length == 0) { ok = false; break; }
                if (!ctx.Dimensions.TryGetValue(br.AspectDimClark, out var dim))
                {
                    // gap: fact's context doesn't carry this aspect dim.
                    if (ShouldIncludeUnreportedAspect(tableCode, br))
                    {
                        picks.Add(new BranchPick { BreakdownId = bd.Id, Branch = br });
                        sig.Add($"{bd.Id}=");
                        continue;
                    }
                    ok = false; break;
                }
                var pick = new BranchPick
                {
                    BreakdownId = bd.Id,
                    Branch = br,
                    AspectMemberClark = dim.MemberClark,
                    AspectMemberQName = dim.Member,
                    AspectTypedValue = dim.TypedValue.Length > 0 ? dim.TypedValue : null,
                };
                picks.Add(pick);
                sig.Add($"{bd.Id}={(pick.AspectMemberClark.Length > 0 ? pick.AspectMemberClark : (pick.AspectTypedValue ?? ""))}");
            }
            if (!ok) continue;
            var key = string.Join("|", sig);
            // Duplicate signatures are skipped, which keeps one row or column per distinct member
            // tuple.
            if (!seen.Add(key)) continue;
            tuples.Add(picks);
        }
        // With no facts at all, a single all-blank tuple gives unreported tables one placeholder
        // row or column.
        if (includeUnreported && facts.Count == 0)
        {
            var picks = new List<BranchPick>();
            var sig = new List<string>();
            foreach (var (bd, br) in aspects)
            {
                picks.Add(new BranchPick { BreakdownId = bd.Id, Branch = br });
                sig.Add($"{bd.Id}=");
            }
            if (seen.Add(string.Join("|", sig))) tuples.Add(picks);
        }
        else if (aspects.Count == 1)
        {
            var (bd, br) = aspects[0];
            if (ShouldAlwaysIncludeUnreportedAspect(tableCode, br) && seen.Add($"{bd.Id}="))
                tuples.Add(new List<BranchPick> { new BranchPick { BreakdownId = bd.Id, Branch = br } });
        }
        // No tuples means one empty tuple, so the constant combos are still produced, just without
        // aspect picks.
        return tuples.Count == 0 ? new List<List<BranchPick>> { new List<BranchPick>() } : tuples;
    }

    /// <summary>
    /// z aspects accept absence so sheets exist for facts without that dimension. The node flag and
    /// the table-specific case also allow it.
    /// </summary>
    private static bool ShouldIncludeUnreportedAspect(string tableCode, BranchNode branch)
    {
        return branch.Node.IncludeUnreportedValue ||
            branch.Axis == "z" ||
            ShouldAlwaysIncludeUnreportedAspect(tableCode, branch);
    }

    /// <summary>
    /// True only for table S.04.05.01.02, on the x axis, when the aspect dimension QName equals
    /// "s2c_dim:LR" (case-insensitive).
    /// </summary>
    private static bool ShouldAlwaysIncludeUnreportedAspect(string tableCode, BranchNode branch)
    {
        return tableCode.Equals("S.04.05.01.02", StringComparison.OrdinalIgnoreCase) &&
            branch.Axis == "x" &&
            branch.AspectDimQName.Equals("s2c_dim:LR", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A z axis is open as soon as one aspect branch has IncludeUnreportedValue set, passes the
    /// name check, or has an enumeration set. The set is looked up by dimension QName, its local
    /// part, the axis label and the code. With no catalogue, only the first two checks apply.
    /// </summary>
    private static bool IsOpenZTable(List<BreakdownBranches> zBranches, LabelResolver labels, TableEnumerationCatalog? enumerations)
    {
        foreach (var branch in zBranches.SelectMany(b => b.Branches).Where(b => b.IsAspect))
        {
            if (branch.Node.IncludeUnreportedValue) return true;
            if (LooksLikeEbaDynamicZAspect(branch)) return true;
            if (enumerations != null)
            {
                var code = branch.Node.Code.Length > 0 ? branch.Node.Code : branch.BreakdownCode;
                var label = AspectAxisLabel(branch, labels);
                if (!string.IsNullOrEmpty(OpenAxisEnumerationSet(enumerations, branch.AspectDimQName, code, label)))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A plain case-insensitive substring test on the whole dimension QName, limited to the z axis.
    /// </summary>
    private static bool LooksLikeEbaDynamicZAspect(BranchNode branch)
    {
        return branch.Axis.Equals("z", StringComparison.OrdinalIgnoreCase) &&
            branch.AspectDimQName.Contains("eba", StringComparison.OrdinalIgnoreCase);
    }

    // Cartesian product preserving order.
    private static List<List<BranchPick>> Product(List<List<BranchPick>> lists)
    {
        if (lists.Count == 0) return new List<List<BranchPick>> { new List<BranchPick>() };
        var acc = new List<List<BranchPick>> { new List<BranchPick>() };
        foreach (var list in lists)
        {
            acc = acc.SelectMany(prefix => list.Select(item => prefix.Append(item).ToList())).ToList();
        }
        return acc;
    }

    // ---- x-axis grid -------------------------------------------------------

    private static List<ColumnState> BuildColumns(
        string tableCode,
        List<AxisCombo> combos,
        LabelResolver labels,
        TableEnumerationCatalog? enumerations,
        out List<List<RenderedHeaderGroup>> levels)
    {
        var columns = new List<ColumnState>();
        levels = new List<List<RenderedHeaderGroup>>();
        if (combos.Count == 0) return columns;

        // The leaf is the last pick; leafPos is -1 when x has no breakdowns, giving null leaf
        // picks and empty headers.
        int leafPos = combos[0].Picks.Count - 1;
        // Accumulating (non-aspect) breakdowns form super-header bands; aspect breakdowns
        // own the leaf cells.
        var superPositions = new List<int>();
        for (int p = 0; p < combos[0].Picks.Count; p++)
        {
            var br = combos[0].Picks[p].Branch;
            // Only constant picks whose accumulated constraint fixes a concept or a filter get a
            // super-header band.
            if (!br.IsAspect && (br.Accumulated.ConceptClark.Length > 0 || br.Accumulated.FilterDims.Count > 0))
                superPositions.Add(p);
        }

        foreach (var (combo, index) in combos.Select((c, i) => (c, i)))
        {
            var leafPick = leafPos >= 0 ? combo.Picks[leafPos] : null;
            var (headerLabel, qname) = ColumnHeader(leafPick, combo, labels);
            // The value set is looked up by column code, header label, QName, its local part,
            // concept QName and concept local part. Only when that finds nothing does the
            // positional lookup by column index run.
            string enumSetId = enumerations?.FindSetForKey(
                ComboCode(combo),
                headerLabel,
                qname,
                RenderNameUtils.LocalPart(qname),
                combo.Constraint.ConceptQName,
                RenderNameUtils.LocalPart(combo.Constraint.ConceptQName)) ?? "";
            if (enumSetId.Length == 0)
            {
                enumSetId = enumerations?.FindSetForColumn(index) ?? "";
            }
            columns.Add(new ColumnState
            {
                // An open column's header, like an open row's header part, carries the allowed
                // values of its key.
                Header = new RenderedHeaderCell { Code = ComboCode(combo), Label = headerLabel, Qname = qname, EnumerationSetId = leafPick?.Branch.IsAspect == true ? OpenAxisEnumerationSet(enumerations, leafPick.Branch.AspectDimQName, PickCode(leafPick), headerLabel, qname) : "" },
                Constraint = combo.Constraint,
                EnumerationSetId = enumSetId,
                OpenAspects = combo.Picks.Where(p => p.Branch.IsAspect)
                    .Select(p => OpenAspect(p, enumSetId.Length == 0))
                    .ToList(),
            });
        }

        // super headers: consecutive runs of identical keys
        var headerGroups = new List<RenderedHeaderGroup>();
        // Groups from every super position go into the same list, which becomes a single level at
        // the bottom. The leaf position is skipped because the leaf header already shows it.
        foreach (int pos in superPositions)
        {
            if (pos == leafPos) continue;
            string? curKey = null;
            string curLabel = "";
            string curQname = "";
            int run = 0;
            void Flush()
            {
                if (curKey != null && run > 0)
                    headerGroups.Add(new RenderedHeaderGroup { Label = curLabel, Qname = curQname, Colspan = run });
            }
            // Runs of equal keys merge into one group. Example: keys A, A, B give A with colspan 2
            // and B with colspan 1.
            foreach (var combo in combos)
            {
                var pick = combo.Picks[pos];
                var (label, qname, key) = SuperHeaderLabel(pick, labels);
                if (curKey == null)
                {
                    curLabel = label; curQname = qname; curKey = key; run = 1;
                }
                else if (key == curKey)
                {
                    run++;
                }
                else
                {
                    Flush();
                    curLabel = label; curQname = qname; curKey = key; run = 1;
                }
            }
            Flush();
        }

        // ---- parent-level bands -------------------------------------------------
        // Group leaf columns by their depth-`d` ancestor; dedupe consecutive identical
        // parent nodes into one band with colspan = run length; drop levels without labels.
        var leafBranches = combos.Select(c => leafPos >= 0 ? c.Picks[leafPos].Branch : null).ToList();
        int maxDepth = leafBranches.Max(b => b?.Ancestors.Count ?? 0);
        var hideLeafLabel = new bool[leafBranches.Count];

        var rootKeys = leafBranches.Select(b => Ancestor(AncestorAt(b, 0))).ToList();
        // The initial previous keys carry the column index, so no column matches "previous" at
        // depth 0.
        var previous = leafBranches.Select((_, i) => (kind: "init", node: (Node?)null, column: i)).ToList();

        for (int d = 0; d < maxDepth; d++)
        {
            var row = new List<RenderedHeaderGroup>();
            (string kind, Node? node, int column)? current = null;
            string curLabel = ""; string curQname = "";
            int runLen = 0;
            bool anyNamed = false;
            var levelKeys = new List<(string kind, Node? node, int column)>();
            for (int i = 0; i < leafBranches.Count; i++)
            {
                var branch = leafBranches[i];
                var node = AncestorAt(branch, d);
                (string kind, Node? node, int column) a;
                string label = ""; string qname = "";
                // Null-node keys and blanked keys carry the column index, so they never merge with
                // neighbours; only real ancestor keys with column -1 merge across columns.
                if (node == null) { a = ("none", null, i); }
                else
                {
                    var labelNode = node;
                    // An abstract node yields to the next ancestor when that one is a
                    // labelled abstract node.
                    if (node.Abstract)
                    {
                        // The leaf node is never abstract, because only non-abstract nodes become
                        // branches, so it never takes over an abstract node's label.
                        var next = AncestorAt(branch, d + 1);
                        if (next != null && !ReferenceEquals(next, node) && next.Abstract && next.Label.Length > 0)
                            labelNode = next;
                    }
                    a = Ancestor(labelNode);
                    label = labelNode.Label; qname = labelNode.Id;
                    // A deeper level that repeats the column's top-level node is blanked.
                    if (d > 0 && a.Equals(rootKeys[i]))
                    {
                        a = ("blank-root", null, i);
                        label = ""; qname = "";
                    }
                    else if (a.Equals(previous[i]))
                    {
                        // A node repeated from the level above is blanked instead of merged.
                        a = ("blank-prev", null, i);
                        label = ""; qname = "";
                    }
                }
                levelKeys.Add(a);
                if (label.Length > 0) anyNamed = true;
                if (current == null)
                {
                    current = a; curLabel = label; curQname = qname; runLen = 1;
                }
                else if (a.Equals(current.Value))
                {
                    runLen++;
                }
                else
                {
                    row.Add(new RenderedHeaderGroup { Label = curLabel, Qname = curQname, Colspan = runLen });
                    current = a; curLabel = label; curQname = qname; runLen = 1;
                }
            }
            if (current != null)
                row.Add(new RenderedHeaderGroup { Label = curLabel, Qname = curQname, Colspan = runLen });
            // A level where every label is empty is dropped, but previous still advances so
            // blanking stays aligned with depth.
            if (anyNamed) levels.Add(row);
            previous = levelKeys;
        }
        if (levels.Count > 0)
        {
            int lastDepth = maxDepth - 1;
            for (int i = 0; i < leafBranches.Count; i++)
            {
                var b = leafBranches[i];
                // A leaf with at most lastDepth ancestors had its own label shown in a band, so
                // its leaf header is cleared. Example: with maxDepth 2, a leaf with one ancestor
                // shows its label at depth 1 and is hidden; a leaf with two ancestors keeps its
                // label.
                if (b != null && !(lastDepth < b.Ancestors.Count)) hideLeafLabel[i] = true;
            }
        }
        for (int i = 0; i < hideLeafLabel.Length; i++)
        {
            if (hideLeafLabel[i]) columns[i].Header.Label = "";
        }
        // Synthetic breakdown-group banner at the outermost level.
        var banner = BuildBreakdownBanner(tableCode, combos, columns.Count);
        if (banner.Count > 0 && banner.Any(g => g.Label.Length > 0))
            levels.Insert(0, banner);

        if (headerGroups.Count > 0) levels.Add(headerGroups);
        return columns;
    }

    // Synthetic banner group headers for breakdown levels above the leaf grid.
    private static List<RenderedHeaderGroup> BuildBreakdownBanner(
        string tableCode,
        List<AxisCombo> combos,
        int columnCount)
    {
        // Each combo counts toward the banner once, under its first labelled breakdown, so the
        // spans add up to at most the column count.
        var ids = new List<string>();
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        var spans = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var combo in combos)
        {
            var labelled = combo.Picks.Where(p => p.Branch.BreakdownLabel.Length > 0);
            var contributing = labelled.Take(1);
            foreach (var pick in contributing)
            {
                var id = pick.Branch.BreakdownId;
                if (!labels.ContainsKey(id))
                {
                    labels[id] = pick.Branch.BreakdownLabel;
                    spans[id] = 0;
                    ids.Add(id);
                }
                spans[id]++;
            }
        }
        if (ids.Count == 0) return new List<RenderedHeaderGroup>();

        var groups = new List<RenderedHeaderGroup>();
        int total = ids.Sum(id => spans[id]);
        // The shortfall goes into one leading blank group. Example: 5 columns with 3 combos
        // labelled under one breakdown give a blank group of 2, then that breakdown with colspan
        // 3.
        if (total < columnCount)
            groups.Add(new RenderedHeaderGroup { Label = "", Qname = "", Colspan = columnCount - total });
        groups.AddRange(ids.Select(id => new RenderedHeaderGroup { Label = labels[id], Qname = id, Colspan = spans[id] }));
        return groups;
    }

    /// <summary>
    /// Label precedence is node label, then concept metric label, then last filter member label.
    /// The key prefix keeps a node id from colliding with an equal concept or filter QName, and the
    /// blank key is unique per breakdown and node.
    /// </summary>
    private static (string label, string qname, string key) SuperHeaderLabel(
        BranchPick pick,
        LabelResolver labels)
    {
        var branch = pick.Branch;
        if (branch.Node.Label.Length > 0)
            return (branch.Node.Label, branch.Node.Id, "node:" + branch.Node.Id);
        if (branch.Node.ConceptQName.Length > 0)
        {
            var label = labels.Metric(branch.Node.ConceptQName);
            return (label, branch.Node.ConceptQName, "concept:" + branch.Node.ConceptQName);
        }
        var fq = LastFilterQName(branch);
        if (fq.Length > 0)
        {
            var label = labels.Member(fq);
            return (label, fq, "filter:" + fq);
        }
        return ("", "", "blank:" + branch.BreakdownId + ":" + branch.Node.Id);
    }

    /// <summary>
    /// Builds one RowState per y combo. When any combo has more than one aspect pick, rows become
    /// multi-part: each aspect gets a header part with its own value set, and the row code comes
    /// from the leaf pick rather than from the whole combo.
    /// </summary>
    private static List<RowState> BuildRows(
        List<AxisCombo> combos,
        LabelResolver labels,
        TableEnumerationCatalog? enumerations)
    {
        var aspectsByRow = combos.Select(c => c.Picks.Where(p => p.Branch.IsAspect).ToList()).ToList();
        bool openRow = aspectsByRow.Any(p => p.Count > 1);
        var rows = new List<RowState>();
        // One row per combo.
        int i = 0;
        while (i < combos.Count)
        {
            var combo = combos[i];
            // A combo with no picks (y has no breakdowns) gets an empty RowState, whose empty
            // constraint matches every fact.
            if (combo.Picks.Count == 0) { rows.Add(new RowState()); i++; continue; }
            var leaf = combo.Picks.Last();
            var (headerLabel, qname) = RowHeader(leaf, combo, labels);
            // An unreported leaf aspect on one of the blank open-key dimensions gets no row code.
            bool independentAspect = leaf.Branch.IsAspect
                && leaf.AspectTypedValue == null
                && leaf.AspectMemberQName.Length == 0
                && IsBlankEiopaOpenKeyDimension(leaf.Branch.AspectDimQName);
            var row = new RenderedRow
            {
                Label = headerLabel,
                Qname = qname,
                Indent = combo.Indent,
                Code = independentAspect ? "" :
                    openRow ? PickCode(leaf) : ComboCode(combo),
                IsOpenKey = leaf.Branch.IsAspect && (leaf.AspectTypedValue != null || leaf.AspectMemberQName.Length > 0),
            };
            var openAspects = new List<OpenAspectState>();
            if (openRow)
            {
                foreach (var part in aspectsByRow[i])
                {
                    var (label, partQname, isKey) = AspectPickHeader(part, labels);
                    string partEnumSetId = OpenAxisEnumerationSet(enumerations, part.Branch.AspectDimQName, PickCode(part), label, partQname);
                    row.HeaderParts.Add(new RenderedRowHeaderPart
                    {
                        Label = label,
                        Qname = partQname,
                        IsKey = isKey,
                        Code = part.Branch.Node.Code,
                        EnumerationSetId = partEnumSetId,
                    });
                    openAspects.Add(OpenAspect(part, partEnumSetId.Length == 0));
                }
            }
            // The row set is looked up with the row code, which may be empty, then by row index.
            string rowEnumSetId = enumerations?.FindSetForKey(
                row.Code,
                headerLabel,
                qname,
                RenderNameUtils.LocalPart(qname),
                combo.Constraint.ConceptQName,
                RenderNameUtils.LocalPart(combo.Constraint.ConceptQName)) ?? "";
            if (rowEnumSetId.Length == 0)
            {
                rowEnumSetId = enumerations?.FindSetForRow(i) ?? "";
            }
            // Single-aspect rows still record their aspect picks, so template cells carry the
            // row's dimension.
            if (!openRow)
            {
                openAspects.AddRange(combo.Picks.Where(p => p.Branch.IsAspect).Select(p => OpenAspect(p, rowEnumSetId.Length == 0)));
            }
            rows.Add(new RowState { Row = row, Constraint = combo.Constraint, EnumerationSetId = rowEnumSetId, OpenAspects = openAspects });
            i++;
        }
        return rows;
    }

    /// <summary>
    /// A pick is typed when it has a typed value, or when it has no member and either the caller
    /// treats blanks as typed or the dimension is a blank open-key dimension.
    /// </summary>
    private static OpenAspectState OpenAspect(BranchPick pick, bool blankValueIsTyped)
    {
        bool typed = pick.AspectTypedValue != null ||
            (pick.AspectMemberQName.Length == 0 && (blankValueIsTyped || IsBlankEiopaOpenKeyDimension(pick.Branch.AspectDimQName)));
        return new OpenAspectState
        {
            DimensionClark = pick.Branch.AspectDimClark,
            DimensionQName = pick.Branch.AspectDimQName,
            IsTyped = typed,
            MemberClark = pick.AspectMemberClark,
            MemberQName = pick.AspectMemberQName,
            TypedValue = pick.AspectTypedValue ?? "",
        };
    }

    /// <summary>
    /// Works in two phases. Every row and column pair first gets a template cell with codes,
    /// read-only state and value set. Then each fact that matches the z constraint is placed at the
    /// most specific matching column and row. The first fact to reach a cell keeps it, and the
    /// return value counts the placed facts.
    /// </summary>
    private static int PlaceFacts(
        RenderedTable table,
        List<ColumnState> columns,
        List<RowState> rowStates,
        List<RenderFact> facts,
        RenderInstance instance,
        AxisCombo z,
        Dictionary<string, string> defaults,
        LabelResolver labels,
        TableEnumerationCatalog? enumerations,
        TableCellAvailabilityCatalog availability,
        bool useZAsSheetSource)
    {
        string zCode = ComboCode(z);
        for (int rowIndex = 0; rowIndex < table.Rows.Count; rowIndex++)
        {
            // table.Rows are clones of rowStates, so the index stays in range; an empty RowState
            // is the guard.
            var rowState = rowIndex < rowStates.Count ? rowStates[rowIndex] : new RowState();
            table.Rows[rowIndex].Cells = columns.Select((columnState, columnIndex) =>
            {
                var cell = BuildTemplateCell(rowState, columnState, z, defaults, instance, enumerations, useZAsSheetSource);
                cell.RowCode = RowCode(rowState.Row);
                cell.ColumnCode = columnState.Header.Code;
                cell.ZCode = zCode;
                cell.ReadOnly = IsReadOnlyTemplateCell(table.Code, cell, availability);
                cell.EnumerationSetId = ValueEnumerationSetForCell(cell, enumerations);
                // Read-only cells carry no value set, whatever the lookup found.
                if (cell.ReadOnly) cell.EnumerationSetId = "";
                return cell;
            }).ToList();
        }

        var rowConstraints = rowStates.Select(r => r.Constraint).ToList();
        int matched = 0;
        for (int factIndex = 0; factIndex < facts.Count; factIndex++)
        {
            var fact = facts[factIndex];
            if (!instance.Contexts.TryGetValue(fact.ContextRef, out var ctx)) continue;
            if (!Matches(fact, ctx, z.Constraint, defaults)) continue;

            int colIndex = FindMatch(columns.Select(c => c.Constraint).ToList(), fact, ctx, defaults);
            if (colIndex < 0) continue;
            int targetRow = FindMatch(rowConstraints, fact, ctx, defaults);
            if (targetRow < 0) continue;
            // A cell that already holds a value keeps it, so later facts for the same cell are
            // dropped and not counted.
            if (table.Rows[targetRow].Cells[colIndex].Value.Length > 0) continue;
            var template = table.Rows[targetRow].Cells[colIndex];
            var unit = fact.UnitRef.Length > 0 ? instance.Units.GetValueOrDefault(fact.UnitRef) : null;
            // A set keyed by the fact's own value takes precedence over the set found from the
            // cell's concept.
            string valueEnumSetId = enumerations?.FindSetForValue(fact.Value) ?? "";
            if (valueEnumSetId.Length == 0) valueEnumSetId = ValueEnumerationSetForCell(template, enumerations);
            var cell = new RenderedCell
            {
                RowCode = template.RowCode,
                ColumnCode = template.ColumnCode,
                ZCode = template.ZCode,
                Value = fact.Value,
                DisplayValue = fact.Value.IndexOf(':') >= 0 ? labels.Member(fact.Value) : fact.Value,
                QName = fact.QName,
                LocalName = fact.LocalName,
                Concept = fact.QNameClark,
                ContextRef = fact.ContextRef,
                UnitRef = fact.UnitRef,
                Decimals = fact.Decimals ?? "",
                Precision = fact.Precision ?? "",
                Scale = fact.Scale ?? "",
                Currency = unit?.Currency ?? "",
                EnumerationSetId = template.ReadOnly ? "" : valueEnumSetId,
                ReadOnly = template.ReadOnly,
                Dimensions = template.Dimensions,
            };
            table.Rows[targetRow].Cells[colIndex] = cell;
            matched++;
        }
        return matched;
    }

    private static string ValueEnumerationSetForCell(RenderedCell cell, TableEnumerationCatalog? enumerations)
    {
        return enumerations?.FindSetForKey(
            cell.QName,
            cell.LocalName,
            RenderNameUtils.LocalPart(cell.QName),
            cell.Concept,
            RenderNameUtils.LocalPart(cell.Concept)) ?? "";
    }

    private static string OpenAxisEnumerationSet(
        TableEnumerationCatalog? enumerations,
        string aspectQName,
        string code,
        params string[] labelsAndQNames)
    {
        var keys = new List<string> { aspectQName, RenderNameUtils.LocalPart(aspectQName) };
        keys.AddRange(labelsAndQNames);
        keys.Add(code);
        return enumerations?.FindSetForKey(keys.ToArray()) ?? "";
    }

    /// <summary>
    /// A cell without a concept, including a blank cell from a constraint conflict, is read-only.
    /// Otherwise the availability catalogue decides by table, row, column and z codes.
    /// </summary>
    private static bool IsReadOnlyTemplateCell(string tableCode, RenderedCell cell, TableCellAvailabilityCatalog availability)
    {
        return cell.Concept.Length == 0 || cell.QName.Length == 0
            ? true
            : !availability.IsReportable(tableCode, cell.RowCode, cell.ColumnCode, cell.ZCode);
    }

    /// <summary>
    /// Multi-part rows may have no row code, so the first header part with a code stands in.
    /// </summary>
    private static string RowCode(RenderedRow row)
    {
        if (row.Code.Length > 0) return row.Code;
        return row.HeaderParts.FirstOrDefault(part => part.Code.Length > 0)?.Code ?? "";
    }

    /// <summary>
    /// Merges the z, row and column constraints strictly, in that order. Any conflict yields an
    /// empty cell with no concept, which is then read-only. Fixed member filters and typed filters
    /// are listed in ordinal dimension order, followed by open-aspect dimensions from sheet, row
    /// and column. A fixed entry is skipped when an open aspect already covers its dimension.
    /// </summary>
    private static RenderedCell BuildTemplateCell(
        RowState rowState,
        ColumnState columnState,
        AxisCombo z,
        Dictionary<string, string> defaults,
        RenderInstance instance,
        TableEnumerationCatalog? enumerations,
        bool useZAsSheetSource)
    {
        var cellConstraint = new Constraint();
        if (!TryMergeTemplate(cellConstraint, z.Constraint) ||
            !TryMergeTemplate(cellConstraint, rowState.Constraint) ||
            !TryMergeTemplate(cellConstraint, columnState.Constraint))
            return new RenderedCell();

        var zAspects = useZAsSheetSource
            ? z.Picks.Where(p => p.Branch.IsAspect).Select((p, ai) => ToRenderedDimension(OpenAspect(p, false), "sheet", ai, defaults))
            : Enumerable.Empty<RenderedCellDimension>();
        var rowAspects = rowState.OpenAspects.Select((a, ai) => ToRenderedDimension(a, "row", ai, defaults));
        var columnAspects = columnState.OpenAspects.Select((a, ai) => ToRenderedDimension(a, "column", ai, defaults));
        // Open aspects without a dimension Clark name are dropped before deduplication.
        var cellDimensions = zAspects.Concat(rowAspects).Concat(columnAspects).Where(d => d.DimensionClark.Length > 0).ToList();
        var seenDims = cellDimensions.Select(d => d.DimensionClark).ToHashSet(StringComparer.Ordinal);
        var templateDimensions = new List<RenderedCellDimension>();
        foreach (var (dim, member) in cellConstraint.FilterDims.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (seenDims.Contains(dim)) continue;
            templateDimensions.Add(new RenderedCellDimension
            {
                Dimension = cellConstraint.FilterDimensionQNames.GetValueOrDefault(dim, ""),
                DimensionClark = dim,
                Member = cellConstraint.FilterMemberQNames.GetValueOrDefault(dim, ""),
                MemberClark = member,
                OmitWhenDefault = defaults.TryGetValue(dim, out var defaultMember) && defaultMember == member,
            });
        }

        foreach (var (dim, value) in cellConstraint.TypedFilters.OrderBy(kv => kv.Key, StringComparer.Ordinal))
        {
            if (seenDims.Contains(dim)) continue;
            templateDimensions.Add(new RenderedCellDimension
            {
                Dimension = cellConstraint.TypedFilterDimensionQNames.GetValueOrDefault(dim, ""),
                DimensionClark = dim,
                IsTyped = true,
                TypedValue = value,
            });
        }

        templateDimensions.AddRange(cellDimensions);

        var template = new RenderedCell
        {
            QName = cellConstraint.ConceptQName,
            Concept = cellConstraint.ConceptClark,
            LocalName = RenderNameUtils.LocalPart(cellConstraint.ConceptQName),
            Dimensions = templateDimensions,
        };
        // The metadata step runs last, so its unit and decimals override the ones copied from
        // instance facts.
        ApplyTemplateFactDefaults(template, instance);
        ApplyTableFactMetadata(template, enumerations);
        return template;
    }

    private static void ApplyTableFactMetadata(RenderedCell cell, TableEnumerationCatalog? enumerations)
    {
        // The catalogue's type code is compared after trimming and lowercasing. Only "m", "s" and
        // "e" change the cell; any other code leaves it untouched.
        var metadata = enumerations?.FactMetadataForConcept(cell.QName);
        if (metadata == null) return;
        switch (metadata.Type.Trim().ToLowerInvariant())
        {
            case "m":
                cell.ConceptType = "monetaryItemType";
                cell.ConceptIsNumeric = true;
                cell.ConceptIsMonetary = true;
                cell.UnitRef = "pp_currency";
                // Decimals default to "0" only when neither decimals nor precision came from a
                // fact.
                if (cell.Decimals.Length == 0 && cell.Precision.Length == 0) cell.Decimals = "0";
                break;
            case "s":
                cell.ConceptType = "stringItemType";
                cell.ConceptIsNumeric = false;
                cell.ConceptIsMonetary = false;
                cell.UnitRef = "";
                cell.Decimals = "";
                cell.Precision = "";
                break;
            case "e":
                cell.ConceptType = "enumerationItemType";
                cell.ConceptIsNumeric = false;
                cell.ConceptIsMonetary = false;
                cell.UnitRef = "";
                cell.Decimals = "";
                cell.Precision = "";
                break;
        }
    }

    /// <summary>
    /// Unlike MergeInto, a conflicting concept, member or typed value fails the merge. Example: z
    /// fixes dimension D to m1 and the column fixes D to m2, so it returns false. The target may
    /// already be partly changed by then, and the caller discards it.
    /// </summary>
    private static bool TryMergeTemplate(Constraint target, Constraint source)
    {
        if (source.ConceptClark.Length > 0)
        {
            if (target.ConceptClark.Length > 0 && target.ConceptClark != source.ConceptClark) return false;
            target.ConceptClark = source.ConceptClark;
            target.ConceptQName = source.ConceptQName;
        }
        foreach (var (dim, mem) in source.FilterDims)
        {
            if (target.FilterDims.TryGetValue(dim, out var existing) && existing != mem) return false;
            target.FilterDims[dim] = mem;
            if (source.FilterDimensionQNames.TryGetValue(dim, out var dimQname)) target.FilterDimensionQNames[dim] = dimQname;
            if (source.FilterMemberQNames.TryGetValue(dim, out var memQname)) target.FilterMemberQNames[dim] = memQname;
        }
        foreach (var (dim, value) in source.TypedFilters)
        {
            if (target.TypedFilters.TryGetValue(dim, out var existing) && existing != value) return false;
            target.TypedFilters[dim] = value;
            if (source.TypedFilterDimensionQNames.TryGetValue(dim, out var dimQname)) target.TypedFilterDimensionQNames[dim] = dimQname;
        }
        return true;
    }

    /// <summary>
    /// Records where the dimension came from and its index within that source; SourceRow and
    /// SourceColumn are set to 0. Omission applies only to explicit members equal to the default.
    /// </summary>
    private static RenderedCellDimension ToRenderedDimension(
        OpenAspectState aspect,
        string source,
        int index,
        Dictionary<string, string> defaults)
    {
        return new RenderedCellDimension
        {
            Dimension = aspect.DimensionQName,
            DimensionClark = aspect.DimensionClark,
            Member = aspect.MemberQName,
            MemberClark = aspect.MemberClark,
            IsTyped = aspect.IsTyped,
            TypedValue = aspect.TypedValue,
            Source = source,
            SourceIndex = index,
            SourceRow = 0,
            SourceColumn = 0,
            OmitWhenDefault = aspect.MemberClark.Length > 0 &&
                defaults.TryGetValue(aspect.DimensionClark, out var defaultMember) &&
                defaultMember == aspect.MemberClark,
        };
    }

    /// <summary>
    /// Copies unit, decimals, precision, scale and currency from the first instance fact of the
    /// same concept, preferring one that has a unit. Without any such fact it falls back on the
    /// concept's local-name prefix, after leading underscores are trimmed and the name is
    /// lowercased.
    /// </summary>
    private static void ApplyTemplateFactDefaults(RenderedCell cell, RenderInstance instance)
    {
        if (cell.Concept.Length == 0) return;
        var fact = instance.Facts.FirstOrDefault(f => f.QNameClark == cell.Concept && f.UnitRef.Length > 0)
            ?? instance.Facts.FirstOrDefault(f => f.QNameClark == cell.Concept);
        if (fact != null)
        {
            cell.UnitRef = fact.UnitRef;
            cell.Decimals = fact.Decimals ?? "";
            cell.Precision = fact.Precision ?? "";
            cell.Scale = fact.Scale ?? "";
            var unit = fact.UnitRef.Length > 0 ? instance.Units.GetValueOrDefault(fact.UnitRef) : null;
            cell.Currency = unit?.Currency ?? "";
        }
        else
        {
            var localName = RenderNameUtils.LocalPart(cell.QName).TrimStart('_').ToLowerInvariant();
            // The "mi" prefix takes the first unit whose measure starts with "iso4217:", else any
            // unit, with decimals "0". An instance without units leaves UnitRef empty.
            if (localName.StartsWith("mi", StringComparison.Ordinal))
            {
                var unit = instance.Units.Values.FirstOrDefault(u => u.Measure.StartsWith("iso4217:", StringComparison.OrdinalIgnoreCase))
                    ?? instance.Units.Values.FirstOrDefault();
                cell.UnitRef = unit?.Id ?? "";
                cell.Decimals = "0";
                cell.Currency = unit?.Currency ?? "";
            }
            else if (localName.StartsWith("pi", StringComparison.Ordinal) ||
                     localName.StartsWith("ri", StringComparison.Ordinal) ||
                     localName.StartsWith("ii", StringComparison.Ordinal))
            {
                // The prefixes "pi", "ri" and "ii" take the first unit whose measure ends in
                // ":pure", else any unit; any other prefix leaves the cell unchanged.
                var unit = instance.Units.Values.FirstOrDefault(u => u.Measure.EndsWith(":pure", StringComparison.OrdinalIgnoreCase))
                    ?? instance.Units.Values.FirstOrDefault();
                cell.UnitRef = unit?.Id ?? "";
                cell.Decimals = "0";
            }
        }
    }

    /// <summary>
    /// Copies row fields and header parts but not Cells, so each z table gets its own row objects
    /// to fill.
    /// </summary>
    private static RenderedRow CloneRowShell(RenderedRow row)
    {
        return new RenderedRow
        {
            Code = row.Code,
            Label = row.Label,
            Qname = row.Qname,
            Indent = row.Indent,
            IsOpenKey = row.IsOpenKey,
            HeaderParts = row.HeaderParts.Select(h => new RenderedRowHeaderPart { Label = h.Label, Qname = h.Qname, IsKey = h.IsKey, Code = h.Code, EnumerationSetId = h.EnumerationSetId }).ToList(),
        };
    }

    /// <summary>
    /// Picks the matching constraint with the highest specificity: 1 for a concept plus one per
    /// member filter and per typed filter. The strict comparison keeps the earliest index on ties.
    /// Example: {C} scores 1 and {C, D=m} scores 2, so the second wins when both match; -1 means
    /// none matched.
    /// </summary>
    private static int FindMatch(
        List<Constraint> items,
        RenderFact fact,
        RenderContext ctx,
        Dictionary<string, string> defaults)
    {
        int best = -1; int bestSpec = -1;
        for (int i = 0; i < items.Count; i++)
        {
            if (!Matches(fact, ctx, items[i], defaults)) continue;
            int spec = (items[i].ConceptClark.Length > 0 ? 1 : 0) + items[i].FilterDims.Count + items[i].TypedFilters.Count;
            if (spec > bestSpec) { bestSpec = spec; best = i; }
        }
        return best;
    }

    /// <summary>
    /// A constraint matches when its concept, if set, equals the fact's concept, and every member
    /// and typed filter agrees with the context. A missing member dimension is accepted only when
    /// the filter member is that dimension's default. Extra context dimensions are ignored, so an
    /// empty constraint matches any fact with a context.
    /// </summary>
    private static bool Matches(RenderFact fact, RenderContext? ctx, Constraint c, Dictionary<string, string> defaults)
    {
        if (ctx == null) return false;
        if (c.ConceptClark.Length > 0 && fact.QNameClark != c.ConceptClark) return false;
        foreach (var (dim, mem) in c.FilterDims)
        {
            if (!ctx.Dimensions.TryGetValue(dim, out var actual))
            {
                if (!defaults.TryGetValue(dim, out var defaultMember) || defaultMember != mem) return false;
                continue;
            }
            if (actual.MemberClark != mem) return false;
        }
        foreach (var (dim, val) in c.TypedFilters)
        {
            // Typed filters have no default fallback, so the dimension must be present with the
            // exact value.
            if (!ctx.Dimensions.TryGetValue(dim, out var actual) || actual.TypedValue != val) return false;
        }
        return true;
    }

    /// <summary>
    /// Without overwrite, each key keeps its first value. Each QName map is merged on its own, so
    /// it can hold entries whose Clark entry came from an earlier source. Every caller in this
    /// class passes false.
    /// </summary>
    private static void MergeInto(Constraint target, Constraint source, bool overwrite)
    {
        if (source.ConceptClark.Length > 0 && (overwrite || target.ConceptClark.Length == 0))
        {
            target.ConceptClark = source.ConceptClark;
            target.ConceptQName = source.ConceptQName;
        }
        foreach (var (dim, mem) in source.FilterDims)
            if (overwrite || !target.FilterDims.ContainsKey(dim)) target.FilterDims[dim] = mem;
        foreach (var (dim, q) in source.FilterDimensionQNames)
            if (overwrite || !target.FilterDimensionQNames.ContainsKey(dim)) target.FilterDimensionQNames[dim] = q;
        foreach (var (dim, q) in source.FilterMemberQNames)
            if (overwrite || !target.FilterMemberQNames.ContainsKey(dim)) target.FilterMemberQNames[dim] = q;
        foreach (var (dim, v) in source.TypedFilters)
            if (overwrite || !target.TypedFilters.ContainsKey(dim)) target.TypedFilters[dim] = v;
        foreach (var (dim, q) in source.TypedFilterDimensionQNames)
            if (overwrite || !target.TypedFilterDimensionQNames.ContainsKey(dim)) target.TypedFilterDimensionQNames[dim] = q;
    }

    // ---- headers & quirks ---------------------------------------------------

    // Ordinate codes render only for combos carrying a real ordinate entry
    private static string ComboCode(AxisCombo combo) =>
        combo.Picks.Select(p => p.Branch.Node.Code.Length > 0 ? p.Branch.Node.Code : p.Branch.BreakdownCode)
            .FirstOrDefault(c => c.Length > 0) ?? "";

    private static string PickCode(BranchPick pick) =>
        pick.Branch.Node.Code.Length > 0 ? pick.Branch.Node.Code : pick.Branch.BreakdownCode;

    /// <summary>
    /// Label precedence is node label (with concept QName or last filter QName), then aspect member
    /// label or typed value, then for a blank aspect the dimension QName itself, then concept
    /// metric label, then last filter member label.
    /// </summary>
    private static (string label, string qname) ColumnHeader(BranchPick? pick, AxisCombo combo, LabelResolver labels)
    {
        if (pick == null) return ("", "");
        var branch = pick.Branch;
        if (branch.Node.Label.Length > 0)
            return (branch.Node.Label, branch.Node.ConceptQName.Length > 0 ? branch.Node.ConceptQName : LastFilterQName(branch));
        if (branch.IsAspect)
        {
            if (pick.AspectMemberQName.Length > 0) return (labels.Member(pick.AspectMemberQName), pick.AspectMemberQName);
            if (pick.AspectTypedValue != null) return (pick.AspectTypedValue, pick.AspectTypedValue);
            return (branch.AspectDimQName, branch.AspectDimQName);
        }
        if (branch.Node.ConceptQName.Length > 0)
            return (labels.Metric(branch.Node.ConceptQName), branch.Node.ConceptQName);
        var fq = LastFilterQName(branch);
        return fq.Length > 0 ? (labels.Member(fq), fq) : ("", "");
    }

    /// <summary>
    /// Rows use the same labelling rules as column headers.
    /// </summary>
    private static (string label, string qname) RowHeader(BranchPick pick, AxisCombo combo, LabelResolver labels)
    {
        return ColumnHeader(pick, combo, labels);
    }

    /// <summary>
    /// Prefers the node's own last filter member, then the last accumulated one, then the
    /// accumulated concept QName.
    /// </summary>
    private static string LastFilterQName(BranchNode br)
    {
        if (br.Node.RuleFilterQNames.Count > 0) return br.Node.RuleFilterQNames.Last().Value;
        if (br.Accumulated.FilterMemberQNames.Count > 0) return br.Accumulated.FilterMemberQNames.Last().Value;
        return br.Accumulated.ConceptQName;
    }

    /// <summary>
    /// Typed values are key parts. An unreported pick on a blank open-key dimension with
    /// IncludeUnreportedValue set is an empty key part; any other blank shows a dash with the
    /// dimension QName.
    /// </summary>
    private static (string label, string qname, bool isKey) AspectPickHeader(BranchPick pick, LabelResolver labels)
    {
        if (pick.AspectTypedValue != null) return (pick.AspectTypedValue, pick.AspectTypedValue, true);
        if (pick.AspectMemberQName.Length > 0) return (labels.Member(pick.AspectMemberQName), pick.AspectMemberQName, false);
        if (pick.Branch.Node.IncludeUnreportedValue && IsBlankEiopaOpenKeyDimension(pick.Branch.AspectDimQName))
        {
            return ("", "", true);
        }
        return ("—", pick.Branch.AspectDimQName, false);
    }

    private static bool IsBlankEiopaOpenKeyDimension(string dimensionQName)
    {
        // Compares the uppercased local part against a fixed set of four names, only for
        // dimensions IsEiopaDimension accepts.
        if (!IsEiopaDimension(dimensionQName)) return false;
        return RenderNameUtils.LocalPart(dimensionQName).ToUpperInvariant() switch
        {
            "NF" or "MP" or "PX" or "CV" => true,
            _ => false,
        };
    }

    /// <summary>
    /// A single aspect goes into label and QName with no parts; two or more go into parts only,
    /// with label and QName empty.
    /// </summary>
    private static (string label, string dim, List<RenderedRowCornerPart> parts) YOpenAxisInfo(List<AxisCombo> combos, LabelResolver labels)
    {
        if (combos.Count == 0) return ("", "", new List<RenderedRowCornerPart>());
        var aspects = combos[0].Picks.Where(p => p.Branch.IsAspect).ToList();
        if (aspects.Count == 0) return ("", "", new List<RenderedRowCornerPart>());
        var parts = aspects.Select(p => new RenderedRowCornerPart { Label = AspectAxisLabel(p.Branch, labels), Qname = p.Branch.AspectDimQName }).ToList();
        return aspects.Count == 1 ? (parts[0].Label, parts[0].Qname, new List<RenderedRowCornerPart>()) : ("", "", parts);
    }

    /// <summary>
    /// Same shape as the combo-based overload, but reads aspect branches from the layout, so it
    /// works even when no combo holds aspect picks.
    /// </summary>
    private static (string label, string dim, List<RenderedRowCornerPart> parts) YOpenAxisInfo(List<BreakdownBranches> breakdowns, LabelResolver labels)
    {
        var aspects = breakdowns.SelectMany(b => b.Branches).Where(b => b.IsAspect).ToList();
        if (aspects.Count == 0) return ("", "", new List<RenderedRowCornerPart>());
        var parts = aspects.Select(b => new RenderedRowCornerPart { Label = AspectAxisLabel(b, labels), Qname = b.AspectDimQName }).ToList();
        return parts.Count == 1 ? (parts[0].Label, parts[0].Qname, new List<RenderedRowCornerPart>()) : ("", "", parts);
    }

    private static string YBreakdownLabel(List<AxisCombo> combos)
    {
        var first = combos.FirstOrDefault();
        return first?.Picks.Select(p => p.Branch.BreakdownLabel).FirstOrDefault(s => s.Length > 0) ?? "";
    }

    /// <summary>
    /// Node code with breakdown code fallback, for each aspect pick of the first combo; an empty
    /// list when there are no combos.
    /// </summary>
    private static List<string> YOpenAxisCodes(List<AxisCombo> combos)
    {
        var first = combos.FirstOrDefault();
        return first?.Picks.Where(p => p.Branch.IsAspect)
            .Select(p => p.Branch.Node.Code.Length > 0 ? p.Branch.Node.Code : p.Branch.BreakdownCode)
            .ToList() ?? new List<string>();
    }

    private static List<string> YOpenAxisCodes(List<BreakdownBranches> breakdowns)
    {
        return breakdowns.SelectMany(b => b.Branches).Where(b => b.IsAspect)
            .Select(b => b.Node.Code.Length > 0 ? b.Node.Code : b.BreakdownCode)
            .ToList();
    }

    /// <summary>
    /// An aspect pick gives a chip with a member, a typed value, or neither for an unreported
    /// sheet. A constant pick gives a chip from its last accumulated filter member. Other picks
    /// give null.
    /// </summary>
    private static RenderedZChip? ZChip(BranchPick pick, LabelResolver labels, TableEnumerationCatalog? enumerations)
    {
        var branch = pick.Branch;
        if (branch.IsAspect)
        {
            var label = AspectAxisLabel(branch, labels);
            var code = PickCode(pick);
            var enumSetId = enumerations?.FindSetForKey(branch.AspectDimQName, RenderNameUtils.LocalPart(branch.AspectDimQName), code, label) ?? "";
            if (pick.AspectMemberQName.Length > 0)
                return new RenderedZChip
                {
                    AxisLabel = label,
                    AxisQname = branch.AspectDimQName,
                    AxisClark = branch.AspectDimClark,
                    MemberLabel = labels.Member(pick.AspectMemberQName),
                    MemberQname = pick.AspectMemberQName,
                    MemberClark = pick.AspectMemberClark,
                    EnumerationSetId = enumSetId,
                };
            if (pick.AspectTypedValue != null)
                return new RenderedZChip
                {
                    AxisLabel = label,
                    AxisQname = branch.AspectDimQName,
                    AxisClark = branch.AspectDimClark,
                    MemberLabel = pick.AspectTypedValue,
                    MemberQname = pick.AspectTypedValue,
                    IsTyped = true,
                    EnumerationSetId = enumSetId,
                };
            return new RenderedZChip
            {
                AxisLabel = label,
                AxisQname = branch.AspectDimQName,
                AxisClark = branch.AspectDimClark,
                EnumerationSetId = enumSetId,
            };
        }
        if (branch.Accumulated.FilterMemberQNames.Count > 0)
        {
            // The last filter entry's key serves as the axis QName and as the key for the member
            // Clark lookup in FilterDims.
            var (dim, member) = branch.Accumulated.FilterMemberQNames.Last();
            return new RenderedZChip
            {
                AxisLabel = FilteredAxisLabel(branch, dim, labels),
                AxisQname = dim,
                MemberLabel = labels.Member(member),
                MemberQname = member,
                MemberClark = branch.Accumulated.FilterDims.GetValueOrDefault(dim, ""),
            };
        }
        return null;
    }

    /// <summary>
    /// Precedence is a fixed override, then the breakdown label for "dnb_" dimensions, then the
    /// resolver's dimension label.
    /// </summary>
    private static string FilteredAxisLabel(BranchNode branch, string dimensionQName, LabelResolver labels)
    {
        var overrideLabel = EiopaDimensionLabelOverride(dimensionQName);
        if (overrideLabel.Length > 0) return overrideLabel;
        if (branch.BreakdownLabel.Length > 0 && dimensionQName.StartsWith("dnb_", StringComparison.OrdinalIgnoreCase))
            return branch.BreakdownLabel;
        return labels.Dimension(dimensionQName);
    }

    private static bool IsEiopaDimension(string dimensionQName)
    {
        // Accepts either a QName with the "s2c_" prefix or a Clark name whose namespace contains
        // "/s2c/dict/dim".
        return dimensionQName.StartsWith("s2c_", StringComparison.OrdinalIgnoreCase) ||
               dimensionQName.Contains("/s2c/dict/dim", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Precedence is node label, fixed override, resolver label for dimensions IsEiopaDimension
    /// accepts, breakdown label for "dnb_" dimensions, then the resolver label.
    /// </summary>
    private static string AspectAxisLabel(BranchNode branch, LabelResolver labels)
    {
        if (branch.Node.Label.Length > 0) return branch.Node.Label;
        var overrideLabel = EiopaDimensionLabelOverride(branch.AspectDimQName);
        if (overrideLabel.Length > 0) return overrideLabel;
        if (IsEiopaDimension(branch.AspectDimQName))
            return labels.Dimension(branch.AspectDimQName);
        if (branch.BreakdownLabel.Length > 0 && branch.AspectDimQName.StartsWith("dnb_", StringComparison.OrdinalIgnoreCase))
            return branch.BreakdownLabel;
        return labels.Dimension(branch.AspectDimQName);
    }

    private static string EiopaDimensionLabelOverride(string dimensionQName)
    {
        if (!IsEiopaDimension(dimensionQName)) return "";
        // Only three local parts get fixed labels; everything else returns empty and falls through
        // to the callers' other sources.
        return RenderNameUtils.LocalPart(dimensionQName).ToUpperInvariant() switch
        {
            "BL" => "Line of business [general]",
            "PX" => "Purpose",
            "ZA" => "IR.30.07 line identification",
            _ => "",
        };
    }

    /// <summary>
    /// Header-band merge key. A real node gets column -1, so the same node in adjacent columns
    /// compares equal and merges. A null node keeps the column it was given.
    /// </summary>
    internal static (string kind, Node? node, int column) Ancestor(Node? node, int column = -1)
        => node == null ? ("none", null, column) : ("anc", node, -1);

    internal static Node? AncestorAt(BranchNode? branch, int depth)
    {
        if (branch == null) return null;
        // Past the last ancestor, the branch's own node stands in, and a null branch gives null.
        return depth < branch.Ancestors.Count ? branch.Ancestors[depth] : branch.Node;
    }

    /// <summary>
    /// Per-column data shared by every z table; Constraint is what FindMatch tests facts against.
    /// </summary>
    internal sealed class ColumnState
    {
        public RenderedHeaderCell Header { get; set; } = new();
        public Constraint Constraint { get; set; } = new();
        public string EnumerationSetId { get; set; } = "";
        public List<OpenAspectState> OpenAspects { get; set; } = new();
    }

    /// <summary>
    /// Per-row data shared by every z table. Row is cloned into each table, while Constraint and
    /// OpenAspects feed template cells and fact matching.
    /// </summary>
    internal sealed class RowState
    {
        public RenderedRow Row { get; set; } = new();
        public Constraint Constraint { get; set; } = new();
        public string EnumerationSetId { get; set; } = "";
        public List<OpenAspectState> OpenAspects { get; set; } = new();
    }
}
