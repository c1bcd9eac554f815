/*
 * Shows a fixed-size progress window with a message, a progress bar and an optional Cancel button.
 * Report can be called from any thread: it re-posts itself to the UI thread, updates the message,
 * and switches the bar from a marquee to a continuous bar the first time a report carries a
 * percentage. Cancel sets CancellationRequested and raises CancelRequested but leaves the window
 * open. Closing is done through CloseForCompletion.
 */
using System;
using System.Windows.Forms;
using ObbeRa;

namespace ObbeRa.ExcelAddIn
{
    internal sealed class ProgressDialog : Form
    {
        private readonly Label messageLabel = new Label();
        private readonly ProgressBar progressBar = new ProgressBar();
        private readonly Button cancelButton = new Button();

        public ProgressDialog(string title, string message, bool canCancel = true)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            // Without a control box the title bar shows no close button, so the window closes
            // through CloseForCompletion.
            ControlBox = false;
            Width = 520;
            Height = 150;

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 1,
                Padding = new Padding(16)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            messageLabel.Text = message;
            messageLabel.Dock = DockStyle.Fill;
            messageLabel.AutoEllipsis = true;

            progressBar.Dock = DockStyle.Fill;
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 30;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft
            };
            cancelButton.Text = "Cancel";
            cancelButton.Width = 90;
            cancelButton.Visible = canCancel;
            cancelButton.Click += (_, __) =>
            {
                // Disabling the button first blocks a second click, so CancelRequested is raised
                // at most once per dialog.
                cancelButton.Enabled = false;
                messageLabel.Text = "Canceling...";
                CancellationRequested = true;
                CancelRequested?.Invoke(this, EventArgs.Empty);
            };
            buttons.Controls.Add(cancelButton);

            layout.Controls.Add(messageLabel, 0, 0);
            layout.Controls.Add(progressBar, 0, 1);
            layout.Controls.Add(buttons, 0, 2);
            Controls.Add(layout);
        }

        public event EventHandler CancelRequested;

        /// <summary>
        /// Set once Cancel is clicked; read from worker threads to drop late progress reports.
        /// </summary>
        public bool CancellationRequested { get; private set; }

        /// <summary>
        /// Closes the dialog once its work has finished; a dialog already disposed is left alone.
        /// </summary>
        public void CloseForCompletion()
        {
            if (!IsDisposed)
            {
                Close();
            }
        }

        /// <summary>
        /// Keeps a shown dialog in front of Excel while its work is still running.
        /// </summary>
        public void KeepVisible()
        {
            if (!IsDisposed && Visible)
            {
                BringToFront();
            }
        }

        public void Report(PenguinProgress progress)
        {
            // Reports that arrive after disposal are dropped, both here and when a re-posted call
            // runs later.
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                // BeginInvoke posts without waiting, so the worker thread is not blocked. The
                // posted call re-enters Report on the UI thread, where InvokeRequired is false.
                BeginInvoke(new Action(() => Report(progress)));
                return;
            }

            // A blank Message falls back to Phase. If the result is empty text, the label keeps
            // its previous message.
            var message = string.IsNullOrWhiteSpace(progress.Message) ? progress.Phase : progress.Message;
            if (message.Length > 0)
            {
                messageLabel.Text = message;
            }

            if (progress.Percentage.HasValue)
            {
                // The first percentage turns the marquee into a continuous bar for the rest of the
                // dialog's life. The value is clamped to the bar's range, so with the default 0 to
                // 100 a report of 130 shows 100 and -5 shows 0.
                progressBar.Style = ProgressBarStyle.Continuous;
                progressBar.MarqueeAnimationSpeed = 0;
                progressBar.Value = Math.Max(progressBar.Minimum, Math.Min(progressBar.Maximum, progress.Percentage.Value));
            }
        }
    }
}
