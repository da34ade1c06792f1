using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using Studio.Core.Storage;
using Studio.Core.Transcripts;
using Studio.Formats.Reporting;

namespace Studio.Formats.Transcripts;

/// <summary>
/// The transcript reports: the designation report a lawyer files, built from the same spreadsheet and
/// the same branded PDF frame the rest of Studio uses, the exhibit index that cross-references every
/// mention to its page:line and a linked production document, and the annotated transcript a reviewer
/// works from — the testimony page by page in monospace with the marks, the notes and the issue codes
/// printed alongside at the line they were made on.
/// </summary>
public static class TranscriptReports
{
    /// <summary>
    /// Runs once before any member of the class is used, so the fonts are set up before the first
    /// XFont is built.
    /// </summary>
    static TranscriptReports() => PdfReportFrame.UseWindowsFonts();

    /// <summary>
    /// The designation rows for one transcript, each row kept beside the type it was made under so
    /// the PDF can give the type column the colour of its type. Split out so the xlsx and the PDF
    /// agree on what a row is.
    /// </summary>
    private static List<ReportRow> DesignationRows(
        Project project, long transcriptId, DesignationReportOptions o,
        out DesignationSet set, out IReadOnlyList<TranscriptLine> lines)
    {
        var store = project.Transcripts;
        lines = store.Lines(transcriptId);
        lines.ToDictionary(l => l.At);
        var timing = new LineTiming(lines);
        // Also taken as a local copy, since RulingFor can't read the out parameter set.
        var local = set = store.DesignationSet(transcriptId);
        // Out parameters can't be captured by a local function or lambda, so this copy and the one
        // beside the designation set below are what the helpers use.
        var lineList = lines;
        var rows = new List<ReportRow>();

        var exhibits = o.Columns.Contains(DesignationColumn.Exhibits)
            ? store.ExhibitCatalog(transcriptId, lines) : Array.Empty<ExhibitEntry>();

        // The exhibits a line marks, named — the same mentions the exhibit index cross-references.
        string ExhibitsFor(LineRange? range)
        {
            // A key row always has a range, but an answer row may not, and it then shows no
            // exhibits.
            if (range == null) return "";
            // A linked exhibit shows its production document id when it has a DocumentId, and
            // otherwise only the file name of its path.
            return string.Join("; ", exhibits
                .Where(e => e.Mentions.Any(m => range.Value.Contains(m.At)))
                .Select(e => e.Link != null && e.Link.IsLinked
                    ? $"{e.Name} ({(e.Link.DocumentId is { } ? e.Link.DocId : Path.GetFileName(e.Link.FilePath))})"
                    : e.Name));
        }

        // The testimony a designation covers, line by line with each line's page:line — what the
        // trial team actually reviews.
        string TestimonyOf(LineRange? range)
        {
            if (range is not { } r) return "";
            // Walks forward from the first line of the range and stops at the first line past
            // r.To, or at the end of the transcript.
            var start = timing.IndexOf(r.From);
            var lines = new List<string>();
            for (var i = start; i < lineList.Count && lineList[i].At <= r.To; i++)
                lines.Add($"{lineList[i].Page}:{lineList[i].Line}  {lineList[i].Flat.Trim()}");
            return string.Join("\n", lines);
        }

        // One cell per chosen column — in the chosen order — from the same reference, basis, ruling
        // and note every line of this report passes through, so no caller can fill a column in the
        // wrong order or forget one.
        string[] Cells(string reference, DesignationType type, DesignationKind kind, LineRange? range,
                       string answers, string basis, string ruling, string note)
        {
            // The indices of the lines the range covers. The Lines column counts them and the
            // Duration column sums their time, so the two always describe the same lines.
            var set2 = new HashSet<int>();
            if (range != null) timing.AddRange(range.Value, set2);
            return o.Columns.Select(c => c switch
            {
                DesignationColumn.Ref => reference,
                DesignationColumn.Type => type?.Name ?? "",
                DesignationColumn.Party => type?.Party ?? "",
                DesignationColumn.Kind => kind switch
                {
                    DesignationKind.Counter => "Counter",
                    DesignationKind.Objection => "Objection",
                    _ => "Designation",
                },
                DesignationColumn.Range => range?.ToString() ?? "(all)",
                DesignationColumn.From => range?.From.ToString() ?? "",
                DesignationColumn.To => range?.To.ToString() ?? "",
                DesignationColumn.Lines => range == null ? "" : set2.Count.ToString(CultureInfo.InvariantCulture),
                DesignationColumn.Duration
                    => timing.Synced && range != null && timing.Duration(set2) is var ms && ms > 0
                    ? LineTiming.Format(ms) : "",
                DesignationColumn.Testimony => TestimonyOf(range),
                DesignationColumn.RespondsTo => answers,
                DesignationColumn.Basis => basis,
                DesignationColumn.Ruling => ruling,
                DesignationColumn.Note => note,
                DesignationColumn.Exhibits => ExhibitsFor(range),
                _ => "",
            }).ToArray();
        }

        // The ruling a raised point drew, named, or "Pending" while there is none.
        string RulingFor(DesignationResponse a)
        {
            // A point with no ruling yet reads "Pending", never blank.
            var r = local.RulingOn(a.Id);
            return r == null ? "Pending" : DesignationRuling.Describe(r.Outcome);
        }

        var n = 0;
        foreach (var d in set.Designations)
        {
            // Designations whose type is filtered out are skipped before they are counted, so the
            // numbers run 1, 2, 3 with no gaps.
            if (o.TypeIds is { } ids && !ids.Contains(d.TypeId)) continue;
            var reference = (++n).ToString(CultureInfo.InvariantCulture);
            var answers = set.ResponsesTo(d.Id).ToList();
            var objections = answers.Where(a => a.Kind == DesignationKind.Objection).ToList();
            // An objection with no basis is listed as "Objection". Distinct folds repeats
            // together, so two objections on the same basis print it once.
            var bases = string.Join("; ", objections.Select(a => a.Basis.Length > 0 ? a.Basis : "Objection").Distinct());
            var rulings = string.Join("; ", objections.Select(RulingFor).Distinct());
            // The key rows stand alone; the answer rows beneath them, numbered beneath their key,
            // carry each party's own view. Without the answer rows, the objections' bases and
            // rulings are gathered onto the key row.
            rows.Add(new(Cells($"{n}", set.Type(d.TypeId), DesignationKind.Designation,
                d.Range, "", o.IncludeAnswers ? "" : bases, o.IncludeAnswers ? "" : rulings, d.Note),
                set.Type(d.TypeId), false));
            // Answer rows are numbered under their key as "n.m", for example 3.1 and 3.2 under
            // designation 3, and m starts again at each key.
            if (o.IncludeAnswers)
            {
                var m = 0;
                foreach (var a in answers)
                {
                    // This row also names the lines a ruling cut out, which the gathered key row
                    // does not.
                    var ruling = set.RulingOn(a.Id);
                    rows.Add(new(Cells($"{n}.{++m}", set.Type(a.TypeId), a.Kind, a.Range,
                        $"No. {n} ({d.Range})", a.Kind == DesignationKind.Objection
                            ? (a.Basis.Length > 0 ? a.Basis : "Objection") : "",
                        a.Kind != DesignationKind.Objection ? "" : ruling == null ? "Pending"
                            : DesignationRuling.Describe(ruling.Outcome)
                              + (ruling.Excluded is { } e ? $": {e} out" : ""),
                        a.Note), set.Type(a.TypeId), true));
                }
            }
        }
        return rows;
    }

    private sealed record ReportRow(string[] Cells, DesignationType Type, bool Answer);

    /// <summary>The grand totals, as the lines a report closes or opens with.</summary>
    private static List<string> TotalLines(DesignationSet set, IReadOnlyList<TranscriptLine> lines)
    {
        // Totals over every designation in the set, so they ignore the type filter that the rows
        // follow.
        var (by, designated, played, designatedMs, playedMs) = set.Totals(lines);
        var totals = new List<string>();
        // Types with no items are left out. Objection types have no line count or duration, since
        // they play no testimony.
        foreach (var t in by.Where(t => t.Items > 0))
            totals.Add($"{t.Type.Name}: {t.Items:N0} item{(t.Items == 1 ? "" : "s")}" +
                (t.Type.Kind == DesignationKind.Objection ? "" : $", {t.Lines:N0} lines") +
                (t.DurationMs is > 0 and var m && t.Type.Kind != DesignationKind.Objection
                    ? ", " + LineTiming.Format(m) : ""));
        // "After rulings" counts the lines still played once objections are ruled on.
        totals.Add($"All designated lines: {designated:N0}" +
            (designatedMs is > 0 ? $" ({LineTiming.Format(designatedMs.Value)})" : "") +
            $". After rulings: {played:N0}" +
            (playedMs is > 0 ? $" ({LineTiming.Format(playedMs.Value)})" : "") + ".");
        return totals;
    }

    // ---- designation report ------------------------------------------------------------------------

    /// <summary>
    /// Export the designation report by the path's extension: an .xlsx is the chosen columns, with
    /// the totals on a sheet of their own; anything else — the printed form — is a PDF whose type
    /// column takes the colour of its designation type, the columns sharing the width of the page.
    /// Returns the rows it carried.
    /// </summary>
    public static int DesignationReport(Project project, long transcriptId, string path,
        DesignationReportOptions? options = null, Studio.Core.Reporting.ReportBranding? branding = null)
    {
        var o = options ?? new DesignationReportOptions();
        var transcript = project.Transcripts.Get(transcriptId)
            ?? throw new InvalidOperationException("That transcript is no longer in the workspace.");
        var rows = DesignationRows(project, transcriptId, o, out var set, out var lines);
        var context = Studio.Core.Reporting.ReportContext.For(o.Name + ": " + transcript.Title, project);
        branding ??= Studio.Core.Reporting.WorkspaceBranding.Resolve(project);
        // The spreadsheet returns here, and only other extensions go on to build the PDF.
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var xlsx = new ExcelWriter(path, "Designations");
            xlsx.Brand(branding, context);
            xlsx.WriteHeader(o.Columns.Select(DesignationReportOptions.Header));
            foreach (var r in rows) xlsx.Write(r.Cells);
            if (o.IncludeTotals)
            {
                xlsx.AddSheet("Totals");
                xlsx.WriteHeader("Total");
                foreach (var line in TotalLines(set, lines)) xlsx.Write(line);
            }
            return rows.Count;
        }

        using var pdf = new PdfReportWriter(branding, context, landscape: o.Landscape);
        pdf.Text(
            $"Deponent: {transcript.Deponent}" +
            (transcript.TakenOn.Length > 0 ? "   Taken: " + LongDate(transcript.TakenOn) : "") +
            (transcript.Volume.Length > 0 ? "   Volume: " + transcript.Volume : ""));
        if (o.IncludeTotals)
        {
            // The totals are printed above the table, not after it.
            pdf.Gap(4); foreach (var line in TotalLines(set, lines)) pdf.Note(line);
        }
        pdf.Gap(8);

        // The columns share the width by what they read — the testimony and the notes take the
        // longest, the numbers the least.
        var widths = o.Columns.Select(c => c switch
        {
            DesignationColumn.Testimony => 5.0,
            DesignationColumn.Note => 2.0,
            DesignationColumn.Exhibits or DesignationColumn.Basis => 1.6,
            DesignationColumn.RespondsTo => 1.4,
            DesignationColumn.Ruling or DesignationColumn.Type => 1.3,
            DesignationColumn.Range => 1.2,
            DesignationColumn.Ref or DesignationColumn.Lines or DesignationColumn.Duration => 0.6,
            _ => 0.9,
        }).ToList();
        var total = widths.Sum();
        // Each weight is scaled so the columns fill the page exactly. With Ref, Range and
        // Testimony chosen, the total is 0.6 + 1.2 + 5.0 = 6.8, and Testimony gets 5/6.8, about
        // 74% of the width.
        var columns = widths.Select(w => w / total * pdf.Width).ToList();
        var typeColumn = o.Columns.ToList().IndexOf(DesignationColumn.Type);
        pdf.Row(o.Columns.Select(DesignationReportOptions.Header).ToList(), columns, header: true);
        foreach (var r in rows)
        {
            // The type column takes the colour of its designation type, so the report is read by
            // the colour of the thing; the other cells of a counter or objection row take the grey
            // of an answer against the key.
            List<XColor>? colours = null;
            // The row keeps its default colours when the Type column isn't chosen, the row has no
            // type, or the type's colour doesn't parse.
            if (typeColumn >= 0 && r.Type is { } type
                && Studio.Core.Reporting.ReportBranding.ParseColor(type.Color) is var (tr, tg, tb))
                colours = o.Columns.Select((_, i) => i == typeColumn
                        ? XColor.FromArgb(tr, tg, tb)
                        : r.Answer ? XColor.FromArgb(68, 68, 68) : XColors.Black)
                    .ToList();
            // No row is cut short.
            pdf.Row(r.Cells, columns, header: false, colors: colours);
        }
        // The table header is still printed above this note.
        if (rows.Count == 0) pdf.Note("No designations yet.");
        pdf.Save(path);
        return rows.Count;
    }

    // ---- exhibit index -----------------------------------------------------------------------------

    private sealed record IndexRow(string Name, string Description, string Bates,
                                   string FirstMarked, int Mentions, string Places, string LinkedTo);

    private static List<IndexRow> ExhibitRows(Project project, long transcriptId)
        => project.Transcripts.ExhibitCatalog(transcriptId, null).Select(e => new IndexRow(
            e.Name, e.Description, e.Bates, e.FirstMarked?.ToString() ?? "", e.Mentions.Count,
            e.References(),
            e.Link is { IsLinked: true } f
                ? f.DocumentId is { } ? f.DocId : Path.GetFileName(f.FilePath) : "")).ToList();

    /// <summary>
    /// Export the exhibit index by the path's extension — a spreadsheet, or a PDF with the exhibit
    /// name, the description, the Bates and where it was first marked, its every page:line and the
    /// production document it is linked to. Returns the exhibits it carried.
    /// </summary>
    public static int ExhibitIndex(Project project, long transcriptId, string path,
        Studio.Core.Reporting.ReportBranding? branding = null)
    {
        var transcript = project.Transcripts.Get(transcriptId)
            ?? throw new InvalidOperationException("That transcript is no longer in the workspace.");
        var rows = ExhibitRows(project, transcriptId);
        var context = Studio.Core.Reporting.ReportContext.For("Exhibit index: " + transcript.Title, project);
        branding ??= Studio.Core.Reporting.WorkspaceBranding.Resolve(project);
        if (Path.GetExtension(path).Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            using var xlsx = new ExcelWriter(path, "Exhibits");
            xlsx.Brand(branding, context);
            xlsx.WriteHeader("Exhibit", "Description", "Bates", "First marked", "Mentions",
                "Every page:line", "Linked to");
            foreach (var r in rows)
                xlsx.Write(r.Name, r.Description, r.Bates, r.FirstMarked,
                    r.Mentions.ToString(CultureInfo.InvariantCulture), r.Places, r.LinkedTo);
            return rows.Count;
        }

        using var pdf = new PdfReportWriter(branding, context, landscape: true);
        pdf.Text($"Deponent: {transcript.Deponent}" +
            (transcript.TakenOn.Length > 0 ? "   Taken: " + LongDate(transcript.TakenOn) : "") +
            (transcript.Volume.Length > 0 ? "   Volume: " + transcript.Volume : ""));
        // Counts exhibits with a linked document, since LinkedTo is empty only when unlinked.
        pdf.Note($"{rows.Count:N0} exhibit{(rows.Count == 1 ? "" : "s")}; " +
            $"{rows.Count(r => r.LinkedTo.Length > 0):N0} linked.");
        pdf.Gap(6);
        var width = pdf.Width;
        // The six fractions add up to 1.00 of the page. The PDF has no Bates column, so the Bates
        // goes under the description in the same cell.
        double[] columns = [width * 0.12, width * 0.27, width * 0.09, width * 0.07, width * 0.31, width * 0.14];
        pdf.Row(new[] { "Exhibit", "Description", "First marked", "Mentions", "Every page:line", "Linked to" },
            columns, header: true);
        foreach (var r in rows)
            pdf.Row(new[]
            {
                r.Name,
                r.Bates.Length > 0 ? r.Description + (r.Description.Length > 0 ? "\n" : "") + "Bates " + r.Bates : r.Description,
                r.FirstMarked, r.Mentions.ToString(CultureInfo.InvariantCulture), r.Places,
                r.LinkedTo.Length > 0 ? r.LinkedTo : "(not linked)",
            }, columns);
        if (rows.Count == 0) pdf.Note("No exhibits are mentioned in this transcript.");
        pdf.Save(path);
        return rows.Count;
    }

    // ---- annotated transcript ----------------------------------------------------------------------

    /// <summary>
    /// The testimony page by page in monospace — the original line layout, so a citation still
    /// means the same line on paper — with the highlights shaded behind the text, the designations
    /// played marked beside each line, and a numbered note column at the right holding the
    /// reviewer's notes with their issue tags, on the page they fall on. Returns the number of
    /// transcript pages written.
    /// </summary>
    public static int AnnotatedTranscript(Project project, long transcriptId, string path,
        AnnotatedTranscriptOptions? options = null,
        Studio.Core.Reporting.ReportBranding? branding = null)
    {
        var o = options ?? new AnnotatedTranscriptOptions();
        var store = project.Transcripts;
        var transcript = store.Get(transcriptId)
            ?? throw new InvalidOperationException("That transcript is no longer in the workspace.");
        var document = store.Lines(transcriptId);
        var set = store.DesignationSet(transcriptId);
        var notes = o.Notes || o.Highlights
            ? store.Notes(transcriptId).Where(n => n.Kind switch
            {
                TranscriptNoteKind.Note => o.Notes,
                TranscriptNoteKind.Highlight => o.Highlights,
                _ => false,
            }).ToList() : [];
        var issues = store.Issues().ToDictionary(i => i.Id);
        var links = o.ExhibitLinks
            ? store.ResolvedLinks(transcriptId, store.Mentions(transcriptId, null)).Where(l => l.IsLinked).ToList() : [];
        // The ranges played and the ranges cut out, against which each line is marked.
        var played = o.Designations ? set.PlayedRanges().ToList() : [];
        // With designations off, no line is marked as played or cut.
        var cut = o.Designations ? set.ExcludedRanges().ToList() : [];
        // The objections, each at its own range or else at the range of the designation it answers,
        // so a reviewer reads the objection beside the testimony it goes to.
        var responses = o.Designations
            ? set.Responses.Where(r => r.Kind == DesignationKind.Objection)
                .Select(r => (r, r.Range ?? set.Designations
                    .FirstOrDefault(d => d.Id == r.DesignationId)?.Range)).Where(x => x.Item2 != null).ToList()
            : [];

        branding ??= Studio.Core.Reporting.WorkspaceBranding.Resolve(project);
        var frame = new Studio.Formats.Reporting.PdfReportFrame(
            branding, Studio.Core.Reporting.ReportContext.For("Annotated transcript: " + transcript.Title, project));
        var document_ = new PdfDocument();
        frame.SetInfo(document_);
        var pages = new List<PdfPage>();
        var font = new XFont("Courier New", 9.5);
        var small = new XFont("Arial", 7);
        var tiny = new XFont("Arial", 7, XFontStyleEx.Bold);
        var bold = new XFont("Arial", 8, XFontStyleEx.Bold);
        var noteNo = 0;
        var pageNo = 0;
        // The key of the designation types rides above the first page only, its swatches in each
        // type's colour — only the types that are played or answered somewhere are listed.
        var keyMarked = false;

        // Pages are written in page-number order, whatever order the store returns lines in.
        foreach (var byPage in document.GroupBy(l => l.Page).OrderBy(g => g.Key))
        {
            var lines = byPage.OrderBy(l => l.Line).ToList();
            // The page's span runs from its lowest to its highest line number.
            var pageSpan = new LineRange(lines[0].At, lines[^1].At);
            // Only played ranges, notes and exhibit links make a page count as marked. An
            // objection or a cut alone does not keep the page when only marked pages are printed.
            var any = played.Any(p => p.Range.Overlaps(pageSpan))
                || notes.Any(n => n.Range.Overlaps(pageSpan))
                || links.Any(l => l.At.Page == byPage.Key);
            if (o.MarkedPagesOnly && !any) continue;

            var page = document_.AddPage();
            page.Size = PdfSharp.PageSize.Letter;
            pages.Add(page);
            using var g = XGraphics.FromPdfPage(page);
            // The header is drawn each time, and its last argument is true only on the first page
            // written. It returns the y where the body may begin.
            double y = frame.DrawHeader(g, page, 40, pages.Count == 1);
            // Set on the first page actually written, which need not be page 1 when unmarked pages
            // are skipped.
            if (!keyMarked)
            {
                keyMarked = true;
                double kx = 40;
                var keyTypes = set.Types.Where(t => played.Any(p => p.TypeId == t.Id)
                    || set.Responses.Any(r => r.TypeId == t.Id)).ToList();
                foreach (var t in keyTypes)
                {
                    g.DrawRectangle(new XSolidBrush(Hex(t.Color)), kx, y + 1, 10, 8);
                    g.DrawString(t.Name, small, XBrushes.Black, new XRect(kx + 13, y, 120, 10), XStringFormats.TopLeft);
                    kx += 13 + g.MeasureString(t.Name, small).Width + 14;
                }
                if (keyTypes.Count > 0) y += 16;
            }
            double left = 66, text = left + 26, width = 330, notesLeft = text + width + 14;
            double noteWidth = page.Width.Point - 40 - notesLeft;
            const double line = 14.2;

            g.DrawString($"Page {byPage.Key}", bold, new XSolidBrush(frame.Accent),
                new XRect(left, y, width + 26, 12), XStringFormats.TopRight);
            y += 16;
            // The frame is sized for the full page length even when some lines are missing. With
            // 25 lines at 14.2 points, it is 355 + 8 = 363 points tall.
            double top = y, bottom = top + Math.Max(transcript.LinesPerPage, lines[^1].Line) * line + 8;
            g.DrawRectangle(new XPen(XColor.FromArgb(217, 221, 227), 0.6), left - 4, top - 4, width + 26 + 8, bottom - top);

            var noteY = top;
            foreach (var lnRaw in lines)
            {
                var ln = lnRaw;
                // Placed by the line's own number, not its place in the list, so a missing number
                // leaves a blank row and each line keeps its position on the page.
                double ly = top + (ln.Line - 1) * line;
                // Shaded behind the line, in the note's colour.
                foreach (var n in notes.Where(n => n.Range.Contains(ln.At)))
                    g.DrawRectangle(new XSolidBrush(Hex(n.Color, 110)), text - 2, ly - 1, width, line);
                bool cutOut = cut.Any(r => r.Contains(ln.At));
                // A bar per designation type played over this line, beside its number.
                int r0 = 0;
                // Bars stack leftward from the number, 5 points apart, in the order of set.Types,
                // one for each type played over the line.
                foreach (var t in set.Types)
                    if (played.Any(p => p.TypeId == t.Id && p.Range.Contains(ln.At)))
                    { g.DrawRectangle(new XSolidBrush(Hex(t.Color)), left - 20 + r0 * 5, ly - 1, 3.5, line); r0++; }
                if (responses.Any(r => r.Item2!.Value.Contains(ln.At)))
                    g.DrawString("x", tiny, new XSolidBrush(Hex("#B42346")),
                        new XRect(left - 30, ly + 1, 8, 10), XStringFormats.TopLeft);
                g.DrawString(ln.Line.ToString(CultureInfo.InvariantCulture), font,
                    new XSolidBrush(XColor.FromArgb(136, 136, 136)), new XRect(left, ly, 20, line), XStringFormats.TopRight);
                // Cut to 64 characters. The strike-through and underlines below are measured
                // against this cut text, not the full line.
                string text0 = ln.Flat.Length > 64 ? ln.Flat[..64] : ln.Flat;
                g.DrawString(text0, font, cutOut ? new XSolidBrush(XColor.FromArgb(153, 153, 153)) : XBrushes.Black,
                    new XRect(text, ly, width, line), XStringFormats.TopLeft);
                // The font is monospace, so a character's column times this width gives its x. At
                // a width of 5.7 points, column 10 starts 57 points in.
                double cw = g.MeasureString("M", font).Width;
                if (cutOut) g.DrawLine(new XPen(XColor.FromArgb(180, 35, 70), 0.6),
                    text, ly + line / 2, text + text0.TrimEnd().Length * cw, ly + line / 2);
                // The exhibit mentions on this line, underlined at their columns.
                foreach (var l in links.Where(l => l.At == ln.At && l.Column < text0.Length))
                {
                    double x = text + l.Column * cw;
                    // The underline stops at the end of the cut text even if the mention runs past
                    // it.
                    int len = Math.Min(l.Length, text0.Length - l.Column);
                    g.DrawLine(new XPen(Hex("#0F5257"), 0.8), x, ly + line - 3, x + len * cw, ly + line - 3);
                    if (l.DocId.Length > 0)
                        g.DrawString(l.DocId, small, new XSolidBrush(Hex("#0F5257")),
                            new XRect(x, ly + line - 3.5, 200, 8), XStringFormats.TopLeft);
                }
                // The notes starting here, numbered at the line and printed beside it.
                foreach (var n in notes.Where(n => !n.IsHighlight && n.Range.From == ln.At))
                {
                    // Note numbers run on across pages, not from 1 on each page.
                    noteNo++;
                    g.DrawString(noteNo.ToString(CultureInfo.InvariantCulture), tiny,
                        new XSolidBrush(frame.Accent), new XRect(text + width - 10, ly, 10, 10), XStringFormats.TopRight);
                    // Issue ids with no matching issue are left out instead of failing.
                    string any2 = string.Join(", ", n.IssueIds.Where(issues.ContainsKey).Select(i => issues[i].Name));
                    string entry = $"{noteNo}. {n.Range}: {n.Text}" + (any2.Length > 0 ? " [" + any2 + "]" : "");
                    // A note starts at its own line, or below the last note if that one ran
                    // further down, so long notes push later ones down the column.
                    noteY = Math.Max(noteY, ly);
                    foreach (var wrapped in Wrap(g, entry, small, noteWidth))
                    {
                        g.DrawString(wrapped, small, XBrushes.Black, new XRect(notesLeft, noteY, noteWidth, 9), XStringFormats.TopLeft);
                        noteY += 8.5;
                    }
                    noteY += 3;
                }
            }
            pageNo++;
        }
        // When every page was skipped, or the transcript has no lines, one page with the header
        // and a message is still written, so the file is never empty.
        if (pages.Count == 0)
        {
            var page = document_.AddPage();
            page.Size = PdfSharp.PageSize.Letter;
            pages.Add(page);
            using var g = XGraphics.FromPdfPage(page);
            double y = frame.DrawHeader(g, page, 40, true);
            g.DrawString("Nothing is marked on this transcript yet.", small, XBrushes.Gray,
                new XRect(40, y, 400, 12), XStringFormats.TopLeft);
        }
        frame.DrawFooters(pages, 40);
        document_.Save(path);
        // Counts only transcript pages, so the placeholder page above counts as zero.
        return pageNo;
    }

    private static IEnumerable<string> Wrap(XGraphics g, string text, XFont font, double width)
    {
        var line = "";
        foreach (var word in text.Split(' '))
        {
            var test = line.Length == 0 ? word : line + " " + word;
            // A word is only moved to a new line when the current line already holds something. A
            // single word wider than the column stays whole on its own line.
            if (g.MeasureString(test, font).Width > width && line.Length > 0)
            {
                yield return line;
                line = word;
            }
            else line = test;
        }
        if (line.Length > 0) yield return line;
    }

    /// <summary>The transcript's ISO date as a report reads it, or that date unchanged.</summary>
    private static string LongDate(string date) =>
        DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("MMMM d, yyyy", CultureInfo.GetCultureInfo("en-US")) : date;

    /// <summary>
    /// A colour that doesn't parse comes out mid grey (136, 136, 136) at the requested alpha, so a
    /// bad type colour still draws.
    /// </summary>
    internal static XColor Hex(string hex, byte alpha = 255)
        => Studio.Core.Reporting.ReportBranding.ParseColor(hex) is var (r, g, b)
            ? XColor.FromArgb(alpha, r, g, b) : XColor.FromArgb(alpha, 136, 136, 136);
}
