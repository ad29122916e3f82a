using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using DrareNix.WaveBackup.Properties;
using Xunit;

// The main window with its real resources, and the permission rules.
public class StartTests {
    //Folders as Program.Main sets them, in a fresh temporary folder.
    internal static string UseFolders() {
        string root = Path.Combine(Path.GetTempPath(), "wavebackup-" + Guid.NewGuid().ToString("N"));
        AppState.AppDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        AppState.DataDirectory = Path.Combine(root, "data");
        AppState.BackupDirectory = Path.Combine(root, "backups");
        Directory.CreateDirectory(AppState.DataDirectory);
        Directory.CreateDirectory(AppState.BackupDirectory);
        return root;
    }

    internal static object Call(object target, string method, params object[] args) {
        MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        try {
            return info.Invoke(target, args);
        } catch(TargetInvocationException ex) {
            throw ex.InnerException;
        }
    }

    internal static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    [Fact]
    public void MainWindowStartsWithItsResourcesAndProfiles() {
        UseFolders();
        string blackbook = AppState.AppDirectory + "blackbook.txt";
        File.Delete(blackbook);
        MainForm form = new MainForm();
        Assert.NotNull(form.Icon);
        Assert.Equal(9, Field<ImageList>(form, "ximageList").Images.Count);
        TabControl tabs = Field<TabControl>(form, "tabControl1");
        Assert.Equal(3, tabs.TabPages.Count);
        form.Show();
        Assert.True(File.Exists(Path.Combine(AppState.DataDirectory, "WaveBackup.log")));
        Assert.NotNull(ProfileStore.FindProfile("ecg"));
        Assert.Null(ProfileStore.FindProfile("nothing"));
        DeviceClient.History.Add("/app/ecg/logs");
        form.Close();
        Assert.Equal(new[] { "/app/ecg/logs" }, File.ReadAllLines(blackbook));
        DeviceClient.History.Clear();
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
        bool advanced = Settings.Default.AdvancedModeActive;
        try {
            Settings.Default.AdvancedModeActive = false;
            Assert.True(client.CheckPermission(AccessLevel.Open, system, null));
            Assert.False(client.CheckPermission(AccessLevel.Admin, permitted, null));
            Assert.False(client.CheckPermission(AccessLevel.Write, permitted, null));
            Assert.False(client.CheckPermission(AccessLevel.Delete, permitted, null));
            Settings.Default.AdvancedModeActive = true;
            Assert.True(client.CheckPermission(AccessLevel.Write, permitted, null));
            Assert.True(client.CheckPermission(AccessLevel.Read, permitted, null));
            Assert.True(client.CheckPermission(AccessLevel.Delete, permitted, null));
            Assert.False(client.CheckPermission(AccessLevel.Write, system, null));
            Assert.False(client.CheckPermission(AccessLevel.Admin, permitted, null));
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
        }
    }
}
