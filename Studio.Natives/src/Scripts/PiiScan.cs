/*
 * Scans documents for personal and health details and reports what it finds. Options holds the
 * kinds to look for, the places to read and the names of the result fields, and Check rejects
 * combinations that can't run. FindOnPage joins a page's OCR lines into one text, scans it once,
 * and then cuts each hit back into per-line character ranges, so a hit that wraps across lines
 * yields a range on each line. Record lists each detail in the report only once per document,
 * matching repeats through Key, and Count formats the tallies.
 */
using System.ComponentModel;
using System.Globalization;
using Studio.Core.Model;
using Studio.Core.Pii;
using Studio.Imaging;
using Studio.Scripting;

namespace Studio.Natives.Scripts;

/// <summary>Looks through the documents' text, files and pictures for personal details, and tags or boxes what it finds.</summary>
[Script("PII Scan",
        Category = "Quality Control", Version = "1.0", Tool = true,
        Id = "Studio.Natives.PiiScan",
        Description = "Looks through each document's text, native file and (if you choose) page images for personal and health details: social security, card and bank numbers, phone numbers, emails, dates of birth, license and passport numbers, Medicare, medical record and provider numbers, and diagnosis codes. Tags each document with what it found, and can mark redaction boxes over the hits on the page images.")]
public sealed partial class PiiScan : Script<PiiScan.Options>
{
    public const string BoxSource = "pii";

    public sealed partial class Options : ScriptOptions
    {
        // ---- What to look for ------------------------------------------------------

        [Option("Social security numbers", Order = 1, Group = "Look for")]
        public bool SocialSecurity { get; set; } = true;

        [Option("Card numbers", Order = 2, Group = "Look for",
            Help = "Credit and debit cards. The check digit is tested, so other long numbers aren't counted.")]
        public bool Cards { get; set; } = true;

        [Option("Bank routing and account numbers", Order = 3, Group = "Look for",
            Help = "Only when the word routing, ABA or account is next to the number.")]
        public bool Bank { get; set; } = true;

        [Option("Phone numbers", Order = 4, Group = "Look for")]
        public bool Phones { get; set; } = true;

        [Option("Email addresses", Order = 5, Group = "Look for",
            Help = "Usually leave off for email productions: every message has addresses.")]
        public bool Emails { get; set; }

        [Option("Dates of birth", Order = 6, Group = "Look for",
            Help = "A date next to DOB, date of birth or born.")]
        public bool Births { get; set; } = true;

        [Option("Driver's license and passport numbers", Order = 7, Group = "Look for")]
        public bool Licenses { get; set; } = true;

        [Option("Health details (PHI)", Order = 8, Group = "Look for",
            Help = "Medicare numbers, medical record numbers, provider numbers (NPI) and diagnosis codes.")]
        public bool Health { get; set; } = true;

        // ---- Where to look ---------------------------------------------------------

        [Option("Read the words from", Order = 20, Group = "Where to look")]
        public Reading Read { get; set; } = Reading.TextOrNative;

        [Option("Also read the page images (OCR)", Order = 21, Group = "Where to look",
            Help = "Reads the words on every page picture. Slower, but finds details that are only on the images, " +
                   "and lets the hits be boxed for redaction.")]
        public bool Images { get; set; }

        [Option("Mark redaction boxes over what's found on the page images", Order = 22, Group = "Where to look",
            Help = "Needs the page images read. Check the boxes in the viewer, then use Burn Redactions to paint them in.")]
        public bool MarkBoxes { get; set; }

        [Option("Mark what's found in spreadsheet natives for redaction", Order = 24, Group = "Where to look",
            Help = "Marks each hit in Excel natives (cells, comments, sheet names) to be blacked out in the " +
                   "exported copy. Check them on the viewer's Native tab.")]
        public bool MarkSheets { get; set; }

        [Option("Label in each box", Order = 23, Group = "Where to look",
            Help = "Written in the box when it's burned in. Blank leaves it empty.")]
        public string Label { get; set; } = "PII";

        /// <summary>
        /// Each problem is yielded as a message, and the base class's problems come first.
        /// </summary>
        public override IEnumerable<string> Check(ScriptContext context)
        {
            foreach (var problem in base.Check(context)) yield return problem;
            // The message treats an empty Kinds as nothing having been ticked.
            if (Kinds.Count == 0) yield return "Tick at least one thing to look for.";
            if (Read == Reading.None && !Images)
                yield return "Choose somewhere to look: the text, the natives or the page images.";
            // Boxes are placed from where the OCR found the words, so without image reading there
            // is nothing to place them on.
            if (MarkBoxes && !Images)
                yield return "Redaction boxes need the page images read. Tick “Also read the page images”.";
            if (string.IsNullOrWhiteSpace(FoundField))
                yield return "Name the field for what was found.";
            if (Images)
            {
                // C# forbids a yield return inside a try block that has a catch clause, so the
                // message is kept here and yielded after the try. PageOcr.Create is called only to
                // see whether it throws for this language, and its result is discarded.
                string? problem = null;
                try { PageOcr.Create(Language); }
                catch (InvalidOperationException e) { problem = e.Message; }
                if (problem is not null) yield return problem;
            }
        }

        // ---- Results ---------------------------------------------------------------

        [AdvancedOption]
        [Option("Field for what was found", Order = 30,
            Help = "A choice field listing the kinds found in each document, to filter and tally.")]
        public string FoundField { get; set; } = "PII Found";

        [AdvancedOption]
        [Option("Field for how many were found", Order = 31)]
        public string CountField { get; set; } = "PII Count";

        [AdvancedOption]
        [Option("OCR language", Order = 32, Help = "Blank uses Windows' own language, e.g. en-US.")]
        public string Language { get; set; } = "";
    }

    public enum Reading
    {
        [Description("The text file, or the native when there's no text file")]
        TextOrNative,
        [Description("Both the text file and the native")]
        Both,
        [Description("Only the text file")]
        TextOnly,
        [Description("Neither (page images only)")]
        None
    }

    /// <summary>Every hit on one page (its words' text in reading order, joined with single spaces), and each hit's
    /// character range in that text.</summary>
    internal static (List<PiiHit> hits, List<List<(string Kind, int Start, int Length)>> lineRanges) FindOnPage(
        IReadOnlyList<IReadOnlyList<OcrWordBox>> lines, IReadOnlyList<PiiKind> kinds)
    {
        // The character in the text that starts each line, then the text itself.
        var lineStart = new List<int>();
        // Words are joined with single spaces and lines with '\n', so a hit's index in the joined
        // text maps back to a line and a character offset in it.
        var text = new System.Text.StringBuilder();
        foreach (var words in lines)
        {
            // The newline goes only between lines, so the first line starts at 0. A line with no
            // words still gets its own start, which keeps lineStart indexed like lines.
            if (text.Length > 0) text.Append('\n');
            lineStart.Add(text.Length);
            text.Append(string.Join(' ', words.Select(w => w.Text)));
        }
        var content = text.ToString();
        // ToList lets each line's pass walk one fixed list instead of enumerating Find's result
        // again.
        var hits = PiiScanner.Find(content, kinds).ToList();

        // The part of each hit that falls on each line.
        var lineRanges = new List<List<(string Kind, int Start, int Length)>>();
        for (int l = 0; l < lines.Count; l++)
        {
            int begin = lineStart[l];
            // A line ends at the newline before the next line's start, and the last line ends at
            // the end of the text. For example, lines "Call 555-1234" and "now" give "Call
            // 555-1234\nnow", with starts 0 and 14, so the first line ends at 13.
            int end = l + 1 < lineStart.Count ? lineStart[l + 1] - 1 : content.Length;
            var mine = new List<(string, int, int)>();
            foreach (var hit in hits)
            {
                int s = Math.Max(hit.Index, begin);
                int e = Math.Min(hit.Index + hit.Length, end);
                if (e > s) mine.Add((PiiScanner.Name(hit.Kind), s - begin, e - s));
            }
            lineRanges.Add(mine);
        }
        return (hits, lineRanges);
    }

    /// <summary>The value with the separators removed and capitals flattened,
    /// so a number written two ways (with and without dashes, say) is found to be the same.</summary>
    private static string Key(string value) => new string(value.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>A text file's contents, or null when it's missing or can't be read.</summary>
    private static string? ReadText(string path)
    {
        try
        {
            // A file that goes missing after this check, or that can't be opened, falls through to
            // the catch below and also gives null.
            if (!File.Exists(path)) return null;
            return File.ReadAllText(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Adds each detail to the report the first time it turns up, with where it was found.</summary>
    private static void Record(IEnumerable<PiiHit> hits, string where, ReportTable table, ScriptDocument document,
        Dictionary<(PiiKind, string), string> seen)
    {
        foreach (var hit in hits)
        {
            // Key removes everything but letters and digits and upper-cases the result, so
            // "123-45-6789" and "123 45 6789" share the key "123456789" under the same kind.
            var key = (hit.Kind, Key(hit.Value));
            // Only the first place a detail turns up is reported. Later sightings of the same kind
            // and key are dropped, and the report shows the masked value.
            if (!seen.ContainsKey(key))
            {
                seen[key] = where;
                table.Add(document.DocId, PiiScanner.Name(hit.Kind), hit.Masked, where);
            }
        }
    }

    /// <summary>
    /// The number is written with the current culture's group separators, and the noun is plural
    /// unless the count is exactly 1. A noun ending in 'x' takes "es". For example, 1 gives "1
    /// box", and 1234 gives "1,234 boxes" under en-US.
    /// </summary>
    private static string Count(long n, string noun) => n.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (n == 1 ? "" : noun.EndsWith('x') ? "es" : "s");
}
