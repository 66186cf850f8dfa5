/*
 * Wraps a Velopack UpdateManager behind IAppUpdater. For a copy that is not installed, each check
 * or download goes to a NoOpAppUpdater built on the same feed, and the apply methods do nothing.
 * Otherwise the answers come from the manager. A check remembers the release it found in _found,
 * which a later download reuses. Applying, or handing off to apply after exit, works from the
 * update the manager reports as pending restart. The intended order is check, then download, then
 * apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using JalveLix.Core.Update;
using Velopack;

namespace JalveLix.App.Update;

/// <summary>
/// Updates the app from the Velopack feed in Settings. A copy that was not installed through Setup
/// has nothing to update and answers as <see cref="NoOpAppUpdater"/> does.
/// </summary>
public sealed class VelopackUpdater : IAppUpdater
{
    private readonly UpdateManager _manager;
    private readonly NoOpAppUpdater _notInstalled;
    /// <summary>
    /// The release found by the last check. It is null when that check found none or no check has
    /// run yet.
    /// </summary>
    private UpdateInfo? _found;

    public VelopackUpdater(string feedUrl)
    {
        FeedUrl = feedUrl;
        _manager = new UpdateManager(feedUrl);
        _notInstalled = new NoOpAppUpdater(feedUrl);
    }

    public string FeedUrl { get; }

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>
    /// Null for a copy that is not installed, and also when the manager reports no current version.
    /// </summary>
    public string? CurrentVersion => IsInstalled ? _manager.CurrentVersion?.ToString() : null;

    /// <summary>
    /// True when a downloaded update waits for a restart. PendingVersion below reads that same
    /// update.
    /// </summary>
    public bool HasPendingApply => IsInstalled && _manager.UpdatePendingRestart is not null;

    public string? PendingVersion => IsInstalled ? _manager.UpdatePendingRestart?.Version.ToString() : null;

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
            return await _notInstalled.CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
        _found = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // The first flag is true on both branches. When nothing is found, the reported version is
        // the current one; otherwise it is the found release's version.
        return _found is null
            ? new UpdateCheckResult(true, false, CurrentVersion, "JalveLix is up to date.")
            : new UpdateCheckResult(true, true, _found.TargetFullRelease.Version.ToString(), $"JalveLix {_found.TargetFullRelease.Version} is available.");
    }

    public async Task<UpdateCheckResult> DownloadPendingAsync(CancellationToken cancellationToken = default)
    {
        if (!IsInstalled)
            return await _notInstalled.DownloadPendingAsync(cancellationToken).ConfigureAwait(false);
        // With no remembered release, a fresh check runs first and refreshes _found. If that check
        // reports no update, its result is returned as it is, with Downloaded left false.
        if (_found is null)
        {
            var check = await CheckForUpdatesAsync(cancellationToken).ConfigureAwait(false);
            if (!check.UpdateAvailable)
                return check;
        }
        // _found is set here: either an earlier check set it, or the check above reported an
        // update, which it only does after setting _found.
        var version = _found!.TargetFullRelease.Version.ToString();
        await _manager.DownloadUpdatesAsync(_found, null, cancellationToken).ConfigureAwait(false);
        return new UpdateCheckResult(true, true, version, $"JalveLix {version} is ready to install.", Downloaded: true);
    }

    /// <summary>Applies the downloaded update (downloading it first when nothing is downloaded yet) and restarts.</summary>
    public async Task ApplyAndRestartAsync(CancellationToken cancellationToken = default, IReadOnlyList<string>? restartArgs = null)
    {
        if (!IsInstalled)
            return;
        // Applying needs a downloaded update. When none is pending, one is downloaded first. If
        // that result is not Downloaded, for example because nothing is available, the method
        // returns without restarting.
        if (_manager.UpdatePendingRestart is null && !(await DownloadPendingAsync(cancellationToken).ConfigureAwait(false)).Downloaded)
            return;
        _manager.ApplyUpdatesAndRestart(_manager.UpdatePendingRestart, restartArgs?.ToArray());
    }

    /// <summary>Hands the downloaded update to the updater to apply once this process exits; false when nothing is pending.</summary>
    public bool TryWaitExitThenApply(IReadOnlyList<string>? restartArgs = null)
    {
        if (!IsInstalled || _manager.UpdatePendingRestart is not { } pending)
            return false;
        // Runs silently and restarts afterwards. The restart arguments are copied to an array, or
        // passed as null when none are given.
        _manager.WaitExitThenApplyUpdates(pending, silent: true, restart: true, restartArgs?.ToArray());
        return true;
    }
}
