using Penguin;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn
{
    [Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
    [System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
    public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase
    {
        private ResultsPaneControl resultsPaneControl;
        private WorkbookSidePaneControl workbookSidePaneControl;
        private Microsoft.Office.Tools.CustomTaskPane resultsTaskPane;
        private Microsoft.Office.Tools.CustomTaskPane workbookSideTaskPane;
        private CancellationTokenSource activeOperation;
        private ValidationNavigationIndex currentNavigationIndex;
        private WorkbookPaneSnapshot currentWorkbookSnapshot;
        private Penguin.Importing.XbrlImportMap currentWorkbookImportMap;
        private Penguin.Rendering.LabelResolver currentWorkbookLabelResolver;
        private bool syncingTableVisibility;

        internal Microsoft.Office.Tools.CustomTaskPaneCollection CustomTaskPanes;
        internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;

        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        internal Excel.Application Application;

        internal static void WriteTrace(string message)
        {
            try
            {
                File.AppendAllText(TracePath, DateTime.Now.ToString("O") + " " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        public bool IsPenguinWorkbookActive { get; private set; }
        public bool CanInsertExcelTemplateIntoActiveWorkbook { get; private set; }
        public bool CanImportXbrlIntoActiveWorkbook { get; private set; }
        public bool ActiveTableSupportsRowOperations { get; private set; }
        public bool ActiveTableSupportsColumnOperations { get; private set; }

        public bool IsLicenseActive => licenseManager.IsActive;
        public bool HasLicense => licenseManager.HasLicense;
        public bool CanUseStandardFeatures => licenseManager.CanUseStandardFeatures;
        public bool CanGeneratePaidOutputs => licenseManager.CanGeneratePaidOutputs;

        public async void ValidateActiveWorkbook()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null || !IsPenguinWorkbookActive)
            {
                MessageBox.Show("Open a Penguin Excel workbook before running validation.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var pane = EnsureResultsPane();
            pane.BeginOperation(workbook.Name, "Validating workbook...");
            using (var cancellation = BeginOperation())
            {
                try
                {
                    var workbookCopy = SaveWorkbookCopy(workbook);
                    var xbrlPath = Path.ChangeExtension(workbookCopy, ".xbrl");
                    try
                    {
                        var progressResult = await RunWithProgressDialog(
                            pane,
                            "ObbeRa",
                            "Validating workbook...",
                            (progress, cancellationToken) => ValidateWorkbookCopy(workbookCopy, xbrlPath, progress, cancellationToken),
                            cancellation);
                        ShowOperationResult(pane, progressResult);
                        TrackOperationResult("validation", "validate_workbook", workbook, progressResult, "Workbook validation completed");
                    }
                    finally
                    {
                        DeleteQuietly(workbookCopy);
                        DeleteQuietly(xbrlPath);
                    }
                }
                catch (OperationCanceledException)
                {
                    pane.Cancel("Validation canceled");
                    TrackActivity("validation", "validate_workbook", workbook, false, "canceled", "Workbook validation canceled", null);
                }
                catch (Exception ex)
                {
                    pane.Fail("Validation failed", ex);
                    TrackException("exception", "validate_workbook", ex, workbook, "Validation failed");
                }
                finally
                {
                    EndOperation(cancellation);
                }
            }
        }

        public async void ExportActiveWorkbookToXbrl()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null || !IsPenguinWorkbookActive)
            {
                MessageBox.Show("Open a Penguin Excel workbook before exporting XBRL.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "XBRL files|*.xbrl|XML files|*.xml|All files|*.*";
                dialog.DefaultExt = "xbrl";
                dialog.AddExtension = true;
                dialog.InitialDirectory = WorkbookDirectory(workbook);
                dialog.FileName = Path.GetFileNameWithoutExtension(workbook.Name) + ".xbrl";
                dialog.Title = "Export to XBRL";

                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                var pane = EnsureResultsPane();
                pane.BeginOperation(workbook.Name, "Exporting workbook to XBRL...");
                using (var cancellation = BeginOperation())
                {
                try
                {
                    var workbookCopy = SaveWorkbookCopy(workbook);
                    try
                    {
                        var progressResult = await RunWithProgressDialog(
                            pane,
                            "ObbeRa",
                            "Exporting workbook to XBRL...",
                            (progress, cancellationToken) => ExportWorkbookCopy(workbookCopy, dialog.FileName, progress, cancellationToken),
                            cancellation);
                        ShowOperationResult(pane, progressResult);
                        TrackOperationResult("export", "export_xbrl", workbook, progressResult, "XBRL export completed", dialog.FileName);

                        if (progressResult.Success)
                        {
                            MessageBox.Show("Exported XBRL to:" + Environment.NewLine + dialog.FileName, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    finally
                    {
                        DeleteQuietly(workbookCopy);
                    }
                }
                catch (OperationCanceledException)
                {
                    pane.Cancel("Export canceled");
                    TrackActivity("export", "export_xbrl", workbook, false, "canceled", "XBRL export canceled", new { output = dialog.FileName });
                }
                catch (Exception ex)
                {
                    pane.Fail("Export failed", ex);
                    TrackException("exception", "export_xbrl", ex, workbook, "XBRL export failed", new { output = dialog.FileName });
                }
                finally
                {
                    EndOperation(cancellation);
                }
                }
            }
        }

        public async void ExportActiveWorkbookToXbrlCsv()
        {
            if (!await EnsurePaidOutputAccess("XBRL-CSV generation"))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null || !IsPenguinWorkbookActive)
            {
                MessageBox.Show("Open a Penguin Excel workbook before exporting XBRL-CSV.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var jurisdiction = ResolveCountryForCsvExport(workbook);
            if (jurisdiction.Length == 0)
            {
                return;
            }

            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose where to save the generated XBRL-CSV report package";
                dialog.SelectedPath = WorkbookDirectory(workbook);
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                await RenderActiveWorkbook(workbook, Penguin.Rendering.RenderFormat.XbrlCsv, dialog.SelectedPath, "XBRL-CSV", "Exporting workbook to XBRL-CSV...", jurisdiction);
            }
        }

        public async void ExportActiveWorkbookToHtml()
        {
            if (!await EnsurePaidOutputAccess("HTML generation"))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null || !IsPenguinWorkbookActive)
            {
                MessageBox.Show("Open a Penguin Excel workbook before exporting HTML.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "HTML files|*.html|All files|*.*";
                dialog.DefaultExt = "html";
                dialog.AddExtension = true;
                dialog.InitialDirectory = WorkbookDirectory(workbook);
                dialog.FileName = Path.GetFileNameWithoutExtension(workbook.Name) + ".html";
                dialog.Title = "Export to HTML";

                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                await RenderActiveWorkbook(workbook, Penguin.Rendering.RenderFormat.Html, dialog.FileName, "HTML", "Exporting workbook to HTML...");
            }
        }

        public async void SyncActiveWorkbookTableVisibility()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            try
            {
                var workbook = Application.ActiveWorkbook;
                if (workbook == null || !IsPenguinWorkbookActive)
                {
                    MessageBox.Show("Open a Penguin Excel workbook before syncing table visibility.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                SyncWorkbookTableVisibility(workbook);
                currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                workbookSidePaneControl?.SetWorkbook(currentWorkbookSnapshot);
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public async void ShowTaxonomyManagement()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: true))
            {
                return;
            }

            using (var dialog = new TaxonomyManagementDialog())
            {
                dialog.TaxonomyOperationCompleted += (_, args) =>
                {
                    TrackTaxonomyOperation(args.Operation, args.RequestedTaxonomy, args.Result);
                };
                dialog.ShowDialog(new ExcelWindow(Application.Hwnd));
                TrackInstalledTaxonomyInventory("taxonomy_dialog_closed");
            }
        }

        public async void InsertExcelTemplateIntoActiveWorkbook()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: true))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null)
            {
                MessageBox.Show("Open a blank Excel workbook before inserting an Excel template.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            RefreshActiveWorkbookState();
            if (IsPenguinWorkbookActive)
            {
                MessageBox.Show("The active workbook is already a Penguin workbook.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!IsWorkbookEffectivelyBlank(workbook))
            {
                MessageBox.Show("Start from a blank workbook before inserting a Penguin Excel template.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new TemplateEntrypointSelectionDialog())
            {
                if (dialog.ShowDialog(new ExcelWindow(Application.Hwnd)) != DialogResult.OK ||
                    dialog.SelectedTaxonomy == null ||
                    dialog.SelectedEntrypoint == null)
                {
                    return;
                }

                var selectedTaxonomy = dialog.SelectedTaxonomy;
                var selectedEntrypoint = dialog.SelectedEntrypoint;
                var templatePath = CreateTempWorkbookPath(".xlsx");

                using (var cancellation = BeginOperation())
                {
                    try
                    {
                        if (!selectedTaxonomy.Installed)
                        {
                            var installResult = await InstallTaxonomyWithProgress(selectedTaxonomy);
                            if (!installResult.Success)
                            {
                                TrackTemplateActivity(workbook, selectedTaxonomy, selectedEntrypoint, false, "taxonomy_install_failed", installResult.Message, new { details = installResult.Message, affectedFiles = installResult.AffectedFiles });
                                MessageBox.Show(installResult.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                return;
                            }

                            selectedTaxonomy = installResult.Taxonomy;
                        }

                        var request = new Penguin.Rendering.Excel.ExcelTemplateRequest
                        {
                            Taxonomy = selectedTaxonomy,
                            Entrypoint = dialog.SelectedEntrypoint,
                            OutputPath = templatePath,
                            HideUnreportedTables = true,
                            IncludedTableCodes = Array.Empty<string>()
                        };

                        var templateResult = await GenerateTemplateWithProgress(request, cancellation);
                        if (!templateResult.Success)
                        {
                            TrackTemplateActivity(workbook, selectedTaxonomy, selectedEntrypoint, false, "generation_failed", TemplateGenerationMessage(templateResult), TemplateResultDetails(templateResult));
                            MessageBox.Show(TemplateGenerationMessage(templateResult), "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        ImportGeneratedWorkbookIntoCurrentWorkbook(workbook, templateResult.OutputPath, "Inserting Penguin Excel template...");
                        ReapplyGeneratedWorkbookValidations(workbook, templateResult.OutputPath);
                        InvalidateCurrentWorkbookMetadataCache();
                        RefreshActiveWorkbookState();
                        SyncWorkbookTableVisibility(workbook);
                        ShowWorkbookSidePane(workbook);
                        ActivateFirstUserWorksheet(workbook);
                        Globals.Ribbons.PenguinRibbon.Refresh();
                        TrackTemplateActivity(workbook, selectedTaxonomy, selectedEntrypoint, true, "inserted", "Template inserted", TemplateResultDetails(templateResult));
                    }
                    catch (OperationCanceledException)
                    {
                        TrackTemplateActivity(workbook, selectedTaxonomy, selectedEntrypoint, false, "canceled", "Template insertion canceled", null);
                        MessageBox.Show("Template insertion canceled.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    catch (Exception ex)
                    {
                        TrackException("exception", "insert_template", ex, workbook, "Template insertion failed", TaxonomySelectionDetails(selectedTaxonomy, selectedEntrypoint));
                        MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        DeleteQuietly(templatePath);
                        EndOperation(cancellation);
                    }
                }
            }
        }

        public async void ImportXbrlFileIntoActiveWorkbook()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: true))
            {
                return;
            }

            var workbook = Application.ActiveWorkbook;
            if (workbook == null)
            {
                MessageBox.Show("Open a blank Excel workbook before importing an XBRL file.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            RefreshActiveWorkbookState();
            if (IsPenguinWorkbookActive)
            {
                MessageBox.Show("The active workbook is already a Penguin workbook.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!IsWorkbookEffectivelyBlank(workbook))
            {
                MessageBox.Show("Start from a blank workbook before importing an XBRL file.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "XBRL/XML files|*.xbrl;*.xml";
                dialog.Title = "Import XBRL File";

                if (dialog.ShowDialog(new ExcelWindow(Application.Hwnd)) != DialogResult.OK)
                {
                    return;
                }

                var renderedWorkbookPath = CreateTempWorkbookPath(".xlsx");
                var pane = EnsureResultsPane();
                pane.BeginOperation(workbook.Name, "Importing XBRL file...");
                using (var cancellation = BeginOperation())
                {
                    try
                    {
                        var result = await RunWithProgressDialog(
                            pane,
                            "ObbeRa",
                            "Importing XBRL file...",
                            (progress, cancellationToken) => RenderXbrlFileToExcelWorkbook(dialog.FileName, renderedWorkbookPath, progress, cancellationToken),
                            cancellation);
                        ShowOperationResult(pane, result);
                        if (!result.Success)
                        {
                            MessageBox.Show(result.Details.Length == 0 ? "Import failed." : result.Details, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        ImportGeneratedWorkbookIntoCurrentWorkbook(workbook, result.OutputPath, "Importing XBRL file...");
                        InvalidateCurrentWorkbookMetadataCache();
                        RefreshActiveWorkbookState();
                        SyncWorkbookTableVisibility(workbook);
                        ShowWorkbookSidePane(workbook);
                        ActivateFirstUserWorksheet(workbook);
                        Globals.Ribbons.PenguinRibbon.Refresh();
                    }
                    catch (OperationCanceledException)
                    {
                        pane.Cancel("Import canceled");
                    }
                    catch (Exception ex)
                    {
                        pane.Fail("Import failed", ex);
                        MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        DeleteQuietly(renderedWorkbookPath);
                        EndOperation(cancellation);
                    }
                }
            }
        }

        public async void DeleteOpenTableRow()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            try
            {
                var active = ActiveOpenTable(rowOperation: true);
                if (active == null)
                {
                    MessageBox.Show("Select a row-based open table before deleting a row.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var rows = active.Value.ListObject.ListRows;
                if (rows.Count == 0)
                {
                    MessageBox.Show("There are no open rows to delete.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var selectedIndex = ListRowIndexForSelection(active.Value.ListObject, Application.Selection as Excel.Range);
                if (selectedIndex <= 0)
                {
                    selectedIndex = rows.Count;
                }

                rows[selectedIndex].Delete();
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public async void AddOpenTableColumn()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            try
            {
                var active = ActiveOpenTable(rowOperation: false);
                if (active == null)
                {
                    MessageBox.Show("Select a column-based open table before adding a column.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var columns = active.Value.ListObject.ListColumns;
                var insertAt = ListColumnIndexForSelection(active.Value.ListObject, Application.Selection as Excel.Range);
                if (insertAt <= 0)
                {
                    insertAt = columns.Count;
                }

                var added = columns.Add(insertAt + 1);
                InitializeAddedOpenTableColumn(active.Value.Table, active.Value.ListObject, insertAt, added);
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        public async void DeleteOpenTableColumn()
        {
            if (!await EnsureStandardFeatureAccess(allowTrialStart: false))
            {
                return;
            }

            try
            {
                var active = ActiveOpenTable(rowOperation: false);
                if (active == null)
                {
                    MessageBox.Show("Select a column-based open table before deleting a column.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var columns = active.Value.ListObject.ListColumns;
                if (columns.Count == 0)
                {
                    MessageBox.Show("There are no open columns to delete.", "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var selectedIndex = ListColumnIndexForSelection(active.Value.ListObject, Application.Selection as Excel.Range);
                if (selectedIndex <= 0)
                {
                    selectedIndex = columns.Count;
                }

                columns[selectedIndex].Delete();
                UpdateSidePaneContext();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private async Task RenderActiveWorkbook(Excel.Workbook workbook, Penguin.Rendering.RenderFormat format, string outputPath, string label, string operationMessage, string countryCode = "")
        {
            var pane = EnsureResultsPane();
            pane.BeginOperation(workbook.Name, operationMessage);
            using (var cancellation = BeginOperation())
            {
                try
                {
                    var workbookCopy = SaveWorkbookCopy(workbook);
                    var xbrlPath = Path.ChangeExtension(workbookCopy, ".xbrl");
                    try
                    {
                        var result = await RunWithProgressDialog(
                            pane,
                            "ObbeRa",
                            operationMessage,
                            (progress, cancellationToken) => RenderWorkbookCopy(workbookCopy, xbrlPath, outputPath, format, countryCode, progress, cancellationToken),
                            cancellation);
                        ShowOperationResult(pane, result);
                        TrackOperationResult("export", "export_" + label.ToLowerInvariant().Replace("-", "_"), workbook, result, label + " export completed", outputPath);

                        if (result.Success)
                        {
                            MessageBox.Show("Exported " + label + " to:" + Environment.NewLine + result.OutputPath, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    finally
                    {
                        DeleteQuietly(workbookCopy);
                        DeleteQuietly(xbrlPath);
                    }
                }
                catch (OperationCanceledException)
                {
                    pane.Cancel(label + " export canceled");
                    TrackActivity("export", "export_" + label.ToLowerInvariant().Replace("-", "_"), workbook, false, "canceled", label + " export canceled", new { output = outputPath, format = format.ToString(), jurisdiction = countryCode });
                }
                catch (Exception ex)
                {
                    pane.Fail(label + " export failed", ex);
                    TrackException("exception", "export_" + label.ToLowerInvariant().Replace("-", "_"), ex, workbook, label + " export failed", new { output = outputPath, format = format.ToString(), jurisdiction = countryCode });
                }
                finally
                {
                    EndOperation(cancellation);
                }
            }
        }

        private OperationResult ValidateWorkbookCopy(string workbookPath, string xbrlPath, Action<ObbeRa.PenguinProgress> progress, CancellationToken cancellationToken)
        {
            var importer = new Penguin.Importing.Excel.ExcelImporter();
            var exportResult = importer.Import(new Penguin.Importing.ImportRequest
            {
                InputPath = workbookPath,
                OutputPath = xbrlPath,
                ProgressCallback = progress,
                CancellationToken = cancellationToken
            });

            cancellationToken.ThrowIfCancellationRequested();

            if (!exportResult.Success)
            {
                return new OperationResult(false, "Workbook export failed", exportResult, null, null, "");
            }

            var navigationIndex = BuildNavigationIndex(workbookPath);
            var validator = new ObbeRa.Validator();
            var validationResult = validator.Validate(xbrlPath, new ObbeRa.ValidationOptions
            {
                EvaluateFormulaRules = true,
                ProgressCallback = progress,
                CancellationToken = cancellationToken
            });

            return new OperationResult(
                validationResult.Valid,
                validationResult.Valid ? "Validation completed: valid" : "Validation completed: invalid",
                exportResult,
                validationResult,
                navigationIndex,
                FormatValidationResult(exportResult, validationResult));
        }

        private OperationResult ExportWorkbookCopy(string workbookPath, string outputPath, Action<ObbeRa.PenguinProgress> progress, CancellationToken cancellationToken)
        {
            var importer = new Penguin.Importing.Excel.ExcelImporter();
            var exportResult = importer.Import(new Penguin.Importing.ImportRequest
            {
                InputPath = workbookPath,
                OutputPath = outputPath,
                ProgressCallback = progress,
                CancellationToken = cancellationToken
            });

            var message = exportResult.Success ? "Export completed" : "Export failed";
            return new OperationResult(exportResult.Success, message, exportResult, null, null, FormatImportResult(exportResult));
        }
    }
}
