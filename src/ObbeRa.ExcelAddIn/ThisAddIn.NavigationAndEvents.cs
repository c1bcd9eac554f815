/*
 * Finds cells in validation tables by row and column codes, moves Excel to a target sheet and
 * address, keeps track of one cancellable operation, creates temporary workbook files, turns
 * import and validation results into plain-text reports, and responds to workbook and sheet
 * events. FindRowByCode and FindColumnByCode both compare cells through CodesEqual, which
 * normalizes each side with NormalizeCoordinateCode. BeginOperation and EndOperation share the
 * activeOperation field, and each source that BeginOperation returns should be passed back to
 * EndOperation. FormatValidationResult adds the output of AppendDiagnostics and then
 * AppendFailures to the same builder. The add-in start-up sequence runs in a fixed order: the
 * constructor, then Initialize, then FinishInitialization.
 */
namespace ObbeRa.ExcelAddIn
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using Microsoft.Office.Interop.Excel;
    using Microsoft.VisualStudio.Tools.Applications.Runtime;
    using Penguin.Importing;
    using ObbeRa;
    using System.Threading;
    using System.Text;
    using System.Windows.Forms;

    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private string currentWorkbookImportMapPath = "";
        private readonly LicenseManager licenseManager = new LicenseManager();

        /// <summary>
        /// Scans the body rows from top to bottom and, within each row, the candidate columns in
        /// order, and returns the first row whose cell matches the code. The result is a 1-based
        /// row number, or 0 when nothing matches. The column that holds the row codes is checked
        /// first, then each column to the left of the first data column.
        /// </summary>
        private static int FindRowByCode(Worksheet sheet, ValidationTableRegion table, string rowCode)
        {
            // If either bound is not positive the table has no body to search. Excel rows start at
            // 1, so 0 can never be a real row and serves as "not found".
            if (table.FirstBodyRow <= 0 || table.LastBodyRow <= 0)
            {
                return 0;
            }

            var candidateColumns = new List<int>();
            // Adding 1 turns the count of row-header columns into the column just after them:
            // RowHeaderColumns = 2 makes column 3 the first candidate. The "> 0" test keeps a
            // negative count from producing a column index below 1.
            if (table.HasRowCodes && table.RowHeaderColumns + 1 > 0)
            {
                candidateColumns.Add(table.RowHeaderColumns + 1);
            }

            // Math.Max makes this loop empty when FirstDataColumn is 0 or 1. With FirstDataColumn
            // = 4, columns 1 to 3 are added after the code column, and the Contains check skips
            // the code column if it is already in the list.
            for (var col = 1; col < Math.Max(table.FirstDataColumn, 1); col++)
            {
                if (!candidateColumns.Contains(col))
                {
                    candidateColumns.Add(col);
                }
            }

            // Rows are the outer loop, so a match in an earlier row wins even if it lies in a
            // later candidate column. Each cell read is a separate COM call, so the cost is rows
            // times candidate columns.
            for (var row = table.FirstBodyRow; row <= table.LastBodyRow; row++)
            {
                foreach (var column in candidateColumns)
                {
                    var value = ((Range)sheet.Cells[row, column]).Value2;
                    if (CodesEqual(value, rowCode))
                    {
                        return row;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the first data column whose header cell matches the code, or 0 if none does.
        /// Header rows are tried in this order: CodeHeaderRow, then LeafHeaderRow, then every
        /// remaining row from the header start down to the row above the body.
        /// </summary>
        private static int FindColumnByCode(Worksheet sheet, ValidationTableRegion table, string columnCode)
        {
            if (table.FirstDataColumn <= 0 || table.LastDataColumn <= 0)
            {
                return 0;
            }

            var candidateRows = new List<int>();
            if (table.CodeHeaderRow > 0)
            {
                candidateRows.Add(table.CodeHeaderRow);
            }

            if (table.LeafHeaderRow > 0 && !candidateRows.Contains(table.LeafHeaderRow))
            {
                candidateRows.Add(table.LeafHeaderRow);
            }

            // If HeaderRow is not set, the header start falls back to the first candidate row.
            // With no candidates at all it becomes 0 and the range step is skipped. Example:
            // CodeHeaderRow 5, LeafHeaderRow 6, HeaderRow 3 and FirstBodyRow 7 give the search
            // order 5, 6, 3, 4.
            var firstHeader = table.HeaderRow > 0 ? table.HeaderRow : candidateRows.FirstOrDefault(r => r > 0);
            var lastHeader = table.FirstBodyRow > 1 ? table.FirstBodyRow - 1 : firstHeader;
            // If the header start lies at or below the body start, the range would run backwards,
            // so it is skipped. For example, HeaderRow 8 with FirstBodyRow 7 gives lastHeader 6.
            if (firstHeader > 0 && lastHeader >= firstHeader)
            {
                for (var row = firstHeader; row <= lastHeader; row++)
                {
                    if (!candidateRows.Contains(row))
                    {
                        candidateRows.Add(row);
                    }
                }
            }

            // Candidate rows come first in the priority order, and within a row the leftmost
            // matching data column is returned.
            foreach (var candidateRow in candidateRows.Where(r => r > 0))
            {
                for (var column = table.FirstDataColumn; column <= table.LastDataColumn; column++)
                {
                    var value = ((Range)sheet.Cells[candidateRow, column]).Value2;
                    if (CodesEqual(value, columnCode))
                    {
                        return column;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Turns the cell value into an invariant-culture string, so a numeric Value2 of 10.0
        /// becomes "10", and normalizes both sides. A blank on either side never matches. After
        /// that it tries a case-insensitive text match, then a numeric match. For example, "R0010"
        /// and "10" both reduce to digits that parse to 10, so they are equal.
        /// </summary>
        private static bool CodesEqual(object value, string expectedCode)
        {
            var actual = NormalizeCoordinateCode(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "");
            var expected = NormalizeCoordinateCode(expectedCode);
            if (actual.Length == 0 || expected.Length == 0)
            {
                return false;
            }

            if (actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // NumberStyles.None accepts digits only, with no sign, spaces, decimal point or group
            // separators. So "-3" or "10.5" can only match by exact text, and a digit string too
            // large for long also fails to parse here.
            return long.TryParse(actual, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var actualInt)
                && long.TryParse(expected, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var expectedInt)
                && actualInt == expectedInt;
        }

        /// <summary>
        /// Trims the value, then removes one leading r, R, c or C, but only when at least one
        /// character follows and all the following characters are digits. "R010" becomes "010" and
        /// "c7" becomes "7", while "R" and "RX1" stay as they are. Both letters are accepted for
        /// both row and column searches. The input must not be null, because Trim is called on it.
        /// </summary>
        private static string NormalizeCoordinateCode(string value)
        {
            var normalized = value.Trim();
            if (normalized.Length > 1 &&
                (normalized[0] == 'r' || normalized[0] == 'R' || normalized[0] == 'c' || normalized[0] == 'C') &&
                normalized.Skip(1).All(char.IsDigit))
            {
                return normalized.Substring(1);
            }

            return normalized;
        }

        /// <summary>
        /// Always works on the active workbook, not on a workbook named in the target. With no
        /// active workbook it does nothing. A missing sheet is reported in a message box. Any COM
        /// error, such as an address Excel cannot parse, is shown to the user instead of being
        /// thrown back into the caller.
        /// </summary>
        private void NavigateToTarget(ValidationNavigationTarget target)
        {
            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null)
                {
                    return;
                }

                Worksheet sheet = FindWorksheet(workbook, target.SheetName);
                if (sheet == null)
                {
                    MessageBox.Show(
                        "Could not locate sheet " + target.SheetName + " in the active workbook.",
                        "ObbeRa",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                sheet.Activate();
                var range = sheet.Range[target.Address];
                // With its second argument set to true, Goto scrolls the window so that the
                // upper-left corner of the range appears at the upper-left of the window.
                Application.Goto(range, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Excel's name indexer throws when no sheet has the given name. The catch block then walks
        /// the 1-based Worksheets collection and compares names ignoring case. It returns null only
        /// when neither step finds the sheet.
        /// </summary>
        private static Worksheet FindWorksheet(Workbook workbook, string sheetName)
        {
            try
            {
                return (Worksheet)workbook.Worksheets[sheetName];
            }
            catch
            {
                var sheets = workbook.Worksheets;
                for (var i = 1; i <= sheets.Count; i++)
                {
                    var sheet = (Worksheet)sheets[i];
                    if ((sheet.Name ?? "").Equals(sheetName, StringComparison.OrdinalIgnoreCase))
                    {
                        return sheet;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Cancels and disposes any earlier source before replacing it, so only one operation is
        /// tracked at a time. Starting a new operation signals the older operation's token. A
        /// caller still holding the old source must treat it as disposed.
        /// </summary>
        private CancellationTokenSource BeginOperation()
        {
            this.activeOperation?.Cancel();
            this.activeOperation?.Dispose();
            this.activeOperation = new CancellationTokenSource();
            return this.activeOperation;
        }

        /// <summary>
        /// Clears the field only when it still holds this very source. An operation that was
        /// replaced and finishes late therefore leaves the newer operation's source in place.
        /// </summary>
        private void EndOperation(CancellationTokenSource cancellation)
        {
            if (this.activeOperation == cancellation)
            {
                this.activeOperation = null;
            }
        }

        /// <summary>
        /// Writes a copy of the workbook to an "ObbeRa" folder under the temp path, using a random
        /// 32-character hexadecimal name (Guid format "N"). It keeps the workbook's own extension
        /// so the file format matches, or uses .xlsx when the name has none, as with an unsaved
        /// "Book1". SaveCopyAs leaves the open workbook's path unchanged. The caller owns the new
        /// file and can remove it with DeleteQuietly.
        /// </summary>
        private static string SaveWorkbookCopy(Workbook workbook)
        {
            var directory = Path.Combine(Path.GetTempPath(), "ObbeRa");
            Directory.CreateDirectory(directory);
            var extension = Path.GetExtension(workbook.Name);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".xlsx";
            }

            var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
            workbook.SaveCopyAs(path);
            return path;
        }

        /// <summary>
        /// Only builds a unique path in the same temp folder and creates no file. The extension is
        /// normalized first: "xlsm" becomes ".xlsm", and a blank or null extension becomes ".xlsx".
        /// </summary>
        private static string CreateTempWorkbookPath(string extension)
        {
            var directory = Path.Combine(Path.GetTempPath(), "ObbeRa");
            Directory.CreateDirectory(directory);
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = ".xlsx";
            }

            if (!extension.StartsWith(".", StringComparison.Ordinal))
            {
                extension = "." + extension;
            }

            return Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Reading FullName over COM can throw, so any failure becomes an empty string. For a
        /// workbook that has never been saved, FullName is only the bare name.
        /// </summary>
        private static string FullWorkbookPath(Workbook workbook)
        {
            try
            {
                return workbook.FullName ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the folder of the saved file. If the file does not exist on disk, as with the
        /// bare name of an unsaved workbook, it falls back to the user's Documents folder
        /// (SpecialFolder.Personal).
        /// </summary>
        private static string WorkbookDirectory(Workbook workbook)
        {
            var full = FullWorkbookPath(workbook);
            if (full.Length > 0 && File.Exists(full))
            {
                return Path.GetDirectoryName(full) ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            return Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        }

        /// <summary>
        /// Produces "Key: value" lines. The cast to long cuts elapsed time to whole milliseconds,
        /// so 1234.9 ms is shown as 1234.
        /// </summary>
        private static string FormatImportResult(ImportResult result)
        {
            var output = new StringBuilder();
            output.AppendLine("OutputPath: " + result.OutputPath);
            output.AppendLine("FactsWritten: " + result.FactsWritten);
            output.AppendLine("ElapsedMs: " + (long)result.Elapsed.TotalMilliseconds);
            AppendDiagnostics(output, result.Diagnostics);
            return output.ToString();
        }

        /// <summary>
        /// Writes an import block, a blank line, and a validation block indented by two spaces,
        /// then a blank line, then the diagnostics and the unsatisfied-rule listing. The status
        /// text comes from the Valid flag alone.
        /// </summary>
        private static string FormatValidationResult(ImportResult import, ValidationResult validation)
        {
            var output = new StringBuilder();
            output.AppendLine("Import");
            output.AppendLine("  FactsWritten: " + import.FactsWritten);
            output.AppendLine("  ElapsedMs: " + (long)import.Elapsed.TotalMilliseconds);
            output.AppendLine();
            output.AppendLine("Validation");
            output.AppendLine("  Status: " + (validation.Valid ? "VALID" : "INVALID"));
            output.AppendLine("  Taxonomy: " + validation.Metadata.Taxonomy);
            output.AppendLine("  EntrypointName: " + validation.Metadata.EntrypointName);
            output.AppendLine("  ReferenceDate: " + validation.Metadata.ReferenceDate);
            output.AppendLine("  Identifier: " + validation.Metadata.Identifier);
            output.AppendLine("  Contexts: " + validation.Stats.Contexts);
            output.AppendLine("  Units: " + validation.Stats.Units);
            output.AppendLine("  Facts: " + validation.Stats.Facts);
            output.AppendLine("  FilingIndicators: " + validation.Stats.FilingIndicators);
            output.AppendLine("  ProcessedRules: " + validation.Formula.ProcessedRules);
            output.AppendLine("  SatisfiedRules: " + validation.Formula.SatisfiedRules);
            output.AppendLine("  UnsatisfiedRules: " + validation.Formula.UnsatisfiedRules);
            output.AppendLine("  ElapsedMs: " + (long)validation.Elapsed.TotalMilliseconds);
            output.AppendLine();
            AppendDiagnostics(output, validation.Diagnostics);
            AppendFailures(output, validation);
            return output.ToString();
        }

        /// <summary>
        /// Calls ToList once so the sequence is enumerated only a single time, both for the count
        /// and for the loop. An empty sequence prints a single "Diagnostics: none" line.
        /// </summary>
        private static void AppendDiagnostics(StringBuilder builder, IEnumerable<Diagnostic> diagnostics)
        {
            var items = diagnostics.ToList();
            if (items.Count == 0)
            {
                builder.AppendLine("Diagnostics: none");
                return;
            }

            builder.AppendLine("Diagnostics");
            foreach (var diagnostic in items)
            {
                builder.Append("  ");
                builder.Append(diagnostic.Severity.ToDisplayString());
                builder.Append(' ');
                builder.Append(diagnostic.Code);
                builder.Append(": ");
                builder.Append(diagnostic.Message);
                if (diagnostic.Line != 0)
                {
                    builder.Append(" (");
                    builder.Append(diagnostic.File);
                    builder.Append(':');
                    builder.Append(diagnostic.Line);
                    if (diagnostic.Column != 0)
                    {
                        builder.Append(':');
                        builder.Append(diagnostic.Column);
                    }

                    builder.Append(')');
                }

                builder.AppendLine();
            }
        }

        /// <summary>
        /// Adds nothing at all, not even a heading, when there are no unsatisfied rules. Otherwise
        /// it prints one heading per severity, table and rule, followed by at most 10 failures and
        /// a count of the rest. For example, 13 failures show 10 entries and then "... 3 more".
        /// </summary>
        private static void AppendFailures(StringBuilder builder, ValidationResult validation)
        {
            if (validation.Formula.Unsatisfied.Count == 0)
            {
                return;
            }

            builder.AppendLine();
            builder.AppendLine("Unsatisfied Formula Rules");
            // The anonymous-type key compares by value across all three properties. Groups are
            // sorted by descending severity, using the enum's own ordering, and then by table and
            // rule with ordinal string comparison.
            foreach (var group in validation.Formula.Unsatisfied
                .GroupBy(f => new { f.Severity, f.Table, f.Rule })
                .OrderByDescending(g => g.Key.Severity)
                .ThenBy(g => g.Key.Table, StringComparer.Ordinal)
                .ThenBy(g => g.Key.Rule, StringComparer.Ordinal))
            {
                builder.AppendLine("  " + group.Key.Severity.ToTitleString() + " " + group.Key.Table + " " + group.Key.Rule);
                foreach (var failure in group.Take(10))
                {
                    if (failure.Cells.Count > 0)
                    {
                        builder.AppendLine("    Cells: " + string.Join(", ", failure.Cells));
                    }

                    if (failure.Message.Length > 0)
                    {
                        builder.AppendLine("    " + failure.Message);
                    }
                }

                if (group.Count() > 10)
                {
                    builder.AppendLine("    ... " + (group.Count() - 10) + " more");
                }
            }
        }

        /// <summary>
        /// All exceptions are swallowed, for example when the file is still locked, so that cleanup
        /// cannot hide the main result. An empty path is skipped. A null path throws inside the try
        /// block, so it is ignored as well.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (path.Length > 0 && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sheet visibility is enforced before the state refresh. OnWorkbookActivate below does the
        /// same in the same order.
        /// </summary>
        private void OnWorkbookOpen(Workbook wb)
        {
            EnforcePenguinWorkbookSheetVisibilityIfNeeded(wb);
            RefreshActiveWorkbookState();
        }

        private void OnWorkbookActivate(Workbook wb)
        {
            EnforcePenguinWorkbookSheetVisibilityIfNeeded(wb);
            RefreshActiveWorkbookState();
        }

        /// <summary>
        /// The cancel flag is left untouched, so the save always goes ahead.
        /// </summary>
        private void OnWorkbookBeforeSave(Workbook wb, bool saveAsUi, ref bool cancel)
        {
            RefreshActiveWorkbookState();
        }

        /// <summary>
        /// Refreshing after the save picks up the workbook as it stands once the save has finished.
        /// </summary>
        private void OnWorkbookAfterSave(Workbook wb, bool success)
        {
            RefreshActiveWorkbookState();
        }

        /// <summary>
        /// Only when no Penguin workbook is active and the activated sheet is a worksheet whose
        /// parent is a workbook are the ribbon flags recomputed. A chart sheet fails the "is
        /// Worksheet" test. Both template insertion and XBRL import are enabled only for an
        /// effectively blank workbook. In this branch the side pane is not updated.
        /// </summary>
        private void OnSheetActivate(object sh)
        {
            if (!IsPenguinWorkbookActive && sh is Worksheet worksheet && worksheet.Parent is Workbook workbook)
            {
                var blank = IsWorkbookEffectivelyBlank(workbook);
                CanInsertExcelTemplateIntoActiveWorkbook = blank;
                CanImportXbrlIntoActiveWorkbook = blank;
                try
                {
                    // Any failure from the ribbon refresh is ignored so that activating the sheet
                    // is not interrupted.
                    Globals.Ribbons.PenguinRibbon.Refresh();
                }
                catch
                {
                }
            }
            else
            {
                UpdateSidePaneContext();
            }
        }

        /// <summary>
        /// Runs on every selection change, including single arrow-key moves, so
        /// UpdateSidePaneContext runs just as often.
        /// </summary>
        private void OnSheetSelectionChange(object sh, Range target)
        {
            UpdateSidePaneContext();
        }

        #region VSTO generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        public ThisAddIn(global::Microsoft.Office.Tools.Excel.ApplicationFactory factory, global::System.IServiceProvider serviceProvider)
            : base(factory, serviceProvider, "AddIn", "ThisAddIn")
        {
            // The factory is stored before anything else because InitializeControls reads it back
            // from Globals.
            Globals.Factory = factory;
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void Initialize()
        {
            // Application and Globals.ThisAddIn are set before the cached data, controls and
            // components are initialized, so those steps can rely on them.
            base.Initialize();
            this.Application = this.GetHostItem<global::Microsoft.Office.Interop.Excel.Application>(typeof(global::Microsoft.Office.Interop.Excel.Application), "Application");
            Globals.ThisAddIn = this;
            System.Windows.Forms.Application.EnableVisualStyles();
            this.InitializeCachedData();
            this.InitializeControls();
            this.InitializeComponents();
            this.InitializeData();
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void FinishInitialization()
        {
            // Custom start-up wiring in InternalStartup runs before OnStartup.
            this.InternalStartup();
            this.OnStartup();
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override void InitializeDataBindings()
        {
            // BindToData runs between BeginInitialization and EndInitialization.
            this.BeginInitialization();
            this.BindToData();
            this.EndInitialization();
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeCachedData()
        {
            // With no data host there is nothing to restore. Cached values are filled only when
            // the host reports that its cache is initialized.
            if ((this.DataHost == null))
            {
                return;
            }
            if (this.DataHost.IsCacheInitialized)
            {
                this.DataHost.FillCachedData(this);
            }
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeData()
        {
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void BindToData()
        {
        }
        
        /// <summary>
        /// This method, StopCaching and IsCached pass straight through to DataHost without a null
        /// check, so they need a non-null DataHost.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StartCaching(string memberName)
        {
            this.DataHost.StartCaching(this, memberName);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private void StopCaching(string memberName)
        {
            this.DataHost.StopCaching(this, memberName);
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool IsCached(string memberName)
        {
            return this.DataHost.IsCached(this, memberName);
        }

        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void BeginInitialization()
        {
            this.BeginInit();
            this.CustomTaskPanes.BeginInit();
            this.VstoSmartTags.BeginInit();
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void EndInitialization()
        {
            // Ends initialization in the reverse order of BeginInitialization.
            this.VstoSmartTags.EndInit();
            this.CustomTaskPanes.EndInit();
            this.EndInit();
        }
        
        [global::System.Diagnostics.DebuggerNonUserCode()]
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeControls()
        {
            // Must run after the constructor has stored the factory in Globals.Factory.
            this.CustomTaskPanes = Globals.Factory.CreateCustomTaskPaneCollection(null, null, "CustomTaskPanes", "CustomTaskPanes", this);
            this.VstoSmartTags = Globals.Factory.CreateSmartTagCollection(null, null, "VstoSmartTags", "VstoSmartTags", this);
        }
        
        /// <summary>
        /// Type.Missing is the value passed for optional COM arguments that are left out.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        private object missing = global::System.Type.Missing;
        
        #endregion
    }
}
