using Lucene.Net.Analysis.Phonetic.Language;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;

namespace Studio.Search;

/// <summary>
/// Keeps the first <c>prefix</c> letters exact, then accepts every index
/// term starting with that prefix whose remainder is within Levenshtein
/// distance <c>edits</c> of the query word's remainder.
/// </summary>
internal sealed class WideFuzzyQuery : MultiTermQuery
{
    private readonly string _word;
    private readonly int _prefix;
    private readonly int _edits;

    public WideFuzzyQuery(string field, string word, int prefix, int edits) : base(field)
    {
        _word = word;
        // Clamped so the slices in ToString and Accept stay in range when the prefix asked for is
        // longer than the word.
        _prefix = Math.Min(prefix, word.Length);
        _edits = edits;
    }

    protected override TermsEnum GetTermsEnum(Terms terms, AttributeSource atts)
        => new Enum(terms.GetEnumerator(), this);

    public override string ToString(string field)
        => _word[.._prefix] + new string('%', _edits) + _word[_prefix..];

    public override bool Equals(object? obj)
        => obj is WideFuzzyQuery o && o.Field == Field && o._word == _word
                                   && o._prefix == _prefix && o._edits == _edits && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), _word, _prefix, _edits);

    private sealed class Enum : FilteredTermsEnum
    {
        private readonly WideFuzzyQuery _q;
        private readonly BytesRef _start; // the exact prefix every accepted term starts with
        /// <summary>
        /// Seeking is only enabled with a non-empty prefix; with prefix 0 every term in the field
        /// is scanned and distance-checked.
        /// </summary>
        public Enum(TermsEnum terms, WideFuzzyQuery q) : base(terms, q._prefix > 0)
        {
            _q = q;
            _start = new BytesRef(q._word[..q._prefix]);
            // Start at the first term carrying the prefix; Accept ends the
            // enumeration at the first term past it.
            if (q._prefix > 0) SetInitialSeekTerm(_start);
        }

        protected override AcceptStatus Accept(BytesRef term)
        {
            // Terms come in sorted byte order, so the first term without the prefix means no later
            // term can have it.
            if (_q._prefix > 0 && !StringHelper.StartsWith(term, _start)) return AcceptStatus.END;
            string s = term.Utf8ToString();
            // A term shorter than the prefix is sliced to empty, so only the word's remainder
            // length counts against the edit budget.
            return Distance.Within(_q._word.AsSpan(_q._prefix), s.AsSpan(Math.Min(_q._prefix, s.Length)), _q._edits)
                ? AcceptStatus.YES : AcceptStatus.NO;
        }
    }
}

/// <summary>
/// Early-exit Levenshtein check: whether <c>a</c> and <c>b</c> are within
/// <paramref name="max"/> edits, computed with a two-row buffer and
/// abandoned as soon as a row's minimum exceeds <paramref name="max"/>.
/// </summary>
internal static class Distance
{
    public static bool Within(ReadOnlySpan<char> a, ReadOnlySpan<char> b, int max)
    {
        // A length gap larger than max needs at least that many insertions or deletions, so the
        // table is skipped. For example, "cat" against "catalog" with max 2 fails here.
        if (Math.Abs(a.Length - b.Length) > max) return false;
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) prev[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            int rowMin = cur[0];
            for (int j = 1; j <= b.Length; j++)
            {
                int cost = a[i - 1] == b[j - 1] ? 0 : 1;
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                rowMin = Math.Min(rowMin, cur[j]);
            }
            // Row minima never decrease from one row to the next, so once every cell exceeds max
            // the final cell must too.
            if (rowMin > max) return false;
            (prev, cur) = (cur, prev);
        }
        // After the last swap the finished row sits in prev.
        return prev[b.Length] <= max;
    }
}

/// <summary>
/// Accepts every index term that shares the query word's double-metaphone
/// code, comparing both the primary and the alternate codes.
/// </summary>
internal sealed class PhonicQuery : MultiTermQuery
{
    private readonly string _word;
    private readonly string _primary;
    private readonly string _alternate;

    public PhonicQuery(string field, string word) : base(field)
    {
        _word = word;
        var m = new DoubleMetaphone();
        // An empty primary code marks a word that produced no phonetic code; Accept then ends the
        // enumeration at once.
        _primary = m.GetDoubleMetaphone(word, false) ?? "";
        _alternate = m.GetDoubleMetaphone(word, true) ?? "";
    }

    protected override TermsEnum GetTermsEnum(Terms terms, AttributeSource atts)
        => new Enum(terms.GetEnumerator(), this);

    public override string ToString(string field) => "#" + _word;

    public override bool Equals(object? obj)
        => obj is PhonicQuery o && o.Field == Field && o._word == _word && base.Equals(obj);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), _word);

    private sealed class Enum : FilteredTermsEnum
    {
        PhonicQuery _query; private readonly DoubleMetaphone _encoder;
        public Enum(TermsEnum terms, PhonicQuery q) : base(terms, false) { _query = q; _encoder = new DoubleMetaphone(); }

        protected override AcceptStatus Accept(BytesRef term)
        {
            // No term can match a word without a code, so the whole scan is abandoned.
            if (_query._primary.Length == 0) return AcceptStatus.END;
            string s = term.Utf8ToString();
            if (s == _query._word) return AcceptStatus.YES; // the term itself stays matched
            // Terms not starting with a letter, such as numbers, are not encoded.
            if (s.Length == 0 || !char.IsLetter(s[0])) return AcceptStatus.NO;
            string? p = _encoder.GetDoubleMetaphone(s);
            if (p == null) return AcceptStatus.NO;
            if (p == _query._primary || p == _query._alternate) return AcceptStatus.YES;
            string? a = _encoder.GetDoubleMetaphone(s, true);
            return a != null && (a == _query._primary
                                 || (a == _query._alternate && _query._alternate.Length > 0))
                ? AcceptStatus.YES : AcceptStatus.NO;
        }
    }
}
