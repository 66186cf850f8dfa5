/*
 * Exercises the uploaders that carry addon saved-variable data to the site: auction scans through
 * AhScanUploader, craft and character data through CraftUploader and CharacterUploader, and chat
 * loot through ChatLogUploader. Each test starts a StubServer and signs in for a token. It writes
 * saved-variable or log files into a TempDir, then checks both the uploader's own state and the
 * request bodies the stub recorded. Uploaders that keep a state file are rebuilt on the same path,
 * which shows that what was sent is remembered across instances.
 */
using JalveLix.Core.Addon;
using JalveLix.Core.Upload;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class AddonDataUploadTests
{
    [Fact]
    public async Task Auction_scans_are_listed_uploaded_once_remembered_and_pruned_while_the_game_is_closed()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        // The Logs folder sits beside WTF under the same game root; SyncLocal is handed only the
        // Logs path, yet the test expects the scans from the SavedVariables file under that root.
        var logs = Path.Combine(dir.Path, "_forever_", "Logs");
        Directory.CreateDirectory(logs);
        // The first scan has no ruleset of its own and the second carries "rp", which is what the
        // ruleset assertions below rest on.
        var saved = dir.Write("_forever_/WTF/Account/ME/SavedVariables/DalsaVik.lua",
            "DalsaVikDB = {\n  realm = \"Stitches\",\n  ahScans = {\n" +
            "    { scannedAt = 1763500000, faction = \"Horde\", items = { {id=2589, min=120, qty=40} } },\n" +
            "    { scannedAt = 1763600000, faction = \"Horde\", ruleset = \"rp\", items = { {id=2592, min=500, qty=10} } },\n  },\n}\n");
        var historyPath = Path.Combine(dir.Path, "ah-scan-history.json");
        // Mutable locals read through the lambdas below, so flipping them mid-test changes what
        // the uploader sees for sign-in, game running and the settings ruleset without rebuilding
        // it.
        var (signedIn, running, ruleset) = (false, true, "PvP");
        // Local factory: the restart and other-PC cases below get an uploader with the same
        // client, token and flags but a different history store.
        AhScanUploader Uploader(IAhScanHistory history) =>
            new(Stub.Client(stub), _ => Task.FromResult(token), history, () => signedIn, () => running, () => ruleset);
        var uploader = Uploader(new JsonAhScanHistory(historyPath));
        var changes = 0;
        // Counts Changed events; it is reset to zero before the signed-in upload so that the total
        // of 4 covers only that pass.
        uploader.Changed += () => changes++;

        uploader.SyncLocal([logs]);
        // Transfers are listed newest first: the scan at 1763600000 comes before the one at
        // 1763500000.
        Assert.Equal([1763600000L, 1763500000L], uploader.Transfers.Select(transfer => transfer.Snapshot.ScannedAtUnix));
        // The scan's own "rp" reads as "Roleplay", while the scan with none takes the settings
        // value "PvP".
        Assert.Equal(["Roleplay", "PvP"], uploader.Transfers.Select(transfer => transfer.Snapshot.Ruleset));
        ruleset = "Normal";
        // Re-reads the settings ruleset for scans without their own; the roleplay scan keeps its
        // value.
        uploader.ApplySettingsRuleset();
        Assert.Equal(["Roleplay", "Normal"], uploader.Transfers.Select(transfer => transfer.Snapshot.Ruleset));

        // Signed out, so this pass must send nothing.
        await uploader.UploadPendingAsync();
        Assert.Empty(stub.State.Received("/ah/scans"));
        signedIn = true;
        changes = 0;
        await uploader.UploadPendingAsync();
        Assert.All(uploader.Transfers, transfer => Assert.Equal((AhScanTransferStatus.Uploaded, 100), (transfer.Status, transfer.Percent)));
        // Two transfers raise four Changed events in this pass; the test pins the total, not which
        // status steps raise them.
        Assert.Equal(4, changes);
        // Order() makes the check independent of the order in which the two posts arrived.
        Assert.Equal(["Normal", "Roleplay"], stub.State.Received("/ah/scans").Select(body => body.GetProperty("ruleset").GetString()).Order());

        // A fresh uploader on the same history file rebuilds the same scan ids and posts nothing
        // more, so the stub still holds exactly two scans.
        var restarted = Uploader(new JsonAhScanHistory(historyPath));
        restarted.SyncLocal([logs]);
        await restarted.UploadPendingAsync();
        Assert.Equal(uploader.Transfers.Select(transfer => transfer.ScanId), restarted.Transfers.Select(transfer => transfer.ScanId));
        Assert.Equal(2, stub.State.Received("/ah/scans").Count);

        // An empty in-memory history behaves like a second PC: its scans start Queued, and
        // ImportRemoteAsync alone turns them to Uploaded.
        var otherPc = Uploader(new MemoryAhScanHistory());
        otherPc.SyncLocal([logs]);
        Assert.All(otherPc.Transfers, transfer => Assert.Equal(AhScanTransferStatus.Queued, transfer.Status));
        await otherPc.ImportRemoteAsync();
        Assert.All(otherPc.Transfers, transfer => Assert.Equal(AhScanTransferStatus.Uploaded, transfer.Status));

        // Pruning is refused while running is true, so both scans are still in the file.
        uploader.TryPruneUploaded([logs]);
        Assert.Equal(2, AhScanParser.ParseFile(saved).Count);
        running = false;
        // With the game closed, the uploaded scans are removed from the saved-variables file.
        uploader.TryPruneUploaded([logs]);
        Assert.Empty(AhScanParser.ParseFile(saved));
    }

    [Fact]
    public async Task Craft_and_character_data_are_posted_once_and_again_when_their_content_changes()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        // One file holds both a characters table and a craft table, so each uploader reads its own
        // part of the same file.
        var saved = dir.Write("DalsaVik.lua", "DalsaVikDB = {\n  charactersUpdatedAt = 1763500000,\n" +
            "  characters = { [\"Tester-Realm\"] = { name = \"Tester\", level = 60, gear = { { slot = 16, itemId = 17076, ilvl = 77 } } } },\n" +
            "  craft = { updatedAt = 1763500000, recipes = { [\"3275\"] = { name = \"Linen Bandage\", profession = \"First Aid\", spellId = 3275, sources = { { type = \"trainer\", npc = \"Nurse\" } } } } },\n}\n");
        var http = Stub.Client(stub);
        // Factories that build new uploaders on the same state files, to show that sent content is
        // remembered across instances.
        CraftUploader Craft() => new(http, _ => Task.FromResult(token), Path.Combine(dir.Path, "craft-upload-state.json"));
        CharacterUploader Characters() => new(http, _ => Task.FromResult(token), Path.Combine(dir.Path, "character-upload-state.json"));
        var (craft, characters) = (Craft(), Characters());

        // Each call returns how many posts it made; the first pass posts once for each kind.
        Assert.Equal((1, 1), (await craft.UploadChangedAsync([saved]), await characters.UploadChangedAsync([saved])));
        Assert.Equal((0, 0), (await craft.UploadChangedAsync([saved]), await characters.UploadChangedAsync([saved])));
        // Unchanged content posts nothing, both from the same instances and from new ones reading
        // the state files.
        Assert.Equal((0, 0), (await Craft().UploadChangedAsync([saved]), await Characters().UploadChangedAsync([saved])));
        Assert.Equal("Linen Bandage", Assert.Single(stub.State.Received("/craft/observations")).GetProperty("recipes")[0].GetProperty("name").GetString());
        Assert.Equal(60, Assert.Single(stub.State.Received("/characters")).GetProperty("characters")[0].GetProperty("level").GetInt32());

        // Only the character level changes, so characters posts again while craft stays at 0.
        File.WriteAllText(saved, File.ReadAllText(saved).Replace("level = 60", "level = 61"));
        Assert.Equal((0, 1), (await craft.UploadChangedAsync([saved]), await characters.UploadChangedAsync([saved])));
        Assert.Equal(61, stub.State.Received("/characters")[^1].GetProperty("characters")[0].GetProperty("level").GetInt32());
    }

    [Fact]
    public async Task Chat_loot_inside_the_log_window_is_attached_and_counted_once()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        var api = new UploadApiClient(Stub.Client(stub), _ => Task.FromResult(token));
        // The combat-log upload supplies the upload id that the chat lines are attached to.
        var log = dir.Write("Logs/WoWCombatLog-111826_210000.txt", "11/18 21:00:00.000  COMBAT_LOG_VERSION,20\n");
        var uploadId = (await new UploadService(api, new MemoryUploadHistory()).UploadFileAsync(log, File.ReadAllBytes(log))).UploadId!;
        // One line before the window, two loot lines inside it, a guild chat line that only
        // mentions loot, and one line after the window; only the two loot lines are expected in
        // the body.
        dir.Write("Logs/WoWChatLog.txt",
            "11/18 20:59:59.000  You receive loot: [Too Early].\r\n" +
            "11/18 21:05:12.345  You receive loot: [Linen Cloth]x2.\r\n" +
            "11/18 21:10:00.000  Partner receives loot: [Wool Cloth].\r\n" +
            "11/18 21:11:00.000  [Guild] Partner: loot: later\r\n" +
            "11/18 21:31:00.000  You receive loot: [Too Late].\r\n");
        // The window runs from 21:00 to 21:30 local time, so the 20:59:59 and 21:31 lines fall
        // outside it.
        var start = new DateTimeOffset(new DateTime(2026, 11, 18, 21, 0, 0, DateTimeKind.Local));
        var statePath = Path.Combine(dir.Path, "chat-upload-state.json");
        var chat = new ChatLogUploader(api, statePath);
        Assert.False(chat.WasHandled(uploadId));

        // The Logs directory is searched for the chat log; the result counts the attached loot
        // lines.
        var result = await chat.AttachAsync(uploadId, start, start.AddMinutes(30), [Path.GetDirectoryName(log)!], "Tester", "Horde", "PvP");

        Assert.Equal(2, result!.LootCount);
        var body = Assert.Single(stub.State.Received($"/uploads/{uploadId}/chat"));
        Assert.Equal(["You receive loot: [Linen Cloth]x2.", "Partner receives loot: [Wool Cloth]."],
            body.GetProperty("lines").EnumerateArray().Select(line => line.GetProperty("text").GetString()));
        Assert.Equal("Tester", body.GetProperty("character").GetString());
        // A new instance on the same state file also sees this upload as handled.
        Assert.True(new ChatLogUploader(api, statePath).WasHandled(uploadId));
        // A repeat attach for a handled upload returns null, even with another folder and no
        // character details.
        Assert.Null(await chat.AttachAsync(uploadId, start, start.AddMinutes(30), [Path.Combine(dir.Path, "elsewhere")], null, null, null));
    }
}
