using System;
using System.Collections.Generic;

public sealed class EntryComparer : IComparer<BackupEntry> {

    /// <summary>
    /// Sorts by entry kind first, so entries of one kind stay together, then by name within each
    /// kind.
    /// </summary>
    public int Compare(BackupEntry left, BackupEntry right) {
        //Compare the type of element.
        int num = left.GetKind().CompareTo(right.GetKind());
        if (num != 0)
            return num;
        //Compare the name of the elements.
        return left.GetName().CompareTo(right.GetName());
    }
}
