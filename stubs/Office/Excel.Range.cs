// Stands in for Excel's Range, Validation and Comment (Microsoft.Office.Interop.Excel): a
// rectangle of cells on a worksheet, read and written through ClosedXML. Writes raise SheetChange.
using System.Globalization;
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    /// <summary>
    /// RangeKind tells whether a Range was reached through Rows, Columns or as plain cells, so the
    /// same rectangle then counts and indexes by rows, by columns or by single cells.
    /// </summary>
    internal enum RangeKind { Cells, Rows, Columns }

    public class Range
    {
        private readonly RangeKind kind;

        internal Range(Worksheet sheet, int row, int column, int lastRow, int lastColumn, RangeKind kind = RangeKind.Cells)
        {
            Sheet = sheet;
            Row = row;
            Column = column;
            LastRow = lastRow;
            LastColumn = lastColumn;
            this.kind = kind;
        }

        internal Worksheet Sheet { get; }
        internal int LastRow { get; }
        internal int LastColumn { get; }
        internal IXLRange XL => Sheet.XL.Range(Row, Column, LastRow, LastColumn);
        internal IXLCell First => Sheet.XL.Cell(Row, Column);
        private long CellCount => (long)(LastRow - Row + 1) * (LastColumn - Column + 1);

        public int Row { get; }
        public int Column { get; }
        public Range Cells => Sheet.Area(Row, Column, LastRow, LastColumn);
        public Range Rows => new(Sheet, Row, Column, LastRow, LastColumn, RangeKind.Rows);
        public Range Columns => new(Sheet, Row, Column, LastRow, LastColumn, RangeKind.Columns);
        public int Count => kind == RangeKind.Rows ? LastRow - Row + 1 : kind == RangeKind.Columns ? LastColumn - Column + 1 : (int)CellCount;
        public dynamic CountLarge => CellCount;
        public Range MergeArea => First.MergedRange() is { } merged ? Sheet.Area(merged.RangeAddress) : this;
        public dynamic MergeCells => First.IsMerged();
        public Validation Validation => new(this);
        public Comment Comment => First.HasComment ? new Comment(First.GetComment().Text) : null;

        // One index on Rows or Columns is a whole row or column of the range; on cells it counts
        // along the rows. Two indexes are a cell relative to the range's top-left cell.
        public dynamic this[object RowIndex]
        {
            get
            {
                var index = Convert.ToInt32(RowIndex) - 1;
                return kind switch
                {
                    RangeKind.Rows => Sheet.Area(Row + index, Column, Row + index, LastColumn),
                    RangeKind.Columns => Sheet.Area(Row, Column + index, LastRow, Column + index),
                    _ => Cell(index / (LastColumn - Column + 1), index % (LastColumn - Column + 1))
                };
            }
        }

        public dynamic this[object RowIndex, object ColumnIndex] => Cell(Convert.ToInt32(RowIndex) - 1, Convert.ToInt32(ColumnIndex) - 1);

        // Empty cells read null, numbers and dates double, text string. A range of several cells
        // reads its first cell (the add-in reads single cells) and writes every cell.
        public dynamic Value2
        {
            get
            {
                XLCellValue value;
                try
                {
                    value = First.Value;
                }
                catch
                {
                    // A formula ClosedXML can't evaluate keeps the result saved with it.
                    value = First.CachedValue;
                }

                return value.Type switch
                {
                    XLDataType.Blank => null,
                    XLDataType.Boolean => value.GetBoolean(),
                    XLDataType.Text => value.GetText(),
                    XLDataType.Error => value.ToString(),
                    _ => (object)value.GetUnifiedNumber()
                };
            }
            set
            {
                XL.Value = XLCellValue.FromObject(value is string text ? UniqueHeader(text) : (object)value, CultureInfo.InvariantCulture);
                Changed();
            }
        }

        // Up from an empty cell, the add-in's only use: the last filled cell above, else row 1.
        public IndexedProperty<XlDirection, Range> End => new((direction, _) =>
        {
            var row = Sheet.XL.Column(Column).CellsUsed(XLCellsUsedOptions.Contents).Select(cell => cell.Address.RowNumber).Where(filled => filled < Row).DefaultIfEmpty(1).Max();
            return Cell(row - Row, 0);
        });

        /// <summary>
        /// Reading gives the first column's width even when the range's columns differ, where Excel
        /// gives null; setting covers every column of the range.
        /// </summary>
        public dynamic ColumnWidth
        {
            get => Sheet.XL.Column(Column).Width;
            set => Sheet.XL.Columns(Column, LastColumn).Width = Convert.ToDouble(value);
        }

        /// <summary>
        /// Only the two absolute flags are read; the reference style, external and relative
        /// arguments are ignored, so the result is always an A1 address, unlike Excel.
        /// </summary>
        public string get_Address([Optional] object RowAbsolute, [Optional] object ColumnAbsolute, [Optional] XlReferenceStyle ReferenceStyle, [Optional] object External, [Optional] object RelativeTo)
        {
            string Reference(int row, int column) => (ColumnAbsolute is false ? "" : "$") + XLHelper.GetColumnLetterFromNumber(column) + (RowAbsolute is false ? "" : "$") + row;
            return CellCount == 1 ? Reference(Row, Column) : Reference(Row, Column) + ":" + Reference(LastRow, LastColumn);
        }

        public dynamic Select()
        {
            Sheet.Selection = this;
            Sheet.Application.OnSheetSelectionChange(Sheet, this);
            return true;
        }

        /// <summary>
        /// The Shift argument is ignored.
        /// </summary>
        public dynamic Delete([Optional] object Shift)
        {
            // Whole rows go; otherwise the cells below move up, as the add-in asks.
            if (Column == 1 && LastColumn == Worksheet.MaxColumn) Sheet.XL.Rows(Row, LastRow).Delete();
            else XL.Delete(XLShiftDeletedCells.ShiftCellsUp);
            Changed();
            return true;
        }

        public dynamic Copy([Optional] object Destination)
        {
            // Without a destination this cast fails, where Excel would copy the range to the
            // clipboard.
            var destination = (Range)Destination;
            var header = destination.UniqueHeader(First.GetString());
            XL.CopyTo(destination.First);
            if (header != First.GetString()) destination.First.Value = header;
            destination.Changed();
            return true;
        }

        public dynamic Clear()
        {
            XL.Clear();
            Changed();
            return true;
        }

        public dynamic ClearContents()
        {
            XL.Clear(XLClearOptions.Contents);
            Changed();
            return true;
        }

        // Excel gives just the matching cells; their bounding range serves here. As in Excel,
        // finding none is an error.
        public Range SpecialCells(XlCellType Type, [Optional] object Value)
        {
            var cells = XL.CellsUsed(XLCellsUsedOptions.Contents).Where(cell => cell.HasFormula == (Type == XlCellType.xlCellTypeFormulas)).Select(cell => cell.Address).ToList();
            if (cells.Count == 0) throw new COMException("No cells were found.");
            return Sheet.Area(cells.Min(cell => cell.RowNumber), cells.Min(cell => cell.ColumnNumber), cells.Max(cell => cell.RowNumber), cells.Max(cell => cell.ColumnNumber));
        }

        internal Range Span(Range other) => Sheet.Area(Math.Min(Row, other.Row), Math.Min(Column, other.Column), Math.Max(LastRow, other.LastRow), Math.Max(LastColumn, other.LastColumn));

        // As in Excel, text put in a table's header row is made unique there ("Amount" → "Amount2").
        private string UniqueHeader(string text)
        {
            var headers = Sheet.XL.Tables.Where(table => table.ShowHeaderRow && table.HeadersRow().RangeAddress.Contains(First.Address)).Select(table => table.HeadersRow()).FirstOrDefault();
            if (headers == null || text.Length == 0) return text;
            var others = headers.Cells().Where(cell => cell.Address.ColumnNumber != Column).Select(cell => cell.GetString()).ToList();
            return Enumerable.Range(1, int.MaxValue).Select(number => number == 1 ? text : text + number).First(name => !others.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        private Range Cell(int rowOffset, int columnOffset) => Sheet.Area(Row + rowOffset, Column + columnOffset, Row + rowOffset, Column + columnOffset);

        private void Changed() => Sheet.Application.OnSheetChange(Sheet, this);
    }

    public class Validation(Range range)
    {
        // Excel's validation types, in the order of their numbers.
        private static readonly XLAllowedValues[] Types = [XLAllowedValues.AnyValue, XLAllowedValues.WholeNumber, XLAllowedValues.Decimal, XLAllowedValues.List, XLAllowedValues.Date, XLAllowedValues.Time, XLAllowedValues.TextLength, XLAllowedValues.Custom];

        public int Type => range.First.HasDataValidation ? Array.IndexOf(Types, range.First.GetDataValidation().AllowedValues) : throw new COMException("The range has no validation.");

        public bool IgnoreBlank
        {
            set => range.XL.GetDataValidation().IgnoreBlanks = value;
        }

        public bool InCellDropdown
        {
            set => range.XL.GetDataValidation().InCellDropdown = value;
        }

        /// <summary>
        /// Every argument but Formula1 is ignored, so a list validation is always made whatever
        /// Type says, unlike Excel.
        /// </summary>
        public void Add(XlDVType Type, [Optional] object AlertStyle, [Optional] object Operator, [Optional] object Formula1, [Optional] object Formula2) => range.XL.CreateDataValidation().List((string)Formula1, true);

        public void Modify([Optional] object Type, [Optional] object AlertStyle, [Optional] object Operator, [Optional] object Formula1, [Optional] object Formula2) => range.XL.GetDataValidation().List((string)Formula1, true);
    }

    public class Comment(string text)
    {
        /// <summary>
        /// The arguments are ignored and the text given at creation is returned, where Excel would
        /// set the comment's text when Text is passed.
        /// </summary>
        public string Text([Optional] object Text, [Optional] object Start, [Optional] object Overwrite) => text;
    }
}
