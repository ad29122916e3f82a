using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Test helpers: the program's folders, its private members, the device stand-in and the dialogs.
internal static class Session {
    public const string Port = "/dev/ttyUSB7";
    private const string Pids = "/tmp/wavebackup-test-device.pids";
    public const string DeviceLog = "/tmp/wavebackup-test-device.log";
    public static readonly string Repository = FindRepository();

    private static string FindRepository() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        while(!Directory.Exists(Path.Combine(folder, "stubs")))
            folder = Path.GetDirectoryName(folder.TrimEnd('/'));
        return folder;
    }

    //Folders as Program.Main sets them, in a fresh temporary folder.
    public static string UseFolders() {
        string root = Path.Combine(Path.GetTempPath(), "wavebackup-" + Guid.NewGuid().ToString("N"));
        AppState.AppDirectory = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        AppState.DataDirectory = Path.Combine(root, "data");
        AppState.BackupDirectory = Path.Combine(root, "backups");
        Directory.CreateDirectory(AppState.DataDirectory);
        Directory.CreateDirectory(AppState.BackupDirectory);
        return root;
    }

    public static object Call(object target, string method, params object[] args) {
        MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        try {
            return info.Invoke(target, args);
        } catch(TargetInvocationException ex) {
            throw ex.InnerException;
        }
    }

    public static T Field<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
    }

    //Serve a copy of the sample device folder on Port; returns the copy.
    public static string StartDevice(params string[] switches) {
        string folder = Path.Combine(Path.GetTempPath(), "wavebackup-device-" + Guid.NewGuid().ToString("N"));
        Copy(Path.Combine(Repository, "stubs", "sample-device"), folder);
        ProcessStartInfo start = new ProcessStartInfo("bash", Path.Combine(Repository, "stubs", "start-device.sh") + " " + folder + " " + string.Join(" ", switches));
        start.UseShellExecute = false;
        start.EnvironmentVariables["PORT"] = Port;
        start.EnvironmentVariables["PIDS"] = Pids;
        start.EnvironmentVariables["LOG"] = DeviceLog;
        using(Process process = Process.Start(start))
            process.WaitForExit();
        return folder;
    }

    public static void StopDevice() {
        if(File.Exists(Pids))
            Process.Start("bash", "-c \"kill $(cat " + Pids + ")\"").WaitForExit();
        File.Delete(Pids);
        for(int i = 0; i < 50 && File.Exists(Port); i++)
            System.Threading.Thread.Sleep(100);
    }

    //A device that stops answering: the stand-in ends, and the port stays open.
    public static void SilenceDevice() {
        Process.Start("bash", "-c \"kill $(tail -n 1 " + Pids + ")\"").WaitForExit();
    }

    private static void Copy(string from, string to) {
        Directory.CreateDirectory(to);
        foreach(string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach(string folder in Directory.GetDirectories(from))
            Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
    }

    //A main window, loaded, with the shared link state reset.
    public static MainForm OpenWindow() {
        DeviceClient.Exclusions.Clear();
        DeviceClient.Cancelled = false;
        DeviceClient.Mode = ConnectionMode.None;
        MainForm form = new MainForm();
        form.Show();
        return form;
    }

    //Choose the port as the user does.
    public static void Connect(MainForm form) {
        Field<ComboBox>(form, "cb_comport").SelectedItem = Port;
    }

    //Queue a transfer job as the handlers do.
    public static void Queue(MainForm form, BackupEntry source, string destination) {
        Type jobType = typeof(MainForm).GetNestedType("CopyJob", BindingFlags.NonPublic);
        object job = Activator.CreateInstance(jobType);
        jobType.GetField("SourceNode").SetValue(job, source);
        jobType.GetField("DestinationPath").SetValue(job, destination);
        object queue = typeof(MainForm).GetField("copy_jobs", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        queue.GetType().GetMethod("Add").Invoke(queue, new[] { job });
    }

    //Close the window as the user does. Its FormClosed handler calls Application.Exit, which
    //leaves a quit message that would end the next dialog at once: a message loop takes it.
    public static void CloseByUser(MainForm form) {
        form.Close();
        Application.Run();
    }

    public static void CloseWindow(MainForm form) {
        if(DeviceClient.Connection != null)
            DeviceClient.Connection.Close();
        DeviceClient.Connection = null;
        form.Dispose();
        DeviceClient.Cancelled = false;
    }
}

// Answers the modal dialogs that a handler opens, from a timer that ticks inside their message
// loop, and keeps their messages.
internal sealed class Dialogs : IDisposable {
    public readonly List<string> Messages = new List<string>();
    //What a folder dialog, a file dialog and a dialog with a text box answer with.
    public string Folder;
    public string[] Files;
    public string Input;
    private readonly Timer timer = new Timer();

    public Dialogs(DialogResult answer) {
        timer.Interval = 100;
        timer.Tick += delegate {
            foreach(Form form in Application.OpenForms.Cast<Form>().ToList()) {
                if(!form.Modal)
                    continue;
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                Messages.Add(text == null ? form.Text : (string)text.GetValue(form));
                FieldInfo field = form.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic);
                object owner = field == null ? null : field.GetValue(form);
                TextBox input = form.Controls.OfType<TextBox>().FirstOrDefault();
                if(owner is FileDialog) {
                    // Typed into the file name box, as a user does; several names each in quotes.
                    Dialog<ComboBox>(owner, "fileNameComboBox").Text = Files.Length == 1 ? Files[0] : "\"" + string.Join("\" \"", Files) + "\"";
                    Dialog<Button>(owner, "openSaveButton").PerformClick();
                } else if(input != null) {
                    input.Text = Input;
                    form.Controls.OfType<Button>().First().PerformClick();
                } else {
                    if(owner is FolderBrowserDialog)
                        ((FolderBrowserDialog)owner).SelectedPath = Folder;
                    form.DialogResult = answer;
                }
            }
        };
        timer.Start();
    }

    private static T Dialog<T>(object dialog, string name) {
        return (T)typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog);
    }

    public void Dispose() {
        timer.Dispose();
    }
}
