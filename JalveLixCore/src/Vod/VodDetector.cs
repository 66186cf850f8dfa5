using JalveLix.Core.IO;

namespace JalveLix.Core.Vod;

/// <summary>
/// Finds video files in the user's Videos folders, in the recording folders
/// used by Outplayed and OBS, and in folders listed by hand, then matches them
/// with log windows sitting within a padding interval.
///
/// <para>
/// OBS recording folders are read from OBS's <c>basic/profiles/*/basic.ini</c>;
/// every <c>RecFilePath</c> found there is a recording folder we pick up.
/// Folders are scanned down to a limited depth.
/// </para>
/// </summary>
public sealed class VodDetector : IVodDetector
{
    /// <summary>Extensions a file must have to count as a video.</summary>
    public static readonly string[] DefaultVideoExtensions =
    [
        ".mp4", ".mkv", ".mov", ".webm", ".flv", ".m4v", ".avi"
    ];

    private readonly IFileSystem _files;
    private readonly Func<string, IEnumerable<string>> _specialFolders;
    private readonly TimeSpan _padding;
    private readonly int _maxDepth;
    private readonly IReadOnlyList<string> _extensions;

    public VodDetector(
        IFileSystem files,
        IEnumerable<string>? customFolders = null,
        TimeSpan? matchPadding = null,
        int maxScanDepth = 2,
        IReadOnlyList<string>? extensions = null,
        Func<string, IEnumerable<string>>? specialFolders = null)
    {
        _files = files;
        // Blank entries are dropped, the rest trimmed and de-duplicated case-insensitively; a null
        // list becomes empty.
        CustomFolders = customFolders?
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList()
            ?? [];
        _padding = matchPadding ?? TimeSpan.FromMinutes(5);
        // A negative depth is clamped to 0, so only files directly inside each root are listed.
        _maxDepth = Math.Max(0, maxScanDepth);
        _extensions = extensions ?? DefaultVideoExtensions;
        _specialFolders = specialFolders ?? DefaultSpecialFolders;
    }

    /// <summary>Extra folders the user listed by hand; empty when all discovery is automatic.</summary>
    public IReadOnlyList<string> CustomFolders { get; }

    public IReadOnlyList<string> DiscoverFolders()
        => DiscoverFolderEntries().Select(folder => folder.Path).ToList();

    public IReadOnlyList<VodFolder> DiscoverFolderEntries()
    {
        var folders = new List<VodFolder>();
        // Keyed on the expanded path, so the first caller to add a folder fixes its label. Order
        // is Videos, then OBS, then Custom: a custom folder equal to an auto-found one keeps the
        // auto label.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Add(string path, string source)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // Expanded before the duplicate check, so "%USERPROFILE%\Videos" and its literal form
            // collide.
            var expanded = Environment.ExpandEnvironmentVariables(path.Trim());
            if (!seen.Add(expanded)) return;
            folders.Add(new VodFolder(expanded, source));
        }

        foreach (var videosDir in _specialFolders("Videos"))
        {
            // NVIDIA Share recordings directly under Videos, or under Videos/Desktop.
            Add(videosDir, "NVIDIA / Videos");
            Add(_files.Combine(videosDir, "Desktop"), "NVIDIA / Videos");

            // Outplayed default: Videos/Overwolf/Outplayed
            Add(_files.Combine(videosDir, "Overwolf", "Outplayed"), "Outplayed");
        }

        foreach (var appData in _specialFolders("ApplicationData"))
        {
            // OBS writes recordings wherever its profiles say, so every basic.ini's
            // RecFilePath is a folder we may have to scan.
            var profilesDir = _files.Combine(appData, "obs-studio", "basic", "profiles");
            foreach (var recFolder in ObsRecordingFolders.FromProfileDirectory(_files, profilesDir))
                Add(recFolder, "OBS");
        }

        foreach (var custom in CustomFolders)
            Add(custom, "Custom");

        return folders;
    }

    public IReadOnlyList<VodCandidate> FindCandidates()
    {
        var folders = DiscoverFolderEntries();
        var results = new List<VodCandidate>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            // Missing folders are skipped without error.
            if (!_files.DirectoryExists(folder.Path)) continue;

            foreach (var file in EnumerateVideos(folder.Path, depth: 0))
            {
                // Roots nest: Videos itself reaches Videos/Desktop and Videos/Overwolf/Outplayed
                // within the default depth of 2. Each file is kept once, and its label comes from
                // SourceFor rather than from whichever root found it first.
                if (!seen.Add(file)) continue;

                var times = _files.GetTimes(file);
                // A copied file can have a creation time after its last write; the end is clamped
                // so EndedAt is never before StartedAt.
                var endedAt = times.LastWrite < times.Created ? times.Created : times.LastWrite;
                results.Add(new VodCandidate(file, times.Created, endedAt, times.Size, SourceFor(file, folders)));
            }
        }
        return results.OrderByDescending(c => c.EndedAt).ToList();
    }

    /// <summary>
    /// The deepest containing root wins. A file under Videos/Overwolf/Outplayed sits under both
    /// "NVIDIA / Videos" and "Outplayed" and gets "Outplayed". On equal lengths the earlier folder
    /// stays; with no containing root the label is "Videos".
    /// </summary>
    private static string SourceFor(string file, IReadOnlyList<VodFolder> folders)
    {
        VodFolder? best = null;
        foreach (var folder in folders)
        {
            if (!PathsEqualOrUnder(file, folder.Path)) continue;
            if (best is null || folder.Path.Length > best.Path.Length)
                best = folder;
        }
        return best?.Source ?? "Videos";
    }

    private static bool PathsEqualOrUnder(string path, string root)
    {
        // Separators and trailing slashes are normalised so "C:\Videos\" and "C:/Videos" compare
        // equal.
        var normalizedPath = path.Replace('\\', '/').TrimEnd('/');
        var normalizedRoot = root.Replace('\\', '/').TrimEnd('/');
        return normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase)
            || normalizedPath.StartsWith(normalizedRoot + "/", StringComparison.OrdinalIgnoreCase);
    }

    public IReadOnlyList<VodMatch> MatchToLogs(IEnumerable<LogWindow> logs)
    {
        var logList = logs.ToList();
        // With no logs, returns before any disk scan.
        if (logList.Count == 0) return Array.Empty<VodMatch>();

        var results = new List<VodMatch>();
        foreach (var video in FindCandidates())
        {
            foreach (var log in CollapseLogWindows(logList))
            {
                // Padding widens the log on both sides. Log 20:00–20:30 with the default 5 minutes
                // becomes 19:55–20:35, so a video 20:33–20:50 still matches.
                var logFrom = log.StartedAt - _padding;
                var logTo = log.EndedAt + _padding;
                if (!Overlaps(video.StartedAt, video.EndedAt, logFrom, logTo)) continue;
                results.Add(new VodMatch(video, log));
            }
        }
        return CollapseMatches(results);
    }

    /// <summary>
    /// Keeps the best window per log file name, newest first.
    /// </summary>
    public static IReadOnlyList<LogWindow> CollapseLogWindows(IEnumerable<LogWindow> logs)
    {
        var best = new Dictionary<string, LogWindow>(StringComparer.OrdinalIgnoreCase);
        foreach (var log in logs)
        {
            // The key is the file name alone, so the same log under two paths collapses to one
            // window. A blank name falls back to the normalised path.
            var key = VodIdentity.FileName(log.LogPath);
            if (string.IsNullOrWhiteSpace(key)) key = Upload.MemoryUploadHistory.NormalizePath(log.LogPath);
            if (!best.TryGetValue(key, out var existing) || BetterLog(log, existing))
                best[key] = log;
        }
        return best.Values.OrderByDescending(log => log.EndedAt).ToList();
    }

    public static IReadOnlyList<VodMatch> CollapseMatches(IEnumerable<VodMatch> matches)
    {
        var best = new Dictionary<string, VodMatch>(StringComparer.OrdinalIgnoreCase);
        foreach (var match in matches)
        {
            // No fingerprint or hash is passed, so the key is log name plus video name, size and
            // end time. It falls back to the path when size is 0 or the time is default.
            var key = VodIdentity.MatchKey(
                match.Log.LogPath,
                match.Video.VideoPath,
                match.Video.Size,
                match.Video.EndedAt,
                null,
                null);
            if (!best.TryGetValue(key, out var existing) || BetterMatch(match, existing))
                best[key] = match;
        }
        return best.Values
            .OrderByDescending(match => match.Log.EndedAt)
            .ThenByDescending(match => match.Video.EndedAt)
            .ToList();
    }

    private static bool BetterLog(LogWindow candidate, LogWindow existing)
    {
        // Prefer tagged uploads over untagged scans of the raw log file.
        var candidateTagged = !string.IsNullOrWhiteSpace(candidate.UploadId);
        var existingTagged = !string.IsNullOrWhiteSpace(existing.UploadId);
        // An entry with an upload id beats one without, whatever the times.
        if (candidateTagged != existingTagged) return candidateTagged;

        // Otherwise keep the newer window.
        if (candidate.EndedAt != existing.EndedAt) return candidate.EndedAt > existing.EndedAt;
        // On a full tie this returns true, so the later entry replaces the earlier one.
        return candidate.StartedAt != existing.StartedAt
            ? candidate.StartedAt > existing.StartedAt
            : true;
    }

    private static bool BetterMatch(VodMatch candidate, VodMatch existing)
    {
        if (BetterLog(candidate.Log, existing.Log)) return true;
        // A candidate whose log ranks lower can still win if both upload ids are equal (two nulls
        // count as equal) and its video ended later.
        if (candidate.Log.UploadId == existing.Log.UploadId && candidate.Video.EndedAt > existing.Video.EndedAt) return true;
        return false;
    }

    /// <summary>
    /// Endpoints are inclusive: windows that only touch count as overlapping.
    /// </summary>
    public static bool Overlaps(DateTimeOffset aStart, DateTimeOffset aEnd, DateTimeOffset bStart, DateTimeOffset bEnd)
        => aStart <= bEnd && bStart <= aEnd;

    /// <summary>
    /// Builds a <see cref="LogWindow"/> from a log file plus optional timestamps.
    /// </summary>
    public static LogWindow? ToLogWindow(
        string logPath,
        DateTimeOffset? startedAt,
        DateTimeOffset? endedAt,
        string? uploadId,
        string? siteUrl,
        IFileSystem? files = null)
    {
        // An end before the start is clamped to the start, giving a zero-length window.
        if (startedAt is { } start && endedAt is { } end)
            return new LogWindow(logPath, start, end < start ? start : end, uploadId, siteUrl);

        // Fall back to filesystem times when the bounds are absent.
        if (files is not null && files.FileExists(logPath))
        {
            var times = files.GetTimes(logPath);
            var fileEnd = times.LastWrite < times.Created ? times.Created : times.LastWrite;
            return new LogWindow(logPath, times.Created, fileEnd, uploadId, siteUrl);
        }

        // Null when either bound is missing and no file system was given or the file does not
        // exist.
        return null;
    }

    /// <summary>
    /// Lists video files directly in <paramref name="folder"/> plus any files in
    /// its subfolders while <paramref name="depth"/> &lt; <see cref="_maxDepth"/>.
    /// </summary>
    private IEnumerable<string> EnumerateVideos(string folder, int depth)
    {
        foreach (var file in _files.EnumerateFiles(folder))
        {
            var ext = Path.GetExtension(file);
            // Case-insensitive, and only the last extension counts, so "clip.MP4" matches and
            // "clip.mp4.part" does not.
            if (_extensions.Any(e => string.Equals(e, ext, StringComparison.OrdinalIgnoreCase)))
                yield return file;
        }

        // With the default depth of 2, files are listed in the root, its children and its
        // grandchildren. No folder below that is entered.
        if (depth >= _maxDepth) yield break;
        foreach (var child in _files.EnumerateDirectories(folder))
            foreach (var file in EnumerateVideos(child, depth + 1))
                yield return file;
    }

    internal static IEnumerable<string> DefaultSpecialFolders(string name)
    {
        // Any other name resolves to the user profile folder.
        var id = name switch
        {
            "Videos" => Environment.SpecialFolder.MyVideos,
            "ApplicationData" => Environment.SpecialFolder.ApplicationData,
            _ => Environment.SpecialFolder.UserProfile
        };

        // GetFolderPath returns an empty string when the folder is not defined on this machine.
        var path = Environment.GetFolderPath(id);
        if (!string.IsNullOrWhiteSpace(path))
        {
            yield return path;
        }
        else if (name == "Videos")
        {
            // MyVideos may be empty; fall back to ~/Videos.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(profile))
                yield return Path.Combine(profile, "Videos");
        }
    }
}
