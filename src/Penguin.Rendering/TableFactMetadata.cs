/*
 * Carries a type string and a unit string, each empty by default.
 */
using ObbeRa;

namespace Penguin.Rendering;

internal sealed class TableFactMetadata
{
    public string Type { get; init; } = "";
    public string Unit { get; init; } = "";
}
