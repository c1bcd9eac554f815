namespace ObbeRa.ExcelAddIn
{
    partial class PenguinRibbon : Microsoft.Office.Tools.Ribbon.RibbonBase
    {
        private System.ComponentModel.IContainer components;

        public PenguinRibbon()
            : base(Globals.Factory.GetRibbonFactory())
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.penguinTab = this.Factory.CreateRibbonTab();
            this.templateGroup = this.Factory.CreateRibbonGroup();
            this.insertExcelTemplateButton = this.Factory.CreateRibbonButton();
            this.importXbrlFileButton = this.Factory.CreateRibbonButton();
            this.validateGroup = this.Factory.CreateRibbonGroup();
            this.validateButton = this.Factory.CreateRibbonButton();
            this.exportGroup = this.Factory.CreateRibbonGroup();
            this.exportButton = this.Factory.CreateRibbonButton();
            this.exportCsvButton = this.Factory.CreateRibbonButton();
            this.exportHtmlButton = this.Factory.CreateRibbonButton();
            this.windowsGroup = this.Factory.CreateRibbonGroup();
            this.toggleSidebarButton = this.Factory.CreateRibbonButton();
            this.tableOperationsGroup = this.Factory.CreateRibbonGroup();
            this.rowOperationsBox = this.Factory.CreateRibbonBox();
            this.addRowButton = this.Factory.CreateRibbonButton();
            this.deleteRowButton = this.Factory.CreateRibbonButton();
            this.tableOperationsSeparator = this.Factory.CreateRibbonSeparator();
            this.columnOperationsBox = this.Factory.CreateRibbonBox();
            this.addColumnButton = this.Factory.CreateRibbonButton();
            this.deleteColumnButton = this.Factory.CreateRibbonButton();
            this.settingsGroup = this.Factory.CreateRibbonGroup();
            this.taxonomiesButton = this.Factory.CreateRibbonButton();
            this.licenseButton = this.Factory.CreateRibbonButton();
            this.penguinTab.SuspendLayout();
            this.templateGroup.SuspendLayout();
            this.validateGroup.SuspendLayout();
            this.exportGroup.SuspendLayout();
            this.windowsGroup.SuspendLayout();
            this.tableOperationsGroup.SuspendLayout();
            this.rowOperationsBox.SuspendLayout();
            this.columnOperationsBox.SuspendLayout();
            this.settingsGroup.SuspendLayout();
            this.SuspendLayout();
            this.penguinTab.Groups.Add(this.templateGroup);
            this.penguinTab.Groups.Add(this.validateGroup);
            this.penguinTab.Groups.Add(this.exportGroup);
            this.penguinTab.Groups.Add(this.windowsGroup);
            this.penguinTab.Groups.Add(this.tableOperationsGroup);
            this.penguinTab.Groups.Add(this.settingsGroup);
            this.penguinTab.Label = "ObbeRa";
            this.penguinTab.Name = "penguinTab";
            this.templateGroup.Items.Add(this.insertExcelTemplateButton);
            this.templateGroup.Items.Add(this.importXbrlFileButton);
            this.templateGroup.Label = "Template";
            this.templateGroup.Name = "templateGroup";
            this.insertExcelTemplateButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.insertExcelTemplateButton.Enabled = false;
            this.insertExcelTemplateButton.Label = "Insert Excel Template";
            this.insertExcelTemplateButton.Name = "insertExcelTemplateButton";
            this.insertExcelTemplateButton.OfficeImageId = "ListAddToAllContentTypes";
            this.insertExcelTemplateButton.ShowImage = true;
            this.insertExcelTemplateButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.InsertExcelTemplateButton_Click);
            this.importXbrlFileButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.importXbrlFileButton.Enabled = false;
            this.importXbrlFileButton.Label = "Import XBRL File";
            this.importXbrlFileButton.Name = "importXbrlFileButton";
            this.importXbrlFileButton.OfficeImageId = "FileOpen";
            this.importXbrlFileButton.ShowImage = true;
            this.importXbrlFileButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ImportXbrlFileButton_Click);
            this.validateGroup.Items.Add(this.validateButton);
            this.validateGroup.Label = "Validation";
            this.validateGroup.Name = "validateGroup";
            this.validateButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.validateButton.Enabled = false;
            this.validateButton.Label = "Validate";
            this.validateButton.Name = "validateButton";
            this.validateButton.OfficeImageId = "DataValidation";
            this.validateButton.ShowImage = true;
            this.validateButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ValidateButton_Click);
            this.exportGroup.Items.Add(this.exportButton);
            this.exportGroup.Items.Add(this.exportCsvButton);
            this.exportGroup.Items.Add(this.exportHtmlButton);
            this.exportGroup.Label = "Export";
            this.exportGroup.Name = "exportGroup";
            this.exportButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.exportButton.Enabled = false;
            this.exportButton.Label = "Export to XBRL";
            this.exportButton.Name = "exportButton";
            this.exportButton.OfficeImageId = "FileSaveAs";
            this.exportButton.ShowImage = true;
            this.exportButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ExportButton_Click);
            this.exportCsvButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.exportCsvButton.Enabled = false;
            this.exportCsvButton.Label = "Export to XBRL-CSV";
            this.exportCsvButton.Name = "exportCsvButton";
            this.exportCsvButton.OfficeImageId = "SaveSelectionToQuickTablesGallery";
            this.exportCsvButton.ShowImage = true;
            this.exportCsvButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ExportCsvButton_Click);
            this.exportHtmlButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.exportHtmlButton.Enabled = false;
            this.exportHtmlButton.Label = "Export to HTML";
            this.exportHtmlButton.Name = "exportHtmlButton";
            this.exportHtmlButton.OfficeImageId = "FileSaveAsWebPage";
            this.exportHtmlButton.ShowImage = true;
            this.exportHtmlButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ExportHtmlButton_Click);
            this.windowsGroup.Items.Add(this.toggleSidebarButton);
            this.windowsGroup.Label = "Windows";
            this.windowsGroup.Name = "windowsGroup";
            this.toggleSidebarButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.toggleSidebarButton.Enabled = false;
            this.toggleSidebarButton.Label = "Toggle sidebar";
            this.toggleSidebarButton.Name = "toggleSidebarButton";
            this.toggleSidebarButton.OfficeImageId = "TopToBottom";
            this.toggleSidebarButton.ShowImage = true;
            this.toggleSidebarButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.ToggleSidebarButton_Click);
            this.tableOperationsGroup.Items.Add(this.rowOperationsBox);
            this.tableOperationsGroup.Items.Add(this.tableOperationsSeparator);
            this.tableOperationsGroup.Items.Add(this.columnOperationsBox);
            this.tableOperationsGroup.Label = "Table Operations";
            this.tableOperationsGroup.Name = "tableOperationsGroup";
            this.rowOperationsBox.BoxStyle = Microsoft.Office.Tools.Ribbon.RibbonBoxStyle.Vertical;
            this.rowOperationsBox.Items.Add(this.addRowButton);
            this.rowOperationsBox.Items.Add(this.deleteRowButton);
            this.rowOperationsBox.Name = "rowOperationsBox";
            this.addRowButton.Enabled = false;
            this.addRowButton.Label = "Add Row";
            this.addRowButton.Name = "addRowButton";
            this.addRowButton.OfficeImageId = "TableInsertRowsAbove";
            this.addRowButton.ShowImage = true;
            this.addRowButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AddRowButton_Click);
            this.deleteRowButton.Enabled = false;
            this.deleteRowButton.Label = "Delete Row";
            this.deleteRowButton.Name = "deleteRowButton";
            this.deleteRowButton.OfficeImageId = "TableDeleteRows";
            this.deleteRowButton.ShowImage = true;
            this.deleteRowButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.DeleteRowButton_Click);
            this.tableOperationsSeparator.Name = "tableOperationsSeparator";
            this.columnOperationsBox.BoxStyle = Microsoft.Office.Tools.Ribbon.RibbonBoxStyle.Vertical;
            this.columnOperationsBox.Items.Add(this.addColumnButton);
            this.columnOperationsBox.Items.Add(this.deleteColumnButton);
            this.columnOperationsBox.Name = "columnOperationsBox";
            this.addColumnButton.Enabled = false;
            this.addColumnButton.Label = "Add Column";
            this.addColumnButton.Name = "addColumnButton";
            this.addColumnButton.OfficeImageId = "TableInsertColumnsLeft";
            this.addColumnButton.ShowImage = true;
            this.addColumnButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.AddColumnButton_Click);
            this.deleteColumnButton.Enabled = false;
            this.deleteColumnButton.Label = "Delete Column";
            this.deleteColumnButton.Name = "deleteColumnButton";
            this.deleteColumnButton.OfficeImageId = "TableDeleteColumns";
            this.deleteColumnButton.ShowImage = true;
            this.deleteColumnButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.DeleteColumnButton_Click);
            this.settingsGroup.Items.Add(this.taxonomiesButton);
            this.settingsGroup.Items.Add(this.licenseButton);
            this.settingsGroup.Label = "Settings";
            this.settingsGroup.Name = "settingsGroup";
            this.taxonomiesButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.taxonomiesButton.Label = "Taxonomies";
            this.taxonomiesButton.Name = "taxonomiesButton";
            this.taxonomiesButton.OfficeImageId = "ComAddInsDialog";
            this.taxonomiesButton.ShowImage = true;
            this.taxonomiesButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.TaxonomiesButton_Click);
            this.licenseButton.ControlSize = Microsoft.Office.Core.RibbonControlSize.RibbonControlSizeLarge;
            this.licenseButton.Label = "License";
            this.licenseButton.Name = "licenseButton";
            this.licenseButton.OfficeImageId = "SignatureLineInsert";
            this.licenseButton.ShowImage = true;
            this.licenseButton.Click += new Microsoft.Office.Tools.Ribbon.RibbonControlEventHandler(this.LicenseButton_Click);
            this.Name = "PenguinRibbon";
            this.RibbonType = "Microsoft.Excel.Workbook";
            this.Tabs.Add(this.penguinTab);
            this.Load += new Microsoft.Office.Tools.Ribbon.RibbonUIEventHandler(this.PenguinRibbon_Load);
            this.penguinTab.ResumeLayout(false);
            this.penguinTab.PerformLayout();
            this.templateGroup.ResumeLayout(false);
            this.templateGroup.PerformLayout();
            this.validateGroup.ResumeLayout(false);
            this.validateGroup.PerformLayout();
            this.exportGroup.ResumeLayout(false);
            this.exportGroup.PerformLayout();
            this.windowsGroup.ResumeLayout(false);
            this.windowsGroup.PerformLayout();
            this.tableOperationsGroup.ResumeLayout(false);
            this.tableOperationsGroup.PerformLayout();
            this.rowOperationsBox.ResumeLayout(false);
            this.rowOperationsBox.PerformLayout();
            this.columnOperationsBox.ResumeLayout(false);
            this.columnOperationsBox.PerformLayout();
            this.settingsGroup.ResumeLayout(false);
            this.settingsGroup.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion

        internal Microsoft.Office.Tools.Ribbon.RibbonTab penguinTab;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup templateGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup validateGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup exportGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup windowsGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup tableOperationsGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonBox rowOperationsBox;
        internal Microsoft.Office.Tools.Ribbon.RibbonSeparator tableOperationsSeparator;
        internal Microsoft.Office.Tools.Ribbon.RibbonBox columnOperationsBox;
        internal Microsoft.Office.Tools.Ribbon.RibbonGroup settingsGroup;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton insertExcelTemplateButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton importXbrlFileButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton validateButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton exportButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton exportCsvButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton exportHtmlButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton toggleSidebarButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton addRowButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton deleteRowButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton addColumnButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton deleteColumnButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton taxonomiesButton;
        internal Microsoft.Office.Tools.Ribbon.RibbonButton licenseButton;
    }
}
