/*
 * Detects whether an open Excel workbook is one of the add-in's own or is effectively blank,
 * manages the two ObbeRa custom task panes, and hides reserved sheets. The detection helpers walk
 * worksheets through COM and turn exceptions into trace lines and fallback results rather than
 * letting them escape. Each pane control and its task pane are created once, on first request, and
 * reused afterwards. ShowWorkbookSidePane and HideWorkbookSidePane share the current-workbook
 * fields: the first fills the snapshot, and the second clears the snapshot, import map, resolver,
 * path and operation flags together.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ClosedXML.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.CSharp.RuntimeBinder;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Excel;
using Penguin.Importing;
using Penguin.Rendering;

namespace ObbeRa.ExcelAddIn
{
    public sealed partial class ThisAddIn
    {
        /// <summary>
        /// Returns true when a "PenguinMetadata" sheet exists and its A1 holds exactly
        /// "ObbeRaImportMap", false when no such sheet exists, and null when reading the
        /// workbook through COM throws, so callers can tell "not ours" apart from "could not tell".
        /// </summary>
        private static bool? IsPenguinWorkbookOpenInExcel(Excel.Workbook workbook)
        {
            try
            {
                var sheets = workbook.Worksheets;
                var count = sheets.Count;
                // The COM Worksheets collection is 1-based, so the loop runs from 1 through Count
                // inclusive.
                for (var index = 1; index <= count; index++)
                {
                    var sheet = (Excel.Worksheet)sheets[index];
                    var name = sheet.Name ?? "";
                    // The first sheet whose name matches, ignoring case, decides the result and
                    // ends the loop.
                    if (name.Equals("PenguinMetadata", StringComparison.OrdinalIgnoreCase))
                    {
                        var markerValue = Convert.ToString(((Excel.Range)sheet.Cells[1, 1]).Value2, System.Globalization.CultureInfo.InvariantCulture);
                        // The marker comparison is ordinal and case-sensitive, so any other casing
                        // or surrounding whitespace in A1 yields false.
                        var isPenguin = markerValue == "ObbeRaImportMap";
                        WriteTrace("IsPenguinWorkbook(open)=" + isPenguin + " Sheet=" + name + " Marker=" + markerValue);
                        return isPenguin;
                    }
                }

                WriteTrace("IsPenguinWorkbook(open)=False Metadata sheet missing");
                return false;
            }
            catch (Exception exception)
            {
                WriteTrace("IsPenguinWorkbook(open) failed: " + exception.GetType().Name + " " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns true only when the workbook has at least one sheet and no sheet carries a
        /// reserved name, a table or content. Zero sheets and any COM failure both return false, so
        /// an uncertain workbook is treated as not blank.
        /// </summary>
        private static bool IsWorkbookEffectivelyBlank(Excel.Workbook workbook)
        {
            try
            {
                var sheets = workbook.Worksheets;
                var count = sheets.Count;
                if (count <= 0)
                {
                    return false;
                }

                for (var index = 1; index <= count; index++)
                {
                    var sheet = (Excel.Worksheet)sheets[index];
                    var name = sheet.Name ?? "";

                    // A reserved sheet name alone makes the workbook non-blank, even if that sheet
                    // is empty.
                    if (PenguinReservedSheetNames.Contains(name))
                    {
                        return false;
                    }

                    // The table check runs first and short-circuits the costlier cell probes.
                    if (SheetHasListObjects(sheet) || SheetHasNonEmptyCells(sheet))
                    {
                        return false;
                    }
                }

                return true;
            }
            catch (Exception exception)
            {
                WriteTrace("IsWorkbookEffectivelyBlank failed: " + exception.GetType().Name + " " + exception.Message);
                return false;
            }
        }

        private static bool SheetHasListObjects(Excel.Worksheet sheet)
        {
            try
            {
                // A failure reading ListObjects counts as having no tables.
                return sheet.ListObjects.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries three probes in order and returns true at the first one that finds content.
        /// SpecialCells raises a COM error when no matching cells exist, so the empty catch blocks
        /// treat that as "none found" and fall through to the next probe.
        /// </summary>
        private static bool SheetHasNonEmptyCells(Excel.Worksheet sheet)
        {
            try
            {
                var constantCells = sheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeConstants);
                if (constantCells != null && constantCells.CountLarge > 0L)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Formula cells are probed separately, so a sheet holding only formulas still
                // counts as non-empty.
                var formulaCells = sheet.Cells.SpecialCells(Excel.XlCellType.xlCellTypeFormulas);
                if (formulaCells != null && formulaCells.CountLarge > 0L)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // Last resort: COUNTA over the used range. For example, a used range that holds
                // only formatting counts 0 and yields false. Any failure here also yields false.
                var usedRange = sheet.UsedRange;
                return Convert.ToDouble(sheet.Application.WorksheetFunction.CountA(usedRange), System.Globalization.CultureInfo.InvariantCulture) > 0d;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Creates the control, subscribes its navigation event and adds a bottom-docked pane 260
        /// high only on the first call. Every call, including later ones, makes the pane visible
        /// and returns the same control.
        /// </summary>
        private ResultsPaneControl EnsureResultsPane()
        {
            if (resultsPaneControl == null)
            {
                resultsPaneControl = new ResultsPaneControl();
                resultsPaneControl.NavigationRequested += OnNavigationRequested;
                resultsTaskPane = this.CustomTaskPanes.Add(resultsPaneControl, "ObbeRa");
                resultsTaskPane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionBottom;
                resultsTaskPane.Height = 260;
            }

            if (resultsTaskPane != null)
            {
                resultsTaskPane.Visible = true;
            }

            return resultsPaneControl;
        }

        /// <summary>
        /// Unlike EnsureResultsPane, this does not show the pane. ShowWorkbookSidePane sets it
        /// visible only after a snapshot has been loaded.
        /// </summary>
        private WorkbookSidePaneControl EnsureWorkbookSidePane()
        {
            if (workbookSidePaneControl == null)
            {
                workbookSidePaneControl = new WorkbookSidePaneControl();
                // The handlers are attached once, inside the creation branch, so repeated calls
                // never subscribe them twice.
                workbookSidePaneControl.TableSelected += OnSidePaneTableSelected;
                workbookSidePaneControl.TableReportedChanged += OnSidePaneTableReportedChanged;
                workbookSidePaneControl.AddSubTableRequested += OnSidePaneAddSubTableRequested;
                workbookSidePaneControl.RemoveSubTableRequested += OnSidePaneRemoveSubTableRequested;
                workbookSidePaneControl.GeneralDataChanged += OnSidePaneGeneralDataChanged;
                workbookSideTaskPane = this.CustomTaskPanes.Add(workbookSidePaneControl, "ObbeRa");
                workbookSideTaskPane.DockPosition = Office.MsoCTPDockPosition.msoCTPDockPositionRight;
                workbookSideTaskPane.Width = 360;
            }

            return workbookSidePaneControl;
        }

        private void ShowWorkbookSidePane(Excel.Workbook workbook)
        {
            try
            {
                var pane = EnsureWorkbookSidePane();
                // The snapshot goes into the shared field before the control receives it and
                // before UpdateSidePaneContext runs.
                currentWorkbookSnapshot = BuildWorkbookPaneSnapshot(workbook);
                pane.SetWorkbook(currentWorkbookSnapshot);
                UpdateSidePaneContext();

                if (workbookSideTaskPane != null)
                {
                    workbookSideTaskPane.Visible = true;
                }
            }
            catch (Exception exception)
            {
                WriteTrace("ShowWorkbookSidePane failed: " + exception.GetType().Name + " " + exception.Message);
                // On any failure the pane is hidden, which also clears the current-workbook
                // fields, so no partly built snapshot is kept.
                HideWorkbookSidePane();
            }
        }

        /// <summary>
        /// Resets all current-workbook state and turns off row and column operations. The control
        /// and task pane are kept for reuse, and the control is only cleared.
        /// </summary>
        private void HideWorkbookSidePane()
        {
            currentWorkbookSnapshot = null;
            currentWorkbookImportMap = null;
            currentWorkbookLabelResolver = null;
            currentWorkbookImportMapPath = "";
            ActiveTableSupportsRowOperations = false;
            ActiveTableSupportsColumnOperations = false;
            if (workbookSidePaneControl != null)
            {
                workbookSidePaneControl.Clear();
            }

            if (workbookSideTaskPane != null)
            {
                workbookSideTaskPane.Visible = false;
            }
        }

        /// <summary>
        /// Both sheets are handled in one try, so if hiding GeneralData throws, Index is not
        /// attempted.
        /// </summary>
        private void EnforcePenguinWorkbookSheetVisibility(Excel.Workbook workbook)
        {
            try
            {
                SetReservedWorksheetVeryHidden(workbook, "GeneralData");
                SetReservedWorksheetVeryHidden(workbook, "Index");
            }
            catch (Exception exception)
            {
                WriteTrace("EnforcePenguinWorkbookSheetVisibility failed: " + exception.GetType().Name + " " + exception.Message);
            }
        }

        private void EnforcePenguinWorkbookSheetVisibilityIfNeeded(Excel.Workbook workbook)
        {
            try
            {
                // Enforcement runs when both GeneralData and Index exist, or when
                // IsPenguinWorkbook reports true. The GeneralData and Index check is evaluated
                // first.
                if (HasParsePortWorkbookSheets(workbook) || IsPenguinWorkbook(workbook))
                {
                    EnforcePenguinWorkbookSheetVisibility(workbook);
                }
            }
            catch (Exception exception)
            {
                WriteTrace("EnforcePenguinWorkbookSheetVisibilityIfNeeded failed: " + exception.GetType().Name + " " + exception.Message);
            }
        }

        /// <summary>
        /// Both sheets must be present. A workbook with only one of them does not match.
        /// </summary>
        private static bool HasParsePortWorkbookSheets(Excel.Workbook workbook)
        {
            return FindWorksheet(workbook, "GeneralData") != null
                && FindWorksheet(workbook, "Index") != null;
        }

        /// <summary>
        /// A workbook without the sheet is left unchanged.
        /// </summary>
        private static void SetReservedWorksheetVeryHidden(Excel.Workbook workbook, string sheetName)
        {
            var sheet = FindWorksheet(workbook, sheetName);
            if (sheet != null)
            {
                // xlSheetVeryHidden, unlike xlSheetHidden, keeps the sheet out of Excel's Unhide
                // dialog.
                sheet.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
            }
        }
    }
}
