// Stand-in for Lucene.Net.Analysis.Phonetic's DoubleMetaphone (the package is not served here). It is a small
// sound-alike encoder written from what Studio.Search's PhonicQuery needs: a primary and an alternate code of at most four
// letters, equal for words that sound the same ("Smith", "Smyth", "Schmidt"), or null for a word with no letters.
using System.Text;

namespace Lucene.Net.Analysis.Phonetic.Language;

public class DoubleMetaphone
{
    public int MaxCodeLen { get; set; } = 4;

    public string? GetDoubleMetaphone(string value) => GetDoubleMetaphone(value, false);

    public string? GetDoubleMetaphone(string value, bool alternate)
    {
        // A null value throws here, and a value with no letters, such as "42", gives null because
        // non-letters are dropped before coding; the library's encoder returns null for null or
        // blank input, and otherwise skips non-letters while it codes.
        var w = new string(value.ToUpperInvariant().Where(char.IsLetter).ToArray());
        if (w.Length == 0) return null;
        var code = new StringBuilder();
        int i = 0;
        // Silent first letters, and a first X said as S.
        if (w.Length > 1 && (w[..2] is "GN" or "KN" or "PN" or "WR" or "PS")) i = 1;
        else if (w[0] == 'X') { code.Append('S'); i = 1; }
        for (; i < w.Length && code.Length < MaxCodeLen; i++)
        {
            char c = w[i];
            if (i > 0 && c == w[i - 1] && c != 'C') continue;
            bool vowelAfter = i + 1 < w.Length && IsVowel(w[i + 1]);
            string next2 = i + 2 < w.Length ? w.Substring(i + 1, 2) : i + 1 < w.Length ? w[(i + 1)..] : "";
            char next = i + 1 < w.Length ? w[i + 1] : '\0';
            switch (c)
            {
                case 'A' or 'E' or 'I' or 'O' or 'U' or 'Y' when i == 0:
                    code.Append('A'); break;
                case 'A' or 'E' or 'I' or 'O' or 'U':
                    break;
                case 'B':
                    if (!(i == w.Length - 1 && i > 0 && w[i - 1] == 'M')) code.Append('P');
                    break;
                case 'C':
                    if (next2 == "HM" || w.Substring(i).StartsWith("CHR")) { code.Append('K'); i++; }
                    else if (next == 'H') { code.Append(alternate ? 'K' : 'X'); i++; }
                    else if (next is 'I' or 'E' or 'Y') code.Append('S');
                    else if (next is 'K' or 'Q') { code.Append('K'); i++; }
                    else code.Append('K');
                    break;
                case 'D':
                    if (next == 'G' && i + 2 < w.Length && w[i + 2] is 'E' or 'I' or 'Y') { code.Append('J'); i += 2; }
                    else { code.Append('T'); if (next == 'T') i++; }
                    break;
                case 'G':
                    if (next == 'H' && !(i + 2 < w.Length && IsVowel(w[i + 2]))) { i++; break; }
                    if (next == 'N') break;
                    if (next is 'I' or 'E' or 'Y') code.Append(alternate ? 'K' : 'J');
                    else code.Append('K');
                    break;
                case 'H':
                    if (vowelAfter && (i == 0 || !"CSPTG".Contains(w[i - 1]))) code.Append('H');
                    break;
                case 'K':
                    if (i == 0 || w[i - 1] != 'C') code.Append('K');
                    break;
                case 'P':
                    if (next == 'H') { code.Append('F'); i++; } else code.Append('P');
                    break;
                case 'Q': code.Append('K'); break;
                case 'S':
                    if (next == 'H') { code.Append('X'); i++; }
                    else if (next2 is "IO" or "IA") code.Append('X');
                    else if (next2 == "CH") { code.Append(alternate ? "SK" : "X"); i += 2; }
                    else if (i == 0 && next is 'M' or 'N' or 'L' or 'W') code.Append(alternate ? 'X' : 'S');
                    else code.Append('S');
                    break;
                case 'T':
                    if (next2 is "IO" or "IA") code.Append('X');
                    else if (next == 'H') { code.Append(alternate ? 'T' : '0'); i++; }
                    else code.Append('T');
                    break;
                case 'V': code.Append('F'); break;
                case 'W' or 'Y':
                    if (vowelAfter) code.Append(c);
                    break;
                case 'X': code.Append("KS"); break;
                case 'Z': code.Append('S'); break;
                default: code.Append(c); break;
            }
        }
        return code.Length > MaxCodeLen ? code.ToString(0, MaxCodeLen) : code.ToString();
    }

    private static bool IsVowel(char c) => c is 'A' or 'E' or 'I' or 'O' or 'U' or 'Y';
}
