using System;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace JalveLix.App;

/// <summary>
/// The app's start: the host that does the work, a hidden window that carries the tray icon, and
/// the settings window, which a second launch brings forward.
/// </summary>
public partial class App : Application
{
    private DispatcherQueue? _dispatcher;
    private DesktopHost? _host;
    private HiddenWindow? _window;
    private TrayService? _tray;
    private SettingsWindow? _settings;

    public App()
    {
        InitializeComponent();
        // The settings window comes and goes; only Exit ends the tray app.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        UnhandledException += (_, args) => StartupLog.Crash("App.UnhandledException", args.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            _dispatcher = DispatcherQueue.GetForCurrentThread();
            _host = DesktopHost.Create();
            _window = new HiddenWindow();
            _tray = new TrayService(_window, _host, ShowSettings, ExitApp);
            _tray.Install();
            _host.StatusChanged += _ => _dispatcher.TryEnqueue(() => _tray?.Refresh());
            Program.Guard.Signalled += () => _dispatcher.TryEnqueue(ShowSettings);
            _ = StartHostAsync(_host);
            if (!LaunchOptions.StartInTray)
                ShowSettings();
            StartupLog.Write("app-launched");
        }
        catch (Exception exception)
        {
            StartupLog.Crash("App.OnLaunched", exception);
            ExitApp();
        }
    }

    private async Task StartHostAsync(DesktopHost host)
    {
        try
        {
            await host.StartAsync();
            _tray?.Refresh();
        }
        catch (Exception exception)
        {
            StartupLog.Crash("DesktopHost.StartAsync", exception);
        }
    }

    /// <summary>Opens the settings window, or brings the open one forward.</summary>
    private void ShowSettings()
    {
        if (_host is null)
            return;
        if (_settings is null)
        {
            _settings = new SettingsWindow(_host);
            _settings.Closed += (_, _) => _settings = null;
        }
        _settings.Activate();
    }

    private void ExitApp()
    {
        StartupLog.Write("app-exit");
        _tray?.Dispose();
        _tray = null;
        _host?.Dispose();
        _host = null;
        Program.Guard?.Dispose();
        Exit();
    }
}
