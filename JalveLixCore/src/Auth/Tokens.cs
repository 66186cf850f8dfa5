using System.Text.Json;

namespace JalveLix.Core.Auth;

/// <summary>
/// A signed-in user's tokens plus their absolute expiry. The ID token is a JWT carrying the user's claims.
/// </summary>
public sealed class Tokens
{
    /// <summary>The JWT identifying the signed-in user.</summary>
    public required string IdToken { get; init; }
    /// <summary>The access token issued alongside the ID token.</summary>
    public string? AccessToken { get; init; }
    /// <summary>Used to mint a fresh ID/access pair without re-prompting the browser.</summary>
    public string? RefreshToken { get; init; }
    /// <summary>When <see cref="IdToken"/> expires.</summary>
    public DateTimeOffset ExpiresAt { get; init; }

    /// <summary>True once we're within <paramref name="skew"/> of <see cref="ExpiresAt"/> (default 60s safety margin).</summary>
    public bool IsExpired(IClock clock, TimeSpan? skew = null) => clock.UtcNow + (skew ?? TimeSpan.FromSeconds(60)) >= ExpiresAt;

    /// <summary>
    /// Best local display label, derived from the ID token claims in priority order:
    /// preferred_username, then name, then cognito:username. Values containing '@' are skipped so an email is
    /// never shown.
    /// </summary>
    public string? DisplayLabel()
    {
        // A malformed token gives a null payload, so DisplayLabel returns null instead of
        // throwing.
        var payload = ReadJwtPayload(IdToken);
        if (payload is null) return null;
        foreach (var key in new[] { "preferred_username", "name", "cognito:username" })
        {
            // The first acceptable claim wins. A blank value or one containing '@' falls through
            // to the next key.
            if (payload.Value.TryGetProperty(key, out var element) &&
                element.GetString() is var text && !string.IsNullOrWhiteSpace(text) && !text.Contains('@'))
                return text;
        }
        return null;
    }

    /// <summary>Decodes a JWT's payload segment (no signature check — this is only for local display, never authz).</summary>
    public static JsonElement? ReadJwtPayload(string token)
    {
        var parts = token.Split('.');
        // Only the payload segment is read, so a header and payload are enough and the signature
        // segment may be absent.
        if (parts.Length < 2) return null;
        try
        {
            // Invalid base64url or JSON is caught below and yields null.
            var bytes = Base64Url.Decode(parts[1]);
            // Clone so the returned element outlives the disposed document.
            using var document = JsonDocument.Parse(System.Text.Encoding.UTF8.GetString(bytes));
            return document.RootElement.Clone();
        }
        catch { return null; }
    }
}
