using System;
using System.Windows.Forms;

public sealed partial class ListItemComparer {
    //Compare two list view rows by the sort column: as numbers, as dates or as text.
    public int Compare(object x, object y) {
        string left = CellText(x as ListViewItem);
        string right = CellText(y as ListViewItem);
        int result;
        if(CompareAsNumbers) {
            long a, b;
            long.TryParse(left, out a);
            long.TryParse(right, out b);
            result = a.CompareTo(b);
        } else if(CompareAsDates) {
            DateTime a, b;
            if(!DateTime.TryParse(left, out a))
                a = DateTime.MinValue;
            if(!DateTime.TryParse(right, out b))
                b = DateTime.MinValue;
            result = a.CompareTo(b);
        } else {
            result = string.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
        }
        return SortAscending ? result : -result;
    }
    //Sort by a column; the same column again reverses the order.
    public void sort_column(int column) {
        if(column == SortColumn) {
            SortAscending = !SortAscending;
        } else {
            SortColumn = column;
            SortAscending = true;
        }
    }
    //Compare as numbers.
    public void sort_numeric(bool value) {
        CompareAsNumbers = value;
    }
    //Compare as dates.
    public void sort_date(bool value) {
        CompareAsDates = value;
    }
    private string CellText(ListViewItem item) {
        if(item == null || SortColumn >= item.SubItems.Count)
            return string.Empty;
        return item.SubItems[SortColumn].Text;
    }
}
