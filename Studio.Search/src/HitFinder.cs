namespace Studio.Search;

// Finds the character ranges in a text that answer a search query. It builds a tiny, in-memory,
// single-document index of the text (one analyzed "body" field) and asks Lucene for the token spans the
// query matches there. Spans come in token positions; each is converted back to character offsets through
// the analyzer's tokens, so the returned positions are directly usable against the given text.
public static class HitFinder
{
    // Character ranges of every hit for query in text, sorted, with overlapping or touching ranges merged.
    // Empty if the text is empty or nothing matched.
    public static IReadOnlyList<TextHit> Find(string? query, string text)
        => Find(QueryParser.Parse(query), text);

    public static IReadOnlyList<TextHit> Find(QueryNode node, string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<TextHit>();

        var tokens = SearchAnalyzer.Tokens(text, "body");
        // Hit spans are token indexes into this list, so with no tokens there is nothing to map
        // back to characters.
        if (tokens.Count == 0)
            return Array.Empty<TextHit>();

        using var dir = new Lucene.Net.Store.RAMDirectory();
        // Disposing the writer commits the document, so the reader opened below sees it.
        using (var writer = new Lucene.Net.Index.IndexWriter(dir,
                   new Lucene.Net.Index.IndexWriterConfig(Lucene.Net.Util.LuceneVersion.LUCENE_48, SearchAnalyzer.Instance)))
        {
            var doc = new Lucene.Net.Documents.Document
            {
                new Lucene.Net.Documents.TextField("body", text, Lucene.Net.Documents.Field.Store.NO)
            };
            writer.AddDocument(doc);
        }

        using var reader = Lucene.Net.Index.DirectoryReader.Open(dir);
        var finder = new Finder(reader, new QueryCompiler(null));

        // Spans are [start token, end token) pairs; convert each to [first token's start char, last token's
        // end char] so the UI can draw a clean range even when one span covered several tokens (a phrase, a
        // stemmed form, ...).
        var spans = new List<(int s, int e)>();
        foreach (var (s, e) in finder.Positions(node))
        {
            // Drops spans that are empty or reach past the analyzer's tokens, so the index lookups
            // below stay in range.
            if (s < 0 || e > tokens.Count || e <= s) continue;
            spans.Add((tokens[s].Start, tokens[e - 1].End));
        }
        // Sorting by start, then end, lets the merge compare each span only with the last merged
        // range.
        spans.Sort();

        var merged = new List<TextHit>();
        foreach (var (s, e) in spans)
        {
            // A range that starts exactly where the previous one ends also merges, so (0,5) and
            // (5,9) give one hit at 0 with length 9.
            if (merged.Count > 0 && s <= merged[^1].Start + merged[^1].Length)
            {
                var last = merged[^1];
                // Taking the larger end keeps a contained span from shrinking the range: (0,10)
                // followed by (2,4) stays (0,10).
                merged[^1] = new TextHit(last.Start, Math.Max(last.Start + last.Length, e) - last.Start);
            }
            else
            {
                merged.Add(new TextHit(s, e - s));
            }
        }
        return merged;
    }

    private sealed class Finder
    {
        private readonly Lucene.Net.Index.DirectoryReader _reader;
        private QueryCompiler _compiler;

        // Collects exact token spans for an AST. Leaves compile to a SpanQuery and are emitted directly;
        // AND and OR collect the spans of each branch, AND NOT keeps only the left side's spans, and a
        // non-excluding NEAR keeps the spans of its two sides that fall inside one of its matched windows.
        private readonly Lucene.Net.Index.AtomicReaderContext _leaf;

        public Finder(Lucene.Net.Index.DirectoryReader reader, QueryCompiler compiler)
        {
            _reader = reader;
            _compiler = compiler;
            // The index holds one document written once, so the reader has a single leaf.
            _leaf = reader.Leaves[0];
        }

        public List<(int s, int e)> Positions(QueryNode node)
        {
            switch (node)
            {
                case WordNode or WildcardNode or StemNode or FuzzyNode or PhonicNode or PhraseNode:
                    return Spans(_compiler.ToSpan(node, "body"));
                case AndNode a:
                    return a.Items.SelectMany(Positions).ToList();
                case OrNode o:
                    return o.Items.SelectMany(Positions).ToList();
                case AndNotNode an:
                    // Only the left side is highlighted; a missing left side yields no hits.
                    return an.Left is { } left ? Positions(left) : new List<(int, int)>();
                // An excluding NEAR highlights its whole matched windows instead of its sides.
                case NearNode nn when nn.Exclude:
                    return Spans(_compiler.ToSpan(nn, "body"));
                case NearNode nn:
                {
                    var windows = Spans(_compiler.ToSpan(nn, "body"));
                    if (windows.Count == 0) return new List<(int, int)>();
                    var inner = Positions(nn.Left).Concat(Positions(nn.Right));
                    // A side's span counts only if it lies entirely inside some window, with both
                    // bounds inclusive.
                    return inner.Where(p => windows.Any(w => p.s >= w.Item1 && p.e <= w.Item2)).ToList();
                }
                default:
                    return new List<(int, int)>();
            }
        }

        private List<(int, int)> Spans(Lucene.Net.Search.Spans.SpanQuery query)
        {
            Lucene.Net.Search.Query q = query;
            // Multi-term queries (prefix, wildcard, ...) only produce spans once rewritten against the
            // reader; rewrite until the query no longer changes.
            Lucene.Net.Search.Query rewritten = q.Rewrite(_reader);
            // Compares references, so the loop ends once Rewrite hands back the same instance.
            while (rewritten != q) { q = rewritten; rewritten = q.Rewrite(_reader); }

            var result = new List<(int, int)>();
            if (q is not Lucene.Net.Search.Spans.SpanQuery sq) return result;

            // Null accept-docs makes every document eligible; the term-context map starts empty.
            var spans = sq.GetSpans(_leaf, null, new System.Collections.Generic.Dictionary<Lucene.Net.Index.Term, Lucene.Net.Index.TermContext>());
            while (spans.MoveNext())
                result.Add((spans.Start, spans.End));
            return result;
        }
    }
}

/// <summary>One hit in a text: where it starts and how many characters it covers.</summary>
public readonly record struct TextHit(int Start, int Length);
