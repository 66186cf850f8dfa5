// A stand-in for the JalveLix site API, for tests and local runs: combat-log uploads, the
// library, the profile, the addon's data and the addon feed, as the desktop app's clients call them.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalveLix.Stubs;

public static class ApiEndpoints
{
    public const int DailyUploads = 20;
    public const long MaxLogBytes = 2L * 1024 * 1024 * 1024;

    public sealed record CreateUploadBody(string? Filename, long Size, string? ContentType, string? ContentEncoding, string? ContentHash, string? SessionLabel);
    public sealed record PartEtag(int PartNumber, string? Etag);
    public sealed record CompleteBody(List<PartEtag>? Parts);
    public sealed record LabelBody(string? Label);

    public static void Map(WebApplication app)
    {
        app.MapPost("/uploads", (HttpRequest request, CreateUploadBody body, StubState state) => Authorized(request, state, user =>
        {
            if (string.IsNullOrWhiteSpace(body.Filename) || body.Size <= 0 || string.IsNullOrWhiteSpace(body.ContentType))
                return StubServer.Error(400, "bad_request", "filename, size and contentType are required.");
            if (body.Size > MaxLogBytes)
                return StubServer.Error(400, "file_too_large", "This file is over the 2 GB upload limit.");
            var mine = state.Uploads.Values.Where(upload => upload.Transfer.Owner == user.Sub).ToList();
            var same = mine.FirstOrDefault(upload => upload.Status == "parsed" && !string.IsNullOrWhiteSpace(body.ContentHash)
                && string.Equals(upload.ContentHash, body.ContentHash, StringComparison.OrdinalIgnoreCase));
            if (same is not null)
                return Results.Json(new { uploadId = same.Id, deduped = true, status = same.Status, filename = same.Transfer.Filename, sessionLabel = same.SessionLabel });
            var now = DateTimeOffset.UtcNow;
            if (mine.Count(upload => upload.CreatedAt.UtcDateTime.Date == now.UtcDateTime.Date) >= DailyUploads)
                return StubServer.Error(429, "daily_limit", $"You've reached the upload limit of {DailyUploads} files per day.");
            var created = new LogUpload
            {
                Id = StubState.NewId("up"),
                Transfer = state.NewTransfer(user, body.Filename, body.Size),
                ContentHash = body.ContentHash,
                SessionLabel = body.SessionLabel,
                Superseded = mine.Any(upload => upload.Status == "parsed" && string.Equals(upload.Transfer.Filename, body.Filename, StringComparison.OrdinalIgnoreCase)),
                CreatedAt = now,
            };
            state.Uploads[created.Id] = created;
            var headers = new Dictionary<string, string> { ["Content-Type"] = body.ContentType };
            if (!string.IsNullOrWhiteSpace(body.ContentEncoding))
                headers["Content-Encoding"] = body.ContentEncoding;
            return Results.Json(Offer(created.Transfer, request, new { uploadId = created.Id, status = created.Status, filename = body.Filename, superseded = created.Superseded, sessionLabel = created.SessionLabel, headers }));
        }));

        // Upload URLs carry their own unguessable token, as presigned storage URLs do: no bearer.
        app.MapPut("/put/{token}/{part:int}", async (string token, int part, HttpContext context, StubState state) =>
        {
            using var buffer = new MemoryStream();
            await context.Request.Body.CopyToAsync(buffer);
            var data = buffer.ToArray();
            lock (state.Gate)
            {
                if (!state.Transfers.TryGetValue(token, out var transfer) || transfer.Completed)
                    return StubServer.Error(404, "not_found", "This upload URL is not open.");
                if (part < 1 || part > transfer.PartCount)
                    return StubServer.Error(400, "bad_part", $"This upload has no part {part}.");
                var expected = part < transfer.PartCount ? transfer.PartSize : transfer.Size - (long)(transfer.PartCount - 1) * transfer.PartSize;
                if (data.Length != expected)
                    return StubServer.Error(400, "bad_part", $"Part {part} should be {expected} bytes, not {data.Length}.");
                var etag = "\"" + Convert.ToHexString(MD5.HashData(data)).ToLowerInvariant() + "\"";
                transfer.Parts[part] = (data, etag);
                context.Response.Headers.ETag = etag;
                return Results.Ok();
            }
        });

        app.MapPost("/uploads/{id}/complete", (string id, HttpRequest request, CompleteBody body, StubState state) => Authorized(request, state, user =>
        {
            if (!state.Uploads.TryGetValue(id, out var upload) || upload.Transfer.Owner != user.Sub)
                return StubServer.Error(404, "not_found", "No such upload.");
            if (Finish(upload.Transfer, body) is { } problem)
                return problem;
            upload.Status = "parsed";
            return Results.Json(Answer(upload));
        }));

        app.MapPost("/uploads/{id}/label", (string id, HttpRequest request, LabelBody body, StubState state) => Authorized(request, state, user =>
        {
            if (!state.Uploads.TryGetValue(id, out var upload) || upload.Transfer.Owner != user.Sub)
                return StubServer.Error(404, "not_found", "No such upload.");
            if (string.IsNullOrWhiteSpace(body.Label))
                return StubServer.Error(400, "bad_request", "label is required.");
            upload.SessionLabel = body.Label.Trim();
            return Results.Json(Answer(upload));
        }));

        app.MapGet("/uploads", (HttpRequest request, StubState state) => Authorized(request, state, user =>
            Results.Json(new { vods = state.Vods.Values.Where(vod => vod.Transfer.Owner == user.Sub).OrderBy(vod => vod.CreatedAt).Select(VideoEndpoints.Answer) })));

        app.MapGet("/me", (HttpRequest request, StubState state) => Authorized(request, state, user => Results.Json(Profile(user))));

        app.MapPut("/me", (HttpRequest request, JsonElement body, StubState state) => Authorized(request, state, user =>
        {
            if (body.ValueKind != JsonValueKind.Object)
                return StubServer.Error(400, "bad_request", "The profile must be an object.");
            if (body.TryGetProperty("displayName", out var name) && name.ValueKind == JsonValueKind.String)
                user.DisplayName = name.GetString()!;
            if (body.TryGetProperty("battleTag", out var tag) && tag.ValueKind == JsonValueKind.String)
                user.BattleTag = tag.GetString()!;
            if (body.TryGetProperty("shareEconomy", out var share) && share.ValueKind is JsonValueKind.True or JsonValueKind.False)
                user.ShareEconomy = share.GetBoolean();
            return Results.Json(Profile(user));
        }));

        app.MapPost("/loot/observations", (HttpRequest request, JsonElement body, StubState state) => Authorized(request, state, user =>
        {
            if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("drops", out var drops) || drops.ValueKind != JsonValueKind.Array)
                return StubServer.Error(400, "bad_request", "drops must be a list.");
            state.Receive("/loot/observations", user, body);
            return Results.Json(new { accepted = drops.GetArrayLength() });
        }));

        app.MapGet("/download/addon/latest.json", (HttpRequest request, StubState state) =>
            AddonZip(state) is { } addon
                ? Results.Json(new { version = addon.Version, sha256 = Convert.ToHexString(SHA256.HashData(addon.Zip)).ToLowerInvariant(), url = $"{Base(request)}/download/addon/DalsaVik-{addon.Version}.zip" })
                : StubServer.Error(404, "not_found", "No addon is published."));

        app.MapGet("/download/addon/DalsaVik-{version}.zip", (string version, StubState state) =>
            AddonZip(state) is { } addon && addon.Version == version
                ? Results.File(addon.Zip, "application/zip")
                : StubServer.Error(404, "not_found", "No such addon version."));
    }

    /// <summary>Runs the handler for the bearer's user under the state lock, or answers 401.</summary>
    public static IResult Authorized(HttpRequest request, StubState state, Func<StubUser, IResult> handle)
    {
        lock (state.Gate)
        {
            var user = state.Bearer(request.Headers.Authorization.ToString());
            return user is null ? StubServer.Error(401, "unauthorized", "Sign in with Battle.net to continue.") : handle(user);
        }
    }

    public static string Base(HttpRequest request) => $"{request.Scheme}://{request.Host}";

    /// <summary>Where to PUT the bytes: one URL for a small file, one per part for a large one.</summary>
    public static Dictionary<string, object?> Offer(Transfer transfer, HttpRequest request, object fields)
    {
        var offer = JsonSerializer.SerializeToElement(fields).EnumerateObject().ToDictionary(property => property.Name, property => (object?)property.Value);
        var url = $"{Base(request)}/put/{transfer.PutToken}/";
        offer["mode"] = transfer.Multipart ? "multipart" : "single";
        offer["partSize"] = transfer.PartSize;
        offer["partCount"] = transfer.PartCount;
        if (transfer.Multipart)
            offer["parts"] = Enumerable.Range(1, transfer.PartCount).Select(number => new { partNumber = number, url = url + number }).ToList();
        else
            offer["url"] = url + 1;
        return offer;
    }

    /// <summary>Closes a transfer once every part arrived with the ETag the client names; else the problem.</summary>
    public static IResult? Finish(Transfer transfer, CompleteBody body)
    {
        if (transfer.Completed)
            return null;
        for (var number = 1; number <= transfer.PartCount; number++)
        {
            if (!transfer.Parts.TryGetValue(number, out var part))
                return StubServer.Error(400, "incomplete_upload", $"Part {number} has not arrived.");
            if (transfer.Multipart && body.Parts?.FirstOrDefault(item => item.PartNumber == number)?.Etag != part.ETag)
                return StubServer.Error(400, "bad_etag", $"Part {number} does not match its ETag.");
        }
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var number in Enumerable.Range(1, transfer.PartCount))
            sha.AppendData(transfer.Parts[number].Data);
        transfer.ContentSha256 = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
        transfer.Completed = true;
        transfer.Parts.Clear();
        return null;
    }

    private static object Answer(LogUpload upload) => new
    {
        uploadId = upload.Id, status = upload.Status, filename = upload.Transfer.Filename, superseded = upload.Superseded, sessionLabel = upload.SessionLabel,
    };

    private static object Profile(StubUser user) => new { displayName = user.DisplayName, battleTag = user.BattleTag, shareEconomy = user.ShareEconomy };

    /// <summary>The addon folder's .toc and .lua files zipped under DalsaVik/, with the version its .toc names.</summary>
    private static (string Version, byte[] Zip)? AddonZip(StubState state)
    {
        var folder = state.Options.AddonFolder;
        var toc = folder is null ? null : Path.Combine(folder, "DalsaVik.toc");
        if (toc is null || !File.Exists(toc))
            return null;
        var version = File.ReadLines(toc).Select(line => line.Trim())
            .FirstOrDefault(line => line.StartsWith("## Version:", StringComparison.OrdinalIgnoreCase))?["## Version:".Length..].Trim() ?? "0";
        using var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var file in Directory.EnumerateFiles(folder!).Where(file => Path.GetExtension(file) is ".toc" or ".lua").Order())
            {
                var entry = zip.CreateEntry("DalsaVik/" + Path.GetFileName(file));
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var target = entry.Open();
                target.Write(File.ReadAllBytes(file));
            }
        return (version, output.ToArray());
    }
}
