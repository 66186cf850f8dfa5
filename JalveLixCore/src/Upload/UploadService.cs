/*
 * Uploads one file's bytes and records the outcome. UploadFileAsync first honours Paused. It then
 * packs the bytes and checks the packed hash against the history, so content already delivered is
 * only recorded as skipped. Otherwise it marks the hash as in flight, sends the file through the
 * API client, and turns the answer or any exception into a record, which Saved stores and
 * announces through Changed. The locked in-flight set stops two calls for the same content from
 * both uploading, and lets HasWorkInFlight report uploads still underway.
 */
using System.Net.Http.Json;
using System.Text.Json;
using JalveLix.Core.Auth;

namespace JalveLix.Core.Upload;

public sealed class UploadService
{
    private readonly UploadApiClient _client;
    private readonly IUploadHistory _history;
    private readonly IClock _clock;
    /// <summary>
    /// Lock for _inFlight, which Begin, End and both count getters use, and which concurrent
    /// uploads can reach from different threads.
    /// </summary>
    private readonly object _gate = new();
    private readonly HashSet<string> _inFlight = new(StringComparer.OrdinalIgnoreCase);

    public UploadService(UploadApiClient client, IUploadHistory history, IClock? clock = null)
    {
        _client = client;
        _history = history;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Read once at the start of UploadFileAsync; an upload already past that check finishes even
    /// if this is set later.
    /// </summary>
    public bool Paused { get; set; }

    /// <summary>
    /// True while any upload is between "file read" and "server answered".
    /// The updater consults this before installing, so an update that was
    /// already staged cannot take down a file that is still being put
    /// on the site.
    /// </summary>
    public bool HasWorkInFlight
    {
        get { lock (_gate) return _inFlight.Count > 0; }
    }

    public int InFlightCount
    {
        get { lock (_gate) return _inFlight.Count; }
    }

    /// <summary>
    /// Returns false when the same hash is already in flight; UploadFileAsync then returns a
    /// pending record instead of uploading twice.
    /// </summary>
    private bool Begin(string hash)
    {
        lock (_gate) return _inFlight.Add(hash);
    }

    private void End(string hash)
    {
        lock (_gate) _inFlight.Remove(hash);
    }

    /// <summary>
    /// Raised by Saved with the stored copy; the early pending return for content already in flight
    /// does not raise it.
    /// </summary>
    public event Action<UploadRecord>? Changed;

    public IReadOnlyList<UploadRecord> Recent(int take = 10) => _history.List(take);

    public async Task<UploadRecord> UploadFileAsync(
        string path,
        byte[] bytes,
        CancellationToken cancellationToken = default,
        DateTimeOffset? startedAt = null,
        DateTimeOffset? endedAt = null,
        string? sessionLabel = null)
    {
        // A paused file is hashed from the raw bytes only, never packed or sent, and is stored
        // with status paused.
        if (Paused)
        {
            var source = ContentHasher.Sha256Hex(bytes);
            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = source,
                Status = "paused",
                Error = "Uploads are paused.",
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt
            }, rememberHash: false);
        }

        var packed = GzipPacker.Pack(path, bytes);

        // The dedup check runs before Begin, so content already on the site never counts as work
        // in flight.
        if (_history.HasHash(packed.SourceHash))
        {
            // The upload id comes from the history entry for this path; when there is none it is
            // null, so no label is sent and the record has no id.
            var existing = _history.FindByPath(path);
            // Already on the site; still attach the current session label.
            var uploadId = existing?.UploadId;
            if (!string.IsNullOrWhiteSpace(sessionLabel) && !string.IsNullOrWhiteSpace(uploadId))
            {
                try
                {
                    await _client.UpdateSessionLabelAsync(uploadId!, sessionLabel!, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Best effort — the file itself is already safe on the site.
                }
            }

            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = packed.SourceHash,
                UploadId = uploadId,
                Status = "skipped",
                SkippedDuplicate = true,
                Error = "This file was already uploaded.",
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt,
                SessionLabel = sessionLabel
            }, rememberHash: false);
        }

        // Returned without going through Saved, so this record is neither stored nor announced
        // through Changed.
        if (!Begin(packed.SourceHash))
            return new UploadRecord
            {
                SourcePath = path, SourceHash = packed.SourceHash,
                Status = "pending", Error = "This file is already being uploaded.",
                UpdatedAt = _clock.UtcNow, LogStartedAt = startedAt, LogEndedAt = endedAt
            };

        try
        {
            // The limit applies to the packed data at 2147483648 bytes; one byte more throws
            // QuotaException, which the catch below turns into a blocked record.
            if (packed.Data.Length > 2147483648L)
                throw new QuotaException("This file is over the 2 GB upload limit.");

            var completed = await _client.UploadAsync(packed, path, cancellationToken, sessionLabel).ConfigureAwait(false);
            // When the server reports a dedup, the record is marked skipped with the duplicate
            // message; otherwise an empty server status becomes uploaded.
            var skipped = completed.Deduped;
            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = packed.SourceHash,
                UploadId = completed.UploadId,
                Status = skipped ? "skipped" : string.IsNullOrWhiteSpace(completed.Status) ? "uploaded" : completed.Status,
                SkippedDuplicate = skipped,
                Superseded = completed.Superseded,
                Error = skipped ? "This file was already uploaded." : completed.Error,
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt,
                // The server may have kept the earlier label on a re-upload.
                SessionLabel = completed.SessionLabel ?? sessionLabel
            }, rememberHash: true);
        }
        catch (QuotaException ex)
        {
            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = packed.SourceHash,
                Status = "blocked",
                Error = ex.Message,
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt
            }, rememberHash: false);
        }
        catch (NotSignedInException ex)
        {
            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = packed.SourceHash,
                Status = "blocked",
                Error = ex.Message,
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt
            }, rememberHash: false);
        }
        catch (Exception ex)
        {
            // Any other exception, including cancellation of the token, becomes a failed record
            // with a message from Friendly.
            return Saved(new UploadRecord
            {
                SourcePath = path,
                SourceHash = packed.SourceHash,
                Status = "failed",
                Error = Friendly(ex),
                UpdatedAt = _clock.UtcNow,
                LogStartedAt = startedAt,
                LogEndedAt = endedAt
            }, rememberHash: false);
        }
        finally
        {
            // Runs on every path, so the hash leaves the in-flight set even after an exception and
            // HasWorkInFlight can go back to false.
            End(packed.SourceHash);
        }
    }

    /// <summary>
    /// Walks the 50 newest records and asks resolve for a label for each one that has an upload id
    /// but no label. A non-empty label is sent to the server and then written back with the
    /// original UpdatedAt, so the record keeps its place in the list. Returns the count of labels
    /// attached; a failed call is skipped and not counted.
    /// </summary>
    public async Task<int> AttachMissingLabelsAsync(Func<UploadRecord, string?> resolve, CancellationToken cancellationToken = default)
    {
        int attached = 0;
        foreach (var record in _history.List(50))
        {
            if (string.IsNullOrWhiteSpace(record.UploadId)) continue;
            if (!string.IsNullOrWhiteSpace(record.SessionLabel)) continue;

            var label = resolve(record);
            if (string.IsNullOrWhiteSpace(label)) continue;

            try
            {
                await _client.UpdateSessionLabelAsync(record.UploadId!, label, cancellationToken).ConfigureAwait(false);
                Saved(new UploadRecord
                {
                    SourcePath = record.SourcePath,
                    SourceHash = record.SourceHash,
                    UploadId = record.UploadId,
                    Status = record.Status,
                    Error = record.Error,
                    UpdatedAt = record.UpdatedAt,
                    LogStartedAt = record.LogStartedAt,
                    LogEndedAt = record.LogEndedAt,
                    SkippedDuplicate = record.SkippedDuplicate,
                    Superseded = record.Superseded,
                    SessionLabel = label
                }, rememberHash: true);
                attached++;
            }
            catch (Exception)
            {
                // No connection or log in — the next completion attaches it.
            }
        }
        return attached;
    }

    private UploadRecord Saved(UploadRecord record, bool rememberHash)
    {
        var saved = record;
        // Every call in this class meets one of these conditions, so each record passed here is
        // stored, and Changed gets the history's merged copy.
        if (rememberHash || record.SkippedDuplicate || record.Status is "paused" or "blocked" or "failed" or "skipped")
            saved = _history.Add(record);

        Changed?.Invoke(saved);
        return saved;
    }

    private static string Friendly(Exception exception)
    {
        // Known quota wording comes first, then the API's own message, then a generic text.
        if (QuotaMessages.TryExplain(exception, out var message))
            return message;

        if (exception is ApiException api)
            return string.IsNullOrWhiteSpace(api.Message)
                ? "The upload could not be completed."
                : api.Message;

        return "The upload could not be completed. It will be retried.";
    }
}
