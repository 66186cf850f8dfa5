/*
 * JSON shape of a library listing: a vods array of entries whose fields may be missing, which
 * leaves strings null and size 0.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalveLix.Core.Upload;

public sealed class UploadLibrary
{
    [JsonPropertyName("vods")]
    public List<LibraryVod> Vods { get; set; } = new();
}

public sealed class LibraryVod
{
    [JsonPropertyName("vodId")]
    public string? VodId { get; set; }

    [JsonPropertyName("uploadId")]
    public string? UploadId { get; set; }

    [JsonPropertyName("status")]
    public string? Status { get; set; }

    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    /// <summary>
    /// Zero when the payload omits it.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("contentSha256")]
    public string? ContentSha256 { get; set; }
}
