using Lucene.Net.Index;
using Lucene.Net.Search;
using Lucene.Net.Util;
using Lucene.Net.Util.Automaton;

namespace Studio.Search;

/// <summary>
/// The terms a word could have come out as after stemming: the word itself and every term in the index
/// that stems to the same stem, matched as exact terms rather than by a wildcard.
///
/// The stem is Lucene's own EnglishStemmer (Snowball). The forms are not derived by suffix rules, which
/// would make up forms no document has; they come from enumerating the index's own terms from a prefix
/// of the word, walking forward while terms still start with it -- one seek and the handful of terms
/// the prefix groups, never a comparison per word in the index.
/// </summary>
internal sealed class StemQuery : MultiTermQuery
{
    readonly string _word;
    readonly string _stem;
    readonly string _prefix;   // where the walk starts: the characters word and stem have in common

    public StemQuery(string field, string word) : base(field)
    {
        _word = word;
        _stem = Stems.Of(word);
        // Common prefix of word and stem, at most one short of the stem and never empty: the walk starts
        // here and stops at the first term that no longer starts with it.
        int i = 0;
        while (i < _word.Length && i < _stem.Length && _word[i] == _stem[i]) i++;
        // Example: "running" stems to "run", giving i = 3 and a prefix of "ru"; capping at the
        // stem length less one lets forms the stemmer changes at the end still be reached.
        _prefix = _word[..Math.Max(1, Math.Min(i, _stem.Length - 1))];
    }

    protected override TermsEnum GetTermsEnum(Terms terms, Lucene.Net.Util.AttributeSource atts) =>
        new Enum(terms.GetEnumerator(), this);

    /// <summary>
    /// The word with ~ is only how the query is shown; it is not reparsed.
    /// </summary>
    public override string ToString(string field) => _word + "~";

    /// <summary>
    /// Field and word decide equality, since the stem and prefix follow from the word.
    /// </summary>
    public override bool Equals(object obj) => obj is StemQuery q && q.Field == Field && q._word == _word && base.Equals(obj);
    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), _word);

    /// <summary>
    /// Seeks to the prefix's first term and walks forward for as long as terms start with it, accepting
    /// the word itself and every term that stems to the word's stem.
    /// </summary>
    sealed class Enum : FilteredTermsEnum
    {
        readonly StemQuery _q;
        readonly BytesRef _prefix;

        public Enum(TermsEnum terms, StemQuery q) : base(terms)
        {
            _q = q;
            _prefix = new BytesRef(q._prefix);
            SetInitialSeekTerm(_prefix);
        }

        protected override AcceptStatus Accept(BytesRef term)
        {
            // Terms are sorted, so the first term past the prefix ends the walk.
            if (!StringHelper.StartsWith(term, _prefix)) return AcceptStatus.END;
            var s = term.Utf8ToString();
            // The word matches as itself even when stemming a form of it would give a different
            // stem.
            return s == _q._word || Stems.Of(s) == _q._stem ? AcceptStatus.YES : AcceptStatus.NO;
        }
    }
}
