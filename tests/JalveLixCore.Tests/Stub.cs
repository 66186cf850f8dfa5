/*
 * These helpers are shared across the suite. Client builds an HttpClient aimed at a running stub
 * server. SignInAsync walks the stub's OAuth authorization-code flow with PKCE to obtain an id
 * token. CountingHandler records requests and can make PUTs throw after a set count, which the
 * video resume test uses to cut an upload short.
 */
using System.Text.Json;
using System.Web;
using JalveLix.Core.Auth;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

/// <summary>Helpers for tests that run against the stand-in server of stubs/.</summary>
public static class Stub
{
    /// <summary>
    /// A handler can be passed to change redirects or count requests; the HttpClient disposes it
    /// along with itself.
    /// </summary>
    public static HttpClient Client(RunningStub stub, HttpMessageHandler? handler = null) =>
        new(handler ?? new HttpClientHandler()) { BaseAddress = stub.Address };

    /// <summary>Signs in with plain HTTP calls, as a browser and the app would, and returns the id token.</summary>
    public static async Task<string> SignInAsync(RunningStub stub, string battleTag = "Tester#1111")
    {
        // Redirects are not followed, so the Location header of the authorize reply, which carries
        // the code, can be read directly.
        using var http = Client(stub, new HttpClientHandler { AllowAutoRedirect = false });
        // The challenge goes to authorize and the verifier to token, and the server must find that
        // they pair under S256.
        var pkce = Pkce.Create();
        const string redirect = "http://127.0.0.1:1/callback";
        using var authorize = await http.GetAsync("/oauth2/authorize?response_type=code&client_id=tests&state=s1&code_challenge_method=S256"
            + "&redirect_uri=" + Uri.EscapeDataString(redirect) + "&code_challenge=" + pkce.Challenge + "&login_hint=" + Uri.EscapeDataString(battleTag));
        var code = HttpUtility.ParseQueryString(authorize.Headers.Location!.Query)["code"]!;
        using var token = await http.PostAsync("/oauth2/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = redirect, ["client_id"] = "tests", ["code_verifier"] = pkce.Verifier,
        }));
        // EnsureSuccessStatusCode throws on a non-2xx reply, so a failed exchange ends the test
        // here.
        using var document = JsonDocument.Parse(await token.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
        return document.RootElement.GetProperty("id_token").GetString()!;
    }
}

/// <summary>Counts the requests that pass, and can make PUTs fail as a dropped connection would.</summary>
public sealed class CountingHandler() : DelegatingHandler(new HttpClientHandler())
{
    public List<string> Sent { get; } = new();
    /// <summary>
    /// int.MaxValue means PUTs never fail; a value of 1 lets the first PUT through and fails the
    /// second.
    /// </summary>
    public int FailPutsAfter { get; set; } = int.MaxValue;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The lock guards Sent against requests arriving from several threads at once.
        lock (Sent)
        {
            // A failing PUT throws before it is recorded, so Sent lists only requests passed on to
            // the inner handler.
            if (request.Method == HttpMethod.Put && Sent.Count(sent => sent.StartsWith("PUT")) >= FailPutsAfter)
                throw new HttpRequestException("The connection dropped.");
            Sent.Add(request.Method + " " + request.RequestUri!.AbsolutePath);
        }
        // The inner HttpClientHandler makes counted requests really reach the server.
        return base.SendAsync(request, cancellationToken);
    }
}
