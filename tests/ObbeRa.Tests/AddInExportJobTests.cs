using System.Drawing;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using ObbeRa.ExcelAddIn;
using Penguin.Importing;
using Penguin.Rendering;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.Tests;

/// <summary>
/// Validate, Export to XBRL, Export to XBRL-CSV and Export to HTML, each from the first call after
/// its licence gate, as the entry method goes on.
/// </summary>
public class AddInExportJobTests
{
    private static readonly AddInSession Session = AddInSession.Instance;
    /// <summary>
    /// Progress callback that drops every report, for the job steps that take one.
    /// </summary>
    private static readonly Action<PenguinProgress> NoProgress = _ => { };

    [Fact]
    public void ValidateShowsTheBrokenRuleWhoseLinkJumpsToTheCell()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook(StandInTaxonomy.FailingSample));
        var pane = (ResultsPaneControl)Session.Call("EnsureResultsPane");
        var copy = (string)Session.Call("SaveWorkbookCopy", workbook);
        // The instance is written beside the copy, with the copy's extension swapped for .xbrl.
        var result = Session.Call("ValidateWorkbookCopy", copy, Path.ChangeExtension(copy, ".xbrl"), NoProgress, CancellationToken.None);
        Session.Call("ShowOperationResult", pane, result);

        Assert.Contains("Processed 1 rules, 1 unsatisfied", Texts(pane));
        // The click runs from a worker task so the test can give up after a minute if the jump
        // hangs, instead of blocking on the UI thread for good.
        var click = Task.Run(() => ClickLink(pane, "r0020"));
        Assert.True(click.Wait(TimeSpan.FromMinutes(1)), "the link did not jump");
        // Total liabilities (r0020, c0010) on the balance sheet's first z-axis sheet.
        Assert.Equal(("S.02.01.01.01 (x1)", "$C$7"), Session.Run(() => (((Excel.Worksheet)Session.Excel.ActiveSheet).Name, ((Excel.Range)Session.Excel.Selection).get_Address())));
    }

    [Fact]
    public void ExportToXbrlWritesTheWorkbooksFacts()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        var file = Path.Combine(TestFiles.Directory("xbrl"), "qrs.xbrl");
        var pane = (ResultsPaneControl)Session.Call("EnsureResultsPane");
        var copy = (string)Session.Call("SaveWorkbookCopy", workbook);
        Session.Call("ShowOperationResult", pane, Session.Call("ExportWorkbookCopy", copy, file, NoProgress, CancellationToken.None));

        Assert.Contains("Export completed", Texts(pane));
        // Facts are compared as sorted concept=value strings, so context ids and the order of
        // elements in the file may differ from the sample's.
        Assert.Equal(Facts(StandInTaxonomy.ValidSample), Facts(file));
    }

    [Fact]
    public void ExportedOpenTablesFileEachRowAndColumnUnderItsOwnKey()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        Excel.Worksheet assets = Session.Run(() => workbook.Worksheets["S.06.02.01.01"]), countries = Session.Run(() => workbook.Worksheets["S.04.01.01.01 (x1)"]);
        // S.06.02: the first asset's row goes and EQUITY-01 moves up into its cells; a new asset
        // takes the row after it.
        Session.Run(() =>
        {
            assets.Activate();
            // ActiveOpenTable gives a nullable tuple; the ! and .Value make the test throw at once
            // if the active sheet has no open table.
            var table = ((ValueTuple<TableImportMap, Excel.ListObject>?)Session.Call("ActiveOpenTable", true))!.Value.Item2;
            ((Excel.Range)assets.Range["B5"]).Select();
            // ListRowIndexForSelection turns the selected B5 into the index ListRows takes, so
            // that row is the one deleted.
            table.ListRows[(int)Session.Call("ListRowIndexForSelection", table, Session.Excel.Selection)].Delete();
            // Type.Missing appends the row at the table's end; its first three cells take the
            // asset's key, its si1007 text and its mi1008 amount, as the expected facts below
            // show.
            var added = table.ListRows.Add(Type.Missing).Range;
            ((Excel.Range)added.Cells[1, 1]).Value2 = "NEW-3";
            ((Excel.Range)added.Cells[1, 2]).Value2 = "Added by hand";
            ((Excel.Range)added.Cells[1, 3]).Value2 = 55;
        });
        // S.04.01: a column for Luxembourg after Belgium's, where the Netherlands column was.
        Session.Run(() =>
        {
            countries.Activate();
            ((Excel.Range)countries.Range["C6"]).Select();
            var (map, table) = ((ValueTuple<TableImportMap, Excel.ListObject>?)Session.Call("ActiveOpenTable", false))!.Value;
            var insertAt = (int)Session.Call("ListColumnIndexForSelection", table, Session.Excel.Selection);
            // The new column goes in right after the selected one, and
            // InitializeAddedOpenTableColumn readies it before its header (D4) and value (D6) are
            // filled.
            Session.Call("InitializeAddedOpenTableColumn", map, table, insertAt, table.ListColumns.Add(insertAt + 1));
            countries.Range["D4"].Value2 = "Luxembourg";
            countries.Range["D6"].Value2 = 70;
        });
        var file = Path.Combine(TestFiles.Directory("xbrl"), "open.xbrl");
        var copy = (string)Session.Call("SaveWorkbookCopy", workbook);
        Session.Call("ExportWorkbookCopy", copy, file, NoProgress, CancellationToken.None);

        var root = XDocument.Load(file).Root!;
        // Each context id maps to its explicit and typed members in document order, each cut to
        // the part after its last colon and joined by spaces, so a context with members x1 and BE
        // reads "x1 BE".
        var keys = root.Elements(root.Name.Namespace + "context").ToDictionary(c => (string)c.Attribute("id")!, c => string.Join(" ", c.Descendants().Where(d => d.Name.LocalName is "explicitMember" or "typedMember").Select(d => d.Value.Trim().Split(':').Last())));
        // Only the concepts the edited tables hold are checked: si1007 and mi1008 from S.06.02,
        // mi1009 and mi1010 from S.04.01.
        var facts = root.Elements().Where(e => e.Name.LocalName is "si1007" or "mi1008" or "mi1009" or "mi1010").ToList();
        // EQUITY-01 keeps its values under its own key after moving up a row, NEW-3 gets its own,
        // Luxembourg's 70 comes under LU and the Netherlands' 150 stays under NL in its moved
        // column; sorting is ordinal on both sides.
        Assert.Equal(["mi1008 EQUITY-01=400", "mi1008 NEW-3=55", "mi1009 x1 BE=250", "mi1009 x1 LU=70", "mi1009 x1 NL=150", "mi1010 x1 BE=90", "si1007 EQUITY-01=Listed equity", "si1007 NEW-3=Added by hand"],
            facts.Select(e => e.Name.LocalName + " " + keys[(string)e.Attribute("contextRef")!] + "=" + e.Value).OrderBy(fact => fact, StringComparer.Ordinal));
        // No concept is reported twice in one context, which a row or column written under
        // another's key would cause.
        Assert.Equal(facts.Count, facts.Select(e => (e.Name, (string)e.Attribute("contextRef")!)).Distinct().Count());
    }

    [Fact]
    public void ExportToXbrlCsvAsksTheCountryAndWritesThePackage()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        // Resolving shows the country dialog modally and holds the UI thread, so it runs from a
        // worker task while Answer picks NL and presses OK.
        var country = Task.Run(() => (string)Session.Call("ResolveCountryForCsvExport", workbook));
        Session.Answer(form => form.Text == "Select XBRL-CSV Country", DialogResult.OK, ChooseCountry("NL"));
        var folder = TestFiles.Directory("csv");
        // country.Result is read only after the dialog has been answered, so the chosen code
        // reaches the render step.
        Export(workbook, RenderFormat.XbrlCsv, folder, "XBRL-CSV", country.Result);

        // The package's file name carries the chosen country code, NL, among the workbook's own
        // data.
        using var package = ZipFile.OpenRead(Path.Combine(folder, "5299000STANDIN000042_NL_qrs_2024-12-31.zip"));
        Assert.Contains(package.Entries, entry => entry.FullName.EndsWith("/reports/s.02.01.01.01.csv"));
    }

    [Fact]
    public void ExportToHtmlWritesTheReport()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        var file = Path.Combine(TestFiles.Directory("html"), "qrs.html");
        Export(workbook, RenderFormat.Html, file, "HTML");

        var html = File.ReadAllText(file);
        Assert.Contains("S.02.01.01.01", html);
        Assert.Contains("Government bond 2030", html);
    }

    [Fact]
    public void CsvCountryComesFromTheWorkbookUnlessItNamesNone()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        // Sets the workbook's general-data Country to the value, then asks the add-in to resolve
        // it, each call on the UI thread.
        string Country(string value)
        {
            Session.Call("SetGeneralDataValue", workbook, "Country", value);
            return (string)Session.Call("ResolveCountryForCsvExport", workbook);
        }

        // A country's name is taken without asking.
        Assert.Equal("NL", Country("Netherlands"));
        // So is a name's common short form, though it reads as a code: "UK" is the United Kingdom, GB.
        Assert.Equal("GB", Country("UK"));
        // "XX" names no country: the user is asked, and cancelling leaves none, which stops the export.
        var placeholder = Task.Run(() => Country("XX"));
        Session.Answer(form => form.Text == "Select XBRL-CSV Country", DialogResult.Cancel);
        Assert.Equal("", placeholder.Result);
    }

    /// <summary>
    /// Read as table, node, row and column joined by bars: a bracketed token names its own table
    /// and loses its r and c prefixes; three bare codes are node, row and column under the given
    /// table; two are row and column; a single code, or r and c codes outside brackets with no
    /// table given, fail to parse.
    /// </summary>
    [Theory]
    [InlineData("", "[S.02.01.01.01, r0020, c0010]", "S.02.01.01.01||0020|0010")]
    [InlineData("S.02.01.01.01", "0100, 0020, 0010", "S.02.01.01.01|0100|0020|0010")]
    [InlineData("S.02.01.01.01", "0020, 0010", "S.02.01.01.01||0020|0010")]
    [InlineData("S.02.01.01.01", "0020", null)]
    [InlineData("", "r0020, c0010", null)]
    public void PaneLinksReadTableRowAndColumn(string tableCode, string token, string? expected)
    {
        var index = new ValidationNavigationIndex();
        // The index knows this one table only, on its (x1) sheet, placed at C6.
        index.AddTable(new TableImportMap { Code = "S.02.01.01.01", SheetName = "S.02.01.01.01 (x1)" }, "C6");

        var parsed = index.TryParseCoordinate(tableCode, token, out var coordinate);

        // A failed parse gives null so the null cases compare; otherwise the four parts are joined
        // by bars, an empty node leaving two bars in a row.
        Assert.Equal(expected, parsed ? string.Join("|", coordinate.TableCode, coordinate.NodeCode, coordinate.RowCode, coordinate.ColumnCode) : null);
    }

    /// <summary>
    /// The add-in's render step after the file or folder is chosen, answering its closing message.
    /// </summary>
    private static void Export(Excel.Workbook workbook, RenderFormat format, string output, string label, string country = "")
    {
        // RenderActiveWorkbook gives a Task; Task.Run unwraps it, so export.Wait waits for the
        // render itself and not only for the call that started it.
        var export = Task.Run(() => (Task)Session.Call("RenderActiveWorkbook", workbook, format, output, label, "Exporting workbook to " + label + "...", country));
        // The match leaves out the progress dialog, so only the message that ends the job is
        // answered with OK.
        Session.Answer(form => form.Text == "ObbeRa" && form is not ProgressDialog, DialogResult.OK);
        export.Wait();
    }

    private static Action<Form> ChooseCountry(string code) => form =>
    {
        // The dialog's controls sit in its first child, which must hold exactly one ComboBox; its
        // items are CountryOption values, chosen by code.
        var countries = form.Controls[0].Controls.OfType<ComboBox>().Single();
        countries.SelectedItem = countries.Items.Cast<CountryOption>().Single(option => option.Code == code);
    };

    /// <summary>Clicks the underlined link of that text in the results pane, as the user does.</summary>
    private static void ClickLink(ResultsPaneControl pane, string text) => Session.Run(() =>
    {
        var view = pane.Controls[0].Controls.OfType<ValidationResultsView>().Single();
        // Refresh repaints the view at once, before its private linkHits field is read by
        // reflection, each hit giving a Token and Bounds.
        view.Refresh();
        var hits = (IEnumerable<object>)typeof(ValidationResultsView).GetField("linkHits", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(view);
        var link = hits.Single(hit => (string)hit.GetType().GetProperty("Token")!.GetValue(hit) == text);
        var bounds = (Rectangle)link.GetType().GetProperty("Bounds")!.GetValue(link);
        // The protected OnMouseDown gets a left press one pixel inside the link's top-left corner,
        // as a real click on it would arrive.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(view, [new MouseEventArgs(MouseButtons.Left, 1, bounds.X + 1, bounds.Y + 1, 0)]);
    });

    /// <summary>
    /// The texts of the labels in the pane's first child, one per line, so Assert.Contains looks
    /// for a substring among them.
    /// </summary>
    private static string Texts(ResultsPaneControl pane) => Session.Run(() => string.Join("\n", pane.Controls[0].Controls.OfType<Label>().Select(label => label.Text)));

    /// <summary>The instance's facts as concept and value, in order.</summary>
    private static List<string> Facts(string instance) =>
        XDocument.Load(instance).Root!.Elements().Where(e => e.Name.NamespaceName == "http://eiopa.europa.eu/xbrl/s2md/dict/met")
            .Select(e => e.Name.LocalName + "=" + e.Value).OrderBy(fact => fact).ToList();
}
