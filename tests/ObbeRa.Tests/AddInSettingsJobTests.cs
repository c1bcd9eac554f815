/*
 * Drives the add-in's Taxonomies and License dialogs and its cell-edit handling through the shared
 * AddInSession, and checks TaxonomyManager installs directly. Each dialog is shown on a background
 * task, because showing it does not return until it closes. The test thread finds the form in
 * Application.OpenForms and presses its buttons through Click. Each dialog test ends by clicking
 * Close and waiting up to one minute for that task, so a dialog left open fails the test rather
 * than stalling it. The workbook tests edit cells, then read back sheet visibility, the import map
 * of a saved copy and the side pane's ticks.
 */
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using ObbeRa.ExcelAddIn;
using Penguin.Importing.Excel;
using Xunit;
using static ObbeRa.Tests.AddInSession;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.Tests;

/// <summary>
/// The add-in's settings jobs after their licence gate, Taxonomies and License, and its workbook
/// and sheet events.
/// </summary>
public class AddInSettingsJobTests
{
    /// <summary>
    /// The same AddInSession.Instance is used by each test class here, so every dialog and workbook
    /// goes through one add-in.
    /// </summary>
    private static readonly AddInSession Session = AddInSession.Instance;

    [Fact]
    public void TaxonomiesDialogListsTheRegistryAndInstallsReinstallsAndRemovesThePackage()
    {
        // After Install this directory must hold exactly one file, the package, so the test starts
        // from its own TestFiles directory and disposes the publisher at the end.
        var cache = TestFiles.Directory("install");
        using var publisher = new StandInTaxonomy.Publisher(cache);
        // ShowTaxonomyManagement after its gate.
        var shown = Task.Run(() => Session.Run(() =>
        {
            using var dialog = new TaxonomyManagementDialog();
            // Each completed operation is forwarded to TrackTaxonomyOperation with its operation,
            // requested taxonomy and result, so that handler runs for Install, Reinstall and
            // Remove alike.
            dialog.TaxonomyOperationCompleted += (_, args) => Session.Call("TrackTaxonomyOperation", args.Operation, args.RequestedTaxonomy, args.Result);
            // ShowDialog holds this background task until the Close click at the end of the test,
            // while the test thread drives the form.
            dialog.ShowDialog();
            Session.Call("TrackInstalledTaxonomyInventory", "taxonomy_dialog_closed");
        }));
        // The probe returns null while the tree is still empty, so no node is read before the
        // registry entries are listed.
        var dialog = Until(() => Application.OpenForms.OfType<TaxonomyManagementDialog>().FirstOrDefault(form => Find<TreeView>(form).Nodes.Count > 0));
        var tree = Find<TreeView>(dialog);
        // The taxonomy sits three levels down: publisher, family, taxonomy. It is read again on
        // each use rather than held, so every read sees the node the tree has at that moment.
        TreeNode Taxonomy() => tree.Nodes[0].Nodes[0].Nodes[0];
        Assert.Equal(["EIOPA (stand-in)", "Solvency II", "Solvency II stand-in (0.1.0) - Not installed", "qrs (Quarterly Solvency II reporting Solo (stand-in)) [0.1.0]"],
            Session.Run(() => new[] { tree.Nodes[0], tree.Nodes[0].Nodes[0], Taxonomy(), Taxonomy().Nodes[0] }.Select(node => node.Text).ToList()));

        // Starts one job and returns the taxonomy node's text once Refresh is enabled again, which
        // the test treats as the end of the job.
        string Run(string button)
        {
            // Selecting the taxonomy again while the job runs offers no second job.
            Assert.False(Session.Run(() =>
            {
                tree.SelectedNode = Taxonomy();
                Find<Button>(dialog, button).PerformClick();
                // Moving the selection off the taxonomy and back makes the dialog work out its
                // buttons again while the job is still running.
                tree.SelectedNode = tree.Nodes[0];
                tree.SelectedNode = Taxonomy();
                return new[] { "Install", "Remove", "Reinstall" }.Any(name => Find<Button>(dialog, name).Enabled);
            }));
            // Until keeps polling while Refresh is disabled, then yields the node text with its
            // new install status.
            return Until(() => Find<Button>(dialog, "Refresh").Enabled ? Taxonomy().Text : null);
        }

        Assert.Equal("Solvency II stand-in (0.1.0) - Installed", Run("Install"));
        // Exactly one file is under the cache, and it must match the published zip byte for byte.
        var installed = Assert.Single(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
        Assert.Equal(StandInTaxonomy.Zip, File.ReadAllBytes(installed));
        // Overwrites the package with zero bytes of the same length, so the next check passes only
        // if Reinstall fetches the content again.
        File.WriteAllBytes(installed, new byte[StandInTaxonomy.Zip.Length]);
        Assert.Equal("Solvency II stand-in (0.1.0) - Installed", Run("Reinstall"));
        Assert.Equal(StandInTaxonomy.Zip, File.ReadAllBytes(installed));
        // Remove deletes the file, and the node goes back to Not installed.
        Assert.Equal("Solvency II stand-in (0.1.0) - Not installed", Run("Remove"));
        Assert.False(File.Exists(installed));
        Click(dialog, "Close");
        // Close ends ShowDialog, the background task then reports the inventory, and the wait
        // bounds all of this at one minute.
        Assert.True(shown.Wait(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void InstallKeepsNoDownloadWhoseSizeOrChecksumDiffersFromTheRegistryAndTakesOneOfUnknownSize()
    {
        var cache = TestFiles.Directory("install");
        using var publisher = new StandInTaxonomy.Publisher(cache);
        // Each case changes one field of the registry's single package and gives the exact error
        // text expected. For a 1000-byte zip, Size++ gives "downloaded size 1000 does not match
        // registry size 1001".
        foreach (var (tamper, error) in new (Action<TaxonomyPackage>, string)[]
                 {
                     (package => package.Size++, "downloaded size " + StandInTaxonomy.Zip.Length + " does not match registry size " + (StandInTaxonomy.Zip.Length + 1)),
                     (package => package.Checksum = new string('0', 64), "SHA-256 mismatch for " + publisher.Url)
                 })
        {
            // Loaded afresh in each pass, so only that pass's change reaches the manager.
            var registry = RegistryLoader.Load(null);
            tamper(registry.Taxonomies.Single().Packages.Single());
            // The changed registry is written to a file and handed to a new manager through
            // RegistryPath, so the install checks against the changed size or checksum.
            var manager = new TaxonomyManager(new TaxonomyManagerOptions { RegistryPath = TestFiles.Write("registry.json", JsonSerializer.Serialize(registry)) });

            var install = manager.InstallTaxonomy(StandInTaxonomy.Family, StandInTaxonomy.Version);

            Assert.False(install.Success);
            Assert.Equal("Could not install package '" + publisher.Url + "': " + error, install.Message);
            // A rejected download must leave nothing in the cache, not even a partial file.
            Assert.Empty(Directory.GetFiles(cache, "*", SearchOption.AllDirectories));
        }

        // A negative size is an unknown one: the download is taken as it comes.
        var unknownSize = RegistryLoader.Load(null);
        unknownSize.Taxonomies.Single().Packages.Single().Size = -1;
        var installed = new TaxonomyManager(new TaxonomyManagerOptions { RegistryPath = TestFiles.Write("registry.json", JsonSerializer.Serialize(unknownSize)) })
            .InstallTaxonomy(StandInTaxonomy.Family, StandInTaxonomy.Version);
        // The success message names the family and version rather than the package URL.
        Assert.Equal((true, "Solvency II 0.1.0 installed"), (installed.Success, installed.Message));
    }

    [Fact]
    public void LicenseDialogShowsTheStatusAndActivatingFailsWithAMessage()
    {
        // ShowLicense returns only when the dialog closes, so it runs on a task that is awaited
        // after Close.
        var shown = Task.Run(() => Session.Call("ShowLicense"));
        var dialog = Until(() => Application.OpenForms.OfType<LicenseDialog>().FirstOrDefault());
        // The status label is picked among all controls by its "Status" prefix and read again on
        // each call.
        string Status() => Session.Run(() => All(dialog).OfType<Label>().First(label => label.Text.StartsWith("Status")).Text);
        Assert.Equal("Status: Not activated", Status());
        // With no licence there is nothing to remove, so Remove starts disabled.
        Assert.False(Session.Run(() => Find<Button>(dialog, "Remove").Enabled));

        // The licence server can't be reached; with no licence there is nothing to refresh.
        Session.Run(() => Find<TextBox>(dialog).Text = "OBBERA-KEY");
        Click(dialog, "Activate");
        // The failed activation reports itself in a box titled ObbeRa, and OK dismisses it before
        // Refresh is clicked.
        Session.Answer(form => form.Text == "ObbeRa", DialogResult.OK);
        Click(dialog, "Refresh");

        Assert.Equal("Status: Not activated", Status());
        Click(dialog, "Close");
        Assert.True(shown.Wait(TimeSpan.FromMinutes(1)));
    }

    [Fact]
    public void EditingTheIndexReportedColumnSyncsTheTableSheetsMetadataAndSidePane()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        // The Index sheet's column D holds each table row's reported flag. The change handler
        // reacts to edits there.
        var index = Session.Run(() => (Excel.Worksheet)workbook.Worksheets["Index"]);
        // Row 6 is the life page of S.02.01 (not reported), row 11 S.06.02 (reported).
        Session.Run(() =>
        {
            index.Range["D6"].Value2 = "Yes";
            index.Range["D11"].Value2 = "No";
        });

        // Yes shows the first page sheet of S.02.01, and No hides the sheet of S.06.02.
        Assert.Equal((Excel.XlSheetVisibility.xlSheetVisible, Excel.XlSheetVisibility.xlSheetHidden), Session.Run(() =>
            (((Excel.Worksheet)workbook.Worksheets["S.02.01.01.01 (x1)"]).Visible, ((Excel.Worksheet)workbook.Worksheets["S.06.02.01.01"]).Visible)));
        // ExcelImporter reads files, so a saved copy is used. This proves the change handler wrote
        // the reported flags into the workbook itself.
        var path = Path.Combine(TestFiles.Directory("saved"), "qrs.xlsx");
        Session.Run(() => workbook.SaveCopyAs(path));
        var map = ExcelImporter.ReadImportMap(path);
        Assert.Equal((true, false), (map.Tables.Single(t => t.SheetName == "S.02.01.01.01 (x1)").Reported, map.Tables.Single(t => t.SheetName == "S.06.02.01.01").Reported));
        var tree = Find<TreeView>(SidePane);
        // S.02.01 is ticked through its z-page node Z0010, and S.06.02 through its table node.
        Assert.Equal((true, false), Session.Run(() => (tree.Nodes.Find("S.02.01.01.01.Z0010", true).Single().Checked, tree.Nodes.Find("S.06.02.01.01", true).Single().Checked)));
    }

    [Fact]
    public void EditingAnOpenZPageSelectorReportsThePageOnlyWhileTheSelectorIsFilled()
    {
        var workbook = Session.Open(AddInStartTests.PenguinWorkbook());
        Excel.Worksheet page = Session.Run(() => workbook.Worksheets["S.04.01.01.01 (x1)"]), index = Session.Run(() => workbook.Worksheets["Index"]), tableData = Session.Run(() => workbook.Worksheets["TableData"]);
        // E2 selects the page's line of business; Index row 9 is S.04.01, TableData row 5 its page.
        (string, string, bool) Reported() => Session.Run(() => ((string)index.Range["D9"].Value2, (string)tableData.Range["L5"].Value2, Find<TreeView>(SidePane).Nodes.Find("S.04.01.01.01", true).First().Checked));

        // Clearing E2 first gives the No state whatever the rendered sample put in the selector.
        Session.Run(() => page.Range["E2"].ClearContents());
        var cleared = Reported();
        Session.Run(() => page.Range["E2"].Value2 = "Life");

        // The cleared state is captured before E2 is filled, so one test sees both directions.
        // Index, TableData and the tree node all follow the selector.
        Assert.Equal(("No", "No", false), cleared);
        Assert.Equal(("Yes", "Yes", true), Reported());
        Assert.Equal(Excel.XlSheetVisibility.xlSheetVisible, Session.Run(() => page.Visible));
    }

    [Fact]
    public void TypingIntoABlankWorkbookWithdrawsTemplateAndImportUntilItIsEmptyAgain()
    {
        // Open with no path gives a new workbook, which the add-in counts as blank.
        var workbook = Session.Open();
        var sheet = Session.Run(() => (Excel.Worksheet)workbook.Worksheets[1]);
        (bool, bool) Offered() => Session.Run(() => (Session.Button("Insert Excel Template").Enabled, Session.Button("Import XBRL File").Enabled));

        // Any typed value makes the workbook non-blank. Clearing it restores the blank state, and
        // both buttons come back.
        Session.Run(() => sheet.Range["C3"].Value2 = "notes");
        var typed = Offered();
        Session.Run(() => sheet.Range["C3"].ClearContents());

        Assert.Equal((false, false), typed);
        Assert.Equal((true, true), Offered());
    }

    /// <summary>Clicks the button once it is enabled, as a user can, without waiting for what the
    /// click shows.</summary>
    private static void Click(Form form, string button) => Until(() =>
    {
        var control = Find<Button>(form, button);
        if (!control.Enabled) return null;
        // BeginInvoke queues PerformClick on the button's thread and returns at once, so a click
        // that opens a message box does not hold the test thread. Until retries while the button
        // is disabled.
        control.BeginInvoke(new Action(control.PerformClick));
        return control;
    });

}
