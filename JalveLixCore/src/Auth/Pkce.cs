using System.Security.Cryptography;
using System.Text;

namespace JalveLix.Core.Auth;

/// <summary>One <c>code_verifier</c>/<c>code_challenge</c> pair for OAuth PKCE (S256).</summary>
public sealed record PkcePair(string Verifier, string Challenge)
{
    /// <summary>The PKCE challenge method.</summary>
    public const string Method = "S256";
}

/// <summary>
/// PKCE for public clients (RFC 7636): a high-entropy verifier stays on the device, and the server only ever sees
/// SHA256(verifier).
/// </summary>
public static class Pkce
{
    /// <summary>Generates a fresh verifier and its S256 challenge. 32 random bytes encodes to 43 URL-safe chars.</summary>
    public static PkcePair Create(int verifierBytes = 32)
    {
        // The minimum is 32 bytes because base64url of 32 bytes is 43 characters, the shortest
        // verifier FromVerifier accepts.
        ArgumentOutOfRangeException.ThrowIfLessThan(verifierBytes, 32);
        var verifier = RandomUrlToken(verifierBytes);
        return FromVerifier(verifier);
    }

    /// <summary>Computes the challenge for an existing verifier.</summary>
    public static PkcePair FromVerifier(string verifier)
    {
        // Only a lower bound is enforced here. Verifiers from RandomUrlToken are always base64url
        // text.
        if (string.IsNullOrWhiteSpace(verifier) || verifier.Length < 43)
            throw new ArgumentException("The PKCE verifier is too short.", nameof(verifier));
        // ASCII is enough because a generated verifier holds only base64url characters.
        var digest = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        return new PkcePair(verifier, Base64Url.Encode(digest));
    }

    /// <summary>A random URL-safe token from a cryptographic random source.</summary>
    public static string RandomUrlToken(int byteCount)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(byteCount, 1);
        return Base64Url.Encode(RandomNumberGenerator.GetBytes(byteCount));
    }
}

/// <summary>RFC 4648 §5 "base64url": no padding, no <c>+</c>/<c>/</c>, safe inside authorize URLs unencoded.</summary>
public static class Base64Url
{
    public static string Encode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // This restores the padding Encode strips: a length mod 4 of 2 gets "==", 3 gets "=". A
        // remainder of 1 is never valid, and FromBase64String throws.
        padded = (padded.Length % 4) switch { 2 => padded + "==", 3 => padded + "=", _ => padded };
        return Convert.FromBase64String(padded);
    }
}
