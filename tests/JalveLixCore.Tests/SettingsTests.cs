/*
 * JsonSettingsStore and UserDataPaths are covered: a save and load round trip, recovery when the
 * main file is corrupt, older key names with defaults for missing switches, and a one-time copy of
 * legacy data folders into the current one without overwriting.
 */
using JalveLix.Core.Settings;

namespace JalveLix.Core.Tests;

public class SettingsTests
{
    [Fact]
    public void Store_saves_and_loads_and_falls_back_to_the_backup_when_the_file_is_corrupt()
    {
        using var dir = new TempDir();
        var store = new JsonSettingsStore(Path.Combine(dir.Path, "settings.json"));
        store.Save(new AppSettings { IdleMinutes = 7, ExtraFolders = ["D:/Logs"], AutoUpdateApp = false });

        var loaded = store.Load();
        Assert.Equal(7, loaded.IdleMinutes);
        Assert.Equal(["D:/Logs"], loaded.ExtraFolders);
        Assert.False(loaded.AutoUpdateApp);

        // The half-written file is expected to be set aside as exactly one settings.json.bad-*
        // file, while a fresh store still loads 7.
        File.WriteAllText(store.Path, "{ half written");
        var fallback = new JsonSettingsStore(store.Path).Load();
        Assert.Equal(7, fallback.IdleMinutes);
        Assert.Single(Directory.GetFiles(dir.Path, "settings.json.bad-*"));
    }

    [Fact]
    public void Parse_reads_legacy_folder_keys_and_keeps_missing_switches_on()
    {
        // LogFolder and VideoFolders are older keys; their values are trimmed and blank entries
        // dropped.
        var settings = JsonSettingsStore.Parse("{\"LogFolder\": \" D:/Old/Logs \", \"VideoFolders\": [\"E:/Videos\", \" \"]}")!;

        Assert.Equal(["D:/Old/Logs"], settings.ExtraFolders);
        Assert.Equal(["E:/Videos"], settings.VodFolders);
        Assert.True(settings.AutoInstallAddon);
        // GameProcessNames falls back to Wow when the JSON names none.
        Assert.Equal(["Wow"], settings.ToWatchOptions().GameProcessNames);
        // A JSON array is not a settings object, so Parse returns null.
        Assert.Null(JsonSettingsStore.Parse("[1, 2]"));
    }

    [Fact]
    public void Migrate_copies_legacy_files_forward_once_without_overwriting()
    {
        using var dir = new TempDir();
        dir.Write("JalveLix/settings.json", "{\"IdleMinutes\": 9}");
        dir.Write("JalveLix/auth/tokens.bin", "legacy");
        // The second legacy folder supplies history.json, and JalveLix-data already holds its own
        // tokens.bin.
        dir.Write("JalveLix.1.0.3/history.json", "[]");
        dir.Write("JalveLix-data/auth/tokens.bin", "current");

        var first = UserDataPaths.Migrate(dir.Path);
        // The legacy tokens.bin is not copied, so the existing data-folder copy still reads
        // 'current'.
        Assert.Equal(["settings.json", "history.json"], first.CopiedEntries);
        Assert.Equal("current", File.ReadAllText(Path.Combine(first.DataDirectory, "auth", "tokens.bin")));
        Assert.Equal(9, new JsonSettingsStore(UserDataPaths.SettingsPath(first.DataDirectory)).Load().IdleMinutes);

        // A second run copies nothing.
        Assert.Empty(UserDataPaths.Migrate(dir.Path).CopiedEntries);
    }
}
