using Lucene.Net.Tartarus.Snowball;
using Lucene.Net.Tartarus.Snowball.Ext;

namespace Studio.Search;

/// <summary>The English stem of a word, by Lucene's Snowball English stemmer.</summary>
internal static class Stems
{
    /// <summary>The stem of one word.</summary>
    public static string Of(string word)
    {
        // Sharing one instance across threads would mix up their words.
        var stemmer = new EnglishStemmer();   // one per call: the stemmer carries a word's state between calls
        stemmer.SetCurrent(word);
        stemmer.Stem();
        return stemmer.Current;
    }
}
