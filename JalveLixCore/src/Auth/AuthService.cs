using System.Net.Http;
using System.Text.Json;

namespace JalveLix.Core.Auth;

/// <summary>
/// Signs the user in through the site's Battle.net sign-in (OAuth authorization code with PKCE,
/// answered on a loopback address), keeps the tokens in the token store, and hands out a fresh id
/// token for every API call.
/// </summary>
public sealed class AuthService
{
    private readonly ITokenStore _store;
    private readonly IBrowserLauncher _browser;
    private readonly ILoopbackServer _loopback;
    private readonly HttpClient _http;
    private readonly IClock _clock;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    private readonly SemaphoreSlim _listenerGate = new(1, 1);
    private readonly object _signInGate = new();
    private CancellationTokenSource? _waitingSignIn;

    public AuthService(ITokenStore store, IBrowserLauncher browser, ILoopbackServer loopback, HttpClient http, IClock? clock = null)
    {
        _store = store;
        _browser = browser;
        _loopback = loopback;
        _http = http;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>The signed-in user's tokens, or null when signed out.</summary>
    public Tokens? Current { get; private set; }

    public bool IsSignedIn() => Current is not null;

    /// <summary>Loads the saved tokens; the store answers null when there are none it can read.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        Current = await _store.LoadAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SignInAsync(CancellationToken cancellationToken = default)
    {
        var pkce = Pkce.Create();
        var state = Pkce.RandomUrlToken(16);
        var redirect = new Uri(AppConstants.AuthRedirectUri);
        var query = new QueryString()
            .Add("response_type", "code")
            .Add("client_id", AppConstants.AuthClientId)
            .Add("redirect_uri", redirect.AbsoluteUri)
            .Add("scope", "openid")
            .Add("state", state)
            .Add("code_challenge", pkce.Challenge)
            .Add("code_challenge_method", PkcePair.Method);

        using var listening = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_signInGate)
        {
            // A sign-in whose browser tab was closed still waits on the loopback port: this one ends it.
            _waitingSignIn?.Cancel();
            _waitingSignIn = listening;
        }
        Uri callback;
        try
        {
            // One listener at a time: the one just ended lets go of the port once it has closed.
            await _listenerGate.WaitAsync(listening.Token).ConfigureAwait(false);
            // The listener is up before the browser is sent to the sign-in page.
            var waiting = _loopback.WaitForCallbackAsync(redirect, listening.Token);
            try
            {
                await _browser.OpenAsync(new Uri(_http.BaseAddress!, "/oauth2/authorize?" + query), cancellationToken).ConfigureAwait(false);
                callback = await waiting.ConfigureAwait(false);
            }
            finally
            {
                listening.Cancel();
                await Task.WhenAny(waiting).ConfigureAwait(false);
                _listenerGate.Release();
            }
        }
        finally
        {
            lock (_signInGate)
                if (_waitingSignIn == listening)
                    _waitingSignIn = null;
        }

        var answer = QueryString.FromUri(callback);
        if (answer.Get("error") is { } error)
            throw new InvalidOperationException("Sign-in didn't finish: " + (answer.Get("error_description") ?? error));
        if (answer.Get("state") != state)
            throw new InvalidOperationException("Sign-in didn't finish: the browser's answer was not for this sign-in. Try again.");
        if (string.IsNullOrWhiteSpace(answer.Get("code")))
            throw new InvalidOperationException("Sign-in didn't finish: the site sent no sign-in code. Try again.");

        var tokens = await RequestTokensAsync(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code",
            ["code"] = answer.Get("code")!,
            ["redirect_uri"] = redirect.AbsoluteUri,
            ["code_verifier"] = pkce.Verifier,
            ["client_id"] = AppConstants.AuthClientId,
        }, null, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Sign-in didn't finish: the site refused the sign-in code. Try again.");
        await _store.SaveAsync(tokens, cancellationToken).ConfigureAwait(false);
        Current = tokens;
    }

    /// <summary>
    /// The id token, refreshed first when it has expired. Throws NotSignedInException when signed
    /// out or when the site refuses the refresh.
    /// </summary>
    public async Task<string> GetIdTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = Current ?? throw new NotSignedInException();
        if (!tokens.IsExpired(_clock))
            return tokens.IdToken;

        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed while this one waited.
            tokens = Current ?? throw new NotSignedInException();
            if (!tokens.IsExpired(_clock))
                return tokens.IdToken;
            var refreshed = string.IsNullOrWhiteSpace(tokens.RefreshToken) ? null : await RequestTokensAsync(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = tokens.RefreshToken,
                ["client_id"] = AppConstants.AuthClientId,
            }, tokens.RefreshToken, cancellationToken).ConfigureAwait(false);
            if (refreshed is null)
            {
                Current = null;
                await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
                throw new NotSignedInException();
            }
            await _store.SaveAsync(refreshed, cancellationToken).ConfigureAwait(false);
            Current = refreshed;
            return refreshed.IdToken;
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>Signs out here, and with <paramref name="revokeRemote"/> also ends the session at the site (best effort).</summary>
    public async Task SignOutAsync(bool revokeRemote, CancellationToken cancellationToken = default)
    {
        var refreshToken = Current?.RefreshToken;
        if (revokeRemote && !string.IsNullOrWhiteSpace(refreshToken))
        {
            try
            {
                using var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = refreshToken, ["token_type_hint"] = "refresh_token", ["client_id"] = AppConstants.AuthClientId,
                });
                using var response = await _http.PostAsync("/oauth2/revoke", content, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Best effort: the local sign-out goes ahead.
            }
        }
        Current = null;
        await _store.ClearAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Posts to the token endpoint; null when the site refuses the grant.</summary>
    private async Task<Tokens?> RequestTokensAsync(Dictionary<string, string> form, string? currentRefreshToken, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await _http.PostAsync("/oauth2/token", content, cancellationToken).ConfigureAwait(false);
        if ((int)response.StatusCode is 400 or 401 or 403)
            return null;
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
        var root = document.RootElement;
        string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var idToken = Text("id_token") ?? throw new InvalidOperationException("The sign-in answer held no id token.");
        var lifetime = root.TryGetProperty("expires_in", out var expires) && expires.TryGetInt32(out var seconds) ? seconds : 3600;
        return new Tokens
        {
            IdToken = idToken,
            AccessToken = Text("access_token"),
            RefreshToken = Text("refresh_token") ?? currentRefreshToken,
            ExpiresAt = _clock.UtcNow.AddSeconds(lifetime),
        };
    }
}
