/*
 * Checks that AhScanParser reads auction scans from a saved-variables file. A scan falls back to
 * the top-level realm, ruleset and version when it lacks its own, and item fields are accepted
 * under both short and long names. Pruning removes only the uploaded scans and keeps the rest of
 * the file.
 */
using JalveLix.Core.Addon;

namespace JalveLix.Core.Tests;

public class AhScanParserTests
{
    [Fact]
    public void Reads_scans_from_saved_variables_and_prunes_the_uploaded_ones()
    {
        using var dir = new TempDir();
        // The first scan has a name with escaped quotes and an item with id 0; the second scan
        // uses the long names itemId, minBuyout and quantity.
        var path = dir.Write("DalsaVik.lua",
            "DalsaVikDB = {\n  realm = \"Stitches\",\n  ruleset = \"pvp\",\n  version = \"0.1.16\",\n  ahScans = {\n" +
            "    { scannedAt = 1763500000, faction = \"Horde\", items = { {id=2589, min=120, qty=40, n=3, name=\"Linen \\\"Cloth\\\"\"}, {id=0, min=1, qty=1} } },\n" +
            "    { scannedAt = 1763600000, realm = \"Other\", faction = \"Alliance\", ruleset = \"rp\", items = { {itemId=2592, minBuyout=500, quantity=10} } },\n" +
            "  },\n  other = true,\n}\n");

        var scans = AhScanParser.ParseFile(path);
        Assert.Equal(2, scans.Count);
        var first = scans[0];
        Assert.Equal(("Stitches", "Horde", "PvP", "0.1.16"), (first.Realm, first.Faction, first.Ruleset, first.AddonVersion));
        // Only one item is left: the entry with id 0 is dropped.
        var item = Assert.Single(first.Items);
        Assert.Equal((2589L, "Linen \"Cloth\"", 120L, 40L, (long?)3), (item.ItemId, item.Name, item.MinBuyout, item.Quantity, item.Auctions));
        // The dedupe key joins scannedAt, realm and faction with '|', in lower case.
        Assert.Equal("1763500000|stitches|horde", first.DedupeKey);
        Assert.Equal("2025-11-18T21:06:40Z", first.ScannedAt);

        // Returns true when a scan was removed; the same key a second time returns false.
        Assert.True(AhScanParser.TryPruneUploaded(path, [first.DedupeKey]));
        var left = Assert.Single(AhScanParser.ParseFile(path));
        Assert.Equal(("Other", "Roleplay", 500L), (left.Realm, left.Ruleset, left.Items[0].MinBuyout));
        // Unrelated keys outside ahScans survive the prune.
        Assert.Contains("other = true", File.ReadAllText(path));
        Assert.False(AhScanParser.TryPruneUploaded(path, [first.DedupeKey]));
    }
}
