namespace JalveLix.Core.Vod;

/// <summary>A folder to scan for videos and the label of where it was found.</summary>
public sealed record VodFolder(string Path, string Source);

/// <summary>A video file found in a scanned folder, with the time range it covers.</summary>
public sealed record VodCandidate(
    string VideoPath,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    long Size,
    string Source = "Videos");

/// <summary>A video paired with the log window it overlaps.</summary>
public sealed record VodMatch(VodCandidate Video, LogWindow Log);
