/*
 * Runs the add-in's workbook jobs step by step, calling each step by name through Session.Call in
 * the order the job uses. Template and import each take a blank workbook. BeginOperation opens an
 * operation, and the generated .xlsx is brought into the open workbook by
 * ImportGeneratedWorkbookIntoCurrentWorkbook. ShowAsPenguinWorkbook then updates the metadata,
 * sheet visibility, side pane and ribbon. EndOperation receives the same CancellationTokenSource
 * that BeginOperation gave. The side pane tests drive its TreeView and PropertyGrids, and the
 * open-table tests add and delete ListObject rows and columns at the selection.
 */
using System.ComponentModel;
using System.Net;
using System.Windows.Forms;
using ObbeRa.ExcelAddIn;
using Penguin.Importing;
using Penguin.Rendering.Excel;
using Xunit;
using static ObbeRa.Tests.AddInSession;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.Tests;

/// <summary>
/// The add-in's workbook jobs after their licence gate: Insert Excel Template, Import XBRL File,
/// the side pane, and the open tables' rows and columns.
/// </summary>
public class AddInWorkbookJobTests
{
    private static readonly AddInSession Session = AddInSession.Instance;

    [Fact]
    public void InsertExcelTemplateInstallsThePickedTaxonomyAndTurnsTheBlankWorkbookIntoAPenguinWorkbook()
    {
        var workbook = Session.Open();
        using var publisher = new StandInTaxonomy.Publisher(TestFiles.Directory("cache"));
        Session.Call("RefreshActiveWorkbookState");
        // Both jobs need a blank workbook, so that precondition is confirmed before anything is
        // generated.
        Assert.True((bool)Session.Call("IsWorkbookEffectivelyBlank", workbook));

        // The user picks the stand-in entry point, not yet installed.
        var picking = Task.Run(() => Session.Run(() =>
        {
            using var dialog = new TemplateEntrypointSelectionDialog();
            // OK yields the picked taxonomy and entry point. Any other result yields the default
            // pair.
            return dialog.ShowDialog() == DialogResult.OK ? (dialog.SelectedTaxonomy, dialog.SelectedEntrypoint) : default;
        }));
        // Answer waits until the picker's tree has filled, then selects the entry point four
        // levels down and clicks OK.
        Session.Answer(form => form is TemplateEntrypointSelectionDialog && Find<TreeView>(form).Nodes.Count > 0, DialogResult.OK, form =>
        {
            var tree = Find<TreeView>(form);
            tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0].Nodes[0];
            Find<Button>(form, "OK").PerformClick();
        });
        var (taxonomy, entrypoint) = picking.Result;
        Assert.False(taxonomy.Installed);
        Assert.Equal(StandInTaxonomy.Entrypoint, entrypoint.Url);

        // This token source goes to template generation and is handed back to EndOperation once
        // the workbook is set up.
        var cancellation = (CancellationTokenSource)Session.Call("BeginOperation");
        // The install result's Taxonomy, not the picked one, feeds the request, since the picked
        // one was not yet installed.
        var install = Session.Await(() => (Task<TaxonomyOperationResult>)Session.Call("InstallTaxonomyWithProgress", taxonomy));
        Assert.True(install.Success, install.Message);
        // IncludedTableCodes is empty, so the template holds only the catalogue sheets and no
        // table sheet, as asserted below.
        var request = new ExcelTemplateRequest { Taxonomy = install.Taxonomy, Entrypoint = entrypoint, OutputPath = (string)Session.Call("CreateTempWorkbookPath", ".xlsx"), HideUnreportedTables = true, IncludedTableCodes = Array.Empty<string>() };
        var template = Session.Await(() => (Task<ExcelTemplateResult>)Session.Call("GenerateTemplateWithProgress", request, cancellation));
        Assert.True(template.Success);
        Session.Call("ImportGeneratedWorkbookIntoCurrentWorkbook", workbook, template.OutputPath, "Inserting Penguin Excel template...");
        // The validations are applied again from the generated file after its sheets are in the
        // user's workbook.
        Session.Call("ReapplyGeneratedWorkbookValidations", workbook, template.OutputPath);
        ShowAsPenguinWorkbook(workbook);
        Session.Call("EndOperation", cancellation);

        Assert.True(Session.AddIn.IsPenguinWorkbookActive);
        // The catalogue only: no table sheet yet; the Index is the one sheet left to see.
        Assert.Equal(["GeneralData", "Index", "TableData", "PenguinMetadata"], Sheets(workbook));
        Assert.Equal("Index", Session.Run(() => ((Excel.Worksheet)workbook.ActiveSheet).Name));
        // The side pane lists each table code at the top level, each followed by its table sheet's
        // code.
        Assert.Equal(["S.01.01", "S.01.01.01.01", "S.02.01", "S.02.01.01.01", "S.04.01", "S.04.01.01.01", "S.06.02", "S.06.02.01.01"], Session.Run(() => Find<TreeView>(SidePane).Nodes.Cast<TreeNode>().Select(node => node.Name).ToList()));
    }

    [Fact]
    public void ImportXbrlFileRendersTheFilingIntoTheBlankWorkbook()
    {
        var workbook = Session.Open();
        Session.Call("RefreshActiveWorkbookState");
        Assert.True((bool)Session.Call("IsWorkbookEffectivelyBlank", workbook));

        // The file the user opens: the valid sample filing.
        var rendered = (string)Session.Call("CreateTempWorkbookPath", ".xlsx");
        // The results pane is started with the workbook name and message before rendering.
        // ShowOperationResult later writes the outcome, which is read through its "Import
        // completed" label.
        var pane = (ResultsPaneControl)Session.Call("EnsureResultsPane");
        Session.Run(() => pane.BeginOperation(workbook.Name, "Importing XBRL file..."));
        var cancellation = (CancellationTokenSource)Session.Call("BeginOperation");
        // Progress reports are discarded here. The token comes from the operation's source.
        var result = Session.Call("RenderXbrlFileToExcelWorkbook", StandInTaxonomy.ValidSample, rendered, (Action<PenguinProgress>)(_ => { }), cancellation.Token);
        Session.Call("ShowOperationResult", pane, result);
        Session.Call("ImportGeneratedWorkbookIntoCurrentWorkbook", workbook, rendered, "Importing XBRL file...");
        ShowAsPenguinWorkbook(workbook);
        Session.Call("EndOperation", cancellation);

        Assert.Equal("Import completed", Find<Label>(pane, "Import completed").Text);
        Assert.True(Session.AddIn.IsPenguinWorkbookActive);
        // Tables with z pages get one sheet per page, for example S.02.01.01.01 (x1) and (x2).
        // ActivateFirstUserWorksheet then makes S.01.01.01.01 active.
        Assert.Equal(["GeneralData", "Index", "S.01.01.01.01", "S.02.01.01.01 (x1)", "S.02.01.01.01 (x2)", "S.04.01.01.01 (x1)", "S.06.02.01.01", "TableData", "PenguinMetadata"], Sheets(workbook));
        Assert.Equal(("S.01.01.01.01", "BOND-2030"), Session.Run(() => (((Excel.Worksheet)workbook.ActiveSheet).Name, (string)((Excel.Worksheet)workbook.Worksheets["S.06.02.01.01"]).Range["A5"].Value2)));
        Assert.True(Session.Run(() => Find<TreeView>(SidePane).Nodes.Find("S.06.02.01.01", false).Single().Checked));
    }

    [Fact]
    public void SidePaneTicksATableIntoItsSheetGoesToItAndEditsTheFilingInformation()
    {
        // A template with only the catalogue, so ticking a table must generate its sheet.
        var workbook = Session.Open(TemplateWorkbook());
        var tree = Session.Run(() => Find<TreeView>(SidePane));
        // The sidebar toggle: hidden, then shown again.
        Session.Run(() => TaskPane.Visible = false);
        Session.Call("ShowWorkbookSidePane", workbook);
        Assert.True(Session.Run(() => TaskPane.Visible));

        // Ticking S.06.02 generates its sheet and goes there.
        Session.Run(() => tree.Nodes.Find("S.06.02.01.01", false).Single().Checked = true);
        // The sheet is generated after the tick handler returns, so the test waits until it is the
        // active sheet.
        Until(() => ((Excel.Worksheet)workbook.ActiveSheet).Name == "S.06.02.01.01");
        var index = Session.Run(() => (Excel.Worksheet)workbook.Worksheets["Index"]);
        // Index row 11 turns to Yes. The new sheet's table is named pp_table_ followed by the code
        // with dots turned into underscores.
        Assert.Equal(("Yes", "pp_table_S_06_02_01_01"), Session.Run(() => ((string)index.Range["D11"].Value2, ((Excel.Worksheet)workbook.ActiveSheet).ListObjects[1].Name)));
        // Selecting it in the tree goes back to it from elsewhere; a cell there is described.
        Session.Run(() => index.Activate());
        Session.Run(() => tree.SelectedNode = tree.Nodes.Find("S.06.02.01.01", false).Single());
        Session.Run(() => ((Excel.Worksheet)workbook.ActiveSheet).Range["C5"].Select());
        // By how they are read below, the grids are filing information, table and selected cell,
        // in that order.
        var grids = Session.Run(() => All(SidePane).OfType<PropertyGrid>().ToList());
        Assert.Equal(("S.06.02.01.01", "S.06.02.01.01"), (Session.Run(() => ((Excel.Worksheet)workbook.ActiveSheet).Name), Details(grids[1])["RC Code"]));
        // Cell C5 on this sheet lies in column 0020 of the table.
        Assert.Equal(("C5", "0020"), (Details(grids[2])["Address"], Details(grids[2])["Column"]));

        // Raises the pane's general-data change directly. The grid and the workbook's stored
        // value, read under the lowercase key, must both follow it.
        Session.Call("OnSidePaneGeneralDataChanged", SidePane, new GeneralDataChangedEventArgs("Identifier", "5299000STANDIN000099"));
        Assert.Equal("5299000STANDIN000099", Details(grids[0])["Identifier"]);
        Assert.Equal("5299000STANDIN000099", (string)Session.Call("GeneralDataValue", workbook, "identifier"));
    }

    [Fact]
    public void TicksShowAndHideTheSheetsOfATableAZNodeAndTheOpenZPages()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        var tree = Session.Run(() => Find<TreeView>(SidePane));
        Excel.Worksheet index = Session.Run(() => workbook.Worksheets["Index"]);
        // Sets the tick, then waits until the Index row among rows 2 to 11 whose column B holds
        // the code shows Yes or No in column D.
        void Tick(string code, bool reported)
        {
            Session.Run(() => tree.Nodes.Find(code, true).Single().Checked = reported);
            Until(() => Enumerable.Range(2, 10).Any(row => (string)index.Range["B" + row].Value2 == code && (string)index.Range["D" + row].Value2 == (reported ? "Yes" : "No")));
        }
        Excel.XlSheetVisibility Visible(string sheet) => Session.Run(() => ((Excel.Worksheet)workbook.Worksheets[sheet]).Visible);

        // A table node, a z-page node of S.02.01 and an open-z table node are each mapped to the
        // visibility of their sheets.
        Tick("S.06.02.01.01", false);
        Tick("S.02.01.01.01.Z0010", true);
        Tick("S.04.01.01.01", false);

        Assert.Equal(Excel.XlSheetVisibility.xlSheetHidden, Visible("S.06.02.01.01"));
        Assert.Equal(Excel.XlSheetVisibility.xlSheetVisible, Visible("S.02.01.01.01 (x1)"));
        Assert.Equal(Excel.XlSheetVisibility.xlSheetHidden, Visible("S.04.01.01.01 (x1)"));
    }

    [Fact]
    public void SidePaneAddsAnEmptySubTableToTheOpenZTableAndRemovesItOnceConfirmed()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        var tree = Session.Run(() => Find<TreeView>(SidePane));
        List<string> Pages() => Session.Run(() => tree.Nodes.Find("S.04.01.01.01", false).Single().Nodes.Cast<TreeNode>().Select(node => node.Text).ToList());
        // TableData's dropdown lists: enumeration labels, currencies and countries.
        Excel.Worksheet tableData = Session.Run(() => workbook.Worksheets["TableData"]);
        // Reads TableData rows 2 to 21 in columns 4, 18 and 19 into one string. Adding and
        // removing a page must leave it unchanged.
        string Lists() => Session.Run(() => string.Join(",", from row in Enumerable.Range(2, 20) from column in new[] { 4, 18, 19 } select Convert.ToString(((Excel.Range)tableData.Cells[row, column]).Value2)));
        var lists = Lists();

        // Adds an empty page to the open-z table, named by the bare table code, and makes it the
        // active sheet.
        Session.Call("OnSidePaneAddSubTableRequested", SidePane, new AddSubTableRequestedEventArgs("S.04.01.01.01"));
        Until(() => ((Excel.Worksheet)workbook.ActiveSheet).Name == "S.04.01.01.01");
        var added = Pages();
        // C6 on the new page holds nothing: no values are copied from the existing page.
        var cleared = Session.Run(() => ((Excel.Worksheet)workbook.ActiveSheet).Range["C6"].Value2);
        // Removal asks for confirmation in a box titled ObbeRa, so it runs on a task while the
        // test answers Yes.
        var removing = Task.Run(() => Session.Call("OnSidePaneRemoveSubTableRequested", SidePane, new RemoveSubTableRequestedEventArgs("S.04.01.01.01", "S.04.01.01.01", "")));
        Session.Answer(form => form.Text == "ObbeRa", DialogResult.Yes);
        removing.Wait();

        // Each page node shows its sheet path, four spaces and its selector text. The last node is
        // the entry for inserting a table.
        Assert.Equal(["S.04.01.01.01/S.04.01.01.01 (x1)    Life", "S.04.01.01.01/S.04.01.01.01    S.04.01.01.01", "right click to insert table"], added);
        Assert.Null(cleared);
        Assert.Equal(["S.04.01.01.01/S.04.01.01.01 (x1)    Life", "right click to insert table"], Pages());
        Assert.DoesNotContain("S.04.01.01.01", Sheets(workbook));
        Assert.Equal(lists, Lists());
    }

    [Fact]
    public void OpenTablesTakeAndLoseRowsAndColumnsWhereTheUserSelects()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        Excel.Worksheet assets = Session.Run(() => workbook.Worksheets["S.06.02.01.01"]), countries = Session.Run(() => workbook.Worksheets["S.04.01.01.01 (x1)"]);
        (bool Rows, bool Columns) Operations() => (Session.AddIn.ActiveTableSupportsRowOperations, Session.AddIn.ActiveTableSupportsColumnOperations);
        // Reads a range row by row into a comma-joined string. Convert.ToString turns empty cells
        // into empty strings.
        string Cells(Excel.Worksheet sheet, string address) => Session.Run(() =>
        {
            var range = sheet.Range[address];
            return string.Join(",", from row in Enumerable.Range(1, range.Rows.Count) from column in Enumerable.Range(1, range.Columns.Count) select Convert.ToString(((Excel.Range)range.Cells[row, column]).Value2));
        });

        // S.06.02 grows by rows: a row at the end, then the selected row goes.
        Session.Run(() => assets.Activate());
        var rowOperations = Operations();
        Session.Run(() =>
        {
            // ActiveOpenTable returns a nullable pair of the import map and the ListObject, and
            // only the ListObject is needed here.
            var table = ((ValueTuple<TableImportMap, Excel.ListObject>?)Session.Call("ActiveOpenTable", true))!.Value.Item2;
            ((Excel.Range)table.ListRows.Add(Type.Missing).Range.Cells[1, 1]).Select();
            ((Excel.Range)assets.Range["B5"]).Select();
            // With B5 selected, the first data row (BOND-2030) is deleted. EQUITY-01 moves up to
            // row 5, and the added empty row becomes row 6.
            table.ListRows[(int)Session.Call("ListRowIndexForSelection", table, Session.Excel.Selection)].Delete();
        });
        // S.04.01 grows by columns: a copy of the selected column, its values cleared, then it goes.
        Session.Run(() => countries.Activate());
        var columnOperations = Operations();
        var added = Session.Run(() =>
        {
            ((Excel.Range)countries.Range["C6"]).Select();
            var (map, table) = ((ValueTuple<TableImportMap, Excel.ListObject>?)Session.Call("ActiveOpenTable", false))!.Value;
            var insertAt = (int)Session.Call("ListColumnIndexForSelection", table, Session.Excel.Selection);
            // The new column goes right after the selected one, at insertAt + 1, and
            // InitializeAddedOpenTableColumn sets it up from the table map.
            Session.Call("InitializeAddedOpenTableColumn", map, table, insertAt, table.ListColumns.Add(insertAt + 1));
            // With C6 selected under Belgium, C4:E7 reads Belgium, Belgium2, Netherlands. The copy
            // takes the code C0040 and has empty values.
            var withCopy = Cells(countries, "C4:E7");
            // Deleting the column at the selection brings C4:D7 back to its content before the
            // insert.
            table.ListColumns[(int)Session.Call("ListColumnIndexForSelection", table, Session.Excel.Selection)].Delete();
            return withCopy;
        });

        // Row operations apply only to S.06.02 and column operations only to S.04.01.
        Assert.Equal(((true, false), (false, true)), (rowOperations, columnOperations));
        Assert.Equal("Asset identifier,Asset name,Solvency II value,EQUITY-01,Listed equity,400,,,", Cells(assets, "A4:C6"));
        Assert.Equal("Belgium,Belgium2,Netherlands,C0040,C0040,C0040,250,,150,90,,", added);
        Assert.Equal("Belgium,Netherlands,C0040,C0040,250,150,90,", Cells(countries, "C4:D7"));
    }

    [Fact]
    public void TemplateAndImportTakeOnlyABlankWorkbookAndImportRefusesAFileThatIsNoFiling()
    {
        var blank = Session.Open();
        var withValue = Session.Open();
        var withReservedSheet = Session.Open();
        // Any cell value, even 0, makes a workbook not blank. So does a sheet bearing a reserved
        // name.
        Session.Run(() =>
        {
            ((Excel.Worksheet)withValue.Worksheets[1]).Range["B2"].Value2 = 0;
            ((Excel.Worksheet)withReservedSheet.Worksheets[1]).Name = "PenguinMetadata";
        });
        // Well-formed XML that is not an XBRL filing.
        var notAFiling = TestFiles.Write("notes.xml", "<notes>nothing to report</notes>");

        var result = Session.Call("RenderXbrlFileToExcelWorkbook", notAFiling, Path.Combine(TestFiles.Directory("import"), "notes.xlsx"), (Action<PenguinProgress>)(_ => { }), CancellationToken.None);

        Assert.Equal([true, false, false], new[] { blank, withValue, withReservedSheet }.Select(workbook => (bool)Session.Call("IsWorkbookEffectivelyBlank", workbook)));
        // Success is read through GetProperty on whatever result type the step returns.
        Assert.False((bool)result.GetType().GetProperty("Success")!.GetValue(result));
    }

    /// <summary>What the template and import jobs do once the generated sheets are in.</summary>
    private static void ShowAsPenguinWorkbook(Excel.Workbook workbook)
    {
        // Cached metadata is dropped first, so the refresh reads the new sheets. Visibility, side
        // pane and first user sheet follow, and the ribbon is redrawn last so its buttons see the
        // new workbook state.
        Session.Call("InvalidateCurrentWorkbookMetadataCache");
        Session.Call("RefreshActiveWorkbookState");
        Session.Call("SyncWorkbookTableVisibility", workbook);
        Session.Call("ShowWorkbookSidePane", workbook);
        Session.Call("ActivateFirstUserWorksheet", workbook, "");
        Session.Run(() => Globals.Ribbons.PenguinRibbon.Refresh());
    }

    /// <summary>A template workbook of the stand-in entry point, with the table catalogue only.</summary>
    private static string TemplateWorkbook()
    {
        var taxonomy = RegistryLoader.Load(StandInTaxonomy.Installed.Registry).Taxonomies.Single();
        var result = new ExcelTemplateRenderer().Generate(new ExcelTemplateRequest { Taxonomy = taxonomy, Entrypoint = taxonomy.Entrypoints.Single(), OutputPath = Path.Combine(TestFiles.Directory("template"), "template.xlsx"), IncludedTableCodes = [] });
        Assert.True(result.Success);
        return result.OutputPath;
    }

    /// <summary>
    /// Maps each display name of the grid's selected object to its value, so the asserts can read
    /// details by label.
    /// </summary>
    private static Dictionary<string, string> Details(PropertyGrid grid) => Session.Run(() =>
        TypeDescriptor.GetProperties(grid.SelectedObject).Cast<PropertyDescriptor>().ToDictionary(property => property.DisplayName, property => (string)property.GetValue(grid.SelectedObject)));

    private static List<string> Sheets(Excel.Workbook workbook) => Session.Run(() => workbook.Worksheets.Cast<Excel.Worksheet>().Select(sheet => sheet.Name).ToList());

    /// <summary>
    /// Reads the add-in's workbookSideTaskPane field by name, so the test can hide the pane and
    /// check that ShowWorkbookSidePane shows it again.
    /// </summary>
    private static Microsoft.Office.Tools.CustomTaskPane TaskPane => Field<Microsoft.Office.Tools.CustomTaskPane>("workbookSideTaskPane");
}
