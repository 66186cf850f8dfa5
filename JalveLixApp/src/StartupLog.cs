/*
 * Appends timestamped diagnostic lines to files in a "logs" folder under the user data directory,
 * and swallows any failure so logging never reaches the caller. Write is the shared path to
 * startup.log; Error also adds an ERROR line to app.log, and Crash passes the exception to
 * CrashLog for crash.log before leaving a short marker in startup.log.
 */
using System;
using System.IO;
using JalveLix.Core.Diagnostics;
using JalveLix.Core.Settings;

namespace JalveLix.App;

internal static class StartupLog
{
    /// <summary>
    /// Recomputed on each access, so every write follows whatever UserDataPaths reports at that
    /// moment.
    /// </summary>
    internal static string DirectoryPath =>
        Path.Combine(UserDataPaths.GetDataDirectory(), "logs");

    internal static string FilePath =>
        Path.Combine(DirectoryPath, "startup.log");

    internal static string AppLogPath =>
        Path.Combine(DirectoryPath, "app.log");

    internal static string CrashLogPath =>
        Path.Combine(DirectoryPath, "crash.log");

    /// <summary>
    /// ToString(3) keeps major.minor.build and drops the revision; the result is null when the
    /// assembly carries no version.
    /// </summary>
    internal static string? AppVersion =>
        typeof(StartupLog).Assembly.GetName().Version?.ToString(3);

    internal static void Crash(string source, Exception? ex)
    {
        CrashLog.Write(CrashLogPath, source, ex, AppVersion);
        // The marker holds only the exception type name and its HResult as eight uppercase hex
        // digits; the full detail lives in crash.log.
        Write($"crash-logged source={source}"
            + (ex is null ? string.Empty : $" {ex.GetType().Name} 0x{ex.HResult:X8}"));
    }

    internal static void Write(string message)
    {
        try
        {
            // Creating the folder on every call means a deleted logs directory is recreated on the
            // next write.
            Directory.CreateDirectory(DirectoryPath);
            // The "o" format yields a round-trip ISO 8601 timestamp with its UTC offset.
            string line = $"{DateTimeOffset.Now:o} {message}{Environment.NewLine}";
            File.AppendAllText(FilePath, line, System.Text.Encoding.UTF8);
        }
        catch
        {
            // Logging must never affect the caller.
        }
    }

    internal static void Error(string message, Exception? ex = null)
    {
        string detail = message;
        if (ex is not null)
        {
            detail += $" {ex.GetType().Name}: {ex.Message}";
        }

        // The same detail goes to startup.log with a lowercase "error" prefix before the ERROR
        // line is written to app.log.
        Write($"error {detail}");

        try
        {
            // Needed again because the app.log write does not depend on Write above, which hides
            // its own failures.
            Directory.CreateDirectory(DirectoryPath);
            File.AppendAllText(
                AppLogPath,
                $"{DateTimeOffset.Now:o} ERROR {detail}{Environment.NewLine}",
                System.Text.Encoding.UTF8);
        }
        catch
        {
            // Error logging stays best-effort.
        }
    }
}
