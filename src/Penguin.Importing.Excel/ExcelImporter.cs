/*
 * Turns an edited Excel workbook, exported earlier with a hidden metadata sheet, back into an XBRL
 * instance file. Import reads and checks the serialized import map, registers sheets the user
 * copied from open-Z tables, applies reported flags, and then collects two sets of values. The
 * first set is overrides, keyed by fact id, for cells bound to facts that already existed. The
 * second set is new facts built from cell templates, with their dimensions taken from header
 * cells. Filing indicators come from the Index sheet and are collapsed onto the codes declared in
 * taxonomy registry files. Everything goes to XbrlInstanceBuilder.Write, and the import map is
 * changed in place along the way, so the order of steps in Import matters.
 */
using ClosedXML.Excel;
using ObbeRa;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
namespace Penguin.Importing.Excel;

/// <summary>
/// All helpers are static, and Import uses no instance state, so one instance can serve any number
/// of imports.
/// </summary>
public sealed class ExcelImporter : IXbrlImporter
{
    /// <summary>
    /// Matched case-insensitively by FindMetadataSheet, and listed in IsCoreSheet so it is never
    /// taken for a copied table sheet.
    /// </summary>
    public const string MetadataSheetName = "PenguinMetadata";

    /// <summary>
    /// Throws only OperationCanceledException; any other failure becomes one error diagnostic, with
    /// Success left false. Elapsed is set in every case.
    /// </summary>
    public ImportResult Import(ImportRequest request)
    {
        var stopwatch = Stopwatch.StartNew();
        // The output path is computed before the try so that it is also reported on failure; with
        // no output path given, report.xlsx becomes report.xbrl beside the input.
        var result = new ImportResult { OutputPath = string.IsNullOrWhiteSpace(request.OutputPath) ? Path.ChangeExtension(request.InputPath, ".xbrl") : request.OutputPath };
        // The first catch rethrows cancellation; any other exception is flattened, with its inner
        // exceptions, into one diagnostic message by ExceptionMessage.
        try
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            Report(request, "load", "Loading Excel workbook");
            using var workbook = new XLWorkbook(request.InputPath);
            var map = ReadImportMap(workbook);
            // Copied sheets are registered first so that ApplyTableReportingState also sets
            // reported flags on their cloned tables. Both steps must precede ReadImportedFacts,
            // which skips unreported open-Z tables.
            MaterializeDuplicatedOpenZSheets(workbook, map);
            ApplyTableReportingState(workbook, map);
            request.CancellationToken.ThrowIfCancellationRequested();
            Report(request, "read", "Reading edited cells");
            // Overrides are read before the imported facts because ReadImportedFacts nulls the
            // overrides of open-table cells, whose values it rereads by scanning.
            var overrides = ReadCellOverrides(workbook, map);
            var importedFacts = ReadImportedFacts(workbook, map, overrides);
            // The declared codes must be loaded before the Index sheet is read, so that each
            // indicator code can be collapsed onto a declared one.
            var declaredFilingIndicators = LoadDeclaredFilingIndicators(request.InputPath, map, request.CancellationToken);
            NormalizeFilingIndicatorMetadata(map, declaredFilingIndicators);
            var indicators = ReadFilingIndicators(workbook, declaredFilingIndicators);
            if (map.IsTemplate)
            {
                // Only template maps take their entity and period details from the GeneralData
                // sheet; other maps keep what was serialized at export.
                map.TemplateMetadata = ReadTemplateMetadata(workbook);
            }
            request.CancellationToken.ThrowIfCancellationRequested();
            Report(request, "write", "Writing XBRL instance");
            // The builder receives the possibly changed map, the overrides, the indicators and the
            // new facts, and its count becomes FactsWritten.
            result.FactsWritten = XbrlInstanceBuilder.Write(map, result.OutputPath, overrides, indicators, importedFacts);
            result.Success = true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception error) { result.Diagnostics.Add(new() { Severity = Severity.Error, Code = "import.excel", Message = ExceptionMessage(error), File = request.InputPath }); }
        finally { stopwatch.Stop(); result.Elapsed = stopwatch.Elapsed; }
        return result;
    }

    /// <summary>
    /// Checks only that the metadata sheet exists and that A1 holds the marker; the version and
    /// hash are checked by ReadImportMap. Any failure to open the file yields false.
    /// </summary>
    public static bool IsPenguinWorkbook(string path)
    {
        try
        {
            using var workbook = new XLWorkbook(path);
            // When the sheet is missing, null is compared with the marker, which gives false.
            return FindMetadataSheet(workbook)?.Cell(1, 1).GetString() == XbrlImportMap.Magic;
        }
        catch { return false; }
    }

    /// <summary>
    /// Metadata layout in column A: A1 is the marker, A2 the version, A3 the hash, and A4 downward
    /// hold payload chunks. Each failed check throws InvalidOperationException, which Import turns
    /// into a diagnostic.
    /// </summary>
    public static XbrlImportMap ReadImportMap(XLWorkbook workbook)
    {
        var sheet = FindMetadataSheet(workbook) ?? throw new InvalidOperationException($"Workbook is not a Penguin Excel export: missing {MetadataSheetName} sheet.");
        if (sheet.Cell(1, 1).GetString() != XbrlImportMap.Magic) throw new InvalidOperationException("Workbook is not a Penguin Excel export: metadata marker mismatch.");
        var version = sheet.Cell(2, 1).GetString();
        // Compared as exact text against the invariant form of CurrentVersion, so both older and
        // newer maps are rejected.
        if (version != XbrlImportMap.CurrentVersion.ToString(CultureInfo.InvariantCulture))
            throw new InvalidOperationException($"Unsupported Penguin import metadata version {version}.");
        var hash = sheet.Cell(3, 1).GetString();
        var chunks = new List<string>();
        // Chunks are read until the first empty cell, so a blank cell inside the payload cuts it
        // short and the hash check below then fails.
        for (var row = 4; !sheet.Cell(row, 1).IsEmpty(); row++) chunks.Add(sheet.Cell(row, 1).GetString());
        var payload = string.Concat(chunks);
        var actual = ImportMapSerializer.Sha256Hex(payload);
        // The stored hex digest is compared without regard to case.
        if (!actual.Equals(hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Penguin import metadata hash mismatch. The workbook metadata may be damaged.");
        return ImportMapSerializer.Deserialize(payload);
    }

    /// <summary>
    /// Opens and disposes its own workbook around the read.
    /// </summary>
    public static XbrlImportMap ReadImportMap(string path) { using var workbook = new XLWorkbook(path); return ReadImportMap(workbook); }

    private static IXLWorksheet? FindMetadataSheet(XLWorkbook workbook) => workbook.Worksheets.FirstOrDefault(w => w.Name.Equals(MetadataSheetName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For each cell bound to an existing fact whose fact and sheet are still present, records the
    /// cell's current value under the fact id. An empty cell records null. When several cells share
    /// a fact, the last one read wins.
    /// </summary>
    private static Dictionary<int, string> ReadCellOverrides(XLWorkbook workbook, XbrlImportMap map)
    {
        var values = new Dictionary<int, string>();
        // Duplicate fact ids make ToDictionary throw, which aborts the import with an error
        // diagnostic.
        var factsById = map.Facts.ToDictionary(f => f.Id);
        var enumLookups = BuildEnumLookups(map);
        foreach (var cellMap in map.Cells.Where(c => c.FactId > 0))
        {
            if (!factsById.TryGetValue(cellMap.FactId, out var fact)) continue;
            // Sheet names are compared with case here, unlike the metadata sheet lookup.
            var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals(cellMap.SheetName, StringComparison.Ordinal));
            if (sheet is null) continue;
            var cell = sheet.Cell(cellMap.Address);
            var value = ReadCellValue(cell, cellMap, fact, enumLookups);
            values[fact.Id] = value;
        }
        return values;
    }

    /// <summary>
    /// Builds facts that had no fact id at export. Closed tables read each unbound template at its
    /// stored address. Open tables are scanned cell by cell over their current bounds, and each
    /// cell takes the template chosen by TemplateFor.
    /// </summary>
    private static List<ImportedFactValue> ReadImportedFacts(XLWorkbook workbook, XbrlImportMap map, Dictionary<int, string> overrides)
    {
        var imported = new List<ImportedFactValue>();
        var enumLookups = BuildEnumLookups(map);
        var dimensionLookups = BuildDimensionLookups(map);

        foreach (var table in map.Tables)
        {
            // Copies made by MaterializeDuplicatedOpenZSheets are also tables here, so an
            // unreported copy is skipped.
            if (table.IsOpenZTable && !table.Reported) continue;
            var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals(table.SheetName, StringComparison.Ordinal));
            if (sheet is null) continue;
            // A template belongs to this table when its sheet matches exactly and its table code
            // matches without regard to case; a table with no templates adds nothing.
            var templates = map.CellTemplates.Where(t => t.SheetName.Equals(table.SheetName, StringComparison.Ordinal) && t.TableCode.Equals(table.Code, StringComparison.OrdinalIgnoreCase)).ToList();
            if (templates.Count == 0) continue;
            var (firstRow, lastRow, firstColumn, lastColumn) = CurrentBounds(sheet, table);
            if (!table.IsOpenRowTable && !table.IsOpenColumnTable)
            {
                // Cells bound to a fact at export are handled by the overrides, so only templates
                // with FactId 0 are read here.
                foreach (var template in templates.Where(t => t.FactId == 0))
                {
                    var cell = sheet.Cell(template.Address);
                    // The stored cell's own row and column are passed so that row and column
                    // dimension sources read the headers beside it.
                    AddImportedFact(imported, map, sheet, table, template, cell, cell.Address.RowNumber, cell.Address.ColumnNumber, enumLookups, dimensionLookups);
                }
                continue;
            }
            // Rows and columns of open tables move as the user adds and deletes them, so every
            // cell is read by the scan below under its own row's and column's key. The facts tied
            // to the cells' rendered addresses are dropped, so a fact is never emitted twice.
            foreach (var cellMap in map.Cells.Where(c => c.FactId > 0 && c.SheetName.Equals(sheet.Name, StringComparison.Ordinal)))
                overrides[cellMap.FactId] = null;
            for (var row = firstRow; row <= lastRow; row++)
            {
                // Offsets count from the export-time body start: with FirstBodyRow 10, row 13 has
                // rowOffset 3.
                var rowOffset = row - table.FirstBodyRow;
                for (var column = firstColumn; column <= lastColumn; column++)
                {
                    var columnOffset = column - table.FirstDataColumn;
                    var template = TemplateFor(templates, table, rowOffset, columnOffset);
                    if (template is null) continue;
                    AddImportedFact(imported, map, sheet, table, template, sheet.Cell(row, column), row, column, enumLookups, dimensionLookups);
                }
            }
        }
        return imported;
    }

    /// <summary>
    /// Column K of TableData names a sheet and column L says whether it is reported. An entry there
    /// decides the flag for any table. Failing that, an open-Z table takes its flag from the Index
    /// indicators under its table code, and every other table keeps its serialized flag.
    /// </summary>
    private static void ApplyTableReportingState(XLWorkbook workbook, XbrlImportMap map)
    {
        var explicitTableReporting = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var tableData = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals("TableData", StringComparison.OrdinalIgnoreCase));
        var tableUsed = tableData?.RangeUsed();
        if (tableData is not null && tableUsed is not null)
            for (var row = 2; row <= tableUsed.RangeAddress.LastAddress.RowNumber; row++)
            {
                // Row 1 is skipped as a header, and the key is compared with each table's sheet
                // name below.
                var code = tableData.Cell(row, 11).GetString().Trim();
                if (code.Length == 0) continue;
                // Anything other than Yes, blank included, means not reported, and a later row
                // with the same key overwrites an earlier one.
                explicitTableReporting[code] = tableData.Cell(row, 12).GetString().Trim().Equals("Yes", StringComparison.OrdinalIgnoreCase);
            }

        // Read with no declared codes, so the codes stay as written on the Index sheet.
        var indexIndicators = ReadFilingIndicators(workbook);
        foreach (var table in map.Tables)
        {
            if (explicitTableReporting.TryGetValue(table.SheetName, out var reported))
            {
                table.Reported = reported;
                continue;
            }
            if (table.IsOpenZTable && indexIndicators.TryGetValue(table.Code, out var indicatorReported))
            {
                table.Reported = indicatorReported;
            }
        }
    }

    /// <summary>
    /// An empty cell, or a cell whose dimensions cannot be fully resolved, adds no fact.
    /// </summary>
    private static void AddImportedFact(List<ImportedFactValue> imported, XbrlImportMap map, IXLWorksheet sheet, TableImportMap table, CellTemplateImportMap template, IXLCell cell, int row, int column, Dictionary<string, Dictionary<string, string>> enumLookups, Dictionary<string, Dictionary<string, QNameInfo>> dimensionLookups)
    {
        var value = ReadTemplateCellValue(cell, template, enumLookups);
        if (value is null) return;
        var resolvedDimensions = ResolveDimensions(map, sheet, table, template, row, column, dimensionLookups);
        if (resolvedDimensions is null) return;
        imported.Add(new ImportedFactValue { Template = template, Value = value, Dimensions = resolvedDimensions });
    }

    /// <summary>
    /// Starts from the export-time body range, with the first row and column clamped to at least 1
    /// and an empty range giving a last index one below the first, so the scan loops run zero
    /// times. Only an open axis can grow, and it grows to the larger of the Excel table's end and
    /// the used range's end. With body rows 10 to 12, a table ending at 20 and a used range ending
    /// at 22, lastRow is 22. The start never moves.
    /// </summary>
    private static (int FirstRow, int LastRow, int FirstColumn, int LastColumn) CurrentBounds(IXLWorksheet sheet, TableImportMap table)
    {
        var firstRow = Math.Max(1, table.FirstBodyRow);
        var lastRow = Math.Max(firstRow - 1, table.LastBodyRow);
        var firstColumn = Math.Max(1, table.FirstDataColumn);
        var lastColumn = Math.Max(firstColumn - 1, table.LastDataColumn);
        var excelTable = sheet.Tables.FirstOrDefault(t => t.Name.Equals(table.ExcelTableName, StringComparison.Ordinal));
        if (excelTable is not null)
        {
            var range = excelTable.RangeAddress;
            if (table.IsOpenRowTable) lastRow = Math.Max(lastRow, range.LastAddress.RowNumber);
            if (table.IsOpenColumnTable) lastColumn = Math.Max(lastColumn, range.LastAddress.ColumnNumber);
        }
        var used = sheet.RangeUsed();
        if (used is not null)
        {
            if (table.IsOpenRowTable) lastRow = Math.Max(lastRow, used.RangeAddress.LastAddress.RowNumber);
            if (table.IsOpenColumnTable) lastColumn = Math.Max(lastColumn, used.RangeAddress.LastAddress.ColumnNumber);
        }
        return (firstRow, lastRow, firstColumn, lastColumn);
    }

    /// <summary>
    /// Looks for an exact offset match first. On an open row axis, rows past the template rows
    /// reuse the row-0 template of that column, and on an open column axis, columns past the
    /// template columns reuse the column-0 template. When both axes are open, the first template is
    /// the last resort. With TemplateBodyRows 1 and offsets (5, 2), template (0, 2) is used. On a
    /// closed axis, an unmatched offset gives null and the cell is skipped.
    /// </summary>
    private static CellTemplateImportMap? TemplateFor(List<CellTemplateImportMap> templates, TableImportMap table, int rowOffset, int columnOffset)
        => templates.FirstOrDefault(t => t.RowIndex == rowOffset && t.ColumnIndex == columnOffset)
           ?? (table.IsOpenRowTable && rowOffset >= table.TemplateBodyRows ? templates.FirstOrDefault(t => t.RowIndex == 0 && t.ColumnIndex == columnOffset) : null)
           ?? (table.IsOpenColumnTable && columnOffset >= table.TemplateDataColumns ? templates.FirstOrDefault(t => t.RowIndex == rowOffset && t.ColumnIndex == 0) : null)
           ?? (table.IsOpenRowTable && table.IsOpenColumnTable ? templates.FirstOrDefault() : null);

    /// <summary>
    /// An enum label or raw QName found in the set, compared trimmed and without case, maps to the
    /// raw QName. Unmatched text falls through to formatting by kind: DAT as yyyy-MM-dd, the four
    /// numeric kinds as invariant decimals, and anything else as trimmed text.
    /// </summary>
    private static string? ReadTemplateCellValue(IXLCell cell, CellTemplateImportMap template, Dictionary<string, Dictionary<string, string>> enumLookups)
    {
        if (cell.IsEmpty()) return null;
        if (template.EnumSetId.Length > 0 && enumLookups.TryGetValue(template.EnumSetId, out var enumLabels) && enumLabels.TryGetValue(cell.GetString().Trim(), out var mapped))
            return mapped;
        return template.ValueKind switch
        {
            "DAT" => DateCellValue(cell),
            "MON" or "PCT" or "RAT" or "NUM" => NumericCellValue(cell),
            _ => cell.GetString().Trim()
        };
    }

    /// <summary>
    /// Each template dimension starts from the template's fixed member or typed value. Its Source
    /// may replace that value with header text: "row" reads a row-header column of the current row,
    /// "column" reads a header row above the current column, and "sheet" reads one fixed cell. An
    /// empty source cell, or a dimension left incomplete, makes the method return null, so the
    /// whole fact is dropped.
    /// </summary>
    private static List<DimensionInfoMap>? ResolveDimensions(XbrlImportMap map, IXLWorksheet sheet, TableImportMap table, CellTemplateImportMap template, int row, int column, Dictionary<string, Dictionary<string, QNameInfo>> dimensionLookups)
    {
        var resolved = new List<DimensionInfoMap>();
        foreach (var dimension in template.Dimensions)
        {
            // A dimension marked OmitWhenDefault with no source is left out of the fact entirely.
            if (dimension.OmitWhenDefault && dimension.Source.Length == 0) continue;
            var item = new DimensionInfoMap { Dimension = dimension.Dimension, IsTyped = dimension.IsTyped, TypedElement = ResolveTypedElement(map, dimension), TypedValue = dimension.TypedValue, Member = dimension.Member };
            if (dimension.Source.Equals("row", StringComparison.Ordinal))
            {
                // An explicit SourceColumn wins; otherwise SourceIndex + 1 is clamped to the
                // row-header columns, so SourceIndex 4 with two header columns reads column 2.
                var sourceColumn = dimension.SourceColumn > 0 ? dimension.SourceColumn : NetCompat.Clamp(dimension.SourceIndex + 1, 1, Math.Max(1, table.RowHeaderColumns));
                var sourceText = CellText(sheet.Cell(row, sourceColumn));
                if (sourceText.Length == 0) return null;
                ApplySourceValue(map, item, dimension, sourceText, dimensionLookups);
            }
            else if (dimension.Source.Equals("column", StringComparison.Ordinal))
            {
                // Without an explicit SourceRow, the leaf header row of the column headers is
                // read.
                var sourceRow = dimension.SourceRow > 0 ? dimension.SourceRow : table.LeafHeaderRow;
                var sourceText = CellText(sheet.Cell(sourceRow, column));
                if (sourceText.Length == 0) return null;
                ApplySourceValue(map, item, dimension, sourceText, dimensionLookups);
            }
            else if (dimension.Source.Equals("sheet", StringComparison.Ordinal))
            {
                var sourceRow = dimension.SourceRow;
                var sourceColumn = dimension.SourceColumn;
                // A sheet source needs both coordinates to be positive, or the fact is dropped.
                if (sourceRow <= 0 || sourceColumn <= 0) return null;
                var sourceText = CellText(sheet.Cell(sourceRow, sourceColumn));
                if (sourceText.Length == 0) return null;
                ApplySourceValue(map, item, dimension, sourceText, dimensionLookups);
            }
            // The same check applies to dimensions with no source, so a template member with an
            // empty local name or namespace also drops the fact.
            if (item.IsTyped ? item.TypedElement.LocalName.Length == 0 || item.TypedValue.Length == 0 : item.Member.LocalName.Length == 0 || item.Member.NamespaceUri.Length == 0) return null;
            resolved.Add(item);
        }
        return resolved;
    }

    /// <summary>
    /// A typed dimension takes the header text verbatim. An explicit dimension looks the text up
    /// among its own dimension's members. If that fails, text containing a colon is read as
    /// prefix:local, and anything else leaves an empty member, which ResolveDimensions rejects.
    /// </summary>
    private static void ApplySourceValue(XbrlImportMap map, DimensionInfoMap resolved, TemplateDimensionInfoMap templateDimension, string sourceText, Dictionary<string, Dictionary<string, QNameInfo>> dimensionLookups)
    {
        if (templateDimension.IsTyped)
        {
            resolved.TypedValue = sourceText;
            return;
        }

        var key = QNameKey(templateDimension.Dimension);
        var normalized = NormalizeSourceText(sourceText);
        // The exact text is tried first, then the whitespace-collapsed form. Both lookups ignore
        // case. Text that names no member leaves none, so the fact is dropped rather than filed
        // under the template's member.
        if (dimensionLookups.TryGetValue(key, out var lookup) && (lookup.TryGetValue(sourceText, out var qname) || lookup.TryGetValue(normalized, out qname)))
            resolved.Member = HydrateQNameNamespace(map, qname);
        else if (sourceText.IndexOf(':') >= 0)
        {
            // The split is at the first colon only, so "a:b:c" gives the prefix "a" and the local
            // name "b:c".
            var parts = sourceText.Split(new[] { ':' }, 2);
            resolved.Member = new QNameInfo { Raw = sourceText, NamespaceUri = ResolvePrefixNamespace(map, dimensionLookups, sourceText, parts[0]), LocalName = parts[1] };
        }
        else
            resolved.Member = new QNameInfo();
    }

    /// <summary>
    /// Returns the QName unchanged when it already has a namespace, has no raw text, or yields no
    /// namespace. Otherwise the prefix of Raw is looked up among the map's declared namespaces,
    /// then inferred. LocalName is kept as it was rather than reparsed from Raw.
    /// </summary>
    private static QNameInfo HydrateQNameNamespace(XbrlImportMap map, QNameInfo qname)
    {
        if (qname.NamespaceUri.Length > 0 || qname.Raw.Length == 0) return qname;
        var prefix = RawPrefix(qname.Raw);
        if (prefix.Length == 0) return qname;
        var ns = map.Namespaces.FirstOrDefault(n => n.Prefix.Equals(prefix, StringComparison.Ordinal))?.NamespaceUri
                 ?? InferNamespaceUri(prefix);
        return ns.Length == 0 ? qname : new QNameInfo { Raw = qname.Raw, NamespaceUri = ns, LocalName = qname.LocalName };
    }

    /// <summary>
    /// Returns an empty prefix when there is no colon or the text starts with one.
    /// </summary>
    private static string RawPrefix(string raw)
    {
        var idx = raw.IndexOf(':');
        return idx > 0 ? raw.Substring(0, idx) : "";
    }

    /// <summary>
    /// Only prefixes with the fixed "eba_" lead give a URI. After the lead, "met_" and "dim_" pick
    /// those dictionary paths, and an exact "typ" picks the typed path. Any other remainder is
    /// taken as a domain name, so "eba_XY" gives the dom base plus "XY", while a bare "eba_" gives
    /// "".
    /// </summary>
    private static string InferNamespaceUri(string prefix)
    {
        if (!prefix.StartsWith("eba_", StringComparison.Ordinal)) return "";
        var localPart = prefix.Substring("eba_".Length);
        if (localPart.StartsWith("met_", StringComparison.Ordinal))
            return "http://www.eba.europa.eu/xbrl/crr/dict/met/" + localPart.Substring("met_".Length);
        if (localPart.StartsWith("dim_", StringComparison.Ordinal))
            return "http://www.eba.europa.eu/xbrl/crr/dict/dim/" + localPart.Substring("dim_".Length);
        if (localPart.Equals("typ", StringComparison.Ordinal))
            return "http://www.eba.europa.eu/xbrl/crr/dict/typ";
        if (localPart.Length > 0)
            return "http://www.eba.europa.eu/xbrl/crr/dict/dom/" + localPart;
        return "";
    }

    /// <summary>
    /// Uses the template's own typed element when it has a local name. Otherwise it takes the first
    /// typed context dimension with the same dimension key and a known element. As a last resort it
    /// copies the dimension QName itself.
    /// </summary>
    private static QNameInfo ResolveTypedElement(XbrlImportMap map, TemplateDimensionInfoMap dimension)
    {
        if (dimension.TypedElement.LocalName.Length > 0) return dimension.TypedElement;
        var fromContext = map.Contexts.SelectMany(c => c.Dimensions).FirstOrDefault(d => d.IsTyped && QNameKey(d.Dimension) == QNameKey(dimension.Dimension) && d.TypedElement.LocalName.Length > 0);
        return fromContext?.TypedElement ?? new QNameInfo { Raw = dimension.Dimension.Raw, NamespaceUri = dimension.Dimension.NamespaceUri, LocalName = dimension.Dimension.LocalName };
    }

    /// <summary>
    /// The outer key is the dimension's namespace and local name; the inner key is a label, its
    /// whitespace-collapsed form or a raw member QName, compared without case. TryAdd keeps the
    /// first entry, so between two members sharing a label the earlier one wins, and
    /// DimensionValues entries take precedence over members found in contexts.
    /// </summary>
    private static Dictionary<string, Dictionary<string, QNameInfo>> BuildDimensionLookups(XbrlImportMap map)
    {
        var lookups = new Dictionary<string, Dictionary<string, QNameInfo>>(StringComparer.Ordinal);
        foreach (var value in map.DimensionValues)
        {
            // Entries lacking a dimension or member local name cannot be looked up or emitted, so
            // they are skipped.
            if (value.Dimension.LocalName.Length == 0 || value.Member.LocalName.Length == 0) continue;
            var key = QNameKey(value.Dimension);
            if (!lookups.TryGetValue(key, out var byLabel))
            {
                byLabel = new Dictionary<string, QNameInfo>(StringComparer.OrdinalIgnoreCase);
                lookups[key] = byLabel;
            }
            if (value.Label.Length > 0)
            {
                byLabel.TryAdd(value.Label, value.Member);
                byLabel.TryAdd(NormalizeSourceText(value.Label), value.Member);
            }
            if (value.Member.Raw.Length > 0) byLabel.TryAdd(value.Member.Raw, value.Member);
        }
        // Members already used in typed-out explicit contexts are added by their raw QName only,
        // and only where that key is not yet present.
        foreach (var dimension in map.Contexts.SelectMany(c => c.Dimensions).Where(d => !d.IsTyped && d.Member.Raw.Length > 0))
        {
            var key = QNameKey(dimension.Dimension);
            if (!lookups.TryGetValue(key, out var byLabel))
            {
                byLabel = new Dictionary<string, QNameInfo>(StringComparer.OrdinalIgnoreCase);
                lookups[key] = byLabel;
            }
            byLabel.TryAdd(dimension.Member.Raw, dimension.Member);
        }
        return lookups;
    }

    /// <summary>
    /// A sheet the user copied from an open-Z table sheet is not in the map. Each sheet that is
    /// neither mapped nor core, and whose name starts with a source's sheet name or table code
    /// (ignoring case), gets a cloned table and templates. With source sheet "Z 01", a copy named
    /// "Z 01 (2)" is registered. The first matching source in the list wins.
    /// </summary>
    private static void MaterializeDuplicatedOpenZSheets(XLWorkbook workbook, XbrlImportMap map)
    {
        var existingSheets = map.Tables.Select(t => t.SheetName).Where(s => s.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // One source per table code: among tables sharing a code, the one whose sheet name sorts
        // first.
        var sources = map.Tables.Where(t => t.IsOpenZTable && t.SheetName.Length > 0)
            .GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.OrderBy(t => t.SheetName, StringComparer.OrdinalIgnoreCase).First())
            .ToList();
        if (sources.Count == 0) return;
        foreach (var sheet in workbook.Worksheets)
        {
            if (existingSheets.Contains(sheet.Name) || IsCoreSheet(sheet.Name)) continue;
            var source = sources.FirstOrDefault(t => sheet.Name.StartsWith(t.SheetName, StringComparison.OrdinalIgnoreCase) || sheet.Name.StartsWith(t.Code, StringComparison.OrdinalIgnoreCase));
            if (source is null) continue;
            // The copy's own table, renamed when it was copied, bounds the clone.
            CloneOpenZTableMap(map, source, sheet.Name, sheet.Tables.FirstOrDefault()?.Name ?? source.ExcelTableName);
            // Marking the sheet as mapped keeps later checks from cloning it again.
            existingSheets.Add(sheet.Name);
        }
    }

    private static bool IsCoreSheet(string sheetName)
        => sheetName.Equals("GeneralData", StringComparison.OrdinalIgnoreCase) ||
           sheetName.Equals("Index", StringComparison.OrdinalIgnoreCase) ||
           sheetName.Equals("TableData", StringComparison.OrdinalIgnoreCase) ||
           sheetName.Equals(MetadataSheetName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The clone copies the source's layout and reported flag under the new sheet and Excel table
    /// name. Its templates all get FactId 0, so the copy's cells become new facts through
    /// ReadImportedFacts rather than overrides of the source's facts.
    /// </summary>
    private static void CloneOpenZTableMap(XbrlImportMap map, TableImportMap source, string sheetName, string excelTableName)
    {
        map.Tables.Add(new TableImportMap
        {
            Code = source.Code,
            SheetName = sheetName,
            Reported = source.Reported,
            IsOpenRowTable = source.IsOpenRowTable,
            IsOpenColumnTable = source.IsOpenColumnTable,
            IsOpenZTable = source.IsOpenZTable,
            ExcelTableName = excelTableName,
            HeaderRow = source.HeaderRow,
            LeafHeaderRow = source.LeafHeaderRow,
            CodeHeaderRow = source.CodeHeaderRow,
            FirstBodyRow = source.FirstBodyRow,
            LastBodyRow = source.LastBodyRow,
            FirstDataColumn = source.FirstDataColumn,
            LastDataColumn = source.LastDataColumn,
            RowHeaderColumns = source.RowHeaderColumns,
            HasRowCodes = source.HasRowCodes,
            TemplateBodyRows = source.TemplateBodyRows,
            TemplateDataColumns = source.TemplateDataColumns
        });
        // ToList takes a snapshot first, because the loop appends to the same CellTemplates list
        // and adding during enumeration would throw.
        foreach (var template in map.CellTemplates.Where(t => t.SheetName.Equals(source.SheetName, StringComparison.OrdinalIgnoreCase)).ToList())
            map.CellTemplates.Add(CloneTemplate(template, sheetName));
    }

    /// <summary>
    /// QNames and dimension entries are built as new objects, so the clone shares no QNameInfo or
    /// dimension instance with its source template.
    /// </summary>
    private static CellTemplateImportMap CloneTemplate(CellTemplateImportMap source, string sheetName)
        => new()
        {
            SheetName = sheetName,
            Address = source.Address,
            TableCode = source.TableCode,
            RowIndex = source.RowIndex,
            ColumnIndex = source.ColumnIndex,
            FactId = 0,
            Concept = CloneQName(source.Concept),
            ConceptType = source.ConceptType,
            PeriodType = source.PeriodType,
            IsNumeric = source.IsNumeric,
            IsMonetary = source.IsMonetary,
            UnitRef = source.UnitRef,
            Decimals = source.Decimals,
            Precision = source.Precision,
            Scale = source.Scale,
            EnumSetId = source.EnumSetId,
            ValueKind = source.ValueKind,
            Dimensions = source.Dimensions.Select(CloneDimension).ToList()
        };

    private static TemplateDimensionInfoMap CloneDimension(TemplateDimensionInfoMap source)
        => new()
        {
            Dimension = CloneQName(source.Dimension),
            Member = CloneQName(source.Member),
            IsTyped = source.IsTyped,
            TypedElement = CloneQName(source.TypedElement),
            TypedValue = source.TypedValue,
            Source = source.Source,
            SourceIndex = source.SourceIndex,
            SourceRow = source.SourceRow,
            SourceColumn = source.SourceColumn,
            OmitWhenDefault = source.OmitWhenDefault
        };

    private static QNameInfo CloneQName(QNameInfo source) => new() { Raw = source.Raw, NamespaceUri = source.NamespaceUri, LocalName = source.LocalName };

    /// <summary>
    /// Formats header text for dimension lookup. Date cells become yyyy-MM-dd, and any cell
    /// readable as a decimal is written without trailing zeros, so 3.50 gives "3.5" and 1000 gives
    /// "1000". Other cells give trimmed text.
    /// </summary>
    private static string CellText(IXLCell cell)
    {
        if (cell.DataType == XLDataType.DateTime && cell.TryGetValue<DateTime>(out var date)) return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (cell.TryGetValue<decimal>(out var number)) return number.ToString("0.############################", CultureInfo.InvariantCulture);
        return cell.GetString().Trim();
    }

    /// <summary>
    /// A null separator list splits on any whitespace, so "A  \t B " becomes "A B".
    /// </summary>
    private static string NormalizeSourceText(string value) => string.Join(" ", value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The newline between the parts keeps keys distinct; a QName with no namespace gives
    /// "\nlocal".
    /// </summary>
    private static string QNameKey(QNameInfo qname) => qname.NamespaceUri + "\n" + qname.LocalName;

    /// <summary>
    /// For each set id, both the option label and the raw QName map to the raw QName, compared
    /// without case. The first mapping wins within a set, and a repeated set id replaces the
    /// earlier set.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> BuildEnumLookups(XbrlImportMap map)
    {
        var lookups = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
        foreach (var setInfo in map.EnumerationSets)
        {
            var labels = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var option in setInfo.Options)
            {
                if (option.Label.Length > 0) labels.TryAdd(option.Label, option.RawQName);
                if (option.RawQName.Length > 0) labels.TryAdd(option.RawQName, option.RawQName);
            }
            lookups[setInfo.Id] = labels;
        }
        return lookups;
    }

    /// <summary>
    /// When the original value and the cell both read as decimals, a cell holding exactly 100 times
    /// the original is scaled back, so an original "0.25" shown as 25 yields "0.25". Other cells
    /// are formatted by kind. If the result is equivalent to the original, the original text is
    /// returned, so a cell showing 1.5 keeps an original "1.50" as is.
    /// </summary>
    private static string ReadCellValue(IXLCell cell, CellImportMap cellMap, FactInfoMap fact, Dictionary<string, Dictionary<string, string>> enumLookups)
    {
        if (cell.IsEmpty()) return null;

        if (cellMap.EnumSetId.Length > 0 && enumLookups.TryGetValue(cellMap.EnumSetId, out var enumLabels) && enumLabels.TryGetValue(cell.GetString().Trim(), out var mapped))
            return mapped;

        string editedValue;
        if (decimal.TryParse(fact.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var originalDecimal) &&
            cell.TryGetValue<decimal>(out var excelDecimal))
        {
            if (excelDecimal != originalDecimal && excelDecimal / 100m == originalDecimal)
                excelDecimal /= 100m;
            editedValue = excelDecimal.ToString("0.############################", CultureInfo.InvariantCulture);
        }
        else if (cellMap.ValueKind == "DAT")
            editedValue = DateCellValue(cell);
        else if (cellMap.ValueKind is "MON" or "PCT" or "RAT" or "NUM")
            editedValue = NumericCellValue(cell);
        else
            editedValue = cell.GetString().Trim();

        return Equivalent(editedValue, fact.Value, cellMap.ValueKind) ? fact.Value : editedValue;
    }

    private static string DateCellValue(IXLCell cell)
    {
        // A real date cell wins over the text fallback below.
        if (cell.TryGetValue<DateTime>(out var date)) return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var raw = cell.GetString().Trim();
        // Numeric text within the OLE automation date range is read as a date serial, so a date
        // stored as a number still yields yyyy-MM-dd; a number outside it is kept as typed.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var oa) && oa > -657435 && oa < 2958466) return DateTime.FromOADate(oa).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return raw;
    }

    /// <summary>
    /// A cell that is not a decimal keeps its trimmed text, with commas turned into dots, so "1,5"
    /// becomes "1.5".
    /// </summary>
    private static string NumericCellValue(IXLCell cell) => cell.TryGetValue<decimal>(out var n) ? n.ToString("0.############################", CultureInfo.InvariantCulture) : cell.GetString().Trim().Replace(',', '.');

    /// <summary>
    /// Equal text is equivalent. Two decimals are equivalent when equal or when they differ by at
    /// most 1e-10 times the larger of 1 and |right|, so for a right value of 1,000,000 the
    /// tolerance is 1e-4. For DAT values, only the date parts are compared; other differing text is
    /// never equivalent.
    /// </summary>
    private static bool Equivalent(string left, string right, string kind)
    {
        if (left == right) return true;
        if (decimal.TryParse(left, NumberStyles.Float, CultureInfo.InvariantCulture, out var ld) &&
            decimal.TryParse(right, NumberStyles.Float, CultureInfo.InvariantCulture, out var rd))
        {
            if (ld == rd) return true;
            var l = (double)ld;
            var r = (double)rd;
            var tolerance = Math.Max(1.0, Math.Abs(r)) * 1e-10;
            return Math.Abs(l - r) <= tolerance;
        }
        return kind == "DAT" && DateTime.TryParse(left, CultureInfo.InvariantCulture, DateTimeStyles.None, out var leftDate) && DateTime.TryParse(right, CultureInfo.InvariantCulture, DateTimeStyles.None, out var rightDate) && leftDate.Date == rightDate.Date;
    }

    /// <summary>
    /// With an empty declared set, NormalizeFilingIndicatorCode only trims each code.
    /// </summary>
    private static Dictionary<string, bool> ReadFilingIndicators(XLWorkbook workbook)
        => ReadFilingIndicators(workbook, new HashSet<string>(StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// Index columns: B holds the table index, D the reported flag, E the row type and G a code.
    /// Rows with an empty index or of type z-parent are skipped, and a z-node row with a code files
    /// under that code. "Yes" always wins, so a later "No" never resets a true entry, and any other
    /// value adds nothing.
    /// </summary>
    private static Dictionary<string, bool> ReadFilingIndicators(XLWorkbook workbook, HashSet<string> declaredFilingIndicators)
    {
        var indicators = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        // Matched with case, while IsCoreSheet ignores case for the same name.
        var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals("Index", StringComparison.Ordinal));
        var used = sheet?.RangeUsed();
        if (sheet is null || used is null) return indicators;
        for (var row = 2; row <= used.RangeAddress.LastAddress.RowNumber; row++)
        {
            var index = sheet.Cell(row, 2).GetString().Trim();
            var reported = sheet.Cell(row, 4).GetString().Trim();
            var indexType = sheet.Cell(row, 5).GetString().Trim();
            var code = sheet.Cell(row, 7).GetString().Trim();
            if (index.Length == 0) continue;
            if (indexType.Equals("z-parent", StringComparison.OrdinalIgnoreCase)) continue;
            var filingIndicator = indexType.Equals("z-node", StringComparison.OrdinalIgnoreCase) && code.Length > 0 ? code : index;
            filingIndicator = NormalizeFilingIndicatorCode(filingIndicator, declaredFilingIndicators);
            if (filingIndicator.Length == 0) continue;
            if (reported.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                indicators[filingIndicator] = true;
            else if (reported.Equals("No", StringComparison.OrdinalIgnoreCase) && !indicators.GetValueOrDefault(filingIndicator))
                indicators[filingIndicator] = false;
        }
        return indicators;
    }

    /// <summary>
    /// Does nothing when no codes are declared. Otherwise it rebuilds the indicator list as exactly
    /// the declared codes, sorted without case. A code is filed if any existing indicator
    /// collapsing onto it was filed, and it takes the first non-empty context ref among those.
    /// Existing codes that collapse onto nothing are dropped.
    /// </summary>
    private static void NormalizeFilingIndicatorMetadata(XbrlImportMap map, HashSet<string> declaredFilingIndicators)
    {
        if (declaredFilingIndicators.Count == 0) return;
        var indicators = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var contextByIndicator = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var indicator in map.FilingIndicators)
        {
            var normalized = NormalizeFilingIndicatorCode(indicator.Value, declaredFilingIndicators);
            if (normalized.Length == 0) continue;
            indicators[normalized] = indicator.Filed || indicators.GetValueOrDefault(normalized);
            if (indicator.ContextRef.Length > 0 && !contextByIndicator.ContainsKey(normalized)) contextByIndicator[normalized] = indicator.ContextRef;
        }
        map.FilingIndicators.Clear();
        foreach (var indicator in declaredFilingIndicators.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
        {
            map.FilingIndicators.Add(new FilingIndicatorInfoMap
            {
                Value = indicator,
                ContextRef = contextByIndicator.GetValueOrDefault(indicator, ""),
                Filed = indicators.GetValueOrDefault(indicator)
            });
        }
    }

    /// <summary>
    /// Returns the trimmed code unchanged when nothing is declared. Otherwise it drops trailing dot
    /// segments until a declared code matches. With "A" declared, "A.1.b" tries "A.1" and then
    /// returns "A". Without a match it returns "", as it does for ".x".
    /// </summary>
    private static string NormalizeFilingIndicatorCode(string code, HashSet<string> declaredFilingIndicators)
    {
        code = code.Trim();
        if (code.Length == 0 || declaredFilingIndicators.Count == 0) return code;
        if (declaredFilingIndicators.Contains(code)) return code;
        var candidate = code;
        while (true)
        {
            var split = candidate.LastIndexOf('.');
            if (split <= 0) return "";
            candidate = candidate.Substring(0, split);
            if (declaredFilingIndicators.Contains(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Works offline. For each schema ref that resolves to an .xsd, the file with the same path and
    /// a .json extension in the same package is read, and its FilingIndicator string values are
    /// collected, trimmed. Any exception gives an empty set, which turns off normalization
    /// downstream.
    /// </summary>
    private static HashSet<string> LoadDeclaredFilingIndicators(string workbookPath, XbrlImportMap map, System.Threading.CancellationToken cancellationToken)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // A map with no schema refs declares nothing.
        if (map.SchemaRefs.Count == 0) return result;
        try
        {
            var store = new TaxonomyStore();
            store.Prepare(workbookPath, new TaxonomyStoreOptions { AllowNetworkDownloads = false, CopyDiscoveredPackagesToCache = false, CancellationToken = cancellationToken }, map.SchemaRefs, new List<Diagnostic>());
            foreach (var schemaRef in map.SchemaRefs)
            {
                var document = store.ResolveUrl(schemaRef);
                if (document is null || !document.Path.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)) continue;
                var registryDocument = new TaxonomyStore.ResolvedDocument(document.PackageIndex, document.Path.Substring(0, document.Path.Length - ".xsd".Length) + ".json");
                if (!store.Contains(registryDocument)) continue;
                var registryText = store.ReadText(registryDocument);
                foreach (var value in RegistryLoader.ExtractStringValues(registryText, "FilingIndicator"))
                {
                    if (!string.IsNullOrWhiteSpace(value)) result.Add(value.Trim());
                }
            }
        }
        catch { return new HashSet<string>(); }
        return result;
    }

    /// <summary>
    /// Reads name and value pairs from columns A and B of GeneralData, starting at row 2; a
    /// repeated name keeps its last value. Each of the six known fields is "" when absent.
    /// </summary>
    private static TemplateMetadataInfo ReadTemplateMetadata(XLWorkbook workbook)
    {
        var metadata = new TemplateMetadataInfo();
        var sheet = workbook.Worksheets.FirstOrDefault(w => w.Name.Equals("GeneralData", StringComparison.Ordinal));
        var used = sheet?.RangeUsed();
        if (sheet is null || used is null) return metadata;
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var row = 2; row <= used.RangeAddress.LastAddress.RowNumber; row++)
        {
            var name = sheet.Cell(row, 1).GetString().Trim();
            if (name.Length == 0) continue;
            values[name] = sheet.Cell(row, 2).GetString().Trim();
        }
        metadata.Identifier = values.GetValueOrDefault("Identifier", "");
        metadata.IdentifierScheme = values.GetValueOrDefault("IdentifierScheme", "");
        metadata.ReferenceDate = values.GetValueOrDefault("ReferenceDate", "");
        metadata.PeriodStartDate = values.GetValueOrDefault("PeriodStartDate", "");
        metadata.PeriodEndDate = values.GetValueOrDefault("PeriodEndDate", "");
        metadata.ReportingCurrency = values.GetValueOrDefault("ReportingCurrency", "");
        return metadata;
    }

    /// <summary>
    /// Does nothing when the request has no progress callback.
    /// </summary>
    private static void Report(ImportRequest request, string phase, string message) => request.ProgressCallback?.Invoke(new PenguinProgress { Operation = "importing", Phase = phase, Message = message });
    /// <summary>
    /// Joins the outer message with each inner one in turn, so an exception A wrapping B gives "A
    /// Inner exception: B".
    /// </summary>
    private static string ExceptionMessage(Exception exception)
    {
        var messages = new List<string>();
        for (Exception current = exception; current is not null; current = current.InnerException)
            messages.Add(current.Message);
        return string.Join(" Inner exception: ", messages);
    }

    /// <summary>
    /// The raw text is first looked up across every dimension's lookup, not only the current
    /// dimension's, and the first namespace found is used. Failing that, the map's declaration for
    /// the exact prefix is used, and failing both, the namespace is "".
    /// </summary>
    internal static string ResolvePrefixNamespace(XbrlImportMap map, Dictionary<string, Dictionary<string, QNameInfo>> lookups, string raw, string prefix)
        => lookups.Values.Select(d => d.TryGetValue(raw, out var qname) ? qname.NamespaceUri : null).FirstOrDefault(ns => ns is not null)
           ?? map.Namespaces.FirstOrDefault(n => n.Prefix == prefix)?.NamespaceUri ?? "";
}
