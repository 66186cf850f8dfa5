namespace JalveLix.Core.Vod;

/// <summary>One uploaded video in the video ledger, with the identity that recognises it again.</summary>
public sealed class VodHistoryEntry
{
    public string VideoPath { get; set; } = "";
    public string? ParentUploadId { get; set; }
    public string? VodId { get; set; }
    public long Size { get; set; }
    public DateTimeOffset LastWrite { get; set; }
    public string? Fingerprint { get; set; }
    public string? ContentSha256 { get; set; }
}

/// <summary>
/// Progress of one resumable video upload, keyed by the video's identity and its log's upload id.
/// Each part's ETag is filled in once that part is sent.
/// </summary>
public sealed class VodCheckpoint
{
    public required string CheckpointKey { get; init; }
    public required string UploadId { get; init; }
    public required string VodId { get; init; }
    public long Size { get; init; }
    public int PartSize { get; init; }
    public List<Upload.PendingPart> Parts { get; init; } = new();
}
