/*
 * Reads loot records from the lootDrops table of a saved Lua assignment into JSON-ready
 * dictionaries, along with the top-level character and faction. Parse keeps each loot that has a
 * guid and at least one valid item. Fingerprint then hashes the resulting drop list so that two
 * reads with the same content can be compared by a short string.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace JalveLix.Core.Addon;

/// <summary>
/// Creature loot observed by the JalveLix WoW addon and stored as SavedVariables.
///
/// The addon records the mob GUID and item ids per loot; <see cref="Fingerprint"/> hashes the
/// parsed drops so an identical read can be recognised.
/// </summary>
public sealed class LootDropObservations
{
    public string? Character { get; init; }
    public string? Faction { get; init; }
    public List<Dictionary<string, object?>> Drops { get; } = [];

    public bool IsEmpty => Drops.Count == 0;

    public string Fingerprint()
    {
        // The hash is uppercase hex SHA-256 of the serialised drops, so it changes with the order
        // of drops and keys as well as with their values.
        var json = JsonSerializer.Serialize(Drops);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    public static LootDropObservations? Parse(string? source)
    {
        if (string.IsNullOrWhiteSpace(source)) return null;

        LuaTable? db;
        try { db = new LuaTableParser(source).ParseAssignment("DalsaVikDB") as LuaTable; }
        catch (FormatException) { return null; }

        var lootRoot = db?.Get("lootDrops") as LuaTable;
        if (lootRoot is null) return null;

        var observations = new LootDropObservations
        {
            Character = db!.GetString("character"),
            Faction = db.GetString("faction")
        };

        foreach (var value in lootRoot.Values)
        {
            if (value is not LuaTable loot || string.IsNullOrWhiteSpace(loot.GetString("guid"))) continue;
            var items = new List<Dictionary<string, object?>>();
            if (loot.Get("items") is LuaTable itemRows)
            {
                foreach (var itemValue in itemRows.Values)
                {
                    if (itemValue is not LuaTable item) continue;
                    // Both id and count must be numbers; they are truncated to int, and link is
                    // stored even when null, unlike the optional fields below.
                    if (item.GetNumber("id") is not { } itemId || item.GetNumber("n") is not { } count) continue;
                    items.Add(new Dictionary<string, object?>
                    {
                        ["id"] = (int)itemId,
                        ["n"] = (int)count,
                        ["link"] = item.GetString("link")
                    });
                }
            }
            // A loot with no usable item adds nothing, so a guid alone never produces a drop.
            if (items.Count == 0) continue;

            var entry = new Dictionary<string, object?>
            {
                ["guid"] = loot.GetString("guid"),
                ["items"] = items
            };
            Put(entry, "mob", loot.GetString("mob"));
            Put(entry, "zone", loot.GetString("zone"));
            Put(entry, "instance", loot.GetString("instance"));
            Put(entry, "difficulty", loot.GetString("difficulty"));
            // t is kept as a whole number, truncated from the parsed value.
            if (loot.GetNumber("t") is { } ts) entry["t"] = (long)ts;
            observations.Drops.Add(entry);
        }

        return observations;
    }

    private static void Put(Dictionary<string, object?> entry, string key, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) entry[key] = value;
    }
}
