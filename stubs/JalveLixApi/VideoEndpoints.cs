// A stand-in for the JalveLix site API, for tests and local runs: videos attached to a combat
// log's upload, with the site's video limits.
namespace JalveLix.Stubs;

public static class VideoEndpoints
{
    public const long MaxVideoBytes = 8L * 1024 * 1024 * 1024;
    public const long StoredVideoBytes = 40L * 1024 * 1024 * 1024;
    public const int VideosPerLog = 3;
    public const int VideosPerDay = 3;

    public sealed record CreateVodBody(string? Filename, long Size, string? ContentType, DateTimeOffset? StartedAt, DateTimeOffset? EndedAt);

    public static void Map(WebApplication app)
    {
        app.MapPost("/uploads/{uploadId}/vods", (string uploadId, HttpRequest request, CreateVodBody body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
        {
            if (!state.Uploads.TryGetValue(uploadId, out var upload) || upload.Transfer.Owner != user.Sub)
                return StubServer.Error(404, "not_found", "No such upload.");
            if (string.IsNullOrWhiteSpace(body.Filename) || body.Size <= 0 || body.ContentType?.StartsWith("video/") != true)
                return StubServer.Error(400, "bad_request", "filename, size and a video contentType are required.");
            if (body.Size > MaxVideoBytes)
                return StubServer.Error(400, "vod_too_large", "This video is over the 8 GB upload limit.");
            var mine = state.Vods.Values.Where(vod => vod.Transfer.Owner == user.Sub).ToList();
            if (mine.Count(vod => vod.UploadId == uploadId) >= VideosPerLog)
                return StubServer.Error(400, "vod_log_limit", $"This log already has the limit of {VideosPerLog} videos.");
            var now = DateTimeOffset.UtcNow;
            if (mine.Count(vod => vod.CreatedAt.UtcDateTime.Date == now.UtcDateTime.Date) >= VideosPerDay)
                return StubServer.Error(429, "vod_daily_limit", $"You've reached the limit of {VideosPerDay} videos per day.");
            if (mine.Sum(vod => vod.Transfer.Size) + body.Size > StoredVideoBytes)
                return StubServer.Error(400, "vod_storage_limit", "This video would go over the 40 GB stored video limit.");
            var created = new StoredVod { Id = StubState.NewId("vod"), UploadId = uploadId, Transfer = state.NewTransfer(user, body.Filename, body.Size), CreatedAt = now };
            state.Vods[created.Id] = created;
            return Results.Json(ApiEndpoints.Offer(created.Transfer, request, new { vodId = created.Id, uploadId, status = created.Status }));
        }));

        app.MapPost("/uploads/{uploadId}/vods/{vodId}/complete", (string uploadId, string vodId, HttpRequest request, ApiEndpoints.CompleteBody body, StubState state) => ApiEndpoints.Authorized(request, state, user =>
        {
            if (!state.Vods.TryGetValue(vodId, out var vod) || vod.UploadId != uploadId || vod.Transfer.Owner != user.Sub)
                return StubServer.Error(404, "not_found", "No such video.");
            if (ApiEndpoints.Finish(vod.Transfer, body) is { } problem)
                return problem;
            vod.Status = "uploaded";
            return Results.Json(Answer(vod));
        }));
    }

    /// <summary>A video as the library lists it.</summary>
    public static object Answer(StoredVod vod) => new
    {
        vodId = vod.Id, uploadId = vod.UploadId, status = vod.Status, filename = vod.Transfer.Filename, size = vod.Transfer.Size, contentSha256 = vod.Transfer.ContentSha256,
    };
}
