/*
 * Wraps the file-system existence checks, folder and file enumeration, text reads and time and
 * size lookups the core needs, so a substitute can be supplied; only path joining has a default
 * body.
 */
namespace JalveLix.Core.IO;

using System;
using System.Collections.Generic;
using System.IO;

public interface IFileSystem
{
    bool DirectoryExists(string path);

    bool FileExists(string path);

    IEnumerable<string> EnumerateDirectories(string path);

    IEnumerable<string> EnumerateFiles(string path);

    string ReadText(string path);

    FileTimes GetTimes(string path);

    string Combine(params string[] parts) => Path.Combine(parts);
}

public sealed record FileTimes(DateTimeOffset Created, DateTimeOffset LastWrite, long Size);
