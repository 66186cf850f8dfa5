using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalveLix.Core.Auth;

/// <summary>
/// A multimap of query parameters in OAuth's <c>key=value&amp;key=value</c> form.
/// </summary>
internal sealed class QueryString
{
    /// <summary>
    /// A list keeps insertion order and allows repeated keys, and ToString emits pairs in that
    /// order.
    /// </summary>
    private readonly List<KeyValuePair<string, string>> _pairs = new();

    public QueryString() { }

    /// <summary>Append semantics: every call adds a new pairing, so a key may legitimately repeat.</summary>
    public QueryString Add(string key, string value)
    {
        _pairs.Add(new KeyValuePair<string, string>(key, value));
        return this;
    }

    /// <summary>First matching value for <paramref name="key"/>, or <c>null</c> if absent.</summary>
    public string? Get(string key)
    {
        // This is an ordinal, case-sensitive match. When a key repeats, only its first value is
        // returned.
        foreach (var pair in _pairs) if (string.Equals(pair.Key, key, StringComparison.Ordinal)) return pair.Value;
        return null;
    }

    /// <summary>Parses a URL's query string back into a <see cref="QueryString"/>.</summary>
    public static QueryString FromUri(Uri uri)
    {
        var result = new QueryString();
        var raw = uri.Query.TrimStart('?');
        if (string.IsNullOrEmpty(raw)) return result;
        foreach (var part in raw.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting happens at the first '=', so a value may contain '=': "x=a=b" gives key
            // "x" and value "a=b".
            var eq = part.IndexOf('=');
            // A bare token with no '=' becomes a key with an empty value rather than being
            // dropped.
            if (eq < 0) { result.Add(Uri.UnescapeDataString(part.Replace('+', ' ')), ""); continue; }
            // '+' is turned into a space before unescaping, so a literal plus must arrive as %2B.
            // For example, "a+b%2Bc" decodes to "a b+c".
            var key = Uri.UnescapeDataString(part[..eq].Replace('+', ' '));
            var value = Uri.UnescapeDataString(part[(eq + 1)..].Replace('+', ' '));
            result.Add(key, value);
        }
        return result;
    }

    /// <summary>
    /// Spaces are escaped as %20 here, and FromUri reads %20 or '+' back as a space.
    /// </summary>
    public override string ToString() => string.Join(
        "&", _pairs.Select(pair => $"{Uri.EscapeDataString(pair.Key)}={Uri.EscapeDataString(pair.Value)}"));
}

/// <summary>
/// Catches the sign-in redirect on a loopback listener. Answers the browser with a short HTML page saying whether
/// sign-in finished, and returns the URL the browser was redirected to.
/// </summary>
public sealed class HttpListenerLoopbackServer : ILoopbackServer
{
    public async Task<Uri> WaitForCallbackAsync(Uri redirectUri, CancellationToken cancellationToken = default)
    {
        // Prefix is scheme://authority/ — HttpListener requires the trailing slash and can't host a full URI path,
        // so we listen on the authority and let it match whatever path the redirect comes back to.
        var prefix = $"{redirectUri.Scheme}://{redirectUri.Authority}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        try
        {
            using var registration = cancellationToken.Register(() =>
            {
                // Cancellation can fire after the listener is disposed at the end of the method,
                // hence the ObjectDisposedException catch.
                try { listener.Stop(); } catch (ObjectDisposedException) { }
            });
            // Blocks until a request arrives OR cancellation stops the listener, which makes GetContextAsync throw.
            var context = await listener.GetContextAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            // The fallback redirectUri carries none of the callback's query parameters.
            var requestUrl = context.Request.Url ?? redirectUri;

            // The page reflects only whether "code" is present and "error" absent. The caller
            // still reads the result from the returned URL.
            var html = string.IsNullOrEmpty(context.Request.QueryString["error"]) && !string.IsNullOrEmpty(context.Request.QueryString["code"])
                ? "<!doctype html><html><body style='background:#0b1020;color:#e8edf7;font-family:Segoe UI,sans-serif;padding:2rem'>" +
                  "<h1>Signed in</h1><p>You can close this window and return to JalveLix.</p></body></html>"
                : "<!doctype html><html><body style='background:#0b1020;color:#e8edf7;font-family:Segoe UI,sans-serif;padding:2rem'>" +
                  "<h1>Sign-in didn't finish</h1><p>You can close this window and try again from the app.</p></body></html>";
            var bytes = Encoding.UTF8.GetBytes(html);
            context.Response.StatusCode = 200;
            context.Response.ContentType = "text/html; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            context.Response.Close();
            return requestUrl;
        }
        finally
        {
            // Stop may run twice, once from cancellation and once here. Any exception is swallowed
            // so it can't replace the result or the original exception.
            try { listener.Stop(); } catch { }
        }
    }
}
