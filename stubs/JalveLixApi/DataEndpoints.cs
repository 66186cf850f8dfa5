// A stand-in for the JalveLix site API, for tests and local runs: the addon's auction scans,
// craft observations, character snapshots and the chat loot attached to a log's upload.
using System.Text.Json;

namespace JalveLix.Stubs;

public static class DataEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/ah/scans", (HttpRequest request, StubState state) => ApiEndpoints.Authorized(request, state, user =>
            Results.Json(new { scans = state.Scans.Where(scan => scan.Key.Sub == user.Sub).Select(scan => ScanAnswer(scan.Value.ScanId, scan.Value.Body)) })));

        app.MapPost("/ah/scans", (HttpRequest request, JsonElement body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
        {
            if (Text(body, "dedupeKey") is not { } key || !IsList(body, "items"))
                return StubServer.Error(400, "bad_request", "A scan needs its dedupeKey and items.");
            // The same scan posted again keeps its first receipt.
            if (!state.Scans.TryGetValue((user.Sub, key), out var scan))
            {
                state.Scans[(user.Sub, key)] = scan = (StubState.NewId("scan"), body.Clone());
                state.Receive("/ah/scans", user, body);
            }
            return Results.Json(ScanAnswer(scan.ScanId, scan.Body));
        }));

        app.MapPost("/craft/observations", (HttpRequest request, JsonElement body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
            Keep(state, user, "/craft/observations", body, IsList(body, "recipes") || IsList(body, "recipeItems"), "recipes or recipeItems must be a list.")));

        app.MapPost("/characters", (HttpRequest request, JsonElement body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
            Keep(state, user, "/characters", body, IsList(body, "characters"), "characters must be a list.")));

        app.MapPost("/uploads/{id}/chat", (string id, HttpRequest request, JsonElement body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
            !state.Uploads.TryGetValue(id, out var upload) || upload.Transfer.Owner != user.Sub
                ? StubServer.Error(404, "not_found", "No such upload.")
                : Keep(state, user, "/uploads/" + id + "/chat", body, IsList(body, "lines"), "lines must be a list.")));
    }

    private static IResult Keep(StubState state, StubUser user, string path, JsonElement body, bool valid, string problem)
    {
        if (!valid)
            return StubServer.Error(400, "bad_request", problem);
        state.Receive(path, user, body);
        return Results.Json(new { accepted = true });
    }

    private static object ScanAnswer(string scanId, JsonElement body) => new
    {
        scanId, dedupeKey = Text(body, "dedupeKey"), scannedAtUnix = body.TryGetProperty("scannedAtUnix", out var at) ? at.GetInt64() : 0,
        realm = Text(body, "realm"), faction = Text(body, "faction"), ruleset = Text(body, "ruleset"),
    };

    private static bool IsList(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array;

    private static string? Text(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
}
