using System.Runtime.InteropServices;
using JalveLix.Core.Diagnostics;
using JalveLix.Core.Hosting;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Velopack;
using WinRT;

namespace JalveLix.App;

/// <summary>
/// Process entry point.
///
/// <para>
/// Velopack <em>must</em> be the very first thing that runs. When the installer
/// or updater starts the app it passes its own hook arguments, and
/// <c>VelopackApp.Build().Run()</c> has to see those arguments and exit before
/// any UI framework spins up — otherwise the install/update hook never fires and
/// the app jumps straight to "open normally".
/// </para>
/// <para>
/// WinUI is therefore started here with <c>Microsoft.UI.Xaml.Application.Start</c>
/// once Velopack has determined this is a <em>normal</em> launch.
/// </para>
/// </summary>
public static class Program
{
    /// <summary>The single-instance acquisition.</summary>
    internal static SingleInstanceGuard Guard { get; private set; }

    [STAThread]
    static void Main(string[] args)
    {
        StartupLog.Write("main-enter");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => StartupLog.Write("process-exit");

        // First, while the process is still single-threaded, so startup
        // exceptions reach the file crash report.
        new CrashReporter(StartupLog.CrashLogPath, StartupLog.AppVersion).Install();

        LaunchOptions.Parse(args);

        // The fast callbacks run migration during the install and update hooks. TryMigrateUserData
        // catches its own failures, so a hook never throws from here.
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => TryMigrateUserData("install-hook"))
            .OnAfterUpdateFastCallback(_ => TryMigrateUserData("update-hook"))
            .Run();

        StartupLog.Write("velopack-run");
        if (LaunchOptions.StartInTray)
            StartupLog.Write("start-in-tray");
        if (LaunchOptions.JustUpdated)
            StartupLog.Write("restarted-after-update");

        // Self-tests run before the guard is taken, so they work alongside a running instance and
        // exit with the test's code.
        if (IsSelfTest(args))
        {
            Environment.ExitCode = DesktopSelfTest.Run(args);
            return;
        }

        // Acquire the single-instance lock first thing: a second instance must
        // never even initialize WinUI, so it cannot flash a window or race the
        // first instance.
        var name = SingleInstanceGuard.DefaultName();
        // Right after an update, wait for the previous instance to release the guard.
        var deadline = LaunchOptions.JustUpdated
            ? TimeSpan.FromSeconds(20)
            : TimeSpan.Zero;
        // A null result means another instance still holds the guard. A normal launch gives up at
        // once, while --updated waits up to 20 seconds.
        Guard = SingleInstanceGuard.TryAcquire(name, deadline);
        if (Guard == null)
        {
            // Only a normal launch asks the running instance to activate.
            // The updater's automatic --tray restart must not pop a window open.
            var signalled = !LaunchOptions.StartInTray && SingleInstanceGuard.SignalExisting(name);
            StartupLog.Write($"second-instance-exit signalled={signalled}");
            return;
        }
        StartupLog.Write("instance-guard-acquired");

        // This must run before Application.Start, so WinRT interop is ready before the first WinRT
        // object is created.
        ComWrappersSupport.InitializeComWrappers(null);
        StartupLog.Write("comwrappers");

        Microsoft.UI.Xaml.Application.Start(callbackParams =>
        {
            // Installs the UI-thread context, so awaits inside App resume on the dispatcher
            // thread.
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            StartupLog.Write("application-start");
            // Application.Start keeps the instance as Application.Current, so the reference can be
            // discarded.
            _ = new App();
        });
    }

    static bool IsSelfTest(string[] args) =>
        args.Any(argument => argument.StartsWith("--self-test-", StringComparison.OrdinalIgnoreCase));

    static void TryMigrateUserData(string reason)
    {
        try
        {
            var result = Core.Settings.UserDataPaths.Migrate(null);
            // An empty list logs "(no legacy files)". Otherwise the entries are comma-joined, for
            // example "copied=a,b".
            var note = result.CopiedEntries.Count == 0
                ? " (no legacy files)"
                : " copied=" + string.Join(",", result.CopiedEntries);
            StartupLog.Write($"{reason} data-dir={result.DataDirectory}{note}");
        }
        catch (Exception exception)
        {
            // Migration failing must never stop the app from running.
            StartupLog.Write($"{reason}-failed " + CredentialTokenStore.FormatException(exception));
        }
    }
}
