/*
 * Records which videos became VODs under which parent upload, and keeps per-key resume
 * checkpoints, either in memory or as JSON on disk. MemoryVodUploadHistory holds the entries and
 * does all matching and merging. JsonVodUploadHistory wraps it behind a lock: it loads and
 * compacts the file once in its constructor, then rewrites the whole file after every Add.
 * JsonVodCheckpointStore keeps one JSON file per checkpoint key. VodContentTypes maps file
 * extensions to MIME types.
 */
using JalveLix.Core.Upload;
using System.Security.Cryptography;
using System.Text;

namespace JalveLix.Core.Vod;

public sealed class MemoryVodCheckpointStore : IVodCheckpointStore
{
    /// <summary>
    /// Keys compare case-insensitively, so saving under "Key" replaces a checkpoint saved under
    /// "key".
    /// </summary>
    private readonly Dictionary<string, VodCheckpoint> _items = new(StringComparer.OrdinalIgnoreCase);

    public VodCheckpoint? Load(string checkpointKey)
    {
        return _items.TryGetValue(checkpointKey, out var checkpoint) ? checkpoint : null;
    }

    public void Save(VodCheckpoint checkpoint)
    {
        _items[checkpoint.CheckpointKey] = checkpoint;
    }

    public void Remove(string checkpointKey)
    {
        _items.Remove(checkpointKey);
    }
}

public sealed class MemoryVodUploadHistory : IVodUploadHistory
{
    private readonly List<VodHistoryEntry> _items = [];

    /// <summary>
    /// Returns a new list, so callers can enumerate it while Add or Collapse later change the
    /// internal list.
    /// </summary>
    public IReadOnlyList<VodHistoryEntry> Entries() => _items.ToList();

    public bool Has(string videoPath, string parentUploadId)
    {
        // The identity built here carries only the path, so a match comes from the path/parent
        // rules in Matches or from SameVideo given just a path.
        return Find(new VodIdentity { VideoPath = videoPath }, parentUploadId) != null;
    }

    public bool HasVideo(VodIdentity identity, string? parentUploadId = null) => Find(identity, parentUploadId) != null;

    public string? VodIdFor(string videoPath, string parentUploadId)
    {
        return Find(new VodIdentity { VideoPath = videoPath }, parentUploadId)?.VodId;
    }

    public string? VodIdFor(VodIdentity identity, string? parentUploadId = null)
    {
        return Find(identity, parentUploadId)?.VodId;
    }

    public string? UploadIdFor(VodIdentity identity, string? preferredUploadId = null)
    {
        // Passing a null parent makes Matches ignore parent ids, so every entry for the same video
        // is a candidate.
        var matches = _items.Where(item => Matches(item, identity, null)).ToList();
        if (matches.Count == 0) return null;
        if (!string.IsNullOrWhiteSpace(preferredUploadId))
        {
            var preferred = matches.FirstOrDefault(item =>
                string.Equals(item.ParentUploadId, preferredUploadId, StringComparison.OrdinalIgnoreCase));
            if (preferred != null) return preferred.ParentUploadId;
        }

        // With no preferred id, or a preferred id that no match carries, the earliest matching
        // entry in list order wins.
        return matches[0].ParentUploadId;
    }

    public void Add(string videoPath, string parentUploadId, string vodId, VodIdentity? identity = null)
    {
        // Without an identity only the path is known, so Size is 0, LastWrite is default and the
        // hashes are null; the merge below can refill them from older entries.
        var canonical = identity ?? new VodIdentity { VideoPath = videoPath };
        var incoming = new VodHistoryEntry
        {
            VideoPath = videoPath,
            ParentUploadId = parentUploadId,
            VodId = vodId,
            Size = canonical.Size,
            LastWrite = canonical.LastWrite,
            Fingerprint = canonical.Fingerprint,
            ContentSha256 = canonical.ContentSha256
        };
        // Takes out every entry that is the same video, or has the same path and parent id, and
        // uses each one to fill blanks in the incoming entry. Example: existing (A, P, vod V, size
        // 100) followed by Add(A, P, "") gives one entry with VodId V and size 100. The first
        // removed entry that fills a field wins. ToList lets the loop remove from _items while
        // iterating.
        foreach (var existing in _items.Where(item =>
                     Matches(item, canonical, null) ||
                     (MemoryUploadHistory.SamePath(item.VideoPath, videoPath) &&
                      string.Equals(item.ParentUploadId, parentUploadId, StringComparison.OrdinalIgnoreCase)))
                 .ToList())
        {
            if (string.IsNullOrWhiteSpace(incoming.VodId)) incoming.VodId = existing.VodId;
            if (string.IsNullOrWhiteSpace(incoming.ParentUploadId)) incoming.ParentUploadId = existing.ParentUploadId;
            if (incoming.Size == 0) incoming.Size = existing.Size;
            if (incoming.LastWrite == default) incoming.LastWrite = existing.LastWrite;
            incoming.Fingerprint ??= existing.Fingerprint;
            incoming.ContentSha256 ??= existing.ContentSha256;
            if (string.IsNullOrWhiteSpace(incoming.VideoPath)) incoming.VideoPath = existing.VideoPath;
            _items.Remove(existing);
        }

        // The merged entry goes to the end of the list, so it ranks after older entries in
        // UploadIdFor.
        _items.Add(incoming);
    }

    /// <summary>
    /// Merges entries that match while ignoring parent ids. The first entry in list order keeps its
    /// values, and later duplicates only fill its empty fields before being dropped; VideoPath is
    /// never filled. Returns how many entries were removed, for example 1 when two of three entries
    /// are the same video.
    /// </summary>
    public int Collapse()
    {
        var before = _items.Count;
        var collapsed = new List<VodHistoryEntry>();
        foreach (var item in _items.ToList())
        {
            var identity = ToIdentity(item);
            var existing = collapsed.FirstOrDefault(candidate => Matches(candidate, identity, null));
            if (existing == null)
            {
                collapsed.Add(item);
                continue;
            }

            if (string.IsNullOrWhiteSpace(existing.VodId)) existing.VodId = item.VodId;
            if (string.IsNullOrWhiteSpace(existing.ParentUploadId)) existing.ParentUploadId = item.ParentUploadId;
            if (existing.Size == 0) existing.Size = item.Size;
            if (existing.LastWrite == default) existing.LastWrite = item.LastWrite;
            existing.Fingerprint ??= item.Fingerprint;
            existing.ContentSha256 ??= item.ContentSha256;
        }

        _items.Clear();
        _items.AddRange(collapsed);
        return before - _items.Count;
    }

    private VodHistoryEntry? Find(VodIdentity identity, string? parentUploadId)
    {
        return _items.FirstOrDefault(item => Matches(item, identity, parentUploadId));
    }

    private static VodIdentity ToIdentity(VodHistoryEntry item) => new()
    {
        VideoPath = item.VideoPath,
        Size = item.Size,
        LastWrite = item.LastWrite,
        Fingerprint = item.Fingerprint,
        ContentSha256 = item.ContentSha256
    };

    /// <summary>
    /// Without a parent id, only SameVideo decides. With one, an entry whose parent id and path
    /// both differ is rejected, and one with the same path and parent id is accepted at once. An
    /// entry that shares just the path or just the parent id falls through to SameVideo.
    /// </summary>
    private static bool Matches(VodHistoryEntry item, VodIdentity identity, string? parentUploadId)
    {
        if (!string.IsNullOrWhiteSpace(parentUploadId) &&
            !string.Equals(item.ParentUploadId, parentUploadId, StringComparison.OrdinalIgnoreCase) &&
            !MemoryUploadHistory.SamePath(item.VideoPath, identity.VideoPath))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(parentUploadId) &&
            MemoryUploadHistory.SamePath(item.VideoPath, identity.VideoPath) &&
            string.Equals(item.ParentUploadId, parentUploadId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return VodIdentity.SameVideo(item.VideoPath, item.Size, item.LastWrite, item.Fingerprint, item.ContentSha256,
            identity.VideoPath, identity.Size, identity.LastWrite, identity.Fingerprint, identity.ContentSha256);
    }
}

/// <summary>
/// Durable VOD memory. Stores the full video identity so a renamed or moved
/// video can recall its existing VOD instead of creating a duplicate.
/// </summary>
public sealed class JsonVodUploadHistory : IVodUploadHistory
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly MemoryVodUploadHistory _inner = new();

    public JsonVodUploadHistory(string path)
    {
        _path = path;
        try
        {
            if (File.Exists(_path))
            {
                // A file containing JSON null deserializes to null and is treated as empty.
                var entries = System.Text.Json.JsonSerializer.Deserialize<List<VodHistoryEntry>>(File.ReadAllText(_path)) ?? [];
                foreach (var e in entries)
                {
                    // Entries lacking a path or VOD id are dropped, since they could never answer
                    // a VodIdFor lookup.
                    if (string.IsNullOrWhiteSpace(e.VideoPath) || string.IsNullOrWhiteSpace(e.VodId)) continue;
                    // Loading through Add merges duplicates as they arrive; a missing parent id is
                    // stored as an empty string.
                    _inner.Add(e.VideoPath, e.ParentUploadId ?? "", e.VodId, new VodIdentity
                    {
                        VideoPath = e.VideoPath,
                        Size = e.Size,
                        LastWrite = e.LastWrite,
                        Fingerprint = e.Fingerprint,
                        ContentSha256 = e.ContentSha256
                    });
                }
                // The file is rewritten only when Collapse removed something, leaving an already
                // compact file untouched.
                if (_inner.Collapse() > 0)
                    Persist();
            }
        }
        catch (Exception) { /* corrupt memory file: start fresh */ }
    }

    /// <summary>
    /// Every call takes _gate because the inner history has no locking of its own.
    /// </summary>
    public bool Has(string videoPath, string parentUploadId) { lock (_gate) return _inner.Has(videoPath, parentUploadId); }
    public bool HasVideo(VodIdentity identity, string? parentUploadId = null) { lock (_gate) return _inner.HasVideo(identity, parentUploadId); }
    public string? VodIdFor(string videoPath, string parentUploadId) { lock (_gate) return _inner.VodIdFor(videoPath, parentUploadId); }
    public string? VodIdFor(VodIdentity identity, string? parentUploadId = null) { lock (_gate) return _inner.VodIdFor(identity, parentUploadId); }
    public string? UploadIdFor(VodIdentity identity, string? preferredUploadId = null) { lock (_gate) return _inner.UploadIdFor(identity, preferredUploadId); }
    public IReadOnlyList<VodHistoryEntry> Entries() { lock (_gate) return _inner.Entries(); }
    public void Add(string videoPath, string parentUploadId, string vodId, VodIdentity? identity = null)
    {
        // Persisting inside the lock stops two Adds from interleaving their file writes, and each
        // write includes that Add's change.
        lock (_gate) { _inner.Add(videoPath, parentUploadId, vodId, identity); Persist(); }
    }

    private void Persist()
    {
        // Creates the folder first so the first write succeeds even when the folder doesn't exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_inner.Entries(),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}

public sealed class JsonVodCheckpointStore : IVodCheckpointStore
{
    private readonly string _directory;

    public JsonVodCheckpointStore(string directory) => _directory = directory;

    public VodCheckpoint? Load(string checkpointKey)
    {
        var path = PathFor(checkpointKey);
        // A missing file, like unreadable JSON below, reads as no checkpoint rather than raising
        // an error.
        if (!File.Exists(path)) return null;
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<VodCheckpoint>(File.ReadAllText(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Save(VodCheckpoint checkpoint)
    {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(PathFor(checkpoint.CheckpointKey), System.Text.Json.JsonSerializer.Serialize(checkpoint,
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }

    public void Remove(string checkpointKey)
    {
        var path = PathFor(checkpointKey);
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Hashing gives a fixed 64-character lowercase hex name whatever characters the key holds.
    /// Keys that differ only in case map to different files here, unlike in the in-memory store.
    /// </summary>
    private string PathFor(string checkpointKey)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(checkpointKey));
        var safeName = Convert.ToHexString(hash).ToLowerInvariant();
        return Path.Combine(_directory, safeName + ".json");
    }
}

/// <summary>File extension → MIME content type for video uploads.</summary>
public static class VodContentTypes
{
    public static readonly IReadOnlyDictionary<string, string> ByExtension =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".mp4"] = "video/mp4",
            [".m4v"] = "video/x-m4v",
            [".webm"] = "video/webm",
            [".mov"] = "video/quicktime",
            [".mkv"] = "video/x-matroska",
            [".flv"] = "video/x-flv",
            [".avi"] = "video/x-msvideo",
        };

    /// <summary>
    /// GetExtension keeps the leading dot, so it matches the dictionary keys; the lookup ignores
    /// case, so ".MP4" works. Paths with an unknown extension or none give null.
    /// </summary>
    public static string? ForPath(string path)
        => ByExtension.TryGetValue(Path.GetExtension(path), out var ct) ? ct : null;
}
