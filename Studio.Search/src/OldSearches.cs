using System.Globalization;
using System.Text;

namespace Studio.Search;

public static class OldSearches
{
    // Characters that mean something in a ProjectSearcher query. A word with none of these in it is plain text.
    private const string Specials = "()\"“”:[]{}^~*?\\#%+-!&|/";

    // An old Lucene-syntax question converted into the new syntax. Returns null if it doesn't parse as Lucene, asks
    // something the new syntax can't say, or wouldn't parse the new way once written out.
    public static string? FromLucene(string search)
    {
        ArgumentNullException.ThrowIfNull(search);
        QueryNode tree;
        try { tree = LuceneQueryParser.Parse(search); }
        catch (SearchSyntaxException) { return null; } // not valid Lucene, so not valid ProjectSearcher either
        string query;
        try { query = Write(tree); }
        catch (NotSupportedException) { return null; } // something ProjectSearcher can't say
        // A query that writes out but won't parse would be handed back as a question nobody can
        // run.
        try { QueryParser.Parse(query); } // never hand back a question ProjectSearcher won't even take
        catch (SearchSyntaxException) { return null; }
        return query;
    }

    // Lays a Lucene question back out as words in the new syntax.
    private static string Write(QueryNode node) =>
        node switch
        {
            WordNode w => Word(w.Text),
            // Wildcards carry over as they are.
            WildcardNode w when Plain(w.Pattern, "*?") => w.Pattern,
            FuzzyNode { Prefix: >= 0 } f when Plain(f.Word, "") && f.Prefix <= f.Word.Length && f.Edits > 0 =>
                f.Word[..f.Prefix] + new string('%', f.Edits) + f.Word[f.Prefix..],
            StemNode s when Plain(s.Word, "") => s.Word + "~",
            PhonicNode p when Plain(p.Word, "") => "#" + p.Word,
            AndNode a => string.Join(" AND ", a.Items.Select(Part)),
            OrNode o => string.Join(" OR ", o.Items.Select(Part)),
            AndNotNode n => n.Left is null ? "NOT " + Part(n.Right) : Part(n.Left) + " NOT " + Part(n.Right),
            NearNode n => $"{Part(n.Left)} {(n.Exclude ? "not " : "")}{(n.InOrder ? "pre" : "w")}/{n.Distance.ToString(CultureInfo.InvariantCulture)} {Part(n.Right)}",
            FieldNode f => FieldName(f.Field) + ":" + Part(f.Inner),
            RangeNode r => Range(r),
            // Anything else has no form in the new syntax.
            _ => throw new NotSupportedException(),
        };

    // Parenthesized unless it's one word to write, so a query built from several stays in the grouping it's written
    // with.
    private static string Part(QueryNode node) => node is WordNode or WildcardNode or FuzzyNode or StemNode or PhonicNode or FieldNode or RangeNode ? Write(node) : "(" + Write(node) + ")";

    // Text with no space and no special character other than the allowed ones.
    private static bool Plain(string text, string allowed) => text.Length > 0 &&
        text.All(c => !char.IsWhiteSpace(c) && (allowed.Contains(c) || !Specials.Contains(c)));

    // A run of words becomes a quoted phrase; a single word is quoted if it's a connector and escaped if
    // ProjectSearcher would read it as syntax rather than text.
    private static string Word(string text)
    {
        // Splitting on null splits on any whitespace, so tabs and line breaks also separate words.
        string[] words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // Text that is all spaces has no word to write.
        if (words.Length == 0) throw new NotSupportedException();
        if (words.Length > 1)
        {
            // A quote mark inside would end the phrase early.
            if (text.IndexOfAny(['"', '“', '”']) >= 0) throw new NotSupportedException();
            return "\"" + string.Join(' ', words) + "\"";
        }
        string word = words[0];
        // A connector on its own would be read as an operator, so quoting it keeps it as the word
        // itself.
        if (IsConnector(word)) return "\"" + word + "\"";
        // Only a word made of plain characters plus -, /, & and | is escaped here; one with any
        // other special character comes back as written.
        if (Plain(word, "-/&|") && (word[0] is '+' or '-' or '!' || word.Contains("&&", StringComparison.Ordinal) || word.Contains("||", StringComparison.Ordinal) || word.Contains('/')))
            return Escape(word);
        return word;
    }

    // Words ProjectSearcher reads as connectors rather than text.
    private static bool IsConnector(string word) =>
        word.Equals("and", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("or", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("not", StringComparison.OrdinalIgnoreCase) ||
        word.Equals("contains", StringComparison.OrdinalIgnoreCase);

    private static string Escape(string text)
    {
        StringBuilder builder = new();
        foreach (char c in text)
        {
            // Every space and special character is escaped, not only the ones that caused the
            // escape.
            if (char.IsWhiteSpace(c) || Specials.Contains(c)) builder.Append('\\');
            builder.Append(c);
        }
        return builder.ToString();
    }

    // A field name with its specials escaped. One that is empty or holds a quote mark or a colon has no new form.
    private static string FieldName(string field)
    {
        // Escaping can't make a quote mark or a colon part of a field name, so such a name has no
        // new form.
        if (field.Length == 0 || field.Any(c => c is '"' or ':' or '“' or '”')) throw new NotSupportedException();
        return Escape(field);
    }

    // A bound that stands for an open end is written as *. A bound that is empty or holds a space or a bracket
    // can't be written, so the range has no new form.
    private static string Range(RangeNode r)
    {
        bool Bad(string v) => v.Length == 0 || v.Any(c => char.IsWhiteSpace(c) || c is '[' or ']' or '{' or '}');
        // A bound equal to the parser's own open-end value for the other side stands for no bound
        // at all, so it turns back into * and reads the same way when parsed again.
        string from = r.From == QueryParser.OpenEnd(r.To, true) ? "*" : r.From;
        string to = r.To == QueryParser.OpenEnd(r.From, false) ? "*" : r.To;
        if (Bad(from) || Bad(to)) throw new NotSupportedException();
        return $"{FieldName(r.Field)}:[{from} TO {to}]";
    }
}
