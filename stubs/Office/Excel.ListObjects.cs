// Stands in for Excel's ListObjects, ListObject, ListRows, ListRow, ListColumns and ListColumn
// (Microsoft.Office.Interop.Excel): a worksheet's tables, held as ClosedXML tables.
using System.Runtime.InteropServices;
using ClosedXML.Excel;

namespace Microsoft.Office.Interop.Excel
{
    public class ListObjects(Worksheet sheet)
    {
        public int Count => sheet.XL.Tables.Count();

        // By name, which throws when there is no such table, or by 1-based position.
        public ListObject this[object Index] => new(sheet, Index is string name ? sheet.XL.Tables.Table(name) : sheet.XL.Tables.ElementAt(Convert.ToInt32(Index) - 1));
    }

    public class ListObject(Worksheet sheet, IXLTable table)
    {
        internal IXLTable Table => table;
        public string Name => table.Name;
        public dynamic Parent => sheet;
        public Range Range => sheet.Area(table.RangeAddress);
        public ListRows ListRows => new(this);
        public ListColumns ListColumns => new(this);

        // The rows between the header and the totals row; null when there are none, as in Excel.
        public Range DataBodyRange
        {
            get
            {
                var first = Range.Row + (table.ShowHeaderRow ? 1 : 0);
                var last = Range.LastRow - (table.ShowTotalsRow ? 1 : 0);
                return last < first ? null : sheet.Area(first, Range.Column, last, Range.LastColumn);
            }
        }
    }

    public class ListRows(ListObject list)
    {
        public int Count => list.DataBodyRange?.Rows.Count ?? 0;
        public ListRow this[object Index] => new(list, Convert.ToInt32(Index));

        // Without a position the row goes at the end of the table; the cells below move down.
        public ListRow Add([Optional] object Position)
        {
            list.Table.DataRange.InsertRowsBelow(1);
            return this[Count];
        }
    }

    public class ListRow(ListObject list, int index)
    {
        public Range Range => list.DataBodyRange.Rows[index];

        public void Delete() => list.Table.DataRange.Row(index).Delete();
    }

    public class ListColumns(ListObject list)
    {
        public int Count => list.Table.ColumnCount();
        public ListColumn this[object Index] => new(list, Convert.ToInt32(Index));

        // The column goes in at the 1-based position, or at the end one past the last column; the
        // table's later columns move right.
        public ListColumn Add([Optional] object Position)
        {
            var position = Position is System.Reflection.Missing ? Count + 1 : Convert.ToInt32(Position);
            if (position <= Count) list.Table.Column(position).InsertColumnsBefore(1);
            else
            {
                list.Table.Column(Count).InsertColumnsAfter(1);
                list.Table.Resize(list.Table.FirstCell(), list.Table.LastCell().CellRight());
            }

            return this[position];
        }
    }

    public class ListColumn(ListObject list, int index)
    {
        public int Index => index;
        public Range Range => list.Range.Columns[index];

        public void Delete() => list.Table.Column(index).Delete();
    }
}
