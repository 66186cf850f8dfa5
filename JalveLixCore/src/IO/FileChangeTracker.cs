namespace JalveLix.Core.IO;

/// <summary>A file's size and last write time, enough to tell that it changed.</summary>
public sealed record FileStamp(long Size, DateTime LastWriteUtc)
{
    /// <summary>The file's stamp, or null when it is missing or cannot be read.</summary>
    public static FileStamp? TryGet(string path)
    {
        try
        {
            var info = new FileInfo(path);
            return info.Exists ? new FileStamp(info.Length, info.LastWriteTimeUtc) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

/// <summary>
/// Remembers the stamp each file had when it was last handled. A file is unchanged while its
/// stamp and the caller's generation both equal the remembered ones.
/// </summary>
public sealed class FileChangeTracker
{
    private readonly Dictionary<string, (FileStamp? Stamp, int Generation)> _seen = new(StringComparer.OrdinalIgnoreCase);

    public bool IsUnchanged(string path, int generation) =>
        _seen.TryGetValue(path, out var seen) && seen.Generation == generation && Equals(seen.Stamp, FileStamp.TryGet(path));

    public void Remember(string path, FileStamp? stamp, int generation) => _seen[path] = (stamp, generation);
}
