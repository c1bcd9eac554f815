/*
 * Handles open-Z sub-table pages and the workbook side pane. MaterializeDuplicatedOpenZSheets
 * reads a saved workbook file with ClosedXML, finds sheets copied from an open-Z template and
 * registers a cloned map entry for each; the Clone helpers build the new cell templates with fresh
 * name and dimension objects. Other helpers clear a page's selector and body cells, append a
 * TableData row, and pick a legal, unused sheet name. BuildWorkbookPaneSnapshot turns the
 * GeneralData and Index rows into the snapshot kept in currentWorkbookSnapshot, which the
 * side-pane handlers read, rebuild after adding or removing a sub-table, and patch in place after
 * a GeneralData edit; every handler shows exceptions in a message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools;
using Penguin.Importing;
using ClosedXML.Excel;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn : AddInBase
    {
        /// <summary>
        /// Works on the file at workbookPath through ClosedXML. Returns false when the map has no
        /// open-Z table with a sheet or no unmapped sheet matches one, and true once at least one
        /// sheet has been registered.
        /// </summary>
        private static bool MaterializeDuplicatedOpenZSheets(string workbookPath, XbrlImportMap map)
        {
            // Sheets the map already covers, compared case-insensitively; empty sheet names are
            // left out so they never match.
            var templateSheets = new HashSet<string>(
                map.Tables.Select(t => t.SheetName).Where(s => s.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            // One template per table code: when a code is mapped on several sheets, the
            // alphabetically first sheet wins, e.g. "T1" before "T1 2".
            var openZTemplates = map.Tables
                .Where(t => t.IsOpenZTable && t.SheetName.Length > 0)
                .GroupBy(t => t.Code, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(t => t.SheetName, StringComparer.OrdinalIgnoreCase).First())
                .ToList();
            if (openZTemplates.Count == 0)
            {
                return false;
            }

            var changed = false;
            using (var wb = new XLWorkbook(workbookPath))
            {
                foreach (var sheet in wb.Worksheets)
                {
                    // Mapped sheets and reserved sheets are never treated as copies.
                    if (templateSheets.Contains(sheet.Name) || PenguinReservedSheetNames.Contains(sheet.Name))
                    {
                        continue;
                    }
                    // Prefix match, so a copy named "T1 (2)" matches a template on sheet "T1";
                    // when several templates match, the first in the list is used.
                    var table = openZTemplates.FirstOrDefault(t =>
                        sheet.Name.StartsWith(t.SheetName, StringComparison.OrdinalIgnoreCase) ||
                        sheet.Name.StartsWith(t.Code, StringComparison.OrdinalIgnoreCase));
                    if (table == null)
                    {
                        continue;
                    }
                    // The copy's own table, renamed when it was copied, is the one addressed;
                    // a sheet with no table keeps the template's name.
                    CloneOpenZTableMap(map, table, sheet.Name, sheet.Tables.FirstOrDefault()?.Name ?? table.ExcelTableName);
                    // Recorded as mapped once its entries are cloned, keeping the set in step with
                    // the map.
                    templateSheets.Add(sheet.Name);
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Excel collections are 1-based, so index 1 is the sheet's first table. A null name, an
        /// empty collection or any COM error all give the fallback.
        /// </summary>
        private static string CopiedExcelTableName(Excel.Worksheet sheet, string fallback)
        {
            try
            {
                var listObjects = sheet.ListObjects;
                if (listObjects.Count > 0)
                {
                    return ((Excel.ListObject)listObjects[1]).Name ?? fallback;
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// FactId is reset to 0 so the copy carries no fact of the source. Concept and each
        /// dimension get new objects, so editing the copy's names leaves the source template
        /// untouched.
        /// </summary>
        private static CellTemplateImportMap CloneTemplateMap(CellTemplateImportMap source, string sheetName)
        {
            return new CellTemplateImportMap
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
                Dimensions = source.Dimensions.Select(CloneDimensionMap).ToList()
            };
        }

        private static TemplateDimensionInfoMap CloneDimensionMap(TemplateDimensionInfoMap source)
        {
            return new TemplateDimensionInfoMap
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
        }

        /// <summary>
        /// A fresh QNameInfo with the same three parts.
        /// </summary>
        private static QNameInfo CloneQName(QNameInfo source)
        {
            return new QNameInfo
            {
                Raw = source.Raw,
                NamespaceUri = source.NamespaceUri,
                LocalName = source.LocalName
            };
        }

        /// <summary>
        /// Empties one open-Z page: first its selector cells, then its body rectangle.
        /// </summary>
        private static void ClearOpenZSubTableValues(XbrlImportMap map, Excel.Worksheet sheet, TableImportMap table)
        {
            // Selector cells are dimensions sourced from the "sheet", taken from templates on this
            // table's sheet; grouping by SourceIndex clears each selector cell once even though
            // many templates share it.
            foreach (var dim in map.CellTemplates
                .Where(t => t.SheetName.Equals(table.SheetName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(t => t.Dimensions)
                .Where(d => d.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.SourceIndex)
                .Select(g => g.First()))
            {
                // A zero or negative row or column means no cell is known for that selector.
                if (dim.SourceRow > 0 && dim.SourceColumn > 0)
                {
                    ClearCellValuePreservingMerge(sheet.Cells[dim.SourceRow, dim.SourceColumn] as Excel.Range);
                }
            }
            // The body is cleared only when all bounds are positive and ordered; otherwise the
            // range call would fail or hit the wrong cells.
            if (table.FirstBodyRow > 0 && table.LastBodyRow >= table.FirstBodyRow &&
                table.FirstDataColumn > 0 && table.LastDataColumn >= table.FirstDataColumn)
            {
                (sheet.Range[sheet.Cells[table.FirstBodyRow, table.FirstDataColumn],
                    sheet.Cells[table.LastBodyRow, table.LastDataColumn]] as Excel.Range).ClearContents();
            }
        }

        /// <summary>
        /// Writing to a merged area only takes effect through its top-left cell, so that cell is
        /// the target when the cell is merged.
        /// </summary>
        private static void ClearCellValuePreservingMerge(Excel.Range cell)
        {
            try
            {
                object merged = cell.MergeCells;
                // The "is bool" test keeps a non-boolean MergeCells result from being cast.
                var target = merged is bool && (bool)merged
                    ? cell.MergeArea.Cells[1, 1] as Excel.Range
                    : cell;
                target.Value2 = "";
            }
            catch
            {
                cell.Value2 = "";
            }
        }

        /// <summary>
        /// Does nothing when the workbook has no TableData sheet.
        /// </summary>
        private static void AppendOpenZTableDataRow(Excel.Workbook workbook, XbrlImportMap map, TableImportMap table)
        {
            var ws = FindWorksheet(workbook, "TableData");
            if (ws == null)
            {
                return;
            }
            // Next row after the last used one in columns 10, 11, 12, 14 and 16, never above row 2
            // so row 1 is left alone.
            var row = Math.Max(LastUsedRow(ws, 10, 11, 12, 14, 16) + 1, 2);
            ws.Cells[row, 10].Value2 = table.Code;
            ws.Cells[row, 11].Value2 = table.SheetName;
            ws.Cells[row, 12].Value2 = table.Reported ? "Yes" : "No";
            ws.Cells[row, 13].Value2 = OpenZAxisSummary(map, table);
            ws.Cells[row, 14].Value2 = table.Code;
            ws.Cells[row, 15].Value2 = "z-open";
            ws.Cells[row, 16].Value2 = "Yes";
        }

        /// <summary>
        /// Builds "dimension=member" pairs for the page's selectors, ordered by SourceIndex and
        /// joined with "; ", e.g. "d1=m1; d2=m2". Selectors whose dimension has an empty Raw are
        /// dropped.
        /// </summary>
        private static string OpenZAxisSummary(XbrlImportMap map, TableImportMap table)
        {
            return string.Join("; ", map.CellTemplates
                .Where(t => t.SheetName.Equals(table.SheetName, StringComparison.OrdinalIgnoreCase) &&
                    t.TableCode.Equals(table.Code, StringComparison.OrdinalIgnoreCase))
                .SelectMany(t => t.Dimensions)
                .Where(d => d.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.SourceIndex)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var dim = g.First();
                    return dim.Dimension.Raw.Length > 0 ? dim.Dimension.Raw + "=" + dim.Member.Raw : "";
                })
                .Where(text => text.Length > 0));
        }

        /// <summary>
        /// Example: with "T1" and "T1 2" already present, a request for "T1" returns "T1 3".
        /// </summary>
        private static string UniqueWorksheetName(Excel.Workbook workbook, string desired)
        {
            var clean = SanitizeWorksheetName(desired);
            // A name that is empty after cleaning falls back to "SubTable".
            if (clean.Length == 0)
            {
                clean = "SubTable";
            }
            // The first try has no suffix; numbering starts at 2.
            var candidate = TruncateWorksheetName(clean, "");
            var suffix = 2;
            while (FindWorksheet(workbook, candidate) != null)
            {
                var suffixText = " " + suffix.ToString(CultureInfo.InvariantCulture);
                candidate = TruncateWorksheetName(clean, suffixText);
                suffix++;
            }
            return candidate;
        }

        private static string SanitizeWorksheetName(string value)
        {
            // Replaces the characters Excel forbids in sheet names with spaces, collapses runs of
            // spaces, and then strips leading and trailing apostrophes.
            var clean = Regex.Replace(value, @"[\[\]\:\*\?\/\\]", " ").Trim();
            while (clean.Contains("  "))
            {
                clean = clean.Replace("  ", " ");
            }
            return clean.Trim('\'');
        }

        private static string TruncateWorksheetName(string value, string suffix)
        {
            // 31 is Excel's maximum sheet-name length, so the base is cut to leave room for the
            // suffix, keeping at least one character. Example: a 35-character name with " 2" is
            // cut to 29 characters, trailing spaces are trimmed, and the suffix is added, giving
            // at most 31.
            var maxBase = Math.Max(1, 31 - suffix.Length);
            if (value.Length > maxBase)
            {
                return value.Substring(0, maxBase).TrimEnd() + suffix;
            }
            return value + suffix;
        }

        private bool IsTableReported(string tableCode)
        {
            // False when there is no snapshot or the code is not listed.
            return currentWorkbookSnapshot?.Tables
                .FirstOrDefault(t => t.Code.Equals(tableCode, StringComparison.OrdinalIgnoreCase))
                ?.Reported ?? false;
        }

        /// <summary>
        /// Filing information comes from the GeneralData rows, and the tables from the Index rows
        /// in sheet order. An open-Z table also lists each of its pages found in the workbook,
        /// labelled with the page's selector values.
        /// </summary>
        private WorkbookPaneSnapshot BuildWorkbookPaneSnapshot(Excel.Workbook workbook)
        {
            var generalData = new List<PaneDetail>();
            var generalDataSheet = FindWorksheet(workbook, "GeneralData");
            if (generalDataSheet != null)
            {
                // Row 1 is skipped; rows run to the last one used in column A or B, and rows with
                // a blank field name are ignored.
                var lastRow = LastUsedRow(generalDataSheet, 1, 2);
                for (var row = 2; row <= lastRow; row++)
                {
                    var field = CellText((Excel.Range)generalDataSheet.Cells[row, 1]);
                    if (field.Length == 0)
                    {
                        continue;
                    }
                    // Date fields get the calendar editor, which writes yyyy-MM-dd back.
                    generalData.Add(new PaneDetail(
                        field,
                        CellText((Excel.Range)generalDataSheet.Cells[row, 2]),
                        readOnly: ReadOnlyGeneralDataFields.Contains(field),
                        editorKind: field.EndsWith("Date", StringComparison.Ordinal) ? PaneDetail.DateEditorKind : ""));
                }
            }

            var map = GetCurrentWorkbookImportMap(workbook);
            var tableSheets = ReadTableSheets(workbook);
            var tables = new List<WorkbookTableEntry>();
            foreach (var row in ReadIndexRows(workbook).Values.OrderBy(r => r.Row))
            {
                // Index codes with no entry in the table-sheet list get an empty sheet name.
                var sheetName = tableSheets.TryGetValue(row.Code, out var name) ? name : "";
                // Without an import map no row is treated as an open-Z parent.
                var isOpenZParent = map?.Tables.Any(t => t.IsOpenZTable && t.Code.Equals(row.Code, StringComparison.OrdinalIgnoreCase)) ?? false;
                // The flag just before isPlaceholder is true when the row is reportable or has a
                // sheet.
                tables.Add(new WorkbookTableEntry(row.Code, row.Name, sheetName, row.Reported, row.IsReportable, row.ParentCode,
                    isOpenZParent, row.IsReportable || sheetName.Length > 0, isPlaceholder: false));
                if (!isOpenZParent)
                {
                    continue;
                }

                // Each page follows its parent, coded parent + "/" + sheet (e.g. "T1/T1 2"),
                // labelled with its non-empty selector values joined by ", ", or with its sheet
                // name when it has none.
                foreach (var page in OpenZTablesForParent(workbook, map, row.Code))
                {
                    var selection = string.Join(", ", OpenZSheetSelectorValues(map, page.Table, page.Sheet).Where(value => value.Length > 0));
                    tables.Add(new WorkbookTableEntry(row.Code + "/" + page.Table.SheetName, selection.Length > 0 ? selection : page.Table.SheetName,
                        page.Table.SheetName, page.Table.Reported, true, row.Code));
                }
            }

            return new WorkbookPaneSnapshot(generalData, tables);
        }

        /// <summary>
        /// An open-Z page's code in the side pane is its parent code and sheet name joined by "/".
        /// Excel forbids "/" in sheet names, so the last one splits the two exactly.
        /// </summary>
        private static bool TryParseOpenZChildCode(string code, out string parentCode, out string childSheet)
        {
            // separator > 0 requires a non-empty parent, so "/x" and "T1/" both return false with
            // empty outputs.
            var separator = code.LastIndexOf('/');
            parentCode = separator > 0 ? code.Substring(0, separator) : "";
            childSheet = separator > 0 ? code.Substring(separator + 1) : "";
            return childSheet.Length > 0;
        }

        private void OnSidePaneTableSelected(object sender, TableSelectedEventArgs e)
        {
            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }
                // The snapshot is checked first because it also holds page codes containing "/",
                // which FindTableSheetByCode is only asked about when no sheet is listed.
                var tableSheet = currentWorkbookSnapshot?.Tables
                    .FirstOrDefault(t => t.Code.Equals(e.TableCode, StringComparison.OrdinalIgnoreCase))
                    ?.SheetName ?? "";
                var ws = tableSheet.Length > 0
                    ? FindWorksheet(workbook, tableSheet)
                    : FindTableSheetByCode(workbook, e.TableCode);
                // When no sheet is found, the first user worksheet is shown instead.
                if (ws == null)
                {
                    ActivateFirstUserWorksheet(workbook, "");
                    return;
                }
                ws.Activate();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ObbeRa",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// An async void handler; the try also covers exceptions raised after the await.
        /// </summary>
        private async void OnSidePaneAddSubTableRequested(object sender, AddSubTableRequestedEventArgs e)
        {
            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }
                var sheetName = await AddOpenZSubTableAsync(workbook, e.ParentCode);
                // The cache is cleared before the rebuild so the snapshot reflects the newly added
                // sheet.
                InvalidateCurrentWorkbookMetadataCache();
                currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                workbookSidePaneControl?.SetWorkbook(currentWorkbookSnapshot);
                // An empty name skips activating the new page's selector.
                if (sheetName.Length > 0)
                {
                    ActivateOpenZSubTableSelector(workbook, e.ParentCode, sheetName);
                }
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ObbeRa",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void OnSidePaneRemoveSubTableRequested(object sender, RemoveSubTableRequestedEventArgs e)
        {
            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }
                // Shown as parent code with the page label in brackets, e.g. "T1(label)".
                var label = e.ParentCode + "(" + e.Label + ")";
                // Button2 makes No the default, so pressing Enter does not remove anything.
                var result = System.Windows.Forms.MessageBox.Show(
                    "Would you like to remove subtable " + label + "? This action is unrecoverable.",
                    "ObbeRa",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Warning,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2);
                if (result != System.Windows.Forms.DialogResult.Yes)
                {
                    return;
                }
                RemoveOpenZSubTable(workbook, e.ParentCode, e.SheetName);
                // Same refresh order as after adding: clear the cache, rebuild the snapshot, push
                // it to the pane, then update the context.
                InvalidateCurrentWorkbookMetadataCache();
                currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                workbookSidePaneControl?.SetWorkbook(currentWorkbookSnapshot);
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ObbeRa",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void OnSidePaneGeneralDataChanged(object sender, GeneralDataChangedEventArgs e)
        {
            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }
                // Writes the sheet first, then updates the matching snapshot entry in place,
                // matched case-insensitively, instead of rebuilding the whole snapshot.
                SetGeneralDataValue(workbook, e.Field, e.Value);
                var snapshotValue = currentWorkbookSnapshot?.GeneralData
                    .FirstOrDefault(d => d.Field.Equals(e.Field, StringComparison.OrdinalIgnoreCase));
                if (snapshotValue != null)
                {
                    snapshotValue.Value = e.Value;
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "ObbeRa",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }
    }
}
