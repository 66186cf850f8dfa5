/*
 * Reads the craft section of a saved Lua table into recipe rows and recipe-item rows ready for
 * JSON. Parse takes the DalsaVikDB assignment and walks craft.recipes, keeping named recipes with
 * their profession, ids, colour ranges and sources. It also walks craft.items, keeping entries
 * whose key is an integer item id. Sources, Copy and CopyInt do the per-field filtering, so blank
 * strings and missing numbers never appear as keys.
 */
using System.Globalization;

namespace JalveLix.Core.Addon;

/// <summary>
/// Crafting recipe observations read from the JalveLix SavedVariables.
///
/// Unlike <see cref="LootDropObservations"/> there is no de-dupe fingerprint.
/// </summary>
public sealed class CraftObservations
{
    public long UpdatedAt { get; init; }

    /// <summary>One row per recipe: learned spell, tradeskill line, colours, sources.</summary>
    public List<Dictionary<string, object?>> Recipes { get; } = [];

    /// <summary>One row per recipe scroll/grimoire whose item tooltip said what it teaches.</summary>
    public List<Dictionary<string, object?>> RecipeItems { get; } = [];

    public bool IsEmpty => Recipes.Count == 0 && RecipeItems.Count == 0;

    /// <summary>Source fields worth keeping. Anything else in the Lua table is noise.</summary>
    private static readonly string[] SourceFields =
        ["type", "npc", "npcId", "zone", "x", "y", "cost", "skillReq", "limited", "itemId"];

    public static CraftObservations? Parse(string? source)
    {
        // Blank text, a FormatException from the parser or no craft table yields null rather than
        // an empty object.
        if (string.IsNullOrWhiteSpace(source)) return null;

        LuaTable? db;
        try { db = new LuaTableParser(source).ParseAssignment("DalsaVikDB") as LuaTable; }
        catch (FormatException) { return null; } // half-written mid-write, as with the other files.

        var craft = db?.Get("craft") as LuaTable;
        if (craft is null) return null;

        // The timestamp comes from inside the craft table, not the top level, and defaults to 0.
        var observations = new CraftObservations { UpdatedAt = (long)(craft.GetNumber("updatedAt") ?? 0) };

        if (craft.Get("recipes") is LuaTable recipes)
            foreach (var (_, value) in recipes.Named)
                if (value is LuaTable recipe && !string.IsNullOrWhiteSpace(recipe.GetString("name")))
                {
                    var row = new Dictionary<string, object?> { ["name"] = recipe.GetString("name") };
                    Copy(recipe, row, "profession");
                    CopyInt(recipe, row, "spellId");
                    CopyInt(recipe, row, "learnSkill");
                    Copy(recipe, row, "learnSkillFrom");
                    if (recipe.Get("colors") is LuaTable colors)
                    {
                        var map = new Dictionary<string, int[]>();
                        foreach (var (colour, all) in colors.Named)
                            if (all is LuaTable levels && levels.Values.OfType<double>().Select(v => (int)v).ToArray()
                                    is { Length: 2 } pair)
                                map[colour] = pair;
                        if (map.Count > 0) row["colors"] = map;
                    }
                    row["sources"] = Sources(recipe.Get("sources"));
                    observations.Recipes.Add(row);
                }

        if (craft.Get("items") is LuaTable items)
            foreach (var (key, value) in items.Named)
                if (value is LuaTable item && int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var itemId))
                {
                    var row = new Dictionary<string, object?> { ["itemId"] = itemId };
                    Copy(item, row, "name");
                    Copy(item, row, "teaches");
                    CopyInt(item, row, "skillReq");
                    row["sources"] = Sources(item.Get("sources"));
                    observations.RecipeItems.Add(row);
                }

        return observations;
    }

    private static List<Dictionary<string, object?>> Sources(object? value)
    {
        var rows = new List<Dictionary<string, object?>>();
        if (value is not LuaTable list) return rows;
        foreach (var item in list.Values)
        {
            // Every kept source has a non-blank type; other fields are copied only if they are
            // numbers, strings or booleans, and anything else is ignored.
            if (item is not LuaTable t || string.IsNullOrWhiteSpace(t.GetString("type"))) continue;
            var row = new Dictionary<string, object?>();
            foreach (var key in SourceFields)
                switch (t.Get(key))
                {
                    // The (object) cast keeps the truncated long as a long; without it the
                    // conditional would widen it to double. Coordinates keep one decimal, so 45.67
                    // gives 45.7, while a cost of 2.9 becomes 2.
                    case double d: row[key] = key is "x" or "y" ? Math.Round(d, 1) : (object)(long)d; break;
                    case string s: row[key] = s; break;
                    case bool b: row[key] = b; break;
                }
            rows.Add(row);
        }
        return rows;
    }

    private static void Copy(LuaTable from, Dictionary<string, object?> to, string key)
    {
        var s = from.GetString(key);
        if (!string.IsNullOrWhiteSpace(s)) to[key] = s;
    }

    private static void CopyInt(LuaTable from, Dictionary<string, object?> to, string key)
    {
        if (from.GetNumber(key) is { } n) to[key] = (long)n;
    }
}
