/*
 * Keeps table worksheets shown or hidden according to the Reportable flags in the workbook's Index
 * and TableData sheets, and provides the cell-reading, selection, progress and navigation helpers
 * used around that work. SyncWorkbookTableVisibility walks the Index rows and passes each Yes/No
 * code to SyncReportableTableVisibility. That method resolves the code to a sheet name through
 * SheetNameForIndexCode and applies it with SetWorksheetVisible, which moves activation to another
 * user sheet before hiding the active one. Whether unreported tables may be hidden at all comes
 * from an import map serialized across column A of PenguinMetadata, and it defaults to true when
 * that map cannot be read. The syncingTableVisibility field is set only while a full sync runs.
 * RunWithProgressDialog runs an operation on a worker thread behind a modal dialog, and
 * OnNavigationRequested turns a validation token into a sheet and cell address.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using Penguin.Importing;
using ObbeRa;
using ClosedXML.Excel;
using File = System.IO.File;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        /// <summary>
        /// Records the sheet name and relative A1 address of the selection (for example "B3:C5"
        /// rather than "$B$3:$C$5"), but only when the active sheet belongs to workbook. Otherwise,
        /// or if any Excel call throws, it returns SelectionSnapshot.Empty.
        /// </summary>
        private SelectionSnapshot CaptureActiveSelection(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            try
            {
                var activeWorksheet = Application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                var activeWorkbook = activeWorksheet?.Parent as Microsoft.Office.Interop.Excel.Workbook;
                if (activeWorksheet == null || !ReferenceEquals(activeWorkbook, workbook))
                {
                    return SelectionSnapshot.Empty;
                }

                var activeSelection = Application.Selection as Microsoft.Office.Interop.Excel.Range;
                return new SelectionSnapshot(activeWorksheet.Name ?? "", activeSelection?.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1) ?? "");
            }
            catch
            {
                return SelectionSnapshot.Empty;
            }
        }

        /// <summary>
        /// Undoes a CaptureActiveSelection snapshot. It does nothing for an empty snapshot or when
        /// the recorded sheet no longer exists. The sheet is activated first because Excel can only
        /// select cells on the active sheet.
        /// </summary>
        private static void RestoreActiveSelection(Microsoft.Office.Interop.Excel.Workbook workbook, SelectionSnapshot selection)
        {
            if (!selection.HasSelection)
            {
                return;
            }

            try
            {
                var worksheet = FindWorksheet(workbook, selection.SheetName);
                if (worksheet == null)
                {
                    return;
                }

                worksheet.Activate();
                ((Microsoft.Office.Interop.Excel._Worksheet)worksheet).Range[selection.Address].Select();
            }
            catch
            {
                // Best-effort; Excel can reject selection restoration during workbook events.
            }
        }

        /// <summary>
        /// The syncingTableVisibility flag stays set for the whole pass and is cleared in finally,
        /// so it resets even when the missing-Index exception below is thrown.
        /// </summary>
        private void SyncWorkbookTableVisibility(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            syncingTableVisibility = true;
            try
            {
                // With the flag off, each sheet named in the ReadTableSheets values is shown once.
                // Distinct ignores case, so a sheet referenced by several entries is not shown
                // repeatedly.
                if (!ReadHideUnreportedTablesFlag(workbook))
        {
            // Mapping was saved without 'Hide unreported tables' - show every table sheet
            // (Index entries and bare-code sheets), even rows flagged Z-parent.
            foreach (var sheetName in ReadTableSheets(workbook).Values.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                SetWorksheetVisible(workbook, sheetName, true);
            }
            return;
        }

                // The Index columns used are B (code), D (reportable), E (parent marker) and F
                // (table sheet). Taking the last row across all four covers trailing rows where
                // only some of these columns are filled.
                var index = FindWorksheet(workbook, "Index") ?? throw new InvalidOperationException("Could not locate the Index sheet.");
                var lastRow = LastUsedRow(index, 2, 4, 5, 6);
                for (var row = 2; row <= lastRow; row++)
                {
                    // Z-parent rows are left untouched in this mode: they are neither shown nor
                    // hidden.
                    if (CellText((Microsoft.Office.Interop.Excel.Range)index.Cells[row, 5]).Equals("Z-parent", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var code = CellText((Microsoft.Office.Interop.Excel.Range)index.Cells[row, 2]);
                    var reportable = CellText((Microsoft.Office.Interop.Excel.Range)index.Cells[row, 4]);
                    // Only a value of exactly Yes or No (case-insensitive, already trimmed by
                    // CellText) changes anything. A blank code or any other reportable value
                    // leaves the sheet as it is.
                    if (code.Length == 0 || (!reportable.Equals("Yes", StringComparison.OrdinalIgnoreCase) && !reportable.Equals("No", StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // SyncReportableTableVisibility re-reads the metadata flag for every row, so
                    // each Index row costs another metadata scan.
                    SyncReportableTableVisibility(workbook, code, reportable.Equals("Yes", StringComparison.OrdinalIgnoreCase));
                }
            }
            finally
            {
                syncingTableVisibility = false;
            }
        }

        /// <summary>
        /// Does nothing when the hide flag is off, so restoring full visibility in that case is
        /// left to SyncWorkbookTableVisibility. An unresolvable code, which yields an empty sheet
        /// name, is also ignored.
        /// </summary>
        private void SyncReportableTableVisibility(Microsoft.Office.Interop.Excel.Workbook workbook, string indexCode, bool reported)
        {
            if (!ReadHideUnreportedTablesFlag(workbook))
            {
                return;
            }

            var sheetName = SheetNameForIndexCode(workbook, indexCode);
            if (sheetName.Length == 0)
            {
                return;
            }

            SetWorksheetVisible(workbook, sheetName, reported);
        }

        /// <summary>
        /// Writes "Yes" or "No" into column L of every matching TableData row and does not change
        /// sheet visibility. A row matches on column N (mapped code) when N is filled, and on
        /// column J (bare code) only when N is empty. So indexCode "c 01.00" matches N="", J="C
        /// 01.00" but not N="X", J="C 01.00". A missing TableData sheet makes this a no-op.
        /// </summary>
        private static void SetTableDataReported(Microsoft.Office.Interop.Excel.Workbook workbook, string indexCode, bool reported)
        {
            var tableData = FindWorksheet(workbook, "TableData");
            if (tableData == null)
            {
                return;
            }

            var value = reported ? "Yes" : "No";
            var lastRow = LastUsedRow(tableData, 10, 12, 14);
            for (var row = 2; row <= lastRow; row++)
            {
                var mapped = CellText((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 14]);
                var bare = CellText((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 10]);
                if ((mapped.Length > 0 && mapped.Equals(indexCode, StringComparison.OrdinalIgnoreCase)) ||
                    (mapped.Length == 0 && bare.Equals(indexCode, StringComparison.OrdinalIgnoreCase)))
                {
                    ((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 12]).Value2 = value;
                }
            }
        }

        /// <summary>
        /// The first Index row whose column B equals the code and whose column F is non-empty wins.
        /// A matching row with an empty F does not stop the search, which continues to later rows.
        /// If Index gives nothing, the same mapped/bare matching rule as SetTableDataReported is
        /// applied to TableData, and "" means no sheet was found.
        /// </summary>
        private string SheetNameForIndexCode(Microsoft.Office.Interop.Excel.Workbook workbook, string indexCode)
        {
            var index = FindWorksheet(workbook, "Index");
            if (index != null)
            {
                var lastRow = LastUsedRow(index, 2, 6);
                for (var row = 2; row <= lastRow; row++)
                {
                    if (!CellText((Microsoft.Office.Interop.Excel.Range)index.Cells[row, 2]).Equals(indexCode, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var tableCode = CellText((Microsoft.Office.Interop.Excel.Range)index.Cells[row, 6]);
                    if (tableCode.Length > 0)
                    {
                        return tableCode;
                    }
                }
            }

            var tableData = FindWorksheet(workbook, "TableData");
            if (tableData == null)
            {
                return "";
            }

            var tableDataLastRow = LastUsedRow(tableData, 10, 11, 14);
            for (var row = 2; row <= tableDataLastRow; row++)
            {
                var mapped = CellText((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 14]);
                var bare = CellText((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 10]);
                if ((mapped.Length > 0 && mapped.Equals(indexCode, StringComparison.OrdinalIgnoreCase)) ||
                    (mapped.Length == 0 && bare.Equals(indexCode, StringComparison.OrdinalIgnoreCase)))
                {
                    // Column K of the first matching TableData row is returned even when it is
                    // empty; later rows are not consulted.
                    return CellText((Microsoft.Office.Interop.Excel.Range)tableData.Cells[row, 11]);
                }
            }

            return "";
        }

        /// <summary>
        /// A sheet name that does not exist is ignored. Hiding the currently active sheet first
        /// activates another visible, non-reserved sheet. If there is none, the sheet is left
        /// visible, because Excel needs at least one visible sheet.
        /// </summary>
        private void SetWorksheetVisible(Microsoft.Office.Interop.Excel.Workbook workbook, string sheetName, bool visible)
        {
            var worksheet = FindWorksheet(workbook, sheetName);
            if (worksheet == null)
            {
                return;
            }

            if (!visible)
            {
                var active = Application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (active != null && active.Name.Equals(worksheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (!ActivateFirstUserWorksheet(workbook, worksheet.Name))
                    {
                        return;
                    }
                }
            }

            // Uses xlSheetHidden rather than xlSheetVeryHidden, so a hidden table can still be
            // unhidden from Excel's own Unhide command.
            worksheet.Visible = visible ? Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible : Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetHidden;
        }

        /// <summary>
        /// Activates the first visible sheet in tab order that is neither a reserved Penguin sheet
        /// nor excludedSheet, and returns false when there is none.
        /// </summary>
        private static bool ActivateFirstUserWorksheet(Microsoft.Office.Interop.Excel.Workbook workbook, string excludedSheet = "")
        {
            foreach (var worksheet in WorkbookSheets(workbook))
            {
                var name = worksheet.Name ?? "";
                if (PenguinReservedSheetNames.Contains(name) ||
                    name.Equals(excludedSheet, StringComparison.OrdinalIgnoreCase) ||
                    worksheet.Visible != Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible)
                {
                    continue;
                }

                worksheet.Activate();
                return true;
            }

            return false;
        }

        /// <summary>
        /// The serialized map may span several cells. The pieces are read from A4 downward until
        /// the first blank cell and joined in row order. CellText trims each piece, so whitespace
        /// at a piece boundary is not preserved. A missing sheet, a blank A4, or any read or
        /// deserialization error (which is traced) all yield true.
        /// </summary>
        private static bool ReadHideUnreportedTablesFlag(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            // Failure policy: default to TRUE when the mapping is missing or unreadable.
            try
            {
                var metadata = FindWorksheet(workbook, "PenguinMetadata");
                if (metadata == null)
                {
                    return true;
                }

                var builder = new StringBuilder();
                for (var row = 4; ; row++)
                {
                    var value = CellText((Microsoft.Office.Interop.Excel.Range)metadata.Cells[row, 1]);
                    if (value.Length == 0)
                    {
                        break;
                    }

                    builder.Append(value);
                }

                if (builder.Length == 0)
                {
                    return true;
                }

                return ImportMapSerializer.Deserialize(builder.ToString()).HideUnreportedTables;
            }
            catch (Exception ex)
            {
                WriteTrace("ReadHideUnreportedTablesFlag failed: " + ex.GetType().Name + " " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Compares names case-insensitively in tab order and returns the first sheet whose name
        /// equals or begins with tableCode. Code "C 01.00" therefore finds "C 01.00 (Assets)", and
        /// when several names share the prefix, tab order decides.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet FindTableSheetByCode(Microsoft.Office.Interop.Excel.Workbook workbook, string tableCode)
        {
            var worksheets = workbook.Worksheets;
            var count = worksheets.Count;
            for (var index = 1; index <= count; index++)
            {
                var worksheet = (Microsoft.Office.Interop.Excel.Worksheet)worksheets[index];
                var name = worksheet.Name ?? "";
                if (name.Equals(tableCode, StringComparison.OrdinalIgnoreCase) || name.StartsWith(tableCode, StringComparison.OrdinalIgnoreCase))
                {
                    return worksheet;
                }
            }

            return null;
        }

        /// <summary>
        /// Scans up to eight cells to the left, starting from the farthest one, and returns the
        /// first normalized text made only of digits. For column 12 it checks columns 4 to 11, and
        /// the farthest all-digit cell wins over nearer ones. For column 1 the loop never runs, so
        /// the result is "".
        /// </summary>
        private static string RowCodeAt(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            for (var left = Math.Max(1, column - 8); left < column; left++)
            {
                var text = NormalizeCoordinateCode(CellText((Microsoft.Office.Interop.Excel.Range)sheet.Cells[row, left]));
                if (text.Length > 0 && text.All(char.IsDigit))
                {
                    return text;
                }
            }

            return "";
        }

        /// <summary>
        /// Same search upward in the same column: rows row-8 to row-1, the topmost all-digit cell
        /// first, never above row 1.
        /// </summary>
        private static string ColumnCodeAt(Microsoft.Office.Interop.Excel.Worksheet sheet, int row, int column)
        {
            for (var above = Math.Max(1, row - 8); above < row; above++)
            {
                var text = NormalizeCoordinateCode(CellText((Microsoft.Office.Interop.Excel.Range)sheet.Cells[above, column]));
                if (text.Length > 0 && text.All(char.IsDigit))
                {
                    return text;
                }
            }

            return "";
        }

        /// <summary>
        /// Cuts the name at the first " (", so "C 01.00 (Assets)" becomes "C 01.00". Names without
        /// that marker, or starting with it (index 0), come back unchanged.
        /// </summary>
        private static string TableCodeFromSheetName(string sheetName)
        {
            var parenIndex = sheetName.IndexOf(" (", StringComparison.Ordinal);
            if (parenIndex <= 0)
            {
                return sheetName;
            }

            return sheetName.Substring(0, parenIndex);
        }

        /// <summary>
        /// For each column, jumps from the sheet's last row up to the last non-empty cell, as
        /// Ctrl+Up does, and keeps the highest row found. The result is never below 1, so caller
        /// loops that start at row 2 do no work on an empty sheet.
        /// </summary>
        private static int LastUsedRow(Microsoft.Office.Interop.Excel.Worksheet sheet, params int[] columns)
        {
            var result = 1;
            foreach (var column in columns)
            {
                try
                {
                    var lastCell = ((Microsoft.Office.Interop.Excel.Range)sheet.Cells[sheet.Rows.Count, column]).End[Microsoft.Office.Interop.Excel.XlDirection.xlUp];
                    var row = lastCell.Row;
                    if (row > result)
                    {
                        result = row;
                    }
                }
                catch
                {
                    // Ignore unreadable columns.
                }
            }

            return result;
        }

        /// <summary>
        /// Converts Value2 with the invariant culture and trims it, so 10.5 reads as "10.5" under
        /// any locale. An empty cell or an Excel error while reading gives "".
        /// </summary>
        private static string CellText(Microsoft.Office.Interop.Excel.Range range)
        {
            try
            {
                var value = range.Value2;
                return Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the operation's result after running it on a thread-pool thread while a modal
        /// progress dialog is shown. The dialog's cancel request cancels the shared token source,
        /// and the operation receives that token together with a progress callback.
        /// </summary>
        private async Task<OperationResult> RunWithProgressDialog(ResultsPaneControl pane, string title, string message, Func<Action<PenguinProgress>, CancellationToken, OperationResult> operation, CancellationTokenSource cancellation)
        {
            using (var progressDialog = new ProgressDialog(title, message, true))
            {
                progressDialog.CancelRequested += (sender, args) =>
                {
                    try
                    {
                        if (!cancellation.IsCancellationRequested)
                        {
                            cancellation.Cancel();
                        }
                    }
                    catch
                    {
                        // If cancellation has already completed, leave the operation outcome unchanged.
                    }
                };
                // Reading Handle creates the dialog's window handle before the worker thread
                // starts reporting progress to it.
                _ = progressDialog.Handle;
                var task = Task.Run(() => operation(progress =>
                {
                    // Once cancellation is requested, further progress reports are dropped instead
                    // of updating the dialog.
                    if (progressDialog.CancellationRequested || cancellation.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        progressDialog.Report(progress);
                    }
                    catch
                    {
                        // Progress is best-effort and must never interrupt the operation.
                    }
                }, cancellation.Token), cancellation.Token);

                // ShowDialog blocks the UI thread, so a 100 ms timer checks for completion and
                // closes the dialog. The Shown handler covers a task that finishes between the
                // IsCompleted check and the dialog appearing. If the task is already done, the
                // dialog is never shown.
                using (var closeTimer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    closeTimer.Tick += (sender, args) => { if (task.IsCompleted) { try { progressDialog.Close(); } catch { } } };
                    progressDialog.Shown += (sender, args) => { if (task.IsCompleted) { try { progressDialog.Close(); } catch { } } };
                    closeTimer.Start();
                    try
                    {
                        if (!task.IsCompleted)
                        {
                            progressDialog.ShowDialog(new ExcelWindow(this.Application.Hwnd));
                        }
                    }
                    finally
                    {
                        closeTimer.Stop();
                    }
                    // Awaiting rethrows any exception from the operation. If the token was
                    // cancelled before Task.Run started the work, the await throws a cancellation
                    // exception instead of returning a result.
                    return await task;
                }
            }
        }

        /// <summary>
        /// Uses CellToken when present, otherwise Token. It first tries to parse a table coordinate
        /// and resolve it to a cell, then falls back to the index's direct Resolve. The user is
        /// told when neither finds a target.
        /// </summary>
        private void OnNavigationRequested(object sender, ValidationNavigationRequestedEventArgs e)
        {
            var token = e.CellToken.Length == 0 ? e.Token : e.CellToken;
            ValidationNavigationTarget target = null;
            ValidationTableCoordinate coordinate = default;
            if (currentNavigationIndex?.TryParseCoordinate(e.TableCode, token, out coordinate) == true)
            {
                target = ResolveTableCoordinate(coordinate);
            }

            target ??= currentNavigationIndex?.Resolve(e.TableCode, token);
            if (target == null)
            {
                MessageBox.Show("Could not locate " + e.Token + " in the active workbook.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            NavigateToTarget(target);
        }

        /// <summary>
        /// Returns null when the table region is unknown, no workbook is active, or the region's
        /// sheet is missing. Once the sheet is found, a target is always returned: the exact cell
        /// when both codes resolve to positive positions, otherwise the whole table address, with a
        /// trace of what failed.
        /// </summary>
        private ValidationNavigationTarget ResolveTableCoordinate(ValidationTableCoordinate coordinate)
        {
            ValidationTableRegion region;
            if (currentNavigationIndex == null || !currentNavigationIndex.TryGetTable(coordinate, out region))
            {
                return null;
            }

            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return null;
                }

                var sheet = FindWorksheet(workbook, region.SheetName);
                if (sheet == null)
                {
                    return null;
                }

                var row = FindRowByCode(sheet, region, coordinate.RowCode);
                var column = FindColumnByCode(sheet, region, coordinate.ColumnCode);
                if (row > 0 && column > 0)
                {
                    // The address is ColumnLetter's result followed by the invariant row number,
                    // with no $ signs.
                    return new ValidationNavigationTarget(region.SheetName, ColumnLetter(column) + row.ToString(CultureInfo.InvariantCulture));
                }

                WriteTrace("Coordinate fallback: table=" + coordinate.TableCode + " node=" + coordinate.NodeCode + " row=" + coordinate.RowCode + " resolvedRow=" + row + " column=" + coordinate.ColumnCode + " resolvedColumn=" + column);
                return new ValidationNavigationTarget(region.SheetName, TableAddress(region));
            }
            catch (Exception ex)
            {
                WriteTrace("ResolveTableCoordinate failed: " + ex.GetType().Name + " " + ex.Message);
                // Any Excel error during lookup still navigates to the whole table rather than
                // failing the request.
                return new ValidationNavigationTarget(region.SheetName, TableAddress(region));
            }
        }
    }
}
