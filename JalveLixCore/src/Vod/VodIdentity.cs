/*
 * Builds identities for video files so that one recording can be recognized under different paths,
 * and builds keys for deduplicating log/video matches. FromCandidate keeps only size and modified
 * time unless a fingerprint is asked for and the file exists, in which case it defers to FromFile,
 * which adds a fingerprint and optionally a full SHA-256. The fingerprint hashes the size, the UTC
 * tick count of the modified time, and up to ProbeBytes from each end of the file. SameVideo
 * weighs two identities from strongest evidence to weakest, and MatchKey uses the strongest field
 * it is given.
 */
using System.Security.Cryptography;
using System.Text;
using JalveLix.Core.Upload;

namespace JalveLix.Core.Vod;

/// <summary>
/// A stable identity for a video independent of its path: a fingerprint of
/// size + modified time + the head/tail of the file, or a full SHA-256 when the
/// caller asked for stronger proof.
/// </summary>
public sealed class VodIdentity
{
    /// <summary>
    /// Bytes read from each end of the file; a file no larger than this is read once and that slice
    /// serves as both head and tail.
    /// </summary>
    public const int ProbeBytes = 65_536;

    public required string VideoPath { get; init; }
    public long Size { get; init; }
    public DateTimeOffset LastWrite { get; init; }
    public string? Fingerprint { get; init; }
    public string? ContentSha256 { get; init; }

    public static string FileName(string path) => MemoryUploadHistory.FileName(path);

    public static VodIdentity FromCandidate(VodCandidate video, bool computeFingerprint = false)
    {
        // Size and time then come from the file on disk, not from the candidate.
        if (computeFingerprint && File.Exists(video.VideoPath))
            return FromFile(video.VideoPath, computeSha256: false);

        return new VodIdentity
        {
            VideoPath = video.VideoPath,
            Size = video.Size,
            LastWrite = video.EndedAt
        };
    }

    public static VodIdentity FromFile(string path, bool computeSha256)
    {
        var info = new FileInfo(path);
        var lastWrite = new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero);
        string? fingerprint = null;
        string? sha = null;
        // When the file does not exist, Size is 0 and both Fingerprint and ContentSha256 stay
        // null.
        if (info.Exists)
        {
            fingerprint = ComputeFingerprint(path, info.Length, lastWrite);
            if (computeSha256)
                sha = ComputeSha256(path);
        }

        return new VodIdentity
        {
            VideoPath = path,
            Size = info.Exists ? info.Length : 0,
            LastWrite = lastWrite,
            Fingerprint = fingerprint,
            ContentSha256 = sha
        };
    }

    public static string ComputeSha256(string path)
    {
        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return ContentHasher.Sha256Hex(fs);
    }

    public static string ComputeFingerprint(string path, long size, DateTimeOffset lastWrite)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return ComputeFingerprint(fs, size, lastWrite);
    }

    public static string ComputeFingerprint(Stream stream, long size, DateTimeOffset lastWrite)
    {
        // For size 200_000 the head is bytes 0 to 65_535 and the tail starts at 134_464; for size
        // 10_000 one 10_000-byte read is reused as the tail.
        var head = ReadSlice(stream, 0, (int)Math.Min(ProbeBytes, Math.Max(0, size)));
        var tailLength = (int)Math.Min(ProbeBytes, Math.Max(0, size));
        var tail = size > ProbeBytes
            ? ReadSlice(stream, size - tailLength, tailLength)
            : head; // small file — one read covers both ends

        // Mixing size and UTC ticks into the hash keeps files with identical ends apart; changing
        // this text format makes new fingerprints stop matching ones computed before.
        var prefix = Encoding.UTF8.GetBytes($"{size}|{lastWrite.ToUniversalTime().Ticks}|");
        using var sha = SHA256.Create();
        sha.TransformBlock(prefix, 0, prefix.Length, null, 0);
        sha.TransformBlock(head, 0, head.Length, null, 0);
        sha.TransformFinalBlock(tail, 0, tail.Length);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }

    /// <summary>True when two paths plausibly refer to the same physical file.</summary>
    public static bool SameVideo(
        string pathA, long sizeA, DateTimeOffset lastWriteA, string? fingerprintA, string? shaA,
        string pathB, long sizeB, DateTimeOffset lastWriteB, string? fingerprintB, string? shaB)
    {
        // Equal hashes return true, but differing hashes do not return false, so the weaker checks
        // below can still match.
        if (!string.IsNullOrWhiteSpace(shaA) && !string.IsNullOrWhiteSpace(shaB)
            && string.Equals(shaA, shaB, StringComparison.OrdinalIgnoreCase))
            return true;

        if (!string.IsNullOrWhiteSpace(fingerprintA) && !string.IsNullOrWhiteSpace(fingerprintB)
            && string.Equals(fingerprintA, fingerprintB, StringComparison.OrdinalIgnoreCase))
            return true;

        var sameName = string.Equals(FileName(pathA), FileName(pathB), StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(FileName(pathA));
        var sameSize = sizeA > 0 && sizeA == sizeB;
        // A default timestamp means unknown and never counts as equal.
        var sameWrite = lastWriteA != default && lastWriteB != default
            && lastWriteA.UtcTicks == lastWriteB.UtcTicks;
        if (sameName && sameSize && sameWrite) return true;

        // Same normalized path with compatible size.
        if (MemoryUploadHistory.SamePath(pathA, pathB))
        {
            // On the same path, a zero size on either side counts as unknown; a missing time on
            // either side is then enough to match, otherwise the ticks must be equal.
            if (sizeA == 0 || sizeB == 0 || sizeA == sizeB)
            {
                if (lastWriteA == default || lastWriteB == default) return true;
                return lastWriteA.UtcTicks == lastWriteB.UtcTicks;
            }
        }

        return false;
    }

    /// <summary>Key for deduplicating a log/video match.</summary>
    public static string MatchKey(string logPath, string videoPath, long size, DateTimeOffset lastWrite, string? fingerprint, string? sha)
    {
        // Only the log's file name is used, so same-named logs in different folders share keys;
        // CollapseMatches passes no fingerprint or hash, so its keys use the meta or path form.
        var logKey = FileName(logPath).ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(sha))
            return logKey + "\nsha:" + sha.ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(fingerprint))
            return logKey + "\nfp:" + fingerprint.ToLowerInvariant();
        if (size > 0 && lastWrite != default)
            return logKey + "\nmeta:" + FileName(videoPath).ToLowerInvariant() + ":" + size + ":" + lastWrite.UtcTicks;

        return logKey + "\npath:" + MemoryUploadHistory.NormalizePath(videoPath).ToLowerInvariant();
    }

    private static byte[] ReadSlice(Stream stream, long start, int length)
    {
        // A short read stops at the end of the stream and returns just the bytes read, so a file
        // that shrank yields a shorter slice with no zero padding.
        if (length <= 0) return [];
        stream.Seek(start, SeekOrigin.Begin);
        var buffer = new byte[length];
        var read = 0;
        while (read < length)
        {
            var n = stream.Read(buffer, read, length - read);
            if (n <= 0) break;
            read += n;
        }
        if (read == length) return buffer;
        var trimmed = new byte[read];
        Array.Copy(buffer, trimmed, read);
        return trimmed;
    }
}
