/*
 * Turns free-form country input into upper-case two-letter codes and supplies a sorted pick list
 * of countries. The list and the name lookup both come from the runtime's specific cultures and
 * their regions. The list is built when the class initializes, and the lookup is built lazily.
 * ResolveOrUnknown tries an explicit value through Normalize, then a code taken from the instance
 * file name, then the placeholder XX.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Penguin.Rendering;

/// <summary>
/// Country-code metadata used by rendering tools. Names are taken from the .NET
/// region data and mapped to ISO 3166 alpha-2 codes.
/// </summary>
public static class CountryCodes
{
    /// <summary>
    /// Anchored and case-sensitive, so callers upper-case first: "nl" fails, "NL" passes.
    /// </summary>
    private static readonly Regex TwoLetterCode = new("^[A-Z]{2}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Static initializers run in textual order, so TwoLetterCode must stay above this line because
    /// BuildOptions reads it during type initialization.
    /// </summary>
    public static IReadOnlyList<CountryOption> Options { get; } = BuildOptions();
    /// <summary>
    /// Lazy, so the name lookup is built only on the first Normalize call with a non-empty value.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> CountryNames = new(BuildCountryNames);

    /// <summary>
    /// Returns a code, or "" when nothing matches. A trailing "(xx)" wins over the rest of the
    /// text, so "Netherlands (nl)" becomes NL, which is also the shape CountryOption.ToString
    /// produces. A full name is matched after NormalizeName, so "  united   kingdom " finds GB.
    /// </summary>
    public static string Normalize(string? value)
    {
        string text = (value ?? "").Trim();
        if (text.Length == 0) return "";
        Match suffix = Regex.Match(text, @"\(([A-Za-z]{2})\)\s*$");
        if (suffix.Success) text = suffix.Groups[1].Value;
        string upper = text.ToUpperInvariant();
        // A two-letter code is taken as it is, unless the name table maps it, as "UK" to GB.
        if (TwoLetterCode.IsMatch(upper)) return CountryNames.Value.TryGetValue(upper, out string? alias) ? alias : upper;
        return CountryNames.Value.TryGetValue(NormalizeName(text), out string? code) ? code : "";
    }

    public static string InferFromFileName(string path)
    {
        string file = System.IO.Path.GetFileNameWithoutExtension(path);
        // Only the second underscore-separated segment is checked: "report_nl_q4.xml" gives NL,
        // while "nl_report.xml" or a three-letter segment gives "".
        string[] parts = file.Split('_');
        return parts.Length >= 2 && TwoLetterCode.IsMatch(parts[1].ToUpperInvariant())
            ? parts[1].ToUpperInvariant() : "";
    }

    public static string ResolveOrUnknown(string? explicitCountry, string instancePath)
    {
        // An explicit value beats the file name, and XX, which Options lists first as Unknown, is
        // the fallback, so the result is never empty.
        string value = Normalize(explicitCountry);
        if (value.Length > 0) return value;
        value = InferFromFileName(instancePath);
        return value.Length > 0 ? value : "XX";
    }

    private static List<CountryOption> BuildOptions()
    {
        Dictionary<string, string> byAlpha2 = new(StringComparer.Ordinal);
        foreach (System.Globalization.CultureInfo culture in System.Globalization.CultureInfo.GetCultures(
            System.Globalization.CultureTypes.SpecificCultures))
        {
            System.Globalization.RegionInfo region;
            try { region = new System.Globalization.RegionInfo(culture.Name); }
            catch { continue; }
            string code = region.TwoLetterISORegionName.ToUpperInvariant();
            // Many cultures share one region, and the first culture enumerated for a code decides
            // its English name.
            if (TwoLetterCode.IsMatch(code) && !byAlpha2.ContainsKey(code))
                byAlpha2.Add(code, region.EnglishName);
        }
        List<CountryOption> options = byAlpha2
            .Select(pair => new CountryOption(pair.Key, pair.Value))
            .OrderBy(option => option.Name, StringComparer.Ordinal)
            .ToList();
        // Inserted after sorting so Unknown always heads the list.
        options.Insert(0, new CountryOption("XX", "Unknown"));
        return options;
    }

    private static Dictionary<string, string> BuildCountryNames()
    {
        Dictionary<string, string> names = new(StringComparer.OrdinalIgnoreCase);
        foreach (System.Globalization.CultureInfo culture in System.Globalization.CultureInfo.GetCultures(
            System.Globalization.CultureTypes.SpecificCultures))
        {
            System.Globalization.RegionInfo region;
            try { region = new System.Globalization.RegionInfo(culture.Name); }
            catch { continue; }
            string code = region.TwoLetterISORegionName.ToUpperInvariant();
            if (!TwoLetterCode.IsMatch(code)) continue;
            AddName(names, region.EnglishName, code);
            AddName(names, region.DisplayName, code);
            AddName(names, region.NativeName, code);
        }
        // Indexer assignment overwrites any region name already mapped, so these aliases always
        // win. The UK entry also serves the two-letter path in Normalize.
        names[NormalizeName("United Kingdom")] = "GB";
        names[NormalizeName("UK")] = "GB";
        names[NormalizeName("Great Britain")] = "GB";
        names[NormalizeName("United States")] = "US";
        names[NormalizeName("USA")] = "US";
        names[NormalizeName("Unknown")] = "XX";
        return names;
    }

    private static void AddName(Dictionary<string, string> names, string? name, string code)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        string normalized = NormalizeName(name);
        // The first region added under a normalized name keeps it, and later duplicates are
        // ignored.
        if (!names.ContainsKey(normalized)) names.Add(normalized, code);
    }

    /// <summary>
    /// Upper-cases the text and collapses each whitespace run to one space, so " Great   britain "
    /// becomes "GREAT BRITAIN".
    /// </summary>
    private static string NormalizeName(string name) => Regex.Replace(name.Trim().ToUpperInvariant(), @"\s+", " ");
}

public sealed class CountryOption
{
    public CountryOption(string code, string name)
    {
        Code = code;
        Name = name;
    }

    public string Code { get; }
    public string Name { get; }
    public override string ToString() => Name + " (" + Code + ")";
}
