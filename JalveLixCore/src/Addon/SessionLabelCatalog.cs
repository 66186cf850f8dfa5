using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JalveLix.Core.IO;
using JalveLix.Core.Upload;

namespace JalveLix.Core.Addon;

/// <summary>Loads addon SavedVariables from every WTF account tree and
/// matches one combat-log file to its boss/dungeon label.</summary>
public sealed class SessionLabelCatalog
{
    /// <summary>Default wall-time tolerance between a log's start stamp and
    /// a session start.</summary>
    public const int MatchSkewSeconds = 5;

    /// <summary>
    /// Starts empty, so LabelFor before any Refresh or Load returns null rather than throwing.
    /// </summary>
    IReadOnlyList<AddonSession> _sessions = Array.Empty<AddonSession>();

    /// <summary>The last snapshot (refreshed or loaded) — historical ledger
    /// rows are labeled from this without a fresh directory scan.</summary>
    public IReadOnlyList<AddonSession> Sessions => _sessions;

    /// <summary>Re-reads every account's SavedVariables/DalsaVik.lua
    /// under the <c>WTF\Account\*</c> trees derived from the watch
    /// folders. Missing, unreadable, or mid-write-corrupt files simply add
    /// nothing — labeling is best-effort and never blocks an upload.</summary>
    public void Refresh(IEnumerable<string> watchFolders)
    {
        // Fills a fresh list and assigns the field only at the end, so Sessions never shows a
        // half-read scan.
        List<AddonSession> found = [];
        foreach (var path in SavedVariablePaths(watchFolders))
        {
            try
            {
                found.AddRange(SavedVariablesParser.ParseSessions(SharedFile.ReadAllText(path)));
            }
            catch (Exception)
            {
                // best-effort: a vanished, locked, or mid-write file adds
                // nothing; the next poll re-reads it
            }
        }

        // This replaces the snapshot rather than merging. Sessions gone from every file drop out,
        // and if every read fails the snapshot becomes empty.
        _sessions = found;
    }

    /// <summary>Replaces the snapshot with previously captured sessions
    /// (historical labels after restart without waiting for a scan).</summary>
    public void Load(IEnumerable<AddonSession> sessions) =>
        _sessions = sessions.ToList();

    /// <summary>The addon-authored label for one combat-log file (and, when
    /// <paramref name="startedAt"/> is known, its start stamp), or null
    /// when no session matches.</summary>
    public string? LabelFor(string logPath, DateTimeOffset? startedAt = null) =>
        Match(_sessions, logPath, startedAt)?.Label;

    /// <summary>The SavedVariables/DalsaVik.lua files for every account
    /// dir under every WTF tree the watch folders imply, plus a matching
    /// stranded <c>.lua.tmp</c>. A stranded temp is yielded ONLY once it is
    /// old and newer than its destination (<see cref="IsStrandedSave"/>).</summary>
    public static IEnumerable<string> SavedVariablePaths(IEnumerable<string> watchFolders)
    {
        // A game root and its Logs folder imply the same tree. Case-insensitive de-duplication
        // stops the same file being parsed twice and its sessions doubled.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in watchFolders)
        {
            if (string.IsNullOrWhiteSpace(folder)) continue;
            string gameRoot;
            try { gameRoot = GameRootFromWatchFolder(folder); }
            catch (Exception) { continue; } // one bad folder must not kill the rest

            var accountDir = Path.Combine(gameRoot, "WTF", "Account");
            if (!Directory.Exists(accountDir)) continue;
            foreach (var account in Directory.GetDirectories(accountDir))
            {
                var path = Path.Combine(account, "SavedVariables", "DalsaVik.lua");
                if (File.Exists(path) && seen.Add(path))
                    yield return path;

                // The temp is checked even when the .lua itself is missing, so a save stranded
                // before its first rename is still found.
                var stranded = path + ".tmp";
                if (IsStrandedSave(path, stranded) && seen.Add(stranded))
                    yield return stranded;
            }
        }
    }

    /// <summary>How long a stranded temp must sit unwritten before it is
    /// trusted as the client's last writeout rather than a live merge.</summary>
    public static readonly TimeSpan StrandedSaveQuietPeriod = TimeSpan.FromSeconds(20);

    /// <summary>True when <paramref name="tmpPath"/> is a settled stranded
    /// save: non-empty, untouched for <see cref="StrandedSaveQuietPeriod"/>,
    /// and written more recently than <paramref name="luaPath"/> (or the
    /// destination is gone). Best-effort false on any failure.</summary>
    public static bool IsStrandedSave(string luaPath, string tmpPath, DateTime? nowUtc = null)
    {
        try
        {
            var tmp = new FileInfo(tmpPath);
            if (!tmp.Exists || tmp.Length == 0) return false;
            // For example, a temp last written 12 s ago is inside the 20 s quiet period, so it is
            // treated as a live write.
            if ((nowUtc ?? DateTime.UtcNow) - tmp.LastWriteTimeUtc < StrandedSaveQuietPeriod)
                return false;

            var lua = new FileInfo(luaPath);
            // The temp must be strictly newer; on equal write times only the .lua counts.
            return !lua.Exists || tmp.LastWriteTimeUtc > lua.LastWriteTimeUtc;
        }
        catch (Exception)
        {
            return false; // best-effort: treat as live
        }
    }

    /// <summary>The WoW game root for one watch folder. A watch folder is
    /// either the game root itself or its <c>Logs</c> subdirectory.</summary>
    public static string GameRootFromWatchFolder(string folder)
    {
        // Trimmed and made absolute first, so relative folders resolve against the current
        // directory. For example, C:\Game\Logs gives C:\Game, and C:\Game is returned unchanged.
        var trimmed = Path.GetFullPath(folder.Trim());
        return string.Equals(
            Path.GetFileName(trimmed), "Logs", StringComparison.OrdinalIgnoreCase)
            ? Path.GetDirectoryName(trimmed) ?? trimmed
            : trimmed;
    }

    /// <summary>
    /// The session a combat-log file belongs to. Sessions whose file hint
    /// names the file win; otherwise the session whose start lies within
    /// <paramref name="skewSeconds"/> of the filename stamp (or
    /// <paramref name="startedAt"/>) is taken. Labeled sessions are
    /// preferred throughout.
    /// </summary>
    public static AddonSession? Match(
        IEnumerable<AddonSession> sessions,
        string logPath,
        DateTimeOffset? startedAt = null,
        int skewSeconds = MatchSkewSeconds)
    {
        // The log name and the file hint are both stripped of .gz, so a compressed log still
        // matches a plain hint.
        var name = StripGz(MemoryUploadHistory.FileName(logPath));
        // If no session carries a label, all sessions are used, so a match may come back with a
        // null Label.
        var candidates = sessions.Where(session => !string.IsNullOrWhiteSpace(session.Label)).ToList();
        if (candidates.Count == 0)
            candidates = sessions.ToList();

        // Primary match: the exact file name the capture wrote.
        var byFileName = candidates
            .Where(session => !string.IsNullOrWhiteSpace(session.FileHint) && string.Equals(StripGz(session.FileHint!), name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(session => session.Start)
            .ToList();
        // A file-hint match beats any time match, however close that time is.
        if (byFileName.Count > 0)
            return Preferred(byFileName);

        // Fallback: the filename stamp, else the caller's start time.
        DateTimeOffset? preferredStartedAt = null;
        // The filename stamp takes precedence; the caller's startedAt is used only when the name
        // has no parseable stamp.
        if (TryParseCombatLogName(name, out var filenameStartedAt))
            preferredStartedAt = filenameStartedAt;

        DateTimeOffset? target = preferredStartedAt ?? startedAt;
        if (target is null)
            return null;

        // A negative skew is clamped to zero, which means only an exact second match.
        var skew = TimeSpan.FromSeconds(Math.Max(0, skewSeconds));
        // Start is Unix seconds; offsets compare as instants. With a stamp of 21:30:00 and skew 5,
        // a start at 21:30:04 matches (4 s) and 21:30:06 does not.
        var within = candidates
            .Select(session => (
                Session: session,
                SessionStart: DateTimeOffset.FromUnixTimeSeconds(session.Start).ToLocalTime()))
            .Where(pair => Abs(pair.SessionStart - target.Value) <= skew)
            .OrderBy(pair => Abs(pair.SessionStart - target.Value))
            .ThenByDescending(pair => pair.Session.Start)
            .Select(pair => pair.Session)
            .ToList();
        // Preferred re-sorts by label, then by latest start. The closeness order above only
        // settles ties that those leave.
        return within.Count == 0 ? null : Preferred(within);
    }

    /// <summary>Parses the combat-log filename stamp
    /// <c>WoWCombatLog-MMDDYY_HHMMSS[.ext]</c> (a trailing <c>.gz</c> is
    /// stripped first) as local time. Two-digit years map to 2000–2099.
    /// </summary>
    public static bool TryParseCombatLogName(string filename, out DateTimeOffset startedAt)
    {
        startedAt = default;
        var stem = StripGz(MemoryUploadHistory.FileName(filename));

        // The optional extension is one \w+ run. A two-digit year of 99 gives 2099, never 1999.
        var match = Regex.Match(
            stem,
            @"^WoWCombatLog-(\d{2})(\d{2})(\d{2})_(\d{2})(\d{2})(\d{2})(?:\.\w+)?$",
            RegexOptions.IgnoreCase);
        if (!match.Success)
            return false;

        // These parses cannot fail because every group is exactly two digits. Range errors surface
        // below instead.
        var month = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        var day = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        var year = 2000 + int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture);
        var hour = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
        var minute = int.Parse(match.Groups[5].Value, CultureInfo.InvariantCulture);
        var second = int.Parse(match.Groups[6].Value, CultureInfo.InvariantCulture);

        try
        {
            // A month of 13 or a day past the month's end throws ArgumentOutOfRangeException, and
            // the method reports false.
            startedAt = new DateTimeOffset(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local));
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    /// <summary>
    /// Labeled sessions first, then the newest Start. The list must be non-empty, because First
    /// throws on an empty one.
    /// </summary>
    private static AddonSession Preferred(IReadOnlyList<AddonSession> sessions) =>
        sessions.OrderByDescending(session => string.IsNullOrWhiteSpace(session.Label) ? 0 : 1)
            .ThenByDescending(session => session.Start)
            .First();

    /// <summary>
    /// Null becomes empty. Only one trailing .gz is removed, case-insensitively.
    /// </summary>
    private static string StripGz(string name)
    {
        name ??= "";
        return name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
            ? name[..^3]
            : name;
    }

    private static TimeSpan Abs(TimeSpan value) => value < TimeSpan.Zero ? -value : value;
}
