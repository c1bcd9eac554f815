/*
 * Checks the add-in's start state without a licence: the single ribbon tab, which buttons are
 * enabled for a blank workbook and for a rendered one, and that each licence gate refuses. The
 * gate calls run on background tasks because each shows message boxes. The test thread answers
 * those boxes through Session.Answer in the order they appear. PenguinWorkbook renders a sample
 * filing to an .xlsx with ExcelRenderer and is also used by the other test classes.
 */
using System.Windows.Forms;
using Penguin.Rendering;
using Penguin.Rendering.Excel;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.Tests;

public class AddInStartTests
{
    private static readonly AddInSession Session = AddInSession.Instance;

    [Fact]
    public void StartShowsTheRibbonWhoseButtonsFollowLicenceAndWorkbook()
    {
        var tab = Assert.Single(Session.Ribbon.Tabs);
        // One tab labelled ObbeRa, holding six groups.
        Assert.Equal(("ObbeRa", 6), (tab.Label, tab.Groups.Count));

        Session.Open();
        // Enabled is read right after each Open, so it reflects the workbook just opened and
        // active.
        var blank = Enabled();
        var penguin = Session.Open(PenguinWorkbook());
        var afterOpen = Enabled();

        // No licence: template insert and import are offered on a blank workbook only, the
        // workbook jobs never; the settings always.
        Assert.Equal(["Import XBRL File", "Insert Excel Template", "License", "Taxonomies"], blank);
        Assert.Equal(["License", "Taxonomies"], afterOpen);
        Assert.True(Session.AddIn.IsPenguinWorkbookActive);
        // Opening a Penguin workbook hides its reserved sheets.
        Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, Session.Run(() => ((Excel.Worksheet)penguin.Worksheets["PenguinMetadata"]).Visible));
        Assert.Equal(Excel.XlSheetVisibility.xlSheetVeryHidden, Session.Run(() => ((Excel.Worksheet)penguin.Worksheets["Index"]).Visible));
    }

    [Fact]
    public void TheLicenceGateRefusesEveryJobHere()
    {
        Session.Open();
        // The standard gate first asks in a box titled ObbeRa, and answering No refuses.
        var standard = Task.Run(() => Session.Await(() => (Task<bool>)Session.Call("EnsureStandardFeatureAccess", false)));
        Session.Answer(form => form.Text == "ObbeRa", DialogResult.No);
        // With true, a TrialStartDialog comes first. Even after OK there, and OK on the box that
        // follows, the gate still refuses.
        var trial = Task.Run(() => Session.Await(() => (Task<bool>)Session.Call("EnsureStandardFeatureAccess", true)));
        Session.Answer(form => form.GetType().Name == "TrialStartDialog", DialogResult.OK);
        Session.Answer(form => form.Text == "ObbeRa", DialogResult.OK);
        // The paid-output gate is asked for a named feature and refuses on No.
        var paid = Task.Run(() => Session.Await(() => (Task<bool>)Session.Call("EnsurePaidOutputAccess", "HTML generation")));
        Session.Answer(form => form.Text == "ObbeRa", DialogResult.No);

        Assert.False(standard.Result);
        Assert.False(trial.Result);
        Assert.False(paid.Result);
        Assert.False(Session.AddIn.CanUseStandardFeatures);
    }

    /// <summary>A Penguin workbook of one of the stand-in taxonomy's sample filings, by default the valid one.</summary>
    internal static string PenguinWorkbook(string? sample = null)
    {
        var path = Path.Combine(TestFiles.Directory("penguin"), "qrs.xlsx");
        // Every table gets a sheet, unreported ones included but asked to be hidden, so tests can
        // report a table without generating its sheet.
        var render = new ExcelRenderer().Render(new RenderRequest { InstancePath = sample ?? StandInTaxonomy.ValidSample, OutputPath = path, IncludeUnreportedTables = true, HideUnreportedTables = true });
        Assert.True(render.Success);
        return path;
    }

    /// <summary>
    /// Flattens the tab's groups, opening each RibbonBox into its items, and sorts the enabled
    /// button labels so the asserts ignore ribbon order.
    /// </summary>
    private static List<string> Enabled() => Session.Run(() =>
        Session.Ribbon.Tabs.Single().Groups.SelectMany(g => g.Items).SelectMany(i => i is Microsoft.Office.Tools.Ribbon.RibbonBox box ? box.Items : [i])
            .OfType<Microsoft.Office.Tools.Ribbon.RibbonButton>().Where(b => b.Enabled).Select(b => b.Label).OrderBy(l => l).ToList());
}
