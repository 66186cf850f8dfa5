using System.Net.Http.Headers;
using JalveLix.Core.Upload;

namespace JalveLix.Core.Vod;

/// <summary>How far a video upload has got.</summary>
public sealed record VodUploadProgress(int Percent, string Stage);

/// <summary>The end of a video upload: already on the site, uploaded, or blocked with a reason to show.</summary>
public sealed class VodUploadResult
{
    public bool AlreadyUploaded { get; init; }
    public string Status { get; init; } = "";
    public string? Error { get; init; }
}

/// <summary>
/// Uploads recorded videos under their combat log's upload, in parts streamed from disk, resuming
/// from a checkpoint; and keeps the video ledger, so a video is uploaded once wherever it moves.
/// </summary>
public sealed class VodApiClient
{
    private sealed class VodOffer
    {
        public string VodId { get; init; } = "";
        public string Mode { get; init; } = "single";
        public string? Url { get; init; }
        public int PartSize { get; init; }
        public List<UploadPart>? Parts { get; init; }
    }

    private readonly UploadApiClient _api;
    private readonly HttpClient _http;
    private readonly IVodCheckpointStore _checkpoints;
    private readonly IVodUploadHistory _history;
    private readonly RetryPolicy _retry = new();
    private int _inFlight;

    public VodApiClient(UploadApiClient api, HttpClient http, IVodCheckpointStore checkpoints, IVodUploadHistory history)
    {
        _api = api;
        _http = http;
        _checkpoints = checkpoints;
        _history = history;
    }

    /// <summary>True while a video is being uploaded.</summary>
    public bool HasWorkInFlight => Volatile.Read(ref _inFlight) > 0;

    /// <summary>Whether the ledger has this video, by its identity (wherever it now lies) or by its path under this log.</summary>
    public bool AlreadyUploaded(VodCandidate video, string? uploadId) => Known(VodIdentity.FromCandidate(video, computeFingerprint: true), uploadId);

    public string? ExistingUploadId(VodCandidate video, string? uploadId) =>
        _history.UploadIdFor(VodIdentity.FromCandidate(video, computeFingerprint: true), uploadId);

    public Task<UploadLibrary> GetLibraryAsync(CancellationToken cancellationToken = default) => _api.GetLibraryAsync(cancellationToken);

    /// <summary>
    /// The site's record of this video: by content hash when both sides have one, else by file name
    /// and size; a record under this log's upload wins.
    /// </summary>
    public LibraryVod? FindServerVod(List<LibraryVod> vods, VodCandidate video, string? uploadId)
    {
        var identity = VodIdentity.FromCandidate(video, computeFingerprint: true);
        var sha = _history.Entries().FirstOrDefault(entry => !string.IsNullOrWhiteSpace(entry.ContentSha256) && VodIdentity.SameVideo(
            entry.VideoPath, entry.Size, entry.LastWrite, entry.Fingerprint, null,
            identity.VideoPath, identity.Size, identity.LastWrite, identity.Fingerprint, null))?.ContentSha256;
        var name = VodIdentity.FileName(video.VideoPath);
        var same = vods.Where(vod => !string.IsNullOrWhiteSpace(sha) && !string.IsNullOrWhiteSpace(vod.ContentSha256)
            ? string.Equals(sha, vod.ContentSha256, StringComparison.OrdinalIgnoreCase)
            : string.Equals(vod.Filename, name, StringComparison.OrdinalIgnoreCase) && vod.Size == video.Size).ToList();
        return same.FirstOrDefault(vod => !string.IsNullOrWhiteSpace(uploadId) && vod.UploadId == uploadId) ?? same.FirstOrDefault();
    }

    /// <summary>Records in the ledger the local videos that the site lists as uploaded, such as another PC's uploads.</summary>
    public void ImportServerVods(List<LibraryVod> vods, IReadOnlyList<VodMatch> matches)
    {
        foreach (var match in matches)
        {
            var identity = VodIdentity.FromCandidate(match.Video, computeFingerprint: true);
            var server = FindServerVod(vods, match.Video, match.Log.UploadId);
            if (server is not { Status: "uploaded", VodId: { Length: > 0 } vodId } || Known(identity, match.Log.UploadId))
                continue;
            _history.Add(match.Video.VideoPath, server.UploadId ?? match.Log.UploadId ?? "", vodId, new VodIdentity
            {
                VideoPath = identity.VideoPath, Size = identity.Size, LastWrite = identity.LastWrite,
                Fingerprint = identity.Fingerprint, ContentSha256 = server.ContentSha256,
            });
        }
    }

    /// <summary>
    /// Uploads the video under the log's upload. A video the ledger knows returns AlreadyUploaded
    /// without a request; a quota answer returns "blocked" with the text to show; other failures throw.
    /// </summary>
    public async Task<VodUploadResult> UploadAsync(
        string videoPath,
        string uploadId,
        DateTimeOffset? startedAt = null,
        DateTimeOffset? endedAt = null,
        CancellationToken cancellationToken = default,
        IProgress<VodUploadProgress>? progress = null)
    {
        var identity = VodIdentity.FromFile(videoPath, computeSha256: false);
        if (Known(identity, uploadId))
            return new VodUploadResult { AlreadyUploaded = true, Status = "uploaded" };

        Interlocked.Increment(ref _inFlight);
        try
        {
            using var file = new FileStream(videoPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var contentType = VodContentTypes.ForPath(videoPath) ?? "application/octet-stream";
            var key = uploadId + "|" + (identity.Fingerprint ?? MemoryUploadHistory.NormalizePath(videoPath));
            var checkpoint = _checkpoints.Load(key);
            if (checkpoint is null)
            {
                progress?.Report(new VodUploadProgress(0, "starting"));
                var offer = await _api.SendJsonAsync<VodOffer>(HttpMethod.Post, "/uploads/" + Uri.EscapeDataString(uploadId) + "/vods",
                    new { filename = VodIdentity.FileName(videoPath), size = file.Length, contentType, startedAt, endedAt }, cancellationToken).ConfigureAwait(false);
                var multipart = string.Equals(offer.Mode, "multipart", StringComparison.OrdinalIgnoreCase);
                checkpoint = new VodCheckpoint
                {
                    CheckpointKey = key, UploadId = uploadId, VodId = offer.VodId, Size = file.Length,
                    PartSize = multipart && offer.PartSize > 0 ? offer.PartSize : (int)Math.Max(1, file.Length),
                    Parts = multipart
                        ? (offer.Parts ?? new()).Select(part => new PendingPart { PartNumber = part.PartNumber, Url = part.Url }).ToList()
                        : [new PendingPart { PartNumber = 1, Url = offer.Url ?? "" }],
                };
                _checkpoints.Save(checkpoint);
            }

            foreach (var part in checkpoint.Parts.OrderBy(part => part.PartNumber))
            {
                if (string.IsNullOrWhiteSpace(part.ETag))
                {
                    // Only this part is in memory: videos run to gigabytes.
                    var offset = (long)(part.PartNumber - 1) * checkpoint.PartSize;
                    var chunk = new byte[Math.Min(checkpoint.PartSize, checkpoint.Size - offset)];
                    file.Seek(offset, SeekOrigin.Begin);
                    await file.ReadExactlyAsync(chunk, cancellationToken).ConfigureAwait(false);
                    part.ETag = await PutAsync(part.Url, chunk, contentType, cancellationToken).ConfigureAwait(false);
                    _checkpoints.Save(checkpoint);
                }
                var sent = Math.Min(checkpoint.Size, (long)part.PartNumber * checkpoint.PartSize);
                progress?.Report(new VodUploadProgress((int)Math.Min(99, sent * 100 / Math.Max(1, checkpoint.Size)), "uploading"));
            }

            var completed = await _api.SendJsonAsync<LibraryVod>(HttpMethod.Post,
                "/uploads/" + Uri.EscapeDataString(uploadId) + "/vods/" + Uri.EscapeDataString(checkpoint.VodId) + "/complete",
                new { parts = checkpoint.Parts.Select(part => new { partNumber = part.PartNumber, etag = part.ETag }).ToList() },
                cancellationToken).ConfigureAwait(false);
            _checkpoints.Remove(key);
            _history.Add(videoPath, uploadId, checkpoint.VodId, new VodIdentity
            {
                VideoPath = videoPath, Size = identity.Size, LastWrite = identity.LastWrite,
                Fingerprint = identity.Fingerprint, ContentSha256 = completed.ContentSha256,
            });
            progress?.Report(new VodUploadProgress(100, "uploaded"));
            return new VodUploadResult { Status = string.IsNullOrWhiteSpace(completed.Status) ? "uploaded" : completed.Status };
        }
        catch (ApiException exception) when (exception.StatusCode is 400 or 429 && QuotaMessages.TryExplain(exception, out var message))
        {
            return new VodUploadResult { Status = "blocked", Error = message };
        }
        finally
        {
            Interlocked.Decrement(ref _inFlight);
        }
    }

    private bool Known(VodIdentity identity, string? uploadId) =>
        _history.HasVideo(identity) || (!string.IsNullOrWhiteSpace(uploadId) && _history.Has(identity.VideoPath, uploadId));

    /// <summary>PUTs one part to its upload URL (no bearer) and returns the part's ETag.</summary>
    private Task<string> PutAsync(string url, byte[] chunk, string contentType, CancellationToken cancellationToken) => _retry.RunAsync(async ct =>
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, url) { Content = new ByteArrayContent(chunk) };
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, "upload_failed", $"Video upload failed with status {(int)response.StatusCode}.");
        return response.Headers.ETag?.Tag ?? "";
    }, cancellationToken);
}
