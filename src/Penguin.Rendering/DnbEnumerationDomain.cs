/*
 * Holds a prefix string and a link role string, both empty by default.
 */
using ObbeRa;

namespace Penguin.Rendering;

internal sealed class DnbEnumerationDomain
{
    public string Prefix { get; init; } = "";
    public string LinkRole { get; init; } = "";
}
