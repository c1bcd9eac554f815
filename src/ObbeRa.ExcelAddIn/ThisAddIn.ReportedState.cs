/*
 * Keeps a workbook's "reported" Yes/No state consistent across the Index sheet (column D, keyed by
 * table code in column B), the TableData sheet (column L), the import map's table entries and,
 * when the workbook asks for it, sheet visibility. Open z-axis tables share one parent code across
 * several child sheets. Each child's state comes from its selector cells, and the parent's Index
 * row is Yes when any child is reported. OnSheetChange is the entry point for user edits: it
 * routes selector edits on open Z sheets and Index column D edits to these helpers. It then
 * commits metadata with UpdateWorkbookMetadataReportingState and rebuilds the side pane snapshot,
 * while syncingTableVisibility stops its own writes from re-entering it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using ClosedXML.Excel;
using Microsoft.Office.Core;
using Penguin.Importing;

namespace ObbeRa.ExcelAddIn
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Writes value into column B of the first GeneralData row from row 2 down whose column A
        /// matches field, ignoring case. A missing sheet or field throws. This differs from
        /// GeneralDataValue, which reads those cases as an empty string.
        /// </summary>
        private static void SetGeneralDataValue(ExcelInterop.Workbook workbook, string field, string value)
        {
            ExcelInterop.Worksheet sheet = FindWorksheet(workbook, "GeneralData")
                ?? throw new InvalidOperationException("Could not locate the GeneralData sheet.");

            int lastRow = LastUsedRow(sheet, 1, 2);
            for (int row = 2; row <= lastRow; row++)
            {
                if (CellText(sheet.Cells[row, 1]).Equals(field, StringComparison.OrdinalIgnoreCase))
                {
                    // Starts false so the finally block does not re-protect when reading
                    // ProtectContents itself fails.
                    bool wasProtected = false;
                    try
                    {
                        wasProtected = sheet.ProtectContents;
                        if (wasProtected)
                        {
                            sheet.Unprotect(Type.Missing);
                        }
                        sheet.Cells[row, 2].Value2 = value;
                    }
                    finally
                    {
                        if (wasProtected)
                        {
                            // Runs in finally so a sheet that was protected is protected again
                            // even if the write throws. All arguments are left as Type.Missing.
                            sheet.Protect(
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing,
                                Type.Missing);
                        }
                    }
                    // Only the first matching row is written; later duplicates keep their old
                    // value.
                    return;
                }
            }

            throw new InvalidOperationException($"Could not locate GeneralData field {field}.");
        }

        /// <summary>
        /// Reads column B of the first GeneralData row whose column A matches field, ignoring
        /// case. A missing sheet or field reads as an empty string.
        /// </summary>
        private static string GeneralDataValue(ExcelInterop.Workbook workbook, string field)
        {
            ExcelInterop.Worksheet sheet = FindWorksheet(workbook, "GeneralData");
            if (sheet == null)
            {
                return "";
            }

            int lastRow = LastUsedRow(sheet, 1, 2);
            for (int row = 2; row <= lastRow; row++)
            {
                if (CellText((ExcelInterop.Range)sheet.Cells[row, 1]).Equals(field, StringComparison.OrdinalIgnoreCase))
                {
                    return CellText((ExcelInterop.Range)sheet.Cells[row, 2]);
                }
            }

            return "";
        }

        private static void SetTableReported(ExcelInterop.Workbook workbook, string tableCode, bool reported)
        {
            // Unlike SetIndexReported and SetTableDataReportedForSheet, every matching row is
            // updated in both sheets, not only the first.
            string value = reported ? "Yes" : "No";
            ExcelInterop.Worksheet indexSheet = FindWorksheet(workbook, "Index");
            // A missing Index sheet is skipped without error, but the TableData update still runs.
            if (indexSheet != null)
            {
                int indexLastRow = LastUsedRow(indexSheet, 2, 4);
                for (int row = 2; row <= indexLastRow; row++)
                {
                    if (CellText(indexSheet.Cells[row, 2]).Equals(tableCode, StringComparison.OrdinalIgnoreCase))
                    {
                        indexSheet.Cells[row, 4].Value2 = value;
                    }
                }
            }

            ExcelInterop.Worksheet tableData = FindWorksheet(workbook, "TableData");
            if (tableData == null)
            {
                return;
            }

            int lastRow = LastUsedRow(tableData, 10, 12, 14);
            for (int row = 2; row <= lastRow; row++)
            {
                string identity = CellText(tableData.Cells[row, 14]);
                // Column N takes precedence over column J. For example, if N is empty and J holds
                // "T1", the row is matched as "T1"; if N holds "T2", J is ignored.
                string code = identity.Length > 0 ? identity : CellText(tableData.Cells[row, 10]);
                if (code.Equals(tableCode, StringComparison.OrdinalIgnoreCase))
                {
                    tableData.Cells[row, 12].Value2 = value;
                }
            }
        }

        /// <summary>
        /// True only when import metadata exists and at least one child sheet of the parent has a
        /// non-empty selector value. A partial selection counts.
        /// </summary>
        private bool IsOpenZParentWithChildren(ExcelInterop.Workbook workbook, string parentCode)
        {
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook);
            if (map == null)
            {
                return false;
            }

            return OpenZTablesForParent(workbook, map, parentCode)
                .Any(entry => OpenZSheetHasAnySelection(map, entry.Table, entry.Sheet));
        }

        /// <summary>
        /// Only children with some selection are changed; children with all selectors empty keep
        /// their current state. The Index row is then set to reported directly, whatever the
        /// children's results.
        /// </summary>
        private void SetOpenZParentChildrenReported(ExcelInterop.Workbook workbook, string parentCode, bool reported)
        {
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook)
                ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");

            foreach (var entry in OpenZTablesForParent(workbook, map, parentCode)
                .Where(entry => OpenZSheetHasAnySelection(map, entry.Table, entry.Sheet)))
            {
                entry.Table.Reported = reported;
                SetTableDataReportedForSheet(workbook, entry.Table.SheetName, reported);
                SyncOpenZSheetVisibility(workbook, entry.Table.SheetName, reported);
            }

            SetIndexReported(workbook, parentCode, reported);
            UpdateWorkbookMetadataReportingState(workbook);
        }

        private void SetOpenZChildReported(ExcelInterop.Workbook workbook, string parentCode, string sheetName, bool reported)
        {
            // Throws instead of returning when metadata is missing, so callers must handle
            // InvalidOperationException.
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook)
                ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");
            TableImportMap table = map.Tables.FirstOrDefault(t =>
                t.IsOpenZTable
                && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase)
                && t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("Could not locate open z-axis sheet " + sheetName + ".");

            table.Reported = reported;
            SetTableDataReportedForSheet(workbook, sheetName, reported);
            SyncOpenZSheetVisibility(workbook, sheetName, reported);

            // The map's table objects are enumerated again, so the change just made is included.
            // For example, if one sibling is reported and this child is set to false, Index stays
            // Yes.
            bool anyChildReported = OpenZTablesForParent(workbook, map, parentCode).Any(entry => entry.Table.Reported);
            SetIndexReported(workbook, parentCode, anyChildReported);
            UpdateWorkbookMetadataReportingState(workbook);
        }

        /// <summary>
        /// Does nothing when there is no metadata or when the sheet is not an open Z table, so
        /// ordinary sheets pass through silently.
        /// </summary>
        private void SetOpenZSheetReportedFromSelector(ExcelInterop.Workbook workbook, ExcelInterop.Worksheet sheet)
        {
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook);
            TableImportMap table = map?.Tables.FirstOrDefault(t =>
                t.IsOpenZTable
                && t.SheetName.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase));

            if (map == null || table == null)
            {
                return;
            }

            // The sheet counts as reported only when every selector cell is filled.
            bool reported = OpenZSheetHasCompleteSelection(map, table, sheet);
            table.Reported = reported;
            SetTableDataReportedForSheet(workbook, table.SheetName, reported);

            bool anyChildReported = OpenZTablesForParent(workbook, map, table.Code).Any(entry => entry.Table.Reported);
            SetIndexReported(workbook, table.Code, anyChildReported);
            // Passes true so the sheet being edited is never hidden by this call, even when its
            // selection is incomplete and it is recorded as not reported.
            SyncOpenZSheetVisibility(workbook, table.SheetName, true);
            UpdateWorkbookMetadataReportingState(workbook);
        }

        /// <summary>
        /// Lazily yields each open Z table of the parent together with its worksheet. Entries with
        /// an empty sheet name, or whose worksheet no longer exists, are skipped, and worksheets
        /// are looked up again on each enumeration.
        /// </summary>
        private static IEnumerable<(TableImportMap Table, ExcelInterop.Worksheet Sheet)> OpenZTablesForParent(
            ExcelInterop.Workbook workbook,
            XbrlImportMap map,
            string parentCode)
        {
            foreach (TableImportMap table in map.Tables.Where(t =>
                t.IsOpenZTable
                && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase)
                && t.SheetName.Length > 0))
            {
                ExcelInterop.Worksheet sheet = FindWorksheet(workbook, table.SheetName);
                if (sheet != null)
                {
                    yield return (table, sheet);
                }
            }
        }

        private static bool OpenZSheetHasAnySelection(XbrlImportMap map, TableImportMap table, ExcelInterop.Worksheet sheet)
        {
            // Example: selector values ["A", ""] give true here but false for a complete
            // selection.
            return OpenZSheetSelectorValues(map, table, sheet).Any(value => value.Length > 0);
        }

        private static bool OpenZSheetHasCompleteSelection(XbrlImportMap map, TableImportMap table, ExcelInterop.Worksheet sheet)
        {
            List<string> values = OpenZSheetSelectorValues(map, table, sheet).ToList();
            // An empty list returns false, so a sheet without selector cells can never become
            // reported from its selectors.
            return values.Count > 0 && values.All(value => value.Length > 0);
        }

        /// <summary>
        /// Collects the "sheet"-sourced dimensions of this sheet's templates for this table code,
        /// keeps the first of each SourceIndex group and orders by SourceIndex. Each selector's
        /// cell is read as text when the sequence is enumerated.
        /// </summary>
        private static IEnumerable<string> OpenZSheetSelectorValues(XbrlImportMap map, TableImportMap table, ExcelInterop.Worksheet sheet)
        {
            return map.CellTemplates
                .Where(t => t.SheetName.Equals(table.SheetName, StringComparison.OrdinalIgnoreCase)
                    && t.TableCode.Equals(table.Code, StringComparison.OrdinalIgnoreCase))
                .SelectMany(t => t.Dimensions)
                .Where(d => d.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.SourceIndex)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    TemplateDimensionInfoMap selector = g.First();
                    // A selector without a positive row and column yields "", which counts as
                    // unfilled.
                    return selector.SourceRow > 0 && selector.SourceColumn > 0
                        ? CellText((ExcelInterop.Range)sheet.Cells[selector.SourceRow, selector.SourceColumn])
                        : "";
                });
        }

        /// <summary>
        /// Updates only the first Index row whose column B matches, unlike SetTableReported, which
        /// updates every match.
        /// </summary>
        private static void SetIndexReported(ExcelInterop.Workbook workbook, string tableCode, bool reported)
        {
            ExcelInterop.Worksheet sheet = FindWorksheet(workbook, "Index");
            if (sheet == null)
            {
                return;
            }

            string value = reported ? "Yes" : "No";
            int lastRow = LastUsedRow(sheet, 2, 4);
            for (int row = 2; row <= lastRow; row++)
            {
                if (CellText(sheet.Cells[row, 2]).Equals(tableCode, StringComparison.OrdinalIgnoreCase))
                {
                    sheet.Cells[row, 4].Value2 = value;
                    return;
                }
            }
        }

        /// <summary>
        /// Matches rows by sheet name in column K, not by table code, so only the rows for one
        /// child sheet change.
        /// </summary>
        private static void SetTableDataReportedForSheet(ExcelInterop.Workbook workbook, string sheetName, bool reported)
        {
            ExcelInterop.Worksheet tableData = FindWorksheet(workbook, "TableData");
            if (tableData == null)
            {
                return;
            }

            string value = reported ? "Yes" : "No";
            int lastRow = LastUsedRow(tableData, 11, 12);
            for (int row = 2; row <= lastRow; row++)
            {
                if (CellText(tableData.Cells[row, 11]).Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                {
                    tableData.Cells[row, 12].Value2 = value;
                }
            }
        }

        private void SyncOpenZSheetVisibility(ExcelInterop.Workbook workbook, string sheetName, bool reported)
        {
            // When the workbook's hide-unreported flag is off, visibility is left untouched.
            if (!ReadHideUnreportedTablesFlag(workbook))
            {
                return;
            }

            SetWorksheetVisible(workbook, sheetName, reported);
        }

        /// <summary>
        /// Excel change handler, declared async void, so each path catches its own exceptions and
        /// writes them to the trace rather than letting them escape.
        /// </summary>
        private async void OnSheetChange(object sh, ExcelInterop.Range target)
        {
            // While the handler itself is writing cells, syncingTableVisibility is true and the
            // resulting change events are ignored.
            if (syncingTableVisibility || !(sh is ExcelInterop.Worksheet sheet))
            {
                return;
            }

            if (!(sheet.Parent is ExcelInterop.Workbook workbook))
            {
                return;
            }

            // Outside a Penguin workbook only the ribbon state is refreshed.
            if (!IsPenguinWorkbookActive)
            {
                // Template insertion and XBRL import are offered only when the workbook is
                // effectively blank.
                bool blank = IsWorkbookEffectivelyBlank(workbook);
                CanInsertExcelTemplateIntoActiveWorkbook = blank;
                CanImportXbrlIntoActiveWorkbook = blank;
                // A failing ribbon refresh is ignored so the edit itself is unaffected.
                try { Globals.Ribbons.PenguinRibbon.Refresh(); } catch { }
                return;
            }

            if (!sheet.Name.Equals("Index", StringComparison.OrdinalIgnoreCase))
            {
                // The selection is captured before any update and restored in finally so the
                // user's selection survives the updates.
                SelectionSnapshot activeSelection = CaptureActiveSelection(workbook);
                try
                {
                    syncingTableVisibility = true;
                    // Editing a selector cell on an open Z worksheet updates that sheet's reported state.
                    if (IsOpenZSheetSelectorChange(workbook, sheet, target))
                    {
                        SetOpenZSheetReportedFromSelector(workbook, sheet);
                        // The snapshot is rebuilt only when a selector cell changed; other edits
                        // on non-Index sheets cause no pane refresh.
                        currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                        workbookSidePaneControl?.SetWorkbook(currentWorkbookSnapshot);
                        UpdateSidePaneContext();
                    }
                }
                catch (Exception ex)
                {
                    WriteTrace("OnSheetChange open z selector failed: " + ex.GetType().Name + " " + ex.Message);
                }
                finally
                {
                    RestoreActiveSelection(workbook, activeSelection);
                    syncingTableVisibility = false;
                }

                return;
            }

            // Continues only when the edited columns include column D. For example, C2:E5 spans
            // columns 3 to 5 and continues, while A1:B1 ends at 2 and returns.
            if (target.Column > 4 || target.Column + target.Columns.Count - 1 < 4)
            {
                return;
            }

            try
            {
                syncingTableVisibility = true;

                // Row 1 is skipped as the header. For example, an edit to D1:D3 syncs rows 2 and
                // 3.
                int startRow = Math.Max(2, target.Row);
                int endRow = target.Row + target.Rows.Count - 1;
                for (int row = startRow; row <= endRow; row++)
                {
                    // Rows are awaited one at a time. The guard flag stays set across the awaits,
                    // so edits raised meanwhile are ignored by this handler.
                    await SyncIndexReportedRowAsync(workbook, sheet, row);
                }

                // Commit workbook metadata, then refresh the side pane snapshot and context.
                UpdateWorkbookMetadataReportingState(workbook);
                currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                workbookSidePaneControl?.SetWorkbook(currentWorkbookSnapshot);
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                WriteTrace("OnSheetChange failed: " + ex.GetType().Name + " " + ex.Message);
            }
            finally
            {
                syncingTableVisibility = false;
            }
        }

        /// <summary>
        /// Nothing is written when the workbook has no import metadata.
        /// </summary>
        private void PersistCurrentWorkbookImportMap(ExcelInterop.Workbook workbook)
        {
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook);
            if (map == null)
            {
                return;
            }

            // Events are switched off during the metadata write so it does not fire OnSheetChange.
            // The prior setting is restored, not forced back on.
            bool previousEvents = Application.EnableEvents;
            try
            {
                Application.EnableEvents = false;
                WriteWorkbookMetadata(workbook, map);
            }
            finally
            {
                Application.EnableEvents = previousEvents;
            }
        }

        /// <summary>
        /// True when the edited range overlaps any selector cell of the open Z table on this sheet.
        /// Unlike OpenZSheetSelectorValues, templates are filtered by sheet name only, not by table
        /// code.
        /// </summary>
        private bool IsOpenZSheetSelectorChange(ExcelInterop.Workbook workbook, ExcelInterop.Worksheet sheet, ExcelInterop.Range target)
        {
            XbrlImportMap map = GetCurrentWorkbookImportMap(workbook);
            TableImportMap table = map?.Tables.FirstOrDefault(t =>
                t.IsOpenZTable
                && t.SheetName.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase));

            if (map == null || table == null)
            {
                return false;
            }

            IEnumerable<TemplateDimensionInfoMap> selectors = map.CellTemplates
                .Where(t => t.SheetName.Equals(table.SheetName, StringComparison.OrdinalIgnoreCase))
                .SelectMany(t => t.Dimensions)
                .Where(d => d.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase))
                .GroupBy(d => d.SourceIndex)
                .Select(g => g.First());

            foreach (TemplateDimensionInfoMap selector in selectors)
            {
                // Selectors without a positive row and column have no cell and cannot match.
                if (selector.SourceRow <= 0 || selector.SourceColumn <= 0)
                {
                    continue;
                }

                ExcelInterop.Range selectorCell = sheet.Cells[selector.SourceRow, selector.SourceColumn];
                if (RangeIntersects(target, selectorCell))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive overlap test on both axes. Example: left B2:C3 (row 2, 2 rows, column 2, 2
        /// columns) against C3 gives 2&lt;=3, 3&lt;=3, 2&lt;=3 and 3&lt;=3, so it returns true.
        /// </summary>
        private static bool RangeIntersects(ExcelInterop.Range left, ExcelInterop.Range right)
        {
            return left.Row <= right.Row + right.Rows.Count - 1
                && right.Row <= left.Row + left.Rows.Count - 1
                && left.Column <= right.Column + right.Columns.Count - 1
                && right.Column <= left.Column + left.Columns.Count - 1;
        }
    }
}
