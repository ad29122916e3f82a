/*
 * Covers the service features of MainForm: the unlock, the command and seed-search tabs, pushing
 * an application folder, downloading a file, the About dialog and saved settings. Each test
 * decides for itself whether to start the device, with optional switches for its start script, and
 * whether to open a window. ShowServiceTabs adds the service pages to the tab control. The checks
 * read the device copy, the log at Session.DeviceLog, and the texts of the dialogs that the
 * Dialogs timer answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DrareNix.WaveBackup.Properties;
using Xunit;

// The unlock, the service tabs (shown by the tests themselves), the dialogs and the settings.
public class ServiceTests : IDisposable {
    private string device;
    private MainForm form;

    public ServiceTests() {
        Session.UseFolders();
    }

    private void Connect(params string[] switches) {
        device = Session.StartDevice(switches);
        form = Session.OpenWindow();
        Session.Connect(form);
    }

    public void Dispose() {
        // form stays null when a test opens no window. StopDevice only kills processes when the
        // process-id file exists, so it also runs after tests that started no device.
        if(form != null)
            Session.CloseWindow(form);
        Session.StopDevice();
    }

    /// <summary>
    /// These pages are reachable as form fields even though they are not among the three pages the
    /// window opens with; adding them shows the service tabs without the unlock.
    /// </summary>
    private void ShowServiceTabs() {
        TabControl tabs = Session.Field<TabControl>(form, "tabControl1");
        foreach(string page in new[] { "TabPage4", "TP_command", "TabPage3" })
            tabs.TabPages.Add(Session.Field<TabPage>(form, page));
    }

    [Fact]
    public void UnlockRefusesAWrongPassword() {
        form = Session.OpenWindow();
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            dialogs.Input = "wave";
            Session.Call(form, "Label13_Click", null, EventArgs.Empty);
            Assert.Single(dialogs.Messages);
        }
        // A wrong password must leave the tab control at its three starting pages.
        Assert.Equal(3, Session.Field<TabControl>(form, "tabControl1").TabPages.Count);
    }

    [Fact]
    public void CommandTabSendsTheTypedCommandAndShowsTheReply() {
        Connect();
        ShowServiceTabs();
        Session.Field<CheckBox>(form, "cb_logcommunication").Checked = true;
        Session.Field<CheckBox>(form, "cb_al_readfromserial").Checked = true;
        Session.Field<TextBox>(form, "tbx_commandtosend").Text = "IIdentity";
        Session.Call(form, "btn_identifydevice_Click", null, EventArgs.Empty);
        // The reply box must hold exactly the sent command, the device's reply and a blank line.
        Assert.Equal("Sending command: IIdentity\nReceived: WAVE;WAVE-300;SN104233;Ward 4\n\n", Session.Field<RichTextBox>(form, "rtb_responsefromdevice").Text);
    }

    [Fact]
    public void SeedSearchListsTheSeedsOfEitherChecksum() {
        form = Session.OpenWindow();
        ShowServiceTabs();
        string file = Path.Combine(AppState.DataDirectory, "image.bin");
        byte[] data = Enumerable.Range(0, 300).Select(i => (byte)(i * 31)).ToArray();
        File.WriteAllBytes(file, data);
        // The target checksum is made with seed 0x8005, so that seed must be among the results.
        // 12345 is a second target, and each listed seed must give one of the two checksums.
        ushort checksum = new Crc16Calculator(ChannelId.All, 0x8005).ComputeChecksum(data);
        Session.Field<TextBox>(form, "tbx_serial_rsp").Text = "12345";
        Session.Field<TextBox>(form, "tbx_serial_log").Text = checksum.ToString();
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            dialogs.Files = new[] { file };
            Session.Call(form, "btn_serial_cmd_Click", null, EventArgs.Empty);
        }
        // Results are read as one decimal seed per line.
        ushort[] seeds = Session.Field<TextBox>(form, "tbx_serial_result").Text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray();
        Assert.Contains((ushort)0x8005, seeds);
        foreach(ushort seed in seeds)
            Assert.Contains(new Crc16Calculator(ChannelId.All, seed).ComputeChecksum(data), new[] { checksum, (ushort)12345 });
    }

    private static string MakeApplication() {
        string folder = Path.Combine(AppState.DataDirectory, "newapp");
        Directory.CreateDirectory(Path.Combine(folder, "config"));
        File.WriteAllText(Path.Combine(folder, "main.js"), "start();\n");
        File.WriteAllBytes(Path.Combine(folder, "logo.bin"), Enumerable.Range(0, 3000).Select(i => (byte)(i % 251)).ToArray());
        File.WriteAllText(Path.Combine(folder, "config", "UltraApp.xml"), "<UltraApp><Name>New</Name><Host>Wave</Host></UltraApp>\n");
        return folder;
    }

    [Fact]
    public void PushReplacesTheApplicationAndInstallsIt() {
        Connect();
        ShowServiceTabs();
        string local = MakeApplication();
        string remote = Path.Combine(device, "app", "newapp");
        Directory.CreateDirectory(Path.Combine(remote, "config"));
        File.WriteAllText(Path.Combine(remote, "config", "stale.txt"), "old\n");
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            dialogs.Folder = local;
            Session.Call(form, "btn_reboot_Click", null, EventArgs.Empty);
        }
        foreach(string file in new[] { "main.js", "logo.bin", "config/UltraApp.xml" })
            Assert.Equal(File.ReadAllBytes(Path.Combine(local, file)), File.ReadAllBytes(Path.Combine(remote, file)));
        // The stale file shows that the remote folder is replaced, not merged.
        Assert.False(File.Exists(Path.Combine(remote, "config", "stale.txt")));
        string[] log = File.ReadAllLines(Session.DeviceLog);
        long size = new DirectoryInfo(local).GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        // The announced size is the sum of the local files: 9 bytes of main.js, 3000 of logo.bin
        // and 55 of the XML, giving 3064.
        Assert.Contains("command: IPush,123,newapp - " + size, log);
        // The push must end with these four commands, in this order, as the last lines of the
        // device log.
        Assert.Equal(new[] { "command: IRefresh", "command: IInstall,newapp,1", "command: IStart,newapp", "command: IDone,1" }, log.Skip(log.Length - 4));
    }

    [Fact]
    public void PushStopsWhenTheDeviceWaitsOrDoesNotAnswer() {
        // This switch makes the device answer the push by waiting for a connection. The handler
        // must then stop with that message and create nothing on the device.
        Connect("--ack-push");
        ShowServiceTabs();
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            dialogs.Folder = MakeApplication();
            Session.Call(form, "btn_reboot_Click", null, EventArgs.Empty);
            Assert.Equal("The device is waiting for a connection at port 50123", dialogs.Messages.Last());
        }
        Assert.False(Directory.Exists(Path.Combine(device, "app", "newapp")));
        // With the device process killed and the port left open, a second push must end in exactly
        // one message.
        Session.SilenceDevice();
        using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
            dialogs.Folder = MakeApplication();
            Session.Call(form, "btn_reboot_Click", null, EventArgs.Empty);
            Assert.Single(dialogs.Messages);
        }
    }

    [Fact]
    public void DownloadFileFetchesADeviceFile() {
        Connect();
        // 1224 bytes: a whole chunk, then one of 200, whose length byte is above 0x7f. The name
        // repeats the folder's, so the compressed command holds a back-reference.
        File.WriteAllText(Path.Combine(device, "app/ecg/logs/logs.logs.txt"), new string('x', 1223) + "\n");
        foreach(string file in new[] { "events.log", "logs.logs.txt" }) {
            string local = Path.Combine(AppState.DataDirectory, file);
            new DeviceClient().DownloadFile("/app/ecg/logs/" + file, local);
            Assert.Equal(File.ReadAllBytes(Path.Combine(device, "app/ecg/logs", file)), File.ReadAllBytes(local));
        }
        Session.SilenceDevice();
        // Once the device stops answering, DownloadFile must leave no local file behind.
        new DeviceClient().DownloadFile("/app/ecg/logs/old.log", Path.Combine(AppState.DataDirectory, "old.log"));
        Assert.False(File.Exists(Path.Combine(AppState.DataDirectory, "old.log")));
    }

    [Fact]
    public void AboutShowsTheAssembly() {
        using(AboutDialog about = new AboutDialog()) {
            Assert.Contains("Wave Backup", about.Text);
            Assert.Equal("Wave Backup", Session.Field<Label>(about, "productNameLabel").Text);
            Assert.Contains("2.4.0", Session.Field<Label>(about, "versionLabel").Text);
            Assert.Equal("Contoso Medical", Session.Field<Label>(about, "companyNameLabel").Text);
            Assert.StartsWith("Copyright", Session.Field<Label>(about, "copyrightLabel").Text);
            Assert.StartsWith("Backs up", Session.Field<TextBox>(about, "descriptionTextBox").Text);
            Assert.NotNull(Session.Field<PictureBox>(about, "logoPictureBox").Image);
        }
    }

    [Fact]
    public void SettingsAreKeptAcrossAReload() {
        form = Session.OpenWindow();
        // The protocol tab is selected first, because Visible on the group box reads true only
        // while its tab page is shown.
        Session.Field<TabControl>(form, "tabControl1").SelectedTab = Session.Field<TabPage>(form, "tab_protocol");
        bool advanced = Settings.Default.AdvancedModeActive;
        bool known = Settings.Default.OnlyShowKnownApps;
        decimal pause = Settings.Default.adv_PauseAfterSend;
        try {
            // Advanced Mode shows the time constraints.
            CheckBox mode = Session.Field<CheckBox>(form, "cbx_noAck");
            // Setting false first makes the later true a real change, so the checkbox's
            // CheckedChanged event fires even if it started checked.
            mode.Checked = false;
            mode.Checked = true;
            Assert.True(Session.Field<GroupBox>(form, "gb_tcc").Visible);
            Session.Field<CheckBox>(form, "ckb_cache").Checked = !known;
            Session.Field<NumericUpDown>(form, "NumericUpDown1").Value = pause + 3;
            // Save followed by Reload reads the values back from the stored settings, proving that
            // the controls wrote them into Settings.Default.
            Settings.Default.Save();
            Settings.Default.Reload();
            Assert.Equal(!known, Settings.Default.OnlyShowKnownApps);
            Assert.Equal(pause + 3, Settings.Default.adv_PauseAfterSend);
            Assert.True(Settings.Default.AdvancedModeActive);
        } finally {
            Settings.Default.AdvancedModeActive = advanced;
            Settings.Default.OnlyShowKnownApps = known;
            Settings.Default.adv_PauseAfterSend = pause;
            // The finally block restores and saves the earlier values, so the stored settings are
            // left as they were found.
            Settings.Default.Save();
        }
    }
}
