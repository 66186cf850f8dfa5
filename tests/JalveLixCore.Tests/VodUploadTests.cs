/*
 * Video uploads run against a stub server with 1024-byte parts, after a log is first put on the
 * site to attach them to. The tests cover a multipart upload with progress, recognising the file
 * after a restart or rename, resuming a cut-off upload from its checkpoint, the per-log video
 * limit, and importing the server library into an empty ledger. VodApiClient takes the API client,
 * an HttpClient for parts, a checkpoint store and a history. Swapping JSON and memory versions of
 * the last two shows what persists.
 */
using System.Security.Cryptography;
using JalveLix.Core.Upload;
using JalveLix.Core.Vod;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class VodUploadTests
{
    /// <summary>
    /// Returns the stub undisposed; each caller takes ownership with an await using.
    /// </summary>
    private static async Task<(RunningStub Stub, UploadApiClient Api, string UploadId)> LogOnSiteAsync(TempDir dir)
    {
        // PartSize 1024 splits a 5000-byte video into 5 parts: four of 1024 bytes and one of 904.
        var stub = await StubServer.StartAsync(new StubOptions { PartSize = 1024 });
        var token = await Stub.SignInAsync(stub);
        var api = new UploadApiClient(Stub.Client(stub), _ => Task.FromResult(token));
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        // Uploads a one-line log with an in-memory history; the UploadId it returns is what the
        // videos attach to.
        var record = await new UploadService(api, new MemoryUploadHistory()).UploadFileAsync(log, File.ReadAllBytes(log));
        return (stub, api, record.UploadId!);
    }

    private static string Video(TempDir dir, string name, int size)
    {
        var path = Path.Combine(dir.Path, "videos", name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Random bytes give each video content unlike every other one.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(size));
        return path;
    }

    private static VodCandidate Candidate(string path)
    {
        var info = new FileInfo(path);
        // Source is fixed to Custom; only the path, times and length come from the file.
        return new VodCandidate(path, info.CreationTimeUtc, info.LastWriteTimeUtc, info.Length, "Custom");
    }

    [Fact]
    public async Task Uploads_a_video_in_parts_and_knows_it_afterwards_even_renamed()
    {
        using var dir = new TempDir();
        var (stub, api, uploadId) = await LogOnSiteAsync(dir);
        await using var _ = stub;
        var video = Video(dir, "raid.mp4", 5000);
        var historyPath = Path.Combine(dir.Path, "vod-history.json");
        var client = new VodApiClient(api, Stub.Client(stub), new JsonVodCheckpointStore(Path.Combine(dir.Path, "vod-checkpoints")), new JsonVodUploadHistory(historyPath));
        var progress = new Recorder();

        // Start and end times are passed explicitly here; later calls leave them out.
        var result = await client.UploadAsync(video, uploadId, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow, progress: progress);
        Assert.Equal((false, "uploaded"), (result.AlreadyUploaded, result.Status));
        var percents = progress.Seen.Select(update => update.Percent).ToList();
        // The percents must never go down: the list equals its sorted copy.
        Assert.Equal(percents.Order(), percents);
        // The last report is exactly 100 with status uploaded.
        Assert.Equal(new VodUploadProgress(100, "uploaded"), progress.Seen[^1]);

        var library = await client.GetLibraryAsync();
        var listed = Assert.Single(library.Vods);
        Assert.Equal(("uploaded", uploadId, "raid.mp4", 5000L), (listed.Status, listed.UploadId, listed.Filename, listed.Size));
        Assert.Same(listed, client.FindServerVod(library.Vods, Candidate(video), uploadId));

        // A memory checkpoint store and a reloaded JSON history mean recognition must come from
        // the history file alone.
        var restarted = new VodApiClient(api, Stub.Client(stub), new MemoryVodCheckpointStore(), new JsonVodUploadHistory(historyPath));
        Assert.True(restarted.AlreadyUploaded(Candidate(video), uploadId));
        var renamed = Path.Combine(dir.Path, "moved", "renamed.mp4");
        Directory.CreateDirectory(Path.GetDirectoryName(renamed)!);
        File.Move(video, renamed);
        // After a move and rename, with no upload id given, the file is still recognised and
        // mapped to the log's upload id.
        Assert.True(restarted.AlreadyUploaded(Candidate(renamed), null));
        Assert.Equal(uploadId, restarted.ExistingUploadId(Candidate(renamed), null));
        Assert.Same(listed, restarted.FindServerVod(library.Vods, Candidate(renamed), null));
        // Uploading it again reports AlreadyUploaded, and the server still holds one video.
        Assert.True((await restarted.UploadAsync(renamed, uploadId)).AlreadyUploaded);
        Assert.Single(stub.State.Vods);
    }

    [Fact]
    public async Task An_interrupted_video_upload_resumes_from_its_checkpoint()
    {
        using var dir = new TempDir();
        var (stub, api, uploadId) = await LogOnSiteAsync(dir);
        await using var _ = stub;
        var video = Video(dir, "dungeon.mkv", 5000);
        var checkpoints = Path.Combine(dir.Path, "vod-checkpoints");
        // The first PUT succeeds and the second throws, so one part reaches the server before the
        // failure.
        var handler = new CountingHandler { FailPutsAfter = 1 };
        var client = new VodApiClient(api, new HttpClient(handler), new JsonVodCheckpointStore(checkpoints), new MemoryVodUploadHistory());

        await Assert.ThrowsAsync<HttpRequestException>(() => client.UploadAsync(video, uploadId));
        // The failure leaves no work marked in flight, and the checkpoint file stays for the next
        // client.
        Assert.False(client.HasWorkInFlight);
        Assert.Single(Directory.GetFiles(checkpoints));

        handler.FailPutsAfter = int.MaxValue;
        // A new client over the same checkpoint folder picks up where the first one stopped.
        var resumed = await new VodApiClient(api, new HttpClient(handler), new JsonVodCheckpointStore(checkpoints), new MemoryVodUploadHistory()).UploadAsync(video, uploadId);
        Assert.Equal("uploaded", resumed.Status);
        Assert.Equal("uploaded", Assert.Single(stub.State.Vods.Values).Status);
        var puts = handler.Sent.Where(sent => sent.StartsWith("PUT")).ToList();
        // Both runs together send 5 PUTs for 5 parts, with the part ending /1 sent only once, so
        // the resume skipped it.
        Assert.Equal(5, puts.Count);
        Assert.Single(puts, put => put.EndsWith("/1"));
        // The checkpoint is removed once the upload completes.
        Assert.Empty(Directory.GetFiles(checkpoints));
    }

    [Fact]
    public async Task The_fourth_video_on_one_log_is_blocked_with_the_per_log_limit()
    {
        using var dir = new TempDir();
        var (stub, api, uploadId) = await LogOnSiteAsync(dir);
        await using var _ = stub;
        var client = new VodApiClient(api, Stub.Client(stub), new MemoryVodCheckpointStore(), new MemoryVodUploadHistory());
        for (var i = 0; i < 3; i++)
            Assert.Equal("uploaded", (await client.UploadAsync(Video(dir, $"clip{i}.mp4", 100), uploadId)).Status);

        var fourth = await client.UploadAsync(Video(dir, "clip3.mp4", 100), uploadId);

        // The fourth upload is not thrown but returned as blocked, carrying the per-log limit
        // text.
        Assert.Equal(("blocked", QuotaMessages.VodPerLogLimit), (fourth.Status, fourth.Error));
    }

    [Fact]
    public async Task Videos_the_site_lists_as_uploaded_are_imported_into_the_ledger()
    {
        using var dir = new TempDir();
        var (stub, api, uploadId) = await LogOnSiteAsync(dir);
        await using var _ = stub;
        var video = Video(dir, "raid.webm", 300);
        await new VodApiClient(api, Stub.Client(stub), new MemoryVodCheckpointStore(), new MemoryVodUploadHistory()).UploadAsync(video, uploadId);
        // A second client with an empty memory history has never seen this upload.
        var otherPc = new VodApiClient(api, Stub.Client(stub), new MemoryVodCheckpointStore(), new MemoryVodUploadHistory());
        var now = DateTimeOffset.UtcNow;
        var match = new VodMatch(Candidate(video), new LogWindow("Logs/WoWCombatLog-111826_210000.txt", now.AddHours(-1), now));
        Assert.False(otherPc.AlreadyUploaded(match.Video, null));

        // Importing the library with this match fills the empty history with the site's record.
        otherPc.ImportServerVods((await otherPc.GetLibraryAsync()).Vods, [match]);

        Assert.True(otherPc.AlreadyUploaded(match.Video, null));
        Assert.Equal(uploadId, otherPc.ExistingUploadId(match.Video, null));
    }

    /// <summary>
    /// Reports go straight into a locked list. Unlike Progress&lt;T&gt;, which posts its callbacks,
    /// every report is stored before Report returns, so the final one is present once the upload's
    /// await ends.
    /// </summary>
    private sealed class Recorder : IProgress<VodUploadProgress>
    {
        public List<VodUploadProgress> Seen { get; } = new();

        public void Report(VodUploadProgress value)
        {
            lock (Seen) Seen.Add(value);
        }
    }
}
