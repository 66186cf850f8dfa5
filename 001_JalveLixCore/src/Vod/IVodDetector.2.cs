namespace JalveLix.Core.Vod;

/// <summary>Finds recorded videos and matches them to combat-log windows.</summary>
public interface IVodDetector
{
    IReadOnlyList<string> CustomFolders { get; }

    IReadOnlyList<string> DiscoverFolders();

    IReadOnlyList<VodCandidate> FindCandidates();

    /// <summary>
    /// Pairs found videos with the given combat-log time windows.
    /// </summary>
    IReadOnlyList<VodMatch> MatchToLogs(IEnumerable<LogWindow> logs);
}
