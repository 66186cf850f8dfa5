/*
 * Keeps a list of transfer rows, one per scan dedupe key, guarded by _gate, and moves each row
 * through Queued, Uploading, Uploaded or Error. SyncLocal adds rows from the addon's
 * SavedVariables files; a row starts as Uploaded when the scan history already knows its key.
 * ImportRemoteAsync copies the site's scan list into that history and marks matching rows
 * Uploaded. UploadPendingAsync posts the queued rows and records each receipt in the history.
 * TryPruneUploaded then uses the history to strip delivered scans from the files.
 */
using JalveLix.Core.Addon;

namespace JalveLix.Core.Upload;

/// <summary>
/// Lists the auction-house scans the addon saved, delivers the queued ones to the site, and prunes
/// delivered scans from the addon's SavedVariables while the game is closed.
/// </summary>
public sealed class AhScanUploader
{
    /// <summary>
    /// The shape of the scan list read back from GET /ah/scans.
    /// </summary>
    private sealed class RemoteScans
    {
        public List<RemoteScan> Scans { get; init; } = new();
    }

    /// <summary>
    /// One scan as the site reports it. The POST receipt is read into this same shape, and only its
    /// ScanId is used.
    /// </summary>
    private sealed class RemoteScan
    {
        public string? ScanId { get; init; }
        public string? DedupeKey { get; init; }
        public long ScannedAtUnix { get; init; }
        public string? Realm { get; init; }
        public string? Faction { get; init; }
    }

    private readonly UploadApiClient _api;
    private readonly IAhScanHistory _history;
    /// <summary>
    /// These delegates are called each time they are needed. Sign-in, the game's state and the
    /// Settings ruleset are therefore read fresh on every call, not fixed at construction.
    /// </summary>
    private readonly Func<bool> _isSignedIn;
    private readonly Func<bool> _isGameRunning;
    private readonly Func<string> _ruleset;
    /// <summary>
    /// Rows are matched by DedupeKey, and SyncLocal never adds a second row for a key already
    /// listed.
    /// </summary>
    private readonly List<AhScanTransfer> _transfers = new();
    /// <summary>Rows whose scan names no ruleset of its own, so they carry the one from Settings.</summary>
    private readonly HashSet<string> _settingsRuleset = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    public AhScanUploader(HttpClient http, Func<CancellationToken, Task<string>> idToken, IAhScanHistory history,
        Func<bool> isSignedIn, Func<bool> isGameRunning, Func<string> ruleset)
    {
        _api = new UploadApiClient(http, idToken);
        _history = history;
        _isSignedIn = isSignedIn;
        _isGameRunning = isGameRunning;
        _ruleset = ruleset;
    }

    /// <summary>Raised whenever a row is added or changes.</summary>
    public event Action? Changed;

    /// <summary>One row per scan, newest scan first.</summary>
    public IReadOnlyList<AhScanTransfer> Transfers
    {
        // Returns a sorted copy taken under the lock, so callers can enumerate it while uploads
        // run. The rows in it are the live objects.
        get { lock (_gate) return _transfers.OrderByDescending(transfer => transfer.Snapshot.ScannedAtUnix).ToList(); }
    }

    /// <summary>Adds a row for each scan in the folders' SavedVariables files that is not listed yet.</summary>
    public void SyncLocal(IEnumerable<string> folders)
    {
        var added = false;
        // Files are parsed outside the lock. Each scan is then checked and added under a lock of
        // its own.
        foreach (var path in SessionLabelCatalog.SavedVariablePaths(folders))
            foreach (var scan in AhScanParser.ParseFile(path))
                lock (_gate)
                {
                    if (_transfers.Any(transfer => transfer.DedupeKey == scan.DedupeKey))
                        continue;
                    // A scan that names no ruleset takes the normalized Settings ruleset now. Its
                    // key is recorded so that ApplySettingsRuleset can replace the ruleset later.
                    if (string.IsNullOrWhiteSpace(scan.Ruleset))
                    {
                        _settingsRuleset.Add(scan.DedupeKey);
                        scan.Ruleset = AhRuleset.Normalize(_ruleset());
                    }
                    // A key the history already holds starts as Uploaded at 100 percent with its
                    // remembered scan id, so it is never posted.
                    var known = _history.Find(scan.DedupeKey);
                    _transfers.Add(new AhScanTransfer
                    {
                        Snapshot = scan,
                        DedupeKey = scan.DedupeKey,
                        ScanId = known?.ScanId,
                        Status = known is null ? AhScanTransferStatus.Queued : AhScanTransferStatus.Uploaded,
                        Percent = known is null ? 0 : 100,
                    });
                    added = true;
                }
        // Changed is raised once per call, after every file has been read, and only when a row was
        // added.
        if (added)
            Changed?.Invoke();
    }

    /// <summary>Remembers the scans the site already holds for the user, so they show as uploaded.</summary>
    public async Task ImportRemoteAsync(CancellationToken cancellationToken = default)
    {
        var remote = await _api.SendJsonAsync<RemoteScans>(HttpMethod.Get, "/ah/scans", null, cancellationToken).ConfigureAwait(false);
        var changed = false;
        foreach (var scan in remote.Scans.Where(scan => !string.IsNullOrWhiteSpace(scan.DedupeKey)))
        {
            // A key already in the history keeps its existing entry. Remote scans are only added,
            // never overwrite an entry.
            if (_history.Find(scan.DedupeKey!) is null)
                _history.Remember(new AhScanHistoryEntry { DedupeKey = scan.DedupeKey!, ScanId = scan.ScanId, ScannedAtUnix = scan.ScannedAtUnix, Realm = scan.Realm, Faction = scan.Faction });
            // Matching rows that are Queued, Uploading or Error become Uploaded with the site's
            // scan id, and their error is cleared.
            lock (_gate)
                foreach (var transfer in _transfers.Where(transfer => transfer.DedupeKey == scan.DedupeKey && transfer.Status != AhScanTransferStatus.Uploaded))
                {
                    (transfer.Status, transfer.ScanId, transfer.Percent, transfer.Error) = (AhScanTransferStatus.Uploaded, scan.ScanId, 100, null);
                    changed = true;
                }
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>Posts each queued scan while signed in; each ends Uploaded with its scan id, or Error with a reason.</summary>
    public async Task UploadPendingAsync(CancellationToken cancellationToken = default)
    {
        // When signed out, nothing is touched and queued rows stay queued.
        if (!_isSignedIn())
            return;
        List<AhScanTransfer> queued;
        // Queued rows are copied under the lock and then posted one at a time without holding it.
        // Rows added meanwhile wait for the next call.
        lock (_gate)
            queued = _transfers.Where(transfer => transfer.Status == AhScanTransferStatus.Queued).ToList();
        foreach (var transfer in queued)
        {
            Set(transfer, AhScanTransferStatus.Uploading, 0, null);
            var scan = transfer.Snapshot;
            try
            {
                var receipt = await _api.SendJsonAsync<RemoteScan>(HttpMethod.Post, "/ah/scans", new
                {
                    dedupeKey = transfer.DedupeKey, scannedAtUnix = scan.ScannedAtUnix, scannedAt = scan.ScannedAt, realm = scan.Realm, faction = scan.Faction,
                    ruleset = string.IsNullOrWhiteSpace(scan.Ruleset) ? AhRuleset.Normalize(_ruleset()) : scan.Ruleset,
                    itemCount = scan.Items.Count, addonVersion = scan.AddonVersion, items = scan.Items,
                }, cancellationToken).ConfigureAwait(false);
                // The history is written before the row turns Uploaded. A later SyncLocal or prune
                // therefore treats the key as delivered.
                _history.Remember(new AhScanHistoryEntry { DedupeKey = transfer.DedupeKey, ScanId = receipt.ScanId, ScannedAtUnix = scan.ScannedAtUnix, Realm = scan.Realm, Faction = scan.Faction });
                transfer.ScanId = receipt.ScanId;
                Set(transfer, AhScanTransferStatus.Uploaded, 100, null);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of this call's own token puts the row back in the queue and
                // stops the loop. The rows not reached yet were never changed, so they stay
                // Queued. Any other cancellation falls to the handler below and marks the row
                // Error.
                Set(transfer, AhScanTransferStatus.Queued, 0, null);
                throw;
            }
            catch (Exception exception)
            {
                // API and sign-in errors keep their own message on the row; any other failure gets
                // a generic one. The loop then moves on to the next row.
                var message = exception is ApiException or Auth.NotSignedInException
                    ? exception.Message
                    : "The auction scan could not be uploaded. Check your connection.";
                Set(transfer, AhScanTransferStatus.Error, 0, message);
            }
        }
    }

    /// <summary>After Settings are saved: queued rows without a ruleset of their own take the new one.</summary>
    public void ApplySettingsRuleset()
    {
        // Only rows still Queued whose ruleset came from Settings take the new value. Rows being
        // uploaded or already delivered keep theirs. Changed is raised only when some value
        // actually differs.
        var ruleset = AhRuleset.Normalize(_ruleset());
        var changed = false;
        lock (_gate)
            foreach (var transfer in _transfers.Where(transfer => transfer.Status == AhScanTransferStatus.Queued && _settingsRuleset.Contains(transfer.DedupeKey)))
            {
                changed |= transfer.Snapshot.Ruleset != ruleset;
                transfer.Snapshot.Ruleset = ruleset;
            }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>While the game is closed, removes the scans the site holds from the SavedVariables files.</summary>
    public void TryPruneUploaded(IEnumerable<string> folders)
    {
        // The files are only rewritten while the game is closed.
        if (_isGameRunning())
            return;
        // Every key in the history counts, including keys that were only imported from the site's
        // list.
        var uploaded = _history.Entries.Select(entry => entry.DedupeKey).ToList();
        if (uploaded.Count == 0)
            return;
        // Only the .lua files among the SavedVariables paths are pruned.
        foreach (var path in SessionLabelCatalog.SavedVariablePaths(folders).Where(path => path.EndsWith(".lua", StringComparison.OrdinalIgnoreCase)))
            AhScanParser.TryPruneUploaded(path, uploaded);
    }

    /// <summary>
    /// Sets status, percent and error together under the lock, then raises Changed after releasing
    /// it.
    /// </summary>
    private void Set(AhScanTransfer transfer, AhScanTransferStatus status, int percent, string? error)
    {
        lock (_gate)
            (transfer.Status, transfer.Percent, transfer.Error) = (status, percent, error);
        Changed?.Invoke();
    }
}
