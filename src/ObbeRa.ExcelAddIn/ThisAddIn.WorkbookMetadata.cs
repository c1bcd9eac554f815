/*
 * Reads and writes the add-in's own state for the active Excel workbook. An import map is stored
 * as JSON on a metadata sheet. UpdateWorkbookMetadataReportingState copies GeneralData values into
 * the current map, writes it back and clears the three cached fields. XBRL-CSV export takes its
 * country from GeneralData or from a modal picker. RefreshActiveWorkbookState sorts the active
 * workbook into recognised, effectively blank or neither, sets the ribbon flags from that,
 * refreshes the ribbon and then shows or hides the side pane. Navigation indexes and anchor
 * addresses are built from an import map read from a workbook path.
 */
using Penguin.Importing;
using Penguin.Importing.Excel;
using Penguin.Rendering;
using Penguin.Rendering.Excel;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// Reuses the "PenguinMetadata" sheet or appends one. It then lays out a marker in A1,
        /// format version "1" in A2, the SHA-256 hex of the JSON in A3, and the JSON from A4 down
        /// in 30000-character pieces. The sheet is made visible while it is written. In the finally
        /// block a sheet that had been visible becomes very hidden, and a hidden or very hidden
        /// sheet keeps its old state, even if writing throws.
        /// </summary>
        private void WriteWorkbookMetadata(Excel.Workbook workbook, XbrlImportMap map)
        {
            var metadataSheet = FindWorksheet(workbook, "PenguinMetadata");
            if (metadataSheet == null)
            {
                // A new sheet is appended after the current last sheet.
                metadataSheet = (Excel.Worksheet)workbook.Worksheets.Add(After: workbook.Worksheets[workbook.Worksheets.Count]);
                metadataSheet.Name = "PenguinMetadata";
            }

            var previousVisibility = metadataSheet.Visible;
            try
            {
                metadataSheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                // Clearing first removes every earlier chunk row, so a shorter JSON leaves no
                // stale tail that would be read as part of the map.
                metadataSheet.Cells.Clear();
                metadataSheet.Cells[1, 1].Value2 = "ObbeRaImportMap";
                metadataSheet.Cells[2, 1].Value2 = 1.ToString(CultureInfo.InvariantCulture);
                var json = ImportMapSerializer.Serialize(map);
                metadataSheet.Cells[3, 1].Value2 = ImportMapSerializer.Sha256Hex(json);
                var row = 4;
                // Excel cells hold at most 32,767 characters, so the text is split. For example,
                // 65,000 characters fill rows 4, 5 and 6 with 30000, 30000 and 5000 characters.
                // Empty JSON writes no chunk rows.
                for (var offset = 0; offset < json.Length; offset += 30000)
                {
                    metadataSheet.Cells[row, 1].Value2 = json.Substring(offset, Math.Min(30000, json.Length - offset));
                    row++;
                }

                ((Excel.Range)metadataSheet.Columns[1]).ColumnWidth = 12;
            }
            finally
            {
                metadataSheet.Visible = previousVisibility == Excel.XlSheetVisibility.xlSheetVisible
                    ? Excel.XlSheetVisibility.xlSheetVeryHidden
                    : previousVisibility;
            }
        }
        /// <summary>
        /// Does nothing when there is no current import map. Otherwise the reporting state is
        /// applied first and the six GeneralData values are overwritten on the template metadata.
        /// After the map is persisted, the cache is cleared so that later reads do not reuse the
        /// object from before the write.
        /// </summary>
        private void UpdateWorkbookMetadataReportingState(Excel.Workbook workbook)
        {
            var importMap = GetCurrentWorkbookImportMap(workbook);
            if (importMap == null)
            {
                return;
            }

            ApplyWorkbookReportingStateToImportMap(workbook, importMap);
            importMap.TemplateMetadata.Identifier = GeneralDataValue(workbook, "Identifier");
            importMap.TemplateMetadata.IdentifierScheme = GeneralDataValue(workbook, "IdentifierScheme");
            importMap.TemplateMetadata.ReferenceDate = GeneralDataValue(workbook, "ReferenceDate");
            importMap.TemplateMetadata.PeriodStartDate = GeneralDataValue(workbook, "PeriodStartDate");
            importMap.TemplateMetadata.PeriodEndDate = GeneralDataValue(workbook, "PeriodEndDate");
            importMap.TemplateMetadata.ReportingCurrency = GeneralDataValue(workbook, "ReportingCurrency");
            WriteWorkbookMetadata(workbook, importMap);
            InvalidateCurrentWorkbookMetadataCache();
        }

        /// <summary>
        /// Resets the cached import map, label resolver and path together, with the path set to
        /// empty rather than null.
        /// </summary>
        private void InvalidateCurrentWorkbookMetadataCache()
        {
            currentWorkbookImportMap = null;
            currentWorkbookLabelResolver = null;
            currentWorkbookImportMapPath = string.Empty;
        }

        /// <summary>
        /// Each deletion error is swallowed on its own, so one sheet that cannot be deleted does
        /// not stop the rest.
        /// </summary>
        private static void DeleteWorksheets(IEnumerable<Excel.Worksheet> sheets)
        {
            foreach (var sheet in sheets)
            {
                try
                {
                    sheet.Delete();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Joins "Code: Message" lines. The length filter drops entries whose code and message are
        /// both empty, because ": " alone is two characters. The generic text is used only when
        /// nothing is left.
        /// </summary>
        private static string TemplateGenerationMessage(ExcelTemplateResult result)
        {
            var diagnostics = result.Diagnostics
                .Select(d => d.Code + ": " + d.Message)
                .Where(text => text.Length > 2)
                .ToList();
            return diagnostics.Count == 0 ? "Template generation failed." : string.Join(Environment.NewLine, diagnostics);
        }

        /// <summary>
        /// Durations of one second or more print as up to three decimals, for example 1.23456 s
        /// gives "1.235 s". Shorter ones print as whole milliseconds, for example 0.25 s gives "250
        /// ms".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            return elapsed.TotalSeconds >= 1
                ? elapsed.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture) + " s"
                : elapsed.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms";
        }

        /// <summary>
        /// The normalized GeneralData country is used when it is non-empty and is not a
        /// placeholder; otherwise the user is asked. An empty result means no country was chosen.
        /// </summary>
        private string ResolveCountryForCsvExport(Excel.Workbook workbook)
        {
            var country = GeneralDataValue(workbook, "Country");
            var normalized = CountryCodes.Normalize(country);
            if (normalized.Length > 0 && !RequiresCountrySelection(country, normalized))
            {
                return normalized;
            }

            return PromptForCsvCountry(country);
        }

        /// <summary>
        /// A blank country, a value that normalizes to "XX", or one of the listed region phrases
        /// (matched after trimming, ignoring case) forces a choice. All of these stand for no
        /// single country.
        /// </summary>
        private static bool RequiresCountrySelection(string country, string normalized)
        {
            var trimmed = country.Trim();
            if (trimmed.Length == 0)
            {
                return true;
            }

            if (normalized.Equals("XX", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return trimmed.Equals("All Regions/Not Applicable", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("All Regions", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("Not Applicable", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.Equals("N/A", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Modal picker that returns the selected option's code on OK. Cancel, closing the window
        /// or having no item selected returns an empty string.
        /// </summary>
        private string PromptForCsvCountry(string currentCountry)
        {
            using (var dialog = new Form())
            {
                dialog.Text = "Select XBRL-CSV Country";
                dialog.AutoScaleMode = AutoScaleMode.Dpi;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ClientSize = new Size(430, 170);

                var layout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    RowCount = 3,
                    ColumnCount = 1,
                    Padding = new Padding(16)
                };
                // The message row takes the space left after the combo row (36) and the button row
                // (42).
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

                var message = new Label
                {
                    Dock = DockStyle.Fill,
                    AutoEllipsis = true,
                    Text = "XBRL-CSV generation requires a specific country. The current GeneralData country is \"" +
                           (currentCountry.Length == 0 ? "(blank)" : currentCountry) + "\"."
                };

                var combo = new ComboBox
                {
                    Dock = DockStyle.Fill,
                    DropDownStyle = ComboBoxStyle.DropDownList
                };
                // "XX" is left out because that code is itself one that forces the prompt.
                foreach (var option in CountryCodes.Options.Where(option => !option.Code.Equals("XX", StringComparison.OrdinalIgnoreCase)))
                {
                    combo.Items.Add(option);
                }
                // The first option is preselected so OK returns a code without the user touching
                // the list.
                if (combo.Items.Count > 0)
                {
                    combo.SelectedIndex = 0;
                }

                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false
                };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 86 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 86 };
                // With right-to-left flow, Cancel is added first and sits at the far right, with
                // OK to its left.
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                // Enter triggers OK and Esc triggers Cancel.
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                layout.Controls.Add(message, 0, 0);
                layout.Controls.Add(combo, 0, 1);
                layout.Controls.Add(buttons, 0, 2);
                dialog.Controls.Add(layout);

                // The dialog is owned by a wrapper built from Excel's window handle, so
                // CenterParent places it over Excel.
                return dialog.ShowDialog(new ExcelWindow(Application.Hwnd)) == DialogResult.OK &&
                       combo.SelectedItem is CountryOption selectedOption
                    ? selectedOption.Code
                    : string.Empty;
            }
        }

        /// <summary>
        /// The navigation index is stored before the pane is updated. Results with both validation
        /// and import data go to CompleteValidation, import-only results go to CompleteImport, and
        /// anything else shows the plain details.
        /// </summary>
        private void ShowOperationResult(ResultsPaneControl pane, OperationResult result)
        {
            currentNavigationIndex = result.NavigationIndex;
            if (result.Validation != null && result.Import != null)
            {
                pane.CompleteValidation(result.Status, result.Import, result.Validation);
            }
            else if (result.Import != null)
            {
                pane.CompleteImport(result.Status, result.Import);
            }
            else
            {
                pane.Complete(result.Status, result.Details);
            }
        }

        /// <summary>
        /// Reads the import map from the file at workbookPath. Each table is registered at its
        /// anchor address, then every cell and cell template is registered. Any failure is traced
        /// and gives null instead of an exception.
        /// </summary>
        private static ValidationNavigationIndex BuildNavigationIndex(string workbookPath)
        {
            try
            {
                var map = ExcelImporter.ReadImportMap(workbookPath);
                var index = new ValidationNavigationIndex();
                foreach (var table in map.Tables)
                {
                    index.AddTable(table, TableAddress(table));
                }
                foreach (var cell in map.Cells)
                {
                    index.AddCell(cell.TableCode, cell.Address, cell.SheetName, cell.Address);
                }
                foreach (var cell in map.CellTemplates)
                {
                    index.AddCell(cell.TableCode, cell.Address, cell.SheetName, cell.Address);
                }
                return index;
            }
            catch (Exception ex)
            {
                WriteTrace("BuildNavigationIndex failed: " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Picks an anchor address. The first data cell is used when both its row and column are
        /// positive. Otherwise the anchor is column A of the header row, and A1 as a last resort.
        /// For example, FirstDataColumn 3 with FirstBodyRow 10 gives "C10".
        /// </summary>
        private static string TableAddress(TableImportMap table)
        {
            if (table.FirstBodyRow > 0 && table.FirstDataColumn > 0)
            {
                return ColumnLetter(table.FirstDataColumn) + table.FirstBodyRow.ToString(CultureInfo.InvariantCulture);
            }
            if (table.HeaderRow > 0)
            {
                return "A" + table.HeaderRow.ToString(CultureInfo.InvariantCulture);
            }
            return "A1";
        }

        /// <summary>
        /// Applies the same anchor rules to a validation table region.
        /// </summary>
        private static string TableAddress(ValidationTableRegion table)
        {
            if (table.FirstBodyRow > 0 && table.FirstDataColumn > 0)
            {
                return ColumnLetter(table.FirstDataColumn) + table.FirstBodyRow.ToString(CultureInfo.InvariantCulture);
            }
            if (table.HeaderRow > 0)
            {
                return "A" + table.HeaderRow.ToString(CultureInfo.InvariantCulture);
            }
            return "A1";
        }

        /// <summary>
        /// Converts a 1-based column number to letters in bijective base 26. For 28: decrementing
        /// gives 27, 27 % 26 = 1 gives 'B', and 27 / 26 = 1. Then 1 becomes 0, giving 'A', so the
        /// result is "AB". A zero or negative input gives "A".
        /// </summary>
        private static string ColumnLetter(int column)
        {
            var result = "";
            while (column > 0)
            {
                column--;
                result = (char)('A' + column % 26) + result;
                column /= 26;
            }
            return result.Length == 0 ? "A" : result;
        }

        private void RefreshActiveWorkbookState()
        {
            var isPenguinWorkbook = false;
            // Blank is set only for an unrecognised workbook, and it stays false if the blank
            // check throws.
            var blank = false;
            Excel.Workbook workbook = null;
            try
            {
                workbook = Application.ActiveWorkbook;
                if (workbook != null)
                {
                    WriteTrace("RefreshActiveWorkbookState: " + workbook.Name + " FullName=" + FullWorkbookPath(workbook));
                    isPenguinWorkbook = IsPenguinWorkbook(workbook);
                    blank = !isPenguinWorkbook && IsWorkbookEffectivelyBlank(workbook);
                }
                else
                {
                    WriteTrace("RefreshActiveWorkbookState: no active workbook");
                }
            }
            catch (Exception ex)
            {
                WriteTrace("RefreshActiveWorkbookState failed: " + ex.GetType().Name + " " + ex.Message);
                isPenguinWorkbook = false;
            }

            IsPenguinWorkbookActive = isPenguinWorkbook;
            // Inserting a template and importing XBRL are both offered only for an effectively
            // blank, unrecognised workbook.
            CanInsertExcelTemplateIntoActiveWorkbook = blank;
            CanImportXbrlIntoActiveWorkbook = blank;
            // Row and column operations are reset here; showing the side pane below sets them
            // again for the active sheet.
            ActiveTableSupportsRowOperations = false;
            ActiveTableSupportsColumnOperations = false;
            WriteTrace("IsPenguinWorkbookActive=" + isPenguinWorkbook + " CanInsertExcelTemplate=" + blank + " CanImportXbrl=" + CanImportXbrlIntoActiveWorkbook);
            try
            {
                // Ribbon refresh failures are ignored so the side-pane update below still runs.
                Globals.Ribbons.PenguinRibbon.Refresh();
            }
            catch
            {
            }

            if (isPenguinWorkbook && workbook != null)
            {
                EnforcePenguinWorkbookSheetVisibility(workbook);
                ShowWorkbookSidePane(workbook);
            }
            else
            {
                HideWorkbookSidePane();
            }
        }

        /// <summary>
        /// Uses the answer taken from the open workbook when there is one. Otherwise it saves a
        /// copy to a temporary path, inspects that file, and deletes the copy in finally whether
        /// the check succeeds or fails. A failed check is traced and treated as not recognised.
        /// </summary>
        private bool IsPenguinWorkbook(Excel.Workbook workbook)
        {
            var openWorkbookResult = IsPenguinWorkbookOpenInExcel(workbook);
            if (openWorkbookResult.HasValue)
            {
                return openWorkbookResult.Value;
            }

            var tempPath = SaveWorkbookCopy(workbook);
            try
            {
                var result = ExcelImporter.IsPenguinWorkbook(tempPath);
                WriteTrace("IsPenguinWorkbook(copy)=" + result + " Copy=" + tempPath);
                return result;
            }
            catch (Exception ex)
            {
                WriteTrace("IsPenguinWorkbook failed: " + ex.GetType().Name + " " + ex.Message);
                return false;
            }
            finally
            {
                DeleteQuietly(tempPath);
            }
        }
    }
}
