/*
 * Reads the Lua text of the addon's SavedVariables file and turns the `ahScans` table under the
 * `DalsaVikDB` assignment into `AhScanSnapshot` objects and their items. `Parse` does the
 * extraction, and `ParseFile` wraps it so that read or parse failures give an empty list.
 * `TryPruneUploaded` parses the file again, keeps the scans whose `DedupeKey` is not among the
 * uploaded keys, and splices a fresh serialization of them into the original text. All text
 * outside that table is left as it was. `AhRuleset` maps free-form ruleset text to four canonical
 * names, which are used in snapshots and display strings.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace JalveLix.Core.Addon;

/// <summary>
/// Realm rulesets. <see cref="All"/> lists them in display order.
/// </summary>
public static class AhRuleset
{
    public const string Normal = "Normal";
    public const string Pvp = "PvP";
    public const string Roleplay = "Roleplay";
    public const string RoleplayPvp = "Roleplay PvP";

    public static readonly IReadOnlyList<string> All =
        [Normal, Pvp, Roleplay, RoleplayPvp];

    /// <summary>Canonical name, or "" when unrecognized.</summary>
    public static string Normalize(string? value)
    {
        // Splitting on a null separator array splits on any whitespace. Rejoining with single
        // spaces trims the value and collapses runs, so "  Roleplay   PVP " becomes "Roleplay
        // PVP".
        var trimmed = string.Join(" ",
            (value ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        if (trimmed.Length == 0)
            return "";

        // Compare case-insensitively and separator-insensitively.
        var exact = trimmed.ToLowerInvariant().Replace('_', '-');
        if (Aliases.TryGetValue(exact, out var canonical))
            return canonical;

        // The fallback strips hyphens and spaces, so "Role-Play PvP" becomes "roleplaypvp" and
        // still maps to RoleplayPvp. Anything still unmatched yields "".
        var collapsed = exact.Replace("-", "").Replace(" ", "");
        return Aliases.TryGetValue(collapsed, out canonical) ? canonical : "";
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Returns "" when there is
    /// none or when called with no arguments.
    /// </summary>
    public static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }
        return "";
    }

    /// <summary>Ruleset (or the realm when there is no ruleset) and faction joined
    /// for display. Missing parts are omitted rather than padded.</summary>
    public static string DisplayPlace(string? ruleset, string? realm, string? faction = null)
    {
        var parts = new List<string>();
        // An unrecognized ruleset normalizes to "", so the realm is used instead. A recognized
        // ruleset hides the realm completely: ("pvp", "North", "Horde") gives "PvP  Horde", with
        // the two-space separator.
        var place = FirstNonEmpty(Normalize(ruleset), realm ?? "");
        if (place.Length > 0)
            parts.Add(place);
        if (!string.IsNullOrWhiteSpace(faction))
            parts.Add(faction!.Trim());
        return string.Join("  ", parts);
    }

    /// <summary>
    /// The keys are already lowercase, and `Normalize` only looks up lowercase forms. Keys that
    /// contain spaces or hyphens can match only in the exact step, and the space-free keys also
    /// serve the collapsed step.
    /// </summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["normal"] = Normal,
        ["pve"] = Normal,
        ["pvp"] = Pvp,
        ["rp"] = Roleplay,
        ["roleplay"] = Roleplay,
        ["role play"] = Roleplay,
        ["rp-pvp"] = RoleplayPvp,
        ["rppvp"] = RoleplayPvp,
        ["rp pvp"] = RoleplayPvp,
        ["roleplay pvp"] = RoleplayPvp,
        ["roleplay-pvp"] = RoleplayPvp,
        ["role play pvp"] = RoleplayPvp,
        ["roleplaypvp"] = RoleplayPvp
    };
}

/// <summary>
/// One row of a scan. `Parse` fills it from either the short Lua keys (id, min, qty, n, sfx, pet,
/// ilvl) or the long names; the JSON attributes set the property names used when it is serialized.
/// </summary>
public sealed class AhScanItem
{
    [System.Text.Json.Serialization.JsonPropertyName("itemId")]
    public long ItemId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string? Name { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("minBuyout")]
    public long MinBuyout { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("quantity")]
    public long Quantity { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("auctions")]
    public long? Auctions { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("itemSuffix")]
    public long? ItemSuffix { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("battlePetSpeciesId")]
    public long? BattlePetSpeciesId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("itemLevel")]
    public long? ItemLevel { get; set; }
}

public sealed class AhScanSnapshot
{
    [System.Text.Json.Serialization.JsonPropertyName("scannedAtUnix")]
    public long ScannedAtUnix { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("scannedAt")]
    public string ScannedAt { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("realm")]
    public string Realm { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("faction")]
    public string Faction { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("ruleset")]
    public string Ruleset { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("itemCount")]
    public int ItemCount { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("addonVersion")]
    public string? AddonVersion { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("items")]
    public List<AhScanItem> Items { get; set; } = new();
    /// <summary>
    /// Set from the path given to `Parse`, or "" when none is given.
    /// </summary>
    public string SourcePath { get; set; } = "";

    /// <summary>Key identifying a scan by its time, realm and faction.</summary>
    public string DedupeKey =>
        ScannedAtUnix.ToString(CultureInfo.InvariantCulture) + "|" +
        Realm.Trim().ToLowerInvariant() + "|" + Faction.Trim().ToLowerInvariant();

    public string DisplayPlace => AhRuleset.DisplayPlace(Ruleset, Realm, Faction);
}

/// <summary>
/// Extracts the auction house scan snapshots out of a SavedVariables file by walking
/// the Lua table with <see cref="LuaTableParser"/>, and prunes scans that were
/// already uploaded from that file.
/// </summary>
public static class AhScanParser
{
    /// <summary>
    /// A missing file, a read failure and a parse exception all give an empty list, so callers
    /// cannot tell them apart.
    /// </summary>
    public static IReadOnlyList<AhScanSnapshot> ParseFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return Array.Empty<AhScanSnapshot>();

        try
        {
            return Parse(IO.SharedFile.ReadAllText(path), path);
        }
        catch (Exception)
        {
            return Array.Empty<AhScanSnapshot>();
        }
    }

    public static IReadOnlyList<AhScanSnapshot> Parse(string source, string? path = null)
    {
        var snapshots = new List<AhScanSnapshot>();
        if (string.IsNullOrWhiteSpace(source))
            return snapshots;

        var parser = new LuaTableParser(source);
        // Only a table assigned to `DalsaVikDB` is read; any other value, or no such assignment,
        // gives no snapshots.
        if (parser.ParseAssignment("DalsaVikDB") is not LuaTable root)
            return snapshots;

        string? version = root.GetString("version");

        string rootRealm = root.GetString("realm") ?? "";
        // The root ruleset is normalized once and then used as the fallback for every scan that
        // has no ruleset of its own.
        string normalizedRootRuleset = AhRuleset.Normalize(root.GetString("ruleset"));
        if (root.Get("ahScans") is not LuaTable scans)
            return snapshots;

        // These readers check the short key that `SerializeScans` writes before the long name, so
        // both layouts parse. A missing value becomes 0, and the cast truncates fractions.
        long Id(LuaTable t) => (long)(t.GetNumber("id") ?? t.GetNumber("itemId") ?? 0.0);

        long Copper(LuaTable t) => (long)(t.GetNumber("min") ?? t.GetNumber("minBuyout") ?? 0.0);

        long Quantity(LuaTable t) => (long)(t.GetNumber("qty") ?? t.GetNumber("quantity") ?? 0.0);

        foreach (var value in scans.Values)
        {
            if (value is not LuaTable scan)
                continue;

            // Scans without a positive timestamp are skipped. Because pruning rewrites the table
            // from parsed snapshots, such scans are also dropped from the file whenever a prune
            // happens.
            long ts = (long)(scan.GetNumber("scannedAt") ?? 0.0);
            if (ts <= 0)
                continue;

            var items = new List<AhScanItem>();
            if (scan.Get("items") is LuaTable itemTable)
            {
                foreach (var itemValue in itemTable.Values)
                {
                    if (itemValue is not LuaTable item)
                        continue;

                    long itemId = Id(item);
                    // Items with a missing or non-positive id are skipped in the same way and are
                    // likewise not written back.
                    if (itemId <= 0)
                        continue;

                    items.Add(new AhScanItem
                    {
                        ItemId = itemId,
                        Name = item.GetString("name"),
                        MinBuyout = Copper(item),
                        Quantity = Quantity(item),
                        Auctions = ToNullable(item.GetNumber("n") ?? item.GetNumber("auctions")),
                        ItemSuffix = ToNullable(item.GetNumber("sfx") ?? item.GetNumber("itemSuffix")),
                        BattlePetSpeciesId = ToNullable(item.GetNumber("pet") ?? item.GetNumber("battlePetSpeciesId")),
                        ItemLevel = ToNullable(item.GetNumber("ilvl") ?? item.GetNumber("itemLevel"))
                    });
                }
            }

            snapshots.Add(new AhScanSnapshot
            {
                ScannedAtUnix = ts,
                ScannedAt = DateTimeOffset.FromUnixTimeSeconds(ts)
                    .UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                Realm = AhRuleset.FirstNonEmpty(scan.GetString("realm") ?? "", rootRealm),
                Faction = scan.GetString("faction") ?? "",
                Ruleset = AhRuleset.Normalize(
                    AhRuleset.FirstNonEmpty(scan.GetString("ruleset") ?? "", normalizedRootRuleset)),
                ItemCount = items.Count,
                AddonVersion = version,
                Items = items,
                SourcePath = path ?? ""
            });
        }

        return snapshots;
    }

    /// <summary>
    /// Removes the snapshots whose dedupe key is in <paramref name="uploadedDedupeKeys"/>
    /// from the <c>ahScans</c> table of a SavedVariables file, and writes the file
    /// back. Returns whether anything was pruned.
    /// </summary>
    public static bool TryPruneUploaded(string path, IEnumerable<string> uploadedDedupeKeys)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return false;

        // The comparison ignores case; `DedupeKey` already lowercases realm and faction.
        var uploaded = new HashSet<string>(uploadedDedupeKeys, StringComparer.OrdinalIgnoreCase);

        string original;
        try
        {
            original = IO.SharedFile.ReadAllText(path);
        }
        catch (Exception)
        {
            return false;
        }

        var snapshots = Parse(original, path);
        if (snapshots.Count == 0)
            return false;

        // If every scan was uploaded, `remaining` is empty and the table is rewritten as "{}".
        var remaining = snapshots.Where(scan => !uploaded.Contains(scan.DedupeKey)).ToList();
        if (remaining.Count == snapshots.Count)
            return false; // Nothing from this file was uploaded yet.

        if (!TryReplaceAhScansTable(original, remaining, out var updated))
            return false;

        try
        {
            File.WriteAllText(path, updated);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Replaces the body of the <c>ahScans</c> assignment with a fresh serialization of
    /// <paramref name="remaining"/>. The brace scan is string- and escape-aware.
    /// </summary>
    internal static bool TryReplaceAhScansTable(string source, IReadOnlyList<AhScanSnapshot> remaining, out string updated)
    {
        updated = source;
        // This matches the first "ahScans =" anywhere in the text, and it is not tied to the
        // `DalsaVikDB` table that `Parse` reads. The word boundary keeps longer names that end in
        // "ahScans" from matching.
        var match = Regex.Match(source, @"\bahScans\s*=");
        if (!match.Success)
            return false;

        int open = match.Index + match.Length;
        while (open < source.Length && char.IsWhiteSpace(source[open]))
            open++;
        // Any value other than a table literal, such as nil, leaves the source unchanged and
        // reports failure.
        if (open >= source.Length || source[open] != '{')
            return false;

        int close = FindMatchingClose(source, open);
        if (close < 0)
            return false;

        // The replacement covers the opening brace through its matching closing brace, both
        // included; the text before and after is copied unchanged.
        updated = source.Substring(0, open) + SerializeScans(remaining) + source.Substring(close + 1);
        return true;
    }

    /// <summary>
    /// An empty list gives "{}". Otherwise each scan starts on its own line with two spaces of
    /// indent, a comma ends every scan but the last, and the closing brace gets its own line.
    /// </summary>
    internal static string SerializeScans(IReadOnlyList<AhScanSnapshot> scans)
    {
        var sb = new StringBuilder();
        sb.Append('{');
        for (int i = 0; i < scans.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            sb.AppendLine();
            AppendScan(sb, scans[i], "  ");
        }
        if (scans.Count > 0)
            sb.AppendLine();
        sb.Append('}');
        return sb.ToString();
    }

    private static void AppendScan(StringBuilder sb, AhScanSnapshot scan, string indent)
    {
        // These field names are the ones `Parse` reads back. `itemCount` is recomputed from the
        // items, and the addon version is not written per scan.
        sb.Append(indent).Append("{ scannedAt = ").Append(scan.ScannedAtUnix);
        sb.Append(", realm = ").Append(LuaString(scan.Realm));
        sb.Append(", faction = ").Append(LuaString(scan.Faction));
        sb.Append(", ruleset = ").Append(LuaString(scan.Ruleset));
        sb.Append(", itemCount = ").Append(scan.Items.Count);
        sb.Append(", items = {");
        for (int i = 0; i < scan.Items.Count; i++)
        {
            if (i > 0)
                sb.Append(',');
            var item = scan.Items[i];
            // Compact rows (id/min/qty, plus the optional fields that are set).
            sb.Append("{id=").Append(item.ItemId);
            sb.Append(", min=").Append(item.MinBuyout);
            sb.Append(", qty=").Append(item.Quantity);
            if (item.Auctions.HasValue)
                sb.Append(", n=").Append(item.Auctions.Value);
            // An empty name is left out, which `Parse` reads back as null.
            if (!string.IsNullOrEmpty(item.Name))
                sb.Append(", name=").Append(LuaString(item.Name));
            if (item.ItemSuffix.HasValue)
                sb.Append(", sfx=").Append(item.ItemSuffix.Value);
            if (item.BattlePetSpeciesId.HasValue)
                sb.Append(", pet=").Append(item.BattlePetSpeciesId.Value);
            if (item.ItemLevel.HasValue)
                sb.Append(", ilvl=").Append(item.ItemLevel.Value);
            sb.Append('}');
        }
        sb.Append("} }");
    }

    private static string LuaString(string? value)
    {
        var text = value ?? "";
        // Backslashes are escaped first, so the backslashes added for quotes and newlines are not
        // doubled again; only these three characters are escaped.
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
    }

    /// <summary>Returns the index of the <c>}</c> matching the <c>{</c> at openIndex,
    /// ignoring braces inside quoted strings; -1 when the table is unterminated.</summary>
    private static int FindMatchingClose(string text, int openIndex)
    {
        // Depth starts at 0, and the brace at `openIndex` raises it to 1. For `{x="}",y={}}`, the
        // brace inside the string is ignored and the last character's index is returned.
        int depth = 0;
        char quote = '\0';
        for (int i = openIndex; i < text.Length; i++)
        {
            char ch = text[i];
            if (quote != '\0')
            {
                // Inside a string, a backslash skips the next character, so `\"` does not end it;
                // only the quote character that opened the string closes it.
                if (ch == '\\' && i + 1 < text.Length)
                    i++;
                else if (ch == quote)
                    quote = '\0';
                continue;
            }

            if (ch == '"' || ch == '\'')
                quote = ch;
            else if (ch == '{')
                depth++;
            else if (ch == '}')
            {
                depth--;
                if (depth == 0)
                    return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// The cast truncates toward zero, so 3.9 becomes 3; a null input stays null.
    /// </summary>
    private static long? ToNullable(double? value) => value.HasValue ? (long)value.Value : (long?)null;
}
