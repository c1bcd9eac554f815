using ObbeRa;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Penguin.Rendering.Csv;

/// <summary>
/// Writes a checked filing as an xBRL-CSV report package: one zip in the chosen folder holding
/// the metadata that extends the entry point's JSON, the parameters, the filing indicators and
/// one CSV per reported table with the columns of the table's JSON in the taxonomy.
/// </summary>
public sealed class CsvRenderer : RendererBase
{
    protected override void Write(RenderRequest request, RenderedReport report)
    {
        if (string.IsNullOrWhiteSpace(request.OutputPath))
        {
            throw new InvalidOperationException("No folder was chosen for the XBRL-CSV report package.");
        }

        Directory.CreateDirectory(request.OutputPath);
        // The package is named after entity, country, entry point and reference date, for example
        // "LEI_NL_qrs_2024-12-31.zip"; its one top folder carries the same name.
        var country = CountryCodes.ResolveOrUnknown(request.CountryCode, request.InstancePath);
        var name = string.Join("_", report.EntityIdentifier, country, Path.GetFileNameWithoutExtension(report.SchemaRef), report.ReportingDate);
        // A character no file name may hold, such as the "/" of an identifier "LEI/...", becomes "_".
        name = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        var outputPath = Path.Combine(request.OutputPath, name + ".zip");

        // The report model does not keep the taxonomy, so it is opened again for the table JSONs.
        var store = new TaxonomyStore();
        store.Prepare(request.InstancePath, request.ValidationOptions.ToTaxonomyStoreOptions(), [report.SchemaRef], new List<Diagnostic>());
        using (var zip = new ZipArchive(File.Create(outputPath), ZipArchiveMode.Create))
        {
            void Add(string path, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name + "/" + path).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }

            Add("META-INF/reportPackage.json", JsonSerializer.Serialize(new { documentInfo = new { documentType = "https://xbrl.org/report-package/2023" } }));
            Add("reports/report.json", JsonSerializer.Serialize(new
            {
                documentInfo = new
                {
                    documentType = "https://xbrl.org/2021/xbrl-csv",
                    extends = new[] { report.SchemaRef[..^".xsd".Length] + ".json" },
                    namespaces = new Dictionary<string, string> { ["entity"] = report.EntityScheme }
                }
            }));
            Add("reports/parameters.csv", Csv([
                ["name", "value"],
                ["entityID", "entity:" + report.EntityIdentifier],
                ["refPeriod", report.ReportingDate],
                ["baseCurrency", "iso4217:" + report.Currencies.FirstOrDefault()]
            ]));
            // The filing indicators are the instance's own, as filed.
            Add("reports/FilingIndicators.csv", Csv(new[] { new[] { "templateID", "reported" } }
                .Concat(RenderInstance.Parse(request.InstancePath, new List<Diagnostic>()).FilingIndicators.Select(i => new[] { i.Code, i.Filed ? "true" : "false" }))));

            var tables = report.Tables.Where(t => !t.MetadataOnly).GroupBy(t => t.Code).ToList();
            for (var tableIndex = 0; tableIndex < tables.Count; tableIndex++)
            {
                request.CancellationToken.ThrowIfCancellationRequested();
                var code = tables[tableIndex].Key;
                request.ProgressCallback?.Invoke(new PenguinProgress
                {
                    Operation = "rendering",
                    Phase = "export-table",
                    Message = $"Exporting table {code}",
                    CompletedWork = tableIndex + 1,
                    TotalWork = tables.Count,
                    CurrentTable = code
                });
                Add("reports/" + code.ToLowerInvariant() + ".csv", Csv(TableLines(tables[tableIndex], TemplateColumns(store, report.SchemaRef, code))));
            }
        }

        request.OutputPath = outputPath;
    }

    /// <summary>
    /// The column names of tableTemplates.&lt;code&gt;.columns in the JSON beside the table's
    /// rend document, for example "t-rend.xml" gives "t.json"; none when the table has no JSON.
    /// </summary>
    private static List<string> TemplateColumns(TaxonomyStore store, string schemaRef, string tableCode)
    {
        var rendDoc = RenderTableDiscovery.FindRendDocument(store, schemaRef, tableCode);
        var jsonDoc = rendDoc == null ? null : new TaxonomyStore.ResolvedDocument(rendDoc.PackageIndex, rendDoc.Path[..^"-rend.xml".Length] + ".json");
        if (jsonDoc == null || !store.Contains(jsonDoc))
        {
            return [];
        }

        using var json = JsonDocument.Parse(store.ReadText(jsonDoc));
        return json.RootElement.TryGetProperty("tableTemplates", out var templates) &&
               templates.TryGetProperty(tableCode, out var template) &&
               template.TryGetProperty("columns", out var columns)
            ? columns.EnumerateObject().Select(column => column.Name).ToList()
            : [];
    }

    /// <summary>
    /// One line per reported position of a table over all its z layouts: the key columns first,
    /// then each cell's value under its column code. Without template columns the rendered
    /// column codes are used.
    /// </summary>
    private static IEnumerable<IEnumerable<string>> TableLines(IEnumerable<RenderedTable> layouts, List<string> templateColumns)
    {
        var cells = layouts.SelectMany(t => t.Rows).SelectMany(r => r.Cells)
            .Where(c => c.Value.Length > 0)
            .Select(c => (Cell: c, Keys: Keys(c)))
            .ToList();
        var columns = templateColumns.Count > 0 ? templateColumns : cells.Select(c => c.Cell.ColumnCode).Distinct().ToList();
        var keyNames = cells.SelectMany(c => c.Keys).Where(k => k.Value.Length > 0).Select(k => k.Key).Distinct().ToList();
        yield return keyNames.Concat(columns);
        foreach (var line in cells.GroupBy(c => string.Join("\n", keyNames.Select(n => c.Keys.GetValueOrDefault(n, "")))))
        {
            yield return keyNames.Select(n => line.First().Keys.GetValueOrDefault(n, ""))
                .Concat(columns.Select(column => line.FirstOrDefault(c => c.Cell.ColumnCode.Equals(column, StringComparison.OrdinalIgnoreCase)).Cell?.Value ?? ""));
        }
    }

    /// <summary>
    /// Where a cell sits: closed axes by its row and z codes, open axes by the member or typed
    /// value of their dimension, named by the dimension's local name.
    /// </summary>
    private static Dictionary<string, string> Keys(RenderedCell cell)
    {
        var keys = new Dictionary<string, string> { ["RowCode"] = cell.RowCode, ["ZCode"] = cell.ZCode };
        foreach (var dimension in cell.Dimensions.Where(d => d.Source.Length > 0))
        {
            keys[dimension.Dimension.Split(':').Last()] = dimension.IsTyped ? dimension.TypedValue : dimension.Member;
        }
        return keys;
    }

    /// <summary>
    /// RFC 4180 text: comma-separated fields, CRLF line ends, fields with a quote, comma or line
    /// break quoted.
    /// </summary>
    private static string Csv(IEnumerable<IEnumerable<string>> lines) =>
        string.Concat(lines.Select(line => string.Join(",", line.Select(field =>
            field.IndexOfAny(['"', ',', '\r', '\n']) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\"")) + "\r\n"));
}
