// Stands in for Excel's Application, Workbooks, Workbook, Names and WorksheetFunction
// (Microsoft.Office.Interop.Excel), with each workbook held in a ClosedXML XLWorkbook. Events are
// raised here where Excel raises them, while EnableEvents is true. Application(hwnd),
// Workbooks.Add and Workbook.SaveAs are what the host calls to do Excel's part.
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_SheetActivateEventHandler(object Sh);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public class Application
    {
        public Application(int hwnd)
        {
            Hwnd = hwnd;
            Workbooks = new Workbooks(this);
        }

        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_SheetActivateEventHandler SheetActivate;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        public int Hwnd { get; }
        public Workbooks Workbooks { get; }
        public WorksheetFunction WorksheetFunction { get; } = new WorksheetFunction();
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public dynamic Selection => ActiveWorkbook?.ActiveWorksheet.Selection;
        public bool DisplayAlerts { get; set; } = true;
        public bool EnableEvents { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        // Excel reads false here while it shows its own status text.
        public dynamic StatusBar { get; set; } = false;

        /// <summary>
        /// Unlike Excel's Goto, which also takes a reference string, Reference must be a Range
        /// here, and Scroll is ignored.
        /// </summary>
        public void Goto([Optional] object Reference, [Optional] object Scroll)
        {
            var range = (Range)Reference;
            range.Sheet.Activate();
            range.Select();
        }

        internal void OnWorkbookOpen(Workbook workbook)
        {
            if (EnableEvents) WorkbookOpen?.Invoke(workbook);
        }

        internal void OnWorkbookActivate(Workbook workbook)
        {
            if (EnableEvents) WorkbookActivate?.Invoke(workbook);
        }

        internal bool OnWorkbookBeforeSave(Workbook workbook)
        {
            var cancel = false;
            // SaveAsUI is always false here, even after the host's own Save As dialog, while Excel
            // passes true when it shows that dialog.
            if (EnableEvents) WorkbookBeforeSave?.Invoke(workbook, false, ref cancel);
            return cancel;
        }

        internal void OnWorkbookAfterSave(Workbook workbook)
        {
            // Success is always true; a failed save throws out of SaveAs before this runs, where
            // Excel raises the event with false.
            if (EnableEvents) WorkbookAfterSave?.Invoke(workbook, true);
        }

        internal void OnSheetActivate(Worksheet sheet)
        {
            if (EnableEvents) SheetActivate?.Invoke(sheet);
        }

        internal void OnSheetSelectionChange(Worksheet sheet, Range target)
        {
            if (EnableEvents) SheetSelectionChange?.Invoke(sheet, target);
        }

        internal void OnSheetChange(Worksheet sheet, Range target)
        {
            if (EnableEvents) SheetChange?.Invoke(sheet, target);
        }
    }

    public class Workbooks(Application application)
    {
        private readonly List<Workbook> open = [];
        private int blankCount;

        /// <summary>
        /// UpdateLinks and ReadOnly are ignored, so the file opens for editing whatever they say.
        /// </summary>
        public Workbook Open(string Filename, [Optional] object UpdateLinks, [Optional] object ReadOnly)
        {
            var path = Path.GetFullPath(Filename);
            var workbook = new Workbook(application, this, new XLWorkbook(path), path, Path.GetFileName(path));
            open.Add(workbook);
            // The opened workbook is already the active one while its Open event runs.
            application.ActiveWorkbook = workbook;
            application.OnWorkbookOpen(workbook);
            application.OnWorkbookActivate(workbook);
            return workbook;
        }

        public Workbook Add()
        {
            var book = new XLWorkbook();
            book.AddWorksheet("Sheet1");
            var workbook = new Workbook(application, this, book, "", "Book" + ++blankCount);
            open.Add(workbook);
            workbook.Activate();
            return workbook;
        }

        internal void Close(Workbook workbook)
        {
            open.Remove(workbook);
            workbook.Book.Dispose();
            if (application.ActiveWorkbook == workbook)
            {
                application.ActiveWorkbook = null;
                open.LastOrDefault()?.Activate();
            }
        }
    }

    public class Workbook
    {
        private readonly Workbooks workbooks;
        private string path;

        internal Workbook(Application application, Workbooks workbooks, XLWorkbook book, string path, string name)
        {
            Application = application;
            this.workbooks = workbooks;
            this.path = path;
            Book = book;
            Name = name;
            Worksheets = new Sheets(this);
            Names = new Names(book);
            var visible = Worksheets.Cast<Worksheet>().Where(sheet => sheet.Visible == XlSheetVisibility.xlSheetVisible).ToList();
            ActiveWorksheet = visible.FirstOrDefault(sheet => sheet.XL.TabActive) ?? visible.FirstOrDefault() ?? Worksheets[1];
        }

        internal Application Application { get; }
        internal XLWorkbook Book { get; }
        internal Worksheet ActiveWorksheet { get; private set; }
        public string Name { get; private set; }
        // An unsaved workbook's full name is its name, as in Excel.
        public string FullName => path.Length > 0 ? path : Name;
        public Sheets Worksheets { get; }
        public Names Names { get; }
        public dynamic ActiveSheet => ActiveWorksheet;

        public void Activate()
        {
            if (Application.ActiveWorkbook == this) return;
            Application.ActiveWorkbook = this;
            Application.OnWorkbookActivate(this);
        }

        /// <summary>
        /// SaveChanges and Filename are ignored and nothing is saved or asked: unsaved changes are
        /// dropped, where Excel would prompt or save as told.
        /// </summary>
        public void Close([Optional] object SaveChanges, [Optional] object Filename, [Optional] object RouteWorkbook) => workbooks.Close(this);

        // Through a stream, which ClosedXML keeps as the base of later saves: a saved file would
        // become that base, and the copy may be deleted while the workbook stays open.
        public void SaveCopyAs([Optional] object Filename)
        {
            var copy = new MemoryStream();
            Book.SaveAs(copy);
            File.WriteAllBytes((string)Filename, copy.ToArray());
        }

        public void SaveAs([Optional] object Filename)
        {
            if (Application.OnWorkbookBeforeSave(this)) return;
            path = Path.GetFullPath((string)Filename);
            Book.SaveAs(path);
            Name = Path.GetFileName(path);
            Application.OnWorkbookAfterSave(this);
        }

        internal void Show(Worksheet sheet)
        {
            if (ActiveWorksheet == sheet) return;
            ActiveWorksheet = sheet;
            if (Application.ActiveWorkbook == this) Application.OnSheetActivate(sheet);
        }

        // A sheet that stops being shown (hidden or deleted) hands the activation to the next
        // visible sheet, or else the one before it.
        internal void ShowNeighbour(Worksheet sheet)
        {
            if (ActiveWorksheet != sheet) return;
            var visible = Worksheets.Cast<Worksheet>().Where(other => other == sheet || other.Visible == XlSheetVisibility.xlSheetVisible).ToList();
            var index = visible.IndexOf(sheet);
            Show(index + 1 < visible.Count ? visible[index + 1] : visible[Math.Max(0, index - 1)]);
        }
    }

    public class Names(XLWorkbook book)
    {
        // DefinedName throws when the name is missing, as Names.Item does.
        public Name Item([Optional] object Index, [Optional] object IndexLocal, [Optional] object RefersTo) => new(book.DefinedNames.DefinedName((string)Index));

        public Name Add([Optional] object Name, [Optional] object RefersTo) => new(book.DefinedNames.Add((string)Name, ((string)RefersTo).TrimStart('=')));
    }

    public class Name(IXLDefinedName name)
    {
        public dynamic RefersTo
        {
            set => name.RefersTo = ((string)value).TrimStart('=');
        }
    }

    public class WorksheetFunction
    {
        /// <summary>
        /// Excel's CountA takes up to 30 arguments of any kind; this one takes a single range.
        /// </summary>
        public double CountA(object Arg1) => ((Range)Arg1).XL.CellsUsed(XLCellsUsedOptions.Contents).Count();
    }
}
