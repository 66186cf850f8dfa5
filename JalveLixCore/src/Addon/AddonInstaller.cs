/*
 * Finds game install roots from the user's log folders, copies the bundled addon into a root's
 * Interface\AddOns folder, and reports what is installed there. DiscoverGameRoots turns each
 * configured folder into a candidate root through TryGameRootFromLogFolder and the path helpers
 * below it. GetStatus and Install then walk those candidates, and Install hands each one to
 * InstallTo until a copy succeeds. InstallTo stages files in a uniquely named temp folder, moves
 * any existing copy to a backup folder, then moves the temp folder into place, and calls
 * RollbackInstall on failure. Status results also merge in the newest SavedVariables file, parsed
 * by AddonSavedVariables.
 */
using System.Linq;
using JalveLix.Core.IO;
using JalveLix.Core.Settings;

namespace JalveLix.Core.Addon;

/// <summary>
/// Installs and inspects the DalsaVik WoW addon: the <c>Addon/DalsaVik</c> folder is copied into
/// <c>Interface\AddOns\</c> of a chosen game install, and the <c>SavedVariables</c> file WoW writes for it is parsed for the
/// addon's own status (version, in-game chat logging toggle) so the app can give advanced users a health check.
/// </summary>
public static class AddonInstaller
{
    /// <summary>Folder name under <c>Interface\AddOns</c>.</summary>
    public const string AddonFolderName = "DalsaVik";

    /// <summary>The addon descriptor file (also the file the addon's own folder must contain).</summary>
    public const string TocFileName = "DalsaVik.toc";

    /// <summary>The SavedVariables file WoW writes under <c>WTF</c> once the addon has run at least once.</summary>
    public const string SavedVariablesFileName = "DalsaVik.lua";

    public const string BundledVersion = "0.1.16";

    /// <summary>
    /// Turns a folder the user picked (log folder by default) into a guess at the WoW client root — the folder that
    /// contains <c>Interface</c>. Accepts the game root itself, <c>Interface</c>, <c>AddOns</c>, or a <c>Logs</c> / <c>_forever_</c> combat-log
    /// folder.
    /// </summary>
    public static string? TryGameRootFromLogFolder(string? logFolder)
    {
        // Null, empty or blank input yields null, so callers can pass unset settings straight
        // through.
        if (string.IsNullOrWhiteSpace(logFolder))
            return null;

        // Normalizing first removes trailing separators and makes relative paths absolute, so the
        // leaf checks below look at a real folder name.
        var path = NormalizeFolderPath(logFolder);
        if (string.IsNullOrWhiteSpace(path))
            return null;

        // Leaf names are matched ignoring case. Worked example: C:\Games\X\_forever_\Logs has leaf
        // Logs and maps to C:\Games\X\_forever_, while C:\Games\X\Interface\AddOns goes up two
        // levels to C:\Games\X.
        var leaf = LeafName(path);
        if (leaf.Equals("Logs", StringComparison.OrdinalIgnoreCase))
            return ParentPath(path);
        // A _forever_ folder is itself the root, so picking it or its Logs child gives the same
        // answer.
        if (leaf.Equals("_forever_", StringComparison.OrdinalIgnoreCase))
            return path;
        if (leaf.Equals("Interface", StringComparison.OrdinalIgnoreCase))
            return ParentPath(path);
        if (leaf.Equals("AddOns", StringComparison.OrdinalIgnoreCase))
            return ParentPath(ParentPath(path));

        // Default Warcraft Logs layout: <game>\_forever_\Logs
        return ParentPath(path);
    }

    /// <summary>Keeps Windows drive roots (<c>D:\</c>) intact — <see cref="Path"/> would otherwise drop the trailing backslash.</summary>
    internal static string NormalizeFolderPath(string logFolder)
    {
        // Trailing separators are dropped first so LeafName and ParentPath see the last real
        // segment. A bare drive root keeps its separator, so it stays that drive's root.
        var trimmed = logFolder.Trim().TrimEnd('\\', '/');
        // A bare drive such as D: becomes D:\ here. Without the separator it would be a
        // drive-relative path, and the rooted check below would not recognize it.
        if (trimmed.Length == 2 && char.IsLetter(trimmed[0]) && trimmed[1] == ':') trimmed += "\\";
        // Paths that already look absolute in Windows form are returned unchanged instead of going
        // through GetFullPath. That means a drive letter followed by a separator, or a leading
        // double backslash.
        if (LooksLikeWindowsRooted(trimmed))
            return trimmed;
        try
        {
            // Anything else, such as a relative path, is resolved against the current directory.
            // If GetFullPath throws on a malformed path, the trimmed text is used as it is.
            return Path.GetFullPath(trimmed);
        }
        catch
        {
            return trimmed;
        }
    }

    /// <summary>
    /// Recognizes X:\ or X:/ drive forms and \\ UNC prefixes by shape only. It does not check that
    /// the drive or share exists.
    /// </summary>
    internal static bool LooksLikeWindowsRooted(string path) =>
        (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && (path[2] == '\\' || path[2] == '/')) ||
        path.StartsWith("\\\\", StringComparison.Ordinal);

    /// <summary>
    /// Returns the last segment after the final backslash or forward slash, ignoring trailing
    /// separators. A path with no separator left, such as D:\ trimmed to D:, is returned whole.
    /// </summary>
    internal static string LeafName(string path)
    {
        var trimmed = path.TrimEnd('\\', '/');
        var slash = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        return slash >= 0 ? trimmed[(slash + 1)..] : trimmed;
    }

    /// <summary>Parent folder, preserving drive roots like <c>C:\</c>. Returns null at a drive root.</summary>
    internal static string? ParentPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var trimmed = path.TrimEnd('\\', '/');
        var slash = Math.Max(trimmed.LastIndexOf('\\'), trimmed.LastIndexOf('/'));
        // No separator, or only a leading one as in /games, means there is no parent. A bare drive
        // root like C:\ trims to C: and also lands here, giving null.
        if (slash <= 0)
            return null;
        // A separator at index 2 right after a colon means the parent is the drive root, so
        // C:\Games gives C:\ with its backslash kept. C:\Games\X instead falls through to the last
        // line and gives C:\Games.
        if (slash == 2 && trimmed.Length >= 2 && trimmed[1] == ':')
            return trimmed[..3]; // "C:\"
        return trimmed[..slash];
    }

    /// <summary>
    /// Every location under a root is built from these three helpers, so InstallTo, RollbackInstall
    /// and the status checks agree on where the addon and its backup live.
    /// </summary>
    public static string AddOnsDirectory(string gameRoot) => Path.Combine(gameRoot, "Interface", "AddOns");

    public static string InstalledAddonDirectory(string gameRoot) => Path.Combine(AddOnsDirectory(gameRoot), AddonFolderName);

    /// <summary>
    /// The backup sits under Interface beside AddOns, not inside it. InstallTo keeps only one
    /// backup: any earlier one is deleted before the current install is moved here.
    /// </summary>
    public static string BackupDirectory(string gameRoot) => Path.Combine(gameRoot, "Interface", "DalsaVik.backup");

    /// <summary>
    /// Maps each folder to a root and drops blanks and duplicates, comparing without case and
    /// keeping first-seen order. Example: ...\_forever_\Logs and ...\_forever_ both yield the same
    /// root, which is listed once.
    /// </summary>
    public static IReadOnlyList<string> DiscoverGameRoots(IEnumerable<string?> logFolders)
    {
        var roots = new List<string>();
        foreach (var folder in logFolders)
        {
            var root = TryGameRootFromLogFolder(folder);
            if (!string.IsNullOrWhiteSpace(root) && !roots.Exists(existing => existing.Equals(root, StringComparison.OrdinalIgnoreCase)))
                roots.Add(root!);
        }
        return roots;
    }

    /// <summary>
    /// The user's extra folders come first and the fixed default log path is appended last. That
    /// way the user's roots are tried first by GetStatus and Install.
    /// </summary>
    public static IReadOnlyList<string> DiscoverGameRoots(AppSettings settings)
    {
        var folders = new List<string?>();
        folders.AddRange(settings.ExtraFolders);
        folders.Add("C:\\Program Files (x86)\\World of Warcraft\\_forever_\\Logs");
        return DiscoverGameRoots(folders);
    }

    /// <summary>Locates the bundled <c>Addon/DalsaVik</c> folder (repo root, click-once output, or portable publish beside the exe).</summary>
    public static string? FindBundledAddon(params string[] searchRoots)
    {
        // Caller-supplied roots are searched before the app base directory and the current
        // directory, and blank entries are dropped.
        var bases = new List<string>();
        foreach (var root in searchRoots)
        {
            if (!string.IsNullOrWhiteSpace(root))
                bases.Add(root!);
        }
        // Either of these lookups may throw. A failure only removes that base from the search.
        try
        {
            bases.Add(AppContext.BaseDirectory);
        }
        catch
        {
            // ignored
        }
        try
        {
            bases.Add(Directory.GetCurrentDirectory());
        }
        catch
        {
            // ignored
        }

        // Distinct keeps the first occurrence, so the priority order above survives the
        // case-insensitive de-duplication.
        foreach (var baseDir in bases.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // First, the exact Addon\DalsaVik layout directly under the base.
            var candidate = Path.Combine(baseDir, "Addon", AddonFolderName, TocFileName);
            if (File.Exists(candidate))
                return Path.GetDirectoryName(candidate)!;

            // Next the search walks upward from the base, the base itself included, checking eight
            // folders in all for addon\DalsaVik\DalsaVik.toc. This finds the addon when its parent
            // folder is up to seven levels above the base. The lowercase folder name differs from
            // the first check only on case-sensitive file systems.
            var dir = baseDir;
            for (var depth = 0; depth < 8; depth++)
            {
                var attempt = Path.Combine(dir, "addon", AddonFolderName, TocFileName);
                if (File.Exists(attempt))
                    return Path.GetDirectoryName(attempt)!;
                var parent = Directory.GetParent(dir);
                // Stops early at the file-system root.
                if (parent is null)
                    break;
                dir = parent.FullName;
            }
        }
        return null;
    }

    /// <summary>Reads a single top-level TOC field value (case-insensitive key, e.g. <c>Interface</c>) or null.</summary>
    public static string? ReadTocField(string tocPath, string field)
    {
        // A missing file yields null, the same as a file that lacks the field.
        if (!File.Exists(tocPath))
            return null;
        // Only lines of the form '## Field:' match, with exactly one space after the hashes. The
        // first such line wins and its value is trimmed: '## Version: 1.2 ' gives 1.2, and an
        // empty value gives an empty string, not null.
        var prefix = "## " + field + ":";
        foreach (var rawLine in File.ReadLines(tocPath))
        {
            var line = rawLine.Trim();
            if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return line[prefix.Length..].Trim();
        }
        return null;
    }

    /// <summary>
    /// Reports the first root that has the addon installed, trying roots whose folder exists before
    /// the rest. If none has it, the status of the first root tried is returned, so the caller
    /// still sees paths and saved-variable data.
    /// </summary>
    public static AddonStatus GetStatus(AppSettings settings, string? bundledDirectory = null)
    {
        var roots = DiscoverGameRoots(settings);
        bundledDirectory ??= FindBundledAddon();
        // The bundled version comes from the Version line of the bundled TOC. It is null when no
        // bundled copy is found.
        var bundledVersion = bundledDirectory is null ? null : ReadTocField(Path.Combine(bundledDirectory, TocFileName), "Version");

        // With no candidate roots there is nothing to inspect, so the error status carries only
        // the bundled version.
        if (roots.Count == 0)
        {
            return new AddonStatus
            {
                Installed = false,
                BundledVersion = bundledVersion,
                Error = "Set a combat log folder first so the app can find Interface\\AddOns."
            };
        }

        AddonStatus? best = null;
        foreach (var root in PreferExisting(roots))
        {
            var status = GetStatusForGameRoot(root, bundledVersion);
            // best holds only the first status; later results that are not installed do not
            // replace it.
            best ??= status;
            if (status.Installed)
                return status;
        }

        return best ?? new AddonStatus { Installed = false, BundledVersion = bundledVersion };
    }

    /// <summary>Inspects one game root without changing settings (used by test helpers and diagnostics).</summary>
    public static AddonStatus GetStatusForGameRoot(string gameRoot, string? bundledVersion = null)
    {
        var addOns = AddOnsDirectory(gameRoot);
        var addonPath = InstalledAddonDirectory(gameRoot);
        var tocPath = Path.Combine(addonPath, TocFileName);
        // The TOC file's presence is what counts as installed. A DalsaVik folder without it
        // reports not installed.
        var installed = File.Exists(tocPath);
        var installedVersion = installed ? ReadTocField(tocPath, "Version") : null;
        var gameInterface = installed ? ReadTocField(tocPath, "Interface") : null;

        // SavedVariables are read whether or not the TOC exists, so a root without the addon can
        // still report its last saved state.
        var savedVariablesPath = FindLatestSavedVariables(gameRoot);
        var saved = savedVariablesPath is null ? null : AddonSavedVariables.TryReadFile(savedVariablesPath);

        // The TOC's Version takes precedence over the version the addon last saved. The saved one
        // fills in only when the TOC is absent or has no Version line.
        return new AddonStatus
        {
            Installed = installed,
            InstalledVersion = installedVersion ?? saved?.InstalledVersion,
            InterfaceVersion = gameInterface,
            GameRoot = gameRoot,
            AddOnsPath = addOns,
            InstalledPath = installed ? addonPath : null,
            Enabled = saved?.Enabled,
            Mode = saved?.Mode,
            Character = saved?.Character,
            Realm = saved?.Realm,
            LastEnabledUnix = saved?.LastEnabledUnix,
            SessionStartUnix = saved?.SessionStartUnix,
            ChatLog = saved?.ChatLog,
            SavedVariablesPath = savedVariablesPath,
            BundledVersion = bundledVersion
        };
    }

    /// <summary>
    /// Copies the bundled addon folder into Interface\AddOns (replacing any previous copy). Creates a backup folder next to
    /// it as a safety net. Failures are reported in the returned status.
    /// </summary>
    public static AddonStatus Install(AppSettings settings, string? bundledDirectory = null)
    {
        // Install needs the bundled TOC. Without it nothing on disk is touched and an error status
        // is returned.
        bundledDirectory ??= FindBundledAddon();
        if (bundledDirectory is null || !File.Exists(Path.Combine(bundledDirectory, TocFileName)))
        {
            return new AddonStatus
            {
                Installed = false,
                Error = "The DalsaVik addon files are missing from this app install."
            };
        }

        var roots = DiscoverGameRoots(settings);
        if (roots.Count == 0)
        {
            return new AddonStatus
            {
                Installed = false,
                BundledVersion = ReadTocField(Path.Combine(bundledDirectory, TocFileName), "Version"),
                Error = "Set a combat log folder first so the app can find Interface\\AddOns."
            };
        }

        // PreferWritable returns the roots that exist, or failing that, the roots whose parent
        // folder exists. An empty list is reported as an access problem on the first discovered
        // root.
        var writable = PreferWritable(roots);
        if (writable.Count == 0)
        {
            var primary = roots[0];
            return new AddonStatus
            {
                Installed = false,
                GameRoot = primary,
                AddOnsPath = AddOnsDirectory(primary),
                BundledVersion = ReadTocField(Path.Combine(bundledDirectory, TocFileName), "Version"),
                Error = AccessDeniedMessage(AddOnsDirectory(primary))
            };
        }

        AddonStatus? lastAttempt = null;
        string? lastAccessError = null;
        // Roots are tried in order and the first clean install returns at once. Because writable
        // is not empty, lastAttempt is always set after the loop, so a full failure returns the
        // last root's status.
        foreach (var root in writable)
        {
            var result = InstallTo(root, bundledDirectory);
            lastAttempt = result;
            if (result.Installed && string.IsNullOrWhiteSpace(result.Error))
                return result;
            lastAccessError ??= result.Error;
        }

        return lastAttempt ?? new AddonStatus { Installed = false, Error = lastAccessError };
    }

    /// <summary>Copies the bundled addon into <paramref name="gameRoot"/>\Interface\AddOns.</summary>
    public static AddonStatus InstallTo(string gameRoot, string bundledDirectory)
    {
        // A blank root is rejected before any path is built.
        if (string.IsNullOrWhiteSpace(gameRoot))
            return new AddonStatus { Installed = false, Error = "The game folder is missing." };

        var bundledToc = Path.Combine(bundledDirectory, TocFileName);
        if (!File.Exists(bundledToc))
        {
            return new AddonStatus
            {
                Installed = false,
                GameRoot = gameRoot,
                Error = "The DalsaVik addon files are missing from this app install."
            };
        }

        var addOns = AddOnsDirectory(gameRoot);
        var addonPath = InstalledAddonDirectory(gameRoot);
        // The staging folder sits inside AddOns with a random 32-hex-digit suffix, so separate
        // runs do not share a staging folder or touch the live addon folder while copying.
        var tempPath = Path.Combine(addOns, "DalsaVik.tmp-" + Guid.NewGuid().ToString("N"));
        var backupPath = BackupDirectory(gameRoot);

        try
        {
            // Order matters here. AddOns must exist first, and leftovers are removed before this
            // run's staging folder is created, because its name matches the same pattern. Files
            // are then copied into staging before the live copy is touched.
            Directory.CreateDirectory(addOns);
            CleanupStaleTempFolders(addOns);
            Directory.CreateDirectory(tempPath);
            CopyAddonFiles(bundledDirectory, tempPath);
            // CopyAddonFiles skips some names, so the TOC is checked in staging. If it is missing,
            // staging is removed and the live folder stays as it was.
            if (!File.Exists(Path.Combine(tempPath, TocFileName)))
            {
                Directory.Delete(tempPath, true);
                return new AddonStatus
                {
                    Installed = false,
                    GameRoot = gameRoot,
                    AddOnsPath = addOns,
                    Error = "The addon copy finished, but DalsaVik.toc was not found in the destination."
                };
            }

            // An existing install is moved, not deleted, into the single backup slot.
            // Directory.Move fails when the target already exists, so an older backup is deleted
            // first.
            if (Directory.Exists(addonPath))
            {
                if (Directory.Exists(backupPath))
                    Directory.Delete(backupPath, true);
                var backupParent = Path.GetDirectoryName(backupPath);
                if (!string.IsNullOrWhiteSpace(backupParent))
                    Directory.CreateDirectory(backupParent);
                Directory.Move(addonPath, backupPath);
            }

            // The final swap is a single folder move. If it fails, RollbackInstall finds the live
            // folder missing and moves the backup back.
            Directory.Move(tempPath, addonPath);
        }
        catch (UnauthorizedAccessException)
        {
            // Access-denied errors, IOExceptions that read as permission failures, and all other
            // exceptions roll back the same way. Only the message differs.
            RollbackInstall(addonPath, tempPath, backupPath);
            return new AddonStatus
            {
                Installed = false,
                GameRoot = gameRoot,
                AddOnsPath = addOns,
                Error = AccessDeniedMessage(addOns)
            };
        }
        catch (IOException ex) when (IsPermissionFailure(ex))
        {
            RollbackInstall(addonPath, tempPath, backupPath);
            return new AddonStatus
            {
                Installed = false,
                GameRoot = gameRoot,
                AddOnsPath = addOns,
                Error = AccessDeniedMessage(addOns)
            };
        }
        catch (Exception ex)
        {
            // Any other failure passes on the exception message so the user sees the cause.
            RollbackInstall(addonPath, tempPath, backupPath);
            return new AddonStatus
            {
                Installed = false,
                GameRoot = gameRoot,
                AddOnsPath = addOns,
                Error = "The addon could not be copied: " + ex.Message
            };
        }

        // Success is confirmed by inspecting the root again, so the returned status reflects what
        // is now on disk, including saved-variable data.
        return GetStatusForGameRoot(gameRoot, ReadTocField(bundledToc, "Version"));
    }

    /// <summary>Finds the most recent <c>DalsaVik.lua</c> under <c>&lt;game&gt;\WTF\Account\*\SavedVariables</c> by file timestamp.</summary>
    public static string? FindLatestSavedVariables(string gameRoot)
    {
        // The search below covers every depth under WTF\Account. Copies of the file whose direct
        // parent folder is not named SavedVariables are ignored.
        var account = Path.Combine(gameRoot, "WTF", "Account");
        if (!Directory.Exists(account))
            return null;

        try
        {
            // The file with the newest last-write time wins. Any enumeration error, such as an
            // unreadable subfolder, gives null rather than a partial answer.
            return Directory.EnumerateFiles(account, SavedVariablesFileName, SearchOption.AllDirectories)
                .Where(path => string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), "SavedVariables", StringComparison.OrdinalIgnoreCase))
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .Select(info => info.FullName)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Compares dotted version strings the way <c>1.2.10 &gt; 1.2.9</c> expects. Non-numeric pieces are treated as 0; missing
    /// pieces count as 0 (so <c>1.2</c> equals <c>1.2.0</c>).
    /// </summary>
    public static int CompareVersions(string left, string right)
    {
        // Example: 1.2.10 against 1.2.9 compares 1, then 2, then 10 against 9, and returns a
        // positive value. 1.2 against 1.2.0 pads the shorter side with 0 and returns 0. Only the
        // sign of the result carries the order.
        var a = ParseVersionParts(left);
        var b = ParseVersionParts(right);
        var max = Math.Max(a.Length, b.Length);
        for (var i = 0; i < max; i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y)
                return x.CompareTo(y);
        }
        return 0;
    }

    private static int[] ParseVersionParts(string version)
    {
        // Blank input counts as version 0.
        if (string.IsNullOrWhiteSpace(version))
            return new[] { 0 };
        // Pieces are split on dots and dashes, and each piece keeps only its leading digits:
        // 0.1.16-beta2 becomes 0, 1, 16, 0 because beta2 starts with none. A digit run too large
        // for int also becomes 0, and input such as '..' gives a single 0.
        return version
            .Split(new[] { '.', '-' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part =>
            {
                var digits = new string(part.TakeWhile(char.IsDigit).ToArray());
                return int.TryParse(digits, out var n) ? n : 0;
            })
            .DefaultIfEmpty(0)
            .ToArray();
    }

    /// <summary>
    /// Only files with these extensions are copied. The set ignores case, so .LUA also matches.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".lua",
        ".toc"
    };

    /// <summary>Copies every <c>.lua</c> / <c>.toc</c> in the addon folder (flat layout; skips junk filenames).</summary>
    public static void CopyAddonFiles(string sourceDirectory, string destinationDirectory)
    {
        // Only files directly in the source folder are copied, so subfolders are left out. Files
        // of the same name already in the destination are overwritten.
        Directory.CreateDirectory(destinationDirectory);
        foreach (var sourceFile in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.TopDirectoryOnly))
        {
            var extension = Path.GetExtension(sourceFile);
            if (!AllowedExtensions.Contains(extension))
                continue;

            var fileName = Path.GetFileName(sourceFile);
            // Names containing characters that are invalid in file names are skipped, so the
            // destination path is built only from ordinary names.
            if (string.IsNullOrWhiteSpace(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                continue;

            var destination = Path.Combine(destinationDirectory, fileName);
            File.Copy(sourceFile, destination, overwrite: true);
        }
    }

    /// <summary>
    /// Deletes staging folders left behind by earlier interrupted installs. A folder that cannot be
    /// deleted is skipped and the rest are still tried.
    /// </summary>
    internal static void CleanupStaleTempFolders(string addOns)
    {
        if (!Directory.Exists(addOns))
            return;
        foreach (var temp in Directory.EnumerateDirectories(addOns, "DalsaVik.tmp-*"))
        {
            try
            {
                Directory.Delete(temp, true);
            }
            catch
            {
                // best effort
            }
        }
    }

    /// <summary>
    /// Each step is attempted separately, so a failure removing staging does not stop the restore.
    /// The backup is moved back only when the live folder is absent, so a live copy that survived
    /// the failure is left in place.
    /// </summary>
    private static void RollbackInstall(string dest, string temp, string backup)
    {
        try
        {
            if (Directory.Exists(temp))
                Directory.Delete(temp, true);
        }
        catch
        {
            // best effort
        }

        try
        {
            if (!Directory.Exists(dest) && Directory.Exists(backup))
                Directory.Move(backup, dest);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>
    /// This text is used both when no root is writable and for permission failures during the copy.
    /// </summary>
    public static string AccessDeniedMessage(string addOnsPath) =>
        "Couldn't write to " + addOnsPath +
        ". That folder may need administrator permission. Copy the DalsaVik folder into Interface\\AddOns yourself, " +
        "or use a game folder you own (for example under C:\\_games).";

    /// <summary>
    /// Falls back to all roots when none exists on disk, so the result is non-empty whenever roots
    /// is non-empty.
    /// </summary>
    private static List<string> PreferExisting(IReadOnlyList<string> roots)
    {
        var existing = roots.Where(Directory.Exists).ToList();
        return existing.Count > 0 ? existing : roots.ToList();
    }

    /// <summary>Prefer roots that already exist; otherwise allow parents we can create <c>Interface\AddOns</c> under.</summary>
    private static List<string> PreferWritable(IReadOnlyList<string> roots)
    {
        var existing = roots.Where(Directory.Exists).ToList();
        if (existing.Count > 0)
            return existing;

        return roots
            .Where(root =>
            {
                // A root whose parent exists can still be created by InstallTo, because
                // Directory.CreateDirectory builds the root and Interface\AddOns together.
                var parent = Path.GetDirectoryName(root);
                return !string.IsNullOrWhiteSpace(parent) && Directory.Exists(parent);
            })
            .ToList();
    }

    /// <summary>
    /// Directory-not-found and file-not-found errors never count as permission problems. Other
    /// IOExceptions count when their message contains 'denied' or 'Unauthorized', ignoring case.
    /// </summary>
    private static bool IsPermissionFailure(IOException ex) =>
        ex is not DirectoryNotFoundException && ex is not FileNotFoundException &&
        (ex.Message.Contains("denied", StringComparison.OrdinalIgnoreCase) ||
         ex.Message.Contains("Unauthorized", StringComparison.OrdinalIgnoreCase));
}
