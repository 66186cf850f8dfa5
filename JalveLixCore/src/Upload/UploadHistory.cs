using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveLix.Core.Upload;

/// <summary>
/// One row per source path. Saving a record for a path replaces the earlier one, so the history
/// never holds two rows for the same file.
/// </summary>
public sealed class UploadRecord
{
    public required string SourcePath { get; init; }
    public required string SourceHash { get; init; }
    // Empty when the file was skipped as a duplicate — such a record describes
    // a file that is not on the site and has no upload page.
    public string? UploadId { get; init; }
    /// <summary>
    /// Blank is shown as "pending" by DisplayStatus.
    /// </summary>
    public string Status { get; init; } = "pending";
    public string? Error { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }

    // Times from the log line this record belongs to, when there is one.
    public DateTimeOffset? LogStartedAt { get; init; }
    public DateTimeOffset? LogEndedAt { get; init; }

    // True when the file was not uploaded because earlier content with the
    // same hash already exists on the site.
    public bool SkippedDuplicate { get; init; }

    public bool Superseded { get; init; }

    public string? SessionLabel { get; init; }

    /// <summary>
    /// Null when there is no upload id, so a skipped duplicate that was never on the site has no
    /// link.
    /// </summary>
    public string? SiteUrl => string.IsNullOrWhiteSpace(UploadId)
        ? null
        : AppConstants.UploadPageUrl(UploadId!);

    public string DisplayStatus
    {
        get
        {
            // A skip outranks every other status, including any error text it carries.
            if (SkippedDuplicate || Status == "skipped")
                return string.IsNullOrWhiteSpace(UploadId)
                    ? "Already uploaded (not on the site)"
                    : "Already uploaded";

            // Error text replaces the status only for these three states. Any other status shows
            // as it is, even if an error is set.
            if (!string.IsNullOrWhiteSpace(Error) &&
                Status is "failed" or "blocked" or "paused")
                return Error!;

            return string.IsNullOrWhiteSpace(Status) ? "pending" : Status;
        }
    }
}

/// <summary>
/// Every file the app has delivered to the server, keyed by where it was.
/// The hash column is the dedup index.
/// </summary>
public sealed class LedgerEntry
{
    public required string Path { get; init; }
    public long Size { get; init; }
    public DateTimeOffset LastWrite { get; init; }
    public required string Hash { get; init; }
    public required string UploadId { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
}

public sealed class UploadHistoryFile
{
    public List<UploadRecord> Records { get; set; } = new();
    public List<LedgerEntry> Ledger { get; set; } = new();
}

/// <summary>
/// Resume state for a multipart upload, keyed by content hash. Each part's ETag is filled in once
/// that part is sent.
/// </summary>
public sealed class UploadCheckpoint
{
    public required string SourcePath { get; init; }
    public required string SourceHash { get; init; }
    public required string UploadId { get; init; }
    public required string Mode { get; init; }
    public string? Url { get; init; }
    public Dictionary<string, string>? Headers { get; init; }
    public int PartSize { get; init; }
    public List<PendingPart> Parts { get; init; } = new();
}

public sealed class PendingPart
{
    public int PartNumber { get; init; }
    public string Url { get; init; } = "";
    public string? ETag { get; set; }
}
