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

/// <summary>Progress of one resumable video upload.</summary>
public sealed class VodCheckpoint
{
    public required string CheckpointKey { get; init; }
}
