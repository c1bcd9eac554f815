/*
 * Turns a workbook into an XBRL instance and then into XBRL-CSV or HTML, and renders an XBRL file
 * back into an Excel workbook. It also checks the license before features run, and offers a trial
 * or the purchase page when access is refused. Activity and exceptions are reported through
 * licenseManager.TrackActivity as ActivityLog records, and the helper methods build their
 * anonymous detail objects. Long background jobs (taxonomy download, template generation) run
 * under a modal ProgressDialog that a 100 ms UI timer closes when the task finishes. The generated
 * workbook's sheets can then replace the sheets of the current workbook.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.CSharp.RuntimeBinder;
using Penguin.Importing;
using Penguin.Importing.Excel;
using Penguin.Rendering;
using Penguin.Rendering.Csv;
using Penguin.Rendering.Excel;
using Penguin.Rendering.Html;
using ObbeRa;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelTool = Microsoft.Office.Tools.Excel;
using Office = Microsoft.Office.Core;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Runs in two stages: first import the workbook into an XBRL instance at xbrlPath, then
        /// render that instance to outputPath. The same progress callback and cancellation token go
        /// to the importer, the renderer and its validation options, so one cancel covers both
        /// stages.
        /// </summary>
        private OperationResult RenderWorkbookCopy(string workbookPath, string xbrlPath, string outputPath, RenderFormat format, string countryCode, Action<PenguinProgress> progress, CancellationToken cancellationToken)
        {
            var import = new ExcelImporter().Import(new ImportRequest
            {
                InputPath = workbookPath,
                OutputPath = xbrlPath,
                ProgressCallback = progress,
                CancellationToken = cancellationToken
            });
            // Checked even when the import succeeded, so a cancel that arrives during import
            // throws OperationCanceledException here instead of starting the render.
            cancellationToken.ThrowIfCancellationRequested();
            if (!import.Success)
            {
                // The failure result keeps the import result, so its diagnostics can be reported.
                // The details text and output path are left empty because nothing was rendered.
                return new OperationResult(false, "Workbook export failed", import, null, null, "", "");
            }

            // Every format except XbrlCsv goes to the HTML renderer, and the status label below
            // follows the same split.
            RenderResult render = format == RenderFormat.XbrlCsv
                ? new CsvRenderer().Render(new RenderRequest { InstancePath = xbrlPath, OutputPath = outputPath, Format = format, CountryCode = countryCode, ValidationOptions = new ValidationOptions { ProgressCallback = progress, CancellationToken = cancellationToken }, ProgressCallback = progress, CancellationToken = cancellationToken })
                : new HtmlRenderer().Render(new RenderRequest { InstancePath = xbrlPath, OutputPath = outputPath, Format = format, CountryCode = countryCode, ValidationOptions = new ValidationOptions { ProgressCallback = progress, CancellationToken = cancellationToken }, ProgressCallback = progress, CancellationToken = cancellationToken });
            // Worked example: XbrlCsv with a failed render gives "XBRL-CSV export failed", and any
            // other format that succeeds gives "HTML export completed".
            var formatName = format == RenderFormat.XbrlCsv ? "XBRL-CSV" : "HTML";
            var status = render.Success ? formatName + " export completed" : formatName + " export failed";
            // Uses the path the renderer reports rather than the requested outputPath, and formats
            // the render's tables, timing and diagnostics into the details text.
            return new OperationResult(render.Success, status, null, null, null, RenderDetails(render), render.OutputPath);
        }

        /// <summary>
        /// One stage only: renders an existing XBRL instance to an Excel workbook, with both
        /// IncludeUnreportedTables and HideUnreportedTables set. The status text is "Import
        /// completed" or "Import failed".
        /// </summary>
        private OperationResult RenderXbrlFileToExcelWorkbook(string xbrlPath, string outputPath, Action<PenguinProgress> progress, CancellationToken cancellationToken)
        {
            RenderResult render = new ExcelRenderer().Render(new RenderRequest
            {
                InstancePath = xbrlPath,
                OutputPath = outputPath,
                Format = RenderFormat.Excel,
                IncludeUnreportedTables = true,
                HideUnreportedTables = true,
                ValidationOptions = new ValidationOptions { ProgressCallback = progress, CancellationToken = cancellationToken },
                ProgressCallback = progress,
                CancellationToken = cancellationToken
            });
            var status = render.Success ? "Import completed" : "Import failed";
            return new OperationResult(render.Success, status, null, null, null, RenderDetails(render), render.OutputPath);
        }

        /// <summary>
        /// Shows the license dialog modally, owned by Excel's main window. The dialog result is
        /// discarded and the dialog is disposed when it closes.
        /// </summary>
        public void ShowLicense()
        {
            using (var dialog = new LicenseDialog(licenseManager))
            {
                _ = dialog.ShowDialog(new ExcelWindow(Application.Hwnd));
            }
        }

        /// <summary>
        /// Refreshes the status first so the decision uses the newest state. It returns true at
        /// once if standard features are allowed. It offers the trial flow only when there is no
        /// license at all and the caller allows it; in every other refused case it shows the
        /// purchase prompt and returns false.
        /// </summary>
        private async Task<bool> EnsureStandardFeatureAccess(bool allowTrialStart)
        {
            await RefreshLicenseStatus();
            if (licenseManager.CanUseStandardFeatures)
            {
                return true;
            }

            if (!licenseManager.HasLicense && allowTrialStart)
            {
                return await StartTrialFlow();
            }

            await ShowLockedPurchasePrompt();
            return false;
        }

        /// <summary>
        /// A stricter gate than standard access: it checks CanGeneratePaidOutputs. When access is
        /// refused it returns false even if the user opens the purchase page, so the caller has to
        /// ask again later.
        /// </summary>
        private async Task<bool> EnsurePaidOutputAccess(string featureName)
        {
            await RefreshLicenseStatus();
            if (licenseManager.CanGeneratePaidOutputs)
            {
                return true;
            }

            var status = licenseManager.CurrentStatus();
            // An active trial gets a message that names the blocked feature and says the trial
            // still covers the rest. Any other status gets the generic "not active" message.
            var message = status.IsActive && status.IsTrial
                ? featureName + " is available with a paid ObbeRa license. Your trial remains active for the other add-in features."
                : "ObbeRa is not active on this computer. Purchase a license to continue.";
            var result = MessageBox.Show(
                message + Environment.NewLine + Environment.NewLine + "Open the purchase page now?",
                "ObbeRa",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (result == DialogResult.Yes)
            {
                await licenseManager.OpenPurchaseCheckout();
            }

            return false;
        }

        /// <summary>
        /// Returns false without contacting the license manager if the dialog is not confirmed with
        /// OK. The name, email and company entered in the dialog are sent to StartTrial.
        /// </summary>
        private async Task<bool> StartTrialFlow()
        {
            using (var dialog = new TrialStartDialog())
            {
                if (dialog.ShowDialog(new ExcelWindow(Application.Hwnd)) != DialogResult.OK)
                {
                    return false;
                }

                LicenseManager.TrialStartResult result;
                try
                {
                    result = await licenseManager.StartTrial(
                        dialog.CustomerName,
                        dialog.CustomerEmail,
                        dialog.CustomerCompany);
                }
                catch (Exception ex)
                {
                    // An exception from StartTrial is shown as a warning and treated as a refusal,
                    // so callers only ever get true or false.
                    MessageBox.Show("Could not start the trial: " + ex.Message, "ObbeRa", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                // The manager's message is always shown. The icon is Information when a trial was
                // created and Exclamation otherwise.
                MessageBox.Show(
                    result.Message,
                    "ObbeRa",
                    MessageBoxButtons.OK,
                    result.Created ? MessageBoxIcon.Information : MessageBoxIcon.Exclamation);
                // Both must hold: a created trial returns true only if the manager now also
                // reports standard access. The ribbon is refreshed only on this path.
                if (result.Created && licenseManager.CanUseStandardFeatures)
                {
                    Globals.Ribbons.PenguinRibbon.Refresh();
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Shared by the gates when access is refused. A trial status gets a fixed "trial has
        /// ended" text, and any other status shows the manager's own message. Checkout opens only
        /// on Yes.
        /// </summary>
        private async Task ShowLockedPurchasePrompt()
        {
            var status = licenseManager.CurrentStatus();
            var message = status.IsTrial ? "Your 14-day ObbeRa trial has ended." : status.Message;
            var result = MessageBox.Show(
                message + Environment.NewLine + Environment.NewLine + "Purchase a license to continue?",
                "ObbeRa",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information);
            if (result == DialogResult.Yes)
            {
                await licenseManager.OpenPurchaseCheckout();
            }
        }

        /// <summary>
        /// Any exception is traced and swallowed, so the gate methods carry on with whatever status
        /// the manager already holds. The ribbon is refreshed after the refresh call, so its state
        /// follows the license.
        /// </summary>
        private async Task RefreshLicenseStatus()
        {
            try
            {
                await licenseManager.RefreshStatusIfDue();
                Globals.Ribbons.PenguinRibbon.Refresh();
                if (licenseManager.IsActive)
                {
                    // Syncs the installed-taxonomy inventory only while the license is active.
                    // That method catches its own errors.
                    TrackInstalledTaxonomyInventory("license_status_refresh");
                }
            }
            catch (Exception ex)
            {
                WriteTrace("RefreshLicenseStatus failed: " + ex.GetType().Name + " " + ex.Message);
            }
        }

        /// <summary>
        /// Records unhandled UI-thread exceptions as tracking events with no workbook attached. The
        /// exception is not rethrown from here.
        /// </summary>
        private void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            TrackException("exception", "thread_exception", e.Exception, null, "Unhandled UI exception");
        }

        private void OnUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a thrown value that is not an Exception is
            // not recorded.
            if (e.ExceptionObject is Exception exception)
            {
                TrackException("exception", "unhandled_exception", exception, null, "Unhandled add-in exception");
            }
        }

        /// <summary>
        /// Wraps an OperationResult as an activity event with outcome "success" or "failed". The
        /// taxonomy fields come from the validation metadata when there is a validation. When
        /// Validation is null they are passed as null, so TrackActivity falls back to the
        /// workbook's own general data values.
        /// </summary>
        private void TrackOperationResult(string eventType, string operation, Workbook workbook, OperationResult result, string summary, string outputPath = "")
        {
            var validation = result.Validation;
            TrackActivity(
                eventType,
                operation,
                workbook,
                result.Success,
                result.Success ? "success" : "failed",
                summary,
                new { activeWorkbook = WorkbookActivityDetails(workbook), result = OperationResultDetails(result), outputPath },
                taxonomy: validation?.Metadata.Taxonomy,
                taxonomyVersion: validation?.Metadata.Version,
                entrypoint: validation?.Metadata.EntrypointName);
        }

        /// <summary>
        /// Fixed event type and operation for template insertion. The taxonomy fields come from the
        /// selected taxonomy and entrypoint, but a blank label, version or name still falls back to
        /// the workbook's values inside TrackActivity.
        /// </summary>
        private void TrackTemplateActivity(Workbook workbook, Taxonomy taxonomy, TaxonomyEntrypoint entrypoint, bool success, string outcome, string summary, object details)
        {
            TrackActivity(
                "template_insertion",
                "insert_template",
                workbook,
                success,
                outcome,
                summary,
                new { activeWorkbook = WorkbookActivityDetails(workbook), selection = TaxonomySelectionDetails(taxonomy, entrypoint), template = details },
                taxonomy: taxonomy.Label,
                taxonomyVersion: taxonomy.Version,
                entrypoint: entrypoint.Name);
        }

        /// <summary>
        /// "remove" and "reinstall" get their own event types. Every other operation string,
        /// including "install", maps to "taxonomy_install".
        /// </summary>
        private void TrackTaxonomyOperation(string operation, Taxonomy taxonomy, TaxonomyOperationResult result)
        {
            var eventType = operation switch
            {
                "remove" => "taxonomy_remove",
                "reinstall" => "taxonomy_reinstall",
                _ => "taxonomy_install"
            };
            // A result whose taxonomy has an empty Family counts as carrying no taxonomy, so the
            // requested one is reported instead. Both are kept in Details for comparison.
            var resultTaxonomy = result.Taxonomy.Family.Length == 0 ? taxonomy : result.Taxonomy;
            licenseManager.TrackActivity(new LicenseManager.ActivityLog
            {
                EventType = eventType,
                Operation = operation,
                Summary = result.Message,
                Outcome = result.Success ? "success" : "failed",
                Success = result.Success,
                Taxonomy = resultTaxonomy.Label,
                TaxonomyVersion = resultTaxonomy.Version,
                Details = new
                {
                    taxonomy = TaxonomyDetails(taxonomy),
                    resultTaxonomy = TaxonomyDetails(resultTaxonomy),
                    result.ConfirmationRequired,
                    result.Message,
                    result.AffectedFiles,
                    diagnostics = DiagnosticDetails(result.Diagnostics)
                }
            });
        }

        /// <summary>
        /// Sends the full list of installed taxonomies as one event, labelled with the caller's
        /// operation name.
        /// </summary>
        private void TrackInstalledTaxonomyInventory(string operation)
        {
            try
            {
                // Sorted case-insensitively by publisher, then by family, then by
                // TaxonomyOrder.SortKey descending within each family. Each entry is reduced to
                // the TaxonomyDetails shape.
                var installed = new TaxonomyManager()
                    .ListTaxonomies()
                    .Where(t => t.Installed)
                    .OrderBy(t => t.Publisher, StringComparer.OrdinalIgnoreCase)
                    .ThenBy(t => t.Family, StringComparer.OrdinalIgnoreCase)
                    .ThenByDescending(t => TaxonomyOrder.SortKey(t))
                    .Select(TaxonomyDetails)
                    .ToList();
                licenseManager.TrackActivity(new LicenseManager.ActivityLog
                {
                    EventType = "taxonomy_inventory",
                    Operation = operation,
                    Summary = "Installed taxonomy inventory synced",
                    Outcome = "success",
                    Success = true,
                    Details = new
                    {
                        count = installed.Count,
                        taxonomies = installed
                    }
                });
            }
            catch (Exception ex)
            {
                // A failure while listing or sending is recorded as an exception event under the
                // same operation name, so an inventory problem never reaches the caller.
                TrackException("exception", operation, ex, null, "Taxonomy inventory sync failed");
            }
        }

        /// <summary>
        /// The workbook may be null. In that case the name and taxonomy fields are empty strings
        /// and activeWorkbook is null. Otherwise the taxonomy fields are read from the workbook's
        /// general data.
        /// </summary>
        private void TrackException(string eventType, string operation, Exception exception, Workbook workbook, string summary, object details = null)
        {
            licenseManager.TrackActivity(new LicenseManager.ActivityLog
            {
                EventType = eventType,
                Operation = operation,
                Summary = summary,
                Outcome = "exception",
                Success = false,
                WorkbookName = workbook?.Name ?? "",
                Taxonomy = workbook == null ? "" : GeneralDataValue(workbook, "Taxonomy"),
                TaxonomyVersion = workbook == null ? "" : GeneralDataValue(workbook, "Version"),
                Entrypoint = workbook == null ? "" : GeneralDataValue(workbook, "EntrypointName"),
                ExceptionType = exception.GetType().FullName ?? exception.GetType().Name,
                ExceptionMessage = exception.Message,
                ExceptionStackTrace = exception.ToString(),
                Details = new { activeWorkbook = workbook == null ? null : WorkbookActivityDetails(workbook), details }
            });
        }

        /// <summary>
        /// The workbook must not be null, since its Name is read directly. Each taxonomy argument
        /// that is null or whitespace is replaced by the workbook's general data value. Example:
        /// taxonomy "X" with taxonomyVersion null gives Taxonomy "X" and TaxonomyVersion from
        /// GeneralDataValue(workbook, "Version").
        /// </summary>
        private void TrackActivity(string eventType, string operation, Workbook workbook, bool success, string outcome, string summary, object details, string taxonomy = null, string taxonomyVersion = null, string entrypoint = null)
        {
            licenseManager.TrackActivity(new LicenseManager.ActivityLog
            {
                EventType = eventType,
                Operation = operation,
                Summary = summary,
                Outcome = outcome,
                Success = success,
                WorkbookName = workbook.Name ?? "",
                Taxonomy = string.IsNullOrWhiteSpace(taxonomy) ? GeneralDataValue(workbook, "Taxonomy") : taxonomy,
                TaxonomyVersion = string.IsNullOrWhiteSpace(taxonomyVersion) ? GeneralDataValue(workbook, "Version") : taxonomyVersion,
                Entrypoint = string.IsNullOrWhiteSpace(entrypoint) ? GeneralDataValue(workbook, "EntrypointName") : entrypoint,
                Details = details
            });
        }

        /// <summary>
        /// A snapshot of the workbook's identity and general data, using the same key spellings
        /// GeneralDataValue is given elsewhere. isPenguinWorkbook and activeSheet describe the
        /// application's current state, not necessarily the workbook passed in.
        /// </summary>
        private object WorkbookActivityDetails(Workbook workbook)
        {
            return new
            {
                name = workbook.Name ?? "",
                fullName = FullWorkbookPath(workbook),
                isPenguinWorkbook = IsPenguinWorkbookActive,
                activeSheet = ActiveSheetName(),
                worksheetCount = WorksheetCount(workbook),
                taxonomy = GeneralDataValue(workbook, "Taxonomy"),
                publisher = GeneralDataValue(workbook, "Publisher"),
                family = GeneralDataValue(workbook, "Family"),
                version = GeneralDataValue(workbook, "Version"),
                entrypointName = GeneralDataValue(workbook, "EntrypointName"),
                entrypointUrl = GeneralDataValue(workbook, "entrypointUrl"),
                identifierScheme = GeneralDataValue(workbook, "IdentifierScheme"),
                referenceDate = GeneralDataValue(workbook, "referenceDate"),
                identifier = GeneralDataValue(workbook, "identifier"),
                reportingCurrency = GeneralDataValue(workbook, "reportingCurrency")
            };
        }

        /// <summary>
        /// The import and validation blocks are null when that stage is absent. Elapsed times are
        /// cast to long, which truncates, so 1234.9 ms becomes 1234. Only the first 100 unsatisfied
        /// formula rules are included.
        /// </summary>
        private static object OperationResultDetails(OperationResult result)
        {
            return new
            {
                result.Success,
                result.Status,
                result.OutputPath,
                import = result.Import == null ? null : new
                {
                    result.Import.Success,
                    result.Import.OutputPath,
                    elapsedMilliseconds = (long)result.Import.Elapsed.TotalMilliseconds,
                    result.Import.FactsWritten,
                    diagnostics = DiagnosticDetails(result.Import.Diagnostics)
                },
                validation = result.Validation == null ? null : new
                {
                    result.Validation.Valid,
                    elapsedMilliseconds = (long)result.Validation.Elapsed.TotalMilliseconds,
                    result.Validation.Metadata,
                    result.Validation.Stats,
                    formula = new
                    {
                        result.Validation.Formula.ProcessedRules,
                        result.Validation.Formula.SatisfiedRules,
                        result.Validation.Formula.UnsatisfiedRules,
                        unsatisfied = result.Validation.Formula.Unsatisfied.Take(100).ToList()
                    },
                    entrypoints = result.Validation.Entrypoints,
                    taxonomyPackages = result.Validation.TaxonomyPackageNames,
                    diagnostics = DiagnosticDetails(result.Validation.Diagnostics)
                },
                details = result.Details
            };
        }

        /// <summary>
        /// Reports the template's report dimensions and a table count, not the table contents,
        /// which keeps the event small.
        /// </summary>
        private static object TemplateResultDetails(ExcelTemplateResult result)
        {
            return new
            {
                result.Success,
                result.OutputPath,
                elapsedMilliseconds = (long)result.Elapsed.TotalMilliseconds,
                result.TablesRendered,
                diagnostics = DiagnosticDetails(result.Diagnostics),
                dimensions = new
                {
                    result.Report.FileName,
                    result.Report.SchemaRef,
                    result.Report.ReportingDate,
                    result.Report.EntityIdentifier,
                    tables = result.Report.Tables.Count
                }
            };
        }

        /// <summary>
        /// Pairs the shared taxonomy shape with the chosen entrypoint's name, description, version
        /// and schema references.
        /// </summary>
        private static object TaxonomySelectionDetails(Taxonomy taxonomy, TaxonomyEntrypoint entrypoint)
        {
            return new
            {
                taxonomy = TaxonomyDetails(taxonomy),
                entrypoint = new
                {
                    entrypoint.Name,
                    entrypoint.Description,
                    entrypoint.Version,
                    entrypoint.SchemaRefs
                }
            };
        }

        /// <summary>
        /// The shape used for every taxonomy in this file (selection, operation and inventory
        /// events), so they can be compared. Package and entrypoint collections are reduced to
        /// counts.
        /// </summary>
        private static object TaxonomyDetails(Taxonomy taxonomy)
        {
            return new
            {
                taxonomy.Publisher,
                taxonomy.Family,
                taxonomy.Version,
                taxonomy.Label,
                taxonomy.Description,
                taxonomy.SourceUrl,
                taxonomy.PublicationDate,
                taxonomy.Installed,
                packageCount = taxonomy.Packages.Count,
                entrypointCount = taxonomy.Entrypoints.Count
            };
        }

        /// <summary>
        /// The diagnostics are enumerated once into a list, so the counts and items describe the
        /// same set. The counts cover every diagnostic, but only the first 200 are listed. Example:
        /// 250 diagnostics with 10 errors give count 250, errors 10 and 200 items. Severities other
        /// than error and warning appear only in count.
        /// </summary>
        private static object DiagnosticDetails(IEnumerable<Diagnostic> diagnostics)
        {
            var items = diagnostics.ToList();
            return new
            {
                count = items.Count,
                errors = items.Count(d => d.Severity == Severity.Error),
                warnings = items.Count(d => d.Severity == Severity.Warning),
                items = items.Take(200).Select(d => new
                {
                    severity = d.Severity.ToDisplayString(),
                    code = d.Code,
                    d.Message,
                    d.File,
                    d.Line,
                    d.Column
                }).ToList()
            };
        }

        /// <summary>
        /// ActiveSheet can be a non-worksheet or missing, and the "as" cast then yields null, so
        /// the name is "". Any exception from Excel also gives "".
        /// </summary>
        private string ActiveSheetName()
        {
            try
            {
                return (Application.ActiveSheet as Worksheet)?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Counts only the Worksheets collection, so chart sheets are excluded. Any exception gives
        /// 0, so tracking never fails on this value.
        /// </summary>
        private static int WorksheetCount(Workbook workbook)
        {
            try
            {
                return workbook.Worksheets.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Installs the taxonomy on a worker thread while a modal, non-cancellable progress dialog
        /// shows package-by-package download progress, then tracks the outcome as an "install"
        /// operation.
        /// </summary>
        private async Task<TaxonomyOperationResult> InstallTaxonomyWithProgress(Taxonomy taxonomy)
        {
            using (var progressDialog = new ProgressDialog("ObbeRa", "Downloading taxonomy packages...", canCancel: false))
            {
                // Reading Handle creates the form's window before the download callback, which
                // runs on the Task.Run thread, starts calling Report.
                _ = progressDialog.Handle;
                var manager = new TaxonomyManager(new TaxonomyManagerOptions
                {
                    DownloadProgressCallback = progress =>
                    {
                        // Example: package 2 of 5 of a family gives "Downloading <family>
                        // <version> package 2 of 5". The bar uses the overall percentage, not the
                        // per-package one.
                        var message = $"Downloading {progress.Family} {progress.Version} package {progress.PackageIndex} of {progress.PackageCount}";
                        WriteTrace("TaxonomyDownload progress " + progress.PackageIndex + "/" + progress.PackageCount + " " + message);
                        progressDialog.Report(new PenguinProgress { Message = message, Percentage = progress.OverallPercentage });
                    }
                });
                // The manager finds the taxonomy in the registry by family and version; a failure
                // inside the task surfaces at the later await rather than here.
                var task = Task.Run(() => manager.InstallTaxonomy(taxonomy.Family, taxonomy.Version));
                // The WinForms timer ticks on the UI thread every 100 ms and closes the dialog
                // once the task has completed, which makes the modal ShowDialog below return.
                using (var closeTimer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    closeTimer.Tick += (sender, args) =>
                    {
                        if (task.IsCompleted && !progressDialog.IsDisposed)
                        {
                            progressDialog.Close();
                        }
                    };
                    progressDialog.Shown += async (sender, args) =>
                    {
                        try
                        {
                            _ = await task;
                        }
                        catch
                        {
                        }
                    };
                    closeTimer.Start();
                    try
                    {
                        // Skipped when the install finished before this point, so no dialog is
                        // shown at all.
                        if (!task.IsCompleted)
                        {
                            progressDialog.ShowDialog(new ExcelWindow(Application.Hwnd));
                        }
                    }
                    finally
                    {
                        // Stopped in finally so the timer cannot tick against the disposed dialog
                        // if ShowDialog throws.
                        closeTimer.Stop();
                    }

                    // A fault in the install is rethrown here, so no tracking event is recorded
                    // when the task fails.
                    var result = await task;
                    TrackTaxonomyOperation("install", taxonomy, result);
                    return result;
                }
            }
        }

        /// <summary>
        /// Builds a multi-line text of output path, tables, elapsed time and one indented line per
        /// diagnostic, or "Diagnostics: none". The table count uses invariant culture, and TrimEnd
        /// removes the last line break.
        /// </summary>
        private static string RenderDetails(RenderResult render)
        {
            var builder = new StringBuilder();
            builder.AppendLine("OutputPath: " + render.OutputPath);
            builder.AppendLine("TablesRendered: " + render.TablesRendered.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine("Elapsed: " + FormatElapsed(render.Elapsed));
            if (render.Diagnostics.Count > 0)
            {
                builder.AppendLine("Diagnostics:");
                foreach (var diagnostic in render.Diagnostics)
                {
                    builder.AppendLine("  " + diagnostic.Severity.ToTitleString() + " " + diagnostic.Code + ": " + diagnostic.Message);
                }
            }
            else
            {
                builder.AppendLine("Diagnostics: none");
            }

            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Same dialog-and-timer pattern as the taxonomy install, but this dialog can be cancelled.
        /// Cancel only signals the token source; the dialog still closes through the timer once the
        /// task completes.
        /// </summary>
        private async Task<ExcelTemplateResult> GenerateTemplateWithProgress(ExcelTemplateRequest request, CancellationTokenSource cancellation)
        {
            using (var progressDialog = new ProgressDialog("ObbeRa", "Generating Excel template...", canCancel: true))
            {
                progressDialog.CancelRequested += (sender, args) => cancellation.Cancel();
                _ = progressDialog.Handle;
                // The token given to Task.Run only prevents the work from starting if cancellation
                // comes first. In that case the await below throws TaskCanceledException. Once
                // Generate is running, this call does not hand it the token.
                var task = Task.Run(() => new ExcelTemplateRenderer().Generate(request), cancellation.Token);
                using (var closeTimer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                    closeTimer.Tick += (sender, args) =>
                    {
                        if (task.IsCompleted && !progressDialog.IsDisposed)
                        {
                            progressDialog.Close();
                        }
                    };
                    progressDialog.Shown += async (sender, args) =>
                    {
                        try
                        {
                            _ = await task;
                        }
                        catch
                        {
                        }
                    };
                    closeTimer.Start();
                    try
                    {
                        if (!task.IsCompleted)
                        {
                            progressDialog.ShowDialog(new ExcelWindow(Application.Hwnd));
                        }
                    }
                    finally
                    {
                        closeTimer.Stop();
                    }

                    return await task;
                }
            }
        }

        /// <summary>
        /// Replaces the sheets of targetWorkbook with those of the generated workbook file. It
        /// throws InvalidOperationException when the path is empty or the file does not exist.
        /// </summary>
        private void ImportGeneratedWorkbookIntoCurrentWorkbook(Workbook targetWorkbook, string generatedWorkbookPath, string statusMessage)
        {
            if (generatedWorkbookPath.Length == 0 || !File.Exists(generatedWorkbookPath))
            {
                throw new InvalidOperationException("The generated Excel workbook could not be found.");
            }

            // The alerts, events, screen updating and status bar settings are saved here and
            // restored in finally, whether or not the copy succeeds.
            var displayAlerts = Application.DisplayAlerts;
            var enableEvents = Application.EnableEvents;
            var screenUpdating = Application.ScreenUpdating;
            var previousStatus = Application.StatusBar;
            Workbook generatedWorkbook = null;
            try
            {
                Application.DisplayAlerts = false;
                Application.EnableEvents = false;
                Application.ScreenUpdating = false;
                Application.StatusBar = statusMessage;
                targetWorkbook.Activate();
                // The original sheets are captured before copying so that only they are deleted
                // afterwards. Copying first means the workbook always keeps at least one sheet,
                // which Excel requires.
                var existingSheets = WorkbookSheets(targetWorkbook);
                // Opened read-only with UpdateLinks 0, so external links are not updated while the
                // sheets are copied out.
                generatedWorkbook = Application.Workbooks.Open(generatedWorkbookPath, UpdateLinks: 0, ReadOnly: true);
                CopyWorksheets(generatedWorkbook, targetWorkbook);
                // Reactivated after the copy because opening the generated file makes it the
                // active workbook.
                targetWorkbook.Activate();
                DeleteWorksheets(existingSheets);
            }
            finally
            {
                try
                {
                    // Closed without saving. Any close error is swallowed so the application
                    // settings below are still restored. generatedWorkbook stays null if Open
                    // threw.
                    generatedWorkbook?.Close(false);
                }
                catch
                {
                }

                Application.StatusBar = previousStatus;
                Application.ScreenUpdating = screenUpdating;
                Application.DisplayAlerts = displayAlerts;
                Application.EnableEvents = enableEvents;
            }
        }

        /// <summary>
        /// Reads the import map from the generated file rather than from the target workbook. It
        /// collects the non-empty table sheet names, with duplicates removed case-insensitively.
        /// The enumeration defined names are refreshed before the validations are reapplied because
        /// the reapply step takes those names as input.
        /// </summary>
        private static void ReapplyGeneratedWorkbookValidations(Workbook workbook, string generatedWorkbookPath)
        {
            var map = ExcelImporter.ReadImportMap(generatedWorkbookPath);
            var tableSheetNames = map.Tables
                .Select(table => table.SheetName)
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var enumerationDefinedNames = RefreshEnumerationDefinedNames(workbook, map);
            ReapplyEnumerationValidations(workbook, map, tableSheetNames, enumerationDefinedNames);
        }

        /// <summary>
        /// Excel collections are indexed from 1, so the loop runs from 1 through Count, and Count
        /// is read once. The returned list is a fixed snapshot: sheets added later, such as those
        /// copied in by the import, are not in it.
        /// </summary>
        private static List<Worksheet> WorkbookSheets(Workbook workbook)
        {
            var result = new List<Worksheet>();
            var sheets = workbook.Worksheets;
            var count = sheets.Count;
            for (var index = 1; index <= count; index++)
            {
                result.Add((Worksheet)sheets[index]);
            }

            return result;
        }
    }
}
