namespace JalveLix.Core.Update;

/// <summary>
/// Drives the background check-then-stage-then-apply loop.
///
/// Kept separate from the updater itself so the timing can be driven from a
/// test with a fake clock. The client-side model is:
///
///   check   ← goes out while content is still being delivered
///   stage   ← fetched quietly in the background
///   apply   ← only when nothing is uploading, queued or being analysed
/// </summary>
public sealed class AutoUpdateScheduler
{
    /// <summary>Shortly after launch, so the first check never competes with
    /// file detection or a first upload that is already underway.</summary>
    public static readonly TimeSpan DefaultInitialDelay = TimeSpan.FromSeconds(45);

    /// <summary>
    /// Time between check attempts, measured from the last attempt rather than the last success.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(4);

    private readonly DateTimeOffset _startedAt;
    private readonly TimeSpan _initialDelay;
    private readonly TimeSpan _interval;
    private DateTimeOffset? _lastAttempt;

    public AutoUpdateScheduler(
        TimeSpan? initialDelay = null,
        TimeSpan? interval = null,
        DateTimeOffset? startedAt = null)
    {
        // A negative delay falls back to 45 s, while zero means check at once. The interval must
        // be positive, and otherwise it becomes 4 h.
        _initialDelay = initialDelay is { } delay && delay >= TimeSpan.Zero
            ? delay
            : DefaultInitialDelay;
        _interval = interval is { } period && period > TimeSpan.Zero
            ? period
            : DefaultInterval;
        // Tests pass their own start time so that the fake clock lines up.
        _startedAt = startedAt ?? DateTimeOffset.UtcNow;
    }

    public TimeSpan InitialDelay => _initialDelay;

    public TimeSpan Interval => _interval;

    public DateTimeOffset? LastAttempt => _lastAttempt;

    public bool ShouldCheck(DateTimeOffset now)
    {
        // For example, with a start at 10:00:00 and a 45 s delay, the first check is due from
        // 10:00:45.
        if (_lastAttempt is null)
            return now - _startedAt >= _initialDelay;

        // With an attempt at 12:00 and the default interval, the next check is due at 16:00.
        return now - _lastAttempt.Value >= _interval;
    }

    /// <summary>Call on every check attempt, successful or not, so one bad
    /// network day does not turn into a retry storm.</summary>
    public void MarkAttempt(DateTimeOffset now) => _lastAttempt = now;
}

/// <summary>
/// The questions the loop keeps asking. Apply the staged build only when all
/// answers are no:
/// the log is not being pushed, no VOD is mid-upload, nothing is queued,
/// no analysis is running.
///
/// Kept separate from the loop so it carries no timing or state, and from
/// <see cref="JalveLix.Core.Upload.UploadService.HasWorkInFlight"/> so
/// a test can drive every combination of the flags directly instead of
/// standing up an upload pipeline to get there.
/// </summary>
public static class AutoUpdateGate
{
    public static bool CanApply(
        bool logUploadInFlight,
        bool vodUploadInFlight,
        bool uploadQueued,
        bool analysisInFlight = false)
    {
        // Any single busy flag blocks the apply. Analysis defaults to idle for callers that do not
        // track it.
        return !logUploadInFlight && !vodUploadInFlight && !uploadQueued && !analysisInFlight;
    }
}

/// <summary>
/// What an update check came back with.
/// </summary>
public sealed record UpdateCheckResult(
    bool IsInstalled,
    bool UpdateAvailable,
    string? Version,
    string Message,
    bool Downloaded = false);

/// <summary>
/// A build that was never packaged has no ambient update, so nothing here
/// reaches out to the network or waits on a version that cannot arrive.
/// </summary>
public sealed class NoOpAppUpdater : IAppUpdater
{
    /// <summary>
    /// The feed URL is kept only for display and is never contacted.
    /// </summary>
    public NoOpAppUpdater(string feedUrl)
    {
        FeedUrl = feedUrl;
    }

    public string FeedUrl { get; }

    public bool IsInstalled => false;

    public string? CurrentVersion => null;

    public bool HasPendingApply => false;

    public string? PendingVersion => null;

    public Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(new UpdateCheckResult(
            IsInstalled: false,
            UpdateAvailable: false,
            Version: null,
            Message: "This copy was not installed with Setup, so updates are not available."));
    }

    public Task<UpdateCheckResult> DownloadPendingAsync(CancellationToken cancellationToken = default)
    {
        // Repeats the check message, and Downloaded stays false.
        return CheckForUpdatesAsync(cancellationToken);
    }

    public Task ApplyAndRestartAsync(CancellationToken cancellationToken = default, IReadOnlyList<string>? restartArgs = null)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// False tells the caller that nothing was applied and the app should keep running.
    /// </summary>
    public bool TryWaitExitThenApply(IReadOnlyList<string>? restartArgs = null)
    {
        return false;
    }
}
