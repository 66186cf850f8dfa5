/*
 * Opens a URL with the system's default handler through shell execute and reports completion
 * immediately, without waiting for the browser.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using JalveLix.Core.Auth;
using System.Diagnostics;

namespace JalveLix.App;

public sealed class WindowsBrowserLauncher : IBrowserLauncher
{
    public Task OpenAsync(Uri url, CancellationToken cancellationToken = default)
    {
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        return Task.CompletedTask;
    }
}
