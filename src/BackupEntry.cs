using System.Collections.Generic;

/// <summary>
/// One file or directory in a backup tree. A directory holds its content in children, which may be
/// null.
/// </summary>
public sealed class BackupEntry {
    //File or directory name.
    private string name;
    //Path.
    private string path;
    //Filesize.
    private long size;
    //Filetype
    private EntryType kind;
    //Tag.
    private object tag;
    //Description.
    private string description;
    //Last file data change.
    private System.DateTime modifiedTime;
    //SubFolders/files if it is a directory containing other directories or files.
    private List<BackupEntry> children;
    //True when the whole content below a directory is listed.
    private bool isComplete;

    //Constructor
    public BackupEntry() {
    }
    //Get file or directory name.
    public string GetName() {
        return this.name;
    }
    //Set file or directory name.
    public void SetName(string value) {
        this.name = value;
    }
    //Get path.
    public string GetPath() {
        return this.path;
    }
    //Set path.
    public void SetPath(string value) {
        this.path = value;
    }
    //Get media kind from the path.
    public MediaKind GetEntryType() {
        // With no path the entry is treated as internal, and so is any path outside the memory
        // card's prefix.
        if(this.GetPath() == null)
            return MediaKind.Internal;
        // The prefix test is case-insensitive because the path is lowered first.
        if(this.GetPath().ToLower().StartsWith(StringResources.GetString(673677463)))
            return MediaKind.External;
        return MediaKind.Internal;
    }
    //Get file size.
    public long GetSize() {
        return this.size;
    }
    //Set file size.
    public void SetSize(long value) {
        this.size = value;
    }
    //Get entry type.
    public EntryType GetKind() {
        return this.kind;
    }
    //Set entry type.
    public void SetKind(EntryType value) {
        this.kind = value;
    }
    //Get tag.
    public object GetTag() {
        return this.tag;
    }
    //Set tag.
    public void SetTag(object value) {
        this.tag = value;
    }
    //Get description.
    public string GetDescription() {
        return this.description;
    }
    //Set description.
    public void SetDescription(string value) {
        this.description = value;
    }
    //Get last file change date.
    public System.DateTime GetModifiedTime() {
        return this.modifiedTime;
    }
    //Set last file change date.
    public void SetModifiedTime(System.DateTime value) {
        this.modifiedTime = value;
    }
    //Get Directory content.
    public List<BackupEntry> GetChildren() {
        return this.children;
    }
    //Set Directory content.
    public void SetChildren(List<BackupEntry> value) {
        this.children = value;
    }
    //Get true if the whole content is listed.
    public bool GetIsComplete() {
        return this.isComplete;
    }
    //Set true if the whole content is listed.
    public void SetIsComplete(bool value) {
        this.isComplete = value;
    }
    //Get total size of the file or directory.
    public long GetTotalSize() {
        // Sums only the children's sizes, never this entry's own size. A file with no children
        // returns 0.
        long num = 0L;

        // Files contribute their size directly and every other kind recurses. Example: a directory
        // holding a 10-byte file and a subfolder with a 5-byte file totals 15.
        if(GetChildren() != null)
            foreach(BackupEntry child in GetChildren())
                if(child.GetKind() == EntryType.File)
                    num = num + child.GetSize();
                else
                    num = num + child.GetTotalSize();
        return num;
    }
    public string GetFullPath() {
        // Joins the path, a separator and the name. A null path gives just the separator followed
        // by the name.
        return GetPath() + StringResources.GetString(673677408) + GetName();
    }
    //Get number of items contained in a directory.
    public int CountItems() {
        if(GetChildren() == null)
            return 0;
        // Counts every descendant, not just direct children. Example: 2 files plus a subfolder
        // holding 3 items gives 3 + 3 = 6.
        int num = GetChildren().Count;
        foreach(BackupEntry child in GetChildren())
            num = num + child.CountItems();
        return num;
    }
    //Get name and tag.
    public override string ToString() {
        // The name is right-aligned to 16 characters, so a null name throws here.
        return GetName().PadLeft(16, ' ') + StringResources.GetString(673678485) + GetTag() + StringResources.GetString(673678494);
    }
}
