/*
 * JSON shapes for upload parts and for the server's answer when an upload completes.
 */
using System.Text.Json.Serialization;

namespace JalveLix.Core.Upload;

public sealed class UploadPart
{
    [JsonPropertyName("partNumber")]
    public int PartNumber { get; init; }

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";
}

public sealed class CompletedUpload
{
    [JsonPropertyName("uploadId")]
    public string UploadId { get; init; } = "";

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("filename")]
    public string Filename { get; init; } = "";

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// UploadService turns a true value into a skipped duplicate record instead of an uploaded one.
    /// </summary>
    [JsonPropertyName("deduped")]
    public bool Deduped { get; init; }

    [JsonPropertyName("superseded")]
    public bool Superseded { get; init; }

    /// <summary>
    /// When null, UploadService keeps the label it sent.
    /// </summary>
    [JsonPropertyName("sessionLabel")]
    public string? SessionLabel { get; init; }
}
