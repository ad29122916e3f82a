/*
 * Exercises the File Explorer tab: the application list read from the device, backups of checked
 * rows, and their edge cases. Every test starts with a connected window whose list is already
 * filled. The Backup helper checks rows and presses the backup button, and the results are
 * compared byte for byte with the device copy under the timestamped folders in
 * AppState.BackupDirectory.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The File Explorer tab against the stand-in: the application list and the backups.
public class FileExplorerTests : IDisposable {
    private readonly string device;
    private readonly MainForm form;
    private readonly ListView list;

    public FileExplorerTests() {
        Session.UseFolders();
        device = Session.StartDevice();
        form = Session.OpenWindow();
        Session.Connect(form);
        list = Session.Field<ListView>(form, "lv_files");
        Session.Call(form, "btn_dumpall_Click", null, EventArgs.Empty);
    }

    public void Dispose() {
        Session.CloseWindow(form);
        Session.StopDevice();
    }

    private ListViewItem Row(string name) {
        return list.Items.Cast<ListViewItem>().Single(item => item.Text == name);
    }

    /// <summary>
    /// Checks exactly the named rows and unchecks the rest, then expects the backup to end in a
    /// single message dialog.
    /// </summary>
    private void Backup(params string[] names) {
        foreach(ListViewItem item in list.Items)
            item.Checked = names.Contains(item.Text);
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            Session.Call(form, "btn_compressall_Click", null, EventArgs.Empty);
            Assert.Single(dialogs.Messages);
        }
    }

    private static void AssertSameFile(string expected, string actual) {
        Assert.Equal(File.ReadAllBytes(expected), File.ReadAllBytes(actual));
    }

    [Fact]
    public void ListsTheApplications() {
        Assert.Equal(new[] { "ecg", "oxy", "spiro", "user" }, list.Items.Cast<ListViewItem>().Select(item => item.Text).OrderBy(name => name));
        Assert.Equal("ECG Monitor", Row("ecg").SubItems[1].Text);
        Assert.Equal("App", Row("ecg").SubItems[2].Text);
        Assert.Equal("Directory", Row("spiro").SubItems[2].Text);
        // Red marks oxy, the application that the last test names from its own XML, after which it
        // loses the colour.
        Assert.Equal(System.Drawing.Color.Red, Row("oxy").ForeColor);
        Assert.Equal("-", Row("ecg").SubItems[4].Text);
        Assert.Contains("events.log", Row("ecg").ToolTipText);
    }

    [Fact]
    public void BacksUpFilesAndPatternsByteForByte() {
        Backup("ecg", "spiro");
        string ecg = Directory.GetDirectories(Path.Combine(AppState.BackupDirectory, "ecg")).Single();
        string spiro = Directory.GetDirectories(Path.Combine(AppState.BackupDirectory, "spiro")).Single();
        string[] ecgFiles = { "events.log", "rhythm_last.txt", "archive_last.txt/day1.log", "archive_last.txt/day2.log" };
        // Each application has one backup folder named by its time. Substring drops that path plus
        // the six characters of "/logs/", so the list is relative to logs and shows that old.log
        // was left out.
        Assert.Equal(ecgFiles.OrderBy(f => f), Directory.GetFiles(ecg, "*", SearchOption.AllDirectories).Select(f => f.Substring(ecg.Length + 6)).OrderBy(f => f));
        foreach(string file in ecgFiles)
            AssertSameFile(Path.Combine(device, "app/ecg/logs", file), Path.Combine(ecg, "logs", file));
        AssertSameFile(Path.Combine(device, "app/user/spiro/logs/session_last.txt"), Path.Combine(spiro, "logs/session_last.txt"));
        AssertSameFile(Path.Combine(device, "app/user/spiro/config/settings.ini"), Path.Combine(spiro, "config/settings.ini"));
        Assert.False(File.Exists(Path.Combine(spiro, "logs/calibration.log")));
        Assert.Equal("1", Row("ecg").SubItems[6].Text);
        // Column 4 must show the time parsed back from the folder name in yyyyMMdd_HHmmss form and
        // formatted with the current culture.
        Assert.Equal(DateTime.ParseExact(Path.GetFileName(ecg), "yyyyMMdd_HHmmss", null).ToString(), Row("ecg").SubItems[4].Text);
        Assert.True(Row("ecg").Checked);
    }

    [Fact]
    public void FolderThatCannotBeListedIsSkipped() {
        // With logs deleted from the device copy, that folder cannot be listed, yet the backup
        // must still finish and copy the config file.
        Directory.Delete(Path.Combine(device, "app/user/spiro/logs"), true);
        Backup("spiro");
        string spiro = Directory.GetDirectories(Path.Combine(AppState.BackupDirectory, "spiro")).Single();
        AssertSameFile(Path.Combine(device, "app/user/spiro/config/settings.ini"), Path.Combine(spiro, "config/settings.ini"));
    }

    [Fact]
    public void RefusesANameThatLeavesTheBackupFolder() {
        // A hand-made row with an App type cell, whose name climbs two levels out of
        // BackupDirectory; nothing may be created outside that folder or inside it.
        ListViewItem evil = list.Items.Add("../../evil");
        evil.SubItems.Add("");
        evil.SubItems.Add("App");
        Backup("../../evil");
        Assert.False(Directory.Exists(Path.Combine(AppState.BackupDirectory, "../../evil")));
        Assert.Empty(Directory.GetDirectories(AppState.BackupDirectory));
    }

    [Fact]
    public void RetriesAFileWhoseSizeComesOutWrong() {
        // A queued entry declaring 5 bytes for old.log. The device log must gain three lines
        // naming the file, and the user must see exactly one failure message.
        BackupEntry entry = new BackupEntry();
        entry.SetPath("/app/ecg/logs");
        entry.SetName("old.log");
        entry.SetKind(EntryType.File);
        entry.SetSize(5);
        Session.Queue(form, entry, Path.Combine(AppState.DataDirectory, "old.log"));
        int before = File.ReadAllLines(Session.DeviceLog).Count(line => line.Contains("old.log"));
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            Session.Call(form, "txfer");
            Assert.Equal(new[] { "Failed to transfer file /app/ecg/logs/old.log. Please try again." }, dialogs.Messages);
        }
        Assert.Equal(3, File.ReadAllLines(Session.DeviceLog).Count(line => line.Contains("old.log")) - before);
    }

    [Fact]
    public void UnknownApplicationIsNamedFromItsOwnXmlAndBackedUp() {
        CheckBox extract = Session.Field<CheckBox>(form, "cb_autoanswer");
        bool before = extract.Checked;
        try {
            // With this box checked, reloading the list names oxy from its own XML instead of
            // showing it red, and the backup writes _UltraApp.xml beside the timestamped folder.
            extract.Checked = true;
            Session.Call(form, "btn_dumpall_Click", null, EventArgs.Empty);
            Assert.Equal("Oxygen Therapy", Row("oxy").SubItems[1].Text);
            Assert.NotEqual(System.Drawing.Color.Red, Row("oxy").ForeColor);
            Backup("oxy");
        } finally {
            extract.Checked = before;
        }
        string oxy = Directory.GetDirectories(Path.Combine(AppState.BackupDirectory, "oxy")).Single();
        Assert.Equal(File.ReadAllBytes(Path.Combine(device, "app/user/oxy/logs/trend_last.txt")), File.ReadAllBytes(Path.Combine(oxy, "logs/trend_last.txt")));
        Assert.True(File.Exists(Path.Combine(AppState.BackupDirectory, "oxy", "_UltraApp.xml")));
    }
}
