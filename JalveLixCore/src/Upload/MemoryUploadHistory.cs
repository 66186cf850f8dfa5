/*
 * Keeps upload history in memory: one record per source path, a case-insensitive set of content
 * hashes used as the dedup index, and a ledger of delivered files keyed by path. Add is the only
 * writer of records; it replaces the row for a path, merges what the old row knew into the new
 * one, and decides whether the hashes join the dedup set or the ledger. MemoryCheckpointStore
 * holds upload checkpoints keyed by source hash.
 */
namespace JalveLix.Core.Upload;

public sealed class MemoryUploadHistory : IUploadHistory
{
    private readonly List<UploadRecord> _records = new();
    private readonly HashSet<string> _hashes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys are compared ignoring case, but they are the paths as given, not passed through
    /// NormalizePath.
    /// </summary>
    private readonly Dictionary<string, LedgerEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);

    public bool HasHash(string hash) => _hashes.Contains(hash);

    public LedgerEntry? FindByPath(string path) =>
        _byPath.TryGetValue(path, out var entry) ? entry : null;

    /// <summary>
    /// Newest first by UpdatedAt; take caps the count.
    /// </summary>
    public IReadOnlyList<UploadRecord> List(int take = 10) =>
        _records.OrderByDescending(record => record.UpdatedAt).Take(take).ToList();

    public IReadOnlyList<LedgerEntry> Ledger() => _byPath.Values.ToList();

    public UploadRecord Add(UploadRecord record)
    {
        // Every Add removes all rows for the path before adding one, so prior holds at most one
        // row.
        var prior = _records.Where(item => SamePath(item.SourcePath, record.SourcePath)).ToList();
        _records.RemoveAll(item => SamePath(item.SourcePath, record.SourcePath));

        // The hash of a replaced row that reached the site joins the dedup set; one that was
        // paused, blocked, failed or pending did not reach it and may still be uploaded.
        foreach (var item in prior)
            if (!string.IsNullOrWhiteSpace(item.SourceHash) && item.Status is not ("paused" or "blocked" or "failed" or "pending"))
                _hashes.Add(item.SourceHash);

        var saved = Merge(prior, record);
        _records.Add(saved);

        // Only a row that brings its own upload id and a hash, and was not paused, blocked or
        // failed, reaches the ledger: an id merged from an earlier row, or read back with such a
        // row from the file, does not put its hash on the site. Size is unknown here and stored
        // as 0.
        if (!string.IsNullOrWhiteSpace(record.UploadId) && !string.IsNullOrWhiteSpace(saved.SourceHash) && record.Status is not ("paused" or "blocked" or "failed"))
            Remember(new LedgerEntry
            {
                Path = saved.SourcePath,
                Hash = saved.SourceHash,
                UploadId = saved.UploadId!,
                Size = 0,
                LastWrite = saved.LogEndedAt ?? saved.UpdatedAt,
                UpdatedAt = saved.UpdatedAt
            });
        else if (!string.IsNullOrWhiteSpace(saved.SourceHash) && saved.SkippedDuplicate)
            _hashes.Add(saved.SourceHash!);

        return saved;
    }

    /// <summary>
    /// Paths match after NormalizePath and ignoring case, so C:\Logs\a.txt and c:/logs/a.txt/ are
    /// the same source.
    /// </summary>
    public static bool SamePath(string left, string right) =>
        string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null becomes empty, backslashes become slashes and trailing slashes are dropped: C:\logs\
    /// gives C:/logs.
    /// </summary>
    public static string NormalizePath(string path)
    {
        var normalized = (path ?? "").Replace('\\', '/');
        return normalized.TrimEnd('/');
    }

    /// <summary>
    /// Returns the text after the last slash, or the whole normalized path when there is no slash;
    /// C:\logs\a.txt gives a.txt.
    /// </summary>
    public static string FileName(string path)
    {
        var normalized = NormalizePath(path);
        var slash = normalized.LastIndexOf('/');
        return slash < 0 ? normalized : normalized[(slash + 1)..];
    }

    /// <summary>
    /// The new row keeps its own status, error, hash and time. The upload id falls back to the
    /// newest prior row that has one, and times and label fall back to the newest prior row.
    /// Superseded stays true once any prior row set it. Example: a row uploaded with id u1,
    /// followed by a failed retry with no id, saves as failed with id u1.
    /// </summary>
    private static UploadRecord Merge(IReadOnlyList<UploadRecord> existing, UploadRecord incoming)
    {
        var usable = existing
            .Where(item => !string.IsNullOrWhiteSpace(item.UploadId))
            .OrderByDescending(item => item.UpdatedAt)
            .FirstOrDefault();
        var latest = existing.OrderByDescending(item => item.UpdatedAt).FirstOrDefault();

        return new UploadRecord
        {
            SourcePath = incoming.SourcePath,
            SourceHash = incoming.SourceHash,
            UploadId = FirstNonEmpty(incoming.UploadId, usable?.UploadId),
            Status = incoming.Status,
            Error = incoming.Error,
            UpdatedAt = incoming.UpdatedAt,
            LogStartedAt = incoming.LogStartedAt ?? latest?.LogStartedAt ?? usable?.LogStartedAt,
            LogEndedAt = incoming.LogEndedAt ?? latest?.LogEndedAt ?? usable?.LogEndedAt,
            SkippedDuplicate = incoming.SkippedDuplicate,
            Superseded = incoming.Superseded || existing.Any(item => item.Superseded),
            SessionLabel = FirstNonEmpty(incoming.SessionLabel, latest?.SessionLabel, usable?.SessionLabel)
        };
    }

    private static string? FirstNonEmpty(params string?[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Entries with no hash or no upload id are ignored; otherwise the hash joins the dedup set and
    /// the entry replaces any earlier one under the same path key.
    /// </summary>
    public void Remember(LedgerEntry entry)
    {
        if (string.IsNullOrWhiteSpace(entry.Hash) || string.IsNullOrWhiteSpace(entry.UploadId))
            return;

        _hashes.Add(entry.Hash);
        _byPath[entry.Path] = entry;
    }
}

/// <summary>
/// Checkpoints are keyed by source hash, ignoring case; Save overwrites an earlier checkpoint for
/// the same hash, and Remove of an unknown hash does nothing.
/// </summary>
public sealed class MemoryCheckpointStore : ICheckpointStore
{
    private readonly Dictionary<string, UploadCheckpoint> _items = new(StringComparer.OrdinalIgnoreCase);

    public UploadCheckpoint? Load(string sourceHash) =>
        _items.TryGetValue(sourceHash, out var checkpoint) ? checkpoint : null;

    public void Save(UploadCheckpoint checkpoint) => _items[checkpoint.SourceHash] = checkpoint;

    public void Remove(string sourceHash) => _items.Remove(sourceHash);
}
