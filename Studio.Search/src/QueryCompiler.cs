/*
 * Compiles a parsed search tree into a Lucene query by recursing over node kinds, passing the
 * target field down: text starts on the body field, and a field search switches to that field's
 * "f:" text field. AND and OR become flattened BooleanQuery groups, and proximity searches, or
 * phrases holding anything but plain words, go through ToSpan, which builds span queries and
 * rejects AND, NOT and ranges. Ranges are tried as dates and as numbers, then fall back to keys.
 * Every user error is a SearchSyntaxException carrying the node's position and length.
 */
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Search.Spans;
using System.Globalization;

namespace Studio.Search;

// QueryCompiler turns a search string into a Lucene query.
//
// There are two sorts of clauses. A clause on the document's text is compiled
// by Lucene directly. A clause on one field — a key, a number or a date — is
// compiled against that field's own key, number or date values.
public sealed class QueryCompiler
{
    public const string Body = "body";
    public const string DocIdField = "DocID";

    // Dates are US style: “06/07/2018” is the 7th of June.
    private static readonly string[] DateFormats =
    [
        "yyyy-MM-dd", "yyyy/MM/dd", "yyyy-M-d", "yyyy/M/d",
        "M/d/yyyy", "MM/dd/yyyy", "M-d-yyyy", "MM-dd-yyyy", "yyyyMMdd",
        "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss",
        "M/d/yyyy h:mm tt", "M/d/yyyy h:mm:ss tt", "M/d/yyyy H:mm", "M/d/yyyy H:mm:ss",
    ];

    static QueryCompiler()
    {
        // Lifts the process-wide cap on clauses per BooleanQuery, so large groups, and multi-term
        // queries rewritten into boolean clauses, don't fail for having too many clauses.
        BooleanQuery.MaxClauseCount = int.MaxValue;
    }

    // Names keep their own case and are matched without it.
    private readonly Dictionary<string, string>? _fields;

    /// <summary>
    /// With no list, _fields stays null and Resolve accepts any field name as typed. TryAdd keeps
    /// the first spelling when two names differ only by case.
    /// </summary>
    public QueryCompiler(IEnumerable<string>? fields = null)
    {
        if (fields != null)
        {
            _fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in fields)
                _fields.TryAdd(f, f);
        }
    }

    // Parse, raising the error a student reads, then compile it.
    public Query Compile(string query) => Compile(QueryParser.Parse(query));

    /// <summary>
    /// Top-level clauses search the document body.
    /// </summary>
    public Query Compile(QueryNode node) => Compile(node, Body);

    /// <summary>
    /// A word the analyzer splits into several terms is compiled as a one-item phrase, so its
    /// pieces must sit next to each other. Field and range clauses are only allowed at body level;
    /// nesting them throws.
    /// </summary>
    private Query Compile(QueryNode node, string field) => node switch
    {
        WordNode w => Words(w) is [var one]
            ? new TermQuery(new Term(field, one))
            : Phrase(new PhraseNode([w], w.Position, w.Length), field),
        WildcardNode or StemNode or FuzzyNode or PhonicNode => WordMatch(node, field),
        PhraseNode p => Phrase(p, field),
        AndNode a => Group(a.Items, field, Occur.MUST),
        OrNode o => Group(o.Items, field, Occur.SHOULD),
        AndNotNode n => Exclude(n, field),
        NearNode => ToSpan(node, field),
        FieldNode f => field == Body
            ? Compile(f.Inner, TextField(Resolve(f.Field, f)))
            : throw new SearchSyntaxException(
                $"“{f.Field}” at character {f.Position + 1} is inside another field search. " +
                "Search one field at a time.", f.Position, f.Length),
        RangeNode r => field == Body
            ? Range(r)
            : throw new SearchSyntaxException(
                $"The range at character {r.Position + 1} is inside another field search. " +
                "Search one field at a time.", r.Position, r.Length),
        _ => throw new SearchSyntaxException("That search can't be run.", node.Position, node.Length),
    };

    /// <summary>
    /// Each item compiles on the same field; Add merges nested groups of the same kind.
    /// </summary>
    private Query Group(QueryNode[] items, string field, Occur occur)
    {
        var q = new BooleanQuery();
        foreach (var item in items)
            Add(q, Compile(item, field), occur);
        return q;
    }

    /// <summary>
    /// With no left side, MatchAllDocsQuery supplies the MUST clause, since a BooleanQuery holding
    /// only MUST_NOT clauses matches nothing in Lucene.
    /// </summary>
    private Query Exclude(AndNotNode n, string field)
    {
        var q = new BooleanQuery();
        q.Add(n.Left == null ? new MatchAllDocsQuery() : Compile(n.Left, field), Occur.MUST);
        q.Add(Compile(n.Right, field), Occur.MUST_NOT);
        return q;
    }

    private static void Add(BooleanQuery q, Query clause, Occur occur)
    {
        // A nested group whose clauses all share this occur is merged in, so (a AND b) AND c
        // yields three MUST clauses instead of a nested query. An inner query with no clauses
        // passes the All test and adds nothing.
        if (clause is BooleanQuery inner && inner.Clauses.All(c => c.Occur == occur) &&
            occur != Occur.MUST_NOT && inner.MinimumNumberShouldMatch == 0)
        {
            foreach (var c in inner.Clauses)
                q.Add(c.Query, occur);
        }
        else
        {
            q.Add(clause, occur);
        }
    }

    // A field name is matched without case, then also without spaces and underscores.
    private string Resolve(string name, QueryNode node)
    {
        if (_fields == null) return name;

        // An exact, case-insensitive match wins before the looser scan below.
        if (_fields.TryGetValue(name, out var found)) return found;

        // Strips spaces and underscores from both sides, so "due date" finds "Due_Date". If
        // several keys match, the first in the dictionary's enumeration order is used.
        var f = _fields.Keys.FirstOrDefault(k => k.Replace(" ", "", StringComparison.Ordinal)
            .Replace("_", "", StringComparison.Ordinal).Equals(
                name.Replace(" ", "", StringComparison.Ordinal).Replace("_", "", StringComparison.Ordinal),
                StringComparison.OrdinalIgnoreCase));
        // Math.Max keeps the highlighted length at least one character when the name is empty.
        return f != null ? _fields[f] : throw new SearchSyntaxException(
            $"There's no field called “{name}” (at character {node.Position + 1}). " +
            "Check the spelling against the field list.", node.Position, Math.Max(1, name.Length));
    }

    private static List<string> Words(WordNode w)
    {
        // A word made only of punctuation gives an empty list and is rejected, since there would
        // be no term to search.
        var list = SearchAnalyzer.Words(w.Text);
        return list.Count > 0 ? list : throw new SearchSyntaxException(
            $"“{w.Text}” at character {w.Position + 1} has no letters or numbers to look for.",
            w.Position, w.Length);
    }

    /// <summary>
    /// Lucene's FuzzyQuery accepts at most two edits, so larger edit counts go to WideFuzzyQuery.
    /// The prefix length is capped at the word's length.
    /// </summary>
    private static MultiTermQuery WordMatch(QueryNode node, string field) => node switch
    {
        WildcardNode w => new WildcardQuery(new Term(field, w.Pattern)),
        StemNode s => new StemQuery(field, s.Word),
        FuzzyNode { Edits: <= 2 } f => new FuzzyQuery(new Term(field, f.Word), f.Edits, Math.Min(f.Prefix, f.Word.Length)),
        FuzzyNode f => new WideFuzzyQuery(field, f.Word, f.Prefix, f.Edits),
        PhonicNode p => new PhonicQuery(field, p.Word),
        _ => throw new InvalidOperationException(),
    };

    /// <summary>
    /// Positions come from gap, which rises with every term and every empty item. For [a, null, b],
    /// a goes at 0 and b at 2, leaving one free slot. A multi-term word takes consecutive
    /// positions.
    /// </summary>
    private Query Phrase(PhraseNode p, string field)
    {
        // Plain words make a phrase; an empty item leaves a gap of one position.
        if (p.Items.All(i => i is WordNode or null))
        {
            var phrase = new PhraseQuery();
            var gap = 0;
            foreach (var item in p.Items)
            {
                if (item == null) { gap++; continue; }
                foreach (var text in Words((WordNode)item))
                    phrase.Add(new Term(field, text), gap++);
            }
            return phrase;
        }

        // Wildcards, ORs and other non-word items inside quotes need span queries.
        return ToSpan(p, field);
    }

    /// <summary>
    /// Mirrors Compile for span queries. A multi-term word becomes an ordered SpanNearQuery with
    /// slop 0, so its pieces must be adjacent and in order.
    /// </summary>
    internal SpanQuery ToSpan(QueryNode node, string field) => node switch
    {
        WordNode w => Words(w) is [var one]
            ? new SpanTermQuery(new Term(field, one))
            : new SpanNearQuery(Words(w).Select(x =>
                    (SpanQuery)new SpanTermQuery(new Term(field, x))).ToArray(), 0, true),
        WildcardNode or StemNode or FuzzyNode or PhonicNode =>
            new SpanMultiTermQueryWrapper<MultiTermQuery>(WordMatch(node, field)),
        PhraseNode p => Span(p, field),
        OrNode o => new SpanOrQuery(o.Items.Select(i => ToSpan(i, field)).ToArray()),
        NearNode n => Near(n, field),
        FieldNode f when field == Body =>
            ToSpan(f.Inner, TextField(Resolve(f.Field, f))),
        FieldNode f => throw new SearchSyntaxException(
            $"“{f.Field}” at character {f.Position + 1} is inside another field search. " +
            "Search one field at a time.", f.Position, f.Length),
        AndNode or AndNotNode => throw new SearchSyntaxException(
            $"Inside a proximity search (w/ or pre/), group words with OR, not AND or NOT — " +
            $"see character {node.Position + 1}.", node.Position, node.Length),
        RangeNode r => throw new SearchSyntaxException(
            $"A range (~~) at character {r.Position + 1} can't be part of a proximity search.",
            r.Position, r.Length),
        _ => throw new SearchSyntaxException("That search can't be run.", node.Position, node.Length),
    };

    /// <summary>
    /// Empty items are not given positions here. Their count becomes the slop for the whole ordered
    /// SpanNearQuery, so [a, null, b, c] lets one extra word fall anywhere between a, b and c. A
    /// single item is returned unwrapped.
    /// </summary>
    private SpanQuery Span(PhraseNode p, string field)
    {
        var spans = new List<SpanQuery>();
        var gap = 0;
        foreach (var item in p.Items)
        {
            if (item == null) { gap++; continue; }
            spans.Add(ToSpan(item, field));
        }
        return spans.Count == 1 ? spans[0] : new SpanNearQuery(spans.ToArray(), gap, true);
    }

    /// <summary>
    /// Both sides are compiled as spans on the same field. For example, w/3 gives slop 2, and w/1
    /// gives slop 0, which means adjacent words.
    /// </summary>
    private SpanQuery Near(NearNode n, string field)
    {
        var left = ToSpan(n.Left, field);
        var right = ToSpan(n.Right, field);

        // A nested field search can move one side to another field, and a span query cannot join
        // two fields.
        if (left.Field != right.Field)
            throw new SearchSyntaxException(
                $"Both sides of “{(n.InOrder ? "pre" : "w")}/{n.Distance}” must be in the same place: " +
                "the document text, or the same field.", n.Position, n.Length);

        // With NOT, a left match counts only where no right match lies within the distance of it
        // (for pre/, only after it).
        return n.Exclude
            ? n.InOrder
                ? new SpanNotQuery(left, right, 0, n.Distance)
                : new SpanNotQuery(left, right, n.Distance, n.Distance)
            // The slop is the words between the two, one less than the distance.
            : new SpanNearQuery(new[] { left, right }, n.Distance - 1, n.InOrder);
    }

    /// <summary>
    /// Each end is parsed both as a number and as a date. "20180607" fits yyyyMMdd and is also a
    /// number, so it adds both a date clause and a number clause as SHOULD.
    /// </summary>
    private Query Range(RangeNode r)
    {
        var field = Resolve(r.Field, r);

        var from = Number(r.From);
        var to = Number(r.To);
        var fd = Date(r.From);
        var td = Date(r.To);

        var q = new BooleanQuery();
        if (fd != null && td != null)
            q.Add(NumericRangeQuery.NewInt64Range(DateField(field), fd, td, true, true), Occur.SHOULD);
        if (from != null && to != null)
            q.Add(NumericRangeQuery.NewDoubleRange(NumberField(field), from, to, true, true), Occur.SHOULD);

        // Key ends are lowercased, and both ends are inclusive.
        if (q.Clauses.Count == 0)
        {
            // A range with both ends dates or both ends numbers has matched above.
            // What is left had an end that is neither, or had its two ends different kinds.
            if ((fd == null) != (td == null) || (from == null) != (to == null))
                throw new SearchSyntaxException(
                    $"Both ends of the range at character {r.Position + 1} must be the same kind of value: " +
                    "two numbers, or two dates.", r.Position, r.Length);

            // Neither end is a number or a date: compare them as keys.
            return TermRangeQuery.NewStringRange(
                KeyField(field), r.From.ToLowerInvariant(), r.To.ToLowerInvariant(), true, true);
        }

        // A single clause is returned without its wrapping BooleanQuery.
        return q.Clauses.Count == 1 ? q.Clauses[0].Query : q;
    }

    /// <summary>
    /// Dollar signs and commas are removed before parsing with the invariant culture, so
    /// "$1,250.50" gives 1250.5. Values that parse to NaN or infinity return null.
    /// </summary>
    internal static double? Number(string text) =>
        double.TryParse(text.Trim().Replace("$", "", StringComparison.Ordinal)
            .Replace(",", "", StringComparison.Ordinal),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) ? n : null;

    /// <summary>
    /// Only the listed formats are accepted, so "06/07/2018" is always month-first.
    /// </summary>
    internal static long? Date(string text)
    {
        return DateTime.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces, out var d) ? Date(d) : null;
    }

    /// <summary>
    /// Packs the date as a sortable long and drops the time: the 7th of June 2018 gives 2018*10000
    /// + 6*100 + 7 = 20180607. Numeric order matches calendar order, so range queries work on it.
    /// </summary>
    internal static long Date(DateTime d) => d.Year * 10_000L + d.Month * 100L + d.Day;

    /// <summary>
    /// The prefixes keep a field's text, key, number and date values apart in the index.
    /// Lowercasing makes field matching independent of the resolved name's case.
    /// </summary>
    internal static string TextField(string name) => "f:" + name.ToLowerInvariant();
    internal static string KeyField(string name) => "k:" + name.ToLowerInvariant();
    internal static string NumberField(string name) => "n:" + name.ToLowerInvariant();
    internal static string DateField(string name) => "d:" + name.ToLowerInvariant();
}
