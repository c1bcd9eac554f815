/*
 * Connects the ribbon's buttons to the add-in object and decides which of them can be used. Each
 * click handler writes a trace entry, then passes the work to the matching method on
 * Globals.ThisAddIn and does nothing else. Refresh reads license and workbook flags from the
 * add-in and sets every button's Enabled state. The ribbon's Load event runs Refresh once. Because
 * the flags are read only when Refresh runs, the buttons show the state as of the last call.
 */
using Microsoft.Office.Tools.Ribbon;

namespace ObbeRa.ExcelAddIn
{
    public partial class PenguinRibbon
    {
        /// <summary>
        /// Most buttons start disabled in the designer setup. This first Refresh is what makes them
        /// usable.
        /// </summary>
        private void PenguinRibbon_Load(object sender, RibbonUIEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.Load");
            this.Refresh();
        }

        /// <summary>
        /// Every handler below follows the same pattern: write a trace tag, then delegate. A new
        /// button needs its own tag and a matching add-in method.
        /// </summary>
        private void ValidateButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.Validate");
            Globals.ThisAddIn.ValidateActiveWorkbook();
        }

        private void InsertExcelTemplateButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.InsertExcelTemplate");
            Globals.ThisAddIn.InsertExcelTemplateIntoActiveWorkbook();
        }

        private void ImportXbrlFileButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.ImportXbrlFile");
            Globals.ThisAddIn.ImportXbrlFileIntoActiveWorkbook();
        }

        private void ExportButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.ExportToXbrl");
            Globals.ThisAddIn.ExportActiveWorkbookToXbrl();
        }

        private void ExportCsvButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.ExportToXbrlCsv");
            Globals.ThisAddIn.ExportActiveWorkbookToXbrlCsv();
        }

        private void ExportHtmlButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.ExportToHtml");
            Globals.ThisAddIn.ExportActiveWorkbookToHtml();
        }

        private void ToggleSidebarButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.ToggleSidebar");
            Globals.ThisAddIn.ToggleWorkbookSidebar();
        }

        private void AddRowButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.AddRow");
            Globals.ThisAddIn.AddOpenTableRow();
        }

        private void DeleteRowButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.DeleteRow");
            Globals.ThisAddIn.DeleteOpenTableRow();
        }

        private void AddColumnButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.AddColumn");
            Globals.ThisAddIn.AddOpenTableColumn();
        }

        private void DeleteColumnButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.DeleteColumn");
            Globals.ThisAddIn.DeleteOpenTableColumn();
        }

        private void TaxonomiesButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.Taxonomies");
            Globals.ThisAddIn.ShowTaxonomyManagement();
        }

        private void LicenseButton_Click(object sender, RibbonControlEventArgs e)
        {
            ThisAddIn.WriteTrace("Ribbon.License");
            Globals.ThisAddIn.ShowLicense();
        }

        /// <summary>
        /// Rebuilds the enablement of every button from the add-in's current flags. Run it again
        /// after a license, workbook or selection change, or the ribbon shows stale state.
        /// </summary>
        internal void Refresh()
        {
            ThisAddIn.WriteTrace("Ribbon.Refresh");
            var licensed = Globals.ThisAddIn.CanUseStandardFeatures;
            var paidOutputs = Globals.ThisAddIn.CanGeneratePaidOutputs;
            // Trial means there is no license at all. This is separate from licensed, which comes
            // from CanUseStandardFeatures. Both can be false when a license exists but does not
            // grant standard features.
            var trial = !Globals.ThisAddIn.HasLicense;
            // Requires standard features as well as an active workbook. Validation, XBRL export,
            // the sidebar and table editing all depend on this single value.
            var workbookOpen = licensed && Globals.ThisAddIn.IsPenguinWorkbookActive;

            // Template insert and XBRL import also work in trial. For example, with no license,
            // trial is true, so this button follows CanInsertExcelTemplateIntoActiveWorkbook while
            // Validate stays off. Because of short-circuiting, that flag is not read when neither
            // licensed nor trial is true.
            this.insertExcelTemplateButton.Enabled = ((licensed || trial) && Globals.ThisAddIn.CanInsertExcelTemplateIntoActiveWorkbook);
            this.insertExcelTemplateButton.Visible = true;
            this.importXbrlFileButton.Enabled = ((licensed || trial) && Globals.ThisAddIn.CanImportXbrlIntoActiveWorkbook);
            this.importXbrlFileButton.Visible = true;
            this.validateButton.Enabled = workbookOpen;
            this.exportButton.Enabled = workbookOpen;
            // CSV and HTML export depend on the paid-output flag rather than on licensed. They
            // still need an active workbook.
            this.exportCsvButton.Enabled = paidOutputs && Globals.ThisAddIn.IsPenguinWorkbookActive;
            this.exportHtmlButton.Enabled = paidOutputs && Globals.ThisAddIn.IsPenguinWorkbookActive;
            this.toggleSidebarButton.Enabled = workbookOpen;
            // Add and delete share one condition per axis. Row buttons follow
            // ActiveTableSupportsRowOperations and column buttons follow
            // ActiveTableSupportsColumnOperations.
            this.addRowButton.Enabled = workbookOpen && Globals.ThisAddIn.ActiveTableSupportsRowOperations;
            this.deleteRowButton.Enabled = workbookOpen && Globals.ThisAddIn.ActiveTableSupportsRowOperations;
            this.addColumnButton.Enabled = workbookOpen && Globals.ThisAddIn.ActiveTableSupportsColumnOperations;
            this.deleteColumnButton.Enabled = workbookOpen && Globals.ThisAddIn.ActiveTableSupportsColumnOperations;
            // Settings buttons are always enabled, so taxonomies and the license can be managed in
            // any state.
            this.taxonomiesButton.Enabled = true;
            this.licenseButton.Enabled = true;
        }
    }
}
