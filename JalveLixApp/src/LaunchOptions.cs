using System.Collections.Generic;
using System.Linq;

namespace JalveLix.App;

/// <summary>
/// Launch modes that only make sense for JalveLix's background/tray mode.
///
/// Velopack launches <c>--updated</c> after applying a per-user release, so the
/// new version can finish its launch decision before releasing its single-instance
/// guard. Normal desktop launches omit the flag and retain duplicate blocking.
/// </summary>
static class LaunchOptions
{
    public static bool StartInTray { get; private set; }
    public static bool JustUpdated { get; private set; }

    /// <summary>
    /// Quiet period between launch and the first update check. Defaults to 45
    /// seconds and can be changed with <c>--auto-update-delay</c> or the
    /// environment.
    /// </summary>
    static int _autoUpdateDelaySeconds = 45;
    public static TimeSpan AutoUpdateInitialDelay => TimeSpan.FromSeconds(_autoUpdateDelaySeconds);

    /// <summary>
    /// Reads the launch flags and the update-check delay from the command line
    /// and the environment.
    /// </summary>
    public static void Parse(string[] args)
    {
        StartInTray = HasFlag(args, "--tray");
        JustUpdated = HasFlag(args, "--updated");
        // Reset to the default on every call, so a value from an earlier Parse call never carries
        // over.
        _autoUpdateDelaySeconds = 45;

        // A bad value is ignored rather than failing launch.
        for (var i = 0; i < args.Length; i++)
        {
            // The last valid occurrence wins. A flag with no following value, a non-integer, or a
            // negative number is skipped.
            if (string.Equals(args[i], "--auto-update-delay", StringComparison.OrdinalIgnoreCase)
                && i + 1 < args.Length
                && int.TryParse(args[i + 1], out var seconds)
                && seconds >= 0)
            {
                _autoUpdateDelaySeconds = seconds;
            }
        }

        // This is read after the command line, so a valid environment value overrides
        // --auto-update-delay. Zero is allowed and means no quiet period.
        var environment = Environment.GetEnvironmentVariable("JALVELIX_AUTO_UPDATE_DELAY_SECONDS");
        if (!string.IsNullOrWhiteSpace(environment) && int.TryParse(environment, out var value) && value >= 0)
            _autoUpdateDelaySeconds = value;
    }

    /// <summary>
    /// Exact, case-insensitive match: "--TRAY" counts, "--tray=1" does not.
    /// </summary>
    static bool HasFlag(string[] args, string flag) => args.Any(argument =>
        string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// These are the two flags that Parse turns into StartInTray and JustUpdated.
    /// </summary>
    public static readonly IReadOnlyList<string> RestartAfterUpdateArgs = ["--tray", "--updated"];
}
