using Studio.Imaging.Scripts;
using Studio.Scripting;

namespace Studio.Imaging;

/// <summary>
/// Locates searched text on recognised lines: each line's words are joined, matched by a find
/// function, and every occurrence is boxed relative to the word boxes under it (proportions of the page).
/// </summary>
public static class OcrFind
{
    /// <summary>Padding around a located occurrence, as a proportion of the page.</summary>
    const double Pad = 0.0015;

    /// <summary>The image document's pages the script reads from, in order.</summary>
    public static IReadOnlyList<PageSource>? PageSources(ScriptDocument doc) => ImagePaths.Sources(doc);

    /// <summary>
    /// Every occurrence <paramref name="find"/> finds across the recognised lines (a find's region is
    /// a line's words from the first to the last it overlaps), with the find's own text and the
    /// line's text at the occurrence.
    /// </summary>
    public static IEnumerable<(string Page, OcrWordBox Region, string Recognised)> Boxes(IReadOnlyList<IReadOnlyList<OcrWordBox>> lines, Func<string, IEnumerable<(string Text, int Index, int Length)>> find)
    {
        foreach (var words in lines)
        {
            // A line with no words has no boxes to place an occurrence on.
            if (words.Count == 0) continue;
            var line = new System.Text.StringBuilder();
            var spans = new List<(int Start, int End)>();
            foreach (var w in words)
            {
                if (line.Length > 0) line.Append(' ');
                // Spans are end-exclusive offsets into the joined line; words are separated by one
                // space, so "ab cd" gives (0,2) and (3,5).
                spans.Add((line.Length, line.Length + w.Text.Length));
                line.Append(w.Text);
            }
            var text = line.ToString();
            foreach (var (found, index, length) in find(text))
            {
                if (length == 0) continue;
                // A word counts as covered when its span overlaps the occurrence at all, so a
                // match that begins or ends inside a word includes that whole word in the vertical
                // extent.
                var covered = Enumerable.Range(0, words.Count).Where(i => spans[i].Start < index + length && spans[i].End > index).ToList();
                // A match lying only on the joining spaces overlaps no word and is skipped.
                if (covered.Count == 0) continue;
                double Edge(int i, int at, bool end)
                {
                    // Within a word the engine gave no positions, so a partly covered word is split
                    // evenly per character, the edge set half a character outside the occurrence.
                    var (s, e) = spans[i];
                    // An empty word has no characters to divide its width among, so its full edge
                    // is used.
                    if (e <= s) return end ? words[i].Left + words[i].Width : words[i].Left;
                    var taken = (end ? text.Substring(Math.Min(at, e), e - Math.Min(at, e)) : text.Substring(s, Math.Max(at, s) - s));
                    // When the cut-off part of the word is only punctuation or spaces, the whole
                    // word edge is used rather than splitting it.
                    if (!taken.Any(char.IsLetterOrDigit)) return end ? words[i].Left + words[i].Width : words[i].Left;
                    // For a 5-character word 0.05 wide, each character is 0.01; a start at the
                    // third character puts the left edge at Left + 0.02 − 0.005.
                    var each = words[i].Width / (e - s);
                    return Math.Clamp(words[i].Left + (at - s) * each + (end ? each / 2 : -each / 2), words[i].Left, words[i].Left + words[i].Width);
                }
                var left = Edge(covered[0], index, false);
                var right = Edge(covered[^1], index + length, true);
                var top = covered.Min(i => words[i].Top);
                var bottom = covered.Max(i => words[i].Top + words[i].Height);
                // The padded box can reach slightly past 0 or 1 near the page edges, as padding is
                // not clamped.
                yield return (found, new OcrWordBox(text[index..(index + length)], left - Pad, top - Pad, right - left + 2 * Pad, bottom - top + 2 * Pad), text[index..(index + length)]);
            }
        }
    }
}
