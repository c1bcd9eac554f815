/*
 * Works out whether the active sheet's table in a Penguin workbook allows open-row or open-column
 * operations, and finds the Excel list behind such a table. It maps selections to list row and
 * column positions, and sets up a newly inserted column by copying a neighbour, clearing user
 * values and making headers unique. It also adds and removes open z-axis pages. Adding copies the
 * parent page's sheet, clones its table and cell-template metadata, clears the copied values and
 * appends a TableData row. Removing deletes the sheet, its metadata and its TableData rows, then
 * recomputes the parent's reported flag. Both read the workbook map through
 * GetCurrentWorkbookImportMap, persist it with WriteWorkbookMetadata, and turn off Excel alerts
 * and events only while they run.
 */
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Penguin.Importing;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// The flags start false, so if the map lookup fails both operations are simply disabled
        /// and sheet navigation carries on.
        /// </summary>
        void UpdateActiveTableOperationState(string sheetName)
        {
            var rowState = false;
            var colState = false;
            try
            {
                if (IsPenguinWorkbookActive && sheetName.Length > 0)
                {
                    var table = CurrentTableImportMap(sheetName);
                    if(table != null)
                    {
                        rowState = table.IsOpenRowTable;
                        // The row flag takes precedence: a table marked both open-row and
                        // open-column reports only row operations, so at most one flag is true.
                        colState = !rowState && table.IsOpenColumnTable;
                    }
                }
            }
            catch(Exception ex)
            {
                WriteTrace($"UpdateActiveTableOperationState failed: {ex.GetType().Name} {ex.Message}");
                // open-dimension state update failure must not prevent sheet navigation/selection
            }

            // These are assigned outside the try so that a failed lookup still resets stale flags
            // from the previous sheet.
            ActiveTableSupportsRowOperations = rowState;
            ActiveTableSupportsColumnOperations = colState;
            try
            {
                // Refreshing lets the ribbon re-read the two flags. Any error is ignored so that a
                // ribbon problem cannot break sheet selection.
                Globals.Ribbons.PenguinRibbon.Refresh();
            }
            catch { }
        }

        /// <summary>
        /// With no active workbook, the cached currentWorkbookImportMap is used. An exact,
        /// case-insensitive sheet-name match wins. Otherwise the first table in list order whose
        /// Code starts the sheet name is taken, so a copied page such as "T01 2" resolves to code
        /// "T01". An earlier-listed "T0" would match first, though.
        /// </summary>
        TableImportMap? CurrentTableImportMap(string sheetName)
        {
            var workbook = Application.ActiveWorkbook;
            var map = workbook == null ? currentWorkbookImportMap : GetCurrentWorkbookImportMap(workbook);
            var table = map?.Tables.FirstOrDefault(t => t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            if (table == null && map != null)
                table = map.Tables.FirstOrDefault(t => sheetName.StartsWith(t.Code, StringComparison.OrdinalIgnoreCase));
            return table;
        }

        (TableImportMap Table, ListObject ListObject)? ActiveOpenTable(bool rowOperation)
        {
            // Returns null unless the workbook is a Penguin workbook and the active sheet is a
            // worksheet. The sheet's table must also be open in the requested dimension, and a
            // list must be found for it.
            if (!IsPenguinWorkbookActive)
                return null;
            var workbook = Application.ActiveWorkbook;
            var sheet = Application.ActiveSheet as Excel.Worksheet;
            if (workbook == null || sheet == null)
                return null;
            var table = CurrentTableImportMap(sheet.Name);
            if (table == null || (rowOperation && !table.IsOpenRowTable) || (!rowOperation && !table.IsOpenColumnTable))
                return null;
            // If no list has the recorded ExcelTableName, the code falls back to whichever list
            // contains the current selection.
            var listObject = FindListObject(sheet, table.ExcelTableName)
                             ?? FindListObjectForSelection(sheet, Application.Selection as Excel.Range);
            return listObject == null ? null : (table, listObject);
        }

        /// <summary>
        /// An empty name returns null without touching the sheet. A failed COM lookup by name falls
        /// through to a case-insensitive scan over the 1-based ListObjects collection.
        /// </summary>
        static ListObject? FindListObject(Excel.Worksheet sheet, string name)
        {
            if (name.Length == 0)
                return null;
            try { return sheet.ListObjects[name]; }
            catch
            {
                var objects = sheet.ListObjects;
                for (var i = 1; i <= objects.Count; i++)
                {
                    var candidate = objects[i];
                    if ((candidate.Name ?? "").Equals(name, StringComparison.OrdinalIgnoreCase))
                        return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first list, in collection order, whose range contains the selection's
        /// top-left cell.
        /// </summary>
        static ListObject? FindListObjectForSelection(Excel.Worksheet sheet, Excel.Range? selection)
        {
            if (selection == null)
                return null;
            var objects = sheet.ListObjects;
            for (var i = 1; i <= objects.Count; i++)
            {
                var item = objects[i];
                if (RangeContains(item.Range, selection))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// Gives a 1-based row within the data body, or 0 for no usable row. A list with no body, a
        /// selection outside it, and a header selection all give 0. For example, body starting at
        /// row 6 with the selection on row 8 gives 3.
        /// </summary>
        static int ListRowIndexForSelection(ListObject listObject, Excel.Range? selection)
        {
            if (selection == null || listObject.DataBodyRange == null || !RangeContains(listObject.Range, selection))
                return 0;
            var bodyRange = listObject.DataBodyRange;
            var index = selection.Row - bodyRange.Row + 1;
            return index >= 1 && index <= bodyRange.Rows.Count ? index : 0;
        }

        /// <summary>
        /// The index is relative to the whole list range, not a body. For example, a list starting
        /// in column C (3) with the selection in column E (5) gives 3. Anything outside
        /// 1..ListColumns.Count gives 0.
        /// </summary>
        static int ListColumnIndexForSelection(ListObject listObject, Excel.Range? selection)
        {
            if (selection == null || !RangeContains(listObject.Range, selection))
                return 0;
            var index = selection.Column - listObject.Range.Column + 1;
            return index >= 1 && index <= listObject.ListColumns.Count ? index : 0;
        }

        static void InitializeAddedOpenTableColumn(TableImportMap table, ListObject listObject, int sourceIndex, ListColumn insertedColumn)
        {
            // An out-of-range source falls back to the column just left of the inserted one, and
            // never below 1. For example, inserted index 4 with source 7 gives source 3.
            if(sourceIndex <= 0 || sourceIndex >= insertedColumn.Index) sourceIndex = Math.Max(1, insertedColumn.Index - 1);
            var source = listObject.ListColumns[sourceIndex].Range;
            var target = insertedColumn.Range;
            // Copying brings over the source column's formats and formulas. The copied values are
            // cleared next, and the duplicated header is renamed by EnsureUniqueListObjectHeaders.
            source.Copy(target);
            var sheet = (Excel.Worksheet)listObject.Parent;
            var targetColumn = target.Column;
            ClearCopiedOpenColumnUserValues(table, sheet, targetColumn, listObject.Range.Row, listObject.Range.Row + listObject.Range.Rows.Count - 1);
            EnsureUniqueListObjectHeaders(listObject);
            // Selects the first user data row of the new column, as an offset inside it. For
            // example, target top row 5 and FirstBodyRow 8 give max(8, 6) = 8, so the fourth cell.
            // If that fails, the column's first cell is selected.
            try{ dynamic cell = target.Cells[Math.Max(1, Math.Max(table.FirstBodyRow, listObject.Range.Row + 1) - target.Row + 1), 1]; cell.Select(); }
            catch{ dynamic cell = target.Cells[1,1]; cell.Select(); }
        }

        static void ClearCopiedOpenColumnUserValues(TableImportMap table, Excel.Worksheet sheet, int targetColumn, int tableStartRow, int tableEndRow)
        {
            // Rows between FirstBodyRow and userDataStartRow are left alone. That gap exists only
            // when FirstBodyRow is at or above the list's top row, and then it covers just that
            // top row. For example, tableStartRow 10 and FirstBodyRow 5 give 11, so row 10 is
            // kept.
            var userDataStartRow = Math.Max(table.FirstBodyRow, tableStartRow + 1);
            for(var row = tableStartRow; row <= tableEndRow; row++)
            {
                if(ShouldKeepCopiedOpenColumnCell(table, row)) continue;
                if(row >= userDataStartRow || row < table.FirstBodyRow)
                    ((Excel.Range)sheet.Cells[row, targetColumn]).ClearContents();
            }
        }

        /// <summary>
        /// Keeps the code header row and the header band from HeaderRow up to, but not including,
        /// LeafHeaderRow. With a single header row (Leaf equal to Header), that row is kept. For
        /// example, Header 3 and Leaf 5 keep rows 3 and 4 but not 5. A HeaderRow of 0 keeps only
        /// the code row.
        /// </summary>
        static bool ShouldKeepCopiedOpenColumnCell(TableImportMap table, int row)
        {
            if(table.CodeHeaderRow > 0 && row == table.CodeHeaderRow) return true;
            if(table.HeaderRow > 0 && table.LeafHeaderRow > table.HeaderRow && row >= table.HeaderRow && row < table.LeafHeaderRow) return true;
            return table.HeaderRow > 0 && table.LeafHeaderRow == table.HeaderRow && row == table.LeafHeaderRow;
        }

        /// <summary>
        /// Every header is rewritten in its trimmed form. Blank headers become "Column n".
        /// Duplicates, compared case-insensitively, get " 2", " 3" and so on. For example,
        /// "Amount", "amount", "Amount" become "Amount", "amount 2", "Amount 3", because "Amount 2"
        /// collides with "amount 2".
        /// </summary>
        static void EnsureUniqueListObjectHeaders(ListObject listObject)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for(var pos = 1; pos <= listObject.ListColumns.Count; pos++)
            {
                var column = listObject.ListColumns[pos];
                var header = (Excel.Range)column.Range.Cells[1,1];
                var text = CellText(header);
                if(string.IsNullOrWhiteSpace(text)) text = "Column " + pos.ToString(CultureInfo.InvariantCulture);
                var unique = text.Trim();
                var suffix = 2;
                while(!seen.Add(unique))
                {
                    unique = text.Trim() + " " + suffix.ToString(CultureInfo.InvariantCulture);
                    suffix++;
                }
                header.Value2 = unique;
            }
        }

        static bool RangeContains(Excel.Range container, Excel.Range selection)
        {
            // Only the selection's top-left cell is tested. A multi-cell selection that spills
            // past the container still counts as contained.
            return selection.Row >= container.Row && selection.Row < container.Row + container.Rows.Count
                && selection.Column >= container.Column && selection.Column < container.Column + container.Columns.Count;
        }

        // ---- Native open z sub-table management ----
        async Task<string> AddOpenZSubTableAsync(Excel.Workbook workbook, string parentCode)
        {
            // Pages are matched by code and open-z flag, and only if their sheet still exists.
            // When no page exists, the template page is generated instead of copied. Its name is
            // returned and the sheet is made visible.
            var map = GetCurrentWorkbookImportMap(workbook) ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");
            var parent = map.Tables.FirstOrDefault(t => t.IsOpenZTable && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase) && FindWorksheet(workbook, t.SheetName) != null);
            if(parent == null)
            {
                await EnsureReportableTableWorksheetAsync(workbook, parentCode);
                // The map is re-read because generating the sheet rewrites the workbook metadata.
                map = GetCurrentWorkbookImportMap(workbook) ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");
                parent = map.Tables.FirstOrDefault(t => t.IsOpenZTable && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase) && FindWorksheet(workbook, t.SheetName) != null)
                         ?? throw new InvalidOperationException("Could not generate an open z-axis template sheet for " + parentCode + ".");
                // The newly generated first page is made visible for the user.
                var firstPage = FindWorksheet(workbook, parent.SheetName) ?? throw new InvalidOperationException("Could not locate sheet " + parent.SheetName + ".");
                firstPage.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                return parent.SheetName;
            }

            var sourceSheet = FindWorksheet(workbook, parent.SheetName) ?? throw new InvalidOperationException("Could not locate sheet " + parent.SheetName + ".");
            var name = UniqueWorksheetName(workbook, parent.Code);
            // Alerts and events are saved here and restored in finally, so Excel's prompts and
            // this add-in's sheet event handlers are suppressed only during the copy.
            var oldDisplayAlerts = Application.DisplayAlerts;
            var oldEvents = Application.EnableEvents;

            try
            {
                Application.DisplayAlerts = false;
                Application.EnableEvents = false;
                // Copying after the source leaves the new sheet active, which is why ActiveSheet
                // is read next to get the copy.
                sourceSheet.Copy(Type.Missing, sourceSheet);
                var active = (Excel.Worksheet)workbook.ActiveSheet;
                active.Name = name;

                // The clone is added to the map before the clear and the TableData append, which
                // both need the new table. The metadata is written last, after every map change.
                var clone = CloneOpenZTableMap(map, parent, active);
                ClearOpenZSubTableValuesOnCopiedSheet(map, active, clone);
                AppendOpenZTableDataRow(workbook, map, clone);
                WriteWorkbookMetadata(workbook, map);
                return name;
            }
            finally
            {
                Application.EnableEvents = oldEvents;
                Application.DisplayAlerts = oldDisplayAlerts;
            }
        }

        void RemoveOpenZSubTable(Excel.Workbook workbook, string parentCode, string sheetName)
        {
            var map = GetCurrentWorkbookImportMap(workbook) ?? throw new InvalidOperationException("Could not read Penguin workbook metadata.");
            // The page is identified by both the parent code and its own sheet name. An unknown
            // pair throws before anything is deleted.
            var sub = map.Tables.FirstOrDefault(t => t.IsOpenZTable && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase) && t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                      ?? throw new InvalidOperationException("Could not locate open z-axis sheet " + sheetName + ".");
            var sheet = FindWorksheet(workbook, sheetName) ?? throw new InvalidOperationException("Could not locate sheet " + sheetName + ".");
            var oldDisplayAlerts = Application.DisplayAlerts;
            var oldEvents = Application.EnableEvents;

            try
            {
                Application.DisplayAlerts = false;
                Application.EnableEvents = false;
                // If the page being deleted is active, another sheet is activated first so Excel
                // is not left on the removed sheet.
                if(Application.ActiveSheet is Excel.Worksheet active && active.Name.Equals(sheet.Name, StringComparison.OrdinalIgnoreCase)) ActivateFirstUserWorksheet(workbook, sheet.Name);
                sheet.Delete();
                RemoveOpenZSubTableMetadata(map, sub, parentCode, sheetName);
                RemoveTableDataRowsForSheet(workbook, sheetName);
                // The parent index stays reported only if some remaining page of that parent is
                // reported. Removing the last reported page turns it off.
                var stillReported = OpenZTablesForParent(workbook, map, parentCode).Any(static entry => entry.Table.Reported);
                SetIndexReported(workbook, parentCode, stillReported);
                WriteWorkbookMetadata(workbook, map);
            }
            finally
            {
                Application.EnableEvents = oldEvents;
                Application.DisplayAlerts = oldDisplayAlerts;
            }
        }

        void ActivateOpenZSubTableSelector(Excel.Workbook workbook, string parentCode, string sheetName)
        {
            // A missing sheet makes this a no-op. Otherwise the sheet is activated even when no
            // selector cell is found.
            var sheet = FindWorksheet(workbook, sheetName);
            if(sheet == null) return;
            sheet.Activate();
            var map = GetCurrentWorkbookImportMap(workbook);
            // The selector is taken from dimensions on this sheet's templates for the parent that
            // are read from a sheet cell with a real position. The entry with the lowest
            // SourceIndex is chosen.
            var selector = (from template in map?.CellTemplates ?? Enumerable.Empty<CellTemplateImportMap>()
                            where template.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase)
                               && template.TableCode.Equals(parentCode, StringComparison.OrdinalIgnoreCase)
                            from dim in template.Dimensions
                            where dim.Source.Equals("sheet", StringComparison.OrdinalIgnoreCase) && dim.SourceRow > 0 && dim.SourceColumn > 0
                            group dim by dim.SourceIndex into selectorGroup
                            orderby selectorGroup.Key
                            select selectorGroup.First()).FirstOrDefault();
            if(selector == null) return;

            // Any failure to select the cell is ignored; the sheet remains activated.
            try{ sheet.Cells[selector.SourceRow, selector.SourceColumn].Select(); }
            catch{}
        }

        static void RemoveOpenZSubTableMetadata(XbrlImportMap map, TableImportMap table, string parentCode, string sheetName)
        {
            // All templates and cell values tied to the sheet are dropped, whichever branch runs
            // next.
            map.CellTemplates.RemoveAll(template => template.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            map.Cells.RemoveAll(cell => cell.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            if(sheetName.Equals(parentCode, StringComparison.OrdinalIgnoreCase))
            {
                // The first generated page is both a reportable table and an open z page. When its
                // only sub-table is removed, return that table to the unreported state.
                table.Reported = false;
                table.HeaderRow = 0; table.LeafHeaderRow = 0; table.CodeHeaderRow = 0;
                table.FirstBodyRow = 0; table.LastBodyRow = 0; table.FirstDataColumn = 0; table.LastDataColumn = 0;
                table.RowHeaderColumns = 0; table.HasRowCodes = false; table.TemplateBodyRows = 0; table.TemplateDataColumns = 0;
            }
            else
            {
                // Only pages that match both the code and the sheet are removed, so sibling pages
                // of the same parent are kept.
                map.Tables.RemoveAll(t => t.IsOpenZTable && t.Code.Equals(parentCode, StringComparison.OrdinalIgnoreCase) && t.SheetName.Equals(sheetName, StringComparison.OrdinalIgnoreCase));
            }
        }

        static void RemoveTableDataRowsForSheet(Excel.Workbook workbook, string sheetName)
        {
            var tableData = FindWorksheet(workbook, "TableData");
            // A workbook without a TableData sheet has no rows to remove.
            if (tableData == null) return;
            // A table row's cells, columns 10 to 16, are deleted bottom-up so that deleting one
            // does not shift rows not yet checked, and the cells below move up beside the lists
            // that share these rows; row 1 is the header. Column 11 holds the sheet name.
            for(var row = LastUsedRow(tableData, 11); row >= 2; row--)
                if(CellText((Excel.Range)tableData.Cells[row, 11]).Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                    ((Excel.Range)tableData.Range[tableData.Cells[row, 10], tableData.Cells[row, 16]]).Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
        }

        // Clears the copied page's values; a protected copy is unprotected for the clear and
        // protected again afterwards.
        static void ClearOpenZSubTableValuesOnCopiedSheet(XbrlImportMap map, Excel.Worksheet sheet, TableImportMap table)
        {
            var wasProtected = false;
            try
            {
                // The flag is read inside the try. If reading it throws, wasProtected stays false
                // and finally does not re-protect.
                wasProtected = sheet.ProtectContents;
                if(wasProtected) sheet.Unprotect(Type.Missing);
                ClearOpenZSubTableValues(map, sheet, table);
            }
            finally
            {
                if(wasProtected)
                {
                    // Protection is reapplied with every argument omitted, so Excel's defaults
                    // apply. A failure is swallowed so it cannot replace an exception from the
                    // clear.
                    try{ sheet.Protect(Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing); }
                    catch {}
                }
            }
        }

        static TableImportMap CloneOpenZTableMap(XbrlImportMap map, TableImportMap source, Excel.Worksheet copied)
        {
            // A null sheet name becomes empty. The copy's list name comes from
            // CopiedExcelTableName, which is given the source's recorded name.
            var sheetName = copied.Name ?? "";
            return CloneOpenZTableMap(map, source, sheetName, CopiedExcelTableName(copied, source.ExcelTableName));
        }

        static TableImportMap CloneOpenZTableMap(XbrlImportMap map, TableImportMap source, string sheetName, string excelTableName)
        {
            // Every layout field and flag is copied unchanged, because the copied sheet keeps the
            // source page's row and column positions.
            var clone = new TableImportMap
            {
                Code = source.Code, SheetName = sheetName, Reported = source.Reported, IsOpenRowTable = source.IsOpenRowTable,
                IsOpenColumnTable = source.IsOpenColumnTable, IsOpenZTable = source.IsOpenZTable, ExcelTableName = excelTableName,
                HeaderRow = source.HeaderRow, LeafHeaderRow = source.LeafHeaderRow, CodeHeaderRow = source.CodeHeaderRow, FirstBodyRow = source.FirstBodyRow,
                LastBodyRow = source.LastBodyRow, FirstDataColumn = source.FirstDataColumn, LastDataColumn = source.LastDataColumn, RowHeaderColumns = source.RowHeaderColumns,
                HasRowCodes = source.HasRowCodes, TemplateBodyRows = source.TemplateBodyRows, TemplateDataColumns = source.TemplateDataColumns
            };
            map.Tables.Add(clone);
            // ToList takes a snapshot of the source sheet's templates before adding to the same
            // list, which would otherwise break the enumeration. Cell values in map.Cells are not
            // cloned.
            foreach(var template in map.CellTemplates.Where(t => t.SheetName.Equals(source.SheetName, StringComparison.OrdinalIgnoreCase)).ToList())
                map.CellTemplates.Add(CloneTemplateMap(template, sheetName));
            return clone;
        }
    }
}
