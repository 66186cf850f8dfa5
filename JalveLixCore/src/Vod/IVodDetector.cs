namespace JalveLix.Core.Vod;

/// <summary>Finds video files and matches them with logs.</summary>
public interface IVodDetector
{
    /// <summary>Folders the detector actually walks, after custom folders are applied.</summary>
    IReadOnlyList<string> DiscoverFolders();

    /// <summary>Folders plus the source label they were discovered under.</summary>
    IReadOnlyList<VodFolder> DiscoverFolderEntries();

    /// <summary>Folder walk: every video file found in the discovered folders, newest first.</summary>
    IReadOnlyList<VodCandidate> FindCandidates();

    /// <summary>
    /// Videos that overlap a log window within the configured padding.
    /// </summary>
    IReadOnlyList<VodMatch> MatchToLogs(IEnumerable<LogWindow> logs);

    /// <summary>
    /// Extra folders the user listed by hand. Duplicates are removed case-insensitively.
    /// </summary>
    IReadOnlyList<string> CustomFolders { get; }
}
