/*
 * Builds the processing report as a PDF from a run summary, the settings and every item record,
 * and returns the file's bytes. Write lays the sections out in a fixed order through the nested
 * Pager, which keeps one vertical position across A4 pages, wraps text by measuring it, and opens
 * a new page when the next line or row would cross the bottom. Pairs and List are shared helpers
 * for the label/value rows and the exception tables. The Pager must be created first, since that
 * opens page one, and Finish must run before the document is saved, so the frame can add footers
 * across every page.
 */
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats.Reporting;
using PdfPage = PdfSharp.Pdf.PdfPage;

namespace Studio.Processing;

/// <summary>
/// The processing report, as a PDF.
/// </summary>
public static class ProcessingReport
{
    /// <summary>
    /// Used as the left edge of all text, in the bottom limit, in the heading look-ahead and as the
    /// item-number column width. Width subtracts a literal 80, twice this value, so the two must
    /// change together.
    /// </summary>
    private const double Margin = 40;

    /// <summary>
    /// Red marks failed checks and notes, Green passed checks, Muted labels and small notes, Rule
    /// the lines under rows and headings, and HeadFill the background of header rows.
    /// </summary>
    private static readonly XColor Red = XColor.FromArgb(180, 35, 24);
    private static readonly XColor Green = XColor.FromArgb(30, 107, 52);
    private static readonly XColor Muted = XColor.FromArgb(102, 102, 102);
    private static readonly XColor Rule = XColor.FromArgb(217, 221, 227);
    private static readonly XColor HeadFill = XColor.FromArgb(243, 245, 248);

    /// <summary>
    /// Whole numbers with group separators and no decimals, the same on any machine: 1234567
    /// becomes "1,234,567".
    /// </summary>
    private static string N(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// The report context taken from the run itself, for when none is given.
    /// </summary>
    /// <param name="s">The summary of the run.</param>
    /// <param name="settings">The settings used.</param>
    /// <param name="projectName">The project the run went into.</param>
    public static ReportContext DefaultContext(ProcessingSummary s, ProcessingSettings settings, string projectName) =>
        new()
        {
            Title = "Processing report: " + s.JobName + (s.Revision > 1 ? $" (revision {s.Revision})" : ""),
            Workspace = projectName,
            RunBy = settings.RunBy,
        };

    /// <summary>
    /// Write the report.
    /// </summary>
    /// <param name="s">The summary of the run.</param>
    /// <param name="settings">The settings used.</param>
    /// <param name="items">Every item the run considered, to list the exceptions.</param>
    /// <param name="projectName">The project the run went into.</param>
    /// <param name="branding">The customer branding, or null for an unbranded run.</param>
    /// <param name="context">How the report is titled and prepared, or null for where the run came from.</param>
    public static byte[] Write(ProcessingSummary s, ProcessingSettings settings, IReadOnlyList<ProcessingItemRecord> items, string projectName, ReportBranding? branding = null, ReportContext? context = null)
    {
        // Runs before the Pager creates its Arial fonts.
        PdfReportFrame.UseWindowsFonts();
        using var document = new PdfDocument();
        // A caller's context overrides the title, workspace and run-by values taken from the run.
        var frame = new PdfReportFrame(branding, context ?? DefaultContext(s, settings, projectName));
        frame.SetInfo(document);

        // The constructor opens the first page and draws its header, so writing starts below the
        // header.
        var page = new Pager(document, frame);
        
        // The conclusion first.
        bool balanced = s.Balanced;
        // The verdict comes first, in the larger heading font, green when s.Balanced is true and
        // red when it is not.
        page.Text(balanced ? "The counts balance." : "The counts do not balance. Check the lists below before relying on this run.", page.Heading2, balanced ? Green : Red);
        page.Gap(4);

        page.Heading("Run");
        Pairs(page, new[]
        {
            ("Started", s.Started),
            ("Finished", s.Finished),
            ("Run by", settings.RunBy + " on " + settings.Machine),
            ("Program", "Begdocs " + settings.AppVersion),
            ("Output folder", settings.OutputFolder),
            ("Run fingerprint", s.Fingerprint),
        });
        page.Note("The fingerprint is a SHA-1 of every item's path, hashes, outcome and DocID. Run the same sources with the same settings and it comes out the same.");

        page.Heading("Settings");
        // deNIST reads "Off" unless it is switched on and a list was recorded. The hash count says
        // "hash" only for exactly 1. Type names get one leading dot, so "pdf" and ".pdf" both show
        // as ".pdf". The suffix example shows SuffixDigits zeros clamped to 1 to 6, so 0 gives "0"
        // and 9 gives "000000". The DocID range reads "none given" when no first DocID was set.
        Pairs(page, new[]
        {
            ("Processing profile", settings.ProfileName.Length > 0 ? settings.ProfileName : "None picked"),
            ("Workspace folder", (settings.Folder.Length > 0 ? settings.Folder : "Top of the workspace") + (settings.FolderPerCustodian ? ", in a subfolder for each custodian" : "") + (settings.KeepSourceFolders ? ", in the same folders the files were found in" : "")),
            ("Time zone", settings.TimeZone + " (email and file dates are shown in this zone)"),
            ("Dedupe", DedupeRules.Scope(settings.Dedupe)),
            ("deNIST", settings.DeNist && s.NistList != null ? $"On: {s.NistList.Source}" + (s.NistList.Version.Length > 0 ? " version " + s.NistList.Version : "") + $", {N(s.NistList.Count)} SHA-1 hash" + (s.NistList.Count == 1 ? "" : "es") + $", added {s.NistList.AddedUtc.ToLocalTime():yyyy-MM-dd}." + (settings.KeepFamiliesWhole ? " Loose files and archive contents only; email attachments are never removed." : " Every file is checked, email attachments included.") : "Off"),
            ("Date range", settings.DateFrom != null || settings.DateTo != null ? $"{settings.DateFrom?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "any"} to {settings.DateTo?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "any"}, by family: email sent date, else file modified date. Undated families are kept." : "None"),
            ("Only these types kept", settings.OnlyTypes.Count == 0 ? "Every type" : string.Join(", ", settings.OnlyTypes.Select(t => "." + t.TrimStart('.')))),
            ("Types left out", settings.ExcludeTypes.Count == 0 ? "None" : string.Join(", ", settings.ExcludeTypes.Select(t => "." + t.TrimStart('.'))) + (settings.KeepFamiliesWhole ? " (email attachments stay with their email)" : " (checked on every file, attachments included)")),
            ("Pictures in email bodies", settings.SkipInlineImages ? "Left with the email" : "Kept as attachments"),
            ("Children taken out", ChildrenText(settings)),
            ("Duplicate fields", settings.FillDuplicateFields ? "Filled in on each kept document" : "Not filled in"),
            ("Passwords", s.PasswordCount == 0 ? "No password list" : N(s.PasswordCount) + " passwords" + (settings.PasswordSource.Length > 0 ? " from " + settings.PasswordSource : "") + ". The passwords themselves are not recorded."),
            ("OCR", settings.Ocr ? "On: pictures and PDFs with no text are read with Windows OCR" + (settings.OcrLanguage.Length > 0 ? " in " + settings.OcrLanguage : "") : "Off"),
            ("DocIDs", $"{settings.DocIdPrefix} + {settings.DocIdDigits} digits from {settings.DocIdStart}" + (settings.AttachmentNumbers == AttachmentNumbering.ParentSuffix ? $", attachments get their family's DocID with a suffix ({settings.SuffixSeparator}{new string('0', Math.Clamp(settings.SuffixDigits, 1, 6))})" : "") + ":" + (s.FirstDocId.Length > 0 ? s.FirstDocId + " to " + s.LastDocId : "none given")),
        });

        // How duplicates are judged is worth the room, because it is the decision that moves the counts. Only shown when dedupe is on.
        if (settings.Dedupe != DedupeScope.None)
        {
            // This section appears only when dedupe is not DedupeScope.None, with one bullet per
            // rule from DedupeRules.For.
            page.Heading("How duplicates are found");
            foreach (string rule in DedupeRules.For(settings))
            {
                page.Text("- " + rule, page.Body, XColors.Black);
            }
        }

        page.Heading("Sources");
        foreach (ProcessingSource source in settings.Sources)
        {
            // Uses the same 110-point muted label column as Pairs, so sources line up with the
            // rows above.
            page.Row(new[] { source.Custodian, source.Path }, new[] { 110d, page.Width - 110 }, page.Body, new[] { Muted, XColors.Black });
        }
        page.Gap(4);
        // Green when the source files' hashes at the end match those at the start, red otherwise.
        page.Text(s.SourcesUnchanged ? "All " + N(s.SourceFiles.Count) + " source files were read only, and had the same hashes at the end as at the start." : "A source file had different hashes at the end. See the notes.", page.Body, s.SourcesUnchanged ? Green : Red);

        page.Heading("Counts");
        // A label column plus a 90-point number column. right: 1 right-aligns column 1, so the
        // digits line up.
        double[] countWidths = { page.Width - 90, 90 };
        page.Row(new[] { "Items found (files, and items inside them)", N(s.ItemsFound) }, countWidths, page.Bold, null, true, right: 1);
        page.Row(new[] { "Documents", N(s.Documents) }, countWidths, page.Body, null, false, 1);
        page.Row(new[] { "Containers opened (PST, MBOX, archives)", N(s.Containers) }, countWidths, page.Body, null, false, 1);
        page.Row(new[] { "Duplicates", N(s.Duplicates) }, countWidths, page.Body, null, false, 1);
        page.Row(new[] { "NIST system files", N(s.Nist) }, countWidths, page.Body, null, false, 1);
        page.Row(new[] { "Filtered out", N(s.Filtered) }, countWidths, page.Body, null, false, 1);
        page.Row(new[] { "Errors", N(s.Errors) }, countWidths, page.Body, null, false, 1);
        // The six outcomes should account for every item found. For example, 100 found = 80
        // documents + 5 containers + 10 duplicates + 2 NIST + 2 filtered + 1 error = 100, which
        // matches.
        long total = s.Documents + s.Containers + s.Duplicates + s.Nist + s.Filtered + s.Errors;
        page.Row(new[] { "Total accounted for", N(total) }, countWidths, page.Bold, null, true, 1);
        page.Gap(4);
        page.Text($"{N(s.ItemsFound)} found = {N(s.Documents)} + {N(s.Containers)} + {N(s.Duplicates)} + {N(s.Nist)} + {N(s.Filtered)} + {N(s.Errors)} = {N(total)}" + (s.ItemsFound == total ? "  - matches" : "  - does not match"), page.Body, s.ItemsFound == total ? Green : Red);
        // A second check: the documents saved to the project must equal the documents the run
        // produced.
        page.Text($"Documents in the project after saving: {N(s.DocumentsInProject)}" + (s.DocumentsInProject == s.Documents ? "  - matches" : $"  - does not match (expected {N(s.Documents)})"), page.Body, s.DocumentsInProject == s.Documents ? Green : Red);

        if (s.ByCustodian.Count > 0)
        {
            page.Gap(8);
            // Seven 55-point columns take 385 points, so the custodian column gets the rest and
            // the row fills the text width exactly.
            double[] widths = { page.Width - 385, 55, 55, 55, 55, 55, 55, 55 };
            page.Row(new[] { "Custodian", "Items", "Docs", "Containers", "Dupes", "NIST", "Filtered", "Errors" }, widths, page.Bold, null, true, 1);
            foreach (CustodianCounts c in s.ByCustodian)
            {
                page.Row(new[] { c.Custodian, N(c.Items), N(c.Documents), N(c.Containers), N(c.Duplicates), N(c.Nist), N(c.Filtered), N(c.Errors) }, widths, page.Body, null, false, 1);
            }
        }

         // Anything worth saying about the run itself.
         if (s.Notes.Count > 0)
         {
             // Each note is printed in red as a warning.
             page.Heading("Notes");
             foreach (string n in s.Notes)
             {
                 page.Text(n, page.Body, Red);
             }
         }

         if (s.Chats.Count > 0)
         {
             page.Heading("Teams chats");
             foreach (string chat in s.Chats)
             {
                 page.Text("- " + chat, page.Body, XColors.Black);
             }
         }

         if (s.Resumes.Count > 0)
         {
             page.Heading("Paused or interrupted, then resumed");
             foreach (string r in s.Resumes)
             {
                 page.Text("- " + r, page.Body, XColors.Black);
             }
         }

        // Outcomes are matched as exact, case-sensitive strings. List skips any outcome with no
        // items, so only outcomes that occurred get a section. Errors also show where the file was
        // kept, when there is one.
        List(page, "Errors", items.Where(i => i.Outcome == "Error"), i => i.Reason + (i.KeptFile.Length > 0 ? " (kept in " + i.KeptFile + ")" : ""));
        List(page, "Duplicates", items.Where(i => i.Outcome == "Duplicate"), i => i.Reason);
        List(page, "NIST system files", items.Where(i => i.Outcome == "Nist"), i => i.Reason);
        List(page, "Filtered out", items.Where(i => i.Outcome == "Filtered"), i => i.Reason);
        // For each container, this scans all items to count those whose ParentNo is its ItemNo.
        // Only direct children are counted.
        List(page, "Containers opened", items.Where(i => i.Outcome == "Container"), i => N(items.Count(c => c.ParentNo == i.ItemNo)) + " items inside");

        page.Heading("Source files and their hashes");
        page.Note("Paths are shown from each source folder listed under Sources.");
        // Fixed 70, 50 and 185-point columns, with the file column taking the rest, so the row
        // spans the text width.
        double[] sourceWidths = { 70, page.Width - 70 - 50 - 185, 50, 185 };
        page.Row(new[] { "Custodian", "File", "Size", "MD5 and SHA-1" }, sourceWidths, page.Bold, null, true);
        foreach (SourceFile f in s.SourceFiles)
        {
            // The "\n" puts MD5 and SHA-1 on separate lines, because Wrap splits on newlines.
            page.Row(new[] { f.Custodian, Shown(f.Path, settings), N(f.Size), f.Md5 + "\n" + f.Sha1 }, sourceWidths, page.Small, null);
        }

        // Finish must come before saving. It releases the last page's graphics and draws the
        // footers once every page exists.
        page.Finish();
        using var stream = new MemoryStream();
        // closeStream: false keeps the MemoryStream open so ToArray can read it.
        document.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>
    /// What the settings take out of their parents as documents of their own, and how deep, as one sentence.
    /// </summary>
    /// <param name="s">The settings from the projects screen.</param>
    public static string ChildrenText(ProcessingSettings s)
    {
        // The list always starts with email attachments, so it is never empty, and parts[^1] and
        // list[0] below always exist.
        var parts = new List<string> { "email attachments" };
        if (!s.SkipInlineImages) parts.Add("pictures shown in email bodies");
        if (s.OpenArchives) parts.Add("archive contents");
        if (s.ExtractEmbeddedFiles) parts.Add("files embedded in Office files and attached to PDFs");
        if (s.ExtractEmbeddedPictures) parts.Add("pictures in Office files");
        // Joins all but the last part with commas and adds the last one after " and ". For
        // example, three parts give "email attachments, archive contents and pictures in Office
        // files". A single part stays as it is.
        string list = string.Join(", ", parts.Slice(0, parts.Count - 1)) + (parts.Count > 1 ? " and " : "") + parts[^1];
        // Upper-cases only the first character, without changing the rest.
        list = char.ToUpperInvariant(list[0]) + list[1..];
        // When archives are not opened, this adds a sentence saying they are kept whole.
        return $"{list}, up to {s.MaxDepth} levels deep. Anything deeper stays inside its parent, which is kept as a document and says so" + (s.OpenArchives ? "." : ". Archives are kept whole, as documents.");
    }

    /// <summary>
    /// Show a path from the source folder it is in, without the drive and the folders above it.
    /// </summary>
    private static string Shown(string path, ProcessingSettings settings)
    {
        // The first source whose folder contains the path wins, so with nested sources the order
        // of settings.Sources decides.
        foreach (ProcessingSource source in settings.Sources)
        {
            // The root is made absolute and its trailing separator removed, so both checks below
            // compare like with like. The incoming path itself is compared as given.
            string root = Path.GetFullPath(source.Path).TrimEnd(Path.DirectorySeparatorChar);
            if (path.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                // A path equal to a source root, such as a single file picked as a source, is
                // shown by its name alone.
                return Path.GetFileName(path);
            }

            // Adding the separator stops C:\Data from matching C:\Data2\x. The comparison ignores
            // case.
            if (path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // For root C:\Cases\Box and path C:\Cases\Box\a\b.msg, the result is Box\a\b.msg.
                return Path.Combine(Path.GetFileName(root), Path.GetRelativePath(root, path));
            }
        }

        // A path under no source is shown in full.
        return path;
    }

    private static void Pairs(Pager w, (string, string)[] rows)
    {
        foreach ((string label, string value) in rows)
        {
            w.Row(new[] { label, value }, new[] { 110d, w.Width - 110 }, w.Body, new[] { Muted, XColors.Black });
        }
    }

    /// <summary>
    /// Materializes the items once, so they can be counted for the heading and then listed.
    /// </summary>
    private static void List(Pager w, string title, IEnumerable<ProcessingItemRecord> rows, Func<ProcessingItemRecord, string> why)
    {
        var list = rows.ToList();
        if (list.Count == 0)
        {
            return;
        }

        w.Heading(title + " (" + N(list.Count) + ")");
        // The first column is Margin wide, for the item number, and the where-it-was column takes
        // the remaining width.
        double[] widths = { Margin, 70, w.Width - Margin - 70 - 190, 190 };
        w.Row(new[] { "Item", "Custodian", "Where it was", "Why" }, widths, w.Bold, null, true);
        foreach (ProcessingItemRecord i in list)
        {
            w.Row(new[] { i.ItemNo.ToString(CultureInfo.InvariantCulture), i.Custodian, i.VirtualPath, why(i) }, widths, w.Small, null);
        }
    }

    /// <summary>
    /// Lays pages out box by box, wrapping text itself so nothing runs off the edge, and tracking the position across pages.
    /// </summary>
    private sealed class Pager
    {
        private readonly PdfDocument _doc;
        private readonly PdfReportFrame _frame;
        /// <summary>
        /// Every page is kept: the last one sets Width and Bottom, and all of them go to the
        /// footers.
        /// </summary>
        private readonly List<PdfPage> _pages = new();
        /// <summary>
        /// Graphics exist only for the current page. After Finish this is null, so nothing can be
        /// drawn after that.
        /// </summary>
        private XGraphics? _g;
        /// <summary>
        /// The next drawing position, in points from the top of the current page.
        /// </summary>
        private double _y;

        public readonly XFont Title = new("Arial", 17, XFontStyleEx.Bold);
        public readonly XFont Heading2 = new("Arial", 12, XFontStyleEx.Bold);
        public readonly XFont HeadingFont = new("Arial", 11.5, XFontStyleEx.Bold);
        public readonly XFont Body = new("Arial", 9);
        public readonly XFont Bold = new("Arial", 9, XFontStyleEx.Bold);
        public readonly XFont Small = new("Arial", 7.5);

        public Pager(PdfDocument doc, PdfReportFrame frame)
        {
            _doc = doc;
            _frame = frame;
            NewPage();
        }

        /// <summary>
        /// Follows the latest page, so it stays correct if a page ever differs in size.
        /// </summary>
        public double Width => _pages[^1].Width.Point - 80; // A margin on each side of the text.

        /// <summary>
        /// On A4, about 842 points tall, text stops near 786 points.
        /// </summary>
        private double Bottom => _pages[^1].Height.Point - Margin - 16; // The footer sits below the text, on the page itself, so the text stops short of it.

        /// <summary>
        /// Releases the previous page's graphics before adding the next page. The header reports
        /// where the text may start, and the last argument is true only for page one.
        /// </summary>
        private void NewPage()
        {
            _g?.Dispose();
            PdfPage page = _doc.AddPage();
            page.Size = PdfSharp.PageSize.A4;
            _pages.Add(page);
            _g = XGraphics.FromPdfPage(page);
            _y = _frame.DrawHeader(_g, page, Margin, _pages.Count == 1);
        }

        private XGraphics G => _g!;

        public void Gap(double h) => _y += h;

        /// <summary>
        /// Checks each wrapped line against the bottom on its own, so one paragraph can continue
        /// onto the next page.
        /// </summary>
        public void Text(string text, XFont font, XColor color)
        {
            foreach (string line in Wrap(text, font, Width))
            {
                double h = font.GetHeight() + 1;
                if (_y + h > Bottom)
                {
                    NewPage();
                }

                G.DrawString(line, font, new XSolidBrush(color), new XRect(Margin, _y, Width, h), XStringFormats.TopLeft);
                _y += h;
            }
        }

        public void Note(string text) => Text(text, Small, Muted);

        /// <summary>
        /// Adds 10 points of space, then starts a new page if less than Margin remains. This keeps
        /// a heading from sitting at the foot of a page with nothing under it.
        /// </summary>
        public void Heading(string text)
        {
            _y += 10;
            if (_y + Margin > Bottom)
            {
                NewPage();
            }

            Text(text, HeadingFont, _frame.Accent);
            // The accent-coloured title is underlined by a thin rule just below it, with 5 points
            // before what follows.
            G.DrawLine(new XPen(Rule, 0.8), Margin, _y + 1, Margin + Width, _y + 1);
            _y += 5;
        }

        /// <summary>
        /// Each cell is wrapped to its column width minus 3 points of padding on each side. The row
        /// is as tall as its tallest cell plus 4 points. A row is moved to a new page whole, never
        /// split. widths needs at least as many entries as cells.
        /// </summary>
        public void Row(string[] cells, double[] widths, XFont font, XColor[]? colors, bool fill = false, int right = -1)
        {
            var lines = cells.Select((c, i) => Wrap(c ?? "", font, widths[i] - 6)).ToList();
            double lh = font.GetHeight() + 1;
            double h = lines.Max(l => l.Count) * lh + 4;
            if (_y + h > Bottom)
            {
                NewPage();
            }

            if (fill)
            {
                G.DrawRectangle(new XSolidBrush(HeadFill), Margin, _y, Width, h);
            }

            double x = Margin;
            for (int i = 0; i < cells.Length; i++)
            {
                // A short colors array repeats its last entry, so two colors for four cells give
                // muted, black, black, black.
                var brush = new XSolidBrush(colors == null ? XColors.Black : colors[Math.Min(i, colors.Length - 1)]);
                double y = _y + 2;
                foreach (string line in lines[i])
                {
                    var r = new XRect(x + 3, y, widths[i] - 6, lh);
                    // Every column from index right onward is right-aligned. The default -1 aligns
                    // all columns left.
                    G.DrawString(line, font, brush, r, right >= 0 && i >= right ? XStringFormats.TopRight : XStringFormats.TopLeft);
                    y += lh;
                }

                x += widths[i];
            }

            _y += h;
            // A thin rule under each row separates it from the next.
            G.DrawLine(new XPen(Rule, 0.4), Margin, _y, Margin + Width, _y);
        }

        public void Finish()
        {
            _g?.Dispose();
            _g = null;
            _frame.DrawFooters(_pages, Margin);
        }

        /// <summary>
        /// Wrap text to a width by measuring it, breaking long words that on their own are wider than the line.
        /// </summary>
        private List<string> Wrap(string text, XFont font, double width)
        {
            var lines = new List<string>();
            // Carriage returns are dropped and each newline starts a new paragraph. Every
            // paragraph adds at least one line, even an empty one, so blank lines keep their
            // height.
            foreach (string paragraph in text.Replace("\r", "").Split('\n'))
            {
                string line = "";
                // Splits on single spaces, so runs of spaces give empty words that add spaces to
                // the line.
                foreach (string raw in paragraph.Split(' '))
                {
                    string word = raw;
                    // A word wider than the line is cut up. Any partial line is flushed first,
                    // then the longest prefix that fits goes on its own line, and the loop
                    // continues with the rest. A single character is never cut, even if it is too
                    // wide.
                    while (G.MeasureString(word, font).Width > width && word.Length > 1)
                    {
                        if (line.Length > 0)
                        {
                            lines.Add(line);
                            line = "";
                        }

                        // Starts one character short and shrinks the cut until the piece fits,
                        // stopping at one character.
                        int cut = word.Length - 1;
                        while (cut > 1 && G.MeasureString(word[..cut], font).Width > width)
                        {
                            cut--;
                        }

                        lines.Add(word[..cut]);
                        word = word[cut..];
                    }

                    string candidate = line.Length == 0 ? word : line + " " + word;
                    // A word that would overflow moves to a new line. The first word on an empty
                    // line is always accepted.
                    if (G.MeasureString(candidate, font).Width > width && line.Length > 0)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }

                // Adds the paragraph's last line, which the loop has not flushed yet.
                lines.Add(line);
            }

            return lines;
        }
    }
}
