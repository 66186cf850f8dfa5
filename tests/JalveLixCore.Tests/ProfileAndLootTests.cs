/*
 * Two client flows run against a stub server that is started for each test and signed into with a
 * real token. The profile test reads the account, turns on economy sharing, and checks how a
 * client holding a rejected token behaves. The loot test writes a saved-variables file and uploads
 * its drops. A state file must stop resends until the file content changes, even across uploader
 * instances.
 */
using JalveLix.Core.Profile;
using JalveLix.Core.Upload;
using JalveLix.Stubs;

namespace JalveLix.Core.Tests;

public class ProfileAndLootTests
{
    [Fact]
    public async Task Profile_client_reads_the_profile_and_sets_share_economy()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub, "Tester#2222");
        // The delegate ignores its argument and always returns the signed-in token, so every
        // request is authorised.
        var profiles = new ProfileClient(Stub.Client(stub), _ => Task.FromResult(token));

        var profile = await profiles.GetAsync();
        // ShareEconomy is nullable, and a new account is expected to hold an explicit false rather
        // than null.
        Assert.Equal(("Tester", "Tester#2222", (bool?)false), (profile.DisplayName, profile.BattleTag, profile.ShareEconomy));
        Assert.True(await profiles.SetShareEconomyAsync(true));
        Assert.True((await profiles.GetAsync()).ShareEconomy);

        // The server never issued this token, so the expected result is a profile labelled 'Signed
        // in' rather than an exception, and a setter that returns false.
        var signedOut = new ProfileClient(Stub.Client(stub), _ => Task.FromResult("expired"));
        Assert.Equal("Signed in", (await signedOut.GetAsync()).Label);
        Assert.False(await signedOut.SetShareEconomyAsync(false));
    }

    [Fact]
    public async Task Loot_drops_are_sent_once_and_again_only_after_the_file_changes()
    {
        await using var stub = await StubServer.StartAsync();
        var token = await Stub.SignInAsync(stub);
        using var dir = new TempDir();
        const string drop = "    { guid = \"Creature-0-1-2-3-448-0001\", mob = \"Ragnaros\", t = 1763500000, items = { { id = 17076, n = 1, link = \"[Bonereaver's Edge]\" }, { id = 0 } } },\n";
        var saved = dir.Write("DalsaVik.lua", "DalsaVikDB = {\n  character = \"Tester\",\n  faction = \"Horde\",\n  lootDrops = {\n" + drop + "  },\n}\n");
        var api = new UploadApiClient(Stub.Client(stub), _ => Task.FromResult(token));
        var statePath = Path.Combine(dir.Path, "loot-state.json");
        // Both uploaders below share statePath, so the record of what was sent must persist there
        // for a fresh instance to skip the file.
        var uploader = new LootDropUploader(api, statePath);

        // The result of 1 matches the single drop in the file.
        Assert.Equal(1, await uploader.UploadChangedAsync([saved], "PvP"));
        var body = Assert.Single(stub.State.Received("/loot/observations"));
        Assert.Equal(("Tester", "Horde", "PvP"), (body.GetProperty("character").GetString(), body.GetProperty("faction").GetString(), body.GetProperty("ruleset").GetString()));
        Assert.Equal(17076, body.GetProperty("drops")[0].GetProperty("items")[0].GetProperty("id").GetInt32());

        Assert.Equal(0, await uploader.UploadChangedAsync([saved], "PvP"));
        Assert.Equal(0, await new LootDropUploader(api, statePath).UploadChangedAsync([saved], "PvP"));
        Assert.Single(stub.State.Received("/loot/observations"));

        // Replaces the closing of the lootDrops table with a second drop (guid ending 0002)
        // followed by that closing, which changes the file.
        File.WriteAllText(saved, File.ReadAllText(saved).Replace("  },\n}", drop.Replace("0001", "0002") + "  },\n}"));
        // The changed file is sent again with both drops, giving 2, and the server now holds two
        // requests.
        Assert.Equal(2, await uploader.UploadChangedAsync([saved], "PvP"));
        Assert.Equal(2, stub.State.Received("/loot/observations").Count);
    }
}
