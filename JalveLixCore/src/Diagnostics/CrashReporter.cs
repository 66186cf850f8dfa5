using System.Runtime.InteropServices;
using System.Text;

namespace JalveLix.Core.Diagnostics;

/// <summary>Appends readable crash records to the crash log.</summary>
public static class CrashLog
{
    private static readonly object Gate = new();

    /// <summary>
    /// One record: the time, the source, the app version, the OS, and the exception's type,
    /// HResult, message and stack, then each inner exception. Creates the folder; never throws.
    /// </summary>
    public static void Write(string path, string source, Exception? exception, string? appVersion)
    {
        try
        {
            var record = new StringBuilder()
                .AppendLine($"==== {DateTimeOffset.Now:o} {source}")
                .AppendLine($"app {appVersion ?? "unknown"}; {RuntimeInformation.OSDescription}; {RuntimeInformation.FrameworkDescription}; process {Environment.ProcessId}");
            var depth = 0;
            for (var current = exception; current is not null; current = current.InnerException, depth++)
            {
                record.AppendLine($"{(depth == 0 ? "" : "--- inner: ")}{current.GetType().FullName} (HResult 0x{current.HResult:X8}): {current.Message}");
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                    record.AppendLine(current.StackTrace);
            }
            if (exception is null)
                record.AppendLine("(no exception)");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                File.AppendAllText(path, record.AppendLine().ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // A crash report must never cause a crash of its own.
        }
    }
}

/// <summary>Writes every unhandled exception, on any thread, and every unobserved task exception to the crash log.</summary>
public sealed class CrashReporter
{
    private readonly string _crashLogPath;
    private readonly string? _appVersion;

    public CrashReporter(string crashLogPath, string? appVersion)
    {
        _crashLogPath = crashLogPath;
        _appVersion = appVersion;
    }

    public void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) => CrashLog.Write(_crashLogPath,
            "AppDomain.UnhandledException" + (args.IsTerminating ? " (terminating)" : ""), args.ExceptionObject as Exception, _appVersion);
        TaskScheduler.UnobservedTaskException += (_, args) =>
            CrashLog.Write(_crashLogPath, "TaskScheduler.UnobservedTaskException", args.Exception, _appVersion);
    }
}
