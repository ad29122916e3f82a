/*
 * Exercises the Data Explorer tab of a shown MainForm against a device process started for each
 * test: listing the tree, extracting folders, uploading files, removing a folder, and keeping an
 * ignore exclusion across a reopened window. Handlers are invoked by name through Session.Call. A
 * Dialogs object must exist before a call so that its timer answers the modal dialogs the handler
 * opens. Every test except the first starts with btn_dir_Click, because the first listing stops
 * short of the deeper files.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DrareNix.WaveBackup.Properties;
using Xunit;

// The Data Explorer tab against the stand-in: the tree, extract, upload and the exclusions.
public class DataExplorerTests : IDisposable {
    /// <summary>
    /// Root of this test's own copy of the sample device tree; expected contents are read from it,
    /// and uploads and removals are checked in it.
    /// </summary>
    private readonly string device;
    private MainForm form;
    private TreeView tree;

    public DataExplorerTests() {
        Session.UseFolders();
        device = Session.StartDevice();
        Open();
    }

    private void Open() {
        form = Session.OpenWindow();
        Session.Connect(form);
        tree = Session.Field<TreeView>(form, "tvw_filesystem");
        TabControl tabs = Session.Field<TabControl>(form, "tabControl1");
        tabs.SelectedTab = Session.Field<TabPage>(form, "tab_dataexplorer");
    }

    public void Dispose() {
        Session.CloseWindow(form);
        Session.StopDevice();
        // AppState.AppDirectory is the test binary folder, not the per-test temporary root, so
        // this file would outlive the test and reach the next window unless it is deleted here.
        File.Delete(AppState.AppDirectory + "blackbook.txt");
    }

    private TreeNode Node(string path) {
        // Single throws when no node, or more than one node, carries the path, so each lookup also
        // asserts that the entry is listed exactly once; double slashes are collapsed before
        // comparing.
        return Nodes(tree.Nodes).Single(node => node.Tag is BackupEntry && ((BackupEntry)node.Tag).GetFullPath().Replace("//", "/") == path);
    }

    private static System.Collections.Generic.IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes) {
        foreach(TreeNode node in nodes) {
            yield return node;
            foreach(TreeNode child in Nodes(node.Nodes))
                yield return child;
        }
    }

    private string Extract(string path) {
        string target = Path.Combine(AppState.DataDirectory, "extract");
        Directory.CreateDirectory(target);
        tree.SelectedNode = Node(path);
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            // The folder browser is answered with the target folder, and the timer is disposed
            // only after the handler returns, so every dialog opened on the way is answered.
            dialogs.Folder = target;
            Session.Call(form, "cms_ex_fileextract_Click", null, EventArgs.Empty);
        }
        return Path.Combine(target, Path.GetFileName(path));
    }

    [Fact]
    public void TreeListsToThePrefetchDepthThenAll() {
        Assert.Equal("/", tree.Nodes[0].Text);
        Assert.NotNull(Node("/app/ecg"));
        // Before the full listing, a file three levels below /app is not yet in the tree.
        Assert.DoesNotContain(Nodes(tree.Nodes), node => node.Name == "events.log");
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        TreeNode log = Node("/app/ecg/logs/events.log");
        // The size text is two tabs, then the byte length divided by 1024 with integer division,
        // so a 3000-byte file reads as "2k bytes".
        Assert.Contains("\t\t" + (new FileInfo(Path.Combine(device, "app/ecg/logs/events.log")).Length / 1024) + "k bytes", log.Text);
        Assert.StartsWith("ecg [ECG Monitor]", Node("/app/ecg").Text);
        Assert.NotNull(Node("/app/user/spiro/logs/session_last.txt"));
    }

    [Fact]
    public void ExtractsAFolderByteForByte() {
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        string logs = Extract("/app/ecg/logs");
        foreach(string file in new[] { "events.log", "old.log", "rhythm_last.txt", "archive_last.txt/day1.log", "archive_last.txt/day2.log" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(device, "app/ecg/logs", file)), File.ReadAllBytes(Path.Combine(logs, file)));
    }

    [Fact]
    public void UploadsIntoAPermittedFolder() {
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        string first = Path.Combine(AppState.DataDirectory, "notes.txt");
        string second = Path.Combine(AppState.DataDirectory, "big.bin");
        File.WriteAllText(first, "uploaded notes\n");
        File.WriteAllBytes(second, Enumerable.Range(0, 4000).Select(i => (byte)(i * 7)).ToArray());
        // Settings.Default is shared by the whole test run, so the current value is saved here and
        // put back in finally whatever the asserts do.
        bool advanced = Settings.Default.AdvancedModeActive;
        try {
            Settings.Default.AdvancedModeActive = true;
            tree.SelectedNode = Node("/app/user/spiro/logs");
            // The menu's Opening handler sets the items' Available and Enabled state for the
            // selected node, so it runs before those are read.
            Session.Call(form, "cms_ex_tvw_Opening", null, new CancelEventArgs());
            Assert.True(Session.Field<ToolStripMenuItem>(form, "tms_fileexplorer").Available);
            using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
                dialogs.Files = new[] { first, second };
                Session.Call(form, "tms_explorerfolder_Click", null, EventArgs.Empty);
                Assert.Equal("Upload process running in background. Upon compeletion there will be a notification.", dialogs.Messages.Last());
            }
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
        }
        Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(device, "app/user/spiro/logs/notes.txt")));
        Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(device, "app/user/spiro/logs/big.bin")));
    }

    [Fact]
    public void RemovesAFolderFromTheDeviceAndTheTree() {
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        bool advanced = Settings.Default.AdvancedModeActive;
        try {
            Settings.Default.AdvancedModeActive = true;
            tree.SelectedNode = Node("/app/user/spiro/logs");
            Session.Call(form, "cms_ex_tvw_Opening", null, new CancelEventArgs());
            Assert.True(Session.Field<ToolStripMenuItem>(form, "cms_explorer_fileremove").Enabled);
            Session.Call(form, "tms_filecontext_remove_Click", null, EventArgs.Empty);
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
        }
        Assert.False(Directory.Exists(Path.Combine(device, "app/user/spiro/logs")));
        Assert.True(File.Exists(Path.Combine(device, "app/user/spiro/config/settings.ini")));
        // Compares the Name values of the child nodes without a fresh listing, so the handler
        // itself must drop the removed node from the tree.
        Assert.Equal(new[] { "config" }, Node("/app/user/spiro").Nodes.Cast<TreeNode>().Select(node => node.Name));
    }

    [Fact]
    public void ExploreFolderShowsOnlyWherePermitted() {
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        ToolStripMenuItem explore = Session.Field<ToolStripMenuItem>(form, "tms_fileexplorer");
        bool advanced = Settings.Default.AdvancedModeActive;
        try {
            Settings.Default.AdvancedModeActive = true;
            tree.SelectedNode = Node("/app/ecg/logs");
            Session.Call(form, "cms_ex_tvw_Opening", null, new CancelEventArgs());
            // Together with the upload test, which sees this item for /app/user/spiro/logs in
            // Advanced Mode, these three cases show it hidden for a log folder of an application
            // in /app, for a file, and for the permitted folder once Advanced Mode is off.
            Assert.False(explore.Available);
            tree.SelectedNode = Node("/app/user/spiro/logs/session_last.txt");
            Session.Call(form, "cms_ex_tvw_Opening", null, new CancelEventArgs());
            Assert.False(explore.Available);
            Settings.Default.AdvancedModeActive = false;
            tree.SelectedNode = Node("/app/user/spiro/logs");
            Session.Call(form, "cms_ex_tvw_Opening", null, new CancelEventArgs());
            Assert.False(explore.Available);
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
        }
    }

    [Fact]
    public void IgnoredFolderIsSkippedAndKeptAcrossARestart() {
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        tree.SelectedNode = Node("/app/ecg/logs/archive_last.txt");
        // Ignores the whole archive_last.txt folder, so the extract below must skip both day*.log
        // files inside it while still copying their siblings.
        Session.Call(form, "cms_ex_tvw_exclusion_ignore_Click", null, EventArgs.Empty);
        string logs = Extract("/app/ecg/logs");
        Assert.True(File.Exists(Path.Combine(logs, "events.log")));
        Assert.Empty(Directory.GetFiles(logs, "day*.log", SearchOption.AllDirectories));

        Session.CloseByUser(form);
        Session.CloseWindow(form);
        // OpenWindow clears DeviceClient.Exclusions, so the grey node after reopening shows the
        // exclusion was read back from what the first window stored, not kept in memory.
        Open();
        Session.Call(form, "btn_dir_Click", null, EventArgs.Empty);
        TreeNode day = Node("/app/ecg/logs/archive_last.txt/day1.log");
        Assert.Equal(System.Drawing.Color.DarkGray, day.ForeColor);
        Assert.Equal(" - Hide exclusion", day.ToolTipText);
        tree.SelectedNode = Node("/app/ecg/logs/archive_last.txt");
        Session.Call(form, "cms_ex_tvw_exclusion_unignore_Click", null, EventArgs.Empty);
        Assert.Empty(DeviceClient.Exclusions);
    }
}
