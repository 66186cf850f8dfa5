using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using JalveLix.Core.Settings;

namespace JalveLix.Core.Addon;

/// <summary>
/// All path comparisons here are case-insensitive, and the first spelling added wins.
/// </summary>
public static class GameInstallLocator
{
    /// <summary>
    /// Relative roots worth probing on every drive during first-run setup.
    /// </summary>
    public static readonly string[] CommonForeverRelativeRoots =
    [
        @"_games\WoW\_forever_",
        @"Games\WoW\_forever_",
        @"Games\World of Warcraft\_forever_",
        @"Program Files (x86)\World of Warcraft\_forever_",
        @"Program Files\World of Warcraft\_forever_"
    ];

    /// <summary>
    /// Returns absolute filesystem roots the setup scan should cheaply probe. This does
    /// not require the folder to exist; callers that need a real install use LooksLikeForeverInstall.
    /// </summary>
    public static IReadOnlyList<string> CommonForeverRoots()
    {
        // Per-drive roots come first, then the fixed fallbacks. AddUnique collapses the C:
        // duplicates into the earlier entries.
        var roots = new List<string>();
        foreach (var drive in EnumerateDrives())
        foreach (var relative in CommonForeverRelativeRoots)
            AddUnique(roots, Path.Combine(drive, relative));

        // Always include the known path even if a drive has unusual permissions or casing.
        AddUnique(roots, @"C:\_games\WoW\_forever_");
        // If no game root can be derived from the log folder, the literal install path is used
        // instead.
        AddUnique(roots, AddonInstaller.TryGameRootFromLogFolder(
            @"C:\Program Files (x86)\World of Warcraft\_forever_\Logs")
            ?? @"C:\Program Files (x86)\World of Warcraft\_forever_");
        return roots;
    }

    public static IReadOnlyList<string> Discover(AppSettings settings,
        IEnumerable<string>? additionalRoots = null,
        IEnumerable<string>? probedRoots = null)
    {
        // Log-folder candidates go through DiscoverGameRoots first, so those roots precede the
        // probed ones.
        var candidates = new List<string>();
        candidates.AddRange(settings.ExtraFolders);
        candidates.Add(@"C:\Program Files (x86)\World of Warcraft\_forever_\Logs");
        var roots = AddonInstaller.DiscoverGameRoots(candidates).ToList();

        foreach (var path in CommonForeverRoots()
            .Concat(additionalRoots ?? [])
            .Concat(probedRoots ?? []))
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            var full = AddonInstaller.NormalizeFolderPath(path);
            // A path whose leaf is _forever_ is kept even when the folder does not exist.
            // ExistingInstalls filters those out.
            if (LooksLikeForeverInstall(full) || LooksLikeForeverInstallName(full)) AddUnique(roots, full);
        }
        return roots;
    }

    public static IReadOnlyList<string> ExistingInstalls(AppSettings settings,
        IEnumerable<string>? additionalRoots = null,
        IEnumerable<string>? probedRoots = null) =>
        Discover(settings, additionalRoots, probedRoots).Where(LooksLikeForeverInstall).ToList();

    public static bool LooksLikeForeverInstallName(string path) =>
        AddonInstaller.LeafName(path).Equals("_forever_", StringComparison.OrdinalIgnoreCase);

    public static bool LooksLikeForeverInstall(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        // Once the directory exists, the _forever_ leaf name is enough. Otherwise it needs
        // Wow.exe, a Logs folder or an Interface folder.
        if (LooksLikeForeverInstallName(path)) return true;
        return File.Exists(Path.Combine(path, "Wow.exe")) ||
               Directory.Exists(Path.Combine(path, "Logs")) ||
               Directory.Exists(Path.Combine(path, "Interface"));
    }

    /// <summary>
    /// Probes manually-provided plain/UTF-16 files and returns any _forever_ path embedded in them.
    /// Intended for Battle.net Agent product JSON and Battle.net.config.
    /// </summary>
    public static IReadOnlyList<string> ProbeConfigFiles(IEnumerable<string?> files)
    {
        var found = new List<string>();
        foreach (var file in files)
        {
            if (string.IsNullOrWhiteSpace(file) || !File.Exists(file)) continue;
            try
            {
                var text = DecodeSearchText(File.ReadAllBytes(file));
                foreach (var path in ExtractForeverInstallPaths(text)) AddUnique(found, path);
            }
            catch
            {
                // Best-effort only: missing, locked, or malformed config files should not block setup.
            }
        }
        return found;
    }

    /// <summary>
    /// Conventional Battle.net Agent/config leftovers used directly (no registry API, no language
    /// requirement, no game-account-specific Forever path required). Generic DB paths are checked
    /// too, but only inside the known Battle.net parents so this stays offline and bounded.
    /// </summary>
    public static IReadOnlyList<string> DefaultBattleNetConfigFiles()
    {
        // This only builds paths. Existence is checked later in ProbeConfigFiles, and TryAdd drops
        // any combination that Path.Combine rejects.
        var files = new List<string>();
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        if (!string.IsNullOrWhiteSpace(programData))
        {
            TryAdd([programData, "Battle.net", "Battle.net.config"]);
            TryAdd([programData, "Battle.net", "Agent", "product.db"]);
            TryAdd([programData, "Battle.net", "Agent", ".product.db"]);
        }
        if (!string.IsNullOrWhiteSpace(appData)) TryAdd([appData, "Battle.net", "Battle.net.config"]);
        if (!string.IsNullOrWhiteSpace(localAppData)) TryAdd([localAppData, "Battle.net", "Battle.net.config"]);
        return files;

        void TryAdd(params string[] parts)
        {
            try { files.Add(Path.Combine(parts)); }
            catch { }
        }
    }

    public static IReadOnlyList<string> ExtractForeverInstallPaths(string text)
    {
        var results = new List<string>();
        if (string.IsNullOrWhiteSpace(text)) return results;

        // Battle.net data files often JSON-escape backslashes. Collapse escaped slashes before
        // matching a plain Windows path, while also keeping normalized slash conversion below.
        var pattern = new Regex(@"[A-Za-z]:[\\/](?:[^\\/:*?""<>|\r\n]+[\\/])*_forever_",
            RegexOptions.IgnoreCase);
        // JSON-escaped paths collapse to plain ones, e.g. C:\\Games\\WoW\\_forever_ becomes
        // C:\Games\WoW\_forever_.
        var collapsed = text.Replace(@"\\", @"\");
        foreach (Match match in pattern.Matches(collapsed))
        {
            var path = AddonInstaller.NormalizeFolderPath(match.Value.Replace('/', '\\'));
            // Paths containing ".." are dropped, as are paths longer than the classic Windows
            // MAX_PATH of 260 characters.
            if (!path.Contains("..", StringComparison.Ordinal) && path.Length <= 260)
                AddUnique(results, path);
        }
        return results;
    }

    public static string DecodeSearchText(byte[] data)
    {
        // Decode as both UTF-8 and UTF-16 so either file encoding keeps its ASCII characters;
        // anything non-printable becomes a space, preserving readable stretches.
        var utf8 = Encoding.UTF8.GetString(data);
        // Decoding the same bytes both ways means one of the two results is usually garbage. That
        // garbage becomes spaces and other non-matching noise.
        var utf16 = Encoding.Unicode.GetString(data);
        var sb = new StringBuilder(utf8.Length + utf16.Length + 2);
        foreach (var decoded in new[] { utf8, utf16 })
        {
            for (var i = 0; i < decoded.Length; i++)
            {
                var ch = decoded[i];
                // Only printable ASCII from 0x20 to 0x7E survives, so a path with non-ASCII
                // characters is split and cannot match whole.
                sb.Append(ch is >= ' ' and <= '~' ? ch : ' ');
            }
            // The separating space keeps a match from spanning the UTF-8 and UTF-16 halves.
            sb.Append(' ');
        }
        return sb.ToString();
    }

    private static IEnumerable<string> EnumerateDrives()
    {
        var drives = new List<string>();
        try
        {
            foreach (var drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                var root = drive.Name.TrimEnd('\\', '/');
                // "C:" is turned into "C:\" because Path.Combine("C:", x) would give a
                // drive-relative path.
                if (root.Length == 2 && root[1] == ':') drives.Add(root + "\\");
                else if (root.Length > 0) drives.Add(drive.Name);
            }
        }
        catch
        {
            // DriveInfo can throw on some mounted/network media; keep setup resilient.
        }
        // Falls back to C:\ when enumeration failed or found no ready drive.
        if (drives.Count == 0) drives.Add("C:\\");
        return drives;
    }

    private static void AddUnique(List<string> roots, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        if (!roots.Exists(existing => existing.Equals(path, StringComparison.OrdinalIgnoreCase)))
            roots.Add(path);
    }
}
