/*
 * Draws transcript pages as one WPF element and maps mouse points back to a page line and
 * character column. Each page's vertical layout comes from Grid, which wraps every line's text
 * rows with Shown and stacks them. Measuring, DrawPage, LineTop and HitTest all rebuild that grid
 * from the same State, so drawing and hit testing agree without any cached layout. In condensed
 * mode pages sit two to a row at 0.6 scale, and Origin supplies each slot's offset for both
 * drawing and hit testing. Within a line, fills and marks are drawn before the text, and
 * underlines and the note dot after it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Studio.Core.Transcripts;

namespace Studio.App;

/// <summary>
/// The printed page, drawn in process. One <see cref="FrameworkElement"/> is the whole
/// transcript surface: every line, every mark, and every click that lands on the paper
/// already knows which line it landed on, because there is nothing between the mouse and
/// the model.
/// </summary>
internal sealed class TranscriptPageCanvas : FrameworkElement
{
    // ── page geometry (points, the printed page's own units) ─────────────────────────────
    public const double Row = 16, Header = 46, Footer = 40, Lanes = 26, NumberWidth = 22, ClockWidth = 60;
    public const double RightPad = 30, Columns = 80;
    const double FontSize = 13.5, Gap = 14, ShadowDepth = 3;
    /// <summary>
    /// Every line takes at least two rows, even when its text fits on one, which gives the page its
    /// double-spaced look.
    /// </summary>
    const int RowsPerLine = 2;
    /// <summary>
    /// Freezing makes a brush or pen immutable, which is what lets these be shared static instances
    /// across every canvas.
    /// </summary>
    static T Frozen<T>(T f) where T : Freezable { f.Freeze(); return f; }

    static readonly Typeface Mono = new(new FontFamily("Courier New, Consolas"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);
    static readonly Typeface MonoBold = new(new FontFamily("Courier New, Consolas"), FontStyles.Normal,
        FontWeights.Bold, FontStretches.Normal);
    static readonly Typeface Sans = new(new FontFamily("Segoe UI"), FontStyles.Normal,
        FontWeights.Normal, FontStretches.Normal);
    static readonly Brush Paper = Brushes.White, Shadow = Frozen(new SolidColorBrush(Color.FromArgb(34, 16, 24, 36)));
    static readonly Pen PaperEdge = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0xCF, 0xD3, 0xD9)), 1));
    static readonly Pen Rule = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x9A, 0xA1, 0xAA)), 0.8));
    static readonly Brush Ink = Frozen(new SolidColorBrush(Color.FromRgb(0x14, 0x18, 0x1F))),
        Gray = Frozen(new SolidColorBrush(Color.FromRgb(0x6B, 0x74, 0x80))),
        StruckInk = Frozen(new SolidColorBrush(Color.FromRgb(0x9A, 0xA1, 0xAA)));
    static readonly Brush SelectionFill = Frozen(new SolidColorBrush(Color.FromArgb(0x55, 0x7F, 0xB3, 0xB6)));
    static readonly Pen SelectionEdge = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x0F, 0x52, 0x57)), 1.2));
    static readonly Brush HitFill = Frozen(new SolidColorBrush(Color.FromArgb(0x70, 0xE0, 0xA1, 0x00)));
    static readonly Brush CurrentFill = Frozen(new SolidColorBrush(Color.FromArgb(0x38, 0x0F, 0x52, 0x57)));
    static readonly Pen MentionPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0xC8, 0x90, 0x00)), 1) { DashStyle = DashStyles.Dash });
    static readonly Brush ChipFill = Frozen(new SolidColorBrush(Color.FromRgb(0xDD, 0xEC, 0xED)));
    static readonly Pen ChipEdge = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x7F, 0xB3, 0xB6)), 0.8));
    static readonly Brush ChipInk = Frozen(new SolidColorBrush(Color.FromRgb(0x0F, 0x52, 0x57)));
    static readonly Pen BatesPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(0x0F, 0x52, 0x57)), 1) { DashStyle = DashStyles.Dot });
    static readonly Brush NoteMark = Frozen(new SolidColorBrush(Color.FromRgb(0xE0, 0xA1, 0x00)));
    static readonly Pen StrikePen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(0xB0, 0xB4, 0x23, 0x46)), 1));
    static readonly Brush ObjectionInk = Frozen(new SolidColorBrush(Color.FromRgb(0xB4, 0x23, 0x46)));

    /// <summary>
    /// Measured once, lazily: ten 'M's divided by ten, at one pixel per dip, so the monospace
    /// advance does not depend on the element's DPI. Every column position on the page is a
    /// multiple of this width.
    /// </summary>
    static double? _charWidth;
    public static double CharWidth => _charWidth ??= new FormattedText(new string('M', 10), CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, Mono, FontSize, Brushes.Black, 1).WidthIncludingTrailingWhitespace / 10;

    /// <summary>
    /// Per-canvas cache keyed by the hex string followed by the decimal alpha, for example
    /// "#E0A100" plus 144 gives "#E0A100144".
    /// </summary>
    readonly Dictionary<string, Brush> _brushes = [];

    public TranscriptPageCanvas(TranscriptViewState state, int[] pages, bool condensed)
    {
        State = state; PagesShown = pages; Condensed = condensed;
        SnapsToDevicePixels = true;
        Cursor = Cursors.IBeam;
    }

    public TranscriptViewState State { get; }
    public int[] PagesShown { get; }
    public bool Condensed { get; }
    public double Scale => Condensed ? 0.6 : 1;

    /// <summary>
    /// The clock column is shown only when it is switched on, the page is not condensed, and the
    /// transcript carries clock values.
    /// </summary>
    bool Clocks => State.ShowClock && !Condensed && State.HasClocks;
    /// <summary>
    /// With clocks off this is 26 + 8 + 22 = 56, so RuleLeft is 66 and TextLeft is 80; with clocks
    /// on it becomes 108, 118 and 132.
    /// </summary>
    double NumbersRight => Lanes + (Clocks ? ClockWidth : 8) + NumberWidth;
    double RuleLeft => NumbersRight + 10;
    public double TextLeft => RuleLeft + Gap;
    static double TextWidth => Columns * CharWidth;
    double RuleRight => TextLeft + TextWidth + 10;
    public double PageWidth => RuleRight + RightPad;

    /// <summary>
    /// A page gets at least LinesPerPage lines, or more if its text has a higher line number. For
    /// example, with 25 lines per page and keys up to 27, the result is 27.
    /// </summary>
    int LinesOn(int page) => Math.Max(State.LinesPerPage,
        State.Pages.TryGetValue(page, out var l) && l.Count > 0 ? l.Keys.Max() : 0);

    // One line's text flows down into continuation rows — word-wrapped, hanging indent.
    // The grid is computed from how many rows each line's text needs (at least two), and
    // the lines after it slide down by the same amount.
    (int[] top, int[] rows, int total) Grid(int page)
    {
        int lines = LinesOn(page);
        var top = new int[lines + 1]; var rows = new int[lines + 1];
        int at = 0;
        for (int n = 1; n <= lines; n++)
        {
            top[n] = at;
            // A line with no text gives Shown a single empty row, so Max still reserves the
            // two-row minimum.
            rows[n] = Math.Max(RowsPerLine, Shown(State.Line(new PageLine(page, n))).Count);
            at += rows[n];
        }
        return (top, rows, at);
    }

    /// <summary>
    /// All shown pages take the height of the tallest one, so condensed cells line up. With nothing
    /// shown, the height falls back to an unwrapped page.
    /// </summary>
    int MostRows => PagesShown.Length == 0 ? State.LinesPerPage * RowsPerLine
        : PagesShown.Max(p => Grid(p).total);

    public double PageHeight => Header + MostRows * Row + Footer;

    /// <summary>
    /// Condensed mode reserves a two-by-two grid of scaled pages. The extra 3, like ShadowDepth,
    /// leaves room for the drop shadow drawn 3 points below and to the right.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) => Condensed
        ? new(2 * PageWidth * Scale + Gap + 3, 2 * PageHeight * Scale + Gap + 3)
        : new(PageWidth + ShadowDepth, PageHeight + ShadowDepth);

    /// <summary>
    /// Slots fill left to right, two per row: slot 3 lands in column 1, row 1.
    /// </summary>
    Point Origin(int slot) => Condensed
        ? new((slot % 2) * (PageWidth * Scale + Gap), (slot / 2) * (PageHeight * Scale + Gap))
        : new(0, 0);

    /// <summary>
    /// Returns the element-space y of the line's first row, including the condensed offset and
    /// scale. If the page is not shown the result is 0; an out-of-range line number is clamped to
    /// the page's first or last line.
    /// </summary>
    public double LineTop(PageLine at)
    {
        int slot = Array.IndexOf(PagesShown, at.Page);
        if (slot < 0) return 0;
        var (top, _, _) = Grid(at.Page);
        return Origin(slot).Y + (Header + top[Math.Clamp(at.Line, 1, top.Length - 1)] * Row) * Scale;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The DPI is passed to every FormattedText so that glyphs are laid out for the actual
        // screen scale.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        for (int slot = 0; slot < PagesShown.Length; slot++)
        {
            Point o = Origin(slot);
            // Each push is matched by a pop in reverse order before the next slot, so pages do not
            // inherit each other's offset or scale.
            dc.PushTransform(new TranslateTransform(o.X, o.Y));
            if (Condensed) dc.PushTransform(new ScaleTransform(Scale, Scale));
            DrawPage(dc, PagesShown[slot], dpi);
            if (Condensed) dc.Pop();
            dc.Pop();
        }
    }

    /// <summary>
    /// The alpha always replaces whatever alpha the hex string carried. If parsing throws
    /// FormatException, the color becomes mid gray, and that gray is cached under the same key, so
    /// the bad string is parsed only once.
    /// </summary>
    Brush BrushOf(string hex, byte alpha = 255)
    {
        string key = hex + alpha;
        if (_brushes.TryGetValue(key, out var b)) return b;
        Color c;
        try { c = (Color)ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { c = Color.FromRgb(0x88, 0x88, 0x88); }
        b = Frozen(new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B)));
        _brushes[key] = b;
        return b;
    }

    /// <summary>
    /// This uses the current culture, while CharWidth is measured with the invariant culture; both
    /// use the same monospace face and size.
    /// </summary>
    static FormattedText Words(string text, Typeface face, double size, Brush ink, double dpi) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, ink, dpi);

    // ── geometry ─────────────────────────────────────────────────────────────────────────
    /// Hanging indent, as the word processor wrapped it: continuation rows indent to where the
    /// first row's text starts, capped so a very wide first indent cannot eat the measure.
    static List<(string text, int textAt, int indent)> Shown(TranscriptLine? line)
    {
        var rows = new List<(string text, int textAt, int indent)>();
        if (line is null) { rows.Add(("", 0, 0)); return rows; }
        int at = 0;
        foreach (var raw in line.Rows)
        {
            string text = raw.TrimEnd();
            // first is the count of leading spaces. It sets the continuation indent, capped at 80
            // / 3 = 26.
            int first = text.Length - text.TrimStart().Length;
            int indent = 0, start = 0;
            while (true)
            {
                int width = (int)Columns - indent;
                if (text.Length - start <= width) { rows.Add((text[start..], at + start, indent)); break; }
                // Searches backward from start + width over width characters, so it finds spaces
                // in start + 1 through start + width, or returns -1.
                int cut = text.LastIndexOf(' ', start + width, width);
                // On the first piece, a space found only inside the leading indent would produce a
                // blank row, so the cut falls back to a hard break at the full width. On later
                // pieces this catches the -1 case.
                if (cut <= start + (indent == 0 ? first : 0)) cut = start + width;
                rows.Add((text[start..cut], at + start, indent));
                start = cut;
                while (start < text.Length && text[start] == ' ') start++;
                if (start >= text.Length) break;
                indent = Math.Min(first, (int)Columns / 3);
            }
            // This adds the untrimmed length plus one separator, so textAt stays in the same
            // column coordinate that the mention, Bates and hit columns are compared against
            // below.
            at += raw.Length + 1;
        }
        return rows;
    }

    /// <summary>
    /// Picks the last row starting at or before the column. A column that falls in the spaces
    /// skipped at a wrap lands on the previous row, past the end of its text.
    /// </summary>
    static (int row, int column) Place(List<(string text, int textAt, int indent)> rows, int column)
    {
        int row = 0;
        for (int i = 0; i < rows.Count; i++)
            if (rows[i].textAt <= column) row = i;
        return (row, column - rows[row].textAt);
    }

    // ── one page ─────────────────────────────────────────────────────────────────────────
    void DrawPage(DrawingContext dc, int page, double dpi)
    {
        var s = State;
        double pageWidth = PageWidth, pageHeight = PageHeight, textLeft = TextLeft, cw = CharWidth;
        var (lineTop, rowsOf, total) = Grid(page);
        int lines = lineTop.Length - 1;
        double bodyBottom = Header + total * Row;

        // The shadow is offset by 3 points, matching ShadowDepth reserved in MeasureOverride.
        dc.DrawRectangle(Shadow, null, new(3, 3, pageWidth, pageHeight));
        dc.DrawRectangle(Paper, PaperEdge, new(0.5, 0.5, pageWidth - 1, pageHeight - 1));
        // There is a double rule on the left of the text and a single rule on the right, both
        // running from just above the first row to just below the last.
        dc.DrawLine(Rule, new(RuleLeft, Header - 10), new(RuleLeft, bodyBottom + 4));
        dc.DrawLine(Rule, new(RuleLeft + 3, Header - 10), new(RuleLeft + 3, bodyBottom + 4));
        dc.DrawLine(Rule, new(RuleRight, Header - 10), new(RuleRight, bodyBottom + 4));

        var num = Words(page.ToString(CultureInfo.InvariantCulture), MonoBold, FontSize, Ink, dpi);
        dc.DrawText(num, new(RuleRight - num.Width, Row));
        if (FooterText() is { Length: > 0 } foot)
        {
            var f = Words(foot, Sans, 10.5, Gray, dpi);
            // The footer is kept to one centred line and ellipsized rather than wrapped, so it
            // never grows past the Footer band.
            f.MaxTextWidth = Math.Max(10, pageWidth - 40); f.MaxLineCount = 1;
            f.Trimming = TextTrimming.CharacterEllipsis; f.TextAlignment = TextAlignment.Center;
            dc.DrawText(f, new(20, pageHeight - Footer + 12));
        }

        // A page with no text still draws its numbers and marks, using an empty line map.
        var lines1 = s.Pages.TryGetValue(page, out var l) ? l : new Dictionary<int, TranscriptLine>();
        var types = s.Set.Types;
        // Played ranges are listed once per page, so the per-line lane test below does not
        // re-enumerate them.
        var played = s.Set.PlayedRanges().ToList();
        // An objection uses its own range when it has one, otherwise the range of the designation
        // it answers. Responses with neither are dropped.
        var objections = s.Set.Responses.Where(r => r.Kind == DesignationKind.Objection)
            .Select(r => r.Range ?? s.Set.Designations.FirstOrDefault(d => d.Id == r.DesignationId)?.Range)
            .Where(r => r.HasValue).Select(r => r!.Value).ToList();

        for (int n = 1; n <= lines; n++)
        {
            var at = new PageLine(page, n);
            double top = Header + lineTop[n] * Row, height = rowsOf[n] * Row;
            var rect = new Rect(textLeft - 4, top, TextWidth + 8, height);
            // Note fills go down first, under the current-line and selection fills. Overlapping
            // notes stack their 0x90 alpha.
            foreach (var note in s.Notes.Where(x => x.Range.Contains(at)))
                dc.DrawRectangle(BrushOf(note.Color, 0x90), null, rect);
            if (s.Current == at) dc.DrawRectangle(CurrentFill, null, rect);
            if (s.Selection is { } sel && sel.Contains(at))
            {
                dc.DrawRectangle(SelectionFill, null, rect);
                // Edges mark only the first and last lines of the selection, outlining it as a
                // single block.
                if (at == sel.From) dc.DrawLine(SelectionEdge, rect.TopLeft, rect.TopRight);
                if (at == sel.To) dc.DrawLine(SelectionEdge, rect.BottomLeft, rect.BottomRight);
            }

            // The lane slot advances for every non-objection type, whether it is played here or
            // not, so each type keeps the same lane on every line.
            int slot = 0;
            foreach (var t in types)
            {
                if (t.Kind == DesignationKind.Objection) continue;
                if (!played.Any(p => p.TypeId == t.Id && p.Range.Contains(at))) { slot++; continue; }
                dc.DrawRectangle(BrushOf(t.Color), null, new(4 + slot * 6.0, top, 4, height + 0.5));
                slot++;
            }
            if (objections.Any(r => r.Contains(at)))
            {
                var x = new FormattedText("✕", CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, Sans, 9, ObjectionInk, dpi);
                dc.DrawText(x, new(17, top + 4));
            }

            var number = Words(n.ToString(CultureInfo.InvariantCulture), Mono, FontSize, Gray, dpi);
            // Gives the baseline y of row r, with the glyph box centred in the row. Text is drawn
            // at this value minus its own Baseline, so it sits at the box's top.
            double Row0(int row) => top + row * Row + (Row - number.Height) / 2 + number.Baseline;
            dc.DrawText(number, new(NumbersRight - number.Width, Row0(0) - number.Baseline));
            if (Clocks && lines1.TryGetValue(n, out var line) &&
                line.Clock is { Length: > 0 } clock)
            {
                var c = Words(clock, Mono, 11, Gray, dpi);
                dc.DrawText(c, new(28, Row0(0) - c.Baseline));
            }
            // Lines without text keep their number and lane marks but skip everything that
            // follows.
            if (!lines1.TryGetValue(n, out var line3)) continue;
            bool struck = s.Excluded.Any(r => r.Contains(at));
            var rows = Shown(line3);
            // A mention with a linked link at the same line and column is drawn as a chip with
            // bold text. The remaining mentions get the dashed underline further down.
            var open = s.Mentions.Where(m => m.At == at && s.Links.Any(
                l => l.At == at && l.Column == m.Column && l.IsLinked)).ToList();
            // Converts a line-text column to x on row r, adding the hanging indent. For example,
            // with textAt 71 and indent 4, column 75 lands at textLeft + 8 × cw.
            double ColumnX(int r, int column) => textLeft + (rows[r].indent + column - rows[r].textAt) * cw;
            bool StartsHere(int r, int column) => column >= rows[r].textAt && column < rows[r].textAt + rows[r].text.Length;
            foreach (var m in open)
            {
                int r = Place(rows, m.Column).row;
                // The chip is clipped to the row where the mention starts; any part that wraps
                // onto the next row gets no chip.
                int len = Math.Min(m.Length, Math.Max(0, rows[r].textAt + rows[r].text.Length - m.Column));
                dc.DrawRoundedRectangle(ChipFill, ChipEdge, new(ColumnX(r, m.Column) - 3,
                    top + r * Row + 0.5, len * cw + 6, Row - 1), 4, 4);
            }
            if (s.Hits.Contains(at) && s.HitText.Length > 0)
                for (int r = 0; r < rows.Count; r++)
                {
                    // Only the first match per row is highlighted, and a match split across a wrap
                    // is not found.
                    int i = rows[r].text.IndexOf(s.HitText, StringComparison.OrdinalIgnoreCase);
                    if (i >= 0) dc.DrawRectangle(HitFill, null, new(
                        ColumnX(r, rows[r].textAt + i) - 1, top + r * Row + 1,
                        s.HitText.Length * cw + 2, Row - 2));
                }
            for (int r = 0; r < rows.Count; r++)
            {
                var (text, textAt, indent) = rows[r];
                if (text.Trim().Length == 0) continue;
                var ink = Words(text, Mono, FontSize, struck ? StruckInk : Ink, dpi);
                // Inline marks ride the rows the text does: a linked exhibit's mention is set in
                // bold, a Bates citation in the chip's ink — both only where the text is.
                foreach (var m in open.Where(m => StartsHere(r, m.Column)))
                {
                    int len = Math.Min(m.Length, textAt + text.Length - m.Column);
                    // The ranges are relative to this row's text. Struck lines keep their gray
                    // ink, but linked mentions still turn bold.
                    if (!struck) ink.SetForegroundBrush(ChipInk, m.Column - textAt, len);
                    ink.SetFontWeight(FontWeights.Bold, m.Column - textAt, len);
                }
                // Bates citations are coloured only when BatesInWorkspace accepts their value; the
                // same test gates their dotted underline below.
                foreach (var b in s.Bates.Where(b => b.At == at && StartsHere(r, b.Column)
                                                      && s.BatesInWorkspace(b.Value)))
                    if (!struck) ink.SetForegroundBrush(ChipInk, b.Column - textAt,
                        Math.Min(b.Length, textAt + text.Length - b.Column));
                dc.DrawText(ink, new(textLeft + indent * cw, Row0(r) - ink.Baseline));
                // The strike line runs through the row 8 points down, from the row's indent to the
                // end of its text.
                if (struck) dc.DrawLine(StrikePen, new(textLeft + indent * cw, top + r * Row + 8),
                    new(ColumnX(r, textAt + text.Length), top + r * Row + 8));
            }
            foreach (var m in s.Mentions.Where(m => m.At == at && !s.Links.Any(
                l => l.At == at && l.Column == m.Column && l.IsLinked)))
                drawUnderline(MentionPen, m.Column, m.Length);
            foreach (var b in s.Bates.Where(b => b.At == at && s.BatesInWorkspace(b.Value)))
                drawUnderline(BatesPen, b.Column, b.Length);
            // Non-highlight notes get a dot in the right margin, on the first line of their range
            // only.
            if (s.Notes.Any(x => !x.IsHighlight && x.Range.From == at))
                dc.DrawEllipse(NoteMark, null, new(RuleRight + 12, top + 8), 4, 4);

            // The underline sits 1.5 points above the row's bottom. It is clipped to the end of
            // the row where the mark starts.
            void drawUnderline(Pen pen, int column, int length)
            {
                int r = Place(rows, column).row;
                var Y = top + r * Row + Row - 1.5;
                int end = Math.Min(column + length, rows[r].textAt + rows[r].text.Length);
                dc.DrawLine(pen, new(ColumnX(r, column), Y), new(ColumnX(r, end), Y));
            }
        }
    }

    /// <summary>
    /// Deponent, date and volume are joined with a spaced middle dot, and any that are empty are
    /// left out. A date in yyyy-MM-dd form is rewritten as month, day and year in the current
    /// culture; any other date text is shown as it is. An empty result means no footer is drawn.
    /// </summary>
    string FooterText()
    {
        var t = State.Transcript;
        var parts = new List<string>();
        if (t.Deponent is { Length: > 0 } d) parts.Add(d);
        if (t.TakenOn is { Length: > 0 } on)
            parts.Add(DateTime.TryParseExact(on, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var at) ? at.ToString("MMMM d, yyyy", CultureInfo.CurrentCulture) : on);
        if (t.Volume is { Length: > 0 } v) parts.Add("Volume " + v);
        return string.Join("   ·   ", parts);
    }

    // ── hit testing ──────────────────────────────────────────────────────────────────────
    /// The line and character under the point, or null where it lands on no page.
    public (PageLine at, int column)? HitTest(Point p)
    {
        // The first slot whose page rectangle contains the point wins. Subtracting Origin and
        // dividing by Scale turns the point into page points.
        for (int slot = 0; slot < PagesShown.Length; slot++)
        {
            Point o = Origin(slot);
            double x = (p.X - o.X) / Scale, y = (p.Y - o.Y) / Scale;
            if (x < 0 || x > PageWidth || y < 0 || y > PageHeight) continue;
            int page = PagesShown[slot];
            // Here the third value is Grid's total row count, not the per-line rows array.
            var (top, height, rows) = Grid(page);
            // Points above the header or below the last row clamp to the first or last row rather
            // than missing.
            int row = System.Math.Clamp((int)Math.Floor((y - Header) / Row), 0,
                                        Math.Max(0, rows - 1));
            // The line whose rows these are — the line number is drawn at this first row, so a
            // click anywhere on a continuation row reads the way it looks.
            int line = 1;
            for (int n = 1; n < top.Length; n++)
                if (row >= top[n] && row < top[n] + height[n]) { line = n; break; }
            if (y < Header) line = 1;
            var shown = Shown(State.Line(new(page, line)));
            int at = Math.Clamp(row - top[line], 0, shown.Count - 1);
            // Removing the continuation indent and clamping to the row's length means a click left
            // of the text gives the row's first column, and a click past the end gives the column
            // just after its last character.
            int col = (int)Math.Floor((x - TextLeft) / CharWidth) - shown[at].indent;
            return (new PageLine(page, line), shown[at].textAt + Math.Clamp(col, 0, shown[at].text.Length));
        }
        return null;
    }
}
