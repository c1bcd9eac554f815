/*
 * Adds one table's worksheet to an open workbook when it is missing. It generates a temporary
 * template workbook limited to that table code and copies the template's materialized sheets into
 * the workbook. It then merges the generated import map's tables, cells, namespaces, enumeration
 * sets and dimension values into the workbook's map. New enumeration options are appended to the
 * TableData sheet, defined names over those rows are refreshed and validations reapplied, and
 * finally the map is written back and the metadata cache invalidated. Excel's alerts, events,
 * screen updating and status bar are suspended during the copy and restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Penguin.Importing;
using Penguin.Importing.Excel;
using Penguin.Rendering.Excel;
using ObbeRa;
using Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn;

public sealed partial class ThisAddIn
{
    /// <summary>
    /// Copies source sheets to the end of the target in source order, keeping only names found in
    /// sheetNames when a set is given; the set's own comparer decides matching, and a null sheet
    /// name is tested as "".
    /// </summary>
    private void CopyWorksheets(Workbook sourceWorkbook, Workbook targetWorkbook, ISet<string>? sheetNames = null)
    {
        var sourceSheets = sourceWorkbook.Worksheets;
        var targetSheets = targetWorkbook.Worksheets;
        // Interop sheet collections are 1-based, so Count indexes the last sheet and the first
        // copy lands after it.
        Worksheet insertAfter = targetSheets[targetSheets.Count];
        var sheetCount = sourceSheets.Count;
        for (var index = 1; index <= sheetCount; index++)
        {
            var sourceSheet = (Worksheet)sourceSheets[index];
            if (sheetNames is not null && !sheetNames.Contains(sourceSheet.Name ?? ""))
            {
                continue;
            }

            var previousVisibility = sourceSheet.Visible;
            // Visibility is forced on for the copy and the saved setting is put back on the copy,
            // so a hidden template sheet arrives hidden; the source keeps the change, but the
            // caller closes the read-only source without saving.
            sourceSheet.Visible = XlSheetVisibility.xlSheetVisible;
            sourceSheet.Copy(Type.Missing, insertAfter);
            // Copying with an After argument makes the new sheet the target workbook's active
            // sheet, which is how the copy is picked up here.
            var copiedSheet = (Worksheet)targetWorkbook.ActiveSheet;
            copiedSheet.Visible = previousVisibility;
            // Chaining the anchor keeps order: source sheets A then B arrive in the target as …,
            // A, B rather than B, A.
            insertAfter = copiedSheet;
        }
    }

    /// <summary>
    /// Opens the generated template read-only, copies the wanted sheets and closes it again; throws
    /// when the path is empty or missing, or when no non-empty sheet name is requested.
    /// </summary>
    private void CopyTemplateSheetsIntoWorkbook(Workbook targetWorkbook, string templatePath, IReadOnlyCollection<string> sheetNames)
    {
        if (templatePath.Length == 0 || !File.Exists(templatePath))
        {
            throw new InvalidOperationException("The generated template workbook could not be found.");
        }

        // Empty names are dropped and matching ignores case, so a requested "t01" still selects a
        // template sheet named "T01".
        var wantedSheetNames = sheetNames.Where(name => name.Length > 0).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (wantedSheetNames.Count == 0)
        {
            throw new InvalidOperationException("The generated template did not contain a matching table worksheet.");
        }

        // The four settings are captured before the try so the finally block can restore them even
        // if Open or the copy throws.
        var previousDisplayAlerts = Application.DisplayAlerts;
        var previousEnableEvents = Application.EnableEvents;
        var previousScreenUpdating = Application.ScreenUpdating;
        var previousStatusBar = Application.StatusBar;
        Workbook? sourceWorkbook = null;
        try
        {
            Application.DisplayAlerts = false;
            Application.EnableEvents = false;
            Application.ScreenUpdating = false;
            Application.StatusBar = "Inserting Penguin table worksheet...";

            targetWorkbook.Activate();
            // The second and third arguments are UpdateLinks 0 (links are not updated) and
            // ReadOnly true.
            sourceWorkbook = Application.Workbooks.Open(templatePath, 0, true);
            CopyWorksheets(sourceWorkbook, targetWorkbook, wantedSheetNames);
        }
        finally
        {
            try
            {
                // Closing with false discards changes to the template, including the visibility
                // toggles; any close failure is swallowed so the settings below are still
                // restored.
                sourceWorkbook?.Close(false);
            }
            catch
            {
            }

            Application.StatusBar = previousStatusBar;
            Application.ScreenUpdating = previousScreenUpdating;
            Application.DisplayAlerts = previousDisplayAlerts;
            Application.EnableEvents = previousEnableEvents;
        }
    }

    /// <summary>
    /// Returns false when a sheet for the table code already exists and true after inserting one;
    /// throws when metadata cannot be read, generation fails, or the generated template has no
    /// materialized table sheet.
    /// </summary>
    private async Task<bool> EnsureReportableTableWorksheetAsync(Workbook workbook, string tableCode)
    {
        var existingSheetName = SheetNameForIndexCode(workbook, tableCode);
        // A recorded sheet name alone is not enough: if that sheet has been deleted, the table is
        // generated again.
        if (existingSheetName.Length > 0 && FindWorksheet(workbook, existingSheetName) is not null)
        {
            return false;
        }

        var map = GetCurrentWorkbookImportMap(workbook) ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");
        var templatePath = CreateTempWorkbookPath(".xlsx");
        // The cancellation scope is ended in the finally block together with deleting the
        // temporary template, on success and failure alike.
        using var cancellation = BeginOperation();
        try
        {
            var request = CreateWorkbookTemplateRequest(workbook, map, templatePath, [tableCode]);
            var result = await GenerateTemplateWithProgress(request, cancellation);
            if (!result.Success)
            {
                throw new InvalidOperationException(TemplateGenerationMessage(result));
            }

            // The generated map describes only what the template produced, so its sheet names are
            // the ones copied and merged below.
            var generatedMap = ExcelImporter.ReadImportMap(result.OutputPath);
            var sheetNames = MaterializedTableSheetNames(generatedMap).ToList();
            if (sheetNames.Count == 0)
            {
                throw new InvalidOperationException("The selected table could not be generated for this workbook.");
            }

            // Sheets are copied before any map change, so a failed copy leaves the in-memory map
            // untouched; the map reaches the workbook only at WriteWorkbookMetadata.
            CopyTemplateSheetsIntoWorkbook(workbook, result.OutputPath, sheetNames);
            MergeMaterializedTableMetadata(map, generatedMap, sheetNames);
            MergeEnumerationTableDataRows(workbook, generatedMap);
            ApplyWorkbookReportingStateToImportMap(workbook, map);
            // Runs after MergeEnumerationTableDataRows so newly appended enumeration rows fall
            // inside the refreshed name ranges.
            var enumerationDefinedNames = RefreshEnumerationDefinedNames(workbook, map);
            ReapplyEnumerationValidations(workbook, map, sheetNames, enumerationDefinedNames);
            WriteWorkbookMetadata(workbook, map);
            // Invalidated after the write so the next metadata read sees the merged map.
            InvalidateCurrentWorkbookMetadataCache();
            return true;
        }
        finally
        {
            DeleteQuietly(templatePath);
            EndOperation(cancellation);
        }
    }

    /// <summary>
    /// Builds the template request from the workbook's general data values; the entrypoint is the
    /// map's first schema ref, else the "entrypointUrl" value, else an exception.
    /// </summary>
    private static ExcelTemplateRequest CreateWorkbookTemplateRequest(Workbook workbook, XbrlImportMap map, string outputPath, IReadOnlyCollection<string> includedTableCodes)
    {
        var entrypoint = map.SchemaRefs.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(entrypoint))
        {
            entrypoint = GeneralDataValue(workbook, "entrypointUrl");
        }
        if (string.IsNullOrWhiteSpace(entrypoint))
        {
            throw new InvalidOperationException("Could not determine the taxonomy entrypoint for this workbook.");
        }

        // The entrypoint description reuses the "EntrypointName" value, and HideUnreportedTables
        // with IncludedTableCodes restricts output to the requested tables.
        return new ExcelTemplateRequest
        {
            Taxonomy = new Taxonomy
            {
                Publisher = GeneralDataValue(workbook, "Publisher"),
                Family = GeneralDataValue(workbook, "Family"),
                Version = GeneralDataValue(workbook, "Version"),
                Label = GeneralDataValue(workbook, "Taxonomy"),
                Installed = true
            },
            Entrypoint = new TaxonomyEntrypoint
            {
                Name = GeneralDataValue(workbook, "EntrypointName"),
                Description = GeneralDataValue(workbook, "EntrypointName"),
                Version = GeneralDataValue(workbook, "Version"),
                SchemaRefs = [entrypoint]
            },
            OutputPath = outputPath,
            Identifier = GeneralDataValue(workbook, "Identifier"),
            IdentifierScheme = GeneralDataValue(workbook, "IdentifierScheme"),
            ReferenceDate = GeneralDataValue(workbook, "ReferenceDate"),
            PeriodStartDate = GeneralDataValue(workbook, "PeriodStartDate"),
            PeriodEndDate = GeneralDataValue(workbook, "PeriodEndDate"),
            Currency = GeneralDataValue(workbook, "ReportingCurrency"),
            HideUnreportedTables = true,
            IncludedTableCodes = includedTableCodes
        };
    }

    /// <summary>
    /// A table counts as materialized when its header row or first body row is positive, or when
    /// any cell template or cell sits on its sheet; e.g. a table with both rows 0 and no cells on
    /// its sheet is excluded.
    /// </summary>
    private static List<string> MaterializedTableSheetNames(XbrlImportMap map)
    {
        var sheetsWithTemplates = map.CellTemplates
            .Select(template => template.SheetName)
            .Concat(map.Cells.Select(cell => cell.SheetName))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Empty sheet names are dropped and duplicates collapse ignoring case, so "T01" and "t01"
        // yield one entry.
        return map.Tables
            .Where(table =>
                table.HeaderRow > 0 ||
                table.FirstBodyRow > 0 ||
                sheetsWithTemplates.Contains(table.SheetName))
            .Select(table => table.SheetName)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Generated tables on the given sheets are matched to target tables by sheet name ignoring
    /// case; unmatched ones are added and matched ones overwritten field by field, so existing
    /// references to the target object stay valid.
    /// </summary>
    private static void MergeMaterializedTableMetadata(XbrlImportMap target, XbrlImportMap generated, IReadOnlyCollection<string> sheetNames)
    {
        var sheets = sheetNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var generatedTable in generated.Tables.Where(table => sheets.Contains(table.SheetName)))
        {
            var existing = target.Tables.FirstOrDefault(table => table.SheetName.Equals(generatedTable.SheetName, StringComparison.OrdinalIgnoreCase));
            if (existing is null)
            {
                target.Tables.Add(generatedTable);
                continue;
            }

            existing.Code = generatedTable.Code;
            // Reassigned because the match ignores case, so the target takes the generated sheet's
            // exact casing.
            existing.SheetName = generatedTable.SheetName;
            existing.IsOpenRowTable = generatedTable.IsOpenRowTable;
            existing.IsOpenColumnTable = generatedTable.IsOpenColumnTable;
            existing.IsOpenZTable = generatedTable.IsOpenZTable;
            existing.ExcelTableName = generatedTable.ExcelTableName;
            existing.HeaderRow = generatedTable.HeaderRow;
            existing.LeafHeaderRow = generatedTable.LeafHeaderRow;
            existing.CodeHeaderRow = generatedTable.CodeHeaderRow;
            existing.FirstBodyRow = generatedTable.FirstBodyRow;
            existing.LastBodyRow = generatedTable.LastBodyRow;
            existing.FirstDataColumn = generatedTable.FirstDataColumn;
            existing.LastDataColumn = generatedTable.LastDataColumn;
            existing.RowHeaderColumns = generatedTable.RowHeaderColumns;
            existing.HasRowCodes = generatedTable.HasRowCodes;
            existing.TemplateBodyRows = generatedTable.TemplateBodyRows;
            existing.TemplateDataColumns = generatedTable.TemplateDataColumns;
        }

        // Remove-then-add replaces the templates and cells of the merged sheets instead of
        // duplicating them, and leaves those of other sheets alone.
        target.CellTemplates.RemoveAll(template => sheets.Contains(template.SheetName));
        target.CellTemplates.AddRange(generated.CellTemplates.Where(template => sheets.Contains(template.SheetName)));
        target.Cells.RemoveAll(cell => sheets.Contains(cell.SheetName));
        target.Cells.AddRange(generated.Cells.Where(cell => sheets.Contains(cell.SheetName)));
        MergeNamespaces(target, generated);
        MergeEnumerationSets(target, generated);
        MergeDimensionValues(target, generated);
    }

    /// <summary>
    /// Appends rows to TableData for each generated enumeration set whose id is not already in
    /// column A: A id, B empty, C raw QName, D label, E 1-based order; nothing happens without sets
    /// or without a TableData sheet.
    /// </summary>
    private static void MergeEnumerationTableDataRows(Workbook workbook, XbrlImportMap generated)
    {
        if (generated.EnumerationSets.Count == 0)
        {
            return;
        }

        var tableData = FindWorksheet(workbook, "TableData");
        if (tableData is null)
        {
            return;
        }

        var existingIds = new HashSet<string>(StringComparer.Ordinal);
        var lastExistingRow = LastUsedRow(tableData, 1, 4, 5);
        // Row 1 is skipped, so scanning and writing start at row 2.
        for (var row = 2; row <= lastExistingRow; row++)
        {
            var id = CellText(tableData.Cells[row, 1]);
            if (id.Length > 0)
            {
                existingIds.Add(id);
            }
        }

        // Max keeps writing at row 2 or below the data: a last used row of 0 gives row 2, and 40
        // gives 41.
        var writeRow = Math.Max(lastExistingRow + 1, 2);
        // Sets are written in ordinal id order so their appended block is deterministic.
        foreach (var set in generated.EnumerationSets.OrderBy(set => set.Id, StringComparer.Ordinal))
        {
            // Add returns false for ids already on the sheet and also records each written id, so
            // an id repeated among generated sets is written only once; empty ids are skipped.
            if (set.Id.Length == 0 || !existingIds.Add(set.Id))
            {
                continue;
            }

            var order = 1;
            foreach (var option in set.Options)
            {
                tableData.Cells[writeRow, 1].Value2 = set.Id;
                tableData.Cells[writeRow, 2].Value2 = "";
                tableData.Cells[writeRow, 3].Value2 = option.RawQName;
                // An empty label falls back to the raw QName, so column D, which the defined names
                // point at, is never blank for an option.
                tableData.Cells[writeRow, 4].Value2 = option.Label.Length == 0 ? option.RawQName : option.Label;
                tableData.Cells[writeRow, 5].Value2 = order++;
                writeRow++;
            }
        }
    }

    /// <summary>
    /// Adds generated namespaces with a non-empty URI unless the same prefix/URI pair exists or the
    /// non-empty prefix is already bound to another URI, so existing bindings win.
    /// </summary>
    private static void MergeNamespaces(XbrlImportMap target, XbrlImportMap generated)
    {
        foreach (var ns in generated.Namespaces.Where(ns => ns.NamespaceUri.Length > 0))
        {
            if (target.Namespaces.Any(existing =>
                    existing.Prefix.Equals(ns.Prefix, StringComparison.Ordinal) &&
                    existing.NamespaceUri.Equals(ns.NamespaceUri, StringComparison.Ordinal)))
            {
                continue;
            }
            if (ns.Prefix.Length > 0 && target.Namespaces.Any(existing => existing.Prefix.Equals(ns.Prefix, StringComparison.Ordinal)))
            {
                continue;
            }
            target.Namespaces.Add(ns);
        }
    }

    /// <summary>
    /// A generated set replaces the target set with the same ordinal id at its current position;
    /// sets with new ids are appended.
    /// </summary>
    private static void MergeEnumerationSets(XbrlImportMap target, XbrlImportMap generated)
    {
        foreach (var generatedSet in generated.EnumerationSets)
        {
            var index = target.EnumerationSets.FindIndex(set => set.Id.Equals(generatedSet.Id, StringComparison.Ordinal));
            if (index >= 0)
            {
                target.EnumerationSets[index] = generatedSet;
            }
            else
            {
                target.EnumerationSets.Add(generatedSet);
            }
        }
    }

    /// <summary>
    /// Keys are seeded from the target, so a value already present, or repeated within the
    /// generated map, is added only once.
    /// </summary>
    private static void MergeDimensionValues(XbrlImportMap target, XbrlImportMap generated)
    {
        var keys = target.DimensionValues.Select(DimensionValueKey).ToHashSet(StringComparer.Ordinal);
        foreach (var value in generated.DimensionValues)
        {
            if (keys.Add(DimensionValueKey(value)))
            {
                target.DimensionValues.Add(value);
            }
        }
    }

    /// <summary>
    /// Joins raw form, namespace and local name of both dimension and member with '|', making the
    /// match exact and ordinal.
    /// </summary>
    private static string DimensionValueKey(DimensionValueInfoMap value) =>
        $"{value.Dimension.Raw}|{value.Dimension.NamespaceUri}|{value.Dimension.LocalName}|{value.Member.Raw}|{value.Member.NamespaceUri}|{value.Member.LocalName}";
    /// <summary>
    /// Collects enumeration set ids used by cell templates, cells and aspect dimensions, and points
    /// a defined name at each id's column D span in TableData; returns an empty map when the sheet
    /// or ids are missing.
    /// </summary>
    private static Dictionary<string, string> RefreshEnumerationDefinedNames(Workbook workbook, XbrlImportMap map)
    {
        var definedNamesByEnumSetId = new Dictionary<string, string>(StringComparer.Ordinal);
        var tableData = FindWorksheet(workbook, "TableData");
        if (tableData is null)
        {
            return definedNamesByEnumSetId;
        }

        var enumSetIds = map.CellTemplates
            .Where(template => template.EnumSetId.Length > 0)
            .Select(template => template.EnumSetId)
            .Concat(map.Cells.Where(cell => cell.EnumSetId.Length > 0).Select(cell => cell.EnumSetId))
            .Concat(AspectDimensionEnumerationSetIds(map))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (enumSetIds.Count == 0)
        {
            return definedNamesByEnumSetId;
        }

        var lastRow = LastUsedRow(tableData, 1, 4);
        var existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var enumSetId in enumSetIds)
        {
            var firstRow = 0;
            var lastMatchingRow = 0;
            // The span runs from the first to the last row with the id, so rows of other ids in
            // between would fall inside the range; ids are expected in one contiguous block, as
            // MergeEnumerationTableDataRows writes them.
            for (var row = 2; row <= lastRow; row++)
            {
                if (!CellText(tableData.Cells[row, 1]).Equals(enumSetId, StringComparison.Ordinal))
                {
                    continue;
                }

                if (firstRow == 0)
                {
                    firstRow = row;
                }
                lastMatchingRow = row;
            }
            // firstRow stays 0 when no row matched; such ids get no name and are left out of the
            // returned dictionary.
            if (firstRow == 0 || lastMatchingRow == 0)
            {
                continue;
            }

            // existingNames is shared across all ids in this call when choosing each name.
            var definedName = EnumValidationName(enumSetId, existingNames);
            var refersTo = $"={SheetRangeFormula(tableData.Name ?? "TableData", "D", firstRow, lastMatchingRow)}";
            SetWorkbookName(workbook, definedName, refersTo);
            definedNamesByEnumSetId[enumSetId] = definedName;
        }

        return definedNamesByEnumSetId;
    }

    /// <summary>
    /// Updates an existing name's RefersTo; if the lookup or assignment throws, the name is added
    /// instead, and a failing Add is only traced, never thrown.
    /// </summary>
    private static void SetWorkbookName(Workbook workbook, string name, string refersTo)
    {
        try
        {
            workbook.Names.Item(name).RefersTo = refersTo;
            return;
        }
        catch
        {
        }

        try
        {
            workbook.Names.Add(name, refersTo);
        }
        catch (Exception exception)
        {
            WriteTrace($"SetWorkbookName failed for {name}: {exception.GetType().Name} {exception.Message}");
        }
    }
}
