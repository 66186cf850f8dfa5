/*
 * Tests UploadService end to end against the stub server: duplicate skipping, superseding a grown
 * log, pause and failure handling, multi-part uploads with checkpoints, the daily limit, a refused
 * token and late session labels. CountingHandler's Sent list and FailPutsAfter are used to see the
 * requests and to make part PUTs fail.
 */
using JalveLix.Core.Upload;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class LogUploadTests
{
    /// <summary>
    /// Puts the checkpoints and the history under one TempDir, so a second Service built on the
    /// same dir continues from the first one's state; retries run with no delay.
    /// </summary>
    private static UploadService Service(RunningStub stub, HttpMessageHandler handler, string token, TempDir dir) =>
        new(new UploadApiClient(Stub.Client(stub, handler), _ => Task.FromResult(token),
                new JsonCheckpointStore(Path.Combine(dir.Path, "checkpoints")), new RetryPolicy(new NoDelay())),
            new JsonUploadHistory(Path.Combine(dir.Path, "history.json")));

    [Fact]
    public async Task Uploads_a_log_then_skips_it_as_a_duplicate_and_supersedes_it_when_it_grows()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        var service = Service(stub, new CountingHandler(), token, dir);

        var record = await service.UploadFileAsync(log, File.ReadAllBytes(log), sessionLabel: "Molten Core");
        Assert.Equal(("parsed", "Molten Core"), (record.Status, record.SessionLabel));
        Assert.Equal(AppConstants.UploadPageUrl(record.UploadId!), record.SiteUrl);

        // The same bytes again are skipped and keep the first upload id.
        var again = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.True(again.SkippedDuplicate);
        Assert.Equal(record.UploadId, again.UploadId);

        // Another PC with an empty ledger is told by the site that it has this log already.
        var otherPc = new UploadService(new UploadApiClient(Stub.Client(stub), _ => Task.FromResult(token)), new MemoryUploadHistory());
        // Reported as "skipped" with the upload id the site already has.
        var deduped = await otherPc.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal(("skipped", record.UploadId), (deduped.Status, deduped.UploadId));

        // Appending changes the content, so the next upload gets a new id and supersedes the old
        // one.
        File.AppendAllText(log, "11/18 21:05:00.000  SPELL_CAST_SUCCESS\n");
        var grown = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.True(grown.Superseded);
        Assert.NotEqual(record.UploadId, grown.UploadId);
    }

    [Fact]
    public async Task A_grown_log_held_back_by_a_pause_or_a_failure_still_uploads_afterwards()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        var handler = new CountingHandler();
        var service = Service(stub, handler, token, dir);
        var first = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        File.AppendAllText(log, "11/18 21:05:00.000  SPELL_CAST_SUCCESS\n");

        // While paused, the record keeps the earlier upload id with status "paused".
        service.Paused = true;
        var paused = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal(("paused", first.UploadId), (paused.Status, paused.UploadId));
        service.Paused = false;
        // FailPutsAfter = 0 makes the part PUTs fail; the failed record still carries the earlier
        // id.
        handler.FailPutsAfter = 0;
        var failed = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal(("failed", first.UploadId), (failed.Status, failed.UploadId));
        // Read back after a restart, the failed row's earlier upload id does not mark its content uploaded.
        Assert.False(new JsonUploadHistory(Path.Combine(dir.Path, "history.json")).HasHash(failed.SourceHash));

        // int.MaxValue turns the PUT failures off again, and the grown log uploads with a new id.
        handler.FailPutsAfter = int.MaxValue;
        var uploaded = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal("parsed", uploaded.Status);
        Assert.NotEqual(first.UploadId, uploaded.UploadId);
    }

    [Fact]
    public async Task A_log_over_one_part_goes_up_in_parts_and_resumes_from_its_checkpoint()
    {
        // 200 lines of 37 bytes (a 36-character GUID plus newline) make 7,400 bytes, which needs
        // eight 1024-byte parts.
        await using var stub = await StubServer.StartAsync(new StubOptions { PartSize = 1024 });
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-big.txt", string.Concat(Enumerable.Range(0, 200).Select(_ => Guid.NewGuid() + "\n")));
        // FailPutsAfter = 1 lets the first part go up and fails the next, leaving a checkpoint
        // behind.
        var handler = new CountingHandler { FailPutsAfter = 1 };

        var interrupted = await Service(stub, handler, token, dir).UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal("failed", interrupted.Status);
        Assert.Single(Directory.GetFiles(Path.Combine(dir.Path, "checkpoints")));

        handler.FailPutsAfter = int.MaxValue;
        // A new Service on the same dir resumes from the checkpoint.
        var resumed = await Service(stub, handler, token, dir).UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Equal("parsed", resumed.Status);
        // The stub holds one upload, so the resume reused it rather than starting another.
        var upload = Assert.Single(stub.State.Uploads.Values);
        Assert.Equal(resumed.UploadId, upload.Id);
        Assert.True(upload.Transfer.PartCount > 2);
        var puts = handler.Sent.Where(sent => sent.StartsWith("PUT")).ToList();
        // PUTs total the part count and part 1 is sent only once, so no part went up twice; the
        // checkpoint is removed after success.
        Assert.Equal(upload.Transfer.PartCount, puts.Count);
        Assert.Single(puts, put => put.EndsWith("/1"));
        Assert.Empty(Directory.GetFiles(Path.Combine(dir.Path, "checkpoints")));
    }

    [Fact]
    public async Task The_daily_limit_blocks_the_upload_and_a_401_fails_it_without_a_retry()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var service = Service(stub, new CountingHandler(), token, dir);
        // Twenty distinct logs are accepted; the twenty-first is blocked with the daily-limit
        // message.
        for (var i = 0; i < 20; i++)
        {
            var log = dir.Write($"Logs/WoWCombatLog-{i}.txt", "log " + i);
            Assert.Equal("parsed", (await service.UploadFileAsync(log, File.ReadAllBytes(log))).Status);
        }

        var extra = dir.Write("Logs/WoWCombatLog-20.txt", "log 20");
        var blocked = await service.UploadFileAsync(extra, File.ReadAllBytes(extra));
        Assert.Equal(("blocked", QuotaMessages.DailyLimit), (blocked.Status, blocked.Error));

        var handler = new CountingHandler();
        // The stub refuses an unknown token with 401; the upload fails after the single POST with
        // no retry.
        var refused = await Service(stub, handler, "a-token-the-site-never-issued", dir).UploadFileAsync(extra, File.ReadAllBytes(extra));
        Assert.Equal(("failed", "Sign in with Battle.net to continue."), (refused.Status, refused.Error));
        Assert.Equal(["POST /uploads"], handler.Sent);
    }

    [Fact]
    public async Task Missing_session_labels_are_sent_for_uploads_that_had_none()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "unlabelled");
        var service = Service(stub, new CountingHandler(), token, dir);
        var record = await service.UploadFileAsync(log, File.ReadAllBytes(log));
        Assert.Null(record.SessionLabel);

        // The callback gives a label only for this log's path; the return value counts the uploads
        // that received one.
        Assert.Equal(1, await service.AttachMissingLabelsAsync(row => row.SourcePath == log ? "Onyxia" : null));
        Assert.Equal("Onyxia", stub.State.Uploads[record.UploadId!].SessionLabel);
        Assert.Equal("Onyxia", Assert.Single(service.Recent()).SessionLabel);
        // Nothing is missing a label any more, so the second call attaches none.
        Assert.Equal(0, await service.AttachMissingLabelsAsync(_ => "Other"));
    }
}
