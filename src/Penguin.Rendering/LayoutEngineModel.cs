using System.Collections.Generic;

namespace Penguin.Rendering;

/// <summary>
/// Dimension filters accumulated along a render seat, plus the concept that the leaf seat sets.
/// </summary>
internal sealed class Constraint
{
    public string ConceptClark { get; set; } = "";
    public string ConceptQName { get; set; } = "";
    /// <summary>
    /// The filter dictionaries are kept apart from the typed filters. Clone copies each of them key
    /// by key.
    /// </summary>
    public Dictionary<string, string> FilterDims { get; } = new();
    public Dictionary<string, string> FilterDimensionQNames { get; } = new();
    public Dictionary<string, string> FilterMemberQNames { get; } = new();
    public Dictionary<string, string> TypedFilters { get; } = new();
    public Dictionary<string, string> TypedFilterDimensionQNames { get; } = new();

    /// <summary>
    /// The dictionaries are copied, so a child seat can add filters without changing its parent's
    /// constraint.
    /// </summary>
    public Constraint Clone()
    {
        var copy = new Constraint { ConceptClark = ConceptClark, ConceptQName = ConceptQName };
        foreach (var (k, v) in FilterDims) copy.FilterDims[k] = v;
        foreach (var (k, v) in FilterDimensionQNames) copy.FilterDimensionQNames[k] = v;
        foreach (var (k, v) in FilterMemberQNames) copy.FilterMemberQNames[k] = v;
        foreach (var (k, v) in TypedFilters) copy.TypedFilters[k] = v;
        foreach (var (k, v) in TypedFilterDimensionQNames) copy.TypedFilterDimensionQNames[k] = v;
        return copy;
    }
}

/// <summary>
/// A leaf reachable from a breakdown edge, with the seat headers and filters that it (and every one of its ancestors)
/// contributes.
/// </summary>
internal sealed class BranchNode
{
    public string BreakdownId { get; set; } = "";
    public string Axis { get; set; } = "";
    public int Indent { get; set; }
    /// <summary>
    /// The Node is the leaf itself. Ancestors holds the nodes above it whose headers and filters
    /// are merged into Accumulated.
    /// </summary>
    public Node Node { get; set; } = new();
    /// <summary>
    /// Accumulated holds the constraint merged from the leaf and all its ancestors. A combo builds
    /// its own constraint from these.
    /// </summary>
    public Constraint Accumulated { get; set; } = new();
    public bool IsAspect { get; set; }
    /// <summary>The dimension an aspect node's member is bound to. Empty for every other node.</summary>
    public string AspectDimClark { get; set; } = "";
    public string AspectDimQName { get; set; } = "";
    /// <summary>
    /// The ancestor list starts empty and is set per branch. Each branch gets a fresh list, so
    /// branches never share one.
    /// </summary>
    public List<Node> Ancestors { get; set; } = new();
    public string BreakdownCode { get; set; } = "";
    public string BreakdownLabel { get; set; } = "";
}

internal sealed class BreakdownBranches
{
    public string Id { get; set; } = "";
    public string Axis { get; set; } = "";
    /// <summary>
    /// Branches holds the leaves of one breakdown. A combo picks exactly one branch from each
    /// breakdown.
    /// </summary>
    public List<BranchNode> Branches { get; set; } = new();
}

/// <summary>
/// One branch per breakdown. <see cref="AspectMemberClark"/> and <see cref="AspectMemberQName"/> are non-empty only
/// for a pick that bound the breakdown's dimension to a specific member.
/// </summary>
internal sealed class BranchPick
{
    public string BreakdownId { get; set; } = "";
    public BranchNode Branch { get; set; } = new();
    public string AspectMemberClark { get; set; } = "";
    public string AspectMemberQName { get; set; } = "";
    /// <summary>
    /// The typed-dimension value this branch is bound to. Null when the dimension is regular.
    /// </summary>
    public string? AspectTypedValue { get; set; }
}

internal sealed class AxisCombo
{
    public List<BranchPick> Picks { get; set; } = new();
    /// <summary>
    /// The constraint here is the combined constraint of all the picks in this combo.
    /// </summary>
    public Constraint Constraint { get; set; } = new();
    public int Indent { get; set; }
}

/// <summary>An open aspect of the table: a dimension bound to an explicit member or a typed value.</summary>
internal sealed class OpenAspectState
{
    public string DimensionClark { get; set; } = "";
    public string DimensionQName { get; set; } = "";
    public string MemberClark { get; set; } = "";
    public string MemberQName { get; set; } = "";
    /// <summary>
    /// TypedValue applies only when IsTyped is set. Otherwise the member fields carry the binding.
    /// </summary>
    public string TypedValue { get; set; } = "";
    public bool IsTyped { get; set; }
}
