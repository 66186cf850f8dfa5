/*
 * Wraps an in-memory upload history with a lock and a JSON file. Reads go to the in-memory copy
 * under the lock. Each Add or Remember rewrites the whole file while still holding the lock. The
 * constructor loads the file once and accepts two layouts: the current object holding records and
 * ledger, or a bare array of records. Anything it cannot read leaves an empty history. After
 * loading, the file is rewritten if the in-memory copy holds fewer records than the file did.
 */
using System.Text.Json;

namespace JalveLix.Core.Upload;

public sealed class JsonUploadHistory : IUploadHistory
{
    private readonly string _path;
    private readonly object _gate = new();
    private MemoryUploadHistory _inner = new();

    public JsonUploadHistory(string path)
    {
        _path = path;
        Load();
    }

    public bool HasHash(string hash)
    {
        lock (_gate)
            return _inner.HasHash(hash);
    }

    public LedgerEntry? FindByPath(string path)
    {
        lock (_gate)
            return _inner.FindByPath(path);
    }

    public IReadOnlyList<UploadRecord> List(int take = 10)
    {
        lock (_gate)
            return _inner.List(take);
    }

    public IReadOnlyList<LedgerEntry> Ledger()
    {
        lock (_gate)
            return _inner.Ledger();
    }

    public UploadRecord Add(UploadRecord record)
    {
        lock (_gate)
        {
            var result = _inner.Add(record);
            Save();
            return result;
        }
    }

    public void Remember(LedgerEntry entry)
    {
        lock (_gate)
        {
            _inner.Remember(entry);
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
                return;
            var raw = File.ReadAllText(_path);
            var fresh = new MemoryUploadHistory();
            var file = TryReadFile(raw);
            if (file is not null)
            {
                // Ledger entries are replayed before records. Records go through Add, which may
                // keep fewer than were read.
                foreach (var entry in file.Ledger)
                    fresh.Remember(entry);
                foreach (var record in file.Records)
                    fresh.Add(record);
            }
            else
            {
                // Older file that was just a list of records.
                foreach (var record in JsonSerializer.Deserialize<List<UploadRecord>>(raw) ?? [])
                    fresh.Add(record);
            }
            _inner = fresh;
            // -1 marks the bare-array layout and tells PersistCollapsed to count the records again
            // from the raw text.
            PersistCollapsed(file?.Records.Count ?? -1, raw);
        }
        catch (Exception)
        {
            // Any failure here discards what was loaded and starts empty. That includes a failed
            // rewrite inside PersistCollapsed after _inner was already set.
            _inner = new MemoryUploadHistory();
        }
    }

    // Make the on-disk file match what survived collapsing.
    private void PersistCollapsed(int originalRecordCount, string raw)
    {
        // Records are counted with the same List(50) call that Save uses. For example, if the file
        // held 60 records and List(50) returns 50, then 50 < 60 and the file is rewritten.
        var recordsNow = _inner.List(50);
        if (originalRecordCount >= 0)
        {
            if (recordsNow.Count < originalRecordCount)
                Save();
            return;
        }
        try
        {
            // Only text that is a JSON array is counted again. Any other text leaves the file
            // untouched.
            if (!raw.TrimStart().StartsWith('['))
                return;
            var original = JsonSerializer.Deserialize<List<UploadRecord>>(raw) ?? [];
            if (original.Count > recordsNow.Count)
                Save();
        }
        catch (Exception)
        {
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Only the records returned by List(50) are written, together with the full ledger.
        var file = new UploadHistoryFile { Records = _inner.List(50).ToList(), Ledger = _inner.Ledger().ToList() };
        File.WriteAllText(_path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
    }

    // Reads only when the document really is an object.
    private static UploadHistoryFile? TryReadFile(string raw)
    {
        try
        {
            // Parsing first separates an object root from the older array layout. Malformed JSON
            // also returns null here, then fails in Load's array path, which resets the history to
            // empty.
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            return JsonSerializer.Deserialize<UploadHistoryFile>(raw);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
