/*
 * Sends a file through an upload API. It asks the server for a session, sends the bytes either in
 * one PUT or as numbered parts to server-given URLs, then posts a completion call. Session details
 * are saved as a checkpoint keyed by source hash before any bytes go out, and each part's ETag is
 * saved as it arrives. A later call for the same hash and path therefore skips finished parts.
 * JSON calls carry a bearer token, and both JSON calls and PUTs go through the retry policy. Limit
 * errors become QuotaException with a fixed message.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveLix.Core.Upload;

/// <summary>
/// Body of the session-creation call. The attributes fix the JSON names, and null optional fields
/// are left out by the client's serializer options.
/// </summary>
public sealed class CreateUploadRequest
{
    [JsonPropertyName("filename")]
    public required string Filename { get; init; }

    [JsonPropertyName("size")]
    public required long Size { get; init; }

    [JsonPropertyName("contentType")]
    public required string ContentType { get; init; }

    [JsonPropertyName("contentEncoding")]
    public string? ContentEncoding { get; init; }

    [JsonPropertyName("contentHash")]
    public string? ContentHash { get; init; }

    [JsonPropertyName("sessionLabel")]
    public string? SessionLabel { get; init; }
}

/// <summary>
/// Server answer to session creation. When a field is absent from the JSON, the defaults apply:
/// single mode, 16 MiB parts, one part.
/// </summary>
public sealed class CreateUploadResponse
{
    [JsonPropertyName("uploadId")]
    public string UploadId { get; init; } = "";

    [JsonPropertyName("mode")]
    public string Mode { get; init; } = "single";

    [JsonPropertyName("url")]
    public string? Url { get; init; }

    [JsonPropertyName("headers")]
    public Dictionary<string, string>? Headers { get; init; }

    [JsonPropertyName("partSize")]
    public int PartSize { get; init; } = 16 * 1024 * 1024;

    [JsonPropertyName("partCount")]
    public int PartCount { get; init; } = 1;

    [JsonPropertyName("parts")]
    public List<UploadPart>? Parts { get; init; }

    [JsonPropertyName("deduped")]
    public bool Deduped { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("filename")]
    public string Filename { get; init; } = "";

    [JsonPropertyName("superseded")]
    public bool Superseded { get; init; }

    [JsonPropertyName("sessionLabel")]
    public string? SessionLabel { get; init; }
}

public sealed class UploadApiClient
{
    private readonly HttpClient _http;
    private readonly RetryPolicy _retry;
    private readonly ICheckpointStore _checkpoints;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    /// <summary>
    /// camelCase names and omitted nulls when writing; case-insensitive property matching when
    /// reading.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, PropertyNameCaseInsensitive = true };

    public UploadApiClient(HttpClient http, Func<CancellationToken, Task<string>> idToken, ICheckpointStore? checkpoints = null, RetryPolicy? retry = null)
    {
        _http = http;
        _idToken = idToken;
        _checkpoints = checkpoints ?? new MemoryCheckpointStore();
        _retry = retry ?? new RetryPolicy();
    }

    public async Task<CompletedUpload> UploadAsync(PackedUpload packed, string sourcePath, CancellationToken cancellationToken, string? sessionLabel = null)
    {
        // The cap is 2L * 1024^3 = 2,147,483,648 bytes, checked before any network call. The long
        // literal keeps the product from overflowing int.
        if (packed.Data.Length > 2L * 1024 * 1024 * 1024)
            throw new QuotaException("This file is over the 2 GB upload limit.");

        var superseded = false;
        var checkpoint = _checkpoints.Load(packed.SourceHash);
        // A stored checkpoint is reused only for the same path, compared ignoring case. Otherwise
        // a new session is created and its checkpoint replaces the stored one.
        if (checkpoint is null || !string.Equals(checkpoint.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            var created = await CreateSessionAsync(packed, sessionLabel, cancellationToken).ConfigureAwait(false);
            superseded = created.Superseded;
            // A deduped answer returns at once: nothing is uploaded and no checkpoint is stored. A
            // blank status becomes "parsed" and a blank filename becomes the local one.
            if (created.Deduped)
                return new CompletedUpload
                {
                    UploadId = created.UploadId,
                    Status = string.IsNullOrWhiteSpace(created.Status) ? "parsed" : created.Status,
                    Filename = string.IsNullOrWhiteSpace(created.Filename) ? packed.Filename : created.Filename,
                    Deduped = true,
                    SessionLabel = created.SessionLabel ?? sessionLabel
                };
            checkpoint = ToCheckpoint(created, packed, sourcePath);
            // Saving before any bytes are sent lets a later call resume this session if the
            // transfer fails.
            _checkpoints.Save(checkpoint);
        }

        try
        {
            if (string.Equals(checkpoint.Mode, "multipart", StringComparison.OrdinalIgnoreCase))
                await UploadPartsAsync(checkpoint, packed.Data, cancellationToken).ConfigureAwait(false);
            else
            {
                // A single-mode session must carry a URL; without one the call fails before any
                // PUT.
                if (string.IsNullOrWhiteSpace(checkpoint.Url))
                    throw new ApiException(500, "internal_error", "The upload session was missing a URL.");
                await PutAsync(checkpoint.Url, checkpoint.Headers, packed.Data, cancellationToken).ConfigureAwait(false);
            }

            var completed = await CompleteAsync(checkpoint, cancellationToken).ConfigureAwait(false);
            // The checkpoint is removed only after completion succeeds, so any earlier failure
            // leaves it in place for a resume.
            _checkpoints.Remove(packed.SourceHash);
            // A new CompletedUpload is built with every field copied. The caller's label is used
            // only when the server returned none.
            if (string.IsNullOrWhiteSpace(completed.SessionLabel) && !string.IsNullOrWhiteSpace(sessionLabel))
                completed = new CompletedUpload
                {
                    UploadId = completed.UploadId,
                    Status = completed.Status,
                    Filename = completed.Filename,
                    Error = completed.Error,
                    Deduped = completed.Deduped,
                    Superseded = completed.Superseded,
                    SessionLabel = sessionLabel
                };
            // superseded is set only from a creation answer, so a resumed checkpoint, which skips
            // creation, never marks the result superseded.
            if (superseded)
                completed = new CompletedUpload
                {
                    UploadId = completed.UploadId,
                    Status = completed.Status,
                    Filename = completed.Filename,
                    Error = completed.Error,
                    Deduped = completed.Deduped,
                    Superseded = true,
                    SessionLabel = completed.SessionLabel ?? sessionLabel
                };
            return completed;
        }
        catch (Exception exception) when (exception is not QuotaException && QuotaMessages.TryExplain(exception, out var quotaMessage))
        {
            _checkpoints.Remove(packed.SourceHash);
            throw new QuotaException(quotaMessage);
        }
    }

    private async Task<CreateUploadResponse> CreateSessionAsync(PackedUpload packed, string? sessionLabel, CancellationToken cancellationToken)
    {
        try
        {
            return await SendJsonAsync<CreateUploadResponse>(
                HttpMethod.Post,
                "/uploads",
                new CreateUploadRequest { Filename = packed.Filename, Size = packed.Data.Length, ContentType = packed.ContentType, ContentEncoding = packed.ContentEncoding, ContentHash = packed.SourceHash, SessionLabel = sessionLabel },
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (QuotaMessages.TryExplain(exception, out var quotaMessage))
        {
            // Any error whose text maps to a limit, whatever its status, becomes QuotaException
            // with the fixed message.
            throw new QuotaException(quotaMessage);
        }
    }

    private async Task UploadPartsAsync(UploadCheckpoint checkpoint, byte[] data, CancellationToken cancellationToken)
    {
        // A stored part size of zero or less falls back to 16 MiB, matching the creation default.
        var partSize = checkpoint.PartSize > 0 ? checkpoint.PartSize : 16 * 1024 * 1024;
        foreach (var part in checkpoint.Parts.OrderBy(item => item.PartNumber))
        {
            // Parts that already hold an ETag were sent on an earlier attempt. Skipping them is
            // how a resume avoids resending data.
            if (!string.IsNullOrWhiteSpace(part.ETag))
                continue;
            // Offsets come from 1-based part numbers. With 16 MiB parts, part 3 starts at 2 ×
            // 16,777,216 = 33,554,432 bytes, and the last part takes whatever remains.
            var offset = (part.PartNumber - 1) * partSize;
            if (offset >= data.Length)
                throw new ApiException(400, "bad_request", "A multipart part was past the end of the file.");
            var length = Math.Min(partSize, data.Length - offset);
            var chunk = new ReadOnlyMemory<byte>(data, offset, length);
            var etag = await PutAsync(part.Url, null, chunk, cancellationToken).ConfigureAwait(false);
            part.ETag = etag;
            // Saving after each part records progress. If part 5 fails, parts 1 to 4 stay marked
            // as done.
            _checkpoints.Save(checkpoint);
        }
    }

    /// <summary>
    /// Multipart completion sends every part number with its ETag; single mode sends an empty JSON
    /// object.
    /// </summary>
    private Task<CompletedUpload> CompleteAsync(UploadCheckpoint checkpoint, CancellationToken cancellationToken) => SendJsonAsync<CompletedUpload>(
        HttpMethod.Post,
        "/uploads/" + Uri.EscapeDataString(checkpoint.UploadId) + "/complete",
        string.Equals(checkpoint.Mode, "multipart", StringComparison.OrdinalIgnoreCase)
            ? (object)new { parts = checkpoint.Parts.Select(part => new { partNumber = part.PartNumber, etag = part.ETag }).ToList() }
            : new { },
        cancellationToken);

    /// <summary>
    /// Each retry builds a new request from the same bytes, because an HttpRequestMessage cannot be
    /// sent twice. No bearer token is attached to these PUTs.
    /// </summary>
    private async Task<string> PutAsync(string url, IReadOnlyDictionary<string, string>? headers, ReadOnlyMemory<byte> body, CancellationToken cancellationToken) => await _retry.RunAsync(async ct =>
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Content = new ByteArrayContent(body.ToArray());
        if (headers is not null)
            foreach (var pair in headers)
            {
                // Content-Type and Content-Encoding belong on the content headers. Other names try
                // the request headers first and fall back to the content headers if rejected.
                if (string.Equals(pair.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    request.Content.Headers.ContentType = new MediaTypeHeaderValue(pair.Value);
                else if (string.Equals(pair.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase))
                {
                    request.Content.Headers.ContentEncoding.Clear();
                    request.Content.Headers.ContentEncoding.Add(pair.Value);
                }
                else if (!request.Headers.TryAddWithoutValidation(pair.Key, pair.Value))
                    request.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            }
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
        // The status goes into an ApiException, so the retry policy can retry 5xx, 408 or 429 and
        // stop on the rest.
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, "upload_failed", $"Upload failed with status {(int)response.StatusCode}.");
        // The typed ETag's Tag keeps its quotes. If there is no typed value, the raw header is
        // tried instead.
        if (response.Headers.ETag is not null)
            return response.Headers.ETag.Tag ?? response.Headers.ETag.ToString();
        if (response.Headers.TryGetValues("ETag", out var values))
            return values.First();
        // An empty ETag leaves the part looking unsent, so a resume sends it again.
        return "";
    }, cancellationToken).ConfigureAwait(false);

    // Changes the label after uploading.
    public async Task<CompletedUpload> UpdateSessionLabelAsync(string uploadId, string label, CancellationToken cancellationToken = default) => await SendJsonAsync<CompletedUpload>(
        HttpMethod.Post,
        "/uploads/" + Uri.EscapeDataString(uploadId) + "/label",
        new { label },
        cancellationToken).ConfigureAwait(false);

    public async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        return await _retry.RunAsync(async ct =>
        {
            // The token is fetched inside the retried action, so each attempt asks for it again.
            var token = await _idToken(ct).ConfigureAwait(false);
            // The path is relative, so the HttpClient needs a BaseAddress.
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (body is not null)
                request.Content = new StringContent(JsonSerializer.Serialize(body, JsonOptions), Encoding.UTF8, "application/json");
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var code = "error";
                // The raw error body serves as the message. If it parses as JSON with "error" or
                // "message" fields, those replace the code and message. Non-JSON bodies keep the
                // raw text.
                var message = string.IsNullOrWhiteSpace(text) ? $"Request failed with status {(int)response.StatusCode}." : text;
                try
                {
                    using var document = JsonDocument.Parse(text);
                    if (document.RootElement.TryGetProperty("error", out var errorElement))
                        code = errorElement.GetString() ?? code;
                    if (document.RootElement.TryGetProperty("message", out var messageElement))
                        message = messageElement.GetString() ?? message;
                }
                catch (JsonException)
                {
                }
                throw new ApiException((int)response.StatusCode, code, message);
            }
            // An empty success body yields a new T from its parameterless constructor. A body that
            // is the JSON literal null raises a 500 ApiException.
            if (string.IsNullOrWhiteSpace(text))
                return Activator.CreateInstance<T>()!;
            return JsonSerializer.Deserialize<T>(text, JsonOptions) ?? throw new ApiException(500, "internal_error", "The API returned an empty payload.");
        }, cancellationToken).ConfigureAwait(false);
    }

    // GET /uploads: the user's own uploads.
    public Task<UploadLibrary> GetLibraryAsync(CancellationToken cancellationToken = default) =>
        SendJsonAsync<UploadLibrary>(HttpMethod.Get, "/uploads", null, cancellationToken);

    /// <summary>
    /// Blank mode becomes "single" and a non-positive part size becomes 16 MiB. Only the number and
    /// URL of each part are copied, and a missing part list becomes an empty one.
    /// </summary>
    private static UploadCheckpoint ToCheckpoint(CreateUploadResponse created, PackedUpload packed, string sourcePath) => new()
    {
        SourcePath = sourcePath,
        SourceHash = packed.SourceHash,
        UploadId = created.UploadId,
        Mode = string.IsNullOrWhiteSpace(created.Mode) ? "single" : created.Mode,
        Url = created.Url,
        Headers = created.Headers,
        PartSize = created.PartSize > 0 ? created.PartSize : 16 * 1024 * 1024,
        Parts = (created.Parts ?? new List<UploadPart>()).Select(part => new PendingPart { PartNumber = part.PartNumber, Url = part.Url }).ToList()
    };
}
