/*
 * Decides whether a table cell is reportable, using a JSON file beside the rend document with the
 * same base path and a .json extension. Load walks the whole JSON tree and turns each
 * eba:documentation cellcode string for the requested table into a normalised
 * table/row/column/sheet key. IsReportable then matches a queried cell against those keys,
 * allowing r*, c* and s* wildcards. If the JSON is absent or unparsable, or holds no matching cell
 * code, every cell counts as reportable.
 */
using System.Text;
using System.Text.Json;
using ObbeRa;

namespace Penguin.Rendering;

internal sealed class TableCellAvailabilityCatalog
{
    /// <summary>
    /// cells holds every parsed key; sheetlessCells also holds those whose code named no sheet,
    /// which lets them match a query for any sheet.
    /// </summary>
    private readonly HashSet<CellKey> cells = [];
    private readonly HashSet<CellKey> sheetlessCells = [];

    private TableCellAvailabilityCatalog() { }

    public bool HasExplicitAvailability { get; private set; }

    public static TableCellAvailabilityCatalog Load(TaxonomyStore store, TaxonomyStore.ResolvedDocument rendDoc, string tableCode)
    {
        var catalog = new TableCellAvailabilityCatalog();
        // Without the -rend.xml suffix no JSON path can be derived, so the empty catalog reports
        // every cell as reportable.
        if (!rendDoc.Path.EndsWith("-rend.xml", StringComparison.OrdinalIgnoreCase))
            return catalog;

        var basePath = rendDoc.Path[..^"-rend.xml".Length];
        var jsonDoc = new TaxonomyStore.ResolvedDocument(rendDoc.PackageIndex, basePath + ".json");
        if (!store.Contains(jsonDoc))
            return catalog;

        try
        {
            using var json = JsonDocument.Parse(store.ReadText(jsonDoc));
            catalog.VisitJson(json.RootElement, tableCode);
            // This is set only after a full walk. Any read or parse exception leaves it false,
            // whatever keys were collected before the throw.
            catalog.HasExplicitAvailability = catalog.cells.Count > 0 || catalog.sheetlessCells.Count > 0;
        }
        catch { }

        return catalog;
    }

    public bool IsReportable(string tableCode, string rowCode, string columnCode, string sheetCode)
    {
        if (!HasExplicitAvailability)
            return true;

        var key = new CellKey(NormalizeTable(tableCode), NormalizeAxisCode(rowCode, 'r'), NormalizeAxisCode(columnCode, 'c'), NormalizeAxisCode(sheetCode, 's'));
        // A query lacking a row or column cannot match any stored key, so it is treated as
        // reportable.
        if (key.Row.Length == 0 || key.Column.Length == 0)
            return true;

        // For example, a query for r0010, c0020, s0003 matches a stored key with sheet "" through
        // the sheetless set, or one with s* through the wildcard checks.
        return ContainsAny(cells, key) || ContainsAny(sheetlessCells, key with { Sheet = "" });
    }

    /// <summary>
    /// Recurses into every object property and array item, so cell codes are found at any depth;
    /// scalar values end the recursion.
    /// </summary>
    private void VisitJson(JsonElement element, string expectedTableCode)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                if (element.TryGetProperty("eba:documentation", out var documentation) &&
                    documentation.ValueKind == JsonValueKind.Object &&
                    documentation.TryGetProperty("cellcode", out var cellCode) &&
                    cellCode.ValueKind == JsonValueKind.String)
                {
                    AddCellCode(cellCode.GetString() ?? "", expectedTableCode);
                }

                foreach (var property in element.EnumerateObject())
                    VisitJson(property.Value, expectedTableCode);
                break;
            case JsonValueKind.Array:
                foreach (var item in element.EnumerateArray())
                    VisitJson(item, expectedTableCode);
                break;
        }
    }

    /// <summary>
    /// Example: "{C-01.00, r10, c020, s*}" for table C.01.00 gives row r0010, column c0020 and
    /// sheet s*.
    /// </summary>
    private void AddCellCode(string cellCode, string expectedTableCode)
    {
        var parts = cellCode.Trim().Trim('{', '}').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        // At least a table code plus two axis parts are required; shorter codes are ignored.
        if (parts.Length < 3)
            return;

        var table = NormalizeTable(parts[0]);
        if (!table.Equals(NormalizeTable(expectedTableCode), StringComparison.OrdinalIgnoreCase))
            return;

        var row = "";
        var column = "";
        var sheet = "";
        foreach (var part in parts.Skip(1))
        {
            var value = part.Trim();
            if (value.Length == 0) continue;
            // Parts starting with any other letter are ignored. A later part with the same prefix
            // overwrites an earlier one.
            var prefix = char.ToLowerInvariant(value[0]);
            if (prefix == 'r') row = NormalizeAxisCode(value, 'r');
            else if (prefix == 'c') column = NormalizeAxisCode(value, 'c');
            else if (prefix == 's') sheet = NormalizeAxisCode(value, 's');
        }

        if (row.Length == 0 || column.Length == 0)
            return;

        var key = new CellKey(table, row, column, sheet);
        // Sheetless keys go into both sets, so an exact query with an empty sheet also matches
        // through cells.
        if (sheet.Length == 0)
            sheetlessCells.Add(key);
        cells.Add(key);
    }

    /// <summary>
    /// For example, " c-01-00" becomes "C.01.00".
    /// </summary>
    private static string NormalizeTable(string value) => value.Trim().Replace('-', '.').ToUpperInvariant();

    /// <summary>
    /// The prefix letter is optional on input. Leading zeros are dropped and the digits left-padded
    /// to four, so "10", "r10" and "R0010" all become r0010. Longer codes are kept whole.
    /// </summary>
    private static string NormalizeAxisCode(string value, char prefix)
    {
        var text = value.Trim().ToLowerInvariant();
        if (text.Length == 0) return "";
        if (text == "*" || text == prefix + "*") return prefix + "*";
        if (text[0] == prefix)
            return prefix + text[1..].TrimStart('0').PadLeft(4, '0');
        return prefix + text.TrimStart('0').PadLeft(4, '0');
    }

    /// <summary>
    /// Tries the exact key and all seven combinations of wildcard row, column and sheet.
    /// </summary>
    private static bool ContainsAny(HashSet<CellKey> set, CellKey key)
        => set.Contains(key)
           || set.Contains(key with { Row = "r*" })
           || set.Contains(key with { Column = "c*" })
           || set.Contains(key with { Sheet = "s*" })
           || set.Contains(key with { Row = "r*", Column = "c*" })
           || set.Contains(key with { Row = "r*", Sheet = "s*" })
           || set.Contains(key with { Column = "c*", Sheet = "s*" })
           || set.Contains(key with { Row = "r*", Column = "c*", Sheet = "s*" });

    /// <summary>
    /// Record equality compares all four strings ordinally, which is why each part is
    /// case-normalised before use.
    /// </summary>
    private sealed record CellKey(string Table, string Row, string Column, string Sheet);
}
