/*
 * Collects a name, an email and a company in a modal form; the caller reads the three properties
 * after ShowDialog returns OK. OK and Cancel close the form only through their DialogResult
 * values, and the values are returned trimmed and as typed, even when empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObbeRa.ExcelAddIn
{
    /// <summary>
    /// Asks for the name, email and company that the licence server needs to start a trial.
    /// </summary>
    internal sealed class TrialStartDialog : Form
    {
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox emailBox = new TextBox();
        private readonly TextBox companyBox = new TextBox();

        public TrialStartDialog()
        {
            Text = "Start ObbeRa Trial";
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(430, 200);

            // Four rows: AddField adds a 32-pixel style for each of the three field rows, then one
            // percentage row holds the buttons.
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 2,
                Padding = new Padding(16)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            AddField(layout, 0, "Name", nameBox);
            AddField(layout, 1, "Email", emailBox);
            AddField(layout, 2, "Company", companyBox);
            // Row styles apply by index, so this style belongs to row 3 only because AddField has
            // already added the styles for rows 0 to 2.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false
            };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = 86 };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 86 };
            // With RightToLeft flow, Cancel is added first so it ends up at the right and OK sits
            // to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            layout.Controls.Add(buttons, 0, 3);
            layout.SetColumnSpan(buttons, 2);

            // Enter presses OK and Escape presses Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            Controls.Add(layout);
        }

        /// <summary>
        /// Read after the dialog closes; surrounding whitespace is removed on each read.
        /// </summary>
        public string CustomerName => nameBox.Text.Trim();
        public string CustomerEmail => emailBox.Text.Trim();
        public string CustomerCompany => companyBox.Text.Trim();

        /// <summary>
        /// Each call appends one row style, so the calls must be made in row order, before any
        /// other row style is added.
        /// </summary>
        private static void AddField(TableLayoutPanel layout, int row, string label, TextBox box)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            layout.Controls.Add(new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            box.Dock = DockStyle.Fill;
            layout.Controls.Add(box, 1, row);
        }
    }
}
