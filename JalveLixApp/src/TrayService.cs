/*
 * Puts a notification-area icon on a WinUI window and drives a right-click popup menu from it. The
 * constructor swaps in its own window procedure so the shell's callback messages reach
 * WndProcHandler; Install adds the icon, Refresh rewrites its tooltip from the host status, and
 * Dispose removes the icon and restores the old procedure. ShowMenu rebuilds the menu on each
 * right-click from DesktopHost state and caches the uploads, VOD matches and auction scans it
 * lists, so HandleCommand can map a returned command id back to the same entry.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using JalveLix.Core.Upload;
using JalveLix.Core.Vod;
using Microsoft.UI.Xaml;
using WinRT.Interop;

namespace JalveLix.App;

public sealed class TrayService : IDisposable
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATA
    {
        public int cbSize;
        public nint hWnd;
        public int uID;
        public int uFlags;
        public int uCallbackMessage;
        public nint hIcon;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
    }

    private readonly Window _window;
    private readonly DesktopHost _host;
    private readonly Action _showSettings;
    private readonly Action _exit;
    private readonly nint _hwnd;
    /// <summary>
    /// Holding the delegate in a field keeps it reachable; native code only has the function
    /// pointer, and a collected delegate would leave the window calling freed code.
    /// </summary>
    private readonly WndProc _proc;
    /// <summary>
    /// Every message is passed on to this procedure, and Dispose writes it back.
    /// </summary>
    private readonly nint _previousProc;
    private readonly nint _icon;
    private NOTIFYICONDATA _data;
    /// <summary>
    /// Set only when the shell accepted the icon; Refresh and Dispose do nothing to the icon while
    /// it is false.
    /// </summary>
    private bool _added;

    /// <summary>
    /// WM_APP + 1; the shell sends it back with the mouse message for the icon in lParam.
    /// </summary>
    private const int WmTray = 0x8001;
    private const int WmCommand = 0x0111;
    private const int WmLButtonDblClk = 0x0203;
    private const int WmRButtonUp = 0x0205;
    private const int NimAdd = 0;
    private const int NimModify = 1;
    private const int NimDelete = 2;
    private const int NifMessage = 0x0001;
    private const int NifIcon = 0x0002;
    private const int NifTip = 0x0004;
    private const int IdSignIn = 1001;
    private const int IdSignOut = 1002;
    private const int IdPause = 1003;
    private const int IdResume = 1004;
    private const int IdSettings = 1005;
    private const int IdExit = 1006;
    /// <summary>
    /// Per-entry command ids are base plus list index, e.g. the third recent upload is 2002. The
    /// ranges stay apart because at most 5 recent uploads and 8 VODs or scans are listed.
    /// </summary>
    private const int IdRecentBase = 2000;
    private const int IdVodBase = 3000;
    private const int IdVodUploadBase = 4000;
    private const int IdCheckUpdates = 1007;
    private const int IdApplyUpdate = 1008;
    private const int IdUploadLog = 1009;
    private const int IdAhScanBase = 5000;
    private const int TpmRightButton = 0x0002;
    private const int TpmNoNotify = 0x0080;
    private const int TpmReturnCmd = 0x0100;
    private const uint WmNull = 0;


    [DllImport("shell32", CharSet = CharSet.Unicode)]
    private static extern bool Shell_NotifyIcon(int message, ref NOTIFYICONDATA data);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint SetWindowLongPtr(nint hWnd, int index, nint value);

    [DllImport("user32")]
    private static extern nint CallWindowProc(nint previous, nint hWnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32")]
    private static extern nint CreatePopupMenu();

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern bool AppendMenu(nint menu, int flags, nint id, string text);

    [DllImport("user32")]
    private static extern bool EnableMenuItem(nint menu, int id, int flags);

    [DllImport("user32")]
    private static extern bool DestroyMenu(nint menu);

    [DllImport("user32")]
    private static extern int TrackPopupMenu(nint menu, int flags, int x, int y, int reserved, nint hwnd, int unused);

    [DllImport("user32")]
    private static extern bool GetCursorPos(out POINT point);

    [DllImport("user32")]
    private static extern bool PostMessage(nint hwnd, uint message, nint wParam, nint lParam);

    [DllImport("user32")]
    private static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32", CharSet = CharSet.Unicode)]
    private static extern nint LoadImage(nint inst, string name, int type, int cx, int cy, int fuLoad);

    [DllImport("user32")]
    private static extern nint LoadIcon(nint inst, int name);

    private delegate nint WndProc(nint hWnd, uint msg, nint wParam, nint lParam);

    private struct POINT
    {
        public int X;
        public int Y;
    }

    public TrayService(Window window, DesktopHost host, Action showSettings, Action exit)
    {
        _window = window;
        _host = host;
        _showSettings = showSettings;
        _exit = exit;
        _hwnd = WindowNative.GetWindowHandle(window);
        _proc = WndProcHandler;
        // Index -4 is GWLP_WNDPROC: the window procedure is replaced and the old one returned for
        // chaining.
        _previousProc = SetWindowLongPtr(
            _hwnd,
            -4,
            Marshal.GetFunctionPointerForDelegate(_proc));
        _icon = LoadIcon();
        _data = new NOTIFYICONDATA
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATA>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NifMessage | NifIcon | NifTip,
            uCallbackMessage = WmTray,
            hIcon = _icon,
            szTip = Tip(),
        };
    }

    public void Install()
    {
        if (Shell_NotifyIcon(NimAdd, ref _data))
        {
            _added = true;
        }
    }

    public void Refresh()
    {
        if (!_added)
        {
            return;
        }

        _data.szTip = Tip();
        // Only the tooltip changes; the flags set in the constructor stay in _data and are resent
        // unchanged.
        Shell_NotifyIcon(NimModify, ref _data);
    }

    private string Tip()
    {
        string text = string.IsNullOrWhiteSpace(_host.Status)
            ? "JalveLix"
            : _host.Status;
        // The tip holds 127 characters: "JalveLix", a newline and at most 117 of status. Example: a
        // 200-character status becomes 116 characters plus "…", which is 117.
        if (text.Length > 117)
        {
            text = text[..116] + "…";
        }

        // With two-character Windows line endings the result fits the 128-character szTip buffer,
        // leaving room for its terminator.
        return "JalveLix" + Environment.NewLine + text;
    }

    private nint WndProcHandler(nint hWnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            if (msg == WmTray)
            {
                int notification = lParam.ToInt32();
                // Right-button release opens the menu and a left double-click opens settings;
                // other mouse notifications fall through to the previous procedure.
                if (notification == WmRButtonUp)
                {
                    ShowMenu();
                }
                else if (notification == WmLButtonDblClk)
                {
                    _showSettings();
                }
            }
            else if (msg == WmCommand)
            {
                // The command id is the low word of wParam.
                HandleCommand(wParam.ToInt32() & 0xffff);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged rather than rethrown so it never unwinds into native message
            // dispatch.
            StartupLog.Crash($"TrayService.WndProc msg=0x{msg:X} (handled)", ex);
        }

        // Runs for every message, handled or not, so the window's own behaviour is kept.
        return CallWindowProc(_previousProc, hWnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Snapshot from the last ShowMenu; HandleCommand indexes into it, so it must not change
    /// between building the menu and handling the pick.
    /// </summary>
    private List<UploadRecord> _menuRecent = new();

    private List<VodMatch> _menuVods = new();

    private List<AhScanTransfer> _menuAhScans = new();

    private void ShowMenu()
    {
        nint menu = CreatePopupMenu();
        // The status line is added and then greyed by id 0 with MF_GRAYED, so it reads as a label.
        AppendMenu(menu, 0, 0, "Status: " + Trim(_host.Status, 60));
        EnableMenuItem(menu, 0, 1);
        // 0x0800 is MF_SEPARATOR.
        AppendMenu(menu, 0x0800, 0, string.Empty);
        if (_host.IsSignedIn)
        {
            AppendMenu(menu, 0, IdSignOut, "Sign out");
        }
        else
        {
            AppendMenu(menu, 0, IdSignIn, "Sign in with Battle.net");
        }

        if (_host.Paused)
        {
            AppendMenu(menu, 0, IdResume, "Resume watching");
        }
        else
        {
            AppendMenu(menu, 0, IdPause, "Pause watching");
        }

        _menuRecent = _host.Uploads.Recent(5).ToList();
        if (_menuRecent.Count > 0)
        {
            nint recentMenu = CreatePopupMenu();
            for (int index = 0; index < _menuRecent.Count; index++)
            {
                var record = _menuRecent[index];
                string item = Path.GetFileName(record.SourcePath);
                if (!string.IsNullOrWhiteSpace(record.UploadId))
                {
                    item += " — open";
                }

                // Flag 1 greys the entry when the record has no SiteUrl, so only uploads with a
                // site link can be picked.
                AppendMenu(
                    recentMenu,
                    record.SiteUrl is null ? 1 : 0,
                    IdRecentBase + index,
                    item);
            }

            // 0x10 is MF_POPUP: the submenu handle is passed as the id and the text becomes its
            // parent entry.
            AppendMenu(menu, 0x10, recentMenu, "Recent uploads");
        }

        try
        {
            // A failing lookup leaves an empty list, and the submenu then shows its placeholder
            // line instead of the exception stopping the menu.
            _menuVods = _host.FindVodMatches(20).ToList();
        }
        catch (Exception)
        {
            _menuVods = new();
        }

        nint vodMenu = CreatePopupMenu();
        if (_menuVods.Count == 0)
        {
            AppendMenu(vodMenu, 1, 0, "No VOD matches yet");
        }
        else
        {
            // At most 8 matches are listed even though up to 20 are requested and cached; higher
            // indexes never get a command id.
            int shown = Math.Min(_menuVods.Count, 8);
            for (int index = 0; index < shown; index++)
            {
                var match = _menuVods[index];
                AppendMenu(vodMenu, 0, IdVodBase + index, "Open  " + Trim(match.Label, 50));

                // Each match gets an Open entry followed by one upload line: greyed once uploaded,
                // greyed with a hint when the log has no UploadId or nobody is signed in,
                // otherwise enabled.
                if (_host.VodAlreadyUploaded(match))
                {
                    AppendMenu(vodMenu, 1, 0, "Uploaded  " + Trim(match.Label, 50));
                }
                else if (string.IsNullOrWhiteSpace(match.Log.UploadId) || !_host.IsSignedIn)
                {
                    AppendMenu(vodMenu, 1, 0, "Upload  " + Trim(match.Label, 50) + " (sign in and upload the log first)");
                }
                else
                {
                    AppendMenu(vodMenu, 0, IdVodUploadBase + index, "Upload  " + Trim(match.Label, 50));
                }
            }
        }

        AppendMenu(menu, 0x10, vodMenu, "Matched VODs");

        try
        {
            _menuAhScans = _host.AhScans.Take(8).ToList();
        }
        catch (Exception)
        {
            _menuAhScans = new();
        }

        nint ahMenu = CreatePopupMenu();
        if (_menuAhScans.Count == 0)
        {
            AppendMenu(ahMenu, 1, 0, "No auction scans yet");
        }
        else
        {
            for (int index = 0; index < _menuAhScans.Count; index++)
            {
                var transfer = _menuAhScans[index];
                string when = (transfer.Snapshot.Realm ?? "Realm")
                    + " " + transfer.Snapshot.ScannedAt;
                string state = transfer.Status switch
                {
                    AhScanTransferStatus.Queued => "Queued",
                    AhScanTransferStatus.Uploading =>
                        "Uploading " + transfer.Percent + "%",
                    AhScanTransferStatus.Uploaded => "Uploaded",
                    AhScanTransferStatus.Error =>
                        transfer.Error ?? "Error",
                    _ => transfer.Status.ToString(),
                };
                // Only finished scans with a ScanId can be picked; every other state is a greyed
                // line showing its status text.
                if (transfer.Status == AhScanTransferStatus.Uploaded
                    && !string.IsNullOrWhiteSpace(transfer.ScanId))
                {
                    AppendMenu(ahMenu, 0, IdAhScanBase + index,
                        "Open on site  " + Trim(when + "  " + state, 60));
                }
                else
                {
                    AppendMenu(ahMenu, 1, 0, Trim(when + "  " + state, 60));
                }
            }
        }

        AppendMenu(menu, 0x10, ahMenu, "Auction scans");

        AppendMenu(menu, 0, IdUploadLog, "Upload a log file...");
        AppendMenu(menu, 0, IdCheckUpdates, "Check for updates");
        // Shown only when the last update check found an update; no check yet means false.
        if (_host.LastUpdateCheck?.UpdateAvailable ?? false)
        {
            AppendMenu(menu, 0, IdApplyUpdate, "Install update and restart");
        }
        AppendMenu(menu, 0, IdSettings, "Settings");
        AppendMenu(menu, 0x0800, 0, string.Empty);
        AppendMenu(menu, 0, IdExit, "Exit");
        GetCursorPos(out POINT point);
        // Bringing the window forward before tracking and posting WM_NULL after it let the menu
        // close when the user clicks elsewhere.
        SetForegroundWindow(_hwnd);
        // TPM_RETURNCMD makes the call return the chosen id (0 for none) instead of posting
        // WM_COMMAND, so the pick is handled right here.
        int selected = TrackPopupMenu(
            menu,
            TpmRightButton | TpmNoNotify | TpmReturnCmd,
            point.X,
            point.Y,
            0,
            _hwnd,
            0);
        // Destroying the top menu also destroys the submenus attached with MF_POPUP.
        DestroyMenu(menu);
        PostMessage(_hwnd, WmNull, nint.Zero, nint.Zero);
        if (selected != 0)
        {
            HandleCommand(selected);
        }
    }

    private void HandleCommand(int id)
    {
        switch (id)
        {
            case IdSignIn:
                // The returned tasks are not awaited; SignInAsync catches its own exceptions.
                _ = SignInAsync();
                break;
            case IdSignOut:
                _ = _host.SignOutAsync();
                break;
            case IdPause:
                _host.SetPaused(true);
                break;
            case IdResume:
                _host.SetPaused(false);
                break;
            case IdSettings:
                _showSettings();
                break;
            case IdUploadLog:
                _ = PickAndUploadLogAsync();
                break;
            case IdCheckUpdates:
                _ = _host.CheckForUpdatesAsync();
                break;
            case IdApplyUpdate:
                _ = _host.ApplyUpdateAsync();
                break;
            case IdExit:
                _exit();
                break;
            default:
                // Bases are tested from highest down, so e.g. 4003 fails the 5000 test, matches
                // 4000 and picks VOD upload index 3.
                if (id >= IdAhScanBase)
                {
                    int index = id - IdAhScanBase;
                    // The bounds check drops ids that no longer match the cached snapshot.
                    if (index >= 0 && index < _menuAhScans.Count)
                    {
                        _host.OpenAuctionScan(_menuAhScans[index]);
                    }
                }
                else if (id >= IdVodUploadBase)
                {
                    int index = id - IdVodUploadBase;
                    if (index >= 0 && index < _menuVods.Count)
                    {
                        _ = _host.UploadVodAsync(_menuVods[index]);
                    }
                }
                else if (id >= IdVodBase)
                {
                    int index = id - IdVodBase;
                    if (index >= 0 && index < _menuVods.Count)
                    {
                        _host.OpenVideo(_menuVods[index].Video.VideoPath);
                    }
                }
                else if (id >= IdRecentBase)
                {
                    int index = id - IdRecentBase;
                    if (index >= 0 && index < _menuRecent.Count)
                    {
                        _host.OpenUpload(_menuRecent[index]);
                    }
                }

                break;
        }
    }

    private async Task PickAndUploadLogAsync()
    {
        string? path = await LogFilePicker.PickAsync(_hwnd);
        // A cancelled picker yields no path and nothing is uploaded.
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        await _host.UploadLogFileAsync(path);
    }

    private async Task SignInAsync()
    {
        try
        {
            await _host.SignInAsync();
        }
        catch (Exception)
        {
        }
    }

    private static string Trim(string value, int length) =>
        value.Length <= length ? value : value[..(length - 1)] + "…";

    private static nint LoadIcon()
    {
        string icon = Path.Combine(
            AppContext.BaseDirectory,
            "Assets",
            "app.ico");
        if (File.Exists(icon))
        {
            const int imageIcon = 1;
            const int loadFromFile = 0x0010;
            // Size 0,0 with LR_LOADFROMFILE loads the icon file at its stored size; a failed load
            // falls back to the stock icon.
            nint handle = LoadImage(0, icon, imageIcon, 0, 0, loadFromFile);
            if (handle != nint.Zero)
            {
                return handle;
            }
        }

        const int idcApplication = 32512;
        // 32512 is the stock application icon, loaded from the system with no module handle.
        return LoadIcon(0, idcApplication);
    }

    public void Dispose()
    {
        // The icon is removed before the window procedure is restored.
        if (_added)
        {
            Shell_NotifyIcon(NimDelete, ref _data);
            _added = false;
        }

        if (_previousProc != 0)
        {
            // Restoring the saved procedure stops messages reaching WndProcHandler after disposal.
            SetWindowLongPtr(_hwnd, -4, _previousProc);
        }
    }
}
