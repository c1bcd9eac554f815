/*
 * Exports a rendered XBRL report to an Excel workbook with ClosedXML, and stores a hidden import
 * map that records where each table, editable cell and dimension source sits so the workbook can
 * be read back. WriteWorkbook runs the export in a fixed order: sheet names for all tables, the
 * very-hidden TableData sheet with enumeration lists and table metadata, GeneralData, Index, one
 * sheet per rendered table, sheet visibility, and last the serialized map in a very-hidden
 * PenguinMetadata sheet. The XbrlImportMap is shared state: WriteWorkbook adds one TableImportMap
 * per table, WriteTableSheet fills in their positions and adds cell, template, namespace and
 * dimension-value entries, and only then is the map serialized. WriteTableData must run before the
 * Index and table sheets because it returns the defined names their dropdown validations point at.
 */
using ClosedXML.Excel;
using Penguin.Importing;
using ObbeRa;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Penguin.Rendering.Excel;

public sealed class ExcelRenderer : RendererBase
{
    /// <summary>
    /// Overwrites two settings on the caller's request before the base builder runs, so every
    /// report built here uses the Drd format with IncludeUnreportedTables set. The changes stay on
    /// the request object after the call returns.
    /// </summary>
    protected override RenderedReport BuildReport(RenderRequest request, List<Diagnostic> diagnostics)
    {
        request.Format = RenderFormat.Drd;
        request.IncludeUnreportedTables = true;
        return base.BuildReport(request, diagnostics);
    }

    /// <summary>
    /// The import map is read from the instance file first; its Facts list is what AddCellImportMap
    /// and AddCellTemplateImportMap later search by QName, context and unit to link sheet cells to
    /// existing facts.
    /// </summary>
    protected override void Write(RenderRequest request, RenderedReport report)
    {
        var importMap = XbrlImportMapReader.Read(request.InstancePath);
        WriteWorkbook(request, report, importMap);
    }

    /// <summary>
    /// When options or its IncludedTableCodes is null, every table that is not MetadataOnly gets
    /// its own sheet; otherwise only tables matched by ShouldWriteTableSheet do. The import map,
    /// TableData and Index still list every table in the report, whether or not it got a sheet. The
    /// request's OutputPath is updated to the file actually written.
    /// </summary>
    internal static void WriteWorkbook(RenderRequest request, RenderedReport report, XbrlImportMap importMap, ExcelWorkbookWriteOptions? options = null)
    {
        // With no OutputPath the instance's extension is swapped, e.g. InstancePath
        // "in/filing.xbrl" gives "in/filing.xlsx".
        var outputPath = string.IsNullOrWhiteSpace(request.OutputPath) ? Path.ChangeExtension(request.InstancePath, ".xlsx") : request.OutputPath;
        var directory = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so nothing is created and the file lands in the
        // working directory.
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        using var workbook = new XLWorkbook();
        // PopulateImportMap has to come before any table sheet is written, because
        // AddDimensionValuesForEnumerationSet looks the enumeration sets up in the map rather than
        // in the report.
        PopulateImportMap(importMap, report);
        importMap.HideUnreportedTables = request.HideUnreportedTables;
        // Sheet names are built for all tables before the filter runs, so a table keeps the same
        // sheet name whatever subset is exported, and the filter can match on that name.
        var includedTableCodes = IncludedTableCodeSet(options?.IncludedTableCodes);
        var tableSheetNames = BuildTableSheetNames(report.Tables);
        var renderedTableSheets = report.Tables
            .Where(table => ShouldWriteTableSheet(table, tableSheetNames[table], includedTableCodes))
            .Where(table => !table.MetadataOnly)
            .ToList();
        // Four fixed phases plus one step per table sheet. Example: 3 table sheets give 7 steps;
        // start, table data, general data and index report 0 to 3, the tables report 4, 5 and 6,
        // and the save reports 7 of 7, which is 100 percent.
        var totalProgressSteps = renderedTableSheets.Count + 4;
        ReportProgress(request, "export-start", "Exporting Excel workbook", 0, totalProgressSteps);
        // TableData is created first so that the defined names written into it exist when other
        // sheets add validations; it is moved to the end of the tab order further down.
        var tableData = workbook.Worksheets.Add("TableData");
        var reportedByIndexCode = ReportedByIndexCode(report);
        // Every table gets an entry here, before any sheet is written; WriteTableSheet later finds
        // its entry by sheet name and code and adds the row and column layout. The ExcelTableName
        // stored here is derived from the same sheet name that CreateOpenExcelTable and
        // CreateOpenColumnExcelTable pass in, so both names agree.
        foreach (var (table, sheetName) in tableSheetNames)
        {
            importMap.Tables.Add(new TableImportMap
            {
                Code = table.Code,
                SheetName = sheetName,
                Reported = ReportedForTable(table, reportedByIndexCode),
                IsOpenRowTable = IsOpenRowTable(table),
                IsOpenColumnTable = table.IsOpenColumnTable,
                IsOpenZTable = table.IsOpenZTable,
                ExcelTableName = ExcelTableName(sheetName)
            });
        }

        ReportProgress(request, "export-table-data", "Exporting table metadata", 1, totalProgressSteps);
        // Returns the enumeration set ID to defined-name map used by the table sheets, and the
        // name of the Yes/No list used by the Index sheet's Reported column.
        var enumRangeNames = WriteTableData(workbook, tableData, report, tableSheetNames, out var yesNoRangeName);
        // Cancellation throws before SaveAs, and the using declaration disposes the workbook, so a
        // cancelled export leaves no file written by this call.
        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "export-general-data", "Exporting filing information", 2, totalProgressSteps);
        WriteGeneralData(workbook, workbook.Worksheets.Add("GeneralData"), tableData, report);
        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "export-index", "Exporting table index", 3, totalProgressSteps);
        WriteIndex(workbook.Worksheets.Add("Index"), report, tableSheetNames, yesNoRangeName);
        for (var tableIndex = 0; tableIndex < renderedTableSheets.Count; tableIndex++)
        {
            request.CancellationToken.ThrowIfCancellationRequested();
            var table = renderedTableSheets[tableIndex];
            ReportProgress(request, "export-table", $"Exporting table {table.Code}", tableIndex + 4, totalProgressSteps, table.Code);
            // Table sheets are appended after Index, in report order of the tables that passed the
            // filter.
            WriteTableSheet(workbook.Worksheets.Add(tableSheetNames[table]), table, enumRangeNames, importMap, request.CancellationToken);
        }
        // Runs after all table sheets exist, because it looks each sheet up by name and skips
        // names that were never written.
        ApplyTableSheetVisibility(workbook, report, tableSheetNames, importMap.HideUnreportedTables);

        // Very hidden sheets cannot be unhidden from Excel's own sheet menu; the position change
        // moves TableData behind every other tab.
        tableData.Visibility = XLWorksheetVisibility.VeryHidden;
        tableData.Position = workbook.Worksheets.Count;
        // The metadata sheet is written last so the serialized map already holds the layout and
        // cell entries that WriteTableSheet added.
        var metadataSheet = workbook.Worksheets.Add("PenguinMetadata");
        WritePenguinMetadata(metadataSheet, importMap);
        metadataSheet.Visibility = XLWorksheetVisibility.VeryHidden;
        metadataSheet.Position = workbook.Worksheets.Count;

        request.CancellationToken.ThrowIfCancellationRequested();
        ReportProgress(request, "export-save", "Saving Excel workbook", totalProgressSteps, totalProgressSteps);
        workbook.SaveAs(outputPath);
        // Written back so the caller can see which path was used when it was derived from
        // InstancePath.
        request.OutputPath = outputPath;
    }

    /// <summary>
    /// A null input stays null, which ShouldWriteTableSheet treats as "no filter"; blank codes are
    /// dropped and matching ignores case.
    /// </summary>
    private static HashSet<string>? IncludedTableCodeSet(IReadOnlyCollection<string>? includedTableCodes) =>
        includedTableCodes?
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A table passes if the set holds its base code, its index code or its sheet name. Example:
    /// code "T 01" with ZAxisCode "z1" and no open Z axis matches "T 01", "T 01.z1" or the name
    /// BuildTableSheetNames gave it.
    /// </summary>
    private static bool ShouldWriteTableSheet(RenderedTable table, string sheetName, HashSet<string>? includedTableCodes) =>
        includedTableCodes is null || includedTableCodes.Contains(table.Code) || includedTableCodes.Contains(ReportableIndexCode(table)) || includedTableCodes.Contains(sheetName);

    /// <summary>
    /// Percentage uses integer division before NetCompat.Clamp with bounds 0 and 100, e.g. 2 of 7
    /// gives 200 / 7 = 28; a total of zero gives null instead of dividing by zero.
    /// </summary>
    private static void ReportProgress(RenderRequest request, string phase, string message, long completed, long total, string currentTable = "")
    {
        request.ProgressCallback?.Invoke(new PenguinProgress
        {
            Operation = "rendering",
            Phase = phase,
            Message = message,
            CompletedWork = completed,
            TotalWork = total,
            Percentage = total > 0 ? (int)NetCompat.Clamp(completed * 100 / total, 0, 100) : null,
            CurrentTable = currentTable
        });
    }

    /// <summary>
    /// Builds a two-column Field/Value sheet from GeneralDataRows, adds currency and country
    /// dropdowns, greys out read-only fields and unlocks the rest. After Protect, only cells whose
    /// Locked flag was cleared by ApplyGeneralDataProtection can be edited; the header row and the
    /// Field column stay locked.
    /// </summary>
    private static void WriteGeneralData(XLWorkbook workbook, IXLWorksheet sheet, IXLWorksheet tableData, RenderedReport report)
    {
        sheet.Cell(1, 1).SetValue("Field");
        sheet.Cell(1, 2).SetValue("Value");
        sheet.Range(1, 1, 1, 2).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, 2).Style.Fill.BackgroundColor = XLColor.FromHtml("#E9EEF5");

        // The array index fixes the sheet row: entry i is written to row i + 2, and
        // AddGeneralDataListValidation and ApplyGeneralDataProtection rely on the same mapping.
        var values = GeneralDataRows(report);
        for (var i = 0; i < values.Length; i++)
        {
            sheet.Cell(i + 2, 1).SetValue(values[i].Field);
            sheet.Cell(i + 2, 2).SetValue(values[i].Value);
        }

        // The currency and country lists are written into TableData here, after WriteTableData, in
        // columns 18 and 19 that WriteTableData leaves free.
        AddGeneralDataValidations(workbook, tableData, sheet, values);
        ApplyGeneralDataProtection(sheet, values);

        sheet.Column(1).Width = 26;
        sheet.Column(2).Width = 95;
        sheet.Column(2).Style.Alignment.WrapText = true;
        sheet.SheetView.FreezeRows(1);
        sheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash);
    }

    /// <summary>
    /// Field names act as keys: AddGeneralDataListValidation and ReadOnlyGeneralDataFields match
    /// them by exact ordinal comparison, so renaming one here needs the same change there. A blank
    /// Country becomes the same text that CountryValues puts first in its list, so the default
    /// value is one of the dropdown entries.
    /// </summary>
    private static (string Field, string Value)[] GeneralDataRows(RenderedReport report) =>
    [
        ("entrypointUrl", report.Metadata.EntrypointUrl),
        ("EntrypointName", report.Metadata.EntrypointName),
        ("Taxonomy", report.Metadata.Taxonomy),
        ("Publisher", report.Metadata.Publisher),
        ("Family", report.Metadata.Family),
        ("Version", report.Metadata.Version),
        ("ReferenceDate", report.ReportingDate),
        ("PeriodStartDate", report.PeriodStartDate),
        ("PeriodEndDate", report.PeriodEndDate),
        ("ReportingCurrency", report.Metadata.ReportingCurrency),
        ("Identifier", report.Metadata.Identifier),
        ("IdentifierScheme", report.EntityScheme),
        ("ReportingLevel", report.Metadata.ReportingLevel),
        ("Country", string.IsNullOrWhiteSpace(report.Metadata.Country) ? "Not applicable/All geographical areas" : report.Metadata.Country)
    ];

    /// <summary>
    /// Writes both lists into the given TableData sheet and attaches each one as a dropdown to the
    /// matching GeneralData value cell.
    /// </summary>
    private static void AddGeneralDataValidations(XLWorkbook workbook, IXLWorksheet tableData, IXLWorksheet generalData, (string Field, string Value)[] rows)
    {
        // Columns 18 and 19 of TableData hold the currency and country lists, clear of the table
        // rows that WriteTableData puts in columns 10 to 16.
        var currencyRange = WriteListValues(workbook, tableData, "Currency Values", 18, "pp_general_currencies", CurrencyValues());
        var countryRange = WriteListValues(workbook, tableData, "Country Values", 19, "pp_general_countries", CountryValues());
        AddGeneralDataListValidation(generalData, rows, "ReportingCurrency", currencyRange);
        AddGeneralDataListValidation(generalData, rows, "Country", countryRange);
    }

    /// <summary>
    /// The header goes in row 1 and the values from row 2 down, and the defined name covers only
    /// the values, e.g. 5 values span rows 2 to 6 of the column. The returned string is the name
    /// itself, which the validation formula references.
    /// </summary>
    private static string WriteListValues(XLWorkbook workbook, IXLWorksheet sheet, string header, int column, string rangeName, List<string> values)
    {
        sheet.Cell(1, column).SetValue(header);
        sheet.Cell(1, column).Style.Font.Bold = true;
        for (var i = 0; i < values.Count; i++)
        {
            sheet.Cell(i + 2, column).SetValue(values[i]);
        }

        workbook.DefinedNames.Add(rangeName, sheet.Range(2, column, values.Count + 1, column));
        return rangeName;
    }

    private static void AddGeneralDataListValidation(IXLWorksheet sheet, (string Field, string Value)[] rows, string field, string rangeName)
    {
        // A field that is not in the rows array leaves rowIndex at -1, and the validation is
        // skipped.
        var rowIndex = Array.FindIndex(rows, row => row.Field.Equals(field, StringComparison.Ordinal));
        if (rowIndex < 0)
        {
            return;
        }

        // Row index 0 in the array is sheet row 2, because row 1 holds the headers; column 2 is
        // the value column.
        sheet.Cell(rowIndex + 2, 2).CreateDataValidation().List("=" + rangeName, inCellDropdown: true);
    }

    /// <summary>
    /// Read-only fields keep the default locked state and get the grey fill and font; every other
    /// value cell is unlocked so it stays editable once WriteGeneralData protects the sheet.
    /// </summary>
    private static void ApplyGeneralDataProtection(IXLWorksheet sheet, (string Field, string Value)[] rows)
    {
        for (var i = 0; i < rows.Length; i++)
        {
            var cell = sheet.Cell(i + 2, 2);
            if (ReadOnlyGeneralDataFields.Contains(rows[i].Field))
            {
                cell.Style.Fill.BackgroundColor = ReadOnlyFill;
                cell.Style.Font.FontColor = ReadOnlyFont;
                continue;
            }

            cell.Style.Protection.Locked = false;
        }
    }

    /// <summary>
    /// Currency codes from the runtime's region data, with EUR forced to the top.
    /// </summary>
    private static List<string> CurrencyValues()
    {
        return RegionValues(region => region.ISOCurrencySymbol, "EUR");
    }

    /// <summary>
    /// English region names from the runtime's region data, headed by the same text GeneralDataRows
    /// uses for a blank Country.
    /// </summary>
    private static List<string> CountryValues()
    {
        return RegionValues(region => region.EnglishName, "Not applicable/All geographical areas");
    }

    /// <summary>
    /// Builds one RegionInfo per specific culture and applies the selector; any culture whose
    /// RegionInfo construction or selector throws yields an empty string and is dropped. The
    /// preferred first value is filtered out, duplicates are removed and the rest sorted, all
    /// ignoring case, and then it is inserted at index 0. The list content depends on the culture
    /// data of the machine that runs the export.
    /// </summary>
    private static List<string> RegionValues(Func<RegionInfo, string> selector, string first)
    {
        var values = CultureInfo.GetCultures(CultureTypes.SpecificCultures)
            .Select(culture =>
            {
                try
                {
                    return selector(new RegionInfo(culture.Name)).Trim();
                }
                catch
                {
                    return "";
                }
            })
            .Where(value => value.Length > 0 && !value.Equals(first, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToList();
        values.Insert(0, first);
        return values;
    }

    /// <summary>
    /// Writes one Index row per filing indicator, plus rows for Z-axis tables that have no
    /// indicator of their own. Column 4 is an editable Yes/No, and columns 5 to 8 record row type,
    /// target sheet, base code and Z-axis code and are hidden. Tables split along a closed Z axis
    /// appear as a bold parent row followed by a collapsed group of child rows, one per Z member.
    /// </summary>
    private static void WriteIndex(IXLWorksheet sheet, RenderedReport report, Dictionary<RenderedTable, string> tableSheetNames, string yesNoRangeName)
    {
        sheet.Cell(1, 1).SetValue("No");
        sheet.Cell(1, 2).SetValue("Table Code");
        sheet.Cell(1, 3).SetValue("Table Name");
        sheet.Cell(1, 4).SetValue("Reported");
        sheet.Cell(1, 5).SetValue("Index Row Type");
        sheet.Cell(1, 6).SetValue("Target Sheet");
        sheet.Cell(1, 7).SetValue("Base Table Code");
        sheet.Cell(1, 8).SetValue("Z Axis Code");
        sheet.Range(1, 1, 1, 8).Style.Font.Bold = true;
        sheet.Range(1, 1, 1, 8).Style.Fill.BackgroundColor = XLColor.FromHtml("#E9EEF5");
        // Puts outline summary rows above their details, so each z-parent row heads the group of
        // z-node rows written below it.
        sheet.Outline.SummaryVLocation = XLOutlineSummaryVLocation.Top;

        // Filed and not-filed indicators are merged and deduplicated by code ignoring case; First
        // keeps the entry from FilingIndicators when a code appears in both lists, and the result
        // is sorted with RenderedTableCodeComparer.
        var indicators = report.FilingIndicators.Concat(report.NotFiledIndicators)
            .GroupBy(i => i.Code, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .OrderBy(i => i.Code, RenderedTableCodeComparer.Instance)
            .ToList();
        var indicatorByCode = indicators.ToDictionary(i => i.Code, StringComparer.OrdinalIgnoreCase);
        var tablesByCode = report.Tables.GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        // Collects index codes of the form "Code.ZAxisCode" for closed Z-axis tables; indicators
        // with these codes are skipped in the main loop because WriteZParentIndexRows writes them
        // as children of their parent.
        var tableCodesWithRenderedParents = report.Tables
            .Where(t => t.ZAxisCode.Length > 0 && !t.IsOpenZTable)
            .Select(ReportableIndexCode)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var writtenParentCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var writtenRows = 0;
        var row = 2;
        foreach (var indicator in indicators)
        {
            if (tableCodesWithRenderedParents.Contains(indicator.Code))
            {
                continue;
            }

            // A code that has an open-Z table gets a single table row pointing at the first open-Z
            // sheet for that code, instead of a parent with children.
            if (tablesByCode.TryGetValue(indicator.Code, out var openZTables) && openZTables.Any(t => t.IsOpenZTable))
            {
                var targetSheet = openZTables.Where(t => t.IsOpenZTable).Select(t => tableSheetNames[t]).FirstOrDefault() ?? "";
                WriteIndexRow(sheet, row, ++writtenRows, indicator.Code, indicator.Label, indicator.Filed, IndexRowTypeTable, targetSheet, indicator.Code, "", yesNoRangeName);
                writtenParentCodes.Add(indicator.Code);
                row++;
                continue;
            }

            // A code with closed Z-axis tables gets the parent-and-children block; the shared row
            // and counter are advanced through the ref parameters.
            if (tablesByCode.TryGetValue(indicator.Code, out var zTables) && zTables.Any(t => t.ZAxisCode.Length > 0 && !t.IsOpenZTable))
            {
                WriteZParentIndexRows(sheet, zTables, tableSheetNames, indicatorByCode, indicator, yesNoRangeName, ref row, ref writtenRows);
                writtenParentCodes.Add(indicator.Code);
                continue;
            }

            // Plain tables link to the sheet of the table with this code and no Z axis; when there
            // is none the target is empty and no hyperlink is added.
            WriteIndexRow(sheet, row, ++writtenRows, indicator.Code, indicator.Label, indicator.Filed, IndexRowTypeTable, TargetSheetForCode(tableSheetNames, indicator.Code), indicator.Code, "", yesNoRangeName);
            row++;
        }

        foreach (var entry in tablesByCode.Values.Where(g => g.Any(t => t.IsOpenZTable) && !writtenParentCodes.Contains(g[0].Code)))
        {
            var code = entry[0].Code;
            var indicator = indicatorByCode.GetValueOrDefault(code) ?? new RenderedFilingIndicator { Code = code, Label = entry[0].Name, Filed = entry.Any(t => t.Reported) };
            var targetSheet = entry.Where(t => t.IsOpenZTable).Select(t => tableSheetNames[t]).FirstOrDefault() ?? "";
            WriteIndexRow(sheet, row, ++writtenRows, indicator.Code, indicator.Label, indicator.Filed, IndexRowTypeTable, targetSheet, indicator.Code, "", yesNoRangeName);
            writtenParentCodes.Add(code);
            row++;
        }

        // Same pass for closed Z-axis groups with no parent row yet; each group is visited once
        // here, so nothing needs adding to writtenParentCodes.
        foreach (var entry in tablesByCode.Values.Where(g => g.Any(t => t.ZAxisCode.Length > 0 && !t.IsOpenZTable) && !writtenParentCodes.Contains(g[0].Code)))
        {
            var code = entry[0].Code;
            var indicator = indicatorByCode.GetValueOrDefault(code) ?? new RenderedFilingIndicator { Code = code, Label = entry[0].Name, Filed = entry.Any(t => t.Reported) };
            WriteZParentIndexRows(sheet, entry, tableSheetNames, indicatorByCode, indicator, yesNoRangeName, ref row, ref writtenRows);
        }

        sheet.Column(1).Width = 8;
        sheet.Column(2).Width = 20;
        sheet.Column(3).Width = 90;
        sheet.Column(4).Width = 14;
        sheet.Column(3).Style.Alignment.WrapText = true;
        sheet.Columns(5, 8).Hide();
        sheet.SheetView.FreezeRows(1);
        // The used range always includes the header row, so the autofilter covers headers and all
        // written rows.
        sheet.RangeUsed()?.SetAutoFilter();
    }

    /// <summary>
    /// Writes the bold parent row with a blank, grey, non-editable Reported cell, then one row per
    /// closed Z-axis table ordered by ZAxisCode. The children get outline level 1, an indent on the
    /// code and are grouped and collapsed; row and writtenRows are passed by reference so the
    /// caller continues numbering after the block.
    /// </summary>
    private static void WriteZParentIndexRows(
        IXLWorksheet sheet,
        List<RenderedTable> tables,
        Dictionary<RenderedTable, string> tableSheetNames,
        Dictionary<string, RenderedFilingIndicator> indicatorByCode,
        RenderedFilingIndicator parentIndicator,
        string yesNoRangeName,
        ref int row,
        ref int writtenRows)
    {
        WriteIndexRow(sheet, row, ++writtenRows, parentIndicator.Code, parentIndicator.Label, parentIndicator.Filed, IndexRowTypeZParent, "", parentIndicator.Code, "", yesNoRangeName, editableReported: false);
        sheet.Range(row, 1, row, 4).Style.Font.Bold = true;
        sheet.Range(row, 1, row, 4).Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F7FA");
        row++;

        var firstZRow = row;
        foreach (var table in tables.Where(t => t.ZAxisCode.Length > 0 && !t.IsOpenZTable).OrderBy(t => t.ZAxisCode, RenderedTableCodeComparer.Instance))
        {
            var code = ReportableIndexCode(table);
            // A child row uses its own indicator when one exists under "Code.ZAxisCode"; otherwise
            // the label comes from ZNodeLabel and the filed state from the table's Reported flag.
            var indicator = indicatorByCode.GetValueOrDefault(code) ?? new RenderedFilingIndicator { Code = code, Label = ZNodeLabel(table), Filed = table.Reported };
            WriteIndexRow(sheet, row, ++writtenRows, indicator.Code, indicator.Label, indicator.Filed, IndexRowTypeZNode, tableSheetNames[table], table.Code, table.ZAxisCode, yesNoRangeName);
            sheet.Row(row).OutlineLevel = 1;
            sheet.Cell(row, 2).Style.Alignment.Indent = 1;
            row++;
        }

        // With no qualifying child tables nothing was written below the parent, so no group is
        // created.
        if (row > firstZRow)
        {
            sheet.Rows(firstZRow, row - 1).Group(1, true);
        }
    }

    /// <summary>
    /// Writes one row across eight columns; the number in column 1 is the running count of written
    /// rows, not the sheet row. An editable Reported cell gets "Yes" or "No" and the Yes/No
    /// dropdown, while a non-editable one is left blank and greyed. A non-empty target sheet turns
    /// the code cell into a link to A1 of that sheet.
    /// </summary>
    private static void WriteIndexRow(
        IXLWorksheet sheet,
        int row,
        int number,
        string code,
        string label,
        bool filed,
        string rowType,
        string targetSheet,
        string baseTableCode,
        string zAxisCode,
        string yesNoRangeName,
        bool editableReported = true)
    {
        sheet.Cell(row, 1).SetValue(number);
        sheet.Cell(row, 2).SetValue(code);
        sheet.Cell(row, 3).SetValue(label);
        // Nested conditional: an editable cell shows "Yes" or "No" from filed, a non-editable one
        // shows an empty string.
        sheet.Cell(row, 4).SetValue(editableReported ? filed ? "Yes" : "No" : "");
        sheet.Cell(row, 5).SetValue(rowType);
        sheet.Cell(row, 6).SetValue(targetSheet);
        sheet.Cell(row, 7).SetValue(baseTableCode);
        sheet.Cell(row, 8).SetValue(zAxisCode);
        if (editableReported)
        {
            sheet.Cell(row, 4).CreateDataValidation().List("=" + yesNoRangeName, inCellDropdown: true);
        }
        else
        {
            sheet.Cell(row, 4).Style.Fill.BackgroundColor = ReadOnlyFill;
            sheet.Cell(row, 4).Style.Font.FontColor = ReadOnlyFont;
        }

        if (targetSheet.Length > 0)
        {
            // The sheet name is quoted and embedded apostrophes doubled, e.g. a sheet named "T's"
            // gives the link "'T''s'!A1".
            sheet.Cell(row, 2).SetHyperlink(new XLHyperlink($"'{targetSheet.Replace("'", "''", StringComparison.Ordinal)}'!A1"));
            sheet.Cell(row, 2).Style.Font.FontColor = XLColor.Blue;
            sheet.Cell(row, 2).Style.Font.Underline = XLFontUnderlineValues.Single;
        }
    }

    /// <summary>
    /// Picks the first table with a matching code, ignoring case, and no Z axis; returns an empty
    /// string when there is none, which suppresses the hyperlink.
    /// </summary>
    private static string TargetSheetForCode(Dictionary<RenderedTable, string> tableSheetNames, string code)
    {
        return tableSheetNames
            .Where(kv => kv.Key.Code.Equals(code, StringComparison.OrdinalIgnoreCase) && kv.Key.ZAxisCode.Length == 0)
            .Select(kv => kv.Value)
            .FirstOrDefault() ?? "";
    }

    /// <summary>
    /// Lays out TableData: enumeration options in columns 1 to 5, the Yes/No list in column 7 and
    /// one metadata row per table in columns 10 to 16. Enumeration rows and table rows both start
    /// at row 2 but use separate columns, so their row counts are independent. Returns enumeration
    /// set ID to defined-name pairs only for sets that have at least one option.
    /// </summary>
    private static Dictionary<string, string> WriteTableData(
        XLWorkbook workbook,
        IXLWorksheet sheet,
        RenderedReport report,
        Dictionary<RenderedTable, string> tableSheetNames,
        out string yesNoRangeName)
    {
        sheet.Cell(1, 1).SetValue("Enum Set ID");
        sheet.Cell(1, 2).SetValue("Set Label");
        sheet.Cell(1, 3).SetValue("Raw QName");
        sheet.Cell(1, 4).SetValue("Display Label");
        sheet.Cell(1, 5).SetValue("Sort Order");
        sheet.Cell(1, 7).SetValue("Reported Values");
        sheet.Cell(1, 10).SetValue("Table Code");
        sheet.Cell(1, 11).SetValue("Sheet Name");
        sheet.Cell(1, 12).SetValue("Reported");
        sheet.Cell(1, 13).SetValue("Z Axis");
        sheet.Cell(1, 14).SetValue("Index Code");
        sheet.Cell(1, 15).SetValue("Index Row Type");
        sheet.Cell(1, 16).SetValue("Open Z Table");
        sheet.Range(1, 1, 1, 16).Style.Font.Bold = true;

        var enumRanges = new Dictionary<string, string>(StringComparer.Ordinal);
        var enumRow = 2;
        // Sets are taken in ordinal ID order and options by SortOrder and then label, so each
        // set's options fill a contiguous block of rows that a single range can cover.
        foreach (var enumSet in report.EnumerationSets.OrderBy(s => s.Id, StringComparer.Ordinal))
        {
            var start = enumRow;
            foreach (var option in enumSet.Options.OrderBy(o => o.SortOrder).ThenBy(o => o.Label, StringComparer.OrdinalIgnoreCase))
            {
                sheet.Cell(enumRow, 1).SetValue(enumSet.Id);
                sheet.Cell(enumRow, 2).SetValue(enumSet.Label);
                sheet.Cell(enumRow, 3).SetValue(option.Value);
                sheet.Cell(enumRow, 4).SetValue(option.Label);
                sheet.Cell(enumRow, 5).SetValue(option.SortOrder);
                enumRow++;
            }

            // An empty set gets no defined name and no map entry, so cells referring to it later
            // get no dropdown.
            if (enumRow > start)
            {
                // The range covers column 4, so dropdowns offer display labels rather than the raw
                // QNames of column 3. DefinedName turns characters outside letters, digits,
                // underscore and dot into underscores, e.g. set ID "set:1" gives "pp_set_1".
                var rangeName = DefinedName("pp_" + enumSet.Id);
                workbook.DefinedNames.Add(rangeName, sheet.Range(start, 4, enumRow - 1, 4));
                enumRanges[enumSet.Id] = rangeName;
            }
        }

        // The Yes/No values occupy rows 2 and 3 of column 7, beside but separate from the
        // enumeration columns.
        sheet.Cell(2, 7).SetValue("Yes");
        sheet.Cell(3, 7).SetValue("No");
        yesNoRangeName = "pp_yes_no";
        workbook.DefinedNames.Add(yesNoRangeName, sheet.Range(2, 7, 3, 7));

        var reportedByIndexCode = ReportedByIndexCode(report);
        var tableRow = 2;
        foreach (var (table, sheetName) in tableSheetNames)
        {
            sheet.Cell(tableRow, 10).SetValue(table.Code);
            sheet.Cell(tableRow, 11).SetValue(sheetName);
            sheet.Cell(tableRow, 12).SetValue(ReportedForTable(table, reportedByIndexCode) ? "Yes" : "No");
            // Z chips are stored as "axis=member" pairs joined by "; ", using QNames rather than
            // labels.
            sheet.Cell(tableRow, 13).SetValue(string.Join("; ", table.ZChips.Select(z => z.AxisQname + "=" + z.MemberQname)));
            sheet.Cell(tableRow, 14).SetValue(ReportableIndexCode(table));
            // Open-Z tables are typed "z-open", closed Z-axis tables z-node and all others table.
            sheet.Cell(tableRow, 15).SetValue(table.IsOpenZTable ? "z-open" : table.ZAxisCode.Length > 0 ? IndexRowTypeZNode : IndexRowTypeTable);
            sheet.Cell(tableRow, 16).SetValue(table.IsOpenZTable ? "Yes" : "No");
            tableRow++;
        }

        // Fits every column to its content with widths kept between 8 and 60.
        sheet.Columns().AdjustToContents(8, 60);
        return enumRanges;
    }

    /// <summary>
    /// Lays out one table from the top: a merged title row, one row per Z chip plus a blank row,
    /// super-header rows, the leaf header row, an optional code row, a hidden column-name row for
    /// open-row tables, then the body. Columns are the row-header columns, an optional row-code
    /// column, then one column per header. The row and column positions are then stored on the
    /// table's import map entry, and only tables that are neither open-row nor open-column get
    /// sheet protection.
    /// </summary>
    private static void WriteTableSheet(IXLWorksheet sheet, RenderedTable table, Dictionary<string, string> enumRangeNames, XbrlImportMap importMap, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var sourceRows = RowsForSheet(table);
        var isOpenRowTable = IsOpenRowTable(table);
        var isOpenColumnTable = table.IsOpenColumnTable;
        var rowHeaderColumns = RowHeaderColumnsForSheet(sourceRows, isOpenRowTable);
        var hasRowCodes = sourceRows.Any(HasRowCode);
        // Example: 3 row-header columns and at least one row code put the row codes in column 4
        // and the first data column at 3 + 1 + 1 = 5.
        var firstDataColumn = rowHeaderColumns + (hasRowCodes ? 1 : 0) + 1;
        // The last data column; with no headers it stays at firstDataColumn so the title merge and
        // borders still span at least one column.
        var columnCount = Math.Max(firstDataColumn + table.Headers.Count - 1, firstDataColumn);
        var row = 1;
        sheet.Cell(row, 1).SetValue(table.Name);
        sheet.Range(row, 1, row, columnCount).Merge().Style.Font.Bold = true;
        sheet.Row(row).Style.Font.FontSize = 14;
        row++;
        // Chip rows start at row 2 and advance row by reference; the returned map gives, for
        // open-Z tables, the member cell of each chip by chip index.
        var zChipRows = WriteZChips(sheet, table, enumRangeNames, ref row);
        // A blank spacer row follows the chips only when there are chips.
        if (table.ZChips.Count > 0)
        {
            row++;
        }

        var headerFirstRow = row;
        var hasRowCornerCodes = table.RowCornerCodes.Any(code => code.Length > 0);
        // Open tables with corner codes put those codes in a separate code row instead of
        // appending them to the corner label text.
        var separateOpenRowCornerCodeRow = (isOpenRowTable || isOpenColumnTable) && hasRowCornerCodes;
        var headerHasCodes = table.Headers.Any(h => h.Code.Length > 0) || separateOpenRowCornerCodeRow;
        // Corner height counts super-header rows, the leaf row and the optional code row, e.g. 2
        // super-header levels with codes give 4 rows.
        var cornerHeight = table.SuperHeaderLevels.Count + 1 + (headerHasCodes ? 1 : 0);
        WriteCornerHeaders(sheet, table, row, rowHeaderColumns, hasRowCodes, cornerHeight, separateOpenRowCornerCodeRow);
        foreach (var superRow in table.SuperHeaderLevels)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var startColumn = firstDataColumn;
            foreach (var group in superRow)
            {
                // Each group spans its Colspan, with 0 or less treated as 1; groups are placed
                // left to right from the first data column.
                var span = Math.Max(1, group.Colspan);
                var range = sheet.Range(row, startColumn, row, startColumn + span - 1);
                range.Merge();
                range.Value = group.Label;
                ApplyHeaderStyle(range);
                startColumn += span;
            }

            row++;
        }

        for (var i = 0; i < table.Headers.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var cell = sheet.Cell(row, firstDataColumn + i);
            cell.SetValue(table.Headers[i].Label);
            ApplyHeaderStyle(cell);
        }

        row++;
        var leafHeaderRow = row - 1;
        // Stays 0 when the table has no code row; that 0 is what gets stored as CodeHeaderRow in
        // the import map.
        var codeHeaderRow = 0;
        if (headerHasCodes)
        {
            codeHeaderRow = row;
            if (separateOpenRowCornerCodeRow)
            {
                WriteRowCornerCodes(sheet, row, table, rowHeaderColumns);
            }

            for (var i = 0; i < table.Headers.Count; i++)
            {
                var cell = sheet.Cell(row, firstDataColumn + i);
                cell.SetValue(table.Headers[i].Code);
                ApplyCodeStyle(cell);
            }
            row++;
        }

        // Open-row tables get a hidden row of single-line, unique column names that serves as the
        // header of the Excel table created below.
        var openHeaderRow = isOpenRowTable ? row : 0;
        if (isOpenRowTable)
        {
            WriteOpenTableHeader(sheet, row, table, rowHeaderColumns, hasRowCodes, firstDataColumn);
            sheet.Row(row).Hide();
            row++;
        }

        var firstBodyRow = row;
        foreach (var sourceRow in sourceRows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Indent columns and label merges are used only for tables that are not open-row;
            // open-row tables instead unlock their header cells so keys can be typed in.
            WriteRowHeaders(sheet, sourceRow, row, rowHeaderColumns, hasRowCodes, !isOpenRowTable, isOpenRowTable, !isOpenRowTable, enumRangeNames);
            for (var i = 0; i < table.Headers.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Rows with fewer cells than headers are padded with read-only cells, so every
                // data column in the row is written and styled.
                var renderedCell = i < sourceRow.Cells.Count ? sourceRow.Cells[i] : new RenderedCell { ReadOnly = true };
                var excelCell = sheet.Cell(row, firstDataColumn + i);
                WriteCell(excelCell, renderedCell, enumRangeNames);
                AddCellImportMap(importMap, sheet.Name, table.Code, excelCell, renderedCell);
                // The template entry records the body row index relative to the first body row and
                // the zero-based column index, plus where each dimension's member can be read.
                AddCellTemplateImportMap(importMap, table, sourceRow, sheet.Name, table.Code, excelCell, renderedCell, row - firstBodyRow, i, rowHeaderColumns, firstDataColumn, leafHeaderRow, !isOpenRowTable, zChipRows);
            }

            row++;
        }

        // Max keeps the styled range valid when there are no body rows, by extending it to
        // firstBodyRow.
        var bodyRange = sheet.Range(headerFirstRow, 1, Math.Max(row - 1, firstBodyRow), columnCount);
        bodyRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        bodyRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        bodyRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
        ApplyIndentSpacerBorders(sheet, sourceRows, firstBodyRow, rowHeaderColumns, !isOpenRowTable);
        // Freezes panes above the body and left of the data columns, never at less than row 1 and
        // column 1.
        sheet.SheetView.Freeze(Math.Max(firstBodyRow - 1, 1), Math.Max(firstDataColumn - 1, 1));
        // Auto-fit runs first; the indent widths and the cap that follow override it for the
        // row-header columns, and the loop below widens narrow data columns to 12.
        sheet.Columns().AdjustToContents(8, 45);
        ApplyIndentColumnWidths(sheet, rowHeaderColumns, !isOpenRowTable);
        CapRowHeaderColumnWidths(sheet, rowHeaderColumns);
        for (var c = firstDataColumn; c <= columnCount; c++)
        {
            if (sheet.Column(c).Width < 12)
            {
                sheet.Column(c).Width = 12;
            }
        }
        // Open-row tables get an Excel table starting at the hidden column-name row; open-column
        // tables get one over the data columns starting at the first header row, with dropdowns
        // extended to columns further right.
        if (isOpenRowTable && openHeaderRow > 0)
        {
            CreateOpenExcelTable(sheet, table, openHeaderRow, row - 1, columnCount);
        }
        else if (isOpenColumnTable)
        {
            CreateOpenColumnExcelTable(sheet, table, headerFirstRow, row - 1, firstDataColumn, columnCount);
            ExtendOpenColumnDataValidations(sheet, sourceRows, firstBodyRow, columnCount, enumRangeNames);
        }

        // Finds the entry WriteWorkbook added for this sheet; the sheet name match is exact and
        // the code match ignores case.
        var tableImport = importMap.Tables.FirstOrDefault(t => t.SheetName.Equals(sheet.Name, StringComparison.Ordinal) && t.Code.Equals(table.Code, StringComparison.OrdinalIgnoreCase));
        if (tableImport is not null)
        {
            // For open-row tables HeaderRow is the hidden column-name row; otherwise it is the
            // first header row below the chips.
            tableImport.HeaderRow = isOpenRowTable ? openHeaderRow : headerFirstRow;
            tableImport.LeafHeaderRow = leafHeaderRow;
            tableImport.CodeHeaderRow = codeHeaderRow;
            tableImport.FirstBodyRow = firstBodyRow;
            tableImport.LastBodyRow = row - 1;
            tableImport.FirstDataColumn = firstDataColumn;
            tableImport.LastDataColumn = columnCount;
            tableImport.RowHeaderColumns = rowHeaderColumns;
            tableImport.HasRowCodes = hasRowCodes;
            tableImport.TemplateBodyRows = sourceRows.Count;
            tableImport.TemplateDataColumns = table.Headers.Count;
        }

        // Open tables are left unprotected so users can add rows or columns; on closed tables only
        // cells whose Locked flag was cleared stay editable.
        if (!isOpenRowTable && !isOpenColumnTable)
        {
            sheet.Protect(XLProtectionAlgorithm.Algorithm.SimpleHash);
        }
    }

    /// <summary>
    /// Writes each chip on its own row, with the axis in merged columns A to D and the member in E
    /// to H, falling back to QNames when labels are empty. Only for open-Z tables is the member
    /// cell unlocked, given a dropdown when its enumeration set has a defined name, and recorded in
    /// the returned map at row and column 5.
    /// </summary>
    private static Dictionary<int, (int ZRow, int ZColumn)> WriteZChips(IXLWorksheet sheet, RenderedTable table, Dictionary<string, string> enumRangeNames, ref int row)
    {
        var zChipRows = new Dictionary<int, (int ZRow, int ZColumn)>();
        for (var chipIndex = 0; chipIndex < table.ZChips.Count; chipIndex++)
        {
            var chip = table.ZChips[chipIndex];
        var axis = sheet.Range(row, 1, row, 4).Merge();
        var member = sheet.Range(row, 5, row, 8).Merge();
        var axisCell = axis.FirstCell();
        var memberCell = member.FirstCell();
        axisCell.SetValue(chip.AxisLabel.Length == 0 ? chip.AxisQname : chip.AxisLabel);
        memberCell.SetValue(chip.MemberLabel.Length == 0 ? chip.MemberQname : chip.MemberLabel);
        axis.Style.Font.Bold = true;
        axis.Style.Alignment.WrapText = true;
        member.Style.Alignment.WrapText = true;
        if (table.IsOpenZTable)
        {
            member.Style.Protection.Locked = false;
            if (chip.EnumerationSetId.Length > 0 && enumRangeNames.TryGetValue(chip.EnumerationSetId, out var rangeName))
            {
                member.CreateDataValidation().List("=" + rangeName, inCellDropdown: true);
            }

            zChipRows[chipIndex] = (row, 5);
        }

        row++;
        }

        return zChipRows;
    }

    /// <summary>
    /// A row counts as coded when it has its own non-blank code and is not an open key, or when any
    /// header part has a code.
    /// </summary>
    private static bool HasRowCode(RenderedRow row) => (!row.IsOpenKey && !string.IsNullOrWhiteSpace(row.Code)) || row.HeaderParts.Any(h => !string.IsNullOrWhiteSpace(h.Code));

    /// <summary>
    /// Closed tables use the widest row: header-part count, or indent + 1 for rows without parts,
    /// e.g. plain rows with indents 0, 1 and 3 need 4 columns. Open-row tables use the largest
    /// header-part count, and 1 when no row has parts. An empty row list gives 1.
    /// </summary>
    private static int RowHeaderColumnsForSheet(List<RenderedRow> sourceRows, bool isOpenRowTable)
    {
        if (sourceRows.Count == 0)
        {
            return 1;
        }

        if (!isOpenRowTable)
        {
            return Math.Max(1, sourceRows.Max(RowHeaderColumnCount));
        }

        var hasStructuredParts = sourceRows.Any(r => r.HeaderParts.Count > 0);
        return Math.Max(1, hasStructuredParts ? sourceRows.Max(r => r.HeaderParts.Count) : 1);
    }

    private static int RowHeaderColumnCount(RenderedRow row) => row.HeaderParts.Count > 0 ? row.HeaderParts.Count : RowLabelColumn(row);

    /// <summary>
    /// Indent 0 puts the label in column 1 and indent 2 in column 3; negative indents still give
    /// column 1.
    /// </summary>
    private static int RowLabelColumn(RenderedRow row) => Math.Max(1, row.Indent + 1);

    /// <summary>
    /// 16384 is Excel's column limit; RowHeaderWrapLength is the line length in characters used by
    /// WrapLine.
    /// </summary>
    private const int ExcelMaxColumn = 16384;
    private const int RowHeaderWrapLength = 90;
    private const double RowIndentColumnWidth = 1.5;
    private const double MaxRowHeaderColumnWidth = 90;

    /// <summary>
    /// Every row-header column except the last is narrowed to a spacer, so indented labels start
    /// further right while the last column keeps the full label width.
    /// </summary>
    private static void ApplyIndentColumnWidths(IXLWorksheet sheet, int rowHeaderColumns, bool useIndentColumns)
    {
        if (!useIndentColumns || rowHeaderColumns <= 1)
        {
            return;
        }

        for (var column = 1; column < rowHeaderColumns; column++)
        {
            sheet.Column(column).Width = RowIndentColumnWidth;
        }
    }

    /// <summary>
    /// Cells left of a row's label column are indentation spacers; their top and bottom borders are
    /// removed. For each spacer column the first and last spacer rows in the body are tracked: the
    /// cell above the first loses its bottom border and the last gets a thin bottom border.
    /// Example: plain rows with indents 0, 1, 1 in 2 header columns make column 1 of body rows 2
    /// and 3 spacers, so body row 1 loses its bottom border there and body row 3 gets a thin one.
    /// </summary>
    private static void ApplyIndentSpacerBorders(IXLWorksheet sheet, List<RenderedRow> sourceRows, int firstBodyRow, int rowHeaderColumns, bool useIndentColumns)
    {
        if (!useIndentColumns || rowHeaderColumns <= 1)
        {
            return;
        }

        var firstSpacerRow = new int[rowHeaderColumns + 1];
        var lastSpacerRow = new int[rowHeaderColumns + 1];
        for (var rowOffset = 0; rowOffset < sourceRows.Count; rowOffset++)
        {
            var firstLabelColumn = Math.Min(RowLabelColumn(sourceRows[rowOffset]), rowHeaderColumns);
            for (var column = 1; column < firstLabelColumn; column++)
            {
                var excelRow = firstBodyRow + rowOffset;
                var cell = sheet.Cell(excelRow, column);
                cell.Style.Border.TopBorder = XLBorderStyleValues.None;
                cell.Style.Border.BottomBorder = XLBorderStyleValues.None;
                if (firstSpacerRow[column] == 0)
                {
                    firstSpacerRow[column] = excelRow;
                }

                lastSpacerRow[column] = excelRow;
            }
        }

        for (var column = 1; column < rowHeaderColumns; column++)
        {
            if (firstSpacerRow[column] > firstBodyRow)
            {
                sheet.Cell(firstSpacerRow[column] - 1, column).Style.Border.BottomBorder = XLBorderStyleValues.None;
            }

            if (lastSpacerRow[column] > 0)
            {
                sheet.Cell(lastSpacerRow[column], column).Style.Border.BottomBorder = XLBorderStyleValues.Thin;
            }
        }
    }

    /// <summary>
    /// Caps auto-fitted row-header columns at 90 width so long labels wrap instead of widening the
    /// sheet.
    /// </summary>
    private static void CapRowHeaderColumnWidths(IXLWorksheet sheet, int rowHeaderColumns)
    {
        for (var column = 1; column <= rowHeaderColumns; column++)
        {
            if (sheet.Column(column).Width > MaxRowHeaderColumnWidth)
            {
                sheet.Column(column).Width = MaxRowHeaderColumnWidth;
            }
        }
    }

    /// <summary>
    /// Open-row tables with no reported values get one empty template row, so the sheet still has a
    /// body row with cell metadata and dropdowns. Its header parts come from the corner parts and
    /// its cells from the first existing row, padded with read-only cells up to the header count.
    /// Tables with any reported value, or not open-row, keep their real rows.
    /// </summary>
    private static List<RenderedRow> RowsForSheet(RenderedTable table)
    {
        var hasReportedCells = table.Rows.SelectMany(r => r.Cells).Any(c => c.Value.Length > 0);
        if (!IsOpenRowTable(table) || hasReportedCells)
        {
            return table.Rows;
        }

        var template = table.Rows.FirstOrDefault();
        return
        [
            new RenderedRow
            {
                HeaderParts = table.RowCornerParts
                    .Select((part, index) => TemplateHeaderPart(template, part, index, table))
                    .ToList(),
                Cells = Enumerable.Range(0, table.Headers.Count)
                    .Select(i => template is null || i >= template.Cells.Count ? new RenderedCell { ReadOnly = true } : CloneTemplateCell(template.Cells[i]))
                    .ToList()
            }
        ];
    }

    /// <summary>
    /// The template part's label is always blank; its code prefers the template row's part code,
    /// then the corner code at the same index. Without a matching template part, a new part is
    /// built from the corner part and marked as a key.
    /// </summary>
    private static RenderedRowHeaderPart TemplateHeaderPart(RenderedRow? template, RenderedRowCornerPart part, int index, RenderedTable table)
    {
        if (template is not null && index < template.HeaderParts.Count)
        {
            var original = template.HeaderParts[index];
            return new RenderedRowHeaderPart
            {
                Label = "",
                Qname = original.Qname,
                IsKey = original.IsKey,
                Code = original.Code.Length > 0 ? original.Code : index < table.RowCornerCodes.Count ? table.RowCornerCodes[index] : "",
                EnumerationSetId = original.EnumerationSetId
            };
        }

        return new RenderedRowHeaderPart
        {
            Label = "",
            Qname = part.Qname,
            Code = index < table.RowCornerCodes.Count ? table.RowCornerCodes[index] : "",
            IsKey = true,
            EnumerationSetId = part.EnumerationSetId
        };
    }

    /// <summary>
    /// Copies the concept, unit, precision, enumeration and dimension data of a cell, with new
    /// dimension objects; Value, DisplayValue and ContextRef are not copied.
    /// </summary>
    private static RenderedCell CloneTemplateCell(RenderedCell cell)
    {
        return new RenderedCell
        {
            QName = cell.QName,
            LocalName = cell.LocalName,
            Concept = cell.Concept,
            ConceptType = cell.ConceptType,
            ConceptPeriodType = cell.ConceptPeriodType,
            ConceptIsNumeric = cell.ConceptIsNumeric,
            ConceptIsMonetary = cell.ConceptIsMonetary,
            UnitRef = cell.UnitRef,
            Decimals = cell.Decimals,
            Precision = cell.Precision,
            Scale = cell.Scale,
            Currency = cell.Currency,
            EnumerationSetId = cell.EnumerationSetId,
            ReadOnly = cell.ReadOnly,
            RowCode = cell.RowCode,
            ColumnCode = cell.ColumnCode,
            ZCode = cell.ZCode,
            Dimensions = cell.Dimensions.Select(d => new RenderedCellDimension
            {
                Dimension = d.Dimension,
                DimensionClark = d.DimensionClark,
                Member = d.Member,
                MemberClark = d.MemberClark,
                IsTyped = d.IsTyped,
                TypedValue = d.TypedValue,
                Source = d.Source,
                SourceIndex = d.SourceIndex,
                SourceRow = d.SourceRow,
                SourceColumn = d.SourceColumn,
                OmitWhenDefault = d.OmitWhenDefault
            }).ToList()
        };
    }

    /// <summary>
    /// A table is open-row when flagged so, or when it is open and not open-column.
    /// </summary>
    private static bool IsOpenRowTable(RenderedTable table) => table.IsOpenRowTable || (table.IsOpenTable && !table.IsOpenColumnTable);

    /// <summary>
    /// The corner spans the rows above the body, minus the code row when corner codes get their own
    /// row; codes are otherwise appended to the label after a line break. With corner parts each
    /// row-header column gets its own merged block; without them one block spans all row-header
    /// columns. The row-code column gets a blank merged block over the full corner height.
    /// </summary>
    private static void WriteCornerHeaders(IXLWorksheet sheet, RenderedTable table, int row, int rowHeaderColumns, bool hasRowCodes, int cornerHeight, bool separateRowCornerCodeRow)
    {
        var cornerLastRow = row + cornerHeight - 1 - (separateRowCornerCodeRow ? 1 : 0);
        if (table.RowCornerParts.Count > 0)
        {
            for (var columnIndex = 0; columnIndex < rowHeaderColumns; columnIndex++)
            {
                var label = columnIndex < table.RowCornerParts.Count ? table.RowCornerParts[columnIndex].Label : "";
                var code = columnIndex < table.RowCornerCodes.Count ? table.RowCornerCodes[columnIndex] : "";
                var range = sheet.Range(row, columnIndex + 1, cornerLastRow, columnIndex + 1);
                range.Merge();
                range.Value = separateRowCornerCodeRow || code.Length == 0 ? label : label + Environment.NewLine + code;
                ApplyHeaderStyle(range);
            }
        }
        else
        {
            var label = table.RowCornerLabel;
            var code = table.RowCornerCodes.FirstOrDefault() ?? "";
            var range = sheet.Range(row, 1, cornerLastRow, rowHeaderColumns);
            range.Merge();
            range.Value = separateRowCornerCodeRow || code.Length == 0 ? label : label + Environment.NewLine + code;
            ApplyHeaderStyle(range);
        }

        if (hasRowCodes)
        {
            var range = sheet.Range(row, rowHeaderColumns + 1, row + cornerHeight - 1, rowHeaderColumns + 1);
            range.Merge();
            range.Value = "";
            ApplyHeaderStyle(range);
        }
    }

    /// <summary>
    /// Writes the corner codes into the separate code row: one cell per row-header column when
    /// corner parts exist, otherwise the first code in a range merged across the columns when there
    /// is more than one.
    /// </summary>
    private static void WriteRowCornerCodes(IXLWorksheet sheet, int row, RenderedTable table, int rowHeaderColumns)
    {
        if (table.RowCornerParts.Count > 0)
        {
            for (var columnIndex = 0; columnIndex < rowHeaderColumns; columnIndex++)
            {
                var cell = sheet.Cell(row, columnIndex + 1);
                cell.SetValue(columnIndex < table.RowCornerCodes.Count ? table.RowCornerCodes[columnIndex] : "");
                ApplyCodeStyle(cell);
            }
        }
        else
        {
            var range = sheet.Range(row, 1, row, rowHeaderColumns);
            if (rowHeaderColumns > 1)
            {
                range.Merge();
            }

            range.Value = table.RowCornerCodes.FirstOrDefault() ?? "";
            foreach (var cell in range.Cells())
            {
                ApplyCodeStyle(cell);
            }
        }
    }

    /// <summary>
    /// Builds the single-line names for the hidden header row: corner labels or "Row N", then "Row
    /// Code" when rows have codes, then header labels, codes or "Column N". UniqueColumnNames then
    /// makes the names distinct, e.g. two "Amount" headers become "Amount" and "Amount 2".
    /// </summary>
    private static void WriteOpenTableHeader(IXLWorksheet sheet, int row, RenderedTable table, int rowHeaderColumns, bool hasRowCodes, int firstDataColumn)
    {
        var names = new List<string>();
        if (table.RowCornerParts.Count > 0)
        {
            for (var i = 0; i < rowHeaderColumns; i++)
            {
                names.Add(i < table.RowCornerParts.Count && table.RowCornerParts[i].Label.Length > 0 ? table.RowCornerParts[i].Label : "Row " + (i + 1).ToString(CultureInfo.InvariantCulture));
            }
        }
        else
        {
            names.Add(table.RowCornerLabel.Length > 0 ? table.RowCornerLabel : "Row");
            for (var i = 1; i < rowHeaderColumns; i++)
            {
                names.Add("Row " + (i + 1).ToString(CultureInfo.InvariantCulture));
            }
        }

        if (hasRowCodes)
        {
            names.Add("Row Code");
        }

        names.AddRange(table.Headers.Select((header, i) => header.Label.Length > 0 ? header.Label : header.Code.Length > 0 ? header.Code : "Column " + (i + 1).ToString(CultureInfo.InvariantCulture)));
        names = UniqueColumnNames(names);
        for (var i = 0; i < names.Count; i++)
        {
            sheet.Cell(row, i + 1).SetValue(names[i]);
        }
    }

    /// <summary>
    /// Needs at least one row below the header; the table name comes from ExcelTableName of the
    /// sheet name, matching the name stored on the import map entry.
    /// </summary>
    private static void CreateOpenExcelTable(IXLWorksheet sheet, RenderedTable table, int headerRow, int lastRow, int totalColumns)
    {
        if (lastRow <= headerRow)
        {
            return;
        }

        var excelTable = sheet.Range(headerRow, 1, lastRow, totalColumns).CreateTable(ExcelTableName(sheet.Name));
        excelTable.Theme = XLTableTheme.TableStyleMedium2;
        excelTable.ShowAutoFilter = true;
        excelTable.ShowRowStripes = true;
        excelTable.ShowColumnStripes = false;
        sheet.Row(headerRow).Hide();
    }

    /// <summary>
    /// Header cells are made distinct and non-blank in place before the table is created over the
    /// data columns only.
    /// </summary>
    private static void CreateOpenColumnExcelTable(IXLWorksheet sheet, RenderedTable table, int headerRow, int lastRow, int firstDataColumn, int totalColumns)
    {
        if (lastRow <= headerRow || totalColumns < firstDataColumn)
        {
            return;
        }

        EnsureUniqueTableHeaders(sheet, headerRow, firstDataColumn, totalColumns);
        var excelTable = sheet.Range(headerRow, firstDataColumn, lastRow, totalColumns).CreateTable(ExcelTableName(sheet.Name));
        excelTable.Theme = XLTableTheme.TableStyleLight1;
        excelTable.ShowAutoFilter = true;
        excelTable.ShowRowStripes = true;
        excelTable.ShowColumnStripes = false;
        var headerRange = sheet.Range(headerRow, firstDataColumn, headerRow, totalColumns);
        headerRange.Style.Font.FontColor = XLColor.Black;
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#E9EEF5");
    }

    /// <summary>
    /// For each body row, takes the enumeration set of the last editable cell that has a defined
    /// name, and applies that dropdown from the column after the last data column out to Excel's
    /// last column. New columns typed to the right of the table then offer the same list; rows
    /// without such a cell are skipped.
    /// </summary>
    private static void ExtendOpenColumnDataValidations(IXLWorksheet sheet, List<RenderedRow> sourceRows, int firstBodyRow, int totalColumns, Dictionary<string, string> enumRangeNames)
    {
        if (totalColumns >= ExcelMaxColumn)
        {
            return;
        }

        for (var rowOffset = 0; rowOffset < sourceRows.Count; rowOffset++)
        {
            var enumSetId = sourceRows[rowOffset].Cells.Where(c => !c.ReadOnly).Select(c => c.EnumerationSetId).LastOrDefault(id => id.Length > 0 && enumRangeNames.ContainsKey(id));
            if (enumSetId is null || !enumRangeNames.TryGetValue(enumSetId, out var rangeName))
            {
                continue;
            }

            sheet.Range(firstBodyRow + rowOffset, totalColumns + 1, firstBodyRow + rowOffset, ExcelMaxColumn)
                .CreateDataValidation()
                .List("=" + rangeName, inCellDropdown: true);
        }
    }

    /// <summary>
    /// Blank headers get "Column N" by position within the range, and repeats get " 2", " 3" and so
    /// on; e.g. headers "A", "", "A" become "A", "Column 2", "A 2".
    /// </summary>
    private static void EnsureUniqueTableHeaders(IXLWorksheet sheet, int headerRow, int firstColumn, int lastColumn)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var column = firstColumn; column <= lastColumn; column++)
        {
            var value = sheet.Cell(headerRow, column).GetString();
            if (string.IsNullOrWhiteSpace(value))
            {
                value = "Column " + (column - firstColumn + 1).ToString(CultureInfo.InvariantCulture);
            }

            var candidate = value;
            var suffix = 2;
            while (!used.Add(candidate))
            {
                candidate = value + " " + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }

            sheet.Cell(headerRow, column).SetValue(candidate);
        }
    }

    /// <summary>
    /// Rows with header parts write one cell per row-header column, leaving cells past the row's
    /// parts blank, and add a dropdown where a part has an enumeration set with a defined name.
    /// Rows without parts put their label at the indent column, style the spacer cells to its left
    /// and, when merging is allowed, merge the label out to the last row-header column. In open-row
    /// tables the text is not wrapped and the cells are unlocked.
    /// </summary>
    private static void WriteRowHeaders(IXLWorksheet sheet, RenderedRow row, int rowIndex, int rowHeaderColumns, bool hasRowCodes, bool allowMerge, bool unlockHeaderParts, bool useIndentColumns, Dictionary<string, string> enumRangeNames)
    {
        if (row.HeaderParts.Count > 0)
        {
            for (var columnIndex = 0; columnIndex < rowHeaderColumns; columnIndex++)
            {
                var part = columnIndex < row.HeaderParts.Count ? row.HeaderParts[columnIndex] : null;
                var cell = sheet.Cell(rowIndex, columnIndex + 1);
                var value = part?.Label ?? "";
                cell.SetValue(unlockHeaderParts ? value : WrapRowHeaderText(value));
                ApplyRowHeaderStyle(cell);
                if (unlockHeaderParts)
                {
                    cell.Style.Protection.Locked = false;
                }

                if (part?.EnumerationSetId.Length > 0 && enumRangeNames.TryGetValue(part.EnumerationSetId, out var rangeName))
                {
                    cell.CreateDataValidation().List("=" + rangeName, inCellDropdown: true);
                }
            }
        }
        else
        {
            // The label column is capped at the number of row-header columns so a deep indent
            // cannot push the label into the row-code or data columns.
            var labelColumn = useIndentColumns ? Math.Min(RowLabelColumn(row), Math.Max(1, rowHeaderColumns)) : 1;
            for (var columnIndex = 1; columnIndex < labelColumn; columnIndex++)
            {
                ApplyRowHeaderStyle(sheet.Cell(rowIndex, columnIndex));
            }

            var cell = sheet.Cell(rowIndex, labelColumn);
            cell.SetValue(unlockHeaderParts ? row.Label : WrapRowHeaderText(row.Label));
            ApplyRowHeaderStyle(cell);
            if (unlockHeaderParts)
            {
                cell.Style.Protection.Locked = false;
            }

            if (allowMerge && labelColumn < rowHeaderColumns)
            {
                sheet.Range(rowIndex, labelColumn, rowIndex, rowHeaderColumns).Merge();
            }
        }

        if (hasRowCodes)
        {
            // Uses the row's own code unless it is an open key or empty, then the first header
            // part with a code, else an empty string.
            var rowCode = (!row.IsOpenKey && row.Code.Length > 0) ? row.Code : row.HeaderParts.FirstOrDefault(hp => hp.Code.Length > 0)?.Code ?? "";
            var codeCell = sheet.Cell(rowIndex, rowHeaderColumns + 1);
            codeCell.SetValue(rowCode);
            ApplyCodeStyle(codeCell);
        }
    }

    /// <summary>
    /// Values of up to 90 characters with no line breaks are returned as they are; otherwise CR LF
    /// and CR are normalized to LF, each line is wrapped, and lines are joined with the platform
    /// newline.
    /// </summary>
    private static string WrapRowHeaderText(string value)
    {
        if (value.Length <= RowHeaderWrapLength && value.IndexOfAny(['\r', '\n']) < 0)
        {
            return value;
        }

        var lines = value.Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');
        return string.Join(Environment.NewLine, lines.SelectMany(WrapLine));
    }

    /// <summary>
    /// Breaks at the last space at or before index 90, or hard at 90 when there is none. Example: a
    /// 100-character line with a space at index 85 yields 85 characters and then the trimmed rest;
    /// with no spaces it yields 90 and then 10.
    /// </summary>
    private static IEnumerable<string> WrapLine(string line)
    {
        var remaining = line.TrimEnd();
        while (remaining.Length > RowHeaderWrapLength)
        {
            var breakAt = remaining.LastIndexOf(' ', RowHeaderWrapLength);
            if (breakAt <= 0)
            {
                breakAt = RowHeaderWrapLength;
            }

            yield return remaining[..breakAt].TrimEnd();
            remaining = remaining[breakAt..].TrimStart();
        }

        yield return remaining;
    }

    private static readonly XLColor ReadOnlyFill = XLColor.FromHtml("#D9D9D9");
    private static readonly XLColor ReadOnlyFont = XLColor.FromHtml("#4B5563");
    private static readonly HashSet<string> ReadOnlyGeneralDataFields = new(StringComparer.Ordinal)
    {
        "entrypointUrl",
        "EntrypointName",
        "Taxonomy",
        "Publisher",
        "Family",
        "Version",
        "IdentifierScheme"
    };
    /// <summary>
    /// These strings are written into Index column 5 and TableData column 15.
    /// </summary>
    internal const string IndexRowTypeTable = "table";
    internal const string IndexRowTypeZParent = "z-parent";
    internal const string IndexRowTypeZNode = "z-node";

    /// <summary>
    /// Sets lock state and read-only styling first, adds a dropdown only for editable cells with a
    /// named enumeration set, then writes the value by kind. Enumerations and QName-like values
    /// show DisplayValue when it is set, dates become date values, numbers get a format from their
    /// kind, and anything else is written as text. Example: LocalName "mi12" and value "1500.5"
    /// give the number 1500.5 formatted "#,##0.00".
    /// </summary>
    private static void WriteCell(IXLCell excelCell, RenderedCell cell, Dictionary<string, string> enumRangeNames)
    {
        // The lock flag takes effect only on protected sheets, which WriteTableSheet protects only
        // for closed tables.
        excelCell.Style.Protection.Locked = cell.ReadOnly;
        if (cell.ReadOnly)
        {
            excelCell.Style.Fill.BackgroundColor = ReadOnlyFill;
            excelCell.Style.Font.FontColor = ReadOnlyFont;
        }

        if (!cell.ReadOnly && cell.EnumerationSetId.Length > 0 && enumRangeNames.TryGetValue(cell.EnumerationSetId, out var rangeName))
        {
            excelCell.CreateDataValidation().List("=" + rangeName, inCellDropdown: true);
        }

        // Cells without a value keep their styling and validation but receive no content.
        if (cell.Value.Length == 0)
        {
            return;
        }

        var kind = KindForMetric(cell.LocalName);
        if (cell.EnumerationSetId.Length > 0 || kind == "ENUM" || LooksLikeQNameValue(cell.Value))
        {
            excelCell.SetValue(cell.DisplayValue.Length == 0 ? cell.Value : cell.DisplayValue);
            return;
        }

        // Only DAT metrics are tried as dates; a value that does not parse falls through to the
        // number and text checks below.
        if (kind == "DAT" && DateTime.TryParse(cell.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date))
        {
            excelCell.SetValue(date);
            excelCell.Style.DateFormat.Format = "yyyy-mm-dd";
            return;
        }

        // Invariant culture means "1,5" does not parse as a decimal and is written as text
        // instead.
        if (decimal.TryParse(cell.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            excelCell.SetValue(number);
            if (kind == "PCT")
            {
                excelCell.Style.NumberFormat.Format = "0.00%";
            }
            else if (!string.IsNullOrWhiteSpace(cell.Currency) || kind == "MON")
            {
                excelCell.Style.NumberFormat.Format = "#,##0.00";
            }
            else if (kind == "RAT")
            {
                excelCell.Style.NumberFormat.Format = "0.########";
            }
            else
            {
                excelCell.Style.NumberFormat.Format = NumberFormatForDecimals(cell.Decimals);
            }
        }
        else
        {
            excelCell.SetValue(cell.Value);
        }
    }

    /// <summary>
    /// Replaces the map's enumeration sets with the report's, keeping raw QNames and labels; later
    /// lookups by set ID in AddDimensionValuesForEnumerationSet read this list.
    /// </summary>
    private static void PopulateImportMap(XbrlImportMap map, RenderedReport report)
    {
        map.EnumerationSets = report.EnumerationSets.Select(set => new EnumSetInfoMap
        {
            Id = set.Id,
            Options = set.Options.Select(option => new EnumOptionInfoMap
            {
                RawQName = option.Value,
                Label = option.Label
            }).ToList()
        }).ToList();
    }

    /// <summary>
    /// Links an editable cell to an existing fact: the cell needs a QName and a ContextRef, and a
    /// fact must match QName, context and unit exactly. When no fact matches, FirstOrDefault yields
    /// 0 and nothing is recorded. The facts are scanned once per cell.
    /// </summary>
    private static void AddCellImportMap(XbrlImportMap importMap, string sheetName, string tableCode, IXLCell excelCell, RenderedCell renderedCell)
    {
        if (renderedCell.ReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(renderedCell.QName) || string.IsNullOrWhiteSpace(renderedCell.ContextRef))
        {
            return;
        }

        var factId = importMap.Facts
            .Where(f => f.QName.Raw.Equals(renderedCell.QName, StringComparison.Ordinal)
                && f.ContextRef.Equals(renderedCell.ContextRef, StringComparison.Ordinal)
                && f.UnitRef.Equals(renderedCell.UnitRef, StringComparison.Ordinal))
            .Select(f => f.Id)
            .FirstOrDefault();
        if (factId <= 0)
        {
            return;
        }

        var kind = KindForMetric(renderedCell.LocalName);
        if (renderedCell.EnumerationSetId.Length > 0 || kind == "ENUM" || LooksLikeQNameValue(renderedCell.Value))
        {
            kind = "ENUM";
        }

        importMap.Cells.Add(new CellImportMap
        {
            SheetName = sheetName,
            Address = excelCell.Address.ToStringRelative(),
            TableCode = tableCode,
            FactId = factId,
            EnumSetId = renderedCell.EnumerationSetId,
            ValueKind = kind
        });
    }

    /// <summary>
    /// Records a template for each editable cell with a QName and a concept, whether or not a fact
    /// exists, in which case FactId stays 0. A STR kind on a numeric concept becomes MON or NUM.
    /// Each dimension records where its member can be read on the sheet, by row-header column, leaf
    /// header row or Z chip cell, and registers member labels as dimension values.
    /// </summary>
    private static void AddCellTemplateImportMap(
        XbrlImportMap importMap,
        RenderedTable table,
        RenderedRow sourceRow,
        string sheetName,
        string tableCode,
        IXLCell excelCell,
        RenderedCell renderedCell,
        int rowIndex,
        int columnIndex,
        int rowHeaderColumns,
        int firstDataColumn,
        int leafHeaderRow,
        bool useIndentColumns,
        IReadOnlyDictionary<int, (int ZRow, int ZColumn)> sheetDimensionSourceCells)
    {
        if (renderedCell.ReadOnly)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(renderedCell.QName) || string.IsNullOrWhiteSpace(renderedCell.Concept))
        {
            return;
        }

        var factId = importMap.Facts
            .Where(f => f.QName.Raw.Equals(renderedCell.QName, StringComparison.Ordinal)
                && f.ContextRef.Equals(renderedCell.ContextRef, StringComparison.Ordinal)
                && f.UnitRef.Equals(renderedCell.UnitRef, StringComparison.Ordinal))
            .Select(f => f.Id)
            .FirstOrDefault();
        var kind = KindForMetric(renderedCell.LocalName);
        if (renderedCell.EnumerationSetId.Length > 0 || kind == "ENUM" || LooksLikeQNameValue(renderedCell.Value))
        {
            kind = "ENUM";
        }
        else if (kind == "STR" && renderedCell.ConceptIsNumeric)
        {
            kind = renderedCell.ConceptIsMonetary ? "MON" : "NUM";
        }

        var template = new CellTemplateImportMap
        {
            SheetName = sheetName,
            Address = excelCell.Address.ToStringRelative(),
            TableCode = tableCode,
            RowIndex = rowIndex,
            ColumnIndex = columnIndex,
            FactId = factId,
            Concept = QNameInfo(importMap, renderedCell.QName, renderedCell.Concept),
            ConceptType = renderedCell.ConceptType,
            PeriodType = renderedCell.ConceptPeriodType,
            IsNumeric = renderedCell.ConceptIsNumeric,
            IsMonetary = renderedCell.ConceptIsMonetary,
            UnitRef = renderedCell.UnitRef,
            Decimals = renderedCell.Decimals,
            Precision = renderedCell.Precision,
            Scale = renderedCell.Scale,
            EnumSetId = renderedCell.EnumerationSetId,
            ValueKind = kind
        };
        foreach (var dimension in renderedCell.Dimensions)
        {
            var dimensionMap = new TemplateDimensionInfoMap
            {
                Dimension = QNameInfo(importMap, dimension.Dimension, dimension.DimensionClark),
                Member = QNameInfo(importMap, dimension.Member, dimension.MemberClark),
                IsTyped = dimension.IsTyped,
                TypedValue = dimension.TypedValue,
                Source = dimension.Source,
                SourceIndex = dimension.SourceIndex,
                OmitWhenDefault = dimension.OmitWhenDefault
            };
            if (dimension.Source.Equals("row", StringComparison.Ordinal))
            {
                // The column is 1-based within the row headers, computed by RowSourceColumn.
                dimensionMap.SourceColumn = RowSourceColumn(sourceRow, dimension.SourceIndex, rowHeaderColumns, useIndentColumns);
                AddDimensionValue(importMap, dimensionMap.Dimension, dimensionMap.Member, RowSourceLabel(sourceRow, dimension.SourceIndex));
                if (dimension.SourceIndex >= 0 && dimension.SourceIndex < sourceRow.HeaderParts.Count)
                {
                    AddDimensionValuesForEnumerationSet(importMap, dimensionMap.Dimension, sourceRow.HeaderParts[dimension.SourceIndex].EnumerationSetId);
                }
            }
            else if (dimension.Source.Equals("column", StringComparison.Ordinal))
            {
                // Column-sourced members are read from the leaf header row; the column itself is
                // the cell's own column.
                dimensionMap.SourceRow = leafHeaderRow;
                AddDimensionValue(importMap, dimensionMap.Dimension, dimensionMap.Member, ColumnSourceLabel(table, columnIndex));
                AddDimensionValuesForEnumerationSet(importMap, dimensionMap.Dimension, table.Headers.ElementAtOrDefault(columnIndex)?.EnumerationSetId ?? "");
            }
            else if (dimension.Source.Equals("sheet", StringComparison.Ordinal))
            {
                // Only open-Z chips have member cells in the map; for other chips SourceRow and
                // SourceColumn keep their initial values.
                if (sheetDimensionSourceCells.TryGetValue(dimension.SourceIndex, out var sourceCell))
                {
                    dimensionMap.SourceRow = sourceCell.ZRow;
                    dimensionMap.SourceColumn = sourceCell.ZColumn;
                }

                var chip = dimension.SourceIndex >= 0 && dimension.SourceIndex < table.ZChips.Count ? table.ZChips[dimension.SourceIndex] : null;
                AddDimensionValue(importMap, dimensionMap.Dimension, dimensionMap.Member, chip?.MemberLabel ?? "");
                if (chip?.EnumerationSetId.Length > 0)
                {
                    AddDimensionValuesForEnumerationSet(importMap, dimensionMap.Dimension, chip.EnumerationSetId);
                }
            }
            else
            {
                // Dimensions with any other source use the member's raw QName as their label.
                AddDimensionValue(importMap, dimensionMap.Dimension, dimensionMap.Member, dimensionMap.Member.Raw);
            }

            template.Dimensions.Add(dimensionMap);
        }

        importMap.CellTemplates.Add(template);
    }

    /// <summary>
    /// Example: a row with header parts and SourceIndex 1 reads column 2; a plain row with indent 2
    /// in a closed table reads column 3; the result is clamped between 1 and the number of
    /// row-header columns.
    /// </summary>
    private static int RowSourceColumn(RenderedRow row, int sourceIndex, int rowHeaderColumns, bool useIndentColumns)
    {
        var sourceColumn = row.HeaderParts.Count > 0 ? sourceIndex + 1 : useIndentColumns ? RowLabelColumn(row) : 1;
        return NetCompat.Clamp(sourceColumn, 1, Math.Max(1, rowHeaderColumns));
    }

    /// <summary>
    /// Uses the header part at the index when the row has parts, with an empty string past the end,
    /// and otherwise the row label.
    /// </summary>
    private static string RowSourceLabel(RenderedRow row, int sourceIndex) => row.HeaderParts.Count > 0 ? sourceIndex < row.HeaderParts.Count ? row.HeaderParts[sourceIndex].Label : "" : row.Label;

    private static string ColumnSourceLabel(RenderedTable table, int columnIndex) => columnIndex >= 0 && columnIndex < table.Headers.Count ? table.Headers[columnIndex].Label : "";

    /// <summary>
    /// Pairs with an empty dimension or member are ignored; an exact repeat of dimension, member
    /// and label is added only once.
    /// </summary>
    private static void AddDimensionValue(XbrlImportMap map, QNameInfo dimension, QNameInfo member, string label)
    {
        if (dimension.Raw.Length == 0 || member.Raw.Length == 0)
        {
            return;
        }

        if (map.DimensionValues.Any(v => v.Dimension.Raw == dimension.Raw && v.Member.Raw == member.Raw && v.Label == label))
        {
            return;
        }

        map.DimensionValues.Add(new DimensionValueInfoMap { Dimension = dimension, Member = member, Label = label });
    }

    /// <summary>
    /// Adds every option of the set as a possible member of the dimension, labelled with the option
    /// label; an unknown or empty set ID adds nothing.
    /// </summary>
    private static void AddDimensionValuesForEnumerationSet(XbrlImportMap map, QNameInfo dimension, string enumSetId)
    {
        if (enumSetId.Length == 0)
        {
            return;
        }

        var enumSet = map.EnumerationSets.FirstOrDefault(s => s.Id.Equals(enumSetId, StringComparison.Ordinal));
        if (enumSet is null)
        {
            return;
        }

        foreach (var option in enumSet.Options)
        {
            AddDimensionValue(map, dimension, QNameInfo(map, option.RawQName, ""), option.Label);
        }
    }

    /// <summary>
    /// Takes namespace and local name from the Clark form, falls back to the local part of the raw
    /// QName, and resolves the namespace from the raw prefix through the map's declarations. With
    /// no raw QName, a prefixed one is built through PreferredQName; with a prefix and a namespace,
    /// the binding is registered. Example: raw "" and clark "{ns}X" with no prefix declared for
    /// "ns" gives "ppns1:X" and adds ppns1.
    /// </summary>
    private static QNameInfo QNameInfo(XbrlImportMap map, string raw, string clark)
    {
        var (namespaceUri, localName) = ClarkParts(clark);
        if (localName.Length == 0)
        {
            localName = LocalPart(raw);
        }

        if (namespaceUri.Length == 0 && raw.IndexOf(':') >= 0)
        {
            var prefix = raw.Split([':'], 2)[0];
            namespaceUri = map.Namespaces.FirstOrDefault(n => n.Prefix == prefix)?.NamespaceUri ?? "";
        }

        if (raw.Length == 0 && namespaceUri.Length > 0 && localName.Length > 0)
        {
            raw = PreferredQName(map, namespaceUri, localName);
        }
        else if (raw.IndexOf(':') >= 0 && namespaceUri.Length > 0)
        {
            EnsureNamespace(map, raw.Split([':'], 2)[0], namespaceUri);
        }

        return new QNameInfo
        {
            Raw = raw,
            NamespaceUri = namespaceUri,
            LocalName = localName
        };
    }

    /// <summary>
    /// "{ns}X" gives ("ns", "X"); "p:X" gives ("", "X"); an opening brace with no closing one
    /// returns the whole value as the local name.
    /// </summary>
    private static (string NamespaceUri, string LocalName) ClarkParts(string value)
    {
        if (!value.StartsWith("{", StringComparison.Ordinal))
        {
            return ("", LocalPart(value));
        }

        var close = value.IndexOf('}');
        return close >= 0 ? (value[1..close], value[(close + 1)..]) : ("", value);
    }

    /// <summary>
    /// Reuses the first declared prefix for the namespace; otherwise picks the lowest unused
    /// "ppnsN", starting at 1, and declares it.
    /// </summary>
    private static string PreferredQName(XbrlImportMap map, string namespaceUri, string localName)
    {
        var declared = map.Namespaces.FirstOrDefault(n => n.NamespaceUri == namespaceUri && n.Prefix.Length > 0);
        if (declared is not null)
        {
            return declared.Prefix + ":" + localName;
        }

        var prefix = "ppns";
        var index = 1;
        while (map.Namespaces.Any(n => n.Prefix.Equals(prefix + index.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)))
        {
            index++;
        }

        prefix += index.ToString(CultureInfo.InvariantCulture);
        map.Namespaces.Add(new NamespaceDeclarationInfo { Prefix = prefix, NamespaceUri = namespaceUri });
        return prefix + ":" + localName;
    }

    /// <summary>
    /// Adds the prefix only when it is not already bound; an existing binding of the same prefix to
    /// another URI is left in place.
    /// </summary>
    private static void EnsureNamespace(XbrlImportMap map, string prefix, string namespaceUri)
    {
        if (prefix.Length == 0 || namespaceUri.Length == 0)
        {
            return;
        }

        if (map.Namespaces.Any(n => n.Prefix == prefix && n.NamespaceUri == namespaceUri))
        {
            return;
        }

        if (!map.Namespaces.Any(n => n.Prefix == prefix))
        {
            map.Namespaces.Add(new NamespaceDeclarationInfo { Prefix = prefix, NamespaceUri = namespaceUri });
        }
    }

    /// <summary>
    /// Layout of the hidden map sheet: A1 holds a marker string, A2 a format number, A3 the SHA-256
    /// hex of the whole JSON, and A4 onward the JSON in order. A reader has to join the pieces from
    /// row 4 down and check them against A3.
    /// </summary>
    private static void WritePenguinMetadata(IXLWorksheet sheet, XbrlImportMap importMap)
    {
        // The JSON goes in chunks of 30000 characters, below Excel's per-cell text limit, e.g.
        // 65000 characters fill rows 4, 5 and 6 with 30000, 30000 and 5000.
        sheet.Cell(1, 1).SetValue(XbrlImportMap.Magic);
        sheet.Cell(2, 1).SetValue(XbrlImportMap.CurrentVersion.ToString(CultureInfo.InvariantCulture));
        var json = ImportMapSerializer.Serialize(importMap);
        sheet.Cell(3, 1).SetValue(ImportMapSerializer.Sha256Hex(json));
        var row = 4;
        for (var start = 0; start < json.Length; start += 30000)
        {
            sheet.Cell(row, 1).SetValue(json.Substring(start, Math.Min(30000, json.Length - start)));
            row++;
        }

        sheet.Column(1).Width = 12;
    }

    /// <summary>
    /// Reported table sheets are set visible and unreported ones hidden, not very hidden, so users
    /// can unhide them in Excel; when the option is off, nothing changes.
    /// </summary>
    private static void ApplyTableSheetVisibility(XLWorkbook workbook, RenderedReport report, Dictionary<RenderedTable, string> tableSheetNames, bool hideUnreportedTables)
    {
        if (!hideUnreportedTables)
        {
            return;
        }

        var reportedByIndexCode = ReportedByIndexCode(report);
        foreach (var (table, sheetName) in tableSheetNames)
        {
            if (!workbook.Worksheets.TryGetWorksheet(sheetName, out var sheet))
            {
                continue;
            }

            var reported = ReportedForTable(table, reportedByIndexCode);
            sheet.Visibility = reported ? XLWorksheetVisibility.Visible : XLWorksheetVisibility.Hidden;
        }
    }

    /// <summary>
    /// Maps each indicator code, ignoring case, to its filed flag; FilingIndicators come first, so
    /// their entry wins when a code is in both lists.
    /// </summary>
    private static Dictionary<string, bool> ReportedByIndexCode(RenderedReport report) => report.FilingIndicators
        .Concat(report.NotFiledIndicators)
        .GroupBy(i => i.Code, StringComparer.OrdinalIgnoreCase)
        .ToDictionary(g => g.Key, g => g.First().Filed, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Looks up the index code first, then the base code, then falls back to the table's own
    /// Reported flag. Example: a closed Z table "T" with ZAxisCode "z1" and no "T.z1" indicator
    /// takes the filed flag of "T".
    /// </summary>
    private static bool ReportedForTable(RenderedTable table, Dictionary<string, bool> reportedByIndexCode)
    {
        var indexCode = ReportableIndexCode(table);
        return reportedByIndexCode.TryGetValue(indexCode, out var reported)
            ? reported
            : reportedByIndexCode.TryGetValue(table.Code, out var baseReported)
                ? baseReported
                : table.Reported;
    }

    /// <summary>
    /// The desired name is the code plus the local names of the Z-chip members, e.g. code "C 01"
    /// with members "p:AB" and "q:CD" gives "C 01 (AB+CD)", made valid and unique by
    /// UniqueSheetName.
    /// </summary>
    private static Dictionary<RenderedTable, string> BuildTableSheetNames(List<RenderedTable> tables)
    {
        var result = new Dictionary<RenderedTable, string>();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var table in tables)
        {
            var members = string.Join("+", table.ZChips
                .Select(z => LocalPart(z.MemberQname))
                .Where(s => s.Length > 0));
            var desired = members.Length == 0 ? table.Code : $"{table.Code} ({members})";
            result[table] = UniqueSheetName(desired, used);
        }

        return result;
    }

    /// <summary>
    /// Open-Z tables and tables without a Z axis use their code; closed Z tables use
    /// "Code.ZAxisCode", e.g. "T 01.z1".
    /// </summary>
    private static string ReportableIndexCode(RenderedTable table) => table.ZAxisCode.Length == 0 || table.IsOpenZTable ? table.Code : table.Code + "." + table.ZAxisCode;

    /// <summary>
    /// Joins chip member labels, or QNames when labels are empty, with " / "; without chips it uses
    /// the name, followed by " - " and the Z-axis code when there is one.
    /// </summary>
    private static string ZNodeLabel(RenderedTable table)
    {
        var chipLabels = table.ZChips
            .Select(chip => chip.MemberLabel.Length == 0 ? chip.MemberQname : chip.MemberLabel)
            .Where(value => value.Length > 0)
            .ToList();
        if (chipLabels.Count > 0)
        {
            return string.Join(" / ", chipLabels);
        }

        return table.ZAxisCode.Length == 0 ? table.Name : $"{table.Name} - {table.ZAxisCode}";
    }

    /// <summary>
    /// Sanitizes the name, falls back to "Table" when nothing is left, truncates to 31 characters
    /// and, when the name is taken ignoring case, tries "~2", "~3" and so on. Example: a second "C
    /// 01" becomes "C 01~2".
    /// </summary>
    private static string UniqueSheetName(string desired, HashSet<string> used)
    {
        var safe = SanitizeSheetName(desired);
        if (safe.Length == 0)
        {
            safe = "Table";
        }

        var candidate = TruncateSheetName(safe, "");
        var suffix = 2;
        while (!used.Add(candidate))
        {
            var suffixText = "~" + suffix.ToString(CultureInfo.InvariantCulture);
            candidate = TruncateSheetName(safe, suffixText);
            suffix++;
        }

        return candidate;
    }

    /// <summary>
    /// Replaces the characters Excel forbids in sheet names with spaces, collapses repeated spaces,
    /// trims, and strips leading and trailing apostrophes, e.g. "A/B:C" becomes "A B C".
    /// </summary>
    private static string SanitizeSheetName(string value)
    {
        var trimmed = Regex.Replace(value, "[\\[\\]:*?/\\\\]", " ").Trim();
        while (trimmed.Contains("  ", StringComparison.Ordinal))
        {
            trimmed = trimmed.Replace("  ", " ", StringComparison.Ordinal);
        }

        return trimmed.Trim('\'');
    }

    /// <summary>
    /// Keeps room for the suffix within 31 characters, e.g. a 40-character name with "~2" keeps its
    /// first 29 characters, trimmed of trailing spaces, then "~2".
    /// </summary>
    private static string TruncateSheetName(string value, string suffix)
    {
        var max = Math.Max(1, 31 - suffix.Length);
        return value.Length <= max ? value + suffix : value[..max].TrimEnd() + suffix;
    }

    /// <summary>
    /// Replaces disallowed characters with underscores, prefixes "pp_" when the result does not
    /// start with a letter or underscore, and cuts it to 240 characters.
    /// </summary>
    private static string DefinedName(string value)
    {
        var sanitized = Regex.Replace(value, "[^A-Za-z0-9_\\.]", "_");
        if (sanitized.Length == 0 || (!char.IsLetter(sanitized[0]) && sanitized[0] != '_'))
        {
            sanitized = "pp_" + sanitized;
        }

        return sanitized.Length <= 240 ? sanitized : sanitized[..240];
    }

    private static string ExcelTableName(string value)
    {
        // Example: sheet "C 01 (AB)" gives "pp_table_C_01__AB_", since spaces, dots and brackets
        // all become underscores.
        var sanitized = Regex.Replace("pp_table_" + value, "[^A-Za-z0-9_]", "_");
        if (!char.IsLetter(sanitized[0]) && sanitized[0] != '_')
        {
            sanitized = "_" + sanitized;
        }

        return sanitized.Length <= 240 ? sanitized : sanitized[..240];
    }

    /// <summary>
    /// Blank names become "Column N" by position, others are trimmed, and repeats ignoring case get
    /// " 2", " 3" and so on.
    /// </summary>
    private static List<string> UniqueColumnNames(IEnumerable<string> names)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        var index = 1;
        foreach (var name in names)
        {
            var baseName = string.IsNullOrWhiteSpace(name) ? "Column " + index.ToString(CultureInfo.InvariantCulture) : name.Trim();
            var candidate = baseName;
            var suffix = 2;
            while (!used.Add(candidate))
            {
                candidate = baseName + " " + suffix.ToString(CultureInfo.InvariantCulture);
                suffix++;
            }

            result.Add(candidate);
            index++;
        }

        return result;
    }

    /// <summary>
    /// Same header styling as the cell overload below, applied to a merged range.
    /// </summary>
    private static void ApplyHeaderStyle(IXLRange range)
    {
        range.Style.Font.Bold = true;
        range.Style.Fill.BackgroundColor = XLColor.FromHtml("#E9EEF5");
        range.Style.Alignment.WrapText = true;
        range.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        range.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    private static void ApplyHeaderStyle(IXLCell cell)
    {
        cell.Style.Font.Bold = true;
        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#E9EEF5");
        cell.Style.Alignment.WrapText = true;
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    private static void ApplyRowHeaderStyle(IXLCell cell)
    {
        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F7FA");
        cell.Style.Alignment.WrapText = true;
        cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
    }

    private static void ApplyCodeStyle(IXLCell cell)
    {
        cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F5F7FA");
        cell.Style.Font.Bold = true;
        cell.Style.Font.FontColor = XLColor.FromHtml("#24476B");
        cell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
    }

    /// <summary>
    /// Classifies a metric by the first two letters of its local name after leading underscores,
    /// ignoring case: "_mi5" gives MON, "pi3" PCT, "ei7" ENUM, and a name shorter than two
    /// characters gives STR.
    /// </summary>
    private static string KindForMetric(string localName)
    {
        var name = localName.TrimStart('_');
        return name.Length < 2 ? "STR" : name[..2].ToLowerInvariant() switch
        {
            "mi" or "ii" => "MON",
            "pi" => "PCT",
            "ri" => "RAT",
            "di" => "DAT",
            "ei" => "ENUM",
            _ => "STR"
        };
    }

    /// <summary>
    /// A positive Decimals value gives that many fixed places, capped at 10, e.g. "2" gives
    /// "#,##0.00"; zero, negative or unparsable values give "#,##0".
    /// </summary>
    private static string NumberFormatForDecimals(string decimals)
    {
        if (!int.TryParse(decimals, NumberStyles.Integer, CultureInfo.InvariantCulture, out var places) || places <= 0)
        {
            return "#,##0";
        }

        places = Math.Min(places, 10);
        return "#,##0." + new string('0', places);
    }

    /// <summary>
    /// True when a colon has characters on both sides, e.g. "p:X" is true while ":X" and "p:" are
    /// false.
    /// </summary>
    private static bool LooksLikeQNameValue(string value)
    {
        var colon = value.IndexOf(':');
        return colon > 0 && colon < value.Length - 1;
    }

    /// <summary>
    /// Splits at the first colon, so "a:b:c" gives "b:c"; a value without a colon is returned
    /// whole.
    /// </summary>
    private static string LocalPart(string value)
    {
        var index = value.IndexOf(':');
        return index < 0 ? value : value[(index + 1)..];
    }
}
