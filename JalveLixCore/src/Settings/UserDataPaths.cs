namespace JalveLix.Core.Settings;

using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Version-independent user-data rooting. The install directory is disposable; this folder
/// survives upgrades and is copied forward from every known legacy pack-era root.
/// </summary>
public static class UserDataPaths
{
    public const string PackFolderName = "JalveLix";
    public const string DataFolderName = "JalveLix-data";

    /// <summary>
    /// A non-blank LOCALAPPDATA variable takes precedence over the shell folder.
    /// </summary>
    public static string GetLocalAppData()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable("LOCALAPPDATA");
        return !string.IsNullOrWhiteSpace(fromEnvironment)
            ? fromEnvironment!
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    }

    public static string GetDataDirectory(string? localAppData = null)
        => Path.Combine(string.IsNullOrWhiteSpace(localAppData) ? GetLocalAppData() : localAppData!,
            DataFolderName);

    /// <summary>Pack-era per-install root (%LOCALAPPDATA%\JalveLix).</summary>
    public static string GetLegacyPackRoot(string? localAppData = null)
        => Path.Combine(string.IsNullOrWhiteSpace(localAppData) ? GetLocalAppData() : localAppData!,
            PackFolderName);

    /// <summary>
    /// Only null selects the default directory, unlike GetDataDirectory, which also treats a blank
    /// value as default.
    /// </summary>
    public static string SettingsPath(string? dataDirectory = null)
        => Path.Combine(dataDirectory ?? GetDataDirectory(), "settings.json");

    public static string TokenPath(string? dataDirectory = null)
        => Path.Combine(dataDirectory ?? GetDataDirectory(), "auth", "tokens.bin");

    public static string UpdateNoticePath(string? dataDirectory = null)
        => Path.Combine(dataDirectory ?? GetDataDirectory(), "update-notice.txt");

    /// <summary>
    /// Idempotent copy-forward: for every legacy root (the fixed pack-era folder, then any
    /// per-install <c>JalveLix.*</c> squatters), copy the known user-data set into the
    /// version-independent data directory when the destination does not already hold that
    /// item. New data always wins; legacy roots are never deleted or rewritten.
    /// </summary>
    public static UserDataMigrationResult Migrate(string? localAppData = null)
    {
        // The data directory is created even when no legacy root exists. Rerunning copies nothing
        // already present, so repeated passes are harmless.
        var root = string.IsNullOrWhiteSpace(localAppData) ? GetLocalAppData() : localAppData!;
        var dataDir = GetDataDirectory(root);
        var copied = new List<string>();
        Directory.CreateDirectory(dataDir);

        foreach (var legacyRoot in EnumerateLegacyRoots(root))
        {
            copied.AddRange(CopyUserData(legacyRoot, dataDir));
        }
        return new UserDataMigrationResult(dataDir, copied);
    }

    /// <summary>The fixed pack-era root first, then per-install squatters (deterministic order).</summary>
    public static IEnumerable<string> EnumerateLegacyRoots(string localAppData)
    {
        var packRoot = GetLegacyPackRoot(localAppData);
        // The pack root is yielded first. Because later roots never overwrite, its files win over
        // any squatter's copy of the same item.
        if (Directory.Exists(packRoot)) yield return packRoot;

        if (!Directory.Exists(localAppData)) yield break;
        // The exclusions below keep the pack root, already yielded, and the data directory from
        // being treated as squatters if the pattern matches them.
        foreach (var dir in Directory.EnumerateDirectories(localAppData, "JalveLix.*"))
        {
            var name = Path.GetFileName(dir);
            // The pack root and the data directory are not version-squatters.
            if (string.Equals(name, DataFolderName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, PackFolderName, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            yield return dir;
        }
    }

    /// <summary>
    /// Copies the known user-data set from one legacy root into dataDir without overwriting
    /// existing data.
    /// </summary>
    public static IReadOnlyList<string> CopyUserData(string sourceRoot, string dataDir)
    {
        var copied = new List<string>();
        // A source that resolves to the data directory itself is skipped, so a root never copies
        // onto itself.
        if (string.IsNullOrWhiteSpace(sourceRoot) || !Directory.Exists(sourceRoot)
            || PathsEqual(sourceRoot, dataDir))
        {
            return copied;
        }
        Directory.CreateDirectory(dataDir);

        // Files are handled before directories. Each copied entry is reported by name, and
        // directories get a trailing "/".
        foreach (var file in UserFileNames)
        {
            if (TryCopyFile(Path.Combine(sourceRoot, file), Path.Combine(dataDir, file)))
                copied.Add(file);
        }
        foreach (var directory in UserDirectoryNames)
        {
            if (TryCopyDirectory(Path.Combine(sourceRoot, directory), Path.Combine(dataDir, directory)))
                copied.Add(directory + "/");
        }
        return copied;
    }

    /// <summary>File names that make up this user-data set.</summary>
    public static readonly string[] UserFileNames =
    {
        "settings.json", "settings.json.bak", "history.json", "vod-history.json",
    };

    /// <summary>Subdirectory names that make up this user-data set.</summary>
    public static readonly string[] UserDirectoryNames =
    {
        "auth", "checkpoints", "vod-checkpoints", "logs",
    };

    /// <summary>
    /// Copies one file when the destination does not already have it. Never overwrites,
    /// creates no directories for missing sources, and returns whether a copy happened.
    /// </summary>
    private static bool TryCopyFile(string source, string dest)
    {
        // An existing destination always wins, whatever its age or size. The parent folder is
        // created only once a copy is certain.
        if (!File.Exists(source) || File.Exists(dest) || PathsEqual(source, dest)) return false;
        var parent = Path.GetDirectoryName(dest);
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent!);
        File.Copy(source, dest);
        return true;
    }

    /// <summary>
    /// Mirrors a directory's missing files (recursively), never overwriting existing data.
    /// Returns whether any file was copied.
    /// </summary>
    private static bool TryCopyDirectory(string source, string dest)
    {
        // Copying is file by file, so a partly present directory gains only its missing files.
        // Subfolders are created as files need them.
        if (!Directory.Exists(source) || PathsEqual(source, dest)) return false;
        var any = false;
        foreach (var sourceFile in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, sourceFile);
            if (TryCopyFile(sourceFile, Path.Combine(dest, relative))) any = true;
        }
        return any;
    }

    /// <summary>
    /// Full paths are compared ignoring case and trailing separators. For example, "C:\X\" equals
    /// "c:\x".
    /// </summary>
    private static bool PathsEqual(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);
}

/// <summary>Result of one idempotent user-data copy-forward pass.</summary>
public sealed record UserDataMigrationResult(string DataDirectory, IReadOnlyList<string> CopiedEntries);
