namespace JalveLix.Core.Vod;

/// <summary>The time span a log covers, with its optional upload id and site URL.</summary>
public sealed record LogWindow(
    string LogPath,
    DateTimeOffset StartedAt,
    DateTimeOffset EndedAt,
    string? UploadId = null,
    string? SiteUrl = null);
