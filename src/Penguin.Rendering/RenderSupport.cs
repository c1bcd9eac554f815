using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;
using ObbeRa;

namespace Penguin.Rendering;

internal static class RenderNameUtils
{
    private const string XlinkNs = "http://www.w3.org/1999/xlink";

    public static string Xlink(XElement element, string localName) => element.Attribute(XName.Get(localName, XlinkNs))?.Value ?? "";

    public static double DoubleAttr(XElement element, string attributeName, double fallback) =>
        double.TryParse(element.Attribute(attributeName)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// The local part of a prefixed name ("s2md_met:mi1") or of a Clark name ("{ns}mi1").
    /// </summary>
    public static string LocalPart(string name)
    {
        if (name.StartsWith("{", StringComparison.Ordinal))
        {
            var close = name.IndexOf('}');
            return close < 0 ? name : name.Substring(close + 1);
        }
        return name.Substring(name.LastIndexOf(':') + 1);
    }

    public static string Clark(string namespaceUri, string localName) => "{" + namespaceUri + "}" + localName;
}

/// <summary>
/// Table-code order: runs of digits compare by value, so "S.02.01" comes before "S.10.01" and
/// "r20" before "r100"; other characters compare case-insensitively.
/// </summary>
public sealed class RenderedTableCodeComparer : IComparer<string>
{
    public static readonly RenderedTableCodeComparer Instance = new();

    public int Compare(string? left, string? right)
    {
        left ??= "";
        right ??= "";
        int i = 0, j = 0;
        while (i < left.Length && j < right.Length)
        {
            if (char.IsDigit(left[i]) && char.IsDigit(right[j]))
            {
                var startLeft = i;
                var startRight = j;
                while (i < left.Length && char.IsDigit(left[i])) i++;
                while (j < right.Length && char.IsDigit(right[j])) j++;
                var numberLeft = left.Substring(startLeft, i - startLeft).TrimStart('0');
                var numberRight = right.Substring(startRight, j - startRight).TrimStart('0');
                var byNumber = numberLeft.Length != numberRight.Length
                    ? numberLeft.Length.CompareTo(numberRight.Length)
                    : string.CompareOrdinal(numberLeft, numberRight);
                if (byNumber != 0) return byNumber;
                continue;
            }
            var byChar = char.ToUpperInvariant(left[i]).CompareTo(char.ToUpperInvariant(right[j]));
            if (byChar != 0) return byChar;
            i++;
            j++;
        }
        return (left.Length - i).CompareTo(right.Length - j);
    }
}

/// <summary>
/// Which publisher's conventions a filing follows: DNB (Dutch labels, DNB table catalog) or EIOPA
/// (EIOPA table catalog), told by the entrypoint's address or the taxonomy's publisher.
/// </summary>
internal sealed class RenderProfile
{
    public bool IsDnb { get; private set; }
    public bool IsEiopa { get; private set; }
    public bool PreferDutchLabels => IsDnb;

    public static RenderProfile For(FilingMetadata metadata, string schemaRef)
    {
        var isDnb = Mentions(schemaRef, "dnb.nl") || Mentions(metadata.Publisher, "DNB") || Mentions(metadata.Publisher, "Nederlandsche Bank");
        return new RenderProfile
        {
            IsDnb = isDnb,
            IsEiopa = !isDnb && (Mentions(schemaRef, "eiopa.europa.eu") || Mentions(metadata.Publisher, "EIOPA"))
        };
    }

    private static bool Mentions(string text, string value) => text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
}
