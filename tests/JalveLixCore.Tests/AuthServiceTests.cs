/*
 * Tests AuthService sign-in, token refresh, sign-out and failure handling against the stub server,
 * with HttpListenerLoopbackServer receiving the callback. Browser follows the authorize URL with
 * an HttpClient and can forge or drop one query parameter or leave a page unanswered; this drives
 * the failure and cancel cases. MemoryTokenStore exposes what AuthService saved or cleared, and
 * Clock lets a test move time forward to force a refresh.
 */
using System.Web;
using JalveLix.Core.Auth;
using JalveLix.Core.Profile;
using JalveLix.Core.Upload;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

/// <summary>
/// Sign-in through the stand-in with the project's loopback listener. The tests share the fixed
/// loopback address, so they stay in this one class and run one at a time.
/// </summary>
public class AuthServiceTests
{
    [Fact]
    public async Task Signs_in_and_calls_the_api_with_the_id_token()
    {
        await using var stub = await StubServer.StartAsync();
        var store = new MemoryTokenStore();
        var auth = new AuthService(store, new Browser(), new HttpListenerLoopbackServer(), Stub.Client(stub));
        // Loading from an empty store leaves the user signed out.
        await auth.LoadAsync();
        Assert.False(auth.IsSignedIn());

        await auth.SignInAsync();

        Assert.True(auth.IsSignedIn());
        Assert.Equal("Player#1234", auth.Current!.DisplayLabel());
        // The tokens saved to the store are the same object as Current.
        Assert.Same(auth.Current, store.Saved);
        // ProfileClient takes auth.GetIdTokenAsync as its token source, so the call goes out with
        // the signed-in id token.
        var profile = await new ProfileClient(Stub.Client(stub), auth.GetIdTokenAsync).GetAsync();
        Assert.Equal("Player#1234", profile.BattleTag);
    }

    [Fact]
    public async Task An_expired_token_is_refreshed_and_a_revoked_session_is_signed_out()
    {
        await using var stub = await StubServer.StartAsync();
        var clock = new Clock();
        var auth = new AuthService(new MemoryTokenStore(), new Browser(), new HttpListenerLoopbackServer(), Stub.Client(stub), clock);
        await auth.SignInAsync();
        var first = auth.Current!;

        // Two hours on, the stored id token counts as expired, so GetIdTokenAsync fetches a new
        // one while the refresh token stays the same.
        clock.UtcNow += TimeSpan.FromHours(2);
        var refreshed = await auth.GetIdTokenAsync();
        Assert.NotEqual(first.IdToken, refreshed);
        Assert.Equal(first.RefreshToken, auth.Current!.RefreshToken);
        Assert.Equal("Player", (await new ProfileClient(Stub.Client(stub), _ => Task.FromResult(refreshed)).GetAsync()).DisplayName);

        // revokeRemote also ends the session on the site, which the stale-session case below
        // depends on.
        await auth.SignOutAsync(revokeRemote: true);
        Assert.False(auth.IsSignedIn());
        await Assert.ThrowsAsync<NotSignedInException>(() => auth.GetIdTokenAsync());

        // The old session, loaded again, cannot be refreshed any more.
        var stale = new MemoryTokenStore { Saved = first };
        var again = new AuthService(stale, new Browser(), new HttpListenerLoopbackServer(), Stub.Client(stub), clock);
        await again.LoadAsync();
        // The failed refresh surfaces as NotSignedInException, signs the user out and clears the
        // stored tokens.
        await Assert.ThrowsAsync<NotSignedInException>(() => again.GetIdTokenAsync());
        Assert.False(again.IsSignedIn());
        Assert.Null(stale.Saved);
    }

    [Fact]
    public async Task A_new_sign_in_ends_one_whose_browser_was_closed()
    {
        await using var stub = await StubServer.StartAsync();
        var auth = new AuthService(new MemoryTokenStore(), new Browser { CloseNext = true }, new HttpListenerLoopbackServer(), Stub.Client(stub));

        // Not awaited: with CloseNext set, this sign-in's page is never answered, and the second
        // sign-in must cancel it.
        var abandoned = auth.SignInAsync();
        await auth.SignInAsync();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => abandoned);
        Assert.True(auth.IsSignedIn());
    }

    [Theory]
    [InlineData("state")]
    [InlineData("code_challenge")]
    public async Task A_callback_with_a_wrong_state_or_an_error_leaves_the_user_signed_out(string spoiled)
    {
        await using var stub = await StubServer.StartAsync();
        var auth = new AuthService(new MemoryTokenStore(), new Browser(spoiled), new HttpListenerLoopbackServer(), Stub.Client(stub));

        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => auth.SignInAsync());
        Assert.StartsWith("Sign-in didn't finish", failure.Message);
        Assert.False(auth.IsSignedIn());
    }

    [Fact]
    public async Task A_signed_out_upload_is_blocked_with_the_sign_in_message()
    {
        await using var stub = await StubServer.StartAsync();
        var auth = new AuthService(new MemoryTokenStore(), new Browser(), new HttpListenerLoopbackServer(), Stub.Client(stub));
        await auth.LoadAsync();
        // Signed out, the token source throws NotSignedInException; UploadService turns it into a
        // blocked record with that message, and nothing reaches the stub.
        var service = new UploadService(new UploadApiClient(Stub.Client(stub), auth.GetIdTokenAsync), new MemoryUploadHistory());

        var record = await service.UploadFileAsync("WoWCombatLog.txt", "log"u8.ToArray());

        Assert.Equal(("blocked", new NotSignedInException().Message), (record.Status, record.Error));
        Assert.Empty(stub.State.Uploads);
    }

    /// <summary>Follows the authorize URL with an HttpClient, as a browser would; can spoil one parameter first.</summary>
    private sealed class Browser(string? spoil = null) : IBrowserLauncher
    {
        /// <summary>Leaves the next sign-in page unanswered, as when the user closes the tab.</summary>
        public bool CloseNext { get; set; }

        public async Task OpenAsync(Uri url, CancellationToken cancellationToken = default)
        {
            // The flag is consumed, so only the next page is left unanswered.
            if (CloseNext)
            {
                CloseNext = false;
                return;
            }
            // The query is parsed, changed and rebuilt: "state" gets a forged value, any other
            // name is removed.
            var query = HttpUtility.ParseQueryString(url.Query);
            if (spoil == "state")
                query["state"] = "forged";
            else if (spoil is not null)
                query.Remove(spoil);
            using var browser = new HttpClient();
            // A plain GET of the rebuilt URL is the whole browser visit; the body is discarded.
            await browser.GetStringAsync(new UriBuilder(url) { Query = query.ToString() }.Uri, cancellationToken);
        }
    }

    private sealed class MemoryTokenStore : ITokenStore
    {
        public Tokens? Saved { get; set; }

        /// <summary>
        /// Task.FromResult(Saved = tokens) assigns and completes in one expression.
        /// </summary>
        public Task SaveAsync(Tokens tokens, CancellationToken cancellationToken = default) => Task.FromResult(Saved = tokens);

        public Task<Tokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Saved);

        public Task ClearAsync(CancellationToken cancellationToken = default) => Task.FromResult(Saved = null);
    }

    private sealed class Clock : IClock
    {
        /// <summary>
        /// Starts at the real current time; tests move it by setting the property.
        /// </summary>
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }
}
