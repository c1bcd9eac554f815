// Stands in for Excel's Sheets, _Worksheet and Worksheet (Microsoft.Office.Interop.Excel), each
// worksheet a ClosedXML IXLWorksheet of its workbook, with the enums the add-in uses.
using System.Collections;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlSheetVisibility { xlSheetVisible = -1, xlSheetHidden = 0, xlSheetVeryHidden = 2 }
    public enum XlReferenceStyle { xlA1 = 1 }
    public enum XlDirection { xlUp = -4162 }
    public enum XlDeleteShiftDirection { xlShiftUp = -4162 }
    public enum XlCellType { xlCellTypeFormulas = -4123, xlCellTypeConstants = 2 }
    public enum XlDVType { xlValidateList = 3 }
    public enum XlDVAlertStyle { xlValidAlertStop = 1 }

    /// <summary>A COM indexed property (Worksheet.Range, Range.End), which C# can't declare.</summary>
    public sealed class IndexedProperty<TIndex, TResult>(Func<TIndex, object, TResult> get)
    {
        public TResult this[TIndex Cell1, [Optional] object Cell2] => get(Cell1, Cell2);
    }

    public class Sheets(Workbook workbook) : IEnumerable
    {
        // One wrapper per sheet, so the same sheet is always the same object.
        private readonly Dictionary<IXLWorksheet, Worksheet> wrappers = [];

        public int Count => workbook.Book.Worksheets.Count;

        public dynamic this[object Index] => Wrap(Index is string name
            ? workbook.Book.Worksheets.TryGetWorksheet(name, out var sheet) ? sheet : throw new COMException("No sheet named " + name + ".")
            : workbook.Book.Worksheet(Convert.ToInt32(Index)));

        public dynamic Add([Optional] object Before, [Optional] object After, [Optional] object Count, [Optional] object Type)
        {
            // Excel puts a new sheet before the active one unless told otherwise.
            var position = After is Worksheet after ? after.XL.Position + 1 : ((Before as Worksheet) ?? workbook.ActiveWorksheet).XL.Position;
            var sheet = Wrap(workbook.Book.Worksheets.Add(FreeName(number => "Sheet" + number), position));
            sheet.Activate();
            return sheet;
        }

        // In the order of the tabs, which ClosedXML's own enumeration doesn't keep.
        public IEnumerator GetEnumerator() => workbook.Book.Worksheets.OrderBy(sheet => sheet.Position).Select(Wrap).ToList().GetEnumerator();

        internal Worksheet Wrap(IXLWorksheet sheet) => wrappers.TryGetValue(sheet, out var wrapper) ? wrapper : wrappers[sheet] = new Worksheet(workbook, sheet);

        internal string FreeName(Func<int, string> candidate) => Enumerable.Range(1, int.MaxValue).Select(candidate).First(name => !workbook.Book.Worksheets.Contains(name));
    }

    public interface _Worksheet
    {
        IndexedProperty<object, Range> Range { get; }
    }

    public class Worksheet : _Worksheet
    {
        internal const int MaxRow = 1048576, MaxColumn = 16384;

        internal Worksheet(Workbook workbook, IXLWorksheet sheet)
        {
            Workbook = workbook;
            XL = sheet;
            Selection = Area(1, 1, 1, 1);
            ListObjects = new ListObjects(this);
            Range = new IndexedProperty<object, Range>((cell1, cell2) => cell2 is System.Reflection.Missing ? Reference(cell1) : Reference(cell1).Span(Reference(cell2)));
        }

        internal Workbook Workbook { get; }
        internal IXLWorksheet XL { get; }
        // Each sheet keeps its own selection, A1 at first, as in Excel.
        internal Range Selection { get; set; }
        public dynamic Parent => Workbook;
        public Application Application => Workbook.Application;
        public ListObjects ListObjects { get; }
        public IndexedProperty<object, Range> Range { get; }
        public Range Cells => Area(1, 1, MaxRow, MaxColumn);
        public Range Rows => new(this, 1, 1, MaxRow, MaxColumn, RangeKind.Rows);
        public Range Columns => new(this, 1, 1, MaxRow, MaxColumn, RangeKind.Columns);
        // An empty sheet's used range is A1, as in Excel.
        public Range UsedRange => XL.RangeUsed() is { } used ? Area(used.RangeAddress) : Area(1, 1, 1, 1);
        public bool ProtectContents => XL.IsProtected;

        public string Name
        {
            get => XL.Name;
            set => XL.Name = value;
        }

        public XlSheetVisibility Visible
        {
            get => XL.Visibility switch
            {
                XLWorksheetVisibility.Visible => XlSheetVisibility.xlSheetVisible,
                XLWorksheetVisibility.Hidden => XlSheetVisibility.xlSheetHidden,
                _ => XlSheetVisibility.xlSheetVeryHidden
            };
            set
            {
                // As in Excel, a workbook keeps at least one visible sheet.
                if (value != XlSheetVisibility.xlSheetVisible && !Workbook.Worksheets.Cast<Worksheet>().Any(other => other != this && other.Visible == XlSheetVisibility.xlSheetVisible))
                    throw new COMException("Unable to set the Visible property of the Worksheet class.");
                XL.Visibility = value switch
                {
                    XlSheetVisibility.xlSheetVisible => XLWorksheetVisibility.Visible,
                    XlSheetVisibility.xlSheetHidden => XLWorksheetVisibility.Hidden,
                    _ => XLWorksheetVisibility.VeryHidden
                };
                if (value != XlSheetVisibility.xlSheetVisible) Workbook.ShowNeighbour(this);
            }
        }

        public void Activate()
        {
            Workbook.Activate();
            Workbook.Show(this);
        }

        public void Delete()
        {
            Workbook.ShowNeighbour(this);
            XL.Delete();
        }

        // The copy goes before Before or after After, in that sheet's workbook, takes the next
        // free name ("Sheet1 (2)") and becomes the active sheet there.
        public void Copy([Optional] object Before, [Optional] object After)
        {
            var anchor = (Worksheet)(After is Worksheet ? After : Before);
            var target = anchor.Workbook;
            var name = target.Worksheets.FreeName(number => number == 1 ? Name : Name + " (" + number + ")");
            var position = After is Worksheet ? anchor.XL.Position + 1 : anchor.XL.Position;
            var copy = target == Workbook ? XL.CopyTo(name, position) : XL.CopyTo(target.Book, name, position);
            // As in Excel, the copy's tables take names not yet used in the workbook.
            var taken = target.Book.Worksheets.SelectMany(sheet => sheet.Tables).Select(table => table.Name).ToList();
            foreach (var table in copy.Tables.Where(table => taken.Count(name => name.Equals(table.Name, StringComparison.OrdinalIgnoreCase)) > 1).ToList())
            {
                table.Name = Enumerable.Range(1, int.MaxValue).Select(number => table.Name + number).First(free => !taken.Contains(free, StringComparer.OrdinalIgnoreCase));
                taken.Add(table.Name);
            }

            target.Worksheets.Wrap(copy).Activate();
        }

        public void Protect([Optional] object Password, [Optional] object DrawingObjects, [Optional] object Contents, [Optional] object Scenarios,
            [Optional] object UserInterfaceOnly, [Optional] object AllowFormattingCells, [Optional] object AllowFormattingColumns,
            [Optional] object AllowFormattingRows, [Optional] object AllowInsertingColumns, [Optional] object AllowInsertingRows,
            [Optional] object AllowInsertingHyperlinks, [Optional] object AllowDeletingColumns, [Optional] object AllowDeletingRows,
            [Optional] object AllowSorting, [Optional] object AllowFiltering, [Optional] object AllowUsingPivotTables) => XL.Protect();

        public void Unprotect([Optional] object Password) => XL.Unprotect();

        internal Range Area(int row, int column, int lastRow, int lastColumn) => new(this, row, column, lastRow, lastColumn);

        internal Range Area(IXLRangeAddress address) => Area(address.FirstAddress.RowNumber, address.FirstAddress.ColumnNumber, address.LastAddress.RowNumber, address.LastAddress.ColumnNumber);

        // A range, or an A1 reference such as "B7", "A1:C3" or "$D$2:$D$9".
        private Range Reference(object cell) => cell as Range ?? Area(XL.Range((string)cell).RangeAddress);
    }
}
