// Stands in for Excel itself: opens the workbook named on the command line (or a blank one),
// loads the add-in the way the VSTO runtime does, shows its ribbon tab as buttons, docks its task
// panes, shows the active sheet in a grid with its sheet tabs, and passes the user's edits,
// selections and saves to the workbook, which raises Excel's events.
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Tools.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using ObbeRa.ExcelAddIn;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelHost;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.Run(new HostForm(args.FirstOrDefault()));
    }
}

/// <summary>Hands the host's items to the add-in, as the runtime's service provider does.</summary>
internal sealed class HostServices(Excel.Application application) : IServiceProvider
{
    public object GetService(Type serviceType) => serviceType == typeof(Excel.Application) ? application : null;
}

internal sealed class HostForm : Form
{
    private readonly string workbookPath;
    private readonly FlowLayoutPanel ribbon = new() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(4) };
    private readonly Panel sheetArea = new() { Dock = DockStyle.Fill };
    private readonly DataGridView grid = new() { Dock = DockStyle.Fill, VirtualMode = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersWidth = 60 };
    private readonly FlowLayoutPanel sheetTabs = new() { Dock = DockStyle.Bottom, AutoSize = true };
    /// <summary>
    /// Ribbon state and the workbook are re-read on this timer, so a change the add-in makes
    /// appears up to a quarter second later, where Excel updates its window at once.
    /// </summary>
    private readonly System.Windows.Forms.Timer refresh = new() { Interval = 250 };
    private readonly Dictionary<RibbonButton, Button> buttons = [];
    private Excel.Application excel;
    private IEntryPoint addIn;
    private Excel.Worksheet shownSheet;
    private string shownTabs = "";
    private bool updatingGrid;

    public HostForm(string workbookPath)
    {
        this.workbookPath = workbookPath;
        Text = "Excel (stand-in)";
        Bounds = Screen.PrimaryScreen.WorkingArea;
        var menu = new MenuStrip { Dock = DockStyle.Top };
        var file = new ToolStripMenuItem("File");
        file.DropDownItems.Add(new ToolStripMenuItem("Save", null, (_, _) => Save(), Keys.Control | Keys.S));
        menu.Items.Add(file);
        sheetArea.Controls.Add(grid);
        sheetArea.Controls.Add(sheetTabs);
        // Added last, the menu and then the ribbon dock first, at the top.
        Controls.Add(sheetArea);
        Controls.Add(ribbon);
        Controls.Add(menu);
        MainMenuStrip = menu;
        // A job may delete the shown sheet, or close its workbook, before the next sync: until
        // then the grid shows nothing rather than read a sheet that is gone.
        grid.CellValueNeeded += (_, e) => e.Value = shownSheet == (object)excel.ActiveWorkbook?.ActiveSheet ? Convert.ToString(Cell(e.RowIndex, e.ColumnIndex).Value2, CultureInfo.InvariantCulture) : null;
        grid.CellValuePushed += (_, e) => Cell(e.RowIndex, e.ColumnIndex).Value2 = Typed(Convert.ToString(e.Value, CultureInfo.InvariantCulture) ?? "");
        grid.SelectionChanged += (_, _) => SelectFromGrid();
        grid.RowPostPaint += (_, e) => TextRenderer.DrawText(e.Graphics, (e.RowIndex + 1).ToString(CultureInfo.InvariantCulture), grid.Font, new Rectangle(e.RowBounds.X, e.RowBounds.Y, grid.RowHeadersWidth, e.RowBounds.Height), Color.Black);
        refresh.Tick += (_, _) => Sync();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        excel = new Excel.Application(Handle.ToInt32());
        // As the runtime loads an add-in: constructed with its factory and the host's services,
        // then initialized, which raises Startup.
        var thisAddIn = new ThisAddIn(new ApplicationFactory(sheetArea), new HostServices(excel));
        addIn = thisAddIn;
        addIn.Initialize();
        addIn.InitializeDataBindings();
        addIn.FinishInitialization();
        var penguinRibbon = new PenguinRibbon();
        ShowRibbon(penguinRibbon);
        penguinRibbon.PerformLoad();
        // Excel opens the workbook after its add-ins have loaded, so they see it open.
        if (workbookPath != null) excel.Workbooks.Open(workbookPath);
        else excel.Workbooks.Add();
        Sync();
        refresh.Start();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        refresh.Stop();
        addIn?.OnShutdown();
        base.OnFormClosed(e);
    }

    private void ShowRibbon(RibbonBase ribbonBase)
    {
        foreach (var tab in ribbonBase.Tabs)
        {
            ribbon.Controls.Add(new Label { Text = tab.Label, AutoSize = true, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(4, 8, 12, 4) });
            foreach (var group in tab.Groups)
            {
                var items = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Location = new Point(6, 18) };
                AddItems(items, group.Items);
                var box = new GroupBox { Text = group.Label, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                box.Controls.Add(items);
                ribbon.Controls.Add(box);
            }
        }
    }

    private void AddItems(FlowLayoutPanel panel, IEnumerable<RibbonComponent> items)
    {
        foreach (var item in items)
        {
            // Only buttons, boxes and separators get a control here; any other kind of ribbon item
            // is left out, whereas Excel shows every kind.
            switch (item)
            {
                case RibbonButton button:
                    var control = new Button { Text = button.Label, AutoSize = true, MinimumSize = new Size(0, button.ControlSize == RibbonControlSize.RibbonControlSizeLarge ? 60 : 0) };
                    control.Click += (_, _) => button.PerformClick();
                    buttons[button] = control;
                    panel.Controls.Add(control);
                    break;
                case RibbonBox box:
                    var inner = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, FlowDirection = box.BoxStyle == RibbonBoxStyle.Vertical ? FlowDirection.TopDown : FlowDirection.LeftToRight };
                    AddItems(inner, box.Items);
                    panel.Controls.Add(inner);
                    break;
                case RibbonSeparator:
                    panel.Controls.Add(new Label { BorderStyle = BorderStyle.Fixed3D, Width = 2, Height = 60 });
                    break;
            }
        }
    }

    // Brings the window up to date with the add-in's ribbon state and the active workbook.
    private void Sync()
    {
        foreach (var pair in buttons)
        {
            pair.Value.Text = pair.Key.Label;
            pair.Value.Enabled = pair.Key.Enabled;
            pair.Value.Visible = pair.Key.Visible;
        }

        var workbook = excel.ActiveWorkbook;
        var sheet = workbook?.ActiveSheet as Excel.Worksheet;
        Text = (workbook?.Name ?? "") + " - Excel (stand-in)";
        var visibleSheets = workbook == null ? [] : workbook.Worksheets.Cast<Excel.Worksheet>().Where(other => other.Visible == Excel.XlSheetVisibility.xlSheetVisible).ToList();
        var tabs = string.Join("\n", visibleSheets.Select(other => other.Name)) + "\n" + sheet?.Name;
        if (tabs != shownTabs)
        {
            shownTabs = tabs;
            sheetTabs.Controls.Clear();
            foreach (var other in visibleSheets)
            {
                var tab = new Button { Text = other.Name, AutoSize = true, BackColor = other == sheet ? Color.White : SystemColors.Control, Font = other == sheet ? new Font(Font, FontStyle.Bold) : Font };
                tab.Click += (_, _) => other.Activate();
                sheetTabs.Controls.Add(tab);
            }
        }

        // The grid's own selection changes while it is rebuilt and shown are not the user's.
        updatingGrid = true;
        try
        {
            if (sheet != shownSheet)
            {
                shownSheet = sheet;
                grid.RowCount = 0;
                grid.ColumnCount = 0;
            }

            if (sheet == null) return;
            var used = sheet.UsedRange;
            var selection = excel.Selection as Excel.Range;
            // Excel shows all of a sheet's 1,048,576 rows and 16,384 columns; this grid grows only
            // to the used range plus 100 rows and 5 columns, or past the selection, with at least
            // 26 columns, and never shrinks while the same sheet stays shown (used range A1:C10
            // gives 111 rows and 26 columns).
            Fit(Math.Max(used.Row + used.Rows.Count + 100, (selection?.Row ?? 1) + 100), Math.Max(used.Column + used.Columns.Count + 5, Math.Max(26, (selection?.Column ?? 1) + 5)));
            if (!grid.IsCurrentCellInEditMode) grid.Invalidate();
            if (selection != null && selection.get_Address() != GridSelection()?.get_Address()) ShowSelection(selection);
        }
        finally
        {
            updatingGrid = false;
        }
    }

    private void Fit(int rows, int columns)
    {
        if (grid.ColumnCount < columns)
        {
            grid.ColumnCount = columns;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderText = ClosedXML.Excel.XLHelper.GetColumnLetterFromNumber(column.Index + 1);
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        if (grid.RowCount < rows) grid.RowCount = rows;
    }

    private void ShowSelection(Excel.Range selection)
    {
        grid.ClearSelection();
        var lastRow = Math.Min(selection.Row + selection.Rows.Count - 1, grid.RowCount);
        var lastColumn = Math.Min(selection.Column + selection.Columns.Count - 1, grid.ColumnCount);
        grid.CurrentCell = grid[selection.Column - 1, selection.Row - 1];
        for (var row = selection.Row; row <= lastRow; row++)
        {
            for (var column = selection.Column; column <= lastColumn; column++) grid[column - 1, row - 1].Selected = true;
        }
    }

    private void SelectFromGrid()
    {
        var range = GridSelection();
        if (updatingGrid || range == null || range.get_Address() == (excel.Selection as Excel.Range)?.get_Address()) return;
        range.Select();
    }

    private Excel.Range GridSelection()
    {
        var cells = grid.SelectedCells.Cast<DataGridViewCell>().ToList();
        if (shownSheet == null || cells.Count == 0) return null;
        return shownSheet.Range[Cell(cells.Min(cell => cell.RowIndex), cells.Min(cell => cell.ColumnIndex)), Cell(cells.Max(cell => cell.RowIndex), cells.Max(cell => cell.ColumnIndex))];
    }

    private Excel.Range Cell(int rowIndex, int columnIndex) => (Excel.Range)shownSheet.Cells[rowIndex + 1, columnIndex + 1];

    // Typed input becomes a number when it reads as one, as in Excel; an empty cell is cleared.
    private static object Typed(string text) => text.Length == 0 ? null : double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? (object)number : text;

    private void Save()
    {
        var workbook = excel.ActiveWorkbook;
        if (workbook == null) return;
        var path = File.Exists(workbook.FullName) ? workbook.FullName : null;
        if (path == null)
        {
            // The dialog offers only the .xlsx format, where Excel's Save As lists several
            // workbook formats.
            using var dialog = new SaveFileDialog { FileName = workbook.Name + ".xlsx", Filter = "Excel workbook (*.xlsx)|*.xlsx" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            path = dialog.FileName;
        }

        workbook.SaveAs(path);
    }
}
