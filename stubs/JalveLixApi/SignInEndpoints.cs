// A stand-in for the JalveLix site's Battle.net sign-in (OAuth 2 authorization code with PKCE),
// for tests and local runs. It does not talk to Battle.net: the user is the login_hint BattleTag,
// or Player#1234 when none is given.
namespace JalveLix.Stubs;

public static class SignInEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/oauth2/authorize", (HttpRequest request, StubState state) =>
        {
            var query = request.Query;
            string? Param(string name) => string.IsNullOrWhiteSpace(query[name]) ? null : query[name].ToString();
            if (Param("redirect_uri") is not { } redirect || !Uri.TryCreate(redirect, UriKind.Absolute, out var target))
                return StubServer.Error(400, "invalid_request", "redirect_uri is missing.");
            var missing = new[] { "client_id", "state", "code_challenge" }.FirstOrDefault(name => Param(name) is null);
            if (missing is null && (Param("code_challenge_method") ?? "S256") != "S256")
                missing = "code_challenge_method";
            if (missing is not null)
                return Results.Redirect(WithQuery(target, ("error", "invalid_request"), ("error_description", missing + " is missing or not supported."), ("state", Param("state"))));
            string code;
            lock (state.Gate)
                code = state.IssueCode(Param("client_id")!, redirect, Param("code_challenge")!, Param("login_hint") ?? "Player#1234");
            return Results.Redirect(WithQuery(target, ("code", code), ("state", Param("state"))));
        });

        app.MapPost("/oauth2/token", async (HttpRequest request, StubState state) =>
        {
            if (!request.HasFormContentType)
                return StubServer.Error(400, "invalid_request", "The token request must be a form.");
            var form = await request.ReadFormAsync();
            lock (state.Gate)
            {
                switch (form["grant_type"].ToString())
                {
                    case "authorization_code":
                        var sub = state.RedeemCode(form["code"].ToString(), form["redirect_uri"], form["client_id"], form["code_verifier"]);
                        return sub is null
                            ? StubServer.Error(400, "invalid_grant", "The sign-in code is not valid.")
                            : Results.Json(state.IssueTokens(sub, form["client_id"].ToString()));
                    case "refresh_token":
                        var refreshToken = form["refresh_token"].ToString();
                        return state.Refresh(refreshToken) is { } grant
                            ? Results.Json(state.IssueTokens(grant.Sub, grant.ClientId, refreshToken))
                            : StubServer.Error(400, "invalid_grant", "The session has ended. Sign in again.");
                    default:
                        return StubServer.Error(400, "unsupported_grant_type", "Only authorization_code and refresh_token are supported.");
                }
            }
        });

        app.MapPost("/oauth2/revoke", async (HttpRequest request, StubState state) =>
        {
            if (!request.HasFormContentType)
                return StubServer.Error(400, "invalid_request", "The revoke request must be a form.");
            var form = await request.ReadFormAsync();
            lock (state.Gate)
                state.Revoke(form["token"].ToString());
            return Results.Ok();
        });
    }

    private static string WithQuery(Uri target, params (string Key, string? Value)[] pairs)
    {
        var extra = string.Join("&", pairs.Where(pair => pair.Value is not null)
            .Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value!)));
        var builder = new UriBuilder(target);
        builder.Query = string.IsNullOrEmpty(builder.Query) ? extra : builder.Query.TrimStart('?') + "&" + extra;
        return builder.Uri.AbsoluteUri;
    }
}
