/*
 * Reads each given saved-variables file, parses loot drop observations from it, and posts them in
 * chunks with the ruleset attached. Two checks skip repeat work: a change tracker skips files
 * whose stamp is unchanged since they were last remembered, and a per-path fingerprint map, stored
 * as JSON at the state path, skips files whose content matches what was last sent. A file is
 * remembered only once it is sent, empty or unchanged, so read failures and failed posts are tried
 * again on the next call.
 */
using System.Net.Http;
using System.Text.Json;
using JalveLix.Core.Addon;
using JalveLix.Core.IO;

namespace JalveLix.Core.Upload;

// Uploads loot drops paired with the active ruleset, deduping resends.
public sealed class LootDropUploader
{
    private const int ChunkSize = 100;
    private readonly UploadApiClient _api;
    private readonly string _statePath;
    private Dictionary<string, string> _sent;
    private readonly FileChangeTracker _seen = new();

    public LootDropUploader(UploadApiClient api, string statePath)
    {
        _api = api;
        _statePath = statePath;
        _sent = Load(statePath);
    }

    public int LastUploadedDrops { get; private set; }

    public async Task<int> UploadChangedAsync(IEnumerable<string> savedVariablePaths, string? ruleset, CancellationToken cancellationToken = default)
    {
        var uploaded = 0;
        foreach (var path in savedVariablePaths)
        {
            if (_seen.IsUnchanged(path, 0))
                continue;
            var stamp = FileStamp.TryGet(path);
            LootDropObservations? obs;
            try
            {
                var text = await SharedFile.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
                obs = LootDropObservations.Parse(text);
            }
            catch (IOException)
            {
                continue;
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                continue;
            }
            if (obs is null || obs.IsEmpty)
            {
                _seen.Remember(path, stamp, 0);
                continue;
            }

            var fingerprint = obs.Fingerprint();
            if (_sent.TryGetValue(path, out var prior) && prior == fingerprint)
            {
                _seen.Remember(path, stamp, 0);
                continue;
            }

            // Drops go out in slices of ChunkSize, so 250 drops make posts of 100, 100 and 50. If
            // a post throws, no fingerprint is stored and the whole file is sent again later.
            for (var i = 0; i < obs.Drops.Count; i += ChunkSize)
            {
                var chunk = obs.Drops.Skip(i).Take(ChunkSize);
                var request = new { character = obs.Character, faction = obs.Faction, ruleset, drops = chunk };
                await _api.SendJsonAsync<JsonElement>(HttpMethod.Post, "/loot/observations", request, cancellationToken).ConfigureAwait(false);
            }
            uploaded += obs.Drops.Count;
            _sent[path] = fingerprint;
            Save();
            _seen.Remember(path, stamp, 0);
        }
        LastUploadedDrops = uploaded;
        return uploaded;
    }

    private static Dictionary<string, string> Load(string path)
    {
        try
        {
            // A missing, unreadable or null state file gives an empty map, so every file counts as
            // not yet sent.
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();
        }
        catch (Exception)
        {
            return new();
        }
    }

    private void Save()
    {
        try
        {
            // A state path with no directory part falls back to the current directory. Write
            // failures are ignored, leaving only the in-memory map current.
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath) ?? ".");
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_sent));
        }
        catch (Exception)
        {
        }
    }
}
