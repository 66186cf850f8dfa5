/*
 * Runs a headless storage check of the desktop app and reports through its exit code: it resolves
 * the user-data root, migrates earlier data into it, and then runs whichever checks the
 * command-line flags select. With no mode flags it runs the full suite: token store, watch-folder
 * detection, bundled add-on install and auto-update, then the upload and video ledgers. The write
 * and read modes split a check across two runs, where ReadSettings verifies values that an earlier
 * WriteSettings run stored. Each passing step writes a marker line to both the startup log and the
 * console. The first exception stops the run, becomes a "self-test-failed" line and returns 1.
 */
using System.Security.Cryptography;
using System.Text;
using JalveLix.Core.Addon;
using JalveLix.Core.Auth;
using JalveLix.Core.Settings;
using JalveLix.Core.Upload;
using JalveLix.Core.Vod;
using JalveLix.Core.Watcher;

namespace JalveLix.App;

/// <summary>
/// Exercises the release-critical first-run storage path without opening a window.
/// </summary>
internal static class DesktopSelfTest
{
    /// <summary>
    /// Returns 0 only when every selected step finished. No step catches another step's exception,
    /// so the first failure skips everything after it.
    /// </summary>
    public static int Run(string[] args)
    {
        try
        {
            // An explicit local-app-data argument points the run at a scratch profile. Migration
            // then runs against whichever root was chosen.
            var localAppData = ArgValue(args, "--self-test-local-app-data")
                ?? UserDataPaths.GetLocalAppData();
            var migration = UserDataPaths.Migrate(localAppData);
            // The data-dir override changes only where the tests read and write. Migrate has
            // already run against localAppData either way.
            var dataDir = ArgValue(args, "--self-test-data-dir") ?? migration.DataDirectory;

            StartupLog.Write($"self-test-start data-dir={dataDir} local={localAppData}");
            Console.WriteLine($"self-test-start data-dir={dataDir}");
            // A migration line is printed only when something was copied, so an empty list prints
            // nothing.
            if (migration.CopiedEntries.Count > 0)
            {
                var migrationLine = "user-data-migrated " + string.Join(",", migration.CopiedEntries);
                StartupLog.Write(migrationLine);
                Console.WriteLine(migrationLine);
            }

            var writeSettings = HasFlag(args, "--self-test-write-settings");
            var readSettings = HasFlag(args, "--self-test-read-settings");

            // Writing comes before reading, so passing both flags in one run reads back exactly
            // what was just written.
            if (writeSettings)
            {
                WriteSettings(args, dataDir);
            }

            if (readSettings)
            {
                ReadSettings(args, dataDir);
            }

            var ledgerOnly = HasFlag(args, "--self-test-upload-ledger");
            // The full suite is the default only when none of the write, read or ledger flags is
            // given. For example, "--self-test-write-settings" alone writes settings and runs
            // nothing else. Adding "--self-test-token-store" to that also runs the whole suite.
            var roundtripOnly = !writeSettings && !readSettings && !ledgerOnly;

            // If the ledger flag comes together with the token-store flag, execution takes this
            // branch, so the ledger tests run once, inside the full suite.
            if (roundtripOnly || HasFlag(args, "--self-test-token-store"))
            {
                TestTokenStore(dataDir);
                TestCustomWatchFolder(ParseWatchFolder(args, dataDir));
                TestAddonInstall(dataDir);
                TestAddonAutoUpdate(dataDir);
                TestUploadLedger(dataDir);
                TestVodLedger(dataDir);
            }
            else if (ledgerOnly)
            {
                // The ledger has to survive an update too, not just a restart.
                TestUploadLedger(dataDir);
                TestVodLedger(dataDir);
            }

            StartupLog.Write("self-test-ok");
            Console.WriteLine("self-test-ok");
            return 0;
        }
        catch (Exception ex)
        {
            // Failure lines and cleanup-failure lines go through the same formatter, so the log
            // shows every exception in one shape.
            var detail = "self-test-failed " + CredentialTokenStore.FormatException(ex);
            StartupLog.Write(detail);
            Console.Error.WriteLine(detail);
            return 1;
        }
    }

    private static void TestTokenStore(string dataDir)
    {
        var path = Path.Combine(dataDir, "auth", "self-test-tokens.bin");
        try
        {
            var store = new CredentialTokenStore(path);
            var tokens = new Tokens
            {
                IdToken = DummyJwt("id", 1800),
                AccessToken = DummyJwt("access", 1800),
                RefreshToken = DummyJwt("refresh", 800),
                ExpiresAt = DateTimeOffset.Parse("2026-11-19T06:00:00Z"),
            };

            // Around 4 KB, which is what Windows Credential Manager refuses.
            var size = Encoding.UTF8.GetByteCount(tokens.IdToken + tokens.AccessToken + tokens.RefreshToken);
            // With pads of 1800, 1800 and 800, the three base64url tokens come to about 7,200
            // ASCII bytes. That is well above the 4000 floor this guard enforces.
            if (size < 4000)
            {
                throw new InvalidOperationException("Self-test tokens were too small to catch the CredWrite size limit.");
            }

            // Blocking on each task keeps Run synchronous, so it can return an exit code directly.
            store.SaveAsync(tokens).GetAwaiter().GetResult();
            var loaded = store.LoadAsync().GetAwaiter().GetResult()
                ?? throw new InvalidOperationException("Token store load returned nothing.");

            // ExpiresAt is compared as well, so the store must persist the expiry alongside the
            // three token strings.
            if (loaded.IdToken != tokens.IdToken
                || loaded.AccessToken != tokens.AccessToken
                || loaded.RefreshToken != tokens.RefreshToken
                || loaded.ExpiresAt != tokens.ExpiresAt)
            {
                throw new InvalidOperationException("Token store round-trip did not match the saved values.");
            }

            // Clear must remove the file itself, not just empty it. The existence check below
            // enforces this.
            store.ClearAsync().GetAwaiter().GetResult();
            if (File.Exists(path))
            {
                throw new InvalidOperationException("Token store clear left the test file behind.");
            }

            StartupLog.Write($"token-store-ok raw-bytes={size}");
            Console.WriteLine($"token-store-ok raw-bytes={size}");
        }
        finally
        {
            // Cleanup runs whether the test passed or threw. A cleanup error is only logged, so it
            // never replaces the original exception or turns a pass into a failure.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                StartupLog.Write($"self-test-token-cleanup-failed {CredentialTokenStore.FormatException(ex)}");
            }
        }
    }

    /// <summary>
    /// The folder can come from the command line, so afterwards only the log file created here is
    /// deleted and the folder stays.
    /// </summary>
    private static void TestCustomWatchFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        var logFile = Path.Combine(folder, "WoWCombatLog-self-test.txt");
        File.WriteAllText(logFile, "self-test combat log\n");

        try
        {
            var engine = new LogWatchEngine(new LogWatchOptions
            {
                // A default folder that does not exist, so only the custom
                // folder has to be able to report the log.
                DefaultFolder = Path.Combine(folder, "does-not-exist"),
                ExtraFolders = [folder],
                IdleDelay = TimeSpan.FromMinutes(3),
            });

            var ready = new List<LogReadyEvent>();
            // Collecting events into a list lets each Tick below be checked by a plain count.
            engine.FileReady += ready.Add;

            var now = DateTimeOffset.Parse("2026-11-18T23:00:00Z");
            // The write is stamped at `now`, so every Tick time below counts from it.
            engine.NoteWrite(logFile, new FileInfo(logFile).Length, now);

            // Three idle minutes is not enough for this file.
            engine.Tick(now.AddMinutes(3));
            if (ready.Count != 0)
            {
                throw new InvalidOperationException("The live combat log was treated as ready after only 3 idle minutes.");
            }

            // At fifteen minutes the file must have been reported exactly once. The path is
            // matched ignoring case because Windows paths are case-insensitive.
            engine.Tick(now.AddMinutes(15));
            if (ready.Count != 1 || !string.Equals(ready[0].Path, logFile, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Custom watch folder did not report the existing idle combat log.");
            }

            // A later Tick with no new write must not repeat the event. The file stays flagged
            // until ResetReadyFlags is called.
            engine.Tick(now.AddMinutes(20));
            if (ready.Count != 1)
            {
                throw new InvalidOperationException("Ready log was notified more than once before a reset.");
            }

            // After the reset, the same unchanged file must be reported again on the next Tick,
            // which brings the count to 2.
            engine.ResetReadyFlags();
            engine.Tick(now.AddMinutes(30));
            if (ready.Count != 2)
            {
                throw new InvalidOperationException("ResetReadyFlags did not allow a second notification.");
            }

            StartupLog.Write($"watch-folder-ok {folder}");
            Console.WriteLine($"watch-folder-ok {folder}");
        }
        finally
        {
            try
            {
                if (File.Exists(logFile))
                {
                    File.Delete(logFile);
                }
            }
            catch (Exception ex)
            {
                StartupLog.Write($"self-test-watch-cleanup-failed {CredentialTokenStore.FormatException(ex)}");
            }
        }
    }

    /// <summary>
    /// Installs into a fake game root under the data directory, so no real game folder is touched.
    /// It then checks that status can be read back from a SavedVariables file.
    /// </summary>
    private static void TestAddonInstall(string dataDir)
    {
        var gameRoot = Path.Combine(dataDir, "self-test-game", "_forever_");
        var source = AddonInstaller.FindBundledAddon([AppContext.BaseDirectory]);
        // The bundled copy is searched for from the app's base directory. The toc check confirms
        // that the folder found really holds the add-on.
        if (source == null || !File.Exists(Path.Combine(source, "DalsaVik.toc")))
        {
            throw new InvalidOperationException(
                "Bundled DalsaVik addon was not found next to the app (expected Addon\\DalsaVik\\DalsaVik.toc).");
        }

        // Both signals are checked, so a result that says Installed but also carries an error
        // message still fails.
        var install = AddonInstaller.InstallTo(gameRoot, source);
        if (!install.Installed || !string.IsNullOrWhiteSpace(install.Error))
        {
            throw new InvalidOperationException(install.Error ?? "Addon install did not report success.");
        }
        // The expected version is AddonInstaller.BundledVersion, which has to change with every
        // add-on release, or this check and the auto-update checks fail.
        if (!string.Equals(install.InstalledVersion, AddonInstaller.BundledVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Installed addon version was {install.InstalledVersion}, expected {AddonInstaller.BundledVersion}.");
        }

        // Pretend the addon has been running in the game, and read it back.
        var savedPath = Path.Combine(gameRoot, "WTF", "Account", "SELFTEST", "SavedVariables");
        Directory.CreateDirectory(savedPath);
        // The status read below must parse enabled, mode and character from this table. The
        // "version" entry in it is not asserted.
        File.WriteAllText(Path.Combine(savedPath, "DalsaVik.lua"),
            "DalsaVikDB = {\r\n" +
            "  [\"enabled\"] = true,\r\n" +
            "  [\"mode\"] = \"always\",\r\n" +
            "  [\"character\"] = \"Selftest\",\r\n" +
            "  [\"realm\"] = \"Realm\",\r\n" +
            "  [\"version\"] = \"0.1.0\",\r\n" +
            "  [\"sessionStart\"] = 1732050000,\r\n" +
            "}");

        // No second argument is passed here, so the status has to come from the game root alone.
        var status = AddonInstaller.GetStatusForGameRoot(gameRoot, null);
        if (!status.Installed || status.Enabled != true
            || !string.Equals(status.Character, "Selftest", StringComparison.Ordinal)
            || !string.Equals(status.Mode, "always", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Addon status could not be read back from SavedVariables.");
        }

        StartupLog.Write($"addon-install-ok version={status.InstalledVersion}");
        Console.WriteLine($"addon-install-ok version={status.InstalledVersion}");
    }

    /// <summary>
    /// Four scenarios share one fake game root and one staging folder, and they must run in this
    /// order: fresh install, upgrade with backup, staging while the game runs, then disabled. Each
    /// scenario after the first begins by rewriting the installed toc to version 0.0.1, so every
    /// Sync sees an older add-on to act on.
    /// </summary>
    private static void TestAddonAutoUpdate(string dataDir)
    {
        var root = Path.Combine(dataDir, "self-test-auto", "_games", "WoW");
        // A fake root left by an earlier run is removed, so the first sync below is a fresh install.
        if (Directory.Exists(root)) Directory.Delete(root, true);
        var gameRoot = Path.Combine(root, "_forever_");
        Directory.CreateDirectory(Path.Combine(gameRoot, "Logs"));
        // A placeholder executable and a Logs folder give the fake root the layout of a game
        // install.
        File.WriteAllText(Path.Combine(gameRoot, "Wow.exe"), "fake");
        // A second add-on sits beside the target. It lets the test prove that install leaves
        // neighbouring folders in place.
        var siblingFolder = Path.Combine(gameRoot, "Interface", "AddOns", "OtherAddon");
        Directory.CreateDirectory(siblingFolder);
        File.WriteAllText(Path.Combine(siblingFolder, "Other.toc"), "## Title: Other\n");

        var source = AddonInstaller.FindBundledAddon([AppContext.BaseDirectory])
            ?? throw new InvalidOperationException("Bundled DalsaVik addon was not found next to the app.");
        var stagingParent = Path.Combine(dataDir, "self-test-addon-stage");

        // This one settings instance is reused by every scenario below. The toggle-off step
        // changes it in place.
        var settings = new AppSettings { AutoInstallAddon = true, ExtraFolders = [Path.Combine(gameRoot, "Logs")] };
        // The third argument answers whether the game is running. This instance always answers no,
        // so updates are applied immediately.
        var sync = new AddonAutoUpdate(source, stagingParent, () => false,
            null, null, [gameRoot]);

        // First run: nothing installed, so it installs quietly.
        var first = sync.Sync(settings);
        // Exactly one result is expected because exactly one game root was passed in.
        if (first.Count != 1 || first[0].Action != "installed" || first[0].InstalledVersion != AddonInstaller.BundledVersion)
        {
            throw new InvalidOperationException(
                $"First-run auto-install did not install {AddonInstaller.BundledVersion}: {first.FirstOrDefault()?.Summary ?? "no result"}");
        }

        // An unrelated addon in the neighbouring folder is never touched.
        if (!File.Exists(Path.Combine(siblingFolder, "Other.toc")))
        {
            throw new InvalidOperationException("Auto-install touched a neighboring addon.");
        }

        StartupLog.Write("addon-auto-install-ok");
        Console.WriteLine("addon-auto-install-ok");

        // A new bundled version replaces the installed one, keeping a backup.
        File.WriteAllText(Path.Combine(AddonInstaller.InstalledAddonDirectory(gameRoot), "DalsaVik.toc"),
            "## Interface: 16001\n## Version: 0.0.1\n");

        var second = sync.Sync(settings);
        if (second.Count != 1 || second[0].InstalledVersion != AddonInstaller.BundledVersion)
        {
            throw new InvalidOperationException("Auto-update did not replace 0.0.1 with 0.1.16.");
        }

        // The backup must hold the 0.0.1 toc. That proves the previous copy was kept before being
        // replaced.
        var backupToc = Path.Combine(AddonInstaller.BackupDirectory(gameRoot), "DalsaVik.toc");
        if (!File.Exists(backupToc) || !File.ReadAllText(backupToc).Contains("0.0.1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Auto-update did not keep a backup of the previous addon.");
        }

        StartupLog.Write("addon-auto-update-ok");
        Console.WriteLine("addon-auto-update-ok");

        // A new version while the game is running is staged, never overwritten.
        File.WriteAllText(Path.Combine(AddonInstaller.InstalledAddonDirectory(gameRoot), "DalsaVik.toc"),
            "## Interface: 16001\n## Version: 0.0.1\n");

        var running = true;
        // The lambda captures the local `running`, so setting it to false later changes what this
        // same instance sees without rebuilding it.
        var busy = new AddonAutoUpdate(source, stagingParent, () => running,
            null, null, [gameRoot]);
        var third = busy.Sync(settings);
        if (third.Count != 1 || third[0].Action != "staged")
        {
            throw new InvalidOperationException("Update was not staged while the fake game was running.");
        }

        // The live addon is still the old version until the game closes.
        var stillOld = AddonInstaller.GetStatusForGameRoot(gameRoot, null);
        // The live toc must still read 0.0.1, the version written just before this scenario.
        if (stillOld.InstalledVersion != "0.0.1")
        {
            throw new InvalidOperationException("Staged update overwrote the addon while the game was running.");
        }

        StartupLog.Write("addon-staged-while-running-ok");
        Console.WriteLine("addon-staged-while-running-ok");

        // Once the game has closed, the staged copy is applied.
        running = false;
        // ApplyStaged is called directly on the game root once the flag is cleared. It must
        // install the bundled version that was staged earlier.
        var applied = busy.ApplyStaged(gameRoot);
        if (applied.InstalledVersion != AddonInstaller.BundledVersion)
        {
            throw new InvalidOperationException("Staged update was not applied after the fake game exited.");
        }

        StartupLog.Write("addon-staged-applied-ok");
        Console.WriteLine("addon-staged-applied-ok");

        // Toggling the update off leaves the installed addon alone.
        File.WriteAllText(Path.Combine(AddonInstaller.InstalledAddonDirectory(gameRoot), "DalsaVik.toc"),
            "## Interface: 16001\n## Version: 0.0.1\n");
        // Turning off AutoInstallAddon is the only change. The Sync below must report "disabled"
        // and leave the 0.0.1 toc untouched.
        settings.AutoInstallAddon = false;

        var off = new AddonAutoUpdate(source, stagingParent, () => false,
            null, null, [gameRoot]);
        var skipped = off.Sync(settings);
        if (skipped.Count != 1 || skipped[0].Action != "disabled")
        {
            throw new InvalidOperationException("Toggle off still changed the installed addon.");
        }

        var stillThere = AddonInstaller.GetStatusForGameRoot(gameRoot, null);
        if (stillThere.InstalledVersion != "0.0.1")
        {
            throw new InvalidOperationException("Toggle off still changed the installed addon.");
        }

        StartupLog.Write("addon-toggle-off-ok");
        Console.WriteLine("addon-toggle-off-ok");
    }

    /// <summary>
    /// Stores the state that a later ReadSettings run checks: the chosen folders and options, plus
    /// a token file at the app's own token path. Unlike TestTokenStore, this token file is not
    /// deleted.
    /// </summary>
    private static void WriteSettings(string[] args, string dataDir)
    {
        var logFolder = ArgValue(args, "--log-folder") ?? @"C:\_games\WoW\_forever_\Logs";
        var vodFolder = ArgValue(args, "--vod-folder") ?? @"C:\_data\Videos";
        var store = new JsonSettingsStore(UserDataPaths.SettingsPath(dataDir));

        // Existing settings are loaded first, so fields not set below keep their stored values.
        // The two folder lists, however, are replaced by single entries.
        var settings = store.Load();
        settings.ExtraFolders = [logFolder];
        settings.VodFolders = [vodFolder];

        var feedUrl = ArgValue(args, "--feed-url");
        if (!string.IsNullOrWhiteSpace(feedUrl))
        {
            settings.UpdateFeedUrl = feedUrl.Trim();
        }

        // Only "true" or "false", in any case, change the setting. A missing or other value leaves
        // the loaded setting as it was.
        var autoUpdate = ArgValue(args, "--auto-update");
        if (string.Equals(autoUpdate, "true", StringComparison.OrdinalIgnoreCase))
        {
            settings.AutoUpdateApp = true;
        }
        else if (string.Equals(autoUpdate, "false", StringComparison.OrdinalIgnoreCase))
        {
            settings.AutoUpdateApp = false;
        }

        store.Save(settings);

        var tokenStore = new CredentialTokenStore(UserDataPaths.TokenPath(dataDir));
        tokenStore.SaveAsync(new Tokens
        {
            IdToken = DummyJwt("id", 1800),
            AccessToken = DummyJwt("access", 1800),
            RefreshToken = DummyJwt("refresh", 800),
            ExpiresAt = DateTimeOffset.Parse("2027-12-31T00:00:00Z"),
        }).GetAwaiter().GetResult();

        var line = $"settings-written log={logFolder} vod={vodFolder}";
        if (!string.IsNullOrWhiteSpace(settings.UpdateFeedUrl))
        {
            line += $" feed={settings.UpdateFeedUrl}";
        }
        // The line reports the stored state, including an auto-update value carried over from the
        // loaded settings.
        line += $" auto-update={(settings.AutoUpdateApp ? "on" : "off")}";
        StartupLog.Write(line);
        Console.WriteLine(line);
        Console.WriteLine($"token-file={UserDataPaths.TokenPath(dataDir)}");
    }

    /// <summary>
    /// The two expected folder arguments are required. The feed and auto-update checks run only
    /// when their arguments are given.
    /// </summary>
    private static void ReadSettings(string[] args, string dataDir)
    {
        var logFolder = ArgValue(args, "--expect-log-folder")
            ?? throw new InvalidOperationException("Missing --expect-log-folder.");
        var vodFolder = ArgValue(args, "--expect-vod-folder")
            ?? throw new InvalidOperationException("Missing --expect-vod-folder.");
        var settingsPath = UserDataPaths.SettingsPath(dataDir);
        if (!File.Exists(settingsPath))
        {
            throw new InvalidOperationException($"Settings file was not found at {settingsPath}");
        }

        var store = new JsonSettingsStore(settingsPath);
        var settings = store.Load();
        // Containment rather than equality is checked, so the stored list may hold other folders
        // as long as the expected one is present, ignoring case.
        if (!settings.ExtraFolders.Contains(logFolder, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Log folder was not preserved. Have: {string.Join("; ", settings.ExtraFolders)}");
        }

        if (!settings.VodFolders.Contains(vodFolder, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"VOD folder was not preserved. Have: {string.Join("; ", settings.VodFolders)}");
        }

        var expectedFeed = ArgValue(args, "--expect-feed-url");
        // Trailing slashes are dropped on both sides and whitespace around the argument is
        // trimmed. So a stored value ending in "/" matches an expected value without one, ignoring
        // case.
        if (!string.IsNullOrWhiteSpace(expectedFeed)
            && !string.Equals(settings.UpdateFeedUrl.TrimEnd('/'), expectedFeed.Trim().TrimEnd('/'),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Update feed was not preserved. Have: {settings.UpdateFeedUrl}");
        }

        // Only the on state is verified. Without this flag, a stored off value passes.
        if (HasFlag(args, "--expect-auto-update-on") && !settings.AutoUpdateApp)
        {
            throw new InvalidOperationException("Auto-update was turned off after the update.");
        }

        var tokenPath = UserDataPaths.TokenPath(dataDir);
        // The token file is checked only for existence and a non-zero size. Its contents are not
        // loaded here.
        if (!File.Exists(tokenPath))
        {
            throw new InvalidOperationException($"Token file was not found at {tokenPath}");
        }

        var tokenLength = new FileInfo(tokenPath).Length;
        if (tokenLength <= 0)
        {
            throw new InvalidOperationException("Token file was empty.");
        }

        var line = $"settings-survived log={logFolder} vod={vodFolder} token=yes";
        StartupLog.Write(line);
        Console.WriteLine(line);
    }

    /// <summary>
    /// Checks that an already-recorded log is skipped after a restart. The ledger is keyed on a
    /// hash of the file's bytes.
    /// </summary>
    private static void TestUploadLedger(string dataDir)
    {
        // A real log on disk, because the ledger keys off the file content.
        var logFolder = Path.Combine(dataDir, "self-test-ledger-logs");
        Directory.CreateDirectory(logFolder);
        var logFile = Path.Combine(logFolder, "WoWCombatLog-ledger.txt");
        // The log is written only once, so repeated runs hash identical bytes and find the record
        // left by any earlier run.
        if (!File.Exists(logFile))
        {
            File.WriteAllText(logFile, "ledger self-test combat log\n");
        }

        var historyPath = Path.Combine(dataDir, "history.json");
        var bytes = File.ReadAllBytes(logFile);
        var hash = ContentHasher.Sha256OfLog(bytes);

        // Pretend a previous run already uploaded this file.
        var previous = new JsonUploadHistory(historyPath);
        // Adding the record only when it is absent stops the history from gaining a duplicate row
        // on every run.
        if (!previous.HasHash(hash))
        {
            previous.Add(new UploadRecord
            {
                SourcePath = logFile,
                SourceHash = hash,
                UploadId = "ledger-self-test",
                Status = "parsed",
                UpdatedAt = DateTimeOffset.UtcNow,
            });
        }

        // A brand-new ledger instance stands in for the app restarting.
        var afterRestart = new JsonUploadHistory(historyPath);
        if (!afterRestart.HasHash(hash))
        {
            throw new InvalidOperationException("The upload ledger did not keep the hash after a reload.");
        }

        // The handler throws on every request, and the token callback returns a fixed string. The
        // check passes only when the service reports SkippedDuplicate for this file.
        var service = new UploadService(new UploadApiClient(new HttpClient(new FailingHandler())
        {
            BaseAddress = new Uri("https://example.invalid"),
        }, _ => Task.FromResult("self-test-token")), afterRestart);

        var result = service.UploadFileAsync(logFile, bytes).GetAwaiter().GetResult();
        if (!result.SkippedDuplicate)
        {
            throw new InvalidOperationException("A previously uploaded log was uploaded again after a restart.");
        }

        StartupLog.Write($"ledger-no-reupload-ok {logFile}");
        Console.WriteLine("ledger-no-reupload-ok");
    }

    /// <summary>
    /// Checks that the video ledger merges duplicate rows, and that it still recognises an uploaded
    /// video under a session it has never seen.
    /// </summary>
    private static void TestVodLedger(string dataDir)
    {
        // A real video on disk, because the identity key reads its size.
        var videoFolder = Path.Combine(dataDir, "self-test-vods");
        Directory.CreateDirectory(videoFolder);
        var videoFile = Path.Combine(videoFolder, "2026-11-18 21-27-30.mkv");
        if (!File.Exists(videoFile))
        {
            // The file is written once and reused, so the size the identity reads stays the same
            // from run to run.
            File.WriteAllBytes(videoFile, "self-test-vod"u8.ToArray());
        }

        var historyPath = Path.Combine(dataDir, "vod-history.json");

        // A history with the same video uploaded four times.
        if (!File.Exists(historyPath))
        {
            // The four seeded rows share the path and VodId but differ in ParentUploadId. Loading
            // must fold them into one entry that still carries the VodId.
            var rows = new List<VodHistoryEntry>();
            foreach (var session in new[] { "session-a", "session-b", "session-c", "session-d" })
            {
                rows.Add(new VodHistoryEntry
                {
                    VideoPath = videoFile,
                    ParentUploadId = session,
                    VodId = "vod-self-test",
                });
            }

            File.WriteAllText(historyPath, System.Text.Json.JsonSerializer.Serialize(rows));
        }

        var history = new JsonVodUploadHistory(historyPath);
        if (history.Entries().Count != 1)
        {
            throw new InvalidOperationException($"VOD history did not collapse duplicate rows. Have {history.Entries().Count}.");
        }

        if (string.IsNullOrWhiteSpace(history.Entries()[0].VodId))
        {
            throw new InvalidOperationException("VOD history dropped the uploaded status while collapsing rows.");
        }

        // The identity is computed here so that the reloaded ledger can be checked against it at
        // the end.
        var identity = VodIdentity.FromFile(videoFile, true);

        var stubHttp = new HttpClient(new FailingHandler())
        {
            BaseAddress = new Uri("https://example.invalid"),
        };
        // One throwing HTTP client backs both the API client and the direct client. The checkpoint
        // store is in memory, so it keeps nothing on disk.
        var service = new VodApiClient(
            new UploadApiClient(stubHttp, _ => Task.FromResult("self-test-token")),
            stubHttp,
            new MemoryVodCheckpointStore(),
            history);

        // The candidate's size is taken from the real file, the same value the identity reads.
        var candidate = new VodCandidate(
            videoFile,
            DateTimeOffset.UtcNow.AddMinutes(-10),
            DateTimeOffset.UtcNow,
            new FileInfo(videoFile).Length,
            "OBS");

        // "session-kept" matches none of the four seeded sessions, so a positive answer has to
        // come from the video identity rather than from a session match.
        if (!service.AlreadyUploaded(candidate, "session-kept"))
        {
            throw new InvalidOperationException("A previously uploaded video was not recognized from the identity ledger.");
        }

        // And through the real upload path, so nothing else can slip by.
        var result = service.UploadAsync(videoFile, "session-kept",
            cancellationToken: CancellationToken.None).GetAwaiter().GetResult();
        // Any request would reach the throwing handler, so the check passes only if the result
        // reports AlreadyUploaded.
        if (!result.AlreadyUploaded)
        {
            throw new InvalidOperationException("A previously uploaded video was uploaded again after a restart.");
        }

        // The identity survives a restart too.
        var afterRestart = new JsonVodUploadHistory(historyPath);
        // A fresh instance re-reads the file. It must still hold one row and recognise the
        // identity computed earlier.
        if (afterRestart.Entries().Count != 1 || !afterRestart.HasVideo(identity))
        {
            throw new InvalidOperationException("The VOD identity ledger did not survive a reload.");
        }

        StartupLog.Write($"vod-no-reupload-ok {videoFile}");
        Console.WriteLine("vod-no-reupload-ok");
    }

    /// <summary>
    /// A missing or blank value falls back to "self-test-logs" under the data directory.
    /// </summary>
    private static string ParseWatchFolder(string[] args, string dataDir)
    {
        var configured = ArgValue(args, "--self-test-watch-folder");
        return string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(dataDir, "self-test-logs")
            : configured;
    }

    /// <summary>
    /// Matches whole arguments anywhere in the list, ignoring case. A "--flag=value" form does not
    /// count as the flag.
    /// </summary>
    private static bool HasFlag(string[] args, string name) =>
        args.Any(argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the token after the first occurrence of name whose next token is not blank. The loop
    /// stops one short of the end, so a name in the last position has no value. For example,
    /// ["--x", " ", "--x", "a"] yields "a", and ["--x"] yields null.
    /// </summary>
    private static string? ArgValue(string[] args, string name)
    {
        for (var index = 0; index < args.Length - 1; index++)
        {
            if (string.Equals(args[index], name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(args[index + 1]))
            {
                return args[index + 1];
            }
        }

        return null;
    }

    /// <summary>A JWT-shaped token the store round-trips byte for byte.</summary>
    private static string DummyJwt(string typ, int pad)
    {
        // Encodes base64url without padding, as JWT segments use: trailing '=' is removed, '+'
        // becomes '-' and '/' becomes '_'.
        static string Part(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var header = Part("{\"alg\":\"RS256\",\"typ\":\"JWT\"}");
        // Pad sets the length. For "id" with pad 1800 the JSON is 1,839 bytes, which encodes to
        // 2,452 characters.
        var payload = Part("{\"sub\":\"self-test\",\"typ\":\"" + typ + "\",\"pad\":\""
            + new string('A', pad) + "\"}");
        // The 256 filler bytes encode to 342 characters after padding is removed. Nothing here
        // signs the token or checks a signature.
        var signature = Part(new string('B', 256));
        return header + "." + payload + "." + signature;
    }

    /// <summary>
    /// Stands in for the network in both ledger tests: every request throws. A test passes only if
    /// its check gives the expected answer.
    /// </summary>
    private sealed class FailingHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("The ledger self-test must not call the upload API.");
    }
}
