namespace JalveLix.Core.IO;

/// <summary>
/// Reads a file the game may be writing at the same time: the file is opened sharing read, write
/// and delete, so the game's own handle is never refused.
/// </summary>
public static class SharedFile
{
    internal static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public static string ReadAllText(string path)
    {
        using var reader = new StreamReader(OpenRead(path));
        return reader.ReadToEnd();
    }

    public static async Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
    {
        using var reader = new StreamReader(OpenRead(path));
        return await reader.ReadToEndAsync(cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Reads whole combat logs while the game may still hold them open.</summary>
public static class LogFileReader
{
    public static byte[] ReadShared(string path)
    {
        using var stream = SharedFile.OpenRead(path);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }
}
