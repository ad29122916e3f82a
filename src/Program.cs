/*
 * Is the program's entry point. It sets the shared folder paths in AppState, and fills an empty
 * backup-folder setting with a default under the startup folder. It creates the data and backup
 * folders if they are missing. It hooks both unhandled-exception events so that a crash is logged
 * and the process exits with code 1. It then runs MainForm and saves the settings once that form
 * closes.
 */
using DrareNix.WaveBackup.Properties;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    private static void Main() {
		AppState.DataDirectory = Application.StartupPath + StringResources.GetString(673677530);
		// Read before the empty check below, which replaces a null or empty setting.
		AppState.BackupDirectory = Settings.Default.BackupFolder;
		AppState.AppDirectory = Application.StartupPath + Path.DirectorySeparatorChar;
		AppState.ApplicationPath = Application.StartupPath;

        // ThreadException catches exceptions on the Windows Forms message loop, and
        // UnhandledException catches those from other threads.
        Application.ThreadException += new ThreadExceptionEventHandler(Program.OnThreadException);
        AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Program.OnUnhandledException);

        if(string.IsNullOrEmpty(AppState.BackupDirectory)) {
			AppState.BackupDirectory = Application.StartupPath + StringResources.GetString(673677486);
            // Written back so that the default is saved with the settings after the main form
            // closes.
            Settings.Default.BackupFolder = AppState.BackupDirectory;
        }

        // Directory.CreateDirectory also creates any missing parent folders.
        if(!Directory.Exists(AppState.DataDirectory))
            Directory.CreateDirectory(AppState.DataDirectory);

        if(!Directory.Exists(AppState.BackupDirectory))
            Directory.CreateDirectory(AppState.BackupDirectory);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
        // Reached only after Application.Run returns; a crash ends the process through
        // Environment.Exit first, so the settings are not saved then.
        Settings.Default.Save();
    }
    //Unhandled exception
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
        AppState.LogException(StringResources.GetString(673677501), e.ExceptionObject as Exception);
        Environment.Exit(1);
    }
    //Unhandled exception
    private static void OnThreadException(object sender, ThreadExceptionEventArgs e) {
        AppState.LogException(StringResources.GetString(673677501), e.Exception);
        Environment.Exit(1);
    }
}
