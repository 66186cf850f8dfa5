/*
 * Awaits a callback to the given redirect URI and returns the URI received.
 */
namespace JalveLix.Core.Auth;

public interface ILoopbackServer
{
    Task<Uri> WaitForCallbackAsync(Uri redirectUri, CancellationToken cancellationToken = default);
}
