/*
 * Pure rules of the core library are checked here without a server: retries and their delays,
 * quota texts, history loading, token expiry, verified zip extraction, game roots and versions,
 * and auto-update timing. Fake delay and clock types make the timing exact and instant. The Zip
 * helper uses fixed entry timestamps, so the same list of entries always yields the same bytes and
 * the same hash.
 */
using System.IO.Compression;
using System.Text;
using JalveLix.Core.Addon;
using JalveLix.Core.Auth;
using JalveLix.Core.Update;
using JalveLix.Core.Upload;

namespace JalveLix.Core.Tests;

/// <summary>The rules that the upload, sign-in, addon and update jobs rest on.</summary>
public class RulesTests
{
    [Fact]
    public async Task Retry_policy_retries_only_transient_failures_with_doubling_delays()
    {
        var delay = new RecordingDelay();
        // With three attempts, the delays expected between them are 200 ms and then 400 ms.
        var policy = new RetryPolicy(delay, attempts: 3);
        var calls = 0;

        // The lambda throws a 503 on calls 1 and 2 and returns on call 3, so two retries happen
        // and two delays are recorded.
        Assert.Equal("done", await policy.RunAsync(_ => ++calls < 3 ? throw new ApiException(503, "busy", "Try later.") : Task.FromResult("done"), default));
        Assert.Equal([TimeSpan.FromMilliseconds(200), TimeSpan.FromMilliseconds(400)], delay.Seen);

        calls = 0;
        // A 409 is not retried: the exception escapes after a single call.
        await Assert.ThrowsAsync<ApiException>(() => policy.RunAsync<string>(_ => { calls++; throw new ApiException(409, "conflict", "No."); }, default));
        Assert.Equal(1, calls);
        calls = 0;
        // A connection failure counts as transient, so all three attempts run before the
        // HttpRequestException escapes.
        await Assert.ThrowsAsync<HttpRequestException>(() => policy.RunAsync<string>(_ => { calls++; throw new HttpRequestException("Down."); }, default));
        Assert.Equal(3, calls);
    }

    [Theory]
    [InlineData(400, "File is larger than 2GB.", QuotaMessages.SizeLimit)]
    [InlineData(400, "Video exceeds 8 GB.", QuotaMessages.VodSizeLimit)]
    [InlineData(400, "The stored VOD limit is reached.", QuotaMessages.VodStoredLimit)]
    [InlineData(429, "VOD limit of 3 per day reached.", QuotaMessages.VodDailyLimit)]
    [InlineData(500, "Internal error.", "")]
    public void Quota_answers_map_to_their_user_facing_text(int status, string text, string expected)
    {
        // TryExplain returns true exactly when a text is expected; the 500 case expects false and
        // an empty message.
        Assert.Equal(expected.Length > 0, QuotaMessages.TryExplain(new ApiException(status, "error", text), out var message));
        Assert.Equal(expected, message);
    }

    [Fact]
    public void Upload_history_reads_the_older_list_format_and_survives_a_corrupt_file()
    {
        using var dir = new TempDir();
        // A bare JSON array of records is the older list format; the corrupt case below is a
        // truncated object with a Records array.
        var path = dir.Write("history.json", "[{\"SourcePath\":\"C:/Logs/a.txt\",\"SourceHash\":\"h1\",\"UploadId\":\"up-1\",\"Status\":\"parsed\",\"UpdatedAt\":\"2026-11-18T21:00:00+00:00\"}]");

        var history = new JsonUploadHistory(path);
        Assert.True(history.HasHash("h1"));
        Assert.Equal("up-1", history.FindByPath("C:/Logs/a.txt")!.UploadId);
        history.Add(new UploadRecord { SourcePath = "C:/Logs/b.txt", SourceHash = "h2", UploadId = "up-2", Status = "parsed", UpdatedAt = DateTimeOffset.UtcNow });
        // A second instance on the same path sees both records, so Add has written to disk.
        Assert.Equal(2, new JsonUploadHistory(path).List().Count);

        // A truncated file yields an empty list instead of throwing.
        Assert.Empty(new JsonUploadHistory(dir.Write("broken.json", "{ \"Records\": [")).List());
    }

    [Fact]
    public void Tokens_count_as_expired_a_minute_early_and_never_show_an_email_as_the_label()
    {
        var now = DateTimeOffset.Parse("2026-11-18T21:00:00Z");
        var payload = Base64Url.Encode(Encoding.UTF8.GetBytes("{\"preferred_username\":\"me@example.com\",\"name\":\"Tester\"}"));
        var tokens = new Tokens { IdToken = "header." + payload + ".signature", ExpiresAt = now.AddSeconds(90) };

        Assert.False(tokens.IsExpired(new Clock(now)));
        // At 31 seconds, 59 of the 90 remain, which is under the one-minute margin, so the token
        // counts as expired. At 0 seconds 90 remain and it does not.
        Assert.True(tokens.IsExpired(new Clock(now.AddSeconds(31))));
        // The label comes from the name claim; preferred_username holds an email and is not used.
        Assert.Equal("Tester", tokens.DisplayLabel());
        // A value without JWT segments gives no label instead of throwing.
        Assert.Null(new Tokens { IdToken = "not-a-jwt" }.DisplayLabel());
    }

    [Fact]
    public void A_feed_zip_is_extracted_only_when_its_hash_matches_and_only_its_addon_files()
    {
        using var dir = new TempDir();
        var zip = Zip("DalsaVik/DalsaVik.toc", "DalsaVik/DalsaVik.lua", "DalsaVik/readme.txt", "Other/Other.lua");
        var target = Path.Combine(dir.Path, "feed");

        // Without the zip's own SHA-256, extraction throws and leaves no target folder behind.
        Assert.Throws<InvalidOperationException>(() => AddonHash.ExtractVerifiedZip(zip, new string('0', 64), target));
        Assert.False(Directory.Exists(target));
        // The hash is accepted in upper case. Only DalsaVik.lua and DalsaVik.toc land, flat in the
        // target, and readme.txt and the Other folder are left out.
        AddonHash.ExtractVerifiedZip(zip, AddonHash.Sha256Hex(zip).ToUpperInvariant(), target);
        Assert.Equal(["DalsaVik.lua", "DalsaVik.toc"], Directory.GetFiles(target).Select(Path.GetFileName).Order());

        var unsafeZip = Zip("DalsaVik/DalsaVik.toc", "DalsaVik/../../escape.lua");
        // An entry that climbs out with '..' makes extraction throw even though the hash matches.
        Assert.Throws<InvalidOperationException>(() => AddonHash.ExtractVerifiedZip(unsafeZip, AddonHash.Sha256Hex(unsafeZip), Path.Combine(dir.Path, "unsafe")));
        // An addon with no .toc is rejected. Zip is called twice here, and both calls give the
        // same bytes because the entry times are fixed.
        Assert.Throws<InvalidOperationException>(() => AddonHash.ExtractVerifiedZip(Zip("DalsaVik/DalsaVik.lua"), AddonHash.Sha256Hex(Zip("DalsaVik/DalsaVik.lua")), Path.Combine(dir.Path, "no-toc")));
    }

    [Fact]
    public void Game_roots_come_from_log_folders_and_config_files_and_versions_compare_by_number()
    {
        // The root is found from its Logs folder with a trailing separator, from Interface\AddOns,
        // and from the root itself; blank input gives null.
        Assert.Equal(@"D:\Games\WoW\_forever_", AddonInstaller.TryGameRootFromLogFolder(@"D:\Games\WoW\_forever_\Logs\"));
        Assert.Equal(@"D:\Games\WoW\_forever_", AddonInstaller.TryGameRootFromLogFolder(@"D:\Games\WoW\_forever_\Interface\AddOns"));
        Assert.Equal(@"D:\Games\WoW\_forever_", AddonInstaller.TryGameRootFromLogFolder(@"D:\Games\WoW\_forever_"));
        Assert.Null(AddonInstaller.TryGameRootFromLogFolder(" "));
        // Of the two JSON values, only the one naming Wow.exe yields a path, which is its folder;
        // the value with '..' gives none.
        Assert.Equal([@"C:\Games\World of Warcraft\_forever_"],
            GameInstallLocator.ExtractForeverInstallPaths("{\"path\":\"C:\\\\Games\\\\World of Warcraft\\\\_forever_\\\\Wow.exe\",\"up\":\"C:\\\\..\\\\_forever_\"}"));

        // Parts compare as numbers, so 16 beats 9, where string order would put 9 first.
        Assert.True(AddonInstaller.CompareVersions("0.1.16", "0.1.9") > 0);
        // The expected result treats a missing third part and a '-beta' suffix as equal to 0.2.
        Assert.Equal(0, AddonInstaller.CompareVersions("0.2", "0.2.0-beta"));
    }

    [Fact]
    public void Updates_are_checked_after_the_launch_delay_then_each_interval_and_applied_only_when_idle()
    {
        var start = DateTimeOffset.Parse("2026-11-18T10:00:00Z");
        var scheduler = new AutoUpdateScheduler(TimeSpan.FromSeconds(45), TimeSpan.FromHours(4), start);

        Assert.False(scheduler.ShouldCheck(start.AddSeconds(44)));
        Assert.True(scheduler.ShouldCheck(start.AddSeconds(45)));
        // An attempt at one minute moves the next check to one minute plus 4 hours, not start plus
        // 4 hours.
        scheduler.MarkAttempt(start.AddMinutes(1));
        Assert.False(scheduler.ShouldCheck(start.AddMinutes(1).AddHours(4).AddSeconds(-1)));
        Assert.True(scheduler.ShouldCheck(start.AddMinutes(1).AddHours(4)));

        // All flags false allows applying; setting the second flag or analysisInFlight blocks it.
        Assert.True(AutoUpdateGate.CanApply(false, false, false));
        Assert.False(AutoUpdateGate.CanApply(false, true, false));
        Assert.False(AutoUpdateGate.CanApply(false, false, false, analysisInFlight: true));
    }

    private static byte[] Zip(params string[] entries)
    {
        using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive's disposal writes the central
        // directory, so ToArray must come after this block.
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var name in entries)
            {
                var entry = zip.CreateEntry(name);
                // A fixed time makes two builds of one entry list byte-identical, which the hash
                // checks depend on.
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(Encoding.UTF8.GetBytes("-- " + name));
            }
        return output.ToArray();
    }

    /// <summary>
    /// Records each requested delay and completes at once, so retry tests never wait.
    /// </summary>
    private sealed class RecordingDelay : IDelay
    {
        public List<TimeSpan> Seen { get; } = new();

        public Task Delay(TimeSpan duration, CancellationToken cancellationToken)
        {
            Seen.Add(duration);
            return Task.CompletedTask;
        }
    }

    private sealed record Clock(DateTimeOffset UtcNow) : IClock;
}
