namespace JalveLix.Core.Upload;

/// <summary>
/// Friendly in UploadService shows only Message. StatusCode and Error are kept for callers that
/// branch on the reply.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(int statusCode, string? error, string message) : base(message)
    {
        StatusCode = statusCode;
        Error = error;
    }

    public int StatusCode { get; }
    public string? Error { get; }
}

/// <summary>
/// The file was rejected for quota reasons. The message is safe to show
/// as-is and never worth retrying.
/// </summary>
public sealed class QuotaException : Exception
{
    public QuotaException(string message) : base(message)
    {
    }
}
