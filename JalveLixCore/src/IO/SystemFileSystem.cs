/*
 * Implements IFileSystem directly over System.IO. Text reads go through SharedFile, so a file the
 * game holds open for writing can still be read.
 */
namespace JalveLix.Core.IO;

/// <summary>The real disk.</summary>
public sealed class SystemFileSystem : IFileSystem
{
    public bool DirectoryExists(string path) => Directory.Exists(path);

    public bool FileExists(string path) => File.Exists(path);

    public IEnumerable<string> EnumerateDirectories(string path) => Directory.EnumerateDirectories(path);

    public IEnumerable<string> EnumerateFiles(string path) => Directory.EnumerateFiles(path);

    public string ReadText(string path) => SharedFile.ReadAllText(path);

    /// <summary>Creation and last write in UTC, with the size in bytes.</summary>
    public FileTimes GetTimes(string path)
    {
        var info = new FileInfo(path);
        // FileInfo gives UTC DateTimes, so a zero offset keeps the same instant. Length throws
        // when the file does not exist.
        return new FileTimes(
            new DateTimeOffset(info.CreationTimeUtc, TimeSpan.Zero),
            new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
            info.Length);
    }
}
