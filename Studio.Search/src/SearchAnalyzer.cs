using System.Collections.Generic;
using System.IO;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.Miscellaneous;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Util;

namespace Studio.Search;

/// <summary>The smallest piece of text a search can find something in.</summary>
/// <param name="Word">The word itself, as it should be found by: lower-cased and
/// stripped of accents.</param>
/// <param name="Start">Where it begins in the text it came from.</param>
/// <param name="End">Where it ends in the text it came from.</param>
/// <remarks>
/// Keeping <see cref="Start"/> and <see cref="End"/> makes it possible to put
/// the words a search found back into the text they came from.
/// </remarks>
public readonly record struct WordAt(string Word, int Start, int End);

/// <summary>
/// How project text is broken into the words a search can find anything in.
/// </summary>
/// <remarks>
/// Text is split by Lucene's standard tokeniser, then lower-cased and folded to
/// ASCII so that capitals and accents do not matter. No stemming is done.
/// </remarks>
public sealed class SearchAnalyzer : Analyzer
{
    /// <summary>The one used throughout.</summary>
    public static SearchAnalyzer Instance { get; } = new();

    /// <summary>
    /// The longest run of letters the tokeniser takes as one word, which also
    /// keeps a stray thousand characters of base64 from inflating the index.
    /// </summary>
    public const int MaxWordLength = 255;

    /// <summary>
    /// The same version is given to every Lucene component so that text is tokenised the same way
    /// at indexing and at search time.
    /// </summary>
    internal const LuceneVersion Version = LuceneVersion.LUCENE_48;

    protected override TokenStreamComponents CreateComponents(string fieldName, TextReader reader)
    {
        var tokenizer = new StandardTokenizer(Version, reader)
        {
            MaxTokenLength = MaxWordLength,
        };

        // Folding runs after lower-casing so that folded capitals such as "Ã" come out as lower
        // case too.
        TokenStream stream = new LowerCaseFilter(Version, tokenizer);

        // What turns "ã" into "a" so that a search for Sao Paulo finds
        // São Paulo.
        stream = new ASCIIFoldingFilter(stream);

        // No stemmer: see the note on this class.
        return new TokenStreamComponents(tokenizer, stream);
    }

    /// <summary>
    /// Every word in <paramref name="text"/>, split the way the index splits
    /// it, lower case and with its accents dropped.
    /// </summary>
    public static List<string> Words(string text)
    {
        var words = new List<string>();
        foreach (WordAt token in Tokens(text))
        {
            words.Add(token.Word);
        }
        return words;
    }

    /// <summary>
    /// Every word in <paramref name="text"/> - the way the index sees it, split
    /// the same way, lower-cased and with its accents dropped - together with
    /// where it is in the original.
    /// </summary>
    /// <param name="field">The index field whose tokeniser to use.</param>
    public static List<WordAt> Tokens(string text, string field = SearchIndex.BodyField)
    {
        var tokens = new List<WordAt>();

        using TokenStream stream = Instance.GetTokenStream(field, new StringReader(text));
        // Attributes are added once and then refilled in place on every IncrementToken call.
        var term = stream.AddAttribute<Lucene.Net.Analysis.TokenAttributes.ICharTermAttribute>();
        var offset = stream.AddAttribute<Lucene.Net.Analysis.TokenAttributes.IOffsetAttribute>();

        // A Lucene token stream must be reset before the first IncrementToken and ended after the
        // last; skipping either throws or leaves the shared stream unusable for the next caller.
        stream.Reset();
        while (stream.IncrementToken())
        {
            // The char terms belong to the stream and are overwritten on every
            // word, so the word itself has to be taken out of it here rather
            // than kept as a reference to it.
            tokens.Add(new WordAt(term.ToString()!, offset.StartOffset, offset.EndOffset));
        }
        // End sets the final offset; the using declaration then closes the stream so the analyzer
        // can hand the same components out again.
        stream.End();

        return tokens;
    }

    /// <summary>
    /// <paramref name="word"/> as the index stores it: lower case, with accents
    /// folded off.
    /// </summary>
    public static string Normalize(string word)
    {
        // Lower-casing comes before folding, just as the filter chain runs, so a word looks the
        // same here as it does in the index.
        char[] source = word.ToLowerInvariant().ToCharArray();
        // ASCIIFoldingFilter can turn one character into as many as four, so a buffer four times
        // the input length always has room for the folded word.
        var destination = new char[source.Length * 4];
        int length = ASCIIFoldingFilter.FoldToASCII(source, 0, destination, 0, source.Length);
        return new string(destination, 0, length);
    }
}
