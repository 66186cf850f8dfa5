using System.Text.Json;
using JalveLix.Core.Addon;
using JalveLix.Core.IO;

namespace JalveLix.Core.Upload;

/// <summary>Posts the addon's craft observations (POST /craft/observations) of each SavedVariables file that changed.</summary>
public sealed class CraftUploader
{
    private readonly ChangedFilePoster _poster;

    public CraftUploader(HttpClient http, Func<CancellationToken, Task<string>> idToken, string statePath) =>
        _poster = new ChangedFilePoster(new UploadApiClient(http, idToken), statePath, "/craft/observations", text =>
            CraftObservations.Parse(text) is { IsEmpty: false } craft
                ? new { updatedAt = craft.UpdatedAt, recipes = craft.Recipes, recipeItems = craft.RecipeItems }
                : null);

    /// <summary>Returns how many files were posted.</summary>
    public Task<int> UploadChangedAsync(IEnumerable<string> savedVariablePaths, CancellationToken cancellationToken = default) =>
        _poster.UploadChangedAsync(savedVariablePaths, cancellationToken);
}

/// <summary>Posts the addon's character snapshots (POST /characters) of each SavedVariables file that changed.</summary>
public sealed class CharacterUploader
{
    private readonly ChangedFilePoster _poster;

    public CharacterUploader(HttpClient http, Func<CancellationToken, Task<string>> idToken, string statePath) =>
        _poster = new ChangedFilePoster(new UploadApiClient(http, idToken), statePath, "/characters", text =>
            CharacterSnapshots.Parse(text) is { IsEmpty: false } snapshots
                ? new { updatedAt = snapshots.UpdatedAt, characters = snapshots.Characters }
                : null);

    /// <summary>Returns how many files were posted.</summary>
    public Task<int> UploadChangedAsync(IEnumerable<string> savedVariablePaths, CancellationToken cancellationToken = default) =>
        _poster.UploadChangedAsync(savedVariablePaths, cancellationToken);
}

/// <summary>
/// Posts what a reader makes of each file when the content differs from the last successful post
/// of that file. The fingerprints of what was posted are kept in a small JSON state file, so a
/// restart does not post again.
/// </summary>
internal sealed class ChangedFilePoster
{
    private readonly UploadApiClient _api;
    private readonly string _statePath;
    private readonly string _endpoint;
    private readonly Func<string, object?> _read;
    private readonly FileChangeTracker _seen = new();
    private readonly Dictionary<string, string> _sent;

    public ChangedFilePoster(UploadApiClient api, string statePath, string endpoint, Func<string, object?> read)
    {
        _api = api;
        _statePath = statePath;
        _endpoint = endpoint;
        _read = read;
        try
        {
            _sent = File.Exists(statePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(statePath)) ?? new() : new();
        }
        catch (Exception)
        {
            _sent = new();
        }
    }

    public async Task<int> UploadChangedAsync(IEnumerable<string> paths, CancellationToken cancellationToken)
    {
        var posted = 0;
        foreach (var path in paths)
        {
            if (_seen.IsUnchanged(path, 0))
                continue;
            var stamp = FileStamp.TryGet(path);
            object? body;
            try
            {
                body = _read(await SharedFile.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Unreadable or half written: tried again on the next call.
                continue;
            }
            var fingerprint = body is null ? null : ContentHasher.Sha256Hex(JsonSerializer.SerializeToUtf8Bytes(body));
            if (fingerprint is not null && (!_sent.TryGetValue(path, out var prior) || prior != fingerprint))
            {
                await _api.SendJsonAsync<JsonElement>(HttpMethod.Post, _endpoint, body, cancellationToken).ConfigureAwait(false);
                _sent[path] = fingerprint;
                Save();
                posted++;
            }
            _seen.Remember(path, stamp, 0);
        }
        return posted;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath) ?? ".");
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_sent));
        }
        catch (Exception)
        {
            // The fingerprints then stay only in memory.
        }
    }
}
