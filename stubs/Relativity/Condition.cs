// Part of the Relativity stand-in (stubs/Relativity): reads the condition language the client sends
// ('Field' == 'x', 'Field' IN [..], 'ArtifactID' IN SAVEDSEARCH n, 'Field' == OBJECT n, StartsWith, AND/OR/NOT, brackets)
// into a test over the stand-in's objects.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Stubs.Relativity;

internal sealed class Condition
{
    private readonly List<string> _tokens;
    private readonly Func<int, Func<StubObject, bool>> _savedSearch;
    private int _at;

    private Condition(string text, Func<int, Func<StubObject, bool>> savedSearch)
    {
        _tokens = Tokenize(text);
        _savedSearch = savedSearch;
    }

    /// <summary>The test the condition stands for; an empty condition takes everything.</summary>
    public static Func<StubObject, bool> Parse(string? text, Func<int, Func<StubObject, bool>> savedSearch)
    {
        if (string.IsNullOrWhiteSpace(text)) return _ => true;
        var parser = new Condition(text, savedSearch);
        var test = parser.Or();
        if (parser._at < parser._tokens.Count) throw new FormatException($"The condition has something extra at “{parser._tokens[parser._at]}”.");
        return test;
    }

    private string Peek => _at < _tokens.Count ? _tokens[_at] : "";
    private string Next() => _at < _tokens.Count ? _tokens[_at++] : throw new FormatException("The condition ends too soon.");
    private bool Take(string word)
    {
        if (!Peek.Equals(word, StringComparison.OrdinalIgnoreCase)) return false;
        _at++;
        return true;
    }

    private Func<StubObject, bool> Or()
    {
        var left = And();
        while (Take("OR")) { var a = left; var b = And(); left = o => a(o) || b(o); }
        return left;
    }

    private Func<StubObject, bool> And()
    {
        var left = Unary();
        while (Take("AND")) { var a = left; var b = Unary(); left = o => a(o) && b(o); }
        return left;
    }

    private Func<StubObject, bool> Unary()
    {
        if (Take("NOT")) { var inner = Unary(); return o => !inner(o); }
        if (Take("(")) { var inner = Or(); if (!Take(")")) throw new FormatException("A bracket in the condition isn't closed."); return inner; }
        var field = Next();
        if (!field.StartsWith('\'')) throw new FormatException($"Expected a quoted field name, not “{field}”.");
        var name = field[1..];
        var op = Next();
        if (op.Equals("IN", StringComparison.OrdinalIgnoreCase))
        {
            if (Take("SAVEDSEARCH")) return _savedSearch(int.Parse(Next(), CultureInfo.InvariantCulture));
            if (!Take("[")) throw new FormatException("IN takes a list in square brackets.");
            var values = new List<string>();
            while (!Take("]")) { values.Add(Literal()); Take(","); }
            return o => o.Texts(name).Any(t => values.Contains(t, StringComparer.OrdinalIgnoreCase));
        }
        if (op.Equals("StartsWith", StringComparison.OrdinalIgnoreCase)) { var v = Literal(); return o => o.Texts(name).Any(t => t.StartsWith(v, StringComparison.OrdinalIgnoreCase)); }
        if (op.Equals("Contains", StringComparison.OrdinalIgnoreCase)) { var v = Literal(); return o => o.Texts(name).Any(t => t.Contains(v, StringComparison.OrdinalIgnoreCase)); }
        if (op.Equals("ISSET", StringComparison.OrdinalIgnoreCase)) return o => o.Texts(name).Any();
        if (op is "==" or "<>")
        {
            var v = Take("OBJECT") ? Next() : Literal();
            Func<StubObject, bool> same = o => o.Texts(name).Any(t => t.Equals(v, StringComparison.OrdinalIgnoreCase));
            return op == "==" ? same : o => !same(o);
        }
        // Comparisons such as <, >, <= and >=, which Relativity's conditions accept for numbers
        // and dates, throw here.
        throw new FormatException($"The condition uses “{op}”, which the stand-in doesn't know.");
    }

    private string Literal()
    {
        var token = Next();
        return token.StartsWith('\'') ? token[1..] : token;
    }

    /// <summary>Quoted text comes out with a leading quote mark and its escapes undone.</summary>
    private static List<string> Tokenize(string text)
    {
        var tokens = new List<string>();
        for (var i = 0; i < text.Length;)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '\'')
            {
                var value = new StringBuilder("'");
                for (i++; i < text.Length && text[i] != '\''; i++)
                    value.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
                if (i >= text.Length) throw new FormatException("A quote in the condition isn't closed.");
                i++;
                tokens.Add(value.ToString());
            }
            else if (c is '(' or ')' or '[' or ']' or ',') { tokens.Add(c.ToString()); i++; }
            else if (c is '=' or '<' or '>') { var start = i; while (i < text.Length && text[i] is '=' or '<' or '>') i++; tokens.Add(text[start..i]); }
            else { var start = i; while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not ('(' or ')' or '[' or ']' or ',' or '\'' or '=')) i++; tokens.Add(text[start..i]); }
        }
        return tokens;
    }
}

/// <summary>One object the stand-in keeps: a document, field, choice, saved search, production, folder …</summary>
public sealed class StubObject(int id, string type)
{
    public int Id { get; } = id;
    public string Type { get; } = type;
    public Dictionary<string, JsonNode?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<StubFile> Files { get; } = [];

    public JsonNode? this[string field]
    {
        get => field.Equals("ArtifactID", StringComparison.OrdinalIgnoreCase) ? Id : Values.GetValueOrDefault(field);
        set => Values[field] = value;
    }

    /// <summary>A value as the texts a condition compares: a linked object by its id and its name, a list by each item.</summary>
    internal IEnumerable<string> Texts(string field)
    {
        IEnumerable<string> Of(JsonNode? node) => node switch
        {
            null => [],
            JsonArray a => a.SelectMany(Of),
            JsonObject o => new[] { o["ArtifactID"]?.ToString(), o["Name"]?.GetValue<string>() }.OfType<string>(),
            JsonValue v when v.TryGetValue<bool>(out var b) => [b ? "true" : "false", b ? "Yes" : "No"],
            JsonValue v when v.TryGetValue<string>(out var s) => [s],
            JsonValue v => [v.ToJsonString()],
        };
        return Of(this[field]);
    }
}

/// <summary>One file behind a document.</summary>
public sealed record StubFile(string Guid, string FileName, string FileType, int Order, byte[] Content, int? ProductionId);
