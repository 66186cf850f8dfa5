/*
 * An upload history is seeded with a log's hash, and UploadService then runs with a handler that
 * counts and fails every request. The log, both as text and gzipped under a .gz name, is expected
 * to come back as a skipped duplicate with no request sent.
 */
using JalveLix.Core.Upload;

namespace JalveLix.Core.Tests;

public class UploadLedgerTests
{
    [Fact]
    public async Task A_log_already_in_the_ledger_is_skipped_after_a_reload_with_no_request()
    {
        using var dir = new TempDir();
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        var bytes = File.ReadAllBytes(log);
        var historyPath = Path.Combine(dir.Path, "history.json");
        // The record stores the hash of the plain text; the gzipped copy below must match that
        // same hash.
        new JsonUploadHistory(historyPath).Add(new UploadRecord
        {
            SourcePath = log, SourceHash = ContentHasher.Sha256OfLog(bytes), UploadId = "up-1", Status = "parsed", UpdatedAt = DateTimeOffset.UtcNow,
        });

        var handler = new CountingHandler();
        // A fresh history on the same path, so the skip depends on what was written to disk.
        var service = new UploadService(
            new UploadApiClient(new HttpClient(handler) { BaseAddress = new Uri("http://127.0.0.1:9") }, _ => Task.FromResult("token")),
            new JsonUploadHistory(historyPath));

        var again = await service.UploadFileAsync(log, bytes);
        Assert.True(again.SkippedDuplicate);
        // The site link is built from the stored UploadId.
        Assert.Equal("https://jalvelix.com/uploads/up-1", again.SiteUrl);

        // The same log, found already gzipped under another name, hashes like its text.
        var packed = GzipPacker.Pack(log, bytes);
        Assert.Equal(("WoWCombatLog-111826_210000.txt", "gzip"), (packed.Filename, packed.ContentEncoding));
        var gzipped = await service.UploadFileAsync(log + ".gz", packed.Data);
        Assert.True(gzipped.SkippedDuplicate);
        // The .gz copy is skipped too, but no UploadId is returned for it.
        Assert.Null(gzipped.UploadId);
        // Zero calls shows that both skips happened before any request.
        Assert.Equal(0, handler.Calls);
    }

    /// <summary>
    /// Being nested, it hides the public CountingHandler from Stub.cs inside this class, and it
    /// fails every request.
    /// </summary>
    private sealed class CountingHandler : HttpMessageHandler
    {
        public int Calls;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Calls);
            throw new HttpRequestException("no request may be sent");
        }
    }
}
