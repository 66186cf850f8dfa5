namespace JalveLix.Core.Upload;

/// <summary>Delay seam for upload retry backoff and status polling.</summary>
public interface IDelay
{
    /// <summary>
    /// Lets backoff and polling waits be replaced with waits that take no real time.
    /// </summary>
    Task Delay(TimeSpan duration, CancellationToken cancellationToken);
}
