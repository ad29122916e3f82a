using System;
using System.Collections.Generic;

public sealed class EntryComparer : IComparer<BackupEntry> {

    /// <summary>
    /// Sorts by entry kind first, so entries of one kind stay together, then by name within each
    /// kind.
    /// </summary>
    public int Compare(BackupEntry left, BackupEntry right) {
        //Compare the type of element.
        int num = ((Enum) left.GetKind()).CompareTo((object) right.GetKind());
        if (num != 0)
            return num;
        //Compare the name of the elements.
        num = left.GetName().CompareTo(right.GetName());
        return num;
    }
}
