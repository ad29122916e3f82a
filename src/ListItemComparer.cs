/*
 * Holds the column, direction and number or date mode for sorting list items.
 */
using System.Collections;

public sealed partial class ListItemComparer : IComparer {
    public int SortColumn;
    public bool SortAscending;
    public bool CompareAsNumbers;
    public bool CompareAsDates;
}
