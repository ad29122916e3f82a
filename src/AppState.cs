/*
 * Holds process-wide state in static fields that any code can read or change. This covers the main
 * form, the run, cancel, first-run and logging flags, the folder paths, log verbosity and writer,
 * UI culture, resource manager and settings. Program.Main fills in the folder paths before the
 * main form runs.
 */
using System.Windows.Forms;
using System.Globalization;
using System.Configuration;
using System.Resources;
using System.Threading;
using System.IO;

public static partial class AppState {
    //MainForm pointer.
    public static Form MainForm;
    public static bool IsBackupRunning;
    public static bool IsCancelled;
    public static bool IsFirstRun;
    public static bool IsLogging;
    private static FileEntryHandler entryHandler;
    /// <summary>
    /// These are empty until Program.Main sets them. AppDirectory ends with a directory separator
    /// and ApplicationPath does not.
    /// </summary>
    public static string AppDirectory = string.Empty;
    public static string DataDirectory = string.Empty;
    public static string ApplicationPath = string.Empty;
    public static string BackupDirectory = string.Empty;
    public static LogSeverity Verbosity = LogSeverity.Info;
    //Current culture.
    public static CultureInfo UICulture = Thread.CurrentThread.CurrentUICulture;
    //Application ResourceManager.
    public static ResourceManager Resources = null;
    //Program settings.
    public static ApplicationSettingsBase AppSettings = null;
    //Application outputstream;
    public static TextWriter LogWriter;
}
