/*
 * Redacts page images in three steps. First, Check validates the typed options. Then Prepare
 * parses the typed boxes, the listed page numbers and the optional CSV of per-page boxes into the
 * private fields. EditFor reads those fields to build each page's redactions. Finish reports page
 * IDs from the file that matched no page, and counts file lines that could not be read. EditFor
 * and Finish rely on Prepare having run first.
 */
using System.ComponentModel;
using System.Globalization;

using Studio.Core.Model;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Paints boxes over parts of the pages, such as a footer or a logo, with an optional label like
/// "Redacted". Boxes can be the same on every page, or listed per page in a CSV file. The
/// redacted pages are saved in a new folder, or replace the originals if you choose.
/// </summary>
[Script("Redact Images", Category = "Image Tools", Version = "1.0", Tool = true, Id = "Studio.Imaging.RedactImages",
    Description = "Paints boxes over parts of the pages, such as a footer or a logo, with an optional label like \"Redacted\". Boxes can be the same on every page, or listed per page in a CSV file. The redacted pages are saved in a new folder, or replace the originals if you choose.")]
public sealed class RedactImages : ImageScript<RedactImages.Options>
{
    public enum Fill { Black, White, [Description("Gray")] Gray }
    public enum WhichPages { [Description("Every page")] All, [Description("First page of each document")] First, [Description("These page numbers")] Listed }

    /// <summary>
    /// Typed boxes in inches, applied to every page that passes the page selection.
    /// </summary>
    private List<(double X, double Y, double Width, double Height)> _boxes = [];
    /// <summary>
    /// Filled only in "These page numbers" mode; otherwise it stays empty and is never consulted.
    /// </summary>
    private HashSet<int> _pages = [];
    /// <summary>
    /// Boxes from the file, keyed by page ID, ignoring case.
    /// </summary>
    private Dictionary<string, List<RedactBox>> _byPage = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts unreadable file lines, but not an unreadable first line, which may be a header.
    /// </summary>
    private long _badLines;

    public sealed class Options : ImageScriptOptions
    {
        [MultiLine]
        [Option("Boxes", Order = 1, Help = "One box a line: left, top, width, height in inches from the page's top-left corner. For example 0, 10, 8.5, 1 covers the bottom inch of a letter page.")]
        public string Boxes { get; set; } = "";

        [FilePicker("CSV files|*.csv;*.txt|All files|*.*")]
        [Option("Or boxes per page from a file", Order = 2, Help = "A CSV with Page ID, left, top, width, height and an optional label on each line (inches). Pages not listed aren't changed.")]
        public string BoxFile { get; set; } = "";

        [Option("Label", Order = 3, Help = "Written in each box, e.g. Redacted or Privileged. Can be empty.")]
        public string Label { get; set; } = "Redacted";

        [Option("Fill", Order = 4)]
        public Fill Color { get; set; } = Fill.Black;

        [Option("Pages", Order = 5)]
        public WhichPages Pages { get; set; } = WhichPages.All;

        [Option("Page numbers", Order = 6, Help = "With \"These page numbers\": the pages of each document, e.g. 1, 3-5.")]
        public string PageNumbers { get; set; } = "";

        [Option("Only pages that are", Order = 7)]
        public RotateWhich Orientation { get; set; }

        /// <summary>
        /// Base problems come first, then one message per problem found here; typed boxes and a
        /// file may both be given, and both are used.
        /// </summary>
        public override IEnumerable<string> Check(ScriptContext context)
        {
            foreach (string problem in base.Check(context)) yield return problem;

            bool hasBoxes = Boxes.Trim().Length > 0;
            bool hasFile = BoxFile.Trim().Length > 0;
            if (!hasBoxes && !hasFile) yield return "Type at least one box, or choose a file of boxes.";
            // A failed parse always sets the message, so the null-forgiving operator holds.
            if (hasBoxes && !TryParseBoxes(Boxes, out _, out string? boxProblem)) yield return boxProblem!;
            if (hasFile && !File.Exists(BoxFile)) yield return "Can't find the box file " + BoxFile + ".";
            if (Pages == WhichPages.Listed && !TryParsePages(PageNumbers, out _)) yield return "Type page numbers like 1, 3-5.";
        }
    }

    protected override string Verb => "redacted";

    protected override void Prepare()
    {
        // Check's parse results are not kept, so they are parsed again here; a failed parse leaves
        // no typed boxes rather than throwing.
        _boxes = TryParseBoxes(Settings.Boxes, out List<(double, double, double, double)> typed, out _) ? typed : [];
        _pages = Settings.Pages == WhichPages.Listed && TryParsePages(Settings.PageNumbers, out HashSet<int> listed) ? listed : [];

        // Reset on every run so boxes and counts from an earlier run don't carry over.
        _byPage = new Dictionary<string, List<RedactBox>>(StringComparer.OrdinalIgnoreCase);
        _badLines = 0;

        if (Settings.BoxFile.Trim().Length > 0 && File.Exists(Settings.BoxFile))
        {
            bool first = true;
            foreach (string line in File.ReadLines(Settings.BoxFile))
            {
                if (line.Trim().Length == 0) continue;

                // Splits on every comma, so extra fields after the fifth are joined back with
                // commas into the label at the next step.
                string[] parts = line.Split(',').Select(p => p.Trim().Trim('"').Trim()).ToArray();
                bool header = first;
                first = false;

                // A line needs a page ID and four numbers. An unreadable first non-blank line is
                // treated as a header and skipped without counting; a readable one is used as
                // data.
                if (parts.Length < 5 || parts[0].Length == 0 || !Numbers(parts.Skip(1).Take(4), out double[]? values))
                {
                    if (!header) _badLines++;
                    continue;
                }

                // A page ID that repeats adds to its list, so a page can get several boxes from
                // the file.
                if (!_byPage.TryGetValue(parts[0], out List<RedactBox>? boxes)) _byPage[parts[0]] = boxes = [];
                // With no sixth field, the Label setting is used.
                boxes.Add(new RedactBox(values![0], values[1], values[2], values[3], FillColour(), parts.Length > 5 ? string.Join(",", parts.Skip(5)).Trim('"') : Settings.Label));
            }
        }
    }

    protected override PageEdit? EditFor(Func<string, string> value)
    {
        // A missing or non-numeric Page value counts as page 1.
        int number = int.TryParse(value("Page"), out int n) ? n : 1;
        bool inRange = Settings.Pages switch { WhichPages.First => number == 1, WhichPages.Listed => _pages.Contains(number), _ => true };

        List<RedactBox> boxes = inRange ? [.. _boxes.Select(b => new RedactBox(b.X, b.Y, b.Width, b.Height, FillColour(), Settings.Label))] : [];
        // File boxes are added whatever the page selection, so they apply even to pages the typed
        // boxes skip.
        if (value("Page ID") is { } id && _byPage.TryGetValue(id, out List<RedactBox>? fromFile)) boxes.AddRange(fromFile);

        // Null leaves the page unchanged.
        if (boxes.Count == 0) return null;
        return new PageEdit { Redactions = boxes, RedactOnly = Settings.Orientation };
    }

    protected override void Finish(ScriptContext context)
    {
        if (_byPage.Count > 0)
        {
            // Identifiers are compared ignoring case, like the file's keys; a page without an
            // identifier counts as an empty one.
            HashSet<string> ids = new(context.Documents.SelectMany(d => d.Pages).Select(p => p.Identifier ?? ""), StringComparer.OrdinalIgnoreCase);
            List<string> unused = [.. _byPage.Keys.Where(id => !ids.Contains(id)).Order(StringComparer.OrdinalIgnoreCase)];
            // At most 20 IDs are named. For example, 23 unused IDs print the first 20 in sorted
            // order, then ", ...".
            if (unused.Count > 0) context.Report.Line($"{Count(unused.Count, "page ID")} in the box file matched no page of the chosen documents, so {(unused.Count == 1 ? "its boxes weren't" : "their boxes weren't")} used: {string.Join(", ", unused.Take(20))}{(unused.Count > 20 ? ", ..." : "")}.");
        }
        if (_badLines > 0) context.Report.Line(Count(_badLines, "line") + " of the box file couldn't be read (each line needs a page ID, then left, top, width and height in inches), so " + (_badLines == 1 ? "it was" : "they were") + " skipped.");
    }

    private Rgb FillColour() => Settings.Color switch { Fill.White => new Rgb(255, 255, 255), Fill.Gray => new Rgb(128, 128, 128), _ => Rgb.Black };

    /// <summary>Reads one box a line: left, top, width and height in inches.</summary>
    internal static bool TryParseBoxes(string text, out List<(double X, double Y, double Width, double Height)> boxes, out string? problem)
    {
        boxes = [];
        problem = null;
        int line = 0;
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            line++;
            if (raw.Trim().Length == 0) continue;
            // Accepts comma, semicolon, space or tab between values. "0, 10, 8.5, 1" passes; three
            // numbers, zero width or a negative left all fail. The first bad line stops parsing
            // and is reported by its 1-based number, with blank lines counted.
            if (!Numbers(raw.Split([',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries), out double[]? values) || values!.Length != 4 || values[2] <= 0 || values[3] <= 0 || values[0] < 0 || values[1] < 0)
            {
                problem = $"Box line {line} should be four numbers: left, top, width, height (in inches), like 0, 10, 8.5, 1.";
                return false;
            }
            boxes.Add((values[0], values[1], values[2], values[3]));
        }
        return true;
    }

    private static bool Numbers(IEnumerable<string> parts, out double[] values)
    {
        List<double> result = [];
        foreach (string part in parts)
        {
            // Invariant culture makes "8.5" parse the same in every locale. An empty sequence
            // yields true with no values.
            if (!double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out double number)) { values = []; return false; }
            result.Add(number);
        }
        values = [.. result];
        return true;
    }

    /// <summary>"3, 5-8" gives pages 3, 5, 6, 7 and 8.</summary>
    internal static bool TryParsePages(string text, out HashSet<int> pages)
    {
        pages = [];
        foreach (string part in text.Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            string[] bounds = part.Split('-');
            // "3" adds page 3. "5-8" adds 5, 6, 7 and 8. "0", "8-5" and a span of 10000 or more
            // pages all fail the whole text.
            if (bounds.Length == 1 && int.TryParse(bounds[0], out int one) && one > 0) pages.Add(one);
            else if (bounds.Length == 2 && int.TryParse(bounds[0], out int from) && int.TryParse(bounds[1], out int to) && from > 0 && to >= from && to - from < 10000) for (int p = from; p <= to; p++) pages.Add(p);
            else return false;
        }
        // Empty or separator-only text gives no pages, so it counts as a failure.
        return pages.Count > 0;
    }
}
