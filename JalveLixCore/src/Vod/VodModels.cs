namespace JalveLix.Core.Vod;

/// <summary>
/// One candidate video file that might cover the current log. Time
/// fields are absolute UTC points on the video's timeline.
/// </summary>
public sealed record VodCandidate(string VideoPath, DateTimeOffset StartedAt, DateTimeOffset EndedAt, long Size, string Source);

/// <summary>
/// A pairing of a log window with a VOD candidate.
/// </summary>
public sealed record VodMatch(VodCandidate Video, LogWindow Log)
{
    /// <summary>
    /// Compact label like "WoWCombatLog-051726_221241.txt — 2026-04-06
    /// 23-33-45.mp4". Backslashes are treated as path separators, so only
    /// the file names remain.
    /// </summary>
    public string Label => $"{Path.GetFileName(Log.LogPath.Replace('\\', '/'))} — " + $"{Path.GetFileName(Video.VideoPath.Replace('\\', '/'))}";
}
