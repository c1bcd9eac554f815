using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Penguin.Importing;
using Penguin.Importing.Excel;
using Penguin.Rendering;
using ObbeRa;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;
using Excel = Microsoft.Office.Interop.Excel;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn : AddInBase
    {
        private sealed class ExcelWindow : IWin32Window
        {
            public ExcelWindow(int handle)
            {
                Handle = new IntPtr(handle);
            }

            public IntPtr Handle { get; }
        }

        private sealed class OperationResult
        {
            public OperationResult(bool success, string status, ImportResult import, ValidationResult validation, ValidationNavigationIndex navigationIndex, string details, string outputPath = "")
            {
                Success = success;
                Status = status;
                Import = import;
                Validation = validation;
                NavigationIndex = navigationIndex;
                Details = details;
                OutputPath = outputPath;
            }

            public bool Success { get; }
            public string Status { get; }
            public ImportResult Import { get; }
            public ValidationResult Validation { get; }
            public ValidationNavigationIndex NavigationIndex { get; }
            public string Details { get; }
            public string OutputPath { get; }
        }

        private static readonly string TracePath = Path.Combine(Path.GetTempPath(), "ObbeRa.ExcelAddIn.log");
        private static readonly HashSet<string> ReadOnlyGeneralDataFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "entrypointUrl",
            "EntrypointName",
            "Taxonomy",
            "Publisher",
            "Family",
            "Version",
            "IdentifierScheme"
        };
        private static readonly HashSet<string> PenguinReservedSheetNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "GeneralData",
            "Index",
            "TableData",
            "PenguinMetadata"
        };

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        private void InitializeComponents()
        {
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Advanced)]
        private bool NeedsFill(string memberName)
        {
            return DataHost.NeedsFill(this, memberName);
        }

        [System.Diagnostics.DebuggerNonUserCode]
        [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "17.0.0.0")]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        protected override void OnShutdown()
        {
            activeOperation?.Cancel();
            VstoSmartTags.Dispose();
            CustomTaskPanes.Dispose();
            base.OnShutdown();
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            Application.WorkbookOpen += OnWorkbookOpen;
            Application.WorkbookActivate += OnWorkbookActivate;
            Application.WorkbookBeforeSave += OnWorkbookBeforeSave;
            Application.WorkbookAfterSave += OnWorkbookAfterSave;
            Application.SheetActivate += OnSheetActivate;
            Application.SheetSelectionChange += OnSheetSelectionChange;
            Application.SheetChange += OnSheetChange;
            System.Windows.Forms.Application.ThreadException += OnThreadException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        /// <summary>
        /// Unhooks everything Startup wired, so no handler runs against an add-in that has shut
        /// down.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            Application.WorkbookOpen -= OnWorkbookOpen;
            Application.WorkbookActivate -= OnWorkbookActivate;
            Application.WorkbookBeforeSave -= OnWorkbookBeforeSave;
            Application.WorkbookAfterSave -= OnWorkbookAfterSave;
            Application.SheetActivate -= OnSheetActivate;
            Application.SheetSelectionChange -= OnSheetSelectionChange;
            Application.SheetChange -= OnSheetChange;
            System.Windows.Forms.Application.ThreadException -= OnThreadException;
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }

        private void InternalStartup()
        {
            Startup += new EventHandler(ThisAddIn_Startup);
            Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }

        private sealed class IndexTableInfo
        {
            public IndexTableInfo(int row, string code, string name, bool reported, bool isReportable, string parentCode)
            {
                Row = row;
                Code = code;
                Name = name;
                Reported = reported;
                IsReportable = isReportable;
                ParentCode = parentCode;
            }

            public int Row { get; }
            public string Code { get; }
            public string Name { get; }
            public bool Reported { get; }
            public bool IsReportable { get; }
            public string ParentCode { get; }
        }

        private readonly struct SelectionSnapshot
        {
            public SelectionSnapshot(string sheetName, string address)
            {
                SheetName = sheetName;
                Address = address;
            }

            public static readonly SelectionSnapshot Empty = new SelectionSnapshot("", "");
            public string SheetName { get; }
            public string Address { get; }
            public bool HasSelection => SheetName.Length > 0 && Address.Length > 0;
        }

        private readonly struct TableDataReportState
        {
            public TableDataReportState(string code, string sheetName, bool reported)
            {
                Code = code;
                SheetName = sheetName;
                Reported = reported;
            }

            public string Code { get; }
            public string SheetName { get; }
            public bool Reported { get; }
        }
    }
}
