/*
 * Runs sidebar commands against the active workbook: appending a row to the selected open table,
 * showing or hiding the workbook side pane, and applying a table's reported flag. A reported
 * change from the side pane is routed by table code to an open-Z child, to an open-Z parent's
 * children, or to a plain table. It then updates the cached workbook snapshot and the pane, and
 * activates the matching sheet. An index-sheet row is synced from its code and Yes/No cells.
 * Failures are shown in message boxes rather than thrown.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        public async void AddOpenTableRow()
        {
            if (!await EnsureStandardFeatureAccess(false))
            {
                return;
            }

            try
            {
                var openTable = ActiveOpenTable(true);
                if (!openTable.HasValue)
                {
                    MessageBox.Show("Select a row-based open table before adding a row.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Passing Type.Missing as the position appends the row at the end of the table;
                // its first cell is then selected so the refreshed pane context points at the new
                // row.
                Excel.ListRow newRow = openTable.Value.ListObject.ListRows.Add(Type.Missing);
                ((Excel.Range)newRow.Range.Cells[1, 1]).Select();
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private async void OnSidePaneTableReportedChanged(object sender, TableReportedChangedEventArgs e)
        {
            try
            {
                Excel.Workbook workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }

                string childSheetName = "";
                // The flag stays set across the await below and is cleared in finally, so an
                // exception from any branch cannot leave it set.
                syncingTableVisibility = true;
                try
                {
                    string parentCode;
                    string childSheet;
                    // Order matters: a child code is tried first, then a parent that has children,
                    // and only otherwise is the code treated as a plain table.
                    if (TryParseOpenZChildCode(e.TableCode, out parentCode, out childSheet))
                    {
                        childSheetName = childSheet;
                        SetOpenZChildReported(workbook, parentCode, childSheet, e.Reported);
                    }
                    else if (IsOpenZParentWithChildren(workbook, e.TableCode))
                    {
                        SetOpenZParentChildrenReported(workbook, e.TableCode, e.Reported);
                    }
                    else
                    {
                        if (e.Reported)
                        {
                            // The worksheet is ensured before the reported flag and visibility are
                            // written, and only when turning reporting on.
                            await EnsureReportableTableWorksheetAsync(workbook, e.TableCode);
                        }

                        SetTableReported(workbook, e.TableCode, e.Reported);
                        SyncReportableTableVisibility(workbook, e.TableCode, e.Reported);
                        UpdateWorkbookMetadataReportingState(workbook);
                    }
                }
                finally
                {
                    syncingTableVisibility = false;
                }

                // The cached snapshot is matched case-insensitively; with no snapshot or no
                // matching entry, this step is skipped.
                WorkbookTableEntry entry = currentWorkbookSnapshot?.Tables.FirstOrDefault(
                    table => string.Equals(table.Code, e.TableCode, StringComparison.OrdinalIgnoreCase));
                if (entry != null)
                {
                    entry.Reported = e.Reported;
                }

                workbookSidePaneControl?.SetTableReported(e.TableCode, e.Reported);
                if (e.Reported)
                {
                    // A child code already yields its sheet name, so only plain tables and parents
                    // need the index lookup by code.
                    string sheetName = childSheetName.Length > 0 ? childSheetName : SheetNameForIndexCode(workbook, e.TableCode);
                    FindWorksheet(workbook, sheetName)?.Activate();
                }

                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Reads index columns 2 (table code), 4 (reported text) and 5 (row kind). It skips
        /// z-parent rows, blank codes and any reported text other than Yes or No, so a blank or
        /// "Maybe" leaves the table untouched.
        /// </summary>
        private async Task SyncIndexReportedRowAsync(Excel.Workbook workbook, Excel.Worksheet index, int row)
        {
            if (CellText((Excel.Range)index.Cells[row, 5]).Equals("z-parent", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string tableCode = CellText((Excel.Range)index.Cells[row, 2]);
            if (tableCode.Length == 0)
            {
                return;
            }

            string reportedText = CellText((Excel.Range)index.Cells[row, 4]);
            if (!reportedText.Equals("Yes", StringComparison.OrdinalIgnoreCase) && !reportedText.Equals("No", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            bool reported = reportedText.Equals("Yes", StringComparison.OrdinalIgnoreCase);
            if (reported)
            {
                await EnsureReportableTableWorksheetAsync(workbook, tableCode);
            }

            SetTableDataReported(workbook, tableCode, reported);
            SyncReportableTableVisibility(workbook, tableCode, reported);
        }

        public async void ToggleWorkbookSidebar()
        {
            if (!await EnsureStandardFeatureAccess(false))
            {
                return;
            }

            Excel.Workbook workbook = Application.ActiveWorkbook;
            if (workbook == null || !IsPenguinWorkbookActive)
            {
                MessageBox.Show("Open a Penguin Excel workbook before toggling the sidebar.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A pane that does not exist yet counts as hidden, so the first toggle creates and
            // shows it; a visible pane is only hidden, not recreated.
            if (workbookSideTaskPane?.Visible ?? false)
            {
                workbookSideTaskPane.Visible = false;
                return;
            }

            ShowWorkbookSidePane(workbook);
            if (workbookSideTaskPane != null)
            {
                workbookSideTaskPane.Visible = true;
            }
        }
    }
}
