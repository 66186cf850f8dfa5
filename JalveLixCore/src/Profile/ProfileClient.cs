namespace JalveLix.Core.Profile;

using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// <c>GET /me</c> + <c>PUT /me</c>: the user's display identity, and the
/// <c>shareEconomy</c> switch that <see cref="SetShareEconomyAsync"/> sets.
/// </summary>
public sealed class ProfileClient
{
    private readonly HttpClient _http;
    private readonly Func<CancellationToken, Task<string>> _idToken;

    public ProfileClient(HttpClient http, Func<CancellationToken, Task<string>> idToken)
    {
        _http = http;
        _idToken = idToken;
    }

    /// <summary>
    /// 2xx → profile fields (each null when absent); failure → an all-null profile (the
    /// tray then keeps its placeholder).
    /// </summary>
    public async Task<UserProfile> GetAsync(CancellationToken cancellationToken = default)
    {
        // A token is requested on every call. Errors from the token delegate propagate to the
        // caller.
        var token = await _idToken(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Get, "/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The relative "/me" needs the HttpClient's BaseAddress to be set. Transport errors and
        // cancellation propagate; only a non-2xx status maps to an empty profile.
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return new UserProfile();

        // An empty 2xx body counts as "{}" and gives an all-null profile. Malformed JSON throws.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
        var root = document.RootElement;
        return new UserProfile
        {
            DisplayName = Read(root, "displayName"),
            BattleTag = Read(root, "battleTag"),
            // Null unless the server sends a boolean.
            ShareEconomy = root.TryGetProperty("shareEconomy", out var s)
                           && s.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? s.GetBoolean()
                : null,
        };
    }

    /// <summary>
    /// <c>PUT /me</c> with <c>{ "shareEconomy": bool }</c> — the per-user switch for
    /// economy collection. Returns whether the server acknowledged.
    /// </summary>
    public async Task<bool> SetShareEconomyAsync(bool share, CancellationToken cancellationToken = default)
    {
        var token = await _idToken(cancellationToken).ConfigureAwait(false);
        using var request = new HttpRequestMessage(HttpMethod.Put, "/me")
        {
            Content = new StringContent(
                JsonSerializer.Serialize(new { shareEconomy = share }),
                Encoding.UTF8,
                "application/json"),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // Any non-2xx status returns false. Exceptions from the token or the send propagate rather
        // than returning false.
        return response.IsSuccessStatusCode;
    }

    /// <summary>A property value, or null when missing/empty/email-shaped, so the client
    /// never renders an email address.</summary>
    private static string? Read(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var v)) return null;
        // A JSON null reads as null. A number, boolean, object or array throws here.
        var text = v.GetString();
        return string.IsNullOrWhiteSpace(text) || text!.Contains('@') ? null : text;
    }
}
