/*
 * Reads the character section of a saved Lua table into plain dictionaries and lists ready for
 * JSON. Parse runs the text through LuaTableParser and takes the DalsaVikDB assignment. It then
 * walks each named entry under characters and builds one dictionary per named character. Each
 * holds its scalar fields, its gear and profession lists (through Rows), its recipe id lists and
 * its recipe details. Missing or blank fields are left out rather than stored as null.
 */
namespace JalveLix.Core.Addon;

/// <summary>
/// Character equipment/profession snapshots read from the JalveLix SavedVariables.
/// </summary>
public sealed class CharacterSnapshots
{
    public long UpdatedAt { get; init; }

    /// <summary>One row per character, as plain data so it serialises straight into JSON.</summary>
    public List<Dictionary<string, object?>> Characters { get; } = [];

    public bool IsEmpty => Characters.Count == 0;

    public static CharacterSnapshots? Parse(string? source)
    {
        // Blank input, a FormatException from the parser or a missing characters table all give
        // null, so callers can tell failure from an empty result.
        if (string.IsNullOrWhiteSpace(source)) return null;

        LuaTable? db;
        try { db = new LuaTableParser(source).ParseAssignment("DalsaVikDB") as LuaTable; }
        catch (FormatException) { return null; } // half-written mid-write, as with AddonStatus.

        var characters = db?.Get("characters") as LuaTable;
        if (characters is null) return null;

        // A missing timestamp becomes 0, and the cast truncates, so 1700.9 gives 1700.
        var snapshots = new CharacterSnapshots { UpdatedAt = (long)(db!.GetNumber("charactersUpdatedAt") ?? 0) };
        foreach (var (_, value) in characters.Named)
        {
            // The table key is ignored; only entries that are tables with a non-blank name become
            // rows.
            if (value is not LuaTable row || string.IsNullOrWhiteSpace(row.GetString("name"))) continue;

            var character = new Dictionary<string, object?> { ["name"] = row.GetString("name") };
            foreach (var key in new[] { "ruleset", "faction", "class", "className", "race", "lastName" })
            {
                var s = row.GetString(key);
                if (!string.IsNullOrWhiteSpace(s)) character[key] = s;
            }
            foreach (var key in new[] { "level", "money", "played", "updatedAt" })
                if (row.GetNumber(key) is { } n) character[key] = (long)n;
            // Only the item level keeps a fraction, rounded to one place, so 187.46 gives 187.5.
            if (row.GetNumber("avgItemLevel") is { } ilvl) character["avgItemLevel"] = Math.Round(ilvl, 1);

            // gear, professions and recipes are always set, possibly to empty collections, while
            // recipeDetails appears only when non-empty.
            character["gear"] = Rows(row.Get("gear"), ["slot", "itemId", "ilvl", "enchant", "quality"],
                ["name", "enchantName"]);
            character["professions"] = Rows(row.Get("professions"), ["skill", "max"], ["name"], ["secondary"]);

            var recipes = new Dictionary<string, long[]>();
            // Only numeric entries of each list are kept, cast to long; a profession whose list
            // has no numbers is left out of the map.
            if (row.Get("recipes") is LuaTable recipeLists)
                foreach (var (name, list) in recipeLists.Named)
                    if (list is LuaTable spells)
                        if (spells.Values.OfType<double>().Select(v => (long)v).ToArray() is { Length: > 0 } ids)
                            recipes[name] = ids;
            character["recipes"] = recipes;

            var details = new Dictionary<string, Dictionary<string, object?>>();
            if (row.Get("recipeDetails") is LuaTable detailRows)
                foreach (var (detailKey, entry) in detailRows.Named)
                    if (entry is LuaTable detailTable)
                    {
                        var detail = new Dictionary<string, object?>();
                        if (detailTable.GetString("name") is { Length: > 0 } detailName) detail["name"] = detailName;
                        if (detailTable.GetString("itemName") is { Length: > 0 } itemName) detail["itemName"] = itemName;
                        if (detailTable.GetNumber("itemId") is { } itemId) detail["itemId"] = (long)itemId;
                        // A detail with none of its three fields would be empty, so it is skipped.
                        if (detail.Count > 0) details[detailKey] = detail;
                    }
            if (details.Count > 0) character["recipeDetails"] = details;

            snapshots.Characters.Add(character);
        }
        return snapshots;
    }

    private static List<Dictionary<string, object?>> Rows(object? value, string[] numbers, string[] texts, string[]? flags = null)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (value is not LuaTable list) return rows;
        foreach (var item in list.Values)
        {
            if (item is not LuaTable t) continue;
            var row = new Dictionary<string, object?>();
            foreach (var key in numbers)
                if (t.GetNumber(key) is { } n) row[key] = (long)n;
            foreach (var key in texts)
                if (t.GetString(key) is { Length: > 0 } s) row[key] = s;
            foreach (var key in flags ?? [])
                if (t.Get(key) is bool b && b) row[key] = true;
            // Items with none of the requested keys are dropped, so a list of empty tables returns
            // an empty list.
            if (row.Count > 0) rows.Add(row);
        }
        return rows;
    }
}
