namespace JalveLix.Core.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using JalveLix.Core.Watcher;

/// <summary>The user's persisted preferences. Everything has a working default.</summary>
public sealed class AppSettings
{
    public bool StartWithWindows { get; set; }

    /// <summary>Idle time (minutes) after the last entry before a session closes. Clamped
    /// to 1-30.</summary>
    public int IdleMinutes { get; set; } = 3;

    /// <summary>Extra log folders the user has added beyond the auto-detected one(s).</summary>
    public List<string> ExtraFolders { get; set; } = new();

    /// <summary>Game executable image names (without .exe) whose exit ends an active
    /// session.</summary>
    public List<string> GameProcessNames { get; set; } = new List<string>(AppConstants.DefaultGameProcesses);

    /// <summary>The user's pause toggle.</summary>
    public bool Paused { get; set; }

    /// <summary>
    /// Opt-in: when true, chat-log loot is uploaded as well. Off by default.
    /// </summary>
    public bool UploadChatLoot { get; set; }

    /// <summary>Extra folders the user has added to watch for new recordings.</summary>
    public List<string> VodFolders { get; set; } = new();

    /// <summary>
    /// The update feed URL.
    /// </summary>
    public string UpdateFeedUrl { get; set; } = "https://updates.example/download/win/";

    /// <summary>
    /// Whether the game add-on is installed automatically. On by default.
    /// </summary>
    public bool AutoInstallAddon { get; set; } = true;

    /// <summary>
    /// Whether the app updates itself when a newer build is published. On by default.
    /// </summary>
    public bool AutoUpdateApp { get; set; } = true;

    /// <summary>
    /// The game ruleset; empty when not set.
    /// </summary>
    public string AuctionRuleset { get; set; } = "";

    /// <summary>
    /// The stored IdleMinutes is left as entered and only the derived delay is clamped. For
    /// example, 0 gives 1 minute, 45 gives 30 minutes and 3 gives 3 minutes.
    /// </summary>
    public TimeSpan IdleDelay => TimeSpan.FromMinutes(Math.Clamp(IdleMinutes, 1, 30));

    /// <summary>
    /// Blank extra folders are dropped here rather than in the saved list. Process names go through
    /// Normalize, so an emptied list still yields the defaults.
    /// </summary>
    public LogWatchOptions ToWatchOptions() => new LogWatchOptions
    {
        DefaultFolder = "C:\\Program Files (x86)\\World of Warcraft\\_forever_\\Logs",
        ExtraFolders = ExtraFolders.Where(f => !string.IsNullOrWhiteSpace(f)).ToList(),
        FilePattern = "WoWCombatLog*.txt",
        IdleDelay = IdleDelay,
        LiveIdleDelay = TimeSpan.FromMinutes(15),
        GameProcessNames = ProcessNames.Normalize(GameProcessNames),
    };
}

/// <summary>Normalisation for the game-process watch list.</summary>
public static class ProcessNames
{
    /// <summary>Trimmed, de-".exe"d (without ".exe"), de-duplicated; fallback to defaults
    /// when nothing survives, so a wiped list can't silently disable session detection.</summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? names)
    {
        // A null list and null entries become empty strings and are dropped. For example, "
        // Game.EXE " becomes "Game". Duplicates compare ignoring case, and the first spelling is
        // kept.
        var list = (names ?? Array.Empty<string>())
            .Select(n => n?.Trim() ?? "")
            .Where(n => n.Length > 0)
            .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // When nothing survives, the shared default list itself is returned, not a copy.
        return list.Count == 0 ? AppConstants.DefaultGameProcesses : list;
    }

    /// <summary>One-per-line text (settings window input) → clean list.</summary>
    public static List<string> ParseLines(string text)
        => (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries
                                                    | StringSplitOptions.TrimEntries).ToList();
}
