/*
 * Parses Lua source text into plain .NET values by recursive descent: ParseAssignment finds the
 * top-level `name = value` line, and ParseValue then builds nested LuaTable, string, double, bool
 * or null from it. ParseValue looks at the first character to pick ParseTable, ParseString or
 * ParseLongString, ParseNumber, or a keyword literal, and ParseTable calls ParseValue again for
 * each entry. Every reader shares the single cursor _index and advances it past exactly what it
 * consumed. Skip runs before tokens to eat whitespace and `--` line comments. Malformed input
 * throws FormatException.
 */
using System.Globalization;
using System.Text;

namespace JalveLix.Core.Addon;

/// <summary>
/// Keeps both halves of a Lua table: keyed entries (identifier or bracketed keys, always stored as
/// strings) and positional entries in source order.
/// </summary>
internal sealed class LuaTable
{
    readonly Dictionary<string, object?> _named = new(StringComparer.Ordinal);
    readonly List<object?> _array = new();

    /// <summary>
    /// The positional list wins whenever it has any item, so in a mixed table the keyed entries are
    /// not enumerated here. A table of `[1] = {...}, [2] = {...}` has no positional items, so it
    /// falls back to the keyed values.
    /// </summary>
    public IEnumerable<object?> Values => _array.Count > 0 ? _array : _named.Values;

    public IEnumerable<KeyValuePair<string, object?>> Named => _named;

    /// <summary>
    /// A repeated key overwrites the earlier value, so the last one wins.
    /// </summary>
    public void Set(string key, object? value) => _named[key] = value;

    public void Add(object? value) => _array.Add(value);

    public object? Get(string key) => _named.TryGetValue(key, out var value) ? value : null;

    public string? GetString(string key) => Get(key) as string;

    /// <summary>
    /// Every number is parsed as double, so this gives null only for a missing key or a non-number
    /// value.
    /// </summary>
    public double? GetNumber(string key) =>
        Get(key) is double number ? number : null;
}

internal sealed class LuaTableParser
{
    private readonly string _text;
    /// <summary>
    /// The shared read position. Each helper leaves it just past what it consumed.
    /// </summary>
    private int _index;

    public LuaTableParser(string text)
    {
        _text = text;
        _index = 0;
    }

    /// <summary>
    /// Returns null when no line starts with the exact identifier `name`. Because whole identifiers
    /// are compared, `DalsaVikDB2` does not match `DalsaVikDB`.
    /// </summary>
    public object? ParseAssignment(string name)
    {
        Skip();
        while (!Done)
        {
            // Name match only: any other line is skipped, not a bail-out.
            if (PeekIdent() == name)
            {
                ReadIdent();
                Skip();
                Expect('=');
                Skip();
                return ParseValue();
            }

            // The rest of the line is dropped, including its newline, so each following line is
            // tested on its own.
            SkipLine();
        }

        return null;
    }

    private object? ParseValue()
    {
        Skip();
        if (Done)
        {
            return null;
        }

        var ch = _text[_index];
        if (ch == '{')
        {
            return ParseTable();
        }

        if (ch == '"' || ch == '\'')
        {
            return ParseString();
        }

        // In value position `[` can only begin a long-bracket string such as `[[x]]`, and
        // ParseString hands it on to ParseLongString.
        if (ch == '[')
        {
            return ParseString();
        }

        // A `-` that reaches here is never a comment, because the Skip above already consumed any
        // `--` comment.
        if (char.IsDigit(ch) || ch == '-' || ch == '.')
        {
            return ParseNumber();
        }

        var ident = PeekIdent();
        if (ident == "true")
        {
            ReadIdent();
            return true;
        }

        if (ident == "false")
        {
            ReadIdent();
            return false;
        }

        if (ident == "nil")
        {
            ReadIdent();
            return null;
        }

        // Any other token, such as a bare identifier or a call, is rejected.
        throw new FormatException("unexpected Lua value at " + _index);
    }

    private LuaTable ParseTable()
    {
        Expect('{');
        var table = new LuaTable();

        while (true)
        {
            Skip();
            if (Done)
            {
                throw new FormatException("unterminated Lua table");
            }

            if (_text[_index] == '}')
            {
                _index++;
                return table;
            }

            // A bracketed key may be a string or a number. A number is turned into a string with
            // the invariant culture, so `[1]` is stored under "1" and `[2.5]` under "2.5".
            if (_text[_index] == '[')
            {
                _index++;
                Skip();
                object? key = _text[_index] == '"' || _text[_index] == '\''
                    ? ParseString()
                    : ParseNumber();
                Skip();
                Expect(']');
                Skip();
                Expect('=');
                Skip();
                var keyValue = ParseValue();
                table.Set(Convert.ToString(key, CultureInfo.InvariantCulture) ?? string.Empty, keyValue);
            }
            else if (IsIdentStart(_text[_index]) && HasEqualsAfterIdent())
            {
                var key = ReadIdent();
                Skip();
                Expect('=');
                Skip();
                table.Set(key, ParseValue());
            }
            else
            {
                table.Add(ParseValue());
            }

            Skip();
            // The comma is optional, so entries separated only by whitespace are still accepted.
            if (!Done && _text[_index] == ',')
            {
                _index++;
            }
        }
    }

    /// <summary>
    /// Scans with a local copy of the position and never moves _index.
    /// </summary>
    private bool HasEqualsAfterIdent()
    {
        var scan = _index;
        while (scan < _text.Length && (char.IsLetterOrDigit(_text[scan]) || _text[scan] == '_'))
        {
            scan++;
        }

        while (scan < _text.Length && char.IsWhiteSpace(_text[scan]))
        {
            scan++;
        }

        return scan < _text.Length && _text[scan] == '=';
    }

    private string ParseString()
    {
        // Long-bracket string [=*[ ... ]=*]: the closer carries the same
        // number of `=` as the opener.
        if (_text[_index] == '[')
        {
            return ParseLongString();
        }

        // Handles quoted strings. The escapes \n, \t and \r are translated, and any other escaped
        // character is kept as itself, so `\"` gives `"` and `\\` gives `\`.
        var quote = _text[_index++];
        var sb = new StringBuilder();
        while (!Done)
        {
            var ch = _text[_index++];
            if (ch == quote)
            {
                return sb.ToString();
            }

            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }

            // A backslash as the last character falls through to the unterminated-string error.
            if (Done)
            {
                break;
            }

            var escaped = _text[_index++];
            sb.Append(escaped switch
            {
                'n' => '\n',
                't' => '\t',
                'r' => '\r',
                _ => escaped,
            });
        }

        throw new FormatException("unterminated Lua string");
    }

    private string ParseLongString()
    {
        var start = _index;
        if (_text[_index] != '[')
        {
            throw new FormatException("expected long string");
        }

        _index++;
        var equals = 0;
        while (!Done && _text[_index] == '=')
        {
            equals++;
            _index++;
        }

        if (Done || _text[_index] != '[')
        {
            // The cursor goes back to the opener before throwing, so the failure position reported
            // is the start of the string.
            _index = start;
            throw new FormatException("expected long string");
        }

        _index++; // second [
        // Example: `[==[a]b]==]` has equals = 2, so the closer is `]==]` and the value is `a]b`.
        // The content is taken verbatim, with no escape handling.
        var closer = "]" + new string('=', equals) + "]";
        var end = _text.IndexOf(closer, _index, StringComparison.Ordinal);
        if (end < 0)
        {
            throw new FormatException("unterminated long string");
        }

        var value = _text[_index..end];
        _index = end + closer.Length;
        return value;
    }

    /// <summary>
    /// Reads an optional minus sign and then any run of digits and dots. For example, `-12.5` gives
    /// -12.5, while `1.2.3` or a lone `-` makes double.Parse throw FormatException.
    /// </summary>
    private double ParseNumber()
    {
        var start = _index;
        if (!Done && _text[_index] == '-')
        {
            _index++;
        }

        while (!Done && (char.IsDigit(_text[_index]) || _text[_index] == '.'))
        {
            _index++;
        }

        return double.Parse(_text[start.._index], CultureInfo.InvariantCulture);
    }

    private void Skip()
    {
        while (!Done)
        {
            var ch = _text[_index];
            if (char.IsWhiteSpace(ch))
            {
                _index++;
                continue;
            }

            // A `--` comment is skipped to the end of the line, and the loop then keeps skipping
            // whitespace.
            if (ch == '-' && _index + 1 < _text.Length && _text[_index + 1] == '-')
            {
                SkipLine();
                continue;
            }

            break;
        }
    }

    private void SkipLine()
    {
        while (!Done && _text[_index] != '\n')
        {
            _index++;
        }

        if (!Done)
        {
            _index++;
        }
    }

    /// <summary>
    /// Calls Skip first, so it may move the cursor past whitespace and comments, but never past the
    /// identifier itself.
    /// </summary>
    private string? PeekIdent()
    {
        Skip();
        if (Done || !IsIdentStart(_text[_index]))
        {
            return null;
        }

        var start = _index;
        var end = _index + 1;
        while (end < _text.Length && (char.IsLetterOrDigit(_text[end]) || _text[end] == '_'))
        {
            end++;
        }

        return _text[start..end];
    }

    private string ReadIdent()
    {
        // Relies on PeekIdent having already placed _index at the start of the identifier.
        var ident = PeekIdent() ?? throw new FormatException("expected identifier");
        _index += ident.Length;
        return ident;
    }

    private void Expect(char ch)
    {
        if (Done || _text[_index] != ch)
        {
            throw new FormatException($"expected '{ch}' at {_index}");
        }

        _index++;
    }

    private bool Done => _index >= _text.Length;

    /// <summary>
    /// char.IsLetter also accepts non-ASCII letters as an identifier start.
    /// </summary>
    private static bool IsIdentStart(char ch) => char.IsLetter(ch) || ch == '_';
}
