/*
 * Checks that AddonAutoUpdate installs a newer addon from an HTTP feed only when its download
 * passes the check, and otherwise keeps the bundled one. The bundled addon is copied, its toc
 * version is raised, and the stub serves the copy as the feed's addon. Each SyncWith call uses its
 * own game root and stage folder under the given name, so the cases share no installs or staging.
 */
using JalveLix.Core.Addon;
using JalveLix.Core.Settings;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class AddonFeedTests
{
    [Fact]
    public async Task A_verified_newer_feed_addon_is_installed_and_a_tampered_one_falls_back_to_the_bundled_addon()
    {
        using var dir = new TempDir();
        var bundled = AddonInstaller.FindBundledAddon()!;
        var published = Path.Combine(dir.Path, "published");
        AddonInstaller.CopyAddonFiles(bundled, published);
        // Raises the copy's toc version from the bundled 0.1.16 to 0.2.0 so the feed addon counts
        // as newer.
        File.WriteAllText(Path.Combine(published, "DalsaVik.toc"), File.ReadAllText(Path.Combine(published, "DalsaVik.toc")).Replace("0.1.16", "0.2.0"));
        await using var stub = await StubServer.StartAsync(new StubOptions { AddonFolder = published });
        var latest = new Uri(stub.Address, "/download/addon/latest.json").AbsoluteUri;

        AddonStatus SyncWith(HttpMessageHandler handler, string name, bool running = false, bool allowDownload = true)
        {
            var gameRoot = Path.Combine(dir.Path, name, "_forever_");
            Directory.CreateDirectory(Path.Combine(gameRoot, "Logs"));
            var settings = new AppSettings { ExtraFolders = [Path.Combine(gameRoot, "Logs")] };
            var feed = new HttpAddonFeed(new HttpClient(handler), latest);
            // Sync returns one status per game root found through the settings; there is one root
            // here, hence Assert.Single.
            return Assert.Single(new AddonAutoUpdate(bundled, Path.Combine(dir.Path, name, "stage"), () => running, feed: feed).Sync(settings, allowDownload));
        }

        Assert.Equal("0.2.0", SyncWith(new HttpClientHandler(), "verified").InstalledVersion);
        // TamperingHandler spoils the zip, so the feed copy is rejected and the bundled 0.1.16 is
        // installed instead.
        Assert.Equal("0.1.16", SyncWith(new TamperingHandler(), "tampered").InstalledVersion);

        // A newer feed addon staged while the game runs is neither replaced nor overwritten by the bundled one.
        Assert.Equal("staged", SyncWith(new HttpClientHandler(), "staged", running: true).Action);
        // With downloads off and the game still running, the same root still reports the staged
        // feed version.
        Assert.Equal("0.2.0", SyncWith(new HttpClientHandler(), "staged", running: true, allowDownload: false).StagedVersion);
        // Once the game is closed, the staged 0.2.0 is installed rather than the bundled 0.1.16,
        // even without a download.
        Assert.Equal("0.2.0", SyncWith(new HttpClientHandler(), "staged", allowDownload: false).InstalledVersion);
    }

    /// <summary>Changes one byte of every zip it downloads, as a broken or altered download would.</summary>
    private sealed class TamperingHandler() : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            // Only zip downloads are altered; the latest.json manifest passes through unchanged.
            if (!request.RequestUri!.AbsolutePath.EndsWith(".zip"))
                return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            // XOR with 0xff flips every bit of the last byte.
            bytes[^1] ^= 0xff;
            response.Content = new ByteArrayContent(bytes);
            return response;
        }
    }
}
