using JalveLix.Core.Settings;

namespace JalveLix.Core.Addon;

/// <summary>
/// Compares the addon bundled with this app build (or a newer verified feed package) against each discovered
/// game install and installs, updates or stages it for any that is missing it or running an older version.
/// </summary>
public sealed class AddonAutoUpdate
{
    /// <summary>Action values reported on each <see cref="AddonStatus"/>.</summary>
    public const string StagedAction = "staged";
    public const string InstalledAction = "installed";
    public const string UpdatedAction = "updated";
    public const string UnchangedAction = "unchanged";
    public const string SkippedAction = "skipped";
    public const string DisabledAction = "disabled";

    private readonly string? _bundledDirectory;
    private readonly string _stageRoot;
    private readonly Func<bool> _isGameRunning;
    private readonly Action<string> _log;
    private readonly IAddonFeed? _feed;
    private readonly IEnumerable<string>? _additionalRoots;
    private readonly IEnumerable<string>? _probedRoots;

    /// <param name="probedRoots">
    /// Game roots already validated elsewhere, passed on to the install lookup alongside the settings-based list.
    /// </param>
    public AddonAutoUpdate(
        string? bundledDirectory,
        string stageRoot,
        Func<bool>? isGameRunning = null,
        Action<string>? log = null,
        IAddonFeed? feed = null,
        IEnumerable<string>? additionalRoots = null,
        IEnumerable<string>? probedRoots = null)
    {
        _bundledDirectory = bundledDirectory;
        _stageRoot = stageRoot;
        // By default the game is treated as never running, so updates install at once, and log
        // messages are dropped.
        _isGameRunning = isGameRunning ?? (() => false);
        _log = log ?? (_ => { });
        _feed = feed;
        _additionalRoots = additionalRoots;
        _probedRoots = probedRoots;
    }

    /// <summary>Status rows for each existing install, without writing anything.</summary>
    public IReadOnlyList<AddonStatus> Preview(AppSettings settings)
    {
        return ExistingRoots(settings).Select(root => Annotate(AddonInstaller.GetStatusForGameRoot(root, BundledVersion()), root)).ToList();
    }

    /// <summary>
    /// Installs/updates the addon into every existing install, or stages it for later if the game is running.
    /// Does nothing when the feature is turned off.
    ///
    /// Source order: the feed version wins only when strictly newer than the bundled one — an offline or
    /// unchanged feed falls back to the bundled addon.
    /// </summary>
    public IReadOnlyList<AddonStatus> Sync(AppSettings settings, bool allowDownload = true)
    {
        if (!settings.AutoInstallAddon)
        {
            _log("addon-auto-update skipped: turned off in Settings.");
            // Even with updates off, each install gets a status row marked disabled.
            // DefaultIfEmpty guarantees one row when no install is found.
            return ExistingRoots(settings).Select(root => WithAction(Annotate(AddonInstaller.GetStatusForGameRoot(root, BundledVersion()), root), DisabledAction)).DefaultIfEmpty(new AddonStatus { Installed = false, Action = DisabledAction, BundledVersion = BundledVersion() }).ToList();
        }

        string? source;
        try { source = ResolveSource(allowDownload); }
        catch (Exception ex)
        {
            _log("addon-source-failed " + ex.Message);
            source = UsableBundledDirectory();
        }

        if (source is null)
        {
            var error = "The DalsaVik addon files are missing from this app install.";
            _log("addon-auto-update failed: " + error);
            // A single error row is returned and nothing is written to any install.
            return new[] { new AddonStatus { Installed = false, Error = error, Action = "error" } };
        }

        var results = new List<AddonStatus>();
        foreach (var root in ExistingRoots(settings))
            results.Add(SyncRoot(root, source));
        if (results.Count == 0)
            _log("addon-auto-update found no Forever client folders.");
        return results;
    }

    /// <summary>
    /// Brings one install to <paramref name="sourceDirectory"/>'s version. <paramref name="force"/> bypasses the
    /// already-current skip.
    /// </summary>
    public AddonStatus SyncRoot(string gameRoot, string? sourceDirectory = null, bool force = false)
    {
        sourceDirectory ??= UsableBundledDirectory();
        if (sourceDirectory is null)
            return new AddonStatus { Installed = false, GameRoot = gameRoot, Error = "The DalsaVik addon files are missing from this app install.", Action = "error" };

        // The version comes from the source's .toc. A fixed fallback is used when the field is
        // absent.
        var desiredVersion = AddonInstaller.ReadTocField(Path.Combine(sourceDirectory, "DalsaVik.toc"), "Version") ?? AddonInstaller.BundledVersion;
        var current = AddonInstaller.GetStatusForGameRoot(gameRoot, desiredVersion);

        // The install is skipped only when its version is at least the desired one and nothing at
        // or above that version is staged. A pending stage forces this pass so it gets applied or
        // replaced.
        if (!force && current.Installed && AddonInstaller.CompareVersions(current.InstalledVersion, desiredVersion) >= 0 && !HasStaged(gameRoot, desiredVersion))
            return WithAction(current, UnchangedAction);

        // While the game runs, the update is only staged. ApplyStaged installs it once the game
        // has exited.
        if (_isGameRunning())
        {
            // A staged copy at or above the source's version stays staged: an older source does
            // not replace it.
            if (HasStaged(gameRoot, desiredVersion))
                return WithAction(Annotate(current, gameRoot), StagedAction);
            var staged = Stage(gameRoot, sourceDirectory, desiredVersion);
            _log($"addon-staged version={desiredVersion} root={gameRoot}");
            return staged;
        }

        // Any staged copy is applied first. One at or above the source's version stays in place;
        // an older one gets the source installed on top of it.
        var applied = ApplyStaged(gameRoot);
        if (applied.Action == UpdatedAction && AddonInstaller.CompareVersions(applied.InstalledVersion ?? "", desiredVersion) >= 0)
            return WithAction(applied, current.Installed ? UpdatedAction : InstalledAction);
        var installed = AddonInstaller.InstallTo(gameRoot, sourceDirectory);
        // This is decided from the state before the install: a root without the addon reports
        // installed, otherwise updated.
        var action = current.Installed ? UpdatedAction : InstalledAction;
        if (!string.IsNullOrWhiteSpace(installed.Error))
        {
            _log($"addon-install-failed root={gameRoot} {installed.Error}");
            return WithAction(installed, "error");
        }
        _log($"addon-{action} version={installed.InstalledVersion ?? desiredVersion} root={gameRoot}");
        return WithAction(installed, action);
    }

    /// <summary>Copies any staged addon updates into place now that the game isn't running. Best-effort: a still-locked file simply waits for the next attempt.</summary>
    public IReadOnlyList<AddonStatus> ApplyStaged()
    {
        if (_isGameRunning() || !Directory.Exists(_stageRoot))
            return Array.Empty<AddonStatus>();

        var results = new List<AddonStatus>();
        foreach (var stageDir in Directory.EnumerateDirectories(_stageRoot))
        {
            var marker = Path.Combine(stageDir, "target.txt");
            if (!File.Exists(marker)) continue;
            // Each stage directory gets its own try, so one unreadable marker doesn't stop the
            // others.
            try
            {
                var root = File.ReadAllText(marker).Trim();
                // An empty marker is skipped and its stage directory is left in place.
                if (string.IsNullOrWhiteSpace(root)) continue;
                results.Add(ApplyStaged(root));
            }
            catch (Exception ex) { _log("addon-staged-apply-failed " + ex.Message); }
        }
        return results;
    }

    public AddonStatus ApplyStaged(string gameRoot)
    {
        var stagedAddon = StagedAddonDirectory(gameRoot);
        // A stage counts only if it holds DalsaVik.toc. Otherwise the current status is returned
        // unchanged.
        if (!Directory.Exists(stagedAddon) || !File.Exists(Path.Combine(stagedAddon, "DalsaVik.toc")))
            return Annotate(AddonInstaller.GetStatusForGameRoot(gameRoot, BundledVersion()), gameRoot);
        // This is checked again because this overload is public and may be reached without the
        // caller's check.
        if (_isGameRunning())
            return Annotate(AddonInstaller.GetStatusForGameRoot(gameRoot, BundledVersion()), gameRoot);

        var installed = AddonInstaller.InstallTo(gameRoot, stagedAddon);
        if (string.IsNullOrWhiteSpace(installed.Error) && installed.Installed)
        {
            // The stage is removed only after a successful install. On failure it stays for the
            // next attempt.
            TryDelete(StageDirectory(gameRoot));
            _log($"addon-staged-applied version={installed.InstalledVersion} root={gameRoot}");
            return WithAction(installed, UpdatedAction);
        }

        _log($"addon-staged-apply-failed root={gameRoot} {installed.Error ?? "unknown"}");
        return WithAction(installed, "error");
    }

    /// <summary>
    /// Human-readable combined status across all installs, or a clear "nothing found" message if there are none.
    /// </summary>
    public string CombinedSummary(AppSettings settings)
    {
        var roots = Preview(settings);
        // The "off" message appears only when no install exists. With installs, their summaries
        // are shown regardless of the setting.
        if (!settings.AutoInstallAddon && roots.Count == 0)
            return "Automatic addon updates are off.";
        if (roots.Count == 0)
            return "No Forever client folder was found yet. The app looks next to your combat log folder and in common locations such as C:\\_games\\WoW\\_forever_.";

        return string.Join(Environment.NewLine, roots.Select(status => status.Summary));
    }

    private AddonStatus Stage(string gameRoot, string sourceDirectory, string version)
    {
        var stageDir = StageDirectory(gameRoot);
        var stageAddon = StagedAddonDirectory(gameRoot);
        Directory.CreateDirectory(stageAddon);
        AddonInstaller.CopyAddonFiles(sourceDirectory, stageAddon);
        // The markers are written only after the files are copied. ApplyStaged() finds a stage
        // through target.txt, because the folder name is only a hash of the path.
        File.WriteAllText(Path.Combine(stageDir, "target.txt"), gameRoot);
        File.WriteAllText(Path.Combine(stageDir, "version.txt"), version);
        return WithAction(AddonInstaller.GetStatusForGameRoot(gameRoot, version) with { Staged = true, StagedVersion = version, StagedPath = stageAddon }, StagedAction);
    }

    private bool HasStaged(string gameRoot, string desired)
    {
        var version = Path.Combine(StageDirectory(gameRoot), "version.txt");
        if (!File.Exists(version)) return false;
        // An unreadable or unparsable version file counts as nothing staged.
        try { return AddonInstaller.CompareVersions(File.ReadAllText(version).Trim(), desired) >= 0; }
        catch { return false; }
    }

    /// <summary>
    /// The feed's verified latest package is used only when its version is strictly greater than the bundled addon;
    /// otherwise the bundled copy stays the source. A failed or unverifiable download falls back
    /// to bundled too.
    /// </summary>
    private string? ResolveSource(bool allowDownload)
    {
        var bundled = UsableBundledDirectory();
        // If the bundled .toc has no Version, "0" lets any feed version that compares greater win.
        var bundledVersion = BundledVersion() ?? "0";
        if (!allowDownload || _feed is null)
            return bundled;

        try
        {
            var package = _feed.GetLatest();
            // An equal or older feed version is ignored, so the bundled copy stays the source
            // unless the feed is strictly ahead.
            if (package is null || AddonInstaller.CompareVersions(package.Version, bundledVersion) <= 0)
                return bundled;

            var zipBytes = _feed.Download(package);
            var stage = Path.Combine(_stageRoot, "feed", package.Version);
            // An earlier extraction of the same version is removed first so no leftover files mix
            // into this one.
            if (Directory.Exists(stage)) Directory.Delete(stage, true);
            // This throws on a hash mismatch or a missing .toc, and the catch below then falls
            // back to the bundled copy.
            AddonHash.ExtractVerifiedZip(zipBytes, package.Sha256, stage);
            _log($"addon-feed-verified version={package.Version} sha256={package.Sha256.ToLowerInvariant()}");
            return stage;
        }
        catch (Exception ex)
        {
            _log("addon-feed-failed " + ex.Message);
            return bundled;
        }
    }

    private IReadOnlyList<string> ExistingRoots(AppSettings settings) =>
        GameInstallLocator.ExistingInstalls(settings, _additionalRoots, _probedRoots);

    /// <summary>The configured bundled directory only counts if it really contains an addon; otherwise the installer searches for one.</summary>
    private string? UsableBundledDirectory()
        => _bundledDirectory is not null && File.Exists(Path.Combine(_bundledDirectory, "DalsaVik.toc"))
            ? _bundledDirectory
            : AddonInstaller.FindBundledAddon(Array.Empty<string>());

    /// <summary>The bundled addon's version, or a fallback version if no usable bundled copy is present.</summary>
    private string? BundledVersion() => UsableBundledDirectory() is { } dir
        ? AddonInstaller.ReadTocField(Path.Combine(dir, "DalsaVik.toc"), "Version")
        : AddonInstaller.BundledVersion;

    private string StageDirectory(string gameRoot)
    {
        // The install path is lowercased, hashed with SHA-256 and cut to the first 16 of its 64
        // hex characters (8 bytes). Roots that differ only in case therefore share one stage
        // folder.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(gameRoot.ToLowerInvariant()))).Substring(0, 16).ToLowerInvariant();
        return Path.Combine(_stageRoot, key);
    }

    private string StagedAddonDirectory(string gameRoot) => Path.Combine(StageDirectory(gameRoot), "DalsaVik");

    private AddonStatus Annotate(AddonStatus status, string gameRoot)
    {
        var version = Path.Combine(StageDirectory(gameRoot), "version.txt");
        if (!File.Exists(version)) return status;
        try
        {
            var staged = File.ReadAllText(version).Trim();
            return status with { Staged = true, StagedVersion = staged, StagedPath = StagedAddonDirectory(gameRoot) };
        }
        catch { return status; }
    }

    private static AddonStatus WithAction(AddonStatus status, string action)
    {
        var summary = status.Summary;
        if (action == StagedAction)
            summary = "DalsaVik " + (status.StagedVersion ?? status.BundledVersion ?? AddonInstaller.BundledVersion) + " is staged for " + status.GameRoot + " and will be applied when the game exits.";
        // SummaryOverride is set only for staged rows. Every other action clears it so the
        // status's own Summary applies.
        return status with { Action = action, SummaryOverride = action == StagedAction ? summary : null };
    }

    private static void TryDelete(string path)
    {
        // Cleanup is best-effort: a locked or already-removed folder is left for a later run.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }
}
