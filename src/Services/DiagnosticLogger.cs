/*
 * Appends timestamped, level-tagged lines to a log file in a logs folder beside the executable,
 * swallowing every I/O error so logging never throws.
 */
using System;
using System.IO;

namespace DocumentScanner.Services;

public static class DiagnosticLogger
{
    private static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
    /// <summary>
    /// The date is fixed when the class first loads, so a run past midnight keeps writing to the
    /// first day's file.
    /// </summary>
    private static readonly string LogFile = Path.Combine(LogDir, $"ocr_diag_{DateTime.Now:yyyyMMdd}.log");
    private static readonly object LockObj = new();

    static DiagnosticLogger()
    {
        try
        {
            if (!Directory.Exists(LogDir)) Directory.CreateDirectory(LogDir);
        }
        catch { }
    }

    public static void Log(string message, string level = "INFO")
    {
        try
        {
            string entry = $"[{DateTime.Now:HH:mm:ss.fff}] [{level}] {message}{Environment.NewLine}";
            // The lock stops concurrent callers in this process from interleaving their appends.
            lock (LockObj)
            {
                File.AppendAllText(LogFile, entry);
            }
        }
        catch { }
    }

    public static void LogError(string message, Exception ex = null)
    {
        Log(ex != null ? $"{message} | EX: {ex.Message}" : message, "ERROR");
        if (ex != null && ex.StackTrace != null) Log($"Stack: {ex.StackTrace}", "DEBUG");
    }
}
