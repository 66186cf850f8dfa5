using System.IO.Compression;
using System.Security.Cryptography;

namespace JalveLix.Core.Upload;

public static class ContentHasher
{
    public static string Sha256Hex(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string Sha256Hex(Stream stream) => Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();

    /// <summary>
    /// The hash of a log's plain text. A log that is already gzipped is hashed after it is
    /// unpacked, so the same log hashes alike whether it was found packed or not.
    /// </summary>
    public static string Sha256OfLog(byte[] bytes)
    {
        if (!GzipPacker.IsGzip(bytes))
            return Sha256Hex(bytes);
        using var gzip = new GZipStream(new MemoryStream(bytes, writable: false), CompressionMode.Decompress);
        return Sha256Hex(gzip);
    }
}

/// <summary>A log packed for upload, with the hash of its plain text.</summary>
public sealed record PackedUpload(byte[] Data, string SourceHash, string Filename, string ContentType, string ContentEncoding);

/// <summary>Packs a combat log for upload: gzipped text, sent with Content-Encoding gzip.</summary>
public static class GzipPacker
{
    public static PackedUpload Pack(string path, byte[] bytes)
    {
        var name = MemoryUploadHistory.FileName(path);
        if (name.EndsWith(".gz", StringComparison.OrdinalIgnoreCase))
            name = name[..^3];
        // A log that is already gzipped is sent as it is.
        var data = IsGzip(bytes) ? bytes : Gzip(bytes);
        return new PackedUpload(data, ContentHasher.Sha256OfLog(bytes), name, "text/plain", "gzip");
    }

    internal static bool IsGzip(byte[] bytes) => bytes.Length >= 2 && bytes[0] == 0x1f && bytes[1] == 0x8b;

    private static byte[] Gzip(byte[] bytes)
    {
        using var output = new MemoryStream();
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal, leaveOpen: true))
            gzip.Write(bytes);
        return output.ToArray();
    }
}
