/*
 * Shows the progress and outcome of a workbook operation in a docked pane. It has a bold title, a
 * status line, a summary line and a ValidationResultsView below them. BeginOperation resets the
 * pane and ReportProgress updates the status text. One of CompleteValidation, CompleteImport,
 * Complete, Fail or Cancel then writes the final status and fills or clears the results. Every
 * public update goes through SafeInvoke, so callers on background threads can use it. Navigation
 * requests from the results view are passed on through NavigationRequested with this control as
 * sender.
 */
using System;
using System.Windows.Forms;
using Penguin.Importing;
using ObbeRa;

namespace ObbeRa.ExcelAddIn
{
    public sealed class ResultsPaneControl : UserControl
    {
        public event EventHandler<ValidationNavigationRequestedEventArgs> NavigationRequested;
        private readonly Label titleLabel = new Label();
        private readonly Label statusLabel = new Label();
        private readonly Label summaryLabel = new Label();
        private readonly ValidationResultsView resultsView = new ValidationResultsView();

        public ResultsPaneControl()
        {
            this.Dock = DockStyle.Fill;
            this.BuildUi();
        }

        public void BeginOperation(string workbookName, string status)
        {
            this.SafeInvoke(() =>
            {
                // An empty workbook name falls back to the product title, so the title row is
                // never blank.
                this.titleLabel.Text = workbookName.Length == 0 ? "ObbeRa" : workbookName;
                this.statusLabel.Text = status;
                this.summaryLabel.Text = "Validation results";
                this.resultsView.ClearResults(status);
            });
        }

        public void ReportProgress(ObbeRa.PenguinProgress progress)
        {
            this.SafeInvoke(() =>
            {
                // Falls back to Phase when Message is null or whitespace. For example, Message " "
                // and Phase "Loading" give "Loading". If both are empty, the previous status text
                // stays.
                var message = string.IsNullOrWhiteSpace(progress.Message) ? progress.Phase : progress.Message;
                if (message.Length > 0)
                {
                    this.statusLabel.Text = message;
                }
            });
        }

        public void CompleteValidation(string status, ImportResult import, ValidationResult validation)
        {
            this.SafeInvoke(() =>
            {
                this.FinishProgress(status);
                // The summary reads, for example, "Processed 120 rules, 3 unsatisfied in 1.5 s".
                this.summaryLabel.Text = string.Format("Processed {0} rules, {1} unsatisfied in {2}",
                    validation.Formula.ProcessedRules,
                    validation.Formula.UnsatisfiedRules,
                    FormatElapsed(validation.Elapsed));
                // Results go in first, then import diagnostics, then validation diagnostics.
                // ScrollToTop runs last, after all entries are added.
                this.resultsView.ShowValidationResult(validation);
                this.resultsView.AddDiagnostics(import.Diagnostics, "Import diagnostics");
                this.resultsView.AddDiagnostics(validation.Diagnostics, "Validation diagnostics");
                this.resultsView.ScrollToTop();
            });
        }

        public void CompleteImport(string status, ImportResult import)
        {
            this.SafeInvoke(() =>
            {
                this.FinishProgress(status);
                // The text depends only on import.Success: true gives "Export completed", false
                // gives "Export failed".
                this.summaryLabel.Text = import.Success ? "Export completed" : "Export failed";
                this.resultsView.ShowImportResult(status, import);
            });
        }

        public void Complete(string status, string details)
        {
            this.SafeInvoke(() =>
            {
                this.FinishProgress(status);
                this.summaryLabel.Text = status;
                this.resultsView.ShowText(status, details);
            });
        }

        public void Fail(string status, Exception exception)
        {
            // Only the exception's Message is shown as details; the stack trace is not displayed.
            this.Complete(status, exception.Message);
        }

        public void Cancel(string status)
        {
            // Unlike the completion methods, this sets the summary to the status and empties the
            // results view.
            this.SafeInvoke(() =>
            {
                this.statusLabel.Text = status;
                this.summaryLabel.Text = status;
                this.resultsView.ClearResults(status);
            });
        }

        private void BuildUi()
        {
            // Four stacked rows: title, status, summary, then the results view, which takes all
            // remaining height.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            this.titleLabel.Dock = DockStyle.Fill;
            // The bold font is derived from the control's own Font, so it follows the inherited
            // font size.
            this.titleLabel.Font = new System.Drawing.Font(this.Font, System.Drawing.FontStyle.Bold);
            this.titleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.statusLabel.Dock = DockStyle.Fill;
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.summaryLabel.Dock = DockStyle.Fill;
            this.summaryLabel.AutoEllipsis = true;
            this.summaryLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.resultsView.Dock = DockStyle.Fill;
            // Re-raises the view's event so subscribers need only this control.
            this.resultsView.NavigationRequested += (_, e) => this.NavigationRequested?.Invoke(this, e);

            root.Controls.Add(this.titleLabel, 0, 0);
            root.Controls.Add(this.statusLabel, 0, 1);
            root.Controls.Add(this.summaryLabel, 0, 2);
            root.Controls.Add(this.resultsView, 0, 3);

            this.Controls.Add(root);
        }

        private void FinishProgress(string status)
        {
            this.statusLabel.Text = status;
        }

        /// <summary>
        /// Skips updates once the control is disposed. From a non-UI thread it queues the action
        /// with BeginInvoke and returns without waiting, so the caller is not blocked. On the UI
        /// thread it runs the action at once.
        /// </summary>
        private void SafeInvoke(System.Action action)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(action);
                return;
            }

            action();
        }

        /// <summary>
        /// Values of one second or more show up to three decimals, for example 1.23456 s gives
        /// "1.235 s". Shorter values show whole milliseconds, for example 0.4567 s gives "457 ms".
        /// 999.6 ms rounds to "1000 ms" because the branch tests seconds before rounding.
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalSeconds >= 1)
            {
                return string.Format("{0:0.###} s", elapsed.TotalSeconds);
            }

            return string.Format("{0:0} ms", elapsed.TotalMilliseconds);
        }
    }

    /// <summary>
    /// Immutable payload carrying the three strings supplied by the results view.
    /// </summary>
    public sealed class ValidationNavigationRequestedEventArgs : EventArgs
    {
        public ValidationNavigationRequestedEventArgs(string token, string tableCode, string cellToken)
        {
            Token = token;
            TableCode = tableCode;
            CellToken = cellToken;
        }

        public string Token { get; }
        public string TableCode { get; }
        public string CellToken { get; }
    }
}
