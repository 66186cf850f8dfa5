/*
 * A custom video folder and an OBS profile that points to a recordings folder elsewhere are laid
 * out on disk. VodDetector is expected to find the videos in both, skip non-video files, and pair
 * the videos with combat-log time windows, so that only the recent window gets matches.
 */
using JalveLix.Core.IO;
using JalveLix.Core.Vod;

namespace JalveLix.Core.Tests;

public class VodDetectorTests
{
    [Fact]
    public void Finds_videos_in_a_custom_folder_and_an_obs_recording_folder_and_matches_them_to_log_windows()
    {
        using var dir = new TempDir();
        var recordings = Path.Combine(dir.Path, "obs-recordings");
        // RecFilePath in the AdvOut section names the recordings folder; the second profile names
        // no path.
        dir.Write("appdata/obs-studio/basic/profiles/Main/basic.ini", "[SimpleOutput]\nFilePath=ignored\n[AdvOut]\nRecFilePath=" + recordings + "\n");
        dir.Write("appdata/obs-studio/basic/profiles/Empty/basic.ini", "[General]\nName=Empty\n");
        var raid = dir.Write("custom/raid.mp4", "video one");
        var dungeon = dir.Write("obs-recordings/nested/dungeon.mkv", "video two");
        dir.Write("custom/notes.txt", "not a video");
        // ApplicationData maps to the temp appdata folder, so the OBS profiles are read there and
        // not from the real user folder.
        var detector = new VodDetector(new SystemFileSystem(), [Path.Combine(dir.Path, "custom")],
            specialFolders: name => name == "ApplicationData" ? [Path.Combine(dir.Path, "appdata")] : []);

        // Ordered by path, custom sorts before obs-recordings, so raid comes first.
        var candidates = detector.FindCandidates().OrderBy(video => video.VideoPath).ToList();
        Assert.Equal([raid, dungeon], candidates.Select(video => video.VideoPath));
        Assert.Equal(["Custom", "OBS"], candidates.Select(video => video.Source));

        var now = DateTimeOffset.UtcNow;
        // This window ends 3 minutes ago and both videos were just written, yet both are expected
        // to match it.
        var current = new LogWindow("Logs/WoWCombatLog-current.txt", now.AddMinutes(-30), now.AddMinutes(-3), "up-1");
        var old = new LogWindow("Logs/WoWCombatLog-old.txt", now.AddDays(-2), now.AddDays(-2).AddHours(1));
        var matches = detector.MatchToLogs([current, old]);

        Assert.Equal(2, matches.Count);
        Assert.All(matches, match => Assert.Same(current, match.Log));
        // A label joins the log's file name and the video's file name with a dash.
        Assert.Contains(matches, match => match.Label == "WoWCombatLog-current.txt — raid.mp4");
    }
}
