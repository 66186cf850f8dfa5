using System.IO.Pipes;

namespace JalveLix.Core.Hosting;

/// <summary>
/// Keeps the app to one instance per user. The holder keeps an exclusive lock on a lock file in the
/// user's temp folder, and listens on a named pipe so that a second launch can ask it to come
/// forward. Both work between processes on Windows and on Linux.
/// </summary>
public sealed class SingleInstanceGuard : IDisposable
{
    private readonly FileStream _lock;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stop = new();
    private int _disposed;

    private SingleInstanceGuard(string name, FileStream lockFile)
    {
        _lock = lockFile;
        _pipeName = name + ".signal";
        _ = ListenAsync(_stop.Token);
    }

    /// <summary>Raised, on a background thread, when another launch asks this instance to come forward.</summary>
    public event Action? Signalled;

    /// <summary>One name per user.</summary>
    public static string DefaultName() =>
        "JalveLix-" + new string(Environment.UserName.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>The guard, or null when another process still holds it once <paramref name="deadline"/> has passed.</summary>
    public static SingleInstanceGuard? TryAcquire(string name, TimeSpan deadline)
    {
        var path = LockPath(name);
        var until = DateTime.UtcNow + deadline;
        while (true)
        {
            try
            {
                return new SingleInstanceGuard(name, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException) when (DateTime.UtcNow < until)
            {
                Thread.Sleep(100);
            }
            catch (IOException)
            {
                return null;
            }
        }
    }

    /// <summary>Asks the instance that holds the guard to come forward; true when it was reached.</summary>
    public static bool SignalExisting(string name)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", name + ".signal", PipeDirection.Out, PipeOptions.CurrentUserOnly);
            client.Connect(3000);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _stop.Cancel();
        _lock.Dispose();
    }

    private static string LockPath(string name) => Path.Combine(Path.GetTempPath(), name + ".lock");

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await using var server = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                await server.ReadAsync(new byte[1], cancellationToken).ConfigureAwait(false);
                Signalled?.Invoke();
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (IOException)
            {
                // A broken connection: listen again.
                await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
            }
        }
    }
}
