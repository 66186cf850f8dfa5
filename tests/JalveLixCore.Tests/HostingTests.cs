/*
 * Tests CrashLog's record format and CrashReporter's handling of unobserved task exceptions, then
 * SingleInstanceGuard's acquire, signal and hand-over behaviour. The unobserved-task case provokes
 * garbage collection repeatedly, because that event is raised only after a faulted task is
 * collected and finalized.
 */
using System.Runtime.CompilerServices;
using JalveLix.Core.Diagnostics;
using JalveLix.Core.Hosting;

namespace JalveLix.Core.Tests;

public class HostingTests
{
    [Fact]
    public async Task Crash_log_records_inner_exceptions_and_the_reporter_writes_unobserved_task_exceptions()
    {
        using var dir = new TempDir();
        var path = Path.Combine(dir.Path, "logs", "crash.log");
        // The logs folder does not exist yet, so Write has to create it.
        CrashLog.Write(path, "Test.Source", new InvalidOperationException("outer failure", new IOException("inner failure")), "1.2.3");

        var record = File.ReadAllText(path);
        Assert.Contains("Test.Source", record);
        Assert.Contains("app 1.2.3", record);
        // A record shows the type, the HResult in hex and the message; each inner exception
        // follows on a "--- inner:" line.
        Assert.Contains("System.InvalidOperationException (HResult 0x80131509): outer failure", record);
        Assert.Contains("--- inner: System.IO.IOException", record);

        new CrashReporter(path, "1.2.3").Install();
        // Finalizer timing is not fixed, so this retries up to 50 rounds: leave a faulted task,
        // collect, wait for finalizers, pause 20 ms. It stops early once the message is in the
        // log.
        for (var attempt = 0; attempt < 50 && !File.ReadAllText(path).Contains("left unobserved"); attempt++)
        {
            LeaveFaultedTask();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            await Task.Delay(20);
        }
        Assert.Contains("TaskScheduler.UnobservedTaskException", File.ReadAllText(path));
        Assert.Contains("left unobserved", File.ReadAllText(path));
    }

    /// <summary>
    /// NoInlining keeps the task reference in its own frame, so the task is unreachable once this
    /// returns and can be collected.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void LeaveFaultedTask()
    {
        var task = Task.Run(() => throw new InvalidOperationException("left unobserved"));
        ((IAsyncResult)task).AsyncWaitHandle.WaitOne();
    }

    [Fact]
    public async Task Only_one_guard_is_held_at_a_time_and_a_second_launch_can_signal_the_holder()
    {
        // A unique name keeps concurrent test runs from sharing one guard.
        var name = "JalveLix-tests-" + Guid.NewGuid().ToString("N");

        var first = SingleInstanceGuard.TryAcquire(name, TimeSpan.Zero)!;
        Assert.NotNull(first);
        // A second acquire gives up after its 300 ms timeout while the first guard is held.
        Assert.Null(SingleInstanceGuard.TryAcquire(name, TimeSpan.FromMilliseconds(300)));

        var signalled = new TaskCompletionSource();
        first.Signalled += () => signalled.TrySetResult();
        // SignalExisting returns true and raises Signalled on the holder.
        Assert.True(SingleInstanceGuard.SignalExisting(name));
        await signalled.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // The waiter blocks for up to 10 s; disposing the first guard after 300 ms lets it
        // acquire.
        var waiting = Task.Run(() => SingleInstanceGuard.TryAcquire(name, TimeSpan.FromSeconds(10)));
        await Task.Delay(300);
        first.Dispose();
        using var second = await waiting;
        Assert.NotNull(second);
    }
}
