namespace JalveLix.Core.Update;

/// <summary>
/// Flow: check, then download and stage, then apply through ApplyAndRestartAsync or
/// TryWaitExitThenApply.
/// </summary>
public interface IAppUpdater
{
    string FeedUrl { get; }
    bool IsInstalled { get; }
    string? CurrentVersion { get; }

    /// <summary>True when a downloaded update is waiting to be applied.</summary>
    bool HasPendingApply { get; }

    /// <summary>Version of the downloaded update awaiting apply, or null
    /// when none is pending.</summary>
    string? PendingVersion { get; }

    /// <summary>
    /// Must run before DownloadPendingAsync, which acts on the most recent check's result.
    /// </summary>
    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default);

    /// <summary>Downloads the update found by the most recent
    /// <see cref="CheckForUpdatesAsync"/> and stages it for a later apply;
    /// relaunch only via <see cref="ApplyAndRestartAsync"/>.</summary>
    Task<UpdateCheckResult> DownloadPendingAsync(CancellationToken cancellationToken = default);

    /// <summary>Applies a previously downloaded update and relaunches the
    /// new app with <paramref name="restartArgs"/>.</summary>
    Task ApplyAndRestartAsync(
        CancellationToken cancellationToken = default,
        IReadOnlyList<string>? restartArgs = null);

    /// <summary>Arms the staged update to apply after this process exits,
    /// then relaunches the new build with <paramref name="restartArgs"/>.
    /// Returns false when no update is pending.</summary>
    bool TryWaitExitThenApply(IReadOnlyList<string>? restartArgs = null);
}
