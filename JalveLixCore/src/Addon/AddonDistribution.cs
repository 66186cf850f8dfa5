using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveLix.Core.Addon;

public sealed class AddonFeedPackage
{
    public required string Version { get; init; }
    /// <summary>Hex SHA-256 of the addon zip.</summary>
    public required string Sha256 { get; init; }
    /// <summary>Direct download URL on the addon download path.</summary>
    public required string Url { get; init; }
}

public static class AddonHash
{
    public static string Sha256Hex(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static bool Matches(byte[] data, string? expected)
    {
        if (string.IsNullOrWhiteSpace(expected)) return false;
        // A null or blank expected hash never matches. Dashes are removed and case folded, so
        // "AB-CD-…" compares equal to "abcd…".
        var normalized = expected.Trim().Replace("-", "", StringComparison.Ordinal).ToLowerInvariant();
        return string.Equals(Sha256Hex(data), normalized, StringComparison.Ordinal);
    }

    /// <summary>
    /// Extracts a verified zip into <paramref name="destinationDirectory"/>, refusing path traversal and anything
    /// that is not the two shipped addon files. The zip is allowlisted rather than blindly extracted.
    /// </summary>
    public static string ExtractVerifiedZip(byte[] zipBytes, string expectedSha256, string destinationDirectory)
    {
        // The hash is checked before anything is created on disk, so a mismatched download leaves
        // no directory behind.
        if (!Matches(zipBytes, expectedSha256))
            throw new InvalidOperationException("The addon download did not match the SHA-256 in the feed metadata.");

        Directory.CreateDirectory(destinationDirectory);
        using var stream = new MemoryStream(zipBytes, writable: false);
        using var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);

        var sawToc = false;
        foreach (var entry in archive.Entries)
        {
            // An entry with an empty Name is a directory, since its FullName ends with '/'.
            if (string.IsNullOrWhiteSpace(entry.Name) || string.IsNullOrWhiteSpace(entry.FullName))
                continue; // directory entry

            var relative = entry.FullName.Replace('\\', '/');
            // Any ".." substring is refused, even one inside a file name such as "a..lua".
            if (relative.Contains("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
                throw new InvalidOperationException("The addon zip contained an unsafe path.");

            // Allowlist: exactly DalsaVik/<known files>
            var parts = relative.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Only files directly under a top-level DalsaVik folder are taken. Deeper or other
            // entries are skipped without error.
            if (parts.Length != 2 || !parts[0].Equals("DalsaVik", StringComparison.OrdinalIgnoreCase))
                continue;
            var file = parts[1];
            var ext = Path.GetExtension(file);
            if (!(ext.Equals(".lua", StringComparison.OrdinalIgnoreCase) ||
                  ext.Equals(".toc", StringComparison.OrdinalIgnoreCase)))
                continue; // ignore anything else

            // Files are written flat by name into the destination, and File.Create overwrites a
            // file of the same name.
            var target = Path.Combine(destinationDirectory, file);
            using var source = entry.Open();
            using var dest = File.Create(target);
            source.CopyTo(dest);
            if (file.Equals("DalsaVik.toc", StringComparison.OrdinalIgnoreCase))
                sawToc = true;
        }

        // The .toc is required because callers read Version from it.
        if (!sawToc)
            throw new InvalidOperationException("The addon zip did not contain DalsaVik/DalsaVik.toc.");
        return destinationDirectory;
    }
}

/// <summary>
/// Production feed: a small JSON document naming the latest addon version, SHA-256, and download URL.
/// Auto-update only ever consumes entries whose version is strictly greater than the bundled addon,
/// and every download is SHA-256 verified before extraction.
/// </summary>
public sealed class HttpAddonFeed : IAddonFeed
{
    private readonly HttpClient _http;
    private readonly string _latestUrl;

    public HttpAddonFeed(HttpClient http, string? latestUrl = null)
    {
        _http = http;
        _latestUrl = latestUrl ?? "https://addons.example/download/addon/latest.json";
    }

    public AddonFeedPackage? GetLatest()
    {
        using var response = _http.GetAsync(_latestUrl).GetAwaiter().GetResult();
        // A non-success status yields null, which the caller treats as no newer package.
        if (!response.IsSuccessStatusCode) return null;
        using var doc = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        var root = doc.RootElement;
        var version = root.TryGetProperty("version", out var versionElement) ? versionElement.GetString() : null;
        var sha = root.TryGetProperty("sha256", out var shaElement) ? shaElement.GetString() : null;
        var url = root.TryGetProperty("url", out var urlElement) ? urlElement.GetString() : null;
        // All three fields must be non-blank. A field that is present but not a JSON string makes
        // GetString throw.
        if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(sha) || string.IsNullOrWhiteSpace(url))
            return null;
        // Only accept URLs on the addon download path.
        if (url.IndexOf("/download/addon/", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        return new AddonFeedPackage { Version = version, Sha256 = sha, Url = url };
    }

    public byte[] Download(AddonFeedPackage package)
    {
        var bytes = _http.GetByteArrayAsync(package.Url).GetAwaiter().GetResult();
        // The hash is checked here and again during extraction, and either check alone refuses a
        // mismatched package.
        if (!AddonHash.Matches(bytes, package.Sha256))
            throw new InvalidOperationException("The addon download did not match the SHA-256 in the feed metadata.");
        return bytes;
    }
}
