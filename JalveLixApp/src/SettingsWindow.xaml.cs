/*
 * Shows and edits the desktop app's settings, and lists recent log uploads, matched video
 * recordings and auction-house scans, all read from the shared DesktopHost. Button handlers write
 * through the host and then call Render directly. Host events (status, VOD transfers, AH scans)
 * only queue a redraw on the window's dispatcher through QueueUi, so a burst of events leads to
 * one pending redraw. The Closed handler sets _closed, closes both requests and unsubscribes, and
 * every render path checks _closed first so nothing draws into a closed window.
 */
using JalveLix.Core.Addon;
using JalveLix.Core.Diagnostics;
using JalveLix.Core.Settings;
using JalveLix.Core.Upload;
using JalveLix.Core.Vod;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;

namespace JalveLix.App;

public sealed partial class SettingsWindow : Window
{
    /// <summary>
    /// Owns settings, profile, uploads, VOD and scan data; this window only reads it and calls into
    /// it, and it outlives the window, hence the unsubscribes on close.
    /// </summary>
    private readonly DesktopHost _host;
    /// <summary>
    /// Captured in the constructor so host events, which may be raised off the UI thread, can be
    /// marshalled back onto this window's thread.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Set by the Closed handler and checked after every await and inside queued callbacks, so late
    /// work does not touch controls of a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// True while code sets ShareEconomy.IsChecked, so ShareEconomy_Changed ignores that change and
    /// does not send it back to the server.
    /// </summary>
    private bool _loadingShare;
    // Runtime refreshes (status, VOD transfers, scans) only ask for a redraw;
    // one drainer redraws. Button handlers call Render() directly: they are
    // the user's own action and want immediate feedback.
    private readonly CoalescedRequest _renderRequest = new CoalescedRequest();
    /// <summary>
    /// Kept apart from _renderRequest so a scan-only change redraws just the scan list, and a
    /// pending full redraw does not swallow it.
    /// </summary>
    private readonly CoalescedRequest _ahScanRequest = new CoalescedRequest();

    public SettingsWindow(DesktopHost host)
    {
        InitializeComponent();
        _host = host;
        _dispatcher = DispatcherQueue;

        // The hard-coded default log folder is only displayed here; RenderCore checks whether it
        // exists on every redraw.
        DefaultFolder.Text = @"C:\Program Files (x86)\World of Warcraft\_forever_\Logs";
        IdleMinutes.Value = host.Settings.IdleMinutes;
        StartWithWindows.IsChecked = host.Settings.StartWithWindows;
        AutoInstallAddon.IsChecked = host.Settings.AutoInstallAddon;
        AutoUpdateApp.IsChecked = host.Settings.AutoUpdateApp;
        UploadChatLoot.IsChecked = host.Settings.UploadChatLoot;
        CustomFolders.Text = string.Join(Environment.NewLine, host.Settings.ExtraFolders);
        // Normalized before display, so the box shows the same form that ApplyFolderSettings saves
        // back.
        GameProcesses.Text = string.Join(Environment.NewLine, ProcessNames.Normalize(host.Settings.GameProcessNames));
        VodFolders.Text = string.Join(Environment.NewLine, host.Settings.VodFolders);
        UpdateFeedUrl.Text = string.IsNullOrWhiteSpace(host.Settings.UpdateFeedUrl)
            ? "https://jalvelix.com/download/win/"
            : host.Settings.UpdateFeedUrl;
        SelectRuleset(host.Settings.AuctionRuleset);
        // The guard wraps the initial assignment because setting IsChecked can raise the Changed
        // event before the user has touched the box; signed-out users with no profile see it
        // checked and disabled.
        _loadingShare = true;
        ShareEconomy.IsChecked = host.Profile?.ShareEconomy ?? true;
        ShareEconomy.IsEnabled = host.IsSignedIn;
        _loadingShare = false;

        // Subscribed only after every control holds its initial value, so an early event redraws a
        // fully populated window.
        _host.StatusChanged += OnStatusChanged;
        _host.VodTransfersChanged += OnVodTransfersChanged;
        _host.AhScansChanged += OnAhScansChanged;
        Closed += (_, _) =>
        {
            _closed = true;
            _renderRequest.Close();
            _ahScanRequest.Close();
            _host.StatusChanged -= OnStatusChanged;
            _host.VodTransfersChanged -= OnVodTransfersChanged;
            _host.AhScansChanged -= OnAhScansChanged;
        };
        // Drawn once from cached host data right away; the library refresh is then awaited in the
        // background and queues a second redraw when it completes.
        Render();
        // Discarding the task is acceptable because RefreshVodsAsync catches and logs its own
        // exceptions.
        _ = RefreshVodsAsync();
    }

    private async void ShareEconomy_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingShare) return;
        try
        {
            var want = ShareEconomy.IsChecked == true;
            // Disabled during the save so a second click cannot start another request while the
            // first is still pending.
            ShareEconomy.IsEnabled = false;
            var ok = await _host.SetShareEconomyAsync(want);
            // The window may have closed during the await; the controls are left alone in that
            // case.
            if (_closed) return;
            ShareEconomyNote.Text = ok
                ? (want
                    ? "Sharing is on. New scans are added to the public Forever economy pages, without your name."
                    : "Sharing is off. New scans stay private to you.")
                : "Could not save this setting. Check that you are signed in and try again.";
            if (!ok)
            {
                // Revert the toggle to the real state.
                _loadingShare = true;
                // Example: the user ticks the box (want is true) and the save fails, so the box
                // returns to unticked; the guard keeps this reset from calling the host again.
                ShareEconomy.IsChecked = !want;
                _loadingShare = false;
            }
            // Re-enabled only while signed in, because the sign-in state can change during the
            // await.
            ShareEconomy.IsEnabled = _host.IsSignedIn;
        }
        catch (Exception ex)
        {
            StartupLog.Crash("SettingsWindow.ShareEconomy (handled)", ex);
        }
    }

    private void OnAhScansChanged()
    {
        // Scan changes rebuild only the scan list through its own request, not the whole window.
        QueueUi(_ahScanRequest, RenderAhScans);
    }

    // Status and VOD transfer changes redraw through the same path, coalesced
    // into one pending redraw.
    private void OnStatusChanged(string status)
    {
        QueueUi(_renderRequest, Render);
    }

    private void OnVodTransfersChanged()
    {
        QueueUi(_renderRequest, Render);
    }

    private async Task RefreshVodsAsync()
    {
        try
        {
            await _host.RefreshVodLibraryAsync();
            // Queued rather than called directly because the await may resume off the UI thread.
            QueueUi(_renderRequest, Render);
        }
        catch (Exception e)
        {
            StartupLog.Crash("SettingsWindow.RefreshVods (handled)", e);
        }
    }

    private void QueueUi(CoalescedRequest request, Action action)
    {
        // At most one redraw queued behind any number of refreshes.
        if (!request.TryRequest()) return;
        try
        {
            // request.Begin runs first inside the callback, even when the window has closed, and
            // also runs when TryEnqueue returns false or throws, so each accepted TryRequest is
            // matched by one Begin and a later request is not blocked by a pending flag with no
            // callback.
            var queued = _dispatcher.TryEnqueue(() =>
            {
                request.Begin();
                if (_closed) return;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    StartupLog.Crash("SettingsWindow.Redraw (handled)", e);
                }
            });
            if (!queued) request.Begin();
        }
        catch (Exception e)
        {
            request.Begin();
            StartupLog.Crash("SettingsWindow.QueueUi (handled)", e);
        }
    }

    private void Render()
    {
        if (_closed) return;
        try
        {
            // Split from RenderCore so one bad control update is logged instead of escaping into a
            // dispatcher callback or a click handler.
            RenderCore();
        }
        catch (Exception e)
        {
            StartupLog.Crash("SettingsWindow.Render (handled)", e);
        }
    }

    private void RenderCore()
    {
        StatusText.Text = _host.Status;
        AccountText.Text = _host.IsSignedIn
            ? "Signed in" + (_host.Profile == null ? "" : " as " + _host.Profile.Label)
            : "Not signed in";
        SignInButton.Visibility = _host.IsSignedIn ? Visibility.Collapsed : Visibility.Visible;
        SignOutButton.Visibility = _host.IsSignedIn ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.Content = _host.Paused ? "Resume watching" : "Pause watching";
        var defaultLogs = @"C:\Program Files (x86)\World of Warcraft\_forever_\Logs";
        // Checked from disk on every redraw, so the note changes once the folder appears without
        // reopening the window.
        DefaultFolderNote.Text = Directory.Exists(defaultLogs)
            ? "This folder will be watched when it exists."
            : "This folder is not on this computer yet. Add a custom folder below if your logs are stored somewhere else.";
        UpdateStatus.Text = _host.LastUpdateCheck?.Message ?? "";
        // Shown only when the last check explicitly reported an update; no check yet (null) hides
        // the button.
        ApplyUpdateButton.Visibility = _host.LastUpdateCheck?.UpdateAvailable == true ? Visibility.Visible : Visibility.Collapsed;
        RenderAddonStatus();

        // Each list is rebuilt from scratch on every render, so rows and their click handlers from
        // earlier renders are discarded with the old children.
        RecentList.Children.Clear();
        var recent = _host.Uploads.Recent(10);
        RecentEmpty.Visibility = recent.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var record in recent)
        {
            var row = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 237, 247)) };
            var name = Path.GetFileName(record.SourcePath);
            // Only uploads that have a site address get a clickable name; the others show plain
            // text with the same status suffix.
            if (record.SiteUrl != null)
            {
                var link = new Hyperlink();
                link.Inlines.Add(new Run { Text = name });
                link.Click += (_, _) => _host.OpenUpload(record);
                row.Inlines.Add(link);
                row.Inlines.Add(new Run { Text = "  " + record.DisplayStatus });
            }
            else
            {
                row.Text = name + "  " + record.DisplayStatus;
            }
            RecentList.Children.Add(row);
        }

        VodList.Children.Clear();
        IReadOnlyList<VodMatch> matches = Array.Empty<VodMatch>();
        // A failed match lookup is swallowed and leaves the list empty, so the empty note is shown
        // instead of breaking the rest of the render.
        try { matches = _host.FindVodMatches(20); }
        catch (Exception) { }
        VodEmpty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var match in matches)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Width = 420, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 237, 247)) };
            var source = new Hyperlink();
            source.Inlines.Add(new Run { Text = match.Label });
            source.Click += (_, _) => _host.OpenVideo(match.Video.VideoPath);
            text.Inlines.Add(source);
            text.Inlines.Add(new Run { Text = "  " + match.Video.Source });
            row.Children.Add(text);

            var state = _host.GetVodRowState(match);
            // A row in the "open" state links to the finished upload; if the row state carries no
            // id, the host resolves one from the match.
            if (state.Kind == "open")
            {
                var open = new Button { Content = "Open on site", Padding = new Thickness(10, 4, 10, 4) };
                open.Click += (_, _) => _host.OpenSession(state.OpenUploadId ?? _host.VodOpenUploadId(match));
                row.Children.Add(open);
            }
            else
            {
                var upload = new Button { Content = state.Label, Padding = new Thickness(10, 4, 10, 4), IsEnabled = state.Enabled };
                if (!string.IsNullOrWhiteSpace(state.Error))
                {
                    // The recorded reason: a bare label is not diagnosable.
                    ToolTipService.SetToolTip(upload, state.Error);
                    var reason = new TextBlock { Text = state.Error, TextWrapping = TextWrapping.Wrap, Width = 260, Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 180, 140)) };
                    row.Children.Add(reason);
                }
                // The handler captures this render's state, so the busy label is chosen from the
                // kind at draw time; after the upload, Render rebuilds the row with the new state.
                upload.Click += async (_, _) =>
                {
                    try
                    {
                        upload.IsEnabled = false;
                        // Example: a row whose kind is "resume" shows "Resuming…" while busy;
                        // every other upload kind shows "Uploading…".
                        upload.Content = state.Kind == "resume" ? "Resuming…" : "Uploading…";
                        await _host.UploadVodAsync(match);
                        Render();
                    }
                    catch (Exception e) { StartupLog.Crash("SettingsWindow.UploadVod (handled)", e); }
                };
                row.Children.Add(upload);
            }
            VodList.Children.Add(row);
        }

        RenderAhScans();
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // The finally block re-enables the button and resyncs the sharing box whether sign-in
        // succeeded, was cancelled or threw; the exception itself is dropped without logging.
        SignInButton.IsEnabled = false;
        try { await _host.SignInAsync(); }
        catch (Exception) { }
        finally { SignInButton.IsEnabled = true; ShowShareEconomy(); Render(); }
    }

    private async void SignOut_Click(object sender, RoutedEventArgs e)
    {
        try { await _host.SignOutAsync(); ShowShareEconomy(); Render(); }
        catch (Exception ex) { StartupLog.Crash("SettingsWindow.SignOut (handled)", ex); }
    }

    // After a sign-in or sign-out the sharing box shows the profile's value, and is usable only
    // while signed in.
    private void ShowShareEconomy()
    {
        _loadingShare = true;
        ShareEconomy.IsChecked = _host.Profile?.ShareEconomy ?? true;
        ShareEconomy.IsEnabled = _host.IsSignedIn;
        _loadingShare = false;
    }

    private async void UploadLog_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The window handle is passed so the picker opens with this window as its owner; an
            // empty or cancelled pick returns before any upload.
            var path = await LogFilePicker.PickAsync(WindowNative.GetWindowHandle(this));
            if (string.IsNullOrWhiteSpace(path)) return;
            await _host.UploadLogFileAsync(path);
            Render();
        }
        catch (Exception ex) { StartupLog.Crash("SettingsWindow.UploadLog (handled)", ex); }
    }

    private void Pause_Click(object sender, RoutedEventArgs e) { _host.SetPaused(!_host.Paused); Render(); }

    private void SelectRuleset(string value)
    {
        // The stored value and each item's Tag are both normalized and compared ordinally, so a
        // match needs the exact normalized text; an unknown or empty value falls back to the first
        // item.
        var wanted = AhRuleset.Normalize(value);
        foreach (var item in AuctionRuleset.Items)
            if (item is ComboBoxItem box
                && string.Equals(box.Tag as string ?? "", wanted, StringComparison.Ordinal))
            {
                AuctionRuleset.SelectedItem = box;
                return;
            }
        AuctionRuleset.SelectedIndex = 0;
    }

    private string SelectedRuleset()
    {
        // With nothing selected the saved ruleset is the empty string rather than a normalized
        // default.
        if (AuctionRuleset.SelectedItem is ComboBoxItem box)
            return AhRuleset.Normalize(box.Tag as string);
        return "";
    }

    // Rebuilding the scan list must never take the render path down with it;
    // whatever throws is logged.
    private void RenderAhScans()
    {
        if (_closed) return;
        try
        {
            RenderAhScansCore();
        }
        catch (Exception e)
        {
            StartupLog.Crash("SettingsWindow.RenderAhScans (handled)", e);
        }
    }

    private void RenderAhScansCore()
    {
        AhScanList.Children.Clear();
        var scans = _host.AhScans;
        AhScanEmpty.Visibility = scans.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var index = 0;
        // Each row is built inside its own try, so one malformed scan adds a placeholder row
        // instead of ending the list.
        foreach (var scan in scans)
        {
            index++;
            try
            {
                AhScanList.Children.Add(BuildAhScanRow(scan));
            }
            catch (Exception e)
            {
                // The log line records position, status, percent, whether an id is present and
                // field lengths, not the scan's own text.
                StartupLog.Crash(
                    $"SettingsWindow.AhScanRow (handled) row={index}/{scans.Count} status={scan.Status} percent={scan.Percent}"
                    + $" hasScanId={!string.IsNullOrWhiteSpace(scan.ScanId)} errorLength={scan.Error?.Length ?? 0}"
                    + $" placeLength={scan.Snapshot?.DisplayPlace?.Length ?? 0}",
                    e);
                // The placeholder uses null-conditional access because a missing snapshot may be
                // what made the row fail.
                try { AhScanList.Children.Add(new TextBlock { Text = "Scan " + scan.Snapshot?.ScannedAt + " (row could not be shown)" }); }
                catch (Exception) { }
            }
        }
    }

    private UIElement BuildAhScanRow(AhScanTransfer scan)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var place = scan.Snapshot.DisplayPlace;
        // Example: an empty place gives just the scan time as the label; a non-empty one is
        // followed by two spaces and then the time.
        var label = (place.Length > 0 ? place + "  " : "") + scan.Snapshot.ScannedAt;
        var state = scan.Status switch
        {
            AhScanTransferStatus.Queued => "Queued",
            AhScanTransferStatus.Uploading => $"Uploading {scan.Percent}%",
            AhScanTransferStatus.Uploaded => "Uploaded",
            AhScanTransferStatus.Error => scan.Error ?? "Error",
            _ => scan.Status.ToString(),
        };
        // Scan content comes from the game client; control characters in it
        // are stripped before it is shown.
        var text = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Width = 420,
            Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 232, 237, 247)),
            Text = StripControlCharacters(label.Trim() + "  " + state),
        };
        row.Children.Add(text);

        // The button appears only when an upload finished and returned a scan id; an uploaded scan
        // without an id gets text only.
        if (scan.Status == AhScanTransferStatus.Uploaded && !string.IsNullOrWhiteSpace(scan.ScanId))
        {
            var open = new Button { Content = "Open on site", Padding = new Thickness(10, 4, 10, 4) };
            open.Click += (_, _) => _host.OpenAuctionScan(scan);
            row.Children.Add(open);
        }
        return row;
    }

    private static string StripControlCharacters(string text)
        => new string(text.Where(c => !char.IsControl(c) || c == '\t' || c == '\n').ToArray());

    private void RenderAddonStatus()
    {
        try
        {
            // A failing status read shows a fixed message instead of aborting the whole render.
            var status = _host.GetAddonStatus();
            AddonStatusText.Text = status.Summary;
        }
        catch (Exception)
        {
            AddonStatusText.Text = "The addon status could not be read.";
        }
    }

    private void InstallAddon_Click(object sender, RoutedEventArgs e)
    {
        // Apply the folder settings first so a newly added custom folder is used.
        ApplyFolderSettings();
        // A failure is logged, and the finally block re-enables the button and redraws.
        InstallAddonButton.IsEnabled = false;
        try
        {
            // Called synchronously on the UI thread, so the disabled button stays disabled only
            // while this call runs.
            _host.InstallAddon();
        }
        catch (Exception ex)
        {
            StartupLog.Crash("SettingsWindow.InstallAddon (handled)", ex);
        }
        finally
        {
            InstallAddonButton.IsEnabled = true;
            Render();
        }
    }

    private void ApplyFolderSettings()
    {
        var settings = _host.Settings;
        // An empty number box gives NaN, which becomes 3; other values are clamped to 1–30 and
        // then truncated, so 45 gives 30 and 2.7 gives 2.
        settings.IdleMinutes = (int)Math.Clamp(double.IsNaN(IdleMinutes.Value) ? 3 : IdleMinutes.Value, 1, 30);
        settings.StartWithWindows = StartWithWindows.IsChecked == true;
        // Here and on the next line an indeterminate box (null) counts as on, whereas
        // StartWithWindows and UploadChatLoot treat null as off.
        settings.AutoInstallAddon = AutoInstallAddon.IsChecked != false;
        settings.AutoUpdateApp = AutoUpdateApp.IsChecked != false;
        settings.UploadChatLoot = UploadChatLoot.IsChecked == true;
        settings.ExtraFolders = ProcessNames.ParseLines(CustomFolders.Text);
        settings.GameProcessNames = ProcessNames.Normalize(ProcessNames.ParseLines(GameProcesses.Text)).ToList();
        settings.VodFolders = ProcessNames.ParseLines(VodFolders.Text);
        // A blank feed box falls back to the default update feed address; any other text is saved
        // trimmed.
        settings.UpdateFeedUrl = string.IsNullOrWhiteSpace(UpdateFeedUrl.Text) ? "https://jalvelix.com/download/win/" : UpdateFeedUrl.Text.Trim();
        settings.AuctionRuleset = SelectedRuleset();
        _host.SaveSettings(settings);
        // Written back after saving so the boxes show the normalized process list and the
        // effective feed address.
        GameProcesses.Text = string.Join(Environment.NewLine, settings.GameProcessNames);
        UpdateFeedUrl.Text = settings.UpdateFeedUrl;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Save applies every field in the form, not only folders, and then redraws so the notes
        // reflect the new settings.
        ApplyFolderSettings();
        Render();
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        try { await _host.CheckForUpdatesAsync(); Render(); }
        catch (Exception ex) { StartupLog.Crash("SettingsWindow.CheckUpdates (handled)", ex); }
    }

    private async void ApplyUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing is redrawn after applying the update; a failure is only logged.
        try { await _host.ApplyUpdateAsync(); }
        catch (Exception ex) { StartupLog.Crash("SettingsWindow.ApplyUpdate (handled)", ex); }
    }
}
