using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

public static partial class AppState {
    //Open the log file in the data folder.
    public static void OpenLog() {
        LogWriter = new StreamWriter(Path.Combine(DataDirectory, "WaveBackup.log"), true);
        IsLogging = true;
        Log("Log opened");
    }
    //Close the log file.
    public static void CloseLog() {
        IsLogging = false;
        if(LogWriter != null)
            LogWriter.Close();
        LogWriter = null;
    }
    public static void Log(string text) {
        Log(text, LogSeverity.Info);
    }
    //Write the line when its severity is within Verbosity.
    public static void Log(string text, LogSeverity severity) {
        if(severity <= Verbosity)
            WriteLog(severity + ": " + text);
    }
    public static void Log(string text, Exception ex) {
        Log(text + ": " + ex, LogSeverity.Error);
    }
    public static void LogException(string text, Exception ex) {
        Log(text, ex);
    }
    //Write a time-stamped line, whatever its severity.
    public static void WriteLog(string text) {
        lock(typeof(AppState)) {
            if(LogWriter == null)
                return;
            LogWriter.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text);
            LogWriter.Flush();
        }
    }
    public static bool ContainsText(string text, string part) {
        return text != null && part != null && text.Contains(part);
    }
    //Match a name against a pattern where * stands for any run of characters and ? for one.
    public static bool MatchesPattern(string name, string pattern) {
        string regex = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        return Regex.IsMatch(name, regex, RegexOptions.IgnoreCase);
    }
    //Show a folder in the system's file browser.
    public static void OpenFolder(string path) {
        try {
            Process.Start(path);
        } catch(Exception ex) {
            LogException(path, ex);
        }
    }
}
