/*
 * Covers installing the bundled addon into a game root, reading its status back from the
 * saved-variables file, and AddonAutoUpdate's install, unchanged, update, staged and disabled
 * outcomes. Each test works in a TempDir. The auto-update test rewrites the installed toc to an
 * older version between Sync calls to drive each outcome.
 */
using JalveLix.Core.Addon;
using JalveLix.Core.Settings;

namespace JalveLix.Core.Tests;

public class AddonTests
{
    /// <summary>
    /// Throws with a plain message when the bundled addon folder can't be found, so a missing
    /// folder fails clearly instead of passing null on.
    /// </summary>
    private static string Bundled => AddonInstaller.FindBundledAddon() ?? throw new InvalidOperationException("addon/DalsaVik was not found");

    [Fact]
    public void Bundled_addon_installs_into_a_game_root_and_its_status_reads_back_from_saved_variables()
    {
        using var dir = new TempDir();
        var gameRoot = Path.Combine(dir.Path, "_forever_");

        var installed = AddonInstaller.InstallTo(gameRoot, Bundled);
        // Error is passed as the assertion message, so a failed install shows why.
        Assert.True(installed.Installed, installed.Error);
        Assert.Equal("0.1.16", installed.InstalledVersion);
        Assert.Equal("16001", installed.InterfaceVersion);

        // Keys appear in both bracketed and bare form and one line ends in a comment, so status
        // reading has to accept both forms.
        dir.Write("_forever_/WTF/Account/ME/SavedVariables/DalsaVik.lua",
            "DalsaVikDB = {\n  [\"enabled\"] = true,\n  [\"mode\"] = \"dungeons\",\n  [\"character\"] = \"Tester\",\n  [\"realm\"] = \"Realm\",\n  chatLog = false, -- off\n}\n");
        var status = AddonInstaller.GetStatusForGameRoot(gameRoot);
        Assert.True(status.Enabled);
        // The stored mode "dungeons" reads back as "instances".
        Assert.Equal("instances", status.Mode);
        Assert.Equal("Tester", status.Character);
        Assert.False(status.ChatLog);
        // The summary joins the character and realm from the file as "Tester-Realm".
        Assert.Contains("last seen on Tester-Realm", status.Summary);
    }

    [Fact]
    public void Auto_update_installs_updates_with_a_backup_and_stages_while_the_game_runs()
    {
        using var dir = new TempDir();
        var gameRoot = Path.Combine(dir.Path, "_forever_");
        Directory.CreateDirectory(Path.Combine(gameRoot, "Logs"));
        var settings = new AppSettings { ExtraFolders = [Path.Combine(gameRoot, "Logs")] };
        var running = false;
        var sync = new AddonAutoUpdate(Bundled, Path.Combine(dir.Path, "stage"), () => running);
        var toc = Path.Combine(AddonInstaller.InstalledAddonDirectory(gameRoot), "DalsaVik.toc");

        // The first Sync installs; the second finds the same version and reports unchanged.
        Assert.Equal("installed", Assert.Single(sync.Sync(settings)).Action);
        Assert.Equal("unchanged", Assert.Single(sync.Sync(settings)).Action);

        // An older version written into the installed toc makes the bundled addon look newer.
        File.WriteAllText(toc, "## Version: 0.0.1\n");
        var updated = Assert.Single(sync.Sync(settings));
        Assert.Equal(("updated", "0.1.16"), (updated.Action, updated.InstalledVersion));
        // The backup keeps the replaced files, so its toc still holds 0.0.1.
        Assert.Contains("0.0.1", File.ReadAllText(Path.Combine(AddonInstaller.BackupDirectory(gameRoot), "DalsaVik.toc")));

        File.WriteAllText(toc, "## Version: 0.0.1\n");
        running = true;
        // While the game runs the update is only staged: the installed copy stays at 0.0.1 and
        // ApplyStaged does nothing.
        Assert.Equal("staged", Assert.Single(sync.Sync(settings)).Action);
        Assert.Equal("0.0.1", AddonInstaller.GetStatusForGameRoot(gameRoot).InstalledVersion);
        Assert.Empty(sync.ApplyStaged());

        running = false;
        // After the game closes, ApplyStaged installs the staged addon once; a second call finds
        // nothing left.
        Assert.Equal("0.1.16", Assert.Single(sync.ApplyStaged()).InstalledVersion);
        Assert.Empty(sync.ApplyStaged());

        settings.AutoInstallAddon = false;
        File.WriteAllText(toc, "## Version: 0.0.1\n");
        // With AutoInstallAddon off, Sync reports disabled and leaves the old version in place.
        Assert.Equal("disabled", Assert.Single(sync.Sync(settings)).Action);
        Assert.Equal("0.0.1", AddonInstaller.GetStatusForGameRoot(gameRoot).InstalledVersion);
    }
}
