using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Choosing the port connects and identifies the device (the stand-in).
public class ConnectTests {
    [Fact]
    public void BasicDeviceFillsTheBlackBook() {
        Session.UseFolders();
        Session.StartDevice();
        MainForm form = Session.OpenWindow();
        try {
            Session.Connect(form);
            Assert.Equal(ConnectionMode.Basic, DeviceClient.Mode);
            Assert.Equal(new object[] { "+3.2.1 (not a scanner)", "WAVE-300 - SN 104233", "WAVE;WAVE-300;SN104233;Ward 4", "Wave OS 5.1", "Version: 3.2.1 (not a scanner)", "WAVE-300 bedside monitor" },
                         Session.Field<ListBox>(form, "lbx_blackbook").Items.Cast<object>());
            Assert.True(Session.Field<Button>(form, "btn_dumpall").Enabled);
            Assert.Equal("Idle", Session.Field<ToolStripStatusLabel>(form, "ToolStripStatusLabel1").Text);
        } finally {
            Session.CloseWindow(form);
            Session.StopDevice();
        }
    }

    [Fact]
    public void ExtendedDeviceIsRecognised() {
        Session.UseFolders();
        Session.StartDevice("--extended");
        MainForm form = Session.OpenWindow();
        try {
            Session.Connect(form);
            Assert.Equal(ConnectionMode.Extended, DeviceClient.Mode);
            Assert.Contains("WAVE-300 not a scanner SSID M/M: ", Session.Field<ListBox>(form, "lbx_blackbook").Items.Cast<object>());
        } finally {
            Session.CloseWindow(form);
            Session.StopDevice();
        }
    }

    [Fact]
    public void DeviceThatDoesNotKnowIVersionIsTakenAsBasic() {
        Session.UseFolders();
        Session.StartDevice("--no-version");
        MainForm form = Session.OpenWindow();
        try {
            Session.Connect(form);
            Assert.Equal(ConnectionMode.Basic, DeviceClient.Mode);
            Assert.Equal(new object[] { "INVALID_COMMAND_MSG", "WAVE;WAVE-300;SN104233;Ward 4" }, Session.Field<ListBox>(form, "lbx_blackbook").Items.Cast<object>().Take(2));
        } finally {
            Session.CloseWindow(form);
            Session.StopDevice();
        }
    }

    [Fact]
    public void PortThatCannotOpenShowsTheFailure() {
        Session.UseFolders();
        Session.StartDevice();
        MainForm form = Session.OpenWindow();
        Session.StopDevice();
        try {
            using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
                Session.Connect(form);
                Assert.Equal(new[] { "Failed to connect to device via " + Session.Port + "." }, dialogs.Messages);
            }
            Assert.True(Session.Field<ComboBox>(form, "cb_comport").Enabled);
            Assert.False(Session.Field<Button>(form, "btn_dumpall").Enabled);
        } finally {
            Session.CloseWindow(form);
        }
    }

    [Fact]
    public void LinkThatFailsWhileConnectedResetsTheWindow() {
        Session.UseFolders();
        Session.StartDevice();
        MainForm form = Session.OpenWindow();
        try {
            Session.Connect(form);
            Session.StopDevice();
            using(Dialogs dialogs = new Dialogs(DialogResult.OK)) {
                Session.Call(form, "btn_dumpall_Click", null, EventArgs.Empty);
                // Send closes the failed port and posts the disconnect handler to the
                // synchronization context, so it runs only once pending messages are processed
                // here.
                Application.DoEvents();
                Assert.Single(dialogs.Messages);
            }
            Assert.Null(DeviceClient.Connection);
            Assert.Empty(Session.Field<ListBox>(form, "lbx_blackbook").Items);
            Assert.True(Session.Field<ComboBox>(form, "cb_comport").Enabled);
            // With no port chosen again, the Data Explorer and a typed command find no device.
            Session.Field<TabControl>(form, "tabControl1").SelectedTab = Session.Field<TabPage>(form, "tab_dataexplorer");
            Assert.Empty(Session.Field<TreeView>(form, "tvw_filesystem").Nodes);
            // No device is connected at this point; the test passes only if the click handler
            // throws nothing.
            Session.Call(form, "btn_identifydevice_Click", null, EventArgs.Empty);
        } finally {
            Session.CloseWindow(form);
        }
    }
}
