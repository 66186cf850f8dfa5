/*
 * Runs the desktop uploader. Create builds the data folder, settings, one shared HttpClient and
 * every upload service. StartAsync then loads sign-in state, starts folder watchers, syncs the
 * addon, hooks power resume and starts a timer that calls Tick. Watcher events and folder rescans
 * pass log file sizes to the log-watch engine, and its FileReady event leads to
 * UploadLogFileAsync. Each tick also flushes session labels, polls the game process, uploads
 * auction, craft, character and loot data, and drives auto-update. Interlocked flags keep
 * background jobs from overlapping, and a host-work counter holds back an update while uploads are
 * in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using JalveLix.Core;
using JalveLix.Core.Addon;
using JalveLix.Core.Auth;
using JalveLix.Core.IO;
using JalveLix.Core.Profile;
using JalveLix.Core.Settings;
using JalveLix.Core.Update;
using JalveLix.Core.Upload;
using JalveLix.Core.Vod;
using JalveLix.Core.Watcher;
using JalveLix.App.Update;

namespace JalveLix.App;

/// <summary>
/// Only Create can build an instance because the constructor is private. Dispose cancels pending
/// work, stops the timer, watchers and power hook, and may hand off a pending update.
/// </summary>
public sealed class DesktopHost : IDisposable
{
    private readonly ISettingsStore _settingsStore;
    private readonly AuthService _auth;
    private readonly ProfileClient _profileClient;
    private readonly UploadService _uploads;
    private readonly VodApiClient _vodUploads;
    private readonly AhScanUploader _ahScans;
    private readonly CraftUploader _craft;
    private readonly CharacterUploader _characters;
    private readonly ChatLogUploader _chat;
    private readonly LootDropUploader _lootDrops;
    /// <summary>
    /// Time of the last RetryChatAttachAsync pass. It starts at its default value, so the first
    /// pass is never throttled.
    /// </summary>
    private DateTimeOffset _lastChatRetry;
    private readonly LogWatchEngine _engine;
    private readonly SystemFileSystem _files = new();
    /// <summary>
    /// Not readonly because SaveSettings replaces it. The auction uploader's lambda reads it
    /// through the host, so it always sees the current tracker.
    /// </summary>
    private GameProcessTracker _processTracker;
    private readonly List<FileSystemWatcher> _watchers = new();
    private readonly CancellationTokenSource _cts = new();
    private AutoUpdateScheduler _autoUpdate = new();
    private readonly SessionLabelCatalog _sessionLabels = new();
    /// <summary>
    /// Keyed by VodTransferKey and compared case-insensitively. Progress callbacks write it and UI
    /// readers read it, possibly on different threads, so every access locks _vodTransferGate.
    /// </summary>
    private readonly Dictionary<string, VodTransferState> _vodTransfers = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _vodTransferGate = new();
    private IAppUpdater _updater;
    private IVodDetector _vod;
    private Timer _timer;
    /// <summary>
    /// Count of log and video uploads started by this host, changed only through Interlocked. While
    /// it is above zero, IsBusyForUpdate blocks an automatic update apply.
    /// </summary>
    private int _hostWork;
    /// <summary>
    /// 0/1 guard so only one RunAutoUpdateCycleAsync runs at a time.
    /// </summary>
    private int _autoUpdateRunning;
    /// <summary>
    /// Set when an apply starts and cleared only if that apply throws. Dispose and MaybeAutoUpdate
    /// read it to avoid starting a second apply.
    /// </summary>
    private bool _applyingUpdate;
    private bool _powerHooked;
    private bool _disposed;
    /// <summary>
    /// Throttle timestamp for MaybeFlushSessionLabels. It starts at its default value, so the first
    /// eligible tick flushes.
    /// </summary>
    private DateTimeOffset _lastLabelFlush;
    /// <summary>
    /// 0/1 guard so label flushes never overlap.
    /// </summary>
    private int _labelFlushRunning;
    /// <summary>
    /// Video library from the last successful RefreshVodLibraryAsync. Until then it is null, and
    /// FindServerVod returns null, so only local history counts.
    /// </summary>
    private UploadLibrary _library;
    /// <summary>
    /// 0/1 guard so only one SyncAndUploadAhScansAsync runs at a time. Overlapping calls return at
    /// once rather than queueing.
    /// </summary>
    private int _ahScanWork;

    public string Status { get; private set; } = "Starting…";

    private DesktopHost(
        ISettingsStore settingsStore,
        AuthService auth,
        ProfileClient profileClient,
        UploadService uploads,
        VodApiClient vodUploads,
        AhScanUploader ahScans,
        CraftUploader craft,
        CharacterUploader characters,
        ChatLogUploader chat,
        LootDropUploader lootDrops,
        LogWatchEngine engine,
        GameProcessTracker processTracker,
        AppSettings settings,
        IAppUpdater updater,
        IVodDetector vod)
    {
        _settingsStore = settingsStore;
        _auth = auth;
        _profileClient = profileClient;
        _uploads = uploads;
        _vodUploads = vodUploads;
        _ahScans = ahScans;
        _craft = craft;
        _characters = characters;
        _chat = chat;
        _lootDrops = lootDrops;
        _engine = engine;
        _processTracker = processTracker;
        _updater = updater;
        _vod = vod;
        Settings = settings;
        // Priority order is error, then duplicate, then the raw status while no upload id exists,
        // then success. Example: Error null, SkippedDuplicate false, UploadId "abc", SourcePath
        // "C:\Logs\a.txt" gives "Uploaded a.txt".
        _uploads.Changed += record =>
        {
            Status = record.Error
                ?? (record.SkippedDuplicate
                    ? "Already uploaded"
                    : string.IsNullOrWhiteSpace(record.UploadId)
                        ? record.Status
                        : "Uploaded " + Path.GetFileName(record.SourcePath));
            StatusChanged?.Invoke(Status);
        };
        // The task is discarded. UploadLogFileAsync catches its own exceptions, so a failed upload
        // only changes Status.
        _engine.FileReady += ev => _ = HandleReadyAsync(ev);
        // An uploading transfer wins over a failed one. If neither exists, Status is left as it
        // was and only AhScansChanged fires.
        _ahScans.Changed += () =>
        {
            AhScansChanged?.Invoke();
            var uploading = _ahScans.Transfers.FirstOrDefault(t => t.Status == AhScanTransferStatus.Uploading);
            if (uploading is not null)
            {
                SetStatus($"Uploading auction scan… {uploading.Percent}%");
                return;
            }

            var failed = _ahScans.Transfers.FirstOrDefault(t => t.Status == AhScanTransferStatus.Error);
            if (failed is not null)
            {
                SetStatus(failed.Error ?? "Auction scan upload failed");
            }
        };
    }

    /// <summary>
    /// SaveSettings replaces the whole object. Paused and every settings lambda read the current
    /// instance.
    /// </summary>
    public AppSettings Settings { get; private set; }
    public UserProfile Profile { get; private set; }
    public bool IsSignedIn => _auth.IsSignedIn();
    public bool Paused => Settings.Paused;
    public UploadService Uploads => _uploads;
    public IAppUpdater Updater => _updater;
    public IVodDetector Vod => _vod;
    public UpdateCheckResult LastUpdateCheck { get; private set; }

    public event Action<string> StatusChanged;
    public event Action VodTransfersChanged;
    public event Action AhScansChanged;
    public IReadOnlyList<AhScanTransfer> AhScans => _ahScans.Transfers;

    /// <summary>
    /// Order matters here. Migration runs before any path is built, and settings load before the
    /// upload service (Paused) and the engine options. One HttpClient with a six-hour timeout
    /// serves auth, profile, uploads, scans, craft and characters. Token providers are lambdas, so
    /// each request asks auth for the current id token.
    /// </summary>
    public static DesktopHost Create()
    {
        var migration = UserDataPaths.Migrate();
        var root = migration.DataDirectory;
        Directory.CreateDirectory(root);
        // The migration is logged only when it actually copied entries.
        if (migration.CopiedEntries.Count > 0)
        {
            StartupLog.Write("user-data-migrated " + string.Join(",", migration.CopiedEntries));
        }

        var settingsStore = new JsonSettingsStore(UserDataPaths.SettingsPath(root));
        var settings = settingsStore.Load();
        // This shared client's six-hour timeout applies to every request sent through it.
        var http = new HttpClient
        {
            BaseAddress = new Uri("https://api.uploads.example"),
            Timeout = TimeSpan.FromHours(6),
        };
        var auth = new AuthService(
            new CredentialTokenStore(),
            new WindowsBrowserLauncher(),
            new HttpListenerLoopbackServer(),
            http);
        var profileClient = new ProfileClient(http, ct => auth.GetIdTokenAsync(ct));
        var checkpoints = new JsonCheckpointStore(Path.Combine(root, "checkpoints"));
        var history = new JsonUploadHistory(Path.Combine(root, "history.json"));
        var api = new UploadApiClient(http, ct => auth.GetIdTokenAsync(ct), checkpoints);
        var uploads = new UploadService(api, history) { Paused = settings.Paused };
        var vodUploads = new VodApiClient(
            api,
            http,
            new JsonVodCheckpointStore(Path.Combine(root, "vod-checkpoints")),
            new JsonVodUploadHistory(Path.Combine(root, "vod-history.json")));
        var engine = new LogWatchEngine(settings.ToWatchOptions());
        var processTracker = CreateProcessTracker(settings);
        // The scan uploader reads the host's current tracker and settings, which a save replaces.
        DesktopHost host = null;
        var ahScans = new AhScanUploader(
            http,
            ct => auth.GetIdTokenAsync(ct),
            new JsonAhScanHistory(Path.Combine(root, "ah-scan-history.json")),
            auth.IsSignedIn,
            () => host._processTracker.IsRunning,
            () => host.Settings.AuctionRuleset);
        var craft = new CraftUploader(http, ct => auth.GetIdTokenAsync(ct), Path.Combine(root, "craft-upload-state.json"));
        var characters = new CharacterUploader(http, ct => auth.GetIdTokenAsync(ct), Path.Combine(root, "character-upload-state.json"));
        var chat = new ChatLogUploader(api, Path.Combine(root, "chat-upload-state.json"));
        var lootDrops = new LootDropUploader(api, Path.Combine(root, "loot-drop-upload-state.json"));
        // The assignment inside the return fills the variable captured by the auction uploader's
        // lambdas.
        return host = new DesktopHost(settingsStore, auth, profileClient, uploads, vodUploads, ahScans, craft, characters, chat, lootDrops, engine, processTracker, settings, CreateUpdater(settings), CreateVodDetector(settings));
    }

    /// <summary>
    /// Expected to run once, after Create. Auth must load before the IsSignedIn check.
    /// </summary>
    public async Task StartAsync()
    {
        await _auth.LoadAsync();
        if (IsSignedIn)
        {
            try
            {
                Profile = await _profileClient.GetAsync();
            }
            catch (Exception)
            {
                // The profile is optional, so degrade to the token's display name.
                Profile = new UserProfile { DisplayName = _auth.Current?.DisplayLabel() };
            }
        }

        // Also scans logs already in each folder, so logs written while the app was closed reach
        // the engine.
        ApplyWatchers();
        WindowsStartup.SetEnabled(Settings.StartWithWindows);
        SyncAddons();
        HookPowerResume();
        // The scheduler is replaced before the timer starts, so the first Tick uses the launch
        // delay rather than the field's default instance.
        _autoUpdate = new AutoUpdateScheduler(initialDelay: LaunchOptions.AutoUpdateInitialDelay, interval: AutoUpdateScheduler.DefaultInterval);
        if (!string.IsNullOrWhiteSpace(_updater.CurrentVersion))
        {
            StartupLog.Write("current-version=" + _updater.CurrentVersion);
        }

        // First tick after 2 seconds, then every 5 seconds. System.Threading.Timer runs the
        // callback on thread-pool threads.
        _timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5));
        // Not awaited. The method guards itself against overlap and swallows its own failures.
        _ = SyncAndUploadAhScansAsync(importRemote: IsSignedIn);
        SetStatus(InitialStatus());
        // Runs after the initial status, so an "Updated to" message replaces it.
        ConsumeUpdateNotice();
    }

    /// <summary>
    /// Status shows the failure message and the exception is rethrown, so the caller also sees the
    /// failure.
    /// </summary>
    public async Task SignInAsync()
    {
        SetStatus("Sign in with Battle.net in your browser…");
        try
        {
            await _auth.SignInAsync(_cts.Token);
            try
            {
                // A failed profile fetch falls back to the token's display label, as in
                // StartAsync.
                Profile = await _profileClient.GetAsync(_cts.Token);
            }
            catch (Exception)
            {
                Profile = new UserProfile { DisplayName = _auth.Current?.DisplayLabel() };
            }

            SetStatus("Signed in" + (Profile is null ? "" : $" as {Profile.Label}"));
            // A new sign-in imports remote scans. RetryReadyLogs re-raises logs that became ready
            // while signed out, because HandleReadyAsync skipped them.
            _ = SyncAndUploadAhScansAsync(importRemote: true);
            RetryReadyLogs();
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Sign-out failures propagate without a status change. Profile is cleared only when revocation
    /// completes.
    /// </summary>
    public async Task SignOutAsync()
    {
        await _auth.SignOutAsync(revokeRemote: true, _cts.Token);
        Profile = null;
        SetStatus("Signed out");
    }

    /// <summary>
    /// Updates both the settings object and the upload service, so an automatic upload and the
    /// service agree. Unpausing re-raises logs skipped while paused.
    /// </summary>
    public void SetPaused(bool paused)
    {
        Settings.Paused = paused;
        _uploads.Paused = paused;
        _settingsStore.Save(Settings);
        if (!paused)
        {
            RetryReadyLogs();
        }

        SetStatus(paused ? "Paused" : InitialStatus());
    }

    /// <summary>
    /// Persists the opt-in that lets your gold and market-value history contribute to
    /// the site's aggregate market trends. Returns false rather than throwing.
    /// </summary>
    public async Task<bool> SetShareEconomyAsync(bool share)
    {
        // Signed out means false with no network call.
        if (!IsSignedIn)
        {
            return false;
        }

        try
        {
            bool ok = await _profileClient.SetShareEconomyAsync(share, _cts.Token);
            if (ok)
            {
                // The replacement sets only DisplayName, BattleTag and ShareEconomy. If Profile
                // was null, the first two are null.
                Profile = new UserProfile
                {
                    DisplayName = Profile?.DisplayName,
                    BattleTag = Profile?.BattleTag,
                    ShareEconomy = share,
                };
            }

            return ok;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Settings is assigned first because ApplyWatchers, SyncAddons, the scan uploader's lambdas
    /// and InitialStatus all read it. The process tracker, app updater and video detector are
    /// rebuilt from the new settings.
    /// </summary>
    public void SaveSettings(AppSettings settings)
    {
        Settings = settings;
        _uploads.Paused = settings.Paused;
        _settingsStore.Save(settings);
        WindowsStartup.SetEnabled(settings.StartWithWindows);
        _processTracker = CreateProcessTracker(settings);
        _updater = CreateUpdater(settings);
        _vod = CreateVodDetector(settings);
        ApplyWatchers();
        SyncAddons();
        _ahScans.ApplySettingsRuleset();
        _ = SyncAndUploadAhScansAsync(importRemote: IsSignedIn);
        SetStatus(InitialStatus());
    }

    /// <summary>
    /// A single status is returned unchanged. Otherwise the result is a combined status: with zero
    /// statuses, Any gives Installed false.
    /// </summary>
    public AddonStatus GetAddonStatus()
    {
        var statuses = GetAddonStatuses();
        if (statuses.Count == 1)
        {
            return statuses[0];
        }

        return new AddonStatus
        {
            Installed = statuses.Any(status => status.Installed),
            BundledVersion = AddonInstaller.BundledVersion,
            SummaryOverride = CreateAddonUpdater().CombinedSummary(Settings),
        };
    }

    public IReadOnlyList<AddonStatus> GetAddonStatuses()
    {
        return CreateAddonUpdater().Preview(Settings);
    }

    /// <summary>
    /// With no installs found, this falls back to AddonInstaller.Install. Otherwise it force-syncs
    /// each root in turn and stops at the first clean install or the first staged result.
    /// </summary>
    public AddonStatus InstallAddon()
    {
        var updater = CreateAddonUpdater();
        var bundled = AddonInstaller.FindBundledAddon();
        var roots = GameInstallLocator.ExistingInstalls(Settings, probedRoots: WindowsInstallPathProbe.FindForeverRoots());
        AddonStatus last = null;
        if (roots.Count == 0)
        {
            last = AddonInstaller.Install(Settings);
        }
        else
        {
            // If no root succeeds or stages, last holds the result for the final root tried.
            foreach (var root in roots)
            {
                last = updater.SyncRoot(root, bundled, force: true);
                if (last.Installed && string.IsNullOrWhiteSpace(last.Error))
                {
                    break;
                }

                if (last.Staged)
                {
                    break;
                }
            }
        }

        // The fallback covers last being null. Status shows the error when there is one, otherwise
        // the summary.
        var result = last ?? new AddonStatus { Installed = false, Error = "No Forever client folder was found." };
        SetStatus(result.Error ?? result.Summary);
        return result;
    }

    /// <summary>
    /// Shell execute opens the URL with the system default handler. A null SiteUrl is a silent
    /// no-op.
    /// </summary>
    public void OpenUpload(UploadRecord record)
    {
        if (record.SiteUrl is null)
        {
            return;
        }

        Process.Start(new ProcessStartInfo(record.SiteUrl) { UseShellExecute = true });
    }

    /// <summary>
    /// A missing file is ignored rather than reported.
    /// </summary>
    public void OpenVideo(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }

    /// <summary>
    /// Blank ids are ignored. Otherwise the session page URL opens through the shell.
    /// </summary>
    public void OpenSession(string uploadId)
    {
        if (string.IsNullOrWhiteSpace(uploadId))
        {
            return;
        }

        Process.Start(new ProcessStartInfo(AppConstants.SessionPageUrl(uploadId)) { UseShellExecute = true });
    }

    /// <summary>
    /// Local upload history is checked first. The server's "uploaded" status counts only after a
    /// library refresh, because FindServerVod needs _library.
    /// </summary>
    public bool VodAlreadyUploaded(VodMatch match)
    {
        return _vodUploads.AlreadyUploaded(match.Video, match.Log.UploadId) || FindServerVod(match)?.Status == "uploaded";
    }

    /// <summary>
    /// Fallback chain: the id in local history, then the server record's id, then the log's own
    /// upload id.
    /// </summary>
    public string VodOpenUploadId(VodMatch match)
    {
        return _vodUploads.ExistingUploadId(match.Video, match.Log.UploadId) ?? FindServerVod(match)?.UploadId ?? match.Log.UploadId;
    }

    /// <summary>
    /// Checks run in priority order: error, in progress, uploaded, pending on server, signed out,
    /// no log id, ready. Example: a transfer at 40% gives "Uploading 40%" with the button disabled.
    /// A transfer at 100% with no error skips both transfer checks and depends on
    /// VodAlreadyUploaded.
    /// </summary>
    public VodRowState GetVodRowState(VodMatch match)
    {
        var key = VodTransferKey(match);
        VodTransferState transfer;
        lock (_vodTransferGate)
        {
            _vodTransfers.TryGetValue(key, out transfer);
        }

        // The property pattern matches only a non-null transfer whose Error is non-null.
        if (transfer is { Error: not null })
        {
            return new VodRowState("error", "Retry", true, transfer.Percent, null, transfer.Error);
        }

        if (transfer is { Percent: < 100 })
        {
            return new VodRowState("uploading", $"Uploading {transfer.Percent}%", false, transfer.Percent);
        }

        if (VodAlreadyUploaded(match))
        {
            return new VodRowState("open", "Open on site", true, 100, VodOpenUploadId(match));
        }

        var server = FindServerVod(match);
        if (server?.Status == "pending")
        {
            // Resume is enabled only when signed in and either the log or the server record has an
            // upload id.
            return new VodRowState("resume", "Resume upload", IsSignedIn && !string.IsNullOrWhiteSpace(match.Log.UploadId ?? server.UploadId), 0);
        }

        if (!IsSignedIn)
        {
            return new VodRowState("upload", "Upload", false, null, null, "Sign in with Battle.net to upload a video.");
        }

        if (string.IsNullOrWhiteSpace(match.Log.UploadId))
        {
            return new VodRowState("upload", "Upload", false, null, null, "Upload the combat log first, then attach the video.");
        }

        return new VodRowState("upload", "Upload", true);
    }

    /// <summary>
    /// Stores the library, then imports its videos into local history matched against up to 50
    /// recent logs. Failures are only logged. After ConfigureAwait(false), VodTransfersChanged may
    /// fire on a thread-pool thread.
    /// </summary>
    public async Task RefreshVodLibraryAsync()
    {
        if (!IsSignedIn)
        {
            return;
        }

        try
        {
            var library = await _vodUploads.GetLibraryAsync(_cts.Token).ConfigureAwait(false);
            _library = library;
            _vodUploads.ImportServerVods(library.Vods ?? [], FindVodMatches(50));
            VodTransfersChanged?.Invoke();
        }
        catch (Exception ex)
        {
            StartupLog.Error("Could not refresh videos from the site.", ex);
        }
    }

    /// <summary>
    /// The upload id may come from the server record. The transfer key still uses
    /// match.Log.UploadId, so it matches the key GetVodRowState looks up.
    /// </summary>
    public async Task UploadVodAsync(VodMatch match)
    {
        if (!IsSignedIn)
        {
            SetStatus("Sign in with Battle.net to upload a video.");
            return;
        }

        var uploadId = match.Log.UploadId ?? FindServerVod(match)?.UploadId;
        if (string.IsNullOrWhiteSpace(uploadId))
        {
            SetStatus("Upload the combat log first, then attach the video.");
            return;
        }

        var name = Path.GetFileName(match.Video.VideoPath);
        var key = VodTransferKey(match);
        if (VodAlreadyUploaded(match))
        {
            SetStatus("Already uploaded " + name);
            return;
        }

        // The row shows as uploading at 0% before any progress arrives.
        SetTransfer(key, new VodTransferState(0, "starting", null));
        // Counted as host work until the finally block, so no automatic update applies mid-upload.
        BeginHostWork();
        try
        {
            SetStatus($"Uploading {name}…");
            // Progress<T> posts each report to the synchronization context captured here, or to
            // the thread pool when there is none.
            var progress = new Progress<VodUploadProgress>(update =>
            {
                SetTransfer(key, new VodTransferState(update.Percent, update.Stage, null));
                SetStatus($"Uploading {name}… {update.Percent}%");
            });
            var result = await _vodUploads.UploadAsync(
                match.Video.VideoPath,
                uploadId,
                match.Video.StartedAt,
                match.Video.EndedAt,
                _cts.Token,
                progress);
            // Only a non-empty error with status "blocked" or "failed" counts as failure. Any
            // other result is recorded as uploaded.
            if (result.AlreadyUploaded)
            {
                SetTransfer(key, new VodTransferState(100, "uploaded", null));
                SetStatus("Already uploaded " + name);
            }
            else if (!string.IsNullOrWhiteSpace(result.Error) && result.Status is "blocked" or "failed")
            {
                SetTransfer(key, new VodTransferState(0, "failed", result.Error));
                SetStatus(result.Error);
                StartupLog.Error($"Video upload failed for {name}: {result.Error}");
            }
            else
            {
                SetTransfer(key, new VodTransferState(100, "uploaded", null));
                SetStatus("Uploaded " + name);
            }

            // Runs after every non-throwing result, so server state and the row's open id are
            // picked up.
            await RefreshVodLibraryAsync().ConfigureAwait(false);
        }
        catch (QuotaException ex)
        {
            SetTransfer(key, new VodTransferState(0, "failed", ex.Message));
            SetStatus(ex.Message);
            StartupLog.Error($"Video upload blocked for {name}", ex);
        }
        catch (Exception ex)
        {
            var friendly = FriendlyVodError(ex);
            SetTransfer(key, new VodTransferState(0, "failed", friendly));
            SetStatus(friendly);
            StartupLog.Error($"Video upload failed for {name}", ex);
        }
        finally
        {
            EndHostWork();
        }
    }

    /// <summary>
    /// Null before the first library refresh.
    /// </summary>
    private LibraryVod FindServerVod(VodMatch match)
    {
        if (_library is null)
        {
            return null;
        }

        return _vodUploads.FindServerVod(_library.Vods, match.Video, match.Log.UploadId);
    }

    /// <summary>
    /// The event is raised after the lock is released, so handlers never run while the gate is
    /// held.
    /// </summary>
    private void SetTransfer(string key, VodTransferState state)
    {
        lock (_vodTransferGate)
        {
            _vodTransfers[key] = state;
        }

        VodTransfersChanged?.Invoke();
    }

    /// <summary>
    /// Example: "D:\Videos\run.mp4|abc". A null UploadId gives "D:\Videos\run.mp4|".
    /// </summary>
    private static string VodTransferKey(VodMatch match)
        => $"{match.Video.VideoPath}|{match.Log.UploadId}";

    /// <summary>
    /// API messages pass through unchanged. A sharing violation is recognized by its message text
    /// or its HResult. FileNotFoundException derives from IOException, so it reaches its own branch
    /// only when it is not a sharing violation.
    /// </summary>
    private static string FriendlyVodError(Exception ex)
    {
        if (ex is ApiException api && !string.IsNullOrWhiteSpace(api.Message))
        {
            return api.Message;
        }

        if (ex is IOException io)
        {
            if (io.Message.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                || io.HResult == unchecked((int)0x80070020) // ERROR_SHARING_VIOLATION
                || io.HResult == 32)                       // ERROR_SHARING_VIOLATION
            {
                return "The video file is in use. Close the recorder and try again.";
            }
        }

        if (ex is FileNotFoundException)
        {
            return "The video file could not be found.";
        }

        return "The video could not be uploaded. It will be retried if you upload again.";
    }

    /// <summary>
    /// Each of the take most recent upload records becomes a log window. Records for which
    /// ToLogWindow yields null are dropped by OfType. The detector then matches videos to those
    /// windows and collapses the matches.
    /// </summary>
    public IReadOnlyList<VodMatch> FindVodMatches(int take = 20)
    {
        var logs = VodDetector.CollapseLogWindows(
            _uploads.Recent(take)
                .Select(record => VodDetector.ToLogWindow(
                    record.SourcePath, record.LogStartedAt, record.LogEndedAt,
                    record.UploadId, record.SiteUrl, _files))
                .OfType<LogWindow>());
        return VodDetector.CollapseMatches(_vod.MatchToLogs(logs));
    }

    /// <summary>
    /// Keeps the result for LastUpdateCheck. Status changes only when the result carries a message.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync()
    {
        var result = await _updater.CheckForUpdatesAsync(_cts.Token);
        LastUpdateCheck = result;
        if (!string.IsNullOrWhiteSpace(result.Message))
        {
            SetStatus(result.Message);
        }

        return result;
    }

    /// <summary>
    /// Applies right away through the current updater, without the idle check
    /// ApplyPendingAutoUpdateAsync uses.
    /// </summary>
    public async Task ApplyUpdateAsync()
    {
        SetStatus("Installing update…");
        await _updater.ApplyAndRestartAsync(_cts.Token);
    }

    /// <summary>
    /// Old watchers are disposed before new ones are made, so no folder gets two. Folders are
    /// deduplicated case-insensitively, and missing folders are skipped. A folder created later is
    /// still rescanned by Tick but gets no watcher until this runs again.
    /// </summary>
    private void ApplyWatchers()
    {
        foreach (var watcher in _watchers)
        {
            watcher.Dispose();
        }

        _watchers.Clear();
        foreach (var folder in Settings.ToWatchOptions().AllFolders().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // Existing files are noted before watching starts, so files that never change again
            // are still seen.
            ScanFolder(folder);
            var watcher = new FileSystemWatcher(folder, "WoWCombatLog*.txt")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                EnableRaisingEvents = true,
            };
            // FileSystemWatcher raises these on thread-pool threads. Every kind of event funnels
            // into Note.
            watcher.Created += (_, args) => Note(args.FullPath);
            watcher.Changed += (_, args) => Note(args.FullPath);
            watcher.Renamed += (_, args) => Note(args.FullPath);
            _watchers.Add(watcher);
        }
    }

    /// <summary>
    /// Rescanning every folder each tick backs up missed watcher events. The whole body is guarded,
    /// so one failure skips the rest of this tick only.
    /// </summary>
    private void Tick()
    {
        if (_disposed)
        {
            return;
        }
        try
        {
            foreach (var folder in Settings.ToWatchOptions().AllFolders())
            {
                if (Directory.Exists(folder))
                {
                    ScanFolder(folder);
                }
            }

            _engine.Tick(DateTimeOffset.UtcNow);
            MaybeFlushSessionLabels();
            // Poll reports true only on the tick the game is seen to exit. Staged addon files are
            // applied then, and a sync runs without downloading.
            var exited = _processTracker.Poll();
            if (exited)
            {
                _engine.OnGameExited(DateTimeOffset.UtcNow);
                ApplyStagedAddons();
                if (Settings.AutoInstallAddon)
                {
                    SyncAddons(allowDownload: false);
                }
            }

            // Called every tick. The method's own guard drops overlapping runs, and prune requests
            // cleanup on the exit tick.
            _ = SyncAndUploadAhScansAsync(importRemote: false, prune: exited);
            MaybeAutoUpdate();
        }
        catch
        {
            // retried on the next tick
        }
    }

    /// <summary>
    /// Opening the page through the shell can throw. That shows a status instead of escaping.
    /// </summary>
    public void OpenAuctionScan(AhScanTransfer transfer)
    {
        var url = AppConstants.AuctionPageUrl(transfer.ScanId);
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            SetStatus("Could not open the auction scan page.");
        }
    }

    /// <summary>
    /// Syncs local auction scans and uploads pending scans, craft, character and loot data.
    /// </summary>
    private async Task SyncAndUploadAhScansAsync(bool importRemote, bool prune = false)
    {
        // Exchange returns the old value, so a second caller sees 1 and leaves. The finally block
        // resets the flag even on failure.
        if (Interlocked.Exchange(ref _ahScanWork, 1) == 1)
        {
            return;
        }

        try
        {
            var folders = Settings.ToWatchOptions().AllFolders();
            // Local scans sync even when signed out or paused. Only the network steps below are
            // gated.
            _ahScans.SyncLocal(folders);
            if (importRemote && IsSignedIn)
            {
                try
                {
                    await _ahScans.ImportRemoteAsync(_cts.Token);
                }
                catch
                {
                    // local snapshots can still upload
                }
            }

            // UploadPendingAsync has no inner try. If it throws, the craft, character and loot
            // steps are skipped and the outer catch ends this run.
            if (IsSignedIn && !Paused)
            {
                await _ahScans.UploadPendingAsync(_cts.Token);
                try
                {
                    await _craft.UploadChangedAsync(SessionLabelCatalog.SavedVariablePaths(folders), _cts.Token);
                }
                catch
                {
                    // craft sync is best-effort and retried on the next scan
                }

                try
                {
                    await _characters.UploadChangedAsync(
                        SessionLabelCatalog.SavedVariablePaths(folders), _cts.Token);
                }
                catch
                {
                    // profile sync is best-effort and retried on the next scan
                }

                if (Settings.UploadChatLoot)
                {
                    try
                    {
                        await _lootDrops.UploadChangedAsync(
                            SessionLabelCatalog.SavedVariablePaths(folders), RulesetOrNull(), _cts.Token);
                    }
                    catch
                    {
                        // item drops are best-effort and retried next scan
                    }
                    // Throttled inside to one pass per minute, although this runs on every scan.
                    await RetryChatAttachAsync();
                }
            }

            // Local uploaded scans are pruned when the game exited this tick or is not running.
            if (prune || !_processTracker.IsRunning)
            {
                _ahScans.TryPruneUploaded(folders);
            }
        }
        catch
        {
            // retried on the next tick
        }
        finally
        {
            Interlocked.Exchange(ref _ahScanWork, 0);
        }
    }

    private void ScanFolder(string folder)
    {
        foreach (var file in Directory.EnumerateFiles(folder, "WoWCombatLog*.txt"))
        {
            Note(file);
        }
    }

    /// <summary>
    /// Reports the file's current length and last-write time to the engine. A file already gone is
    /// skipped.
    /// </summary>
    private void Note(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (info.Exists)
            {
                _engine.NoteWrite(path, info.Length, info.LastWriteTimeUtc);
            }
        }
        catch
        {
            // The file disappeared between the event and the stat. The next
            // folder scan will see it again if it still exists.
        }
    }

    /// <summary>
    /// Attaches session labels from the addon's SavedVariables to uploads that lack one.
    /// Throttled to once every 15 seconds and run off the tick thread.
    /// </summary>
    private void MaybeFlushSessionLabels()
    {
        var now = DateTimeOffset.UtcNow;
        // Example: a flush at 12:00:00 means ticks at :05 and :10 return here, and :15 passes.
        // Being signed out always returns.
        if (now - _lastLabelFlush < TimeSpan.FromSeconds(15) || !IsSignedIn)
        {
            return;
        }

        if (Interlocked.Exchange(ref _labelFlushRunning, 1) == 1)
        {
            return;
        }

        // The timestamp moves only after the flag is taken, so a skipped attempt does not delay
        // the next one.
        _lastLabelFlush = now;
        _ = FlushSessionLabelsAsync();
    }

    /// <summary>
    /// Refresh rereads SavedVariables from the watched folders. Records lacking a label are then
    /// matched by source path and log start time. The flag is released in finally whatever happens.
    /// </summary>
    private async Task FlushSessionLabelsAsync()
    {
        try
        {
            _sessionLabels.Refresh(Settings.ToWatchOptions().AllFolders());
            await _uploads.AttachMissingLabelsAsync(
                record => _sessionLabels.LabelFor(record.SourcePath, record.LogStartedAt),
                _cts.Token).ConfigureAwait(false);
        }
        catch
        {
            // best-effort; retried on the next interval
        }
        finally
        {
            Interlocked.Exchange(ref _labelFlushRunning, 0);
        }
    }

    /// <summary>
    /// Uploads a specific combat log from an absolute path, regardless of the
    /// folder watcher.
    /// </summary>
    public async Task UploadLogFileAsync(string path)
    {
        // Used both for manual uploads and for the engine's FileReady path through
        // HandleReadyAsync.
        if (string.IsNullOrWhiteSpace(path) || !_files.FileExists(path))
        {
            SetStatus("That log file was not found.");
            return;
        }

        if (!IsSignedIn)
        {
            SetStatus("Sign in with Battle.net to upload a log.");
            return;
        }

        // Paired with EndHostWork in the finally block, so an exception cannot leave the counter
        // raised.
        BeginHostWork();
        try
        {
            SetStatus("Uploading " + Path.GetFileName(path) + "…");
            // The whole file is read before uploading.
            var bytes = LogFileReader.ReadShared(path);
            DateTimeOffset? logStartedAt = null;
            DateTimeOffset? logEndedAt = null;
            try
            {
                var times = _files.GetTimes(path);
                logStartedAt = times.Created;
                // The end time is clamped so it never precedes the start. Example: created 10:00,
                // last write 09:59 gives an end of 10:00.
                logEndedAt = times.LastWrite < times.Created ? times.Created : times.LastWrite;
            }
            catch
            {
                // Timestamps are optional.
            }

            // Refresh so the log gets its session label, as an automatic upload does.
            _sessionLabels.Refresh(Settings.ToWatchOptions().AllFolders());
            var label = _sessionLabels.LabelFor(path, logStartedAt);
            var record = await _uploads.UploadFileAsync(path, bytes, _cts.Token, logStartedAt, logEndedAt, label);
            // Chat attachment runs before the status branches below, so any loot message it sets
            // is replaced by the final status.
            await AttachChatAsync(record);
            // Duplicate is checked first, then the failure statuses, then a superseded earlier
            // upload.
            if (record.SkippedDuplicate)
            {
                SetStatus("Already uploaded " + Path.GetFileName(path));
            }
            else if (record.Status is "blocked" or "failed" or "paused")
            {
                SetStatus(record.Error ?? "Upload did not finish.");
            }
            else if (record.Superseded)
            {
                SetStatus("Updated the existing upload of " + Path.GetFileName(path));
            }
            else
            {
                SetStatus("Uploaded " + Path.GetFileName(path));
            }
        }
        catch (Exception ex)
        {
            SetStatus(ex.Message);
        }
        finally
        {
            EndHostWork();
        }
    }

    /// <summary>The configured auction ruleset, or null when none is set.</summary>
    private string RulesetOrNull()
        => string.IsNullOrWhiteSpace(Settings.AuctionRuleset) ? null : Settings.AuctionRuleset;

    /// <summary>
    /// The newest SavedVariables file with a non-empty character wins. Any failure yields (null,
    /// null).
    /// </summary>
    private (string Character, string Faction) ReadAddonIdentity()
    {
        try
        {
            var roots = Settings.ToWatchOptions().AllFolders();
            var candidates = SessionLabelCatalog.SavedVariablePaths(roots)
                .Where(File.Exists)
                .OrderByDescending(path => File.GetLastWriteTimeUtc(path))
                .ToList();
            foreach (var path in candidates)
            {
                var status = AddonSavedVariables.TryReadFile(path);
                if (!string.IsNullOrWhiteSpace(status?.Character))
                {
                    return (status.Character, status.Faction);
                }
            }
        }
        catch
        {
            // Identity is optional; chat sync falls back to the server-known character.
        }

        return (null, null);
    }

    private async Task AttachChatAsync(UploadRecord record)
    {
        // Only a log the server accepted: one parked for a quota or a failure has no
        // upload id with which to file the chat.
        if (!Settings.UploadChatLoot || string.IsNullOrWhiteSpace(record.UploadId)
            || record.Status is "blocked" or "failed" or "paused" or "pending")
        {
            return;
        }

        try
        {
            // Identity is read fresh on each attach, so the most recently written SavedVariables
            // file decides.
            var (character, faction) = ReadAddonIdentity();
            var result = await _chat.AttachAsync(
                record.UploadId,
                record.LogStartedAt,
                record.LogEndedAt,
                Settings.ToWatchOptions().AllFolders(),
                character,
                faction,
                RulesetOrNull(),
                _cts.Token);
            // A null result or zero loot lines leaves the status unchanged.
            if (result is not null && result.LootCount > 0)
            {
                SetStatus($"Sent {result.LootCount} loot lines for " + Path.GetFileName(record.SourcePath));
            }
        }
        catch
        {
            // Loot logging is best-effort; do not fail the combat-log upload status.
        }
    }

    /// <summary>
    /// The timestamp is set before the loop, so the minute is counted from the start of a pass. The
    /// ten most recent uploads are checked one after another, skipping those without an id or
    /// already handled.
    /// </summary>
    private async Task RetryChatAttachAsync()
    {
        if (DateTimeOffset.UtcNow - _lastChatRetry < TimeSpan.FromMinutes(1))
        {
            return;
        }

        _lastChatRetry = DateTimeOffset.UtcNow;
        foreach (var record in _uploads.Recent(10))
        {
            if (string.IsNullOrWhiteSpace(record.UploadId) || _chat.WasHandled(record.UploadId))
            {
                continue;
            }

            await AttachChatAsync(record);
        }
    }

    /// <summary>
    /// Logs skipped here are not queued. They are re-raised only through RetryReadyLogs, which runs
    /// on unpause and on sign-in.
    /// </summary>
    private async Task HandleReadyAsync(LogReadyEvent ev)
    {
        if (Settings.Paused)
        {
            SetStatus("A log is ready, but uploads are paused.");
            return;
        }

        if (!IsSignedIn)
        {
            SetStatus("A log is ready. Sign in with Battle.net to upload it.");
            return;
        }

        await UploadLogFileAsync(ev.Path);
    }

    /// <summary>
    /// Order matters: flags are cleared first, then watchers are rebuilt (which rescans the files),
    /// then the engine ticks so ready events fire now rather than on the next timer tick.
    /// </summary>
    private void RetryReadyLogs()
    {
        _engine.ResetReadyFlags();
        ApplyWatchers();
        _engine.Tick(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Priority order: sign-in, then paused, then no existing folder, then watching.
    /// </summary>
    private string InitialStatus()
    {
        if (!IsSignedIn)
        {
            return "Sign in with Battle.net to start uploading";
        }

        if (Settings.Paused)
        {
            return "Paused";
        }

        if (!Settings.ToWatchOptions().AllFolders().Any(Directory.Exists))
        {
            return "The default logs folder was not found. Add a folder in Settings.";
        }

        return "Watching for combat logs";
    }

    /// <summary>
    /// StatusChanged fires on whatever thread called. That can be a timer, watcher or thread-pool
    /// thread.
    /// </summary>
    private void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke(status);
    }

    /// <summary>
    /// Staged files are applied before any sync. Sync runs only when auto install is on. Failures
    /// are logged and never thrown.
    /// </summary>
    private void SyncAddons(bool allowDownload = true)
    {
        try
        {
            var updater = CreateAddonUpdater();
            updater.ApplyStaged();
            if (Settings.AutoInstallAddon)
            {
                updater.Sync(Settings, allowDownload);
            }
        }
        catch (Exception ex)
        {
            StartupLog.Write("addon-auto-update-failed " + ex.Message);
        }
    }

    private void ApplyStagedAddons()
    {
        try
        {
            CreateAddonUpdater().ApplyStaged();
        }
        catch (Exception ex)
        {
            StartupLog.Write($"addon-staged-apply-failed {ex.Message}");
        }
    }

    /// <summary>
    /// A new updater is built per call. Its game-running check reads Settings when invoked, so it
    /// follows saved changes.
    /// </summary>
    private AddonAutoUpdate CreateAddonUpdater()
    {
        var dataDir = UserDataPaths.GetDataDirectory();
        return new AddonAutoUpdate(
            AddonInstaller.FindBundledAddon(),
            Path.Combine(dataDir, "addon-stage"),
            () => new WindowsGameProcessMonitor(ProcessNames.Normalize(Settings.GameProcessNames)).IsRunning(),
            StartupLog.Write,
            CreateAddonFeed(),
            probedRoots: WindowsInstallPathProbe.FindForeverRoots());
    }

    // A separate client with a 15-second timeout, so feed requests do not inherit the API
    // client's six-hour one. Every feed shares it.
    private static readonly HttpClient AddonFeedHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static IAddonFeed CreateAddonFeed()
    {
        return new HttpAddonFeed(AddonFeedHttp);
    }

    /// <summary>
    /// Rebuilt on every settings save from the current process names.
    /// </summary>
    private static GameProcessTracker CreateProcessTracker(AppSettings settings)
    {
        var options = settings.ToWatchOptions();
        return new GameProcessTracker(new WindowsGameProcessMonitor(options.GameProcessNames));
    }

    /// <summary>
    /// A new updater is created from the feed URL each time settings are saved.
    /// </summary>
    private static IAppUpdater CreateUpdater(AppSettings settings)
    {
        return new VelopackUpdater(settings.UpdateFeedUrl);
    }

    private static IVodDetector CreateVodDetector(AppSettings settings)
    {
        return new VodDetector(new SystemFileSystem(), settings.VodFolders);
    }

    /// <summary>
    /// Safe to call twice: the second call returns at once. Each step has its own try, so one
    /// failure does not skip the rest. Cancelling first ends awaits that use _cts.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _cts.Cancel();
        }
        catch
        {
            // shutting down
        }

        try
        {
            _timer?.Dispose();
        }
        catch
        {
            // shutting down
        }

        foreach (var watcher in _watchers)
        {
            try
            {
                watcher.Dispose();
            }
            catch
            {
                // ignore
            }
        }

        try
        {
            // With auto-update on and no apply already running, the pending version is written for
            // the next launch to report. The updater is then asked to apply after this process
            // exits.
            if (Settings.AutoUpdateApp && !_applyingUpdate)
            {
                WriteUpdateNotice(_updater.PendingVersion);
                _updater.TryWaitExitThenApply(LaunchOptions.RestartAfterUpdateArgs);
            }
        }
        catch (Exception ex)
        {
            StartupLog.Crash("DesktopHost.Dispose update (handled)", ex);
        }

        try
        {
            UnhookPowerResume();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Busy when the gate refuses given the upload service, the video client and the host counter.
    /// </summary>
    private bool IsBusyForUpdate
        => !AutoUpdateGate.CanApply(
            _uploads.HasWorkInFlight,
            _vodUploads.HasWorkInFlight,
            Volatile.Read(ref _hostWork) > 0);

    /// <summary>
    /// Every increment must be matched by EndHostWork in a finally block, or auto-update stays
    /// blocked.
    /// </summary>
    private void BeginHostWork()
        => Interlocked.Increment(ref _hostWork);

    private void EndHostWork()
        => Interlocked.Decrement(ref _hostWork);

    /// <summary>
    /// Keeps the PC client current without a manual check: finds and downloads releases
    /// in the background, then applies them when idle.
    /// </summary>
    private void MaybeAutoUpdate()
    {
        if (_disposed || _applyingUpdate || !Settings.AutoUpdateApp)
        {
            return;
        }

        // An update already downloaded is applied as soon as the app is idle, before any new check
        // is scheduled.
        if (_updater.HasPendingApply && !IsBusyForUpdate)
        {
            _ = ApplyPendingAutoUpdateAsync();
            return;
        }

        // The scheduler decides when a new check is due, starting after the launch delay.
        if (!_autoUpdate.ShouldCheck(DateTimeOffset.UtcNow))
        {
            return;
        }

        _ = RunAutoUpdateCycleAsync();
    }

    private async Task RunAutoUpdateCycleAsync()
    {
        // CompareExchange claims the flag only when it was 0, so a concurrent cycle returns
        // immediately.
        if (Interlocked.CompareExchange(ref _autoUpdateRunning, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var now = DateTimeOffset.UtcNow;
            // The attempt is marked before the network call, so a failing check still waits a full
            // interval before retrying.
            _autoUpdate.MarkAttempt(now);
            var check = await _updater.CheckForUpdatesAsync(_cts.Token).ConfigureAwait(false);
            LastUpdateCheck = check;
            if (!check.IsInstalled)
            {
                StartupLog.Write("auto-update-skip not-installed");
                return;
            }

            if (!check.UpdateAvailable)
            {
                StartupLog.Write($"auto-update-check {check.Message ?? "latest"}");
                return;
            }

            StartupLog.Write($"auto-update-found {check.Version}");
            var ready = await _updater.DownloadPendingAsync(_cts.Token).ConfigureAwait(false);
            LastUpdateCheck = ready;
            StartupLog.Write($"auto-update-downloaded {ready.Version}");

            // When busy, the downloaded update waits, and a later MaybeAutoUpdate applies it
            // through the pending-apply branch once idle.
            if (!IsBusyForUpdate)
            {
                await ApplyPendingAutoUpdateAsync().ConfigureAwait(false);
            }
            else
            {
                StartupLog.Write("auto-update-wait-idle");
            }
        }
        catch (Exception ex)
        {
            StartupLog.Write("auto-update-failed " + CredentialTokenStore.FormatException(ex));
        }
        finally
        {
            Interlocked.Exchange(ref _autoUpdateRunning, 0);
        }
    }

    private async Task ApplyPendingAutoUpdateAsync()
    {
        // Conditions are rechecked because time may pass between MaybeAutoUpdate's test and this
        // call.
        if (_applyingUpdate || !Settings.AutoUpdateApp || IsBusyForUpdate || !_updater.HasPendingApply)
        {
            return;
        }

        // Set before the await, atomically with its check, and cleared only when the apply throws.
        // While it stays set, neither the tick, a power resume nor Dispose starts a second apply.
        if (Interlocked.CompareExchange(ref _applyingUpdate, true, false))
        {
            return;
        }

        try
        {
            // The notice is written before the apply, so the restarted app can report the new
            // version through ConsumeUpdateNotice.
            WriteUpdateNotice(_updater.PendingVersion);
            StartupLog.Write("auto-update-apply " + _updater.PendingVersion);
            await _updater.ApplyAndRestartAsync(_cts.Token, LaunchOptions.RestartAfterUpdateArgs).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Cleared only on failure, so a later tick may try again.
            _applyingUpdate = false;
            StartupLog.Write("auto-update-apply-failed " + CredentialTokenStore.FormatException(ex));
        }
    }

    /// <summary>
    /// The notice is deleted once read, so "Updated to" appears on one launch only. Blank content
    /// is still deleted, just not reported.
    /// </summary>
    private void ConsumeUpdateNotice()
    {
        try
        {
            var path = UserDataPaths.UpdateNoticePath();
            if (!File.Exists(path))
            {
                return;
            }

            var version = File.ReadAllText(path).Trim();
            File.Delete(path);
            if (string.IsNullOrWhiteSpace(version))
            {
                return;
            }

            StartupLog.Write("updated-to " + version);
            SetStatus($"Updated to {version}");
        }
        catch (Exception ex)
        {
            StartupLog.Write("update-notice-failed " + CredentialTokenStore.FormatException(ex));
        }
    }

    /// <summary>
    /// Blank versions write nothing, so no empty notice is left behind.
    /// </summary>
    private static void WriteUpdateNotice(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return;
        }

        try
        {
            var path = UserDataPaths.UpdateNoticePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, version);
        }
        catch
        {
            // Notice is cosmetic; the update itself still proceeds.
        }
    }

    /// <summary>
    /// The flag is set only after subscribing succeeds, which prevents double subscription.
    /// </summary>
    private void HookPowerResume()
    {
        if (_powerHooked)
        {
            return;
        }

        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
            _powerHooked = true;
        }
        catch (Exception ex)
        {
            StartupLog.Write("power-hook-failed " + CredentialTokenStore.FormatException(ex));
        }
    }

    /// <summary>
    /// The flag is cleared even if unsubscribing throws.
    /// </summary>
    private void UnhookPowerResume()
    {
        if (!_powerHooked)
        {
            return;
        }

        try
        {
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        }
        catch
        {
            // ignore
        }

        _powerHooked = false;
    }

    /// <summary>
    /// Only resume matters. It checks for updates at once rather than waiting for the next
    /// scheduled check.
    /// </summary>
    private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode != Microsoft.Win32.PowerModes.Resume)
        {
            return;
        }

        StartupLog.Write("power-resume");
        MaybeAutoUpdate();
    }
}
