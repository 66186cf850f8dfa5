/*
 * Turns SavedVariables Lua text into AddonSession records by parsing the DalsaVikDB assignment
 * with LuaTableParser and reading each row of its sessions table.
 */
namespace JalveLix.Core.Addon;

/// <summary>Parses <c>SavedVariables/DalsaVik.lua</c> into sessions.</summary>
public static class SavedVariablesParser
{
    /// <summary>
    /// Never returns null. A blank source, or a missing DalsaVikDB or sessions table, gives an empty
    /// list. Malformed Lua throws FormatException, which Refresh swallows.
    /// </summary>
    public static IReadOnlyList<AddonSession> ParseSessions(string source)
    {
        List<AddonSession> sessions = [];
        if (string.IsNullOrWhiteSpace(source))
        {
            return sessions;
        }

        var parser = new LuaTableParser(source);
        var root = parser.ParseAssignment("DalsaVikDB") as LuaTable;
        if (root is null)
        {
            return sessions;
        }

        if (root.Get("sessions") is not LuaTable rows)
        {
            return sessions;
        }

        // Uses the positional rows, or, when there are none, the bracket-keyed rows.
        foreach (var entry in rows.Values)
        {
            if (entry is not LuaTable row)
            {
                continue;
            }

            // Rows that lack a numeric start, or are not tables, are skipped.
            var start = row.GetNumber("start");
            if (start is null)
            {
                continue;
            }

            // The double values are cast to long, which truncates toward zero, so 12.9 becomes 12.
            sessions.Add(new AddonSession
            {
                Start = (long)start.Value,
                Ended = row.GetNumber("ended") is { } ended ? (long)ended : null,
                Label = row.GetString("label"),
                FileHint = row.GetString("fileHint"),
                Character = row.GetString("character"),
                Realm = row.GetString("realm"),
                Status = row.GetString("status"),
            });
        }

        return sessions;
    }
}
