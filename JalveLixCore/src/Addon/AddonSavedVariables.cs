/*
 * Pulls the addon's status fields out of its saved Lua file by scanning the text, without running
 * it. TryReadFile loads the file and TryParse finds the DalsaVikDB table with ExtractTableBody.
 * ParseAssignments then splits the table's top level into keys and raw value text. Each wanted
 * field is converted with Unquote, ParseBool, ParseLong or NormalizeMode. The scanner helpers
 * share one convention: they take a string and an index and return or advance the index, skipping
 * whitespace, -- comments and quoted strings so braces inside them are not counted.
 */
using System.Globalization;
using System.Text;
using JalveLix.Core.IO;

namespace JalveLix.Core.Addon;

/// <summary>
/// Reads the addon's <c>SavedVariables</c> Lua file (<c>DalsaVikDB = { enabled = true, version = "0.1.16", ... }</c>)
/// without executing it. Uses a small brace/quote-aware scanner instead of regex so multi-line tables parse safely.
/// </summary>
public static class AddonSavedVariables
{
    public const string TableName = "DalsaVikDB";

    /// <summary>
    /// A blank path, a missing file or any read error returns null, the same result as a file with
    /// no table.
    /// </summary>
    public static AddonStatus? TryReadFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;
        string text;
        try
        {
            text = SharedFile.ReadAllText(path);
        }
        catch
        {
            return null;
        }
        return TryParse(text);
    }

    public static AddonStatus? TryParse(string lua)
    {
        if (string.IsNullOrWhiteSpace(lua))
            return null;

        // Only the DalsaVikDB assignment is read. A file without it yields null.
        var body = ExtractTableBody(lua, TableName);
        if (body is null)
            return null;

        // Keys ignore case, so Enabled and enabled are the same entry and the later one wins. Only
        // top-level keys are read; a key inside a nested table stays part of that table's raw
        // text.
        var fields = ParseAssignments(body);
        var enabled = ParseBool(Get(fields, "enabled"));
        var mode = NormalizeMode(Get(fields, "mode"));
        var character = Unquote(Get(fields, "character"));
        var realm = Unquote(Get(fields, "realm"));
        var version = Unquote(Get(fields, "version"));
        var lastEnabled = ParseLong(Get(fields, "lastEnabled"));
        var sessionStart = ParseLong(Get(fields, "sessionStart"));
        var chatLog = ParseBool(Get(fields, "chatLog"));
        var faction = Unquote(Get(fields, "faction"));

        // Any text that contains the table is reported as installed. Fields that are absent or
        // fail to parse stay null.
        return new AddonStatus
        {
            Installed = true,
            Enabled = enabled,
            Mode = mode,
            Character = character,
            Realm = realm,
            InstalledVersion = version,
            LastEnabledUnix = lastEnabled,
            SessionStartUnix = sessionStart,
            ChatLog = chatLog,
            Faction = faction
        };
    }

    /// <summary>Returns the inner text between <c>Name = {</c> and its matching <c>}</c>, or null if absent.</summary>
    internal static string? ExtractTableBody(string lua, string name)
    {
        // Scans one character at a time from the start and returns the body of the first match
        // where the name is followed by '=' and '{'. Whitespace and comments may sit between them.
        // Text after -- is skipped to the end of the line, so a commented-out assignment is not
        // taken.
        var length = lua.Length;
        var i = 0;
        while (i < length)
        {
            if (IsLineComment(lua, i))
            {
                i = SkipLine(lua, i);
                continue;
            }

            // The name must match exactly (ordinal) and end at an identifier boundary, so
            // DalsaVikDBX is not taken. A match not followed by = { is passed over and the scan
            // continues.
            if (StartsWithIdent(lua, i, name) && IsIdentBoundary(lua, i + name.Length))
            {
                var j = i + name.Length;
                j = SkipWsAndComments(lua, j);
                if (j < length && lua[j] == '=')
                {
                    j = SkipWsAndComments(lua, j + 1);
                    // ReadBalanced gets the index just after the brace and returns the text up to
                    // its matching close, or to the end when it is unclosed. Example: DalsaVikDB =
                    // { a = { b = 1 } } gives ' a = { b = 1 } '.
                    if (j < length && lua[j] == '{')
                        return ReadBalanced(lua, j + 1);
                }
            }
            i++;
        }
        return null;
    }

    private static Dictionary<string, string> ParseAssignments(string body)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        while (i < body.Length)
        {
            i = SkipWsAndComments(body, i);
            if (i >= body.Length)
                break;

            string? key = null;
            // Bracketed keys are read as values and then unquoted, so ["mode"] gives mode and [1]
            // gives 1. The closing bracket is consumed when present.
            if (body[i] == '[')
            {
                i++;
                i = SkipWsAndComments(body, i);
                key = Unquote(ReadValue(body, ref i));
                i = SkipWsAndComments(body, i);
                if (i < body.Length && body[i] == ']')
                    i++;
            }
            else if (IsIdentStart(body[i]))
            {
                // A bare key runs from a letter or underscore through any following letters,
                // digits and underscores.
                var start = i;
                i++;
                while (i < body.Length && IsIdentPart(body[i]))
                    i++;
                key = body[start..i];
            }
            else
            {
                // Unsupported top-level entry; skip a char to make progress.
                i++;
                continue;
            }

            i = SkipWsAndComments(body, i);
            // A key not followed by '=' is dropped and scanning resumes where it stopped. A value
            // is stored only under a non-blank key, and one trailing comma is consumed.
            if (i < body.Length && body[i] == '=')
            {
                i = SkipWsAndComments(body, i + 1);
                var value = ReadValue(body, ref i);
                if (!string.IsNullOrWhiteSpace(key) && value is not null)
                    result[key] = value;
                i = SkipWsAndComments(body, i);
                if (i < body.Length && body[i] == ',')
                    i++;
            }
        }
        return result;
    }

    /// <summary>Reads a Lua scalar or balanced table value starting at <paramref name="i"/>; advances <paramref name="i"/> past it.</summary>
    private static string? ReadValue(string text, ref int i)
    {
        i = SkipWsAndComments(text, i);
        if (i >= text.Length)
            return null;

        var c = text[i];
        // Quoted values come back with their quotes still on; callers strip them with Unquote.
        if (c == '"' || c == '\'')
            return ReadQuoted(text, ref i);

        // A table value is returned as its raw inner text. The index moves past the matching
        // brace, or to the end when there is none.
        if (c == '{')
        {
            var inner = ReadBalanced(text, i + 1);
            var end = FindMatchingClose(text, i);
            i = end < 0 ? text.Length : end + 1;
            return inner;
        }

        // Bare scalar (numbers, nil, identifiers): read until a delimiter.
        var start = i;
        // Example: in 'count = 12, x = 3' the value for count stops at the comma and is 12.
        while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ',' and not '}' and not ']')
            i++;
        return text[start..i];
    }

    private static string? ReadQuoted(string text, ref int i)
    {
        // Keeps the quote characters and escape pairs exactly as written. A backslash always takes
        // the next character with it, so an escaped quote does not end the string. An unterminated
        // string runs to the end, and the index is left just past the closing quote.
        var quote = text[i];
        i++;
        var sb = new StringBuilder();
        sb.Append(quote);
        while (i < text.Length)
        {
            var c = text[i++];
            sb.Append(c);
            if (c == '\\' && i < text.Length)
            {
                sb.Append(text[i++]);
                continue;
            }
            if (c == quote)
                break;
        }
        return sb.ToString();
    }

    /// <summary>Everything between <paramref name="startAfterOpen"/> and its matching <c>}</c>.</summary>
    private static string? ReadBalanced(string text, int startAfterOpen)
    {
        // FindMatchingClose is given the brace itself, so that first '{' raises depth to 1.
        var close = FindMatchingClose(text, startAfterOpen - 1);
        if (close < 0)
        {
            // Unclosed table: take the rest.
            return text[startAfterOpen..];
        }
        return text[startAfterOpen..close];
    }

    private static int FindMatchingClose(string text, int openIndex)
    {
        // Braces inside quoted strings, or after -- on the same line, are not counted. Example: '{
        // a = "}", b = { } }' closes at the last brace, not the one inside the string. Returns -1
        // if depth never falls back to 0.
        var depth = 0;
        var i = openIndex;
        while (i < text.Length)
        {
            if (IsLineComment(text, i))
            {
                i = SkipLine(text, i);
                continue;
            }
            var c = text[i];
            if (c == '"' || c == '\'')
            {
                ReadQuoted(text, ref i);
                continue;
            }
            if (c == '{')
                depth++;
            else if (c == '}')
            {
                depth--;
                if (depth == 0)
                    return i;
            }
            i++;
        }
        return -1;
    }

    private static int SkipWsAndComments(string text, int i)
    {
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                i++;
                continue;
            }
            if (IsLineComment(text, i))
            {
                i = SkipLine(text, i);
                continue;
            }
            break;
        }
        return i;
    }

    private static bool IsLineComment(string text, int i) =>
        i + 1 < text.Length && text[i] == '-' && text[i + 1] == '-';

    /// <summary>
    /// Returns the index after the newline, or the text length when the last line has no newline.
    /// </summary>
    private static int SkipLine(string text, int i)
    {
        while (i < text.Length && text[i] != '\n')
            i++;
        return i < text.Length ? i + 1 : i;
    }

    /// <summary>
    /// Uses an ordinal, case-sensitive comparison. The length check stops a match near the end from
    /// reading past the text.
    /// </summary>
    private static bool StartsWithIdent(string text, int i, string needle)
    {
        if (i + needle.Length > text.Length)
            return false;
        return string.Compare(text, i, needle, 0, needle.Length, StringComparison.Ordinal) == 0;
    }

    private static bool IsIdentBoundary(string text, int i) => i >= text.Length || !IsIdentPart(text[i]);

    private static bool IsIdentStart(char c) => char.IsLetter(c) || c == '_';

    private static bool IsIdentPart(char c) => char.IsLetterOrDigit(c) || c == '_';

    private static string? Get(Dictionary<string, string> values, string key) =>
        values.TryGetValue(key, out var value) ? value : null;

    /// <summary>
    /// Only true or false, in any case, parse; any other text, such as 1 or nil, gives null.
    /// </summary>
    private static bool? ParseBool(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        if (raw.Equals("true", StringComparison.OrdinalIgnoreCase))
            return true;
        if (raw.Equals("false", StringComparison.OrdinalIgnoreCase))
            return false;
        return null;
    }

    private static long? ParseLong(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // Uses the invariant culture, so a dot is the decimal separator whatever the locale.
        // Integers parse directly; decimals and exponents go through double and are truncated
        // toward zero, so 12.9 gives 12 and 1e3 gives 1000.
        if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            return value;
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var asDouble))
            return (long)asDouble;
        return null;
    }

    private static string? Unquote(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var trimmed = raw.Trim();
        // Only a matching pair of outer quotes is removed, and then escaped double quotes and
        // escaped backslashes become single characters. Bare text such as a number comes back
        // trimmed but otherwise unchanged, and an empty result becomes null.
        if (trimmed.Length >= 2 && ((trimmed[0] == '"' && trimmed[^1] == '"') || (trimmed[0] == '\'' && trimmed[^1] == '\'')))
        {
            trimmed = trimmed[1..^1];
            trimmed = trimmed.Replace("\\\"", "\"").Replace("\\\\", "\\");
        }
        return trimmed.Length == 0 ? null : trimmed;
    }

    private static string? NormalizeMode(string? raw)
    {
        var value = Unquote(raw);
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // instances, instance and dungeons all map to instances; every other non-empty value, such
        // as raid, maps to always.
        if (value.Equals("instances", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("instance", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("dungeons", StringComparison.OrdinalIgnoreCase))
            return "instances";
        return "always";
    }
}
