/*
 * Opens a URL in a browser asynchronously, with optional cancellation.
 */
namespace JalveLix.Core.Auth;

public interface IBrowserLauncher
{
    Task OpenAsync(Uri url, CancellationToken cancellationToken = default);
}
