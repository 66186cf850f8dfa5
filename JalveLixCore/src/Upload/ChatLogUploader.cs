using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using JalveLix.Core.IO;

namespace JalveLix.Core.Upload;

/// <summary>What was attached to an upload: the number of loot lines sent.</summary>
public sealed record ChatAttachResult(int LootCount);

/// <summary>
/// Attaches the loot lines of the game's chat log (<c>WoWChatLog.txt</c>, written beside the
/// combat logs while the addon has chat logging on) to the combat log's upload, for the lines that
/// fall inside the log's time window.
/// </summary>
public sealed class ChatLogUploader
{
    public const string ChatLogFileName = "WoWChatLog.txt";

    /// <summary>"11/18 21:05:12.345  You receive loot: [Linen Cloth]x2." The stamp is local time without a year.</summary>
    private static readonly Regex LootLine = new(@"^(\d{1,2})/(\d{1,2}) (\d{1,2}):(\d{2}):(\d{2})(?:\.(\d{1,3}))?\s+(.*\breceives? loot:.*)$", RegexOptions.IgnoreCase);

    private readonly UploadApiClient _api;
    private readonly string _statePath;
    private readonly HashSet<string> _handled;
    private readonly object _gate = new();

    public ChatLogUploader(UploadApiClient api, string statePath)
    {
        _api = api;
        _statePath = statePath;
        try
        {
            _handled = new HashSet<string>(File.Exists(statePath) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(statePath)) ?? [] : [], StringComparer.Ordinal);
        }
        catch (Exception)
        {
            _handled = new(StringComparer.Ordinal);
        }
    }

    /// <summary>True once this upload's chat was attached, or its chat log held nothing for it.</summary>
    public bool WasHandled(string uploadId)
    {
        lock (_gate) return _handled.Contains(uploadId);
    }

    /// <summary>
    /// Sends the loot lines inside the log's window to the upload. Null when there is no window or no
    /// chat log to read; a LootCount of 0 when the chat log held no loot for this window.
    /// </summary>
    public async Task<ChatAttachResult?> AttachAsync(string uploadId, DateTimeOffset? logStartedAt, DateTimeOffset? logEndedAt,
        IEnumerable<string> folders, string? character, string? faction, string? ruleset, CancellationToken cancellationToken = default)
    {
        if (logStartedAt is not { } start || logEndedAt is not { } end)
            return null;
        var chatLogs = folders.Select(folder => Path.Combine(folder, ChatLogFileName)).Distinct(StringComparer.OrdinalIgnoreCase).Where(File.Exists).ToList();
        if (chatLogs.Count == 0)
            return null;

        var lines = new List<object>();
        foreach (var chatLog in chatLogs)
        {
            var text = await SharedFile.ReadAllTextAsync(chatLog, cancellationToken).ConfigureAwait(false);
            foreach (var raw in text.Split('\n'))
            {
                if (TryReadLoot(raw.TrimEnd('\r'), end, out var at, out var message) && at >= start && at <= end)
                    lines.Add(new { t = at.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture), text = message });
            }
        }

        if (lines.Count > 0)
            await _api.SendJsonAsync<JsonElement>(HttpMethod.Post, "/uploads/" + Uri.EscapeDataString(uploadId) + "/chat",
                new { character, faction, ruleset, lines }, cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            _handled.Add(uploadId);
            Save();
        }
        return new ChatAttachResult(lines.Count);
    }

    /// <summary>A loot line's time, taking the year that puts it no later than a day after the window's end.</summary>
    private static bool TryReadLoot(string line, DateTimeOffset end, out DateTimeOffset at, out string message)
    {
        at = default;
        message = "";
        var match = LootLine.Match(line);
        if (!match.Success)
            return false;
        int Part(int group) => match.Groups[group].Success ? int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture) : 0;
        try
        {
            var year = end.ToLocalTime().Year;
            var local = new DateTime(year, Part(1), Part(2), Part(3), Part(4), Part(5), DateTimeKind.Local).AddMilliseconds(Part(6));
            if (local > end.ToLocalTime().DateTime.AddDays(1))
                local = local.AddYears(-1);
            at = new DateTimeOffset(local);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
        message = match.Groups[7].Value.Trim();
        return true;
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_statePath) ?? ".");
            File.WriteAllText(_statePath, JsonSerializer.Serialize(_handled.ToList()));
        }
        catch (Exception)
        {
            // Then remembered only until the app closes.
        }
    }
}
