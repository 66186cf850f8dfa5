/*
 * A session catalog is built from a DalsaVik saved-variables file under a temp game folder. A log
 * is then labelled either by a session's fileHint name or by a start time near a session start,
 * and a session entry with no start is expected to be dropped.
 */
using JalveLix.Core.Addon;

namespace JalveLix.Core.Tests;

public class SessionLabelTests
{
    [Fact]
    public void Labels_a_log_by_file_hint_or_by_start_time_from_saved_variables()
    {
        using var dir = new TempDir();
        var logs = Path.Combine(dir.Path, "_forever_", "Logs");
        Directory.CreateDirectory(logs);
        dir.Write("_forever_/WTF/Account/ME/SavedVariables/DalsaVik.lua",
            "DalsaVikDB = {\n  sessions = {\n" +
            "    { start = 1763500000, ended = 1763503600, label = \"Molten Core\", fileHint = \"WoWCombatLog-111826_210000.txt\" },\n" +
            "    { start = 1763600000, label = \"Onyxia\", character = \"Tester\" },\n" +
            "    { label = \"no start\" },\n  },\n}\n");

        var catalog = new SessionLabelCatalog();
        // Both the Logs folder and the game root are passed; the saved variables sit under WTF
        // below the root.
        catalog.Refresh([logs, Path.Combine(dir.Path, "_forever_")]);

        Assert.Equal(2, catalog.Sessions.Count);
        // The hint still matches though the file name has an extra .gz ending.
        Assert.Equal("Molten Core", catalog.LabelFor(Path.Combine(logs, "WoWCombatLog-111826_210000.txt.gz")));
        // 4 seconds after the Onyxia start finds it; 60 seconds after finds nothing, and that
        // session has no end time.
        Assert.Equal("Onyxia", catalog.LabelFor(Path.Combine(logs, "WoWCombatLog.txt"), DateTimeOffset.FromUnixTimeSeconds(1763600004)));
        Assert.Null(catalog.LabelFor(Path.Combine(logs, "WoWCombatLog.txt"), DateTimeOffset.FromUnixTimeSeconds(1763600060)));
    }
}
