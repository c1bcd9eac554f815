/*
 * Plain data model for a normalized table layout: a layout holds breakdowns, each tagged with an
 * axis and order and owning a root node tree. Nodes carry concept names, rule filters, an aspect
 * dimension, display text and child nodes. ByAxis is the only behaviour.
 */
namespace Penguin.Rendering;

/// <summary>Normalized rendering layout of a table.</summary>
internal sealed class RendLayout
{
    public string Id { get; set; } = "";
    public List<Breakdown> Breakdowns { get; } = new();

    /// <summary>
    /// Matches axis by exact, case-sensitive string equality and returns a new list sorted by
    /// ascending Order. OrderBy is stable, so breakdowns with equal Order keep their insertion
    /// order.
    /// </summary>
    public List<Breakdown> ByAxis(string axis) =>
        Breakdowns.Where(b => b.Axis == axis).OrderBy(b => b.Order).ToList();
}

/// <summary>Breakdown node tree normalized from rend.xml.</summary>
internal sealed class Breakdown
{
    public string Id { get; set; } = "";
    public string Axis { get; set; } = "";
    public double Order { get; set; }
    public Node Root { get; set; } = new();
    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>Normalized layout model node.</summary>
internal sealed class Node
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";

    public string ConceptClark { get; set; } = "";
    public string ConceptQName { get; set; } = "";

    public Dictionary<string, string> RuleFilters { get; } = new();

    public Dictionary<string, string> RuleFilterDimensionQNames { get; } = new();
    public Dictionary<string, string> RuleFilterQNames { get; } = new();

    public string AspectDimClark { get; set; } = "";
    public string AspectDimQName { get; set; } = "";

    public string Code { get; set; } = "";
    public string Label { get; set; } = "";
    public bool Abstract { get; set; }
    public double Order { get; set; }
    public bool IncludeUnreportedValue { get; set; }
    public List<Node> Children { get; } = new();
}
