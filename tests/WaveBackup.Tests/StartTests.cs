using System;
using System.IO;
using System.Windows.Forms;
using DrareNix.WaveBackup.Properties;
using Xunit;

// The main window with its real resources, and the permission rules.
public class StartTests {
    [Fact]
    public void MainWindowStartsWithItsResourcesAndProfiles() {
        Session.UseFolders();
        // The path is joined without Path.Combine, so AppDirectory must end with a separator;
        // deleting the file first means the check after closing only passes if the close wrote it
        // anew.
        string blackbook = AppState.AppDirectory + "blackbook.txt";
        File.Delete(blackbook);
        MainForm form = new MainForm();
        Assert.NotNull(form.Icon);
        // Controls are fetched by field name string, so renaming ximageList or tabControl1 in the
        // form breaks these lookups.
        Assert.Equal(9, Session.Field<ImageList>(form, "ximageList").Images.Count);
        TabControl tabs = Session.Field<TabControl>(form, "tabControl1");
        Assert.Equal(3, tabs.TabPages.Count);
        // The log file is expected only after Show, not after construction.
        form.Show();
        Assert.True(File.Exists(Path.Combine(AppState.DataDirectory, "WaveBackup.log")));
        Assert.NotNull(ProfileStore.FindProfile("ecg"));
        Assert.Null(ProfileStore.FindProfile("nothing"));
        // Exclusions is static, so this entry must appear as the file's only line once a user
        // close saves it.
        DeviceClient.Exclusions.Add("/app/ecg/logs");
        Session.CloseByUser(form);
        Assert.Equal(new[] { "/app/ecg/logs" }, File.ReadAllLines(blackbook));
        // Cleared so later tests start without the entry.
        DeviceClient.Exclusions.Clear();
        File.Delete(blackbook);
    }

    [Fact]
    public void PermissionsFollowModeAndPath() {
        DeviceClient client = new DeviceClient();
        BackupEntry permitted = new BackupEntry();
        permitted.SetPath("/app/user");
        permitted.SetName("spiro");
        BackupEntry system = new BackupEntry();
        system.SetPath("/app");
        system.SetName("system");
        // Settings.Default is shared, so the setting is saved here and restored in finally.
        bool advanced = Settings.Default.AdvancedModeActive;
        try {
            Settings.Default.AdvancedModeActive = false;
            // Open on the /app entry passes even with advanced mode off.
            Assert.True(client.CheckPermission(AccessLevel.Open, system, null));
            Assert.False(client.CheckPermission(AccessLevel.Admin, permitted, null));
            Assert.False(client.CheckPermission(AccessLevel.Write, permitted, null));
            Assert.False(client.CheckPermission(AccessLevel.Delete, permitted, null));
            Settings.Default.AdvancedModeActive = true;
            Assert.True(client.CheckPermission(AccessLevel.Write, permitted, null));
            Assert.True(client.CheckPermission(AccessLevel.Read, permitted, null));
            Assert.True(client.CheckPermission(AccessLevel.Delete, permitted, null));
            // In advanced mode, Write is denied for /app but allowed for /app/user, and Admin
            // stays denied in both modes.
            Assert.False(client.CheckPermission(AccessLevel.Write, system, null));
            Assert.False(client.CheckPermission(AccessLevel.Admin, permitted, null));
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
        }
    }
}
