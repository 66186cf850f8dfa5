/*
 * Tracks the transfer state of one AH scan and remembers which scans have been delivered, keyed by
 * their dedupe key. Two interchangeable history stores exist, one kept only in memory and one
 * backed by a JSON file. Both match keys ignoring case, so a later Remember with the same key
 * replaces the earlier entry. The file-backed store reads its file once when constructed, then
 * rewrites the whole file on every Remember while holding the same lock that reads take.
 */
using JalveLix.Core.Addon;
namespace JalveLix.Core.Upload;

/// <summary>
/// One Auctionator AH scan the desktop app is trying to deliver to the
/// web app.
/// </summary>
public sealed class AhScanTransfer
{
    public required AhScanSnapshot Snapshot { get; init; }

    /// <summary>Addon-log block key, for example `2026-07-12 18:30:10 · Retail · Alliance`.</summary>
    public required string DedupeKey { get; init; }

    /// <summary>Web app receipt id, set after the server accepts a transfer.</summary>
    public string? ScanId { get; set; }

    public AhScanTransferStatus Status { get; set; }
    public string? Error { get; set; }
    public int Percent { get; set; }
}

public sealed class AhScanHistoryEntry
{
    public string DedupeKey { get; set; } = "";
    public string? ScanId { get; set; }
    public long ScannedAtUnix { get; set; }
    public string? Realm { get; set; }
    public string? Faction { get; set; }
}

public sealed class MemoryAhScanHistory : IAhScanHistory
{
    private readonly Dictionary<string, AhScanHistoryEntry> _items = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Returns a fresh list on each call, so callers may keep it while Remember runs.
    /// </summary>
    public IReadOnlyList<AhScanHistoryEntry> Entries => _items.Values.ToList();
    public AhScanHistoryEntry? Find(string dedupeKey) => _items.TryGetValue(dedupeKey, out var entry) ? entry : null;
    public void Remember(AhScanHistoryEntry entry) => _items[entry.DedupeKey] = entry;
}

public sealed class JsonAhScanHistory : IAhScanHistory
{
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true, WriteIndented = true,
    };
    private readonly string _path;
    private readonly object _gate = new();
    private Dictionary<string, AhScanHistoryEntry> _items = new(StringComparer.OrdinalIgnoreCase);

    public JsonAhScanHistory(string path) { _path = path; Load(); }
    /// <summary>
    /// The copy is taken under the lock, so enumerating it never races a concurrent Remember.
    /// </summary>
    public IReadOnlyList<AhScanHistoryEntry> Entries { get { lock (_gate) { return _items.Values.ToList(); } } }
    public AhScanHistoryEntry? Find(string dedupeKey) { lock (_gate) return _items.TryGetValue(dedupeKey, out var item) ? item : null; }
    public void Remember(AhScanHistoryEntry entry)
    {
        // Saving inside the lock keeps two Remember calls from writing the file at the same time.
        lock (_gate) { _items[entry.DedupeKey] = entry; Save(); }
    }

    // A corrupt or locked history should never stop AH scans from queueing.
    private void Load()
    {
        // Any read or parse failure leaves an empty history, and the next Remember then overwrites
        // the file.
        try
        {
            if (!File.Exists(_path)) return;
            // A JSON null literal deserializes to null and becomes an empty list.
            var entries = System.Text.Json.JsonSerializer.Deserialize<List<AhScanHistoryEntry>>(File.ReadAllText(_path), JsonOptions) ?? [];
            // Blank keys are dropped, and keys differing only by case collapse to one entry. For
            // example, entries "A" then "a" keep the later entry's data under the key "A".
            _items = entries.Where(item => !string.IsNullOrWhiteSpace(item.DedupeKey)).GroupBy(item => item.DedupeKey, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Last(), StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception) { _items = new(StringComparer.OrdinalIgnoreCase); }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? ".");
        // Serializes every entry each time, leaving out null ScanId, Realm and Faction values.
        File.WriteAllText(_path, System.Text.Json.JsonSerializer.Serialize(_items.Values.ToList(), JsonOptions));
    }
}
