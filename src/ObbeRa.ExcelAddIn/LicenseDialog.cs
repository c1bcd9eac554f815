/*
 * Builds a fixed-size dialog in which each button runs one licence operation of LicenseManager
 * through RunLicenseAction. That method disables the action buttons, shows any exception as a
 * warning and then redraws the status. ShowStatus reads the cached status synchronously from
 * LicenseManager.CurrentStatus. It runs at the end of the constructor and in the finally block
 * after each action, so the label and the Remove button show the state left by the last call.
 * Activate sends the trimmed key text, Remove warns when the removal is refused, and Purchase
 * opens the purchase page without awaiting anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObbeRa.ExcelAddIn
{
    /// <summary>
    /// Shows the cached licence status and lets the user activate a key, refresh the status from
    /// the licence server, remove the licence from this computer or open the purchase page. Every
    /// server call can fail; the error is shown and the dialog stays open.
    /// </summary>
    internal sealed class LicenseDialog : Form
    {
        /// <summary>
        /// Shared by every handler: each action and each status read goes through this one
        /// instance.
        /// </summary>
        private readonly LicenseManager licenseManager;
        private readonly Label statusLabel = new Label();
        private readonly TextBox keyBox = new TextBox();
        private readonly Button activateButton = new Button();
        private readonly Button refreshButton = new Button();
        private readonly Button removeButton = new Button();
        private readonly Button purchaseButton = new Button();
        private readonly Button closeButton = new Button();

        public LicenseDialog(LicenseManager licenseManager)
        {
            this.licenseManager = licenseManager;
            Text = "ObbeRa License";
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(520, 290);

            // The status label gets the height left after the 36-pixel key row and the 42-pixel
            // button row. The key box stretches between the two 100-pixel columns that hold its
            // label and the Activate button.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 3,
                ColumnCount = 3,
                Padding = new Padding(16)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f));

            statusLabel.Dock = DockStyle.Fill;
            // AutoEllipsis cuts off status text that does not fit the fixed client size.
            statusLabel.AutoEllipsis = true;
            layout.Controls.Add(statusLabel, 0, 0);
            layout.SetColumnSpan(statusLabel, 3);

            layout.Controls.Add(new Label { Text = "License key", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            keyBox.Dock = DockStyle.Fill;
            layout.Controls.Add(keyBox, 1, 1);
            activateButton.Text = "Activate";
            activateButton.Dock = DockStyle.Fill;
            layout.Controls.Add(activateButton, 2, 1);

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            ConfigureButton(closeButton, "Close");
            ConfigureButton(purchaseButton, "Purchase");
            ConfigureButton(removeButton, "Remove");
            ConfigureButton(refreshButton, "Refresh");
            // With RightToLeft flow the first control added sits at the right edge, so the buttons
            // read Refresh, Remove, Purchase, Close from left to right.
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(purchaseButton);
            buttons.Controls.Add(removeButton);
            buttons.Controls.Add(refreshButton);
            layout.Controls.Add(buttons, 0, 2);
            layout.SetColumnSpan(buttons, 3);
            Controls.Add(layout);

            // The handler awaits RunLicenseAction, so a failure of the licence call is reported by
            // that method's catch.
            activateButton.Click += async (_, __) => await RunLicenseAction(async () =>
            {
                var status = await licenseManager.Activate(keyBox.Text.Trim());
                // An inactive result is not an exception, so its message is shown here; the status
                // is still redrawn afterwards.
                if (!status.IsActive)
                {
                    MessageBox.Show(this, status.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            refreshButton.Click += async (_, __) => await RunLicenseAction(() => licenseManager.RefreshStatus());
            removeButton.Click += async (_, __) => await RunLicenseAction(async () =>
            {
                // The server keeps the licence active when it refuses the deactivation, so the
                // local licence stays too.
                if (!await licenseManager.RemoveLocalLicense())
                {
                    MessageBox.Show(this, "The license server did not accept the removal. The license stays on this computer.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            });
            // Opening the page is routed through RunLicenseAction so that a failure to start it is
            // shown as a warning like any other action.
            purchaseButton.Click += async (_, __) => await RunLicenseAction(() =>
            {
                LicenseManager.OpenPurchasePage();
                return Task.CompletedTask;
            });
            closeButton.Click += (_, __) => Close();
            // Enter presses Activate and Escape presses Close.
            AcceptButton = activateButton;
            CancelButton = closeButton;
            // Fills the label before the dialog is first shown.
            ShowStatus();
        }

        private static void ConfigureButton(Button button, string text)
        {
            button.Text = text;
            button.Width = 90;
        }

        /// <summary>
        /// The buttons are disabled while a call runs, and the status is read again afterwards
        /// whether the call succeeded or not.
        /// </summary>
        private async Task RunLicenseAction(Func<Task> action)
        {
            // Close is not in this list, so the dialog can still be closed while a call runs.
            activateButton.Enabled = refreshButton.Enabled = removeButton.Enabled = purchaseButton.Enabled = false;
            Cursor = Cursors.WaitCursor;
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Cursor = Cursors.Default;
                // Remove is left out here because ShowStatus sets it from HasLicense.
                activateButton.Enabled = refreshButton.Enabled = purchaseButton.Enabled = true;
                ShowStatus();
            }
        }

        private void ShowStatus()
        {
            var status = licenseManager.CurrentStatus();
            // Each later line is added only when its value is non-empty or present, so a status
            // with only a message gives a single line.
            var lines = new List<string> { "Status: " + status.Message };
            if (status.PlanCode.Length > 0)
            {
                lines.Add("Plan: " + status.PlanCode);
            }
            // The line appears only when a name or an email exists; a company alone does not show
            // it. Empty parts are dropped from the join, so a name and a company with no email
            // give "Licensed to: name, company".
            if (status.CustomerName.Length > 0 || status.CustomerEmail.Length > 0)
            {
                lines.Add("Licensed to: " + string.Join(", ", new[] { status.CustomerName, status.CustomerEmail, status.CustomerCompany }.Where(value => value.Length > 0)));
            }
            if (status.ValidUntil.HasValue)
            {
                // The invariant culture and fixed pattern keep the date format the same whatever
                // the user's locale.
                lines.Add("Valid until: " + status.ValidUntil.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            if (status.NextPaymentAt.HasValue)
            {
                lines.Add("Next payment: " + status.NextPaymentAt.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }

            statusLabel.Text = string.Join(Environment.NewLine, lines);
            // Only a computer that holds a licence has one to remove.
            removeButton.Enabled = licenseManager.HasLicense;
        }
    }
}
