using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using Studio.Core.Reporting;

namespace Studio.Formats.Reporting;

/// <summary>The brand shell of a PDF report. The first page gets the logo, firm name, contact line,
/// title, the asked-for details and a rule under them. Later pages get a slim masthead. Every page
/// gets a footer.</summary>
public sealed class PdfReportFrame
{
    private static readonly XColor Muted = XColor.FromArgb(0x66, 0x66, 0x66);
    private static readonly XColor Rule = XColor.FromArgb(0xD9, 0xDD, 0xE3);
    private const double LogoWidth = 150, LogoHeight = 48;

    private static readonly object FontLock = new();
    private static bool _fontsReady;
    private readonly byte[]? _logo;

    public const double FooterSpace = 16;

    public PdfReportFrame(ReportBranding branding, ReportContext context)
    {
        Branding = branding ?? ReportBranding.None;
        Context = context;
        var (r, g, b) = Branding.Accent;
        Accent = XColor.FromArgb(r, g, b);
        _logo = Branding.HasLogo ? Branding.Logo : null;
    }

    public ReportBranding Branding { get; }
    public ReportContext Context { get; }
    public XColor Accent { get; }

    readonly XFont _firm = new("Arial", 11, XFontStyleEx.Bold);
    readonly XFont _title = new("Arial", 16, XFontStyleEx.Bold);
    readonly XFont _small = new("Arial", 7.5);
    readonly XFont _meta = new("Arial", 8.5);

    /// <summary>Lets PDFsharp find installed Windows fonts, so that "Arial" resolves; off Windows it
    /// takes them from <see cref="LinuxFonts"/>. It runs only once. It does nothing once font
    /// resolution can no longer be changed.</summary>
    public static void UseWindowsFonts()
    {
        lock (FontLock)
        {
            if (_fontsReady)
            {
                return;
            }

            _fontsReady = true;
            try
            {
                // PDFsharp throws InvalidOperationException once font resolution has been used,
                // and it is ignored here. A later call then has no effect.
                if (OperatingSystem.IsWindows())
                {
                    GlobalFontSettings.UseWindowsFontsUnderWindows = true;
                }
                else
                {
                    GlobalFontSettings.FontResolver = new LinuxFonts();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>Off Windows, PDFsharp finds no installed fonts. The faces the code names come from
    /// Debian's metric-compatible Liberation fonts (fonts-liberation); any other from DejaVu Sans
    /// (fonts-dejavu-core).</summary>
    sealed class LinuxFonts : IFontResolver
    {
        const string Liberation = "/usr/share/fonts/truetype/liberation/", DejaVu = "/usr/share/fonts/truetype/dejavu/";

        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
        {
            var family = familyName.Trim().ToLowerInvariant() switch
            {
                "arial" or "helvetica" => "LiberationSans",
                "times new roman" or "times" => "LiberationSerif",
                "courier new" or "courier" => "LiberationMono",
                _ => null,
            };
            // fonts-dejavu-core has no oblique faces, so DejaVu's italic is slanted by PDFsharp.
            return family is null
                ? new FontResolverInfo(DejaVu + "DejaVuSans" + (bold ? "-Bold" : "") + ".ttf", false, italic)
                : new FontResolverInfo(Liberation + family + "-" + (bold && italic ? "BoldItalic" : bold ? "Bold" : italic ? "Italic" : "Regular") + ".ttf");
        }

        public byte[]? GetFont(string faceName) => File.ReadAllBytes(faceName);
    }

    public void SetInfo(PdfDocument doc)
    {
        doc.Info.Title = Context.Title + (Context.Workspace.Length > 0 ? " - " + Context.Workspace : "");
        if (Branding.HasFirm)
        {
            doc.Info.Author = Branding.FirmName.Trim();
        }

        doc.Info.Subject = Context.WorkspaceLine;
        doc.Info.Creator = "Begdocs";
    }

    /// <summary>Draws the shell at the top of one page and returns where the body starts. Only the
    /// first page carries the firm block and the title — later pages just a slim masthead with the
    /// firm name, the report title and the continuation rule, so a long table never opens with a
    /// page of brand furniture per page.</summary>
    public double DrawHeader(XGraphics g, PdfPage page, double margin, bool firstPage)
    {
        var width = page.Width.Point - 2 * margin;
        if (!firstPage)
        {
            var line = string.Join("  ·  ", (new[] { Branding.HasFirm ? Branding.FirmName.Trim() : "", Context.Title })
                .Where(s => s.Length > 0));
            g.DrawString(Fit(g, line, _small, width), _small, new XSolidBrush(Muted),
                new XRect(margin, margin, width, 10), XStringFormats.TopLeft);
            var styleY = margin + 12;
            g.DrawLine(new XPen(Rule, .5), margin, styleY, margin + width, styleY);
            return styleY + 8;
        }

        var textLeft = margin;
        var top = margin;
        // Logo first, so the words can sit beside it at its own height.
        if (_logo != null)
        {
            var size = DrawLogo(g, margin, margin);
            if (size != null)
            {
                textLeft = margin + size.Value.Width + 14;
                // top records the bottom of the logo, so the rule is drawn below whichever is
                // taller, the logo or the text block.
                top = margin + size.Value.Height;
            }
        }

        var textWidth = margin + width - textLeft;
        var y = margin;
        if (Branding.HasFirm)
        {
            g.DrawString(Fit(g, Branding.FirmName.Trim(), _firm, textWidth), _firm, XBrushes.Black,
                new XRect(textLeft, y, textWidth, 14), XStringFormats.TopLeft);
            y += 14;
        }

        if (Branding.ContactLines.Count > 0)
        {
            g.DrawString(Fit(g, string.Join("  ·  ", Branding.ContactLines), _small, textWidth), _small,
                new XSolidBrush(Muted), new XRect(textLeft, y, textWidth, 10), XStringFormats.TopLeft);
            y += 11;
        }

        // The 4-point gap before the title is added only when a firm name or contact line was
        // drawn above it.
        if (y > margin)
        {
            y += 4;
        }

        g.DrawString(Fit(g, Context.Title, _title, textWidth), _title,
            new XSolidBrush(Accent), new XRect(textLeft, y, textWidth, 20), XStringFormats.TopLeft);
        y += 21;
        foreach (var detail in Context.DetailLines)
        {
            g.DrawString(Fit(g, detail, _meta, textWidth), _meta, new XSolidBrush(Muted),
                new XRect(textLeft, y, textWidth, 11), XStringFormats.TopLeft);
            y += 11.5;
        }

        // Example: with a 48-point logo at margin 40, and text ending at y = 120, the rule sits at
        // max(120, 88) + 6 = 126.
        y = Math.Max(y, top) + 6;
        g.DrawLine(new XPen(Accent, 1.5), margin, y, margin + width, y);
        return y + 12;
    }

    /// <summary>Fits the logo into a 150 x 48 box without distorting it and draws it at the given
    /// top-left corner. It returns null if the stored bytes cannot be decoded. The header text then
    /// takes the place the logo would have used.</summary>
    private XSize? DrawLogo(XGraphics g, double x, double y)
    {
        try
        {
            using var image = XImage.FromStream(new MemoryStream(_logo!));
            var scale = ReportBranding.FitScale(image.PointWidth, image.PointHeight, LogoWidth, LogoHeight);
            var drawn = new XSize(image.PointWidth * scale, image.PointHeight * scale);
            g.DrawImage(image, x, y, drawn.Width, drawn.Height);
            return drawn;
        }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    /// <summary>The foot of every page — the firm's word on the left, "Page n of m" on the right,
    /// both small and in the grey they were given. Needs the whole document, so it runs at save.</summary>
    public void DrawFooters(IReadOnlyList<PdfPage> pages, double margin)
    {
        // When no footer is set, the report title is used as the footer text.
        var left = string.IsNullOrWhiteSpace(Branding.Footer) ? Context.Title : Branding.Footer.Trim();
        for (var i = 0; i < pages.Count; i++)
        {
            using var g = XGraphics.FromPdfPage(pages[i]);
            var width = pages[i].Width.Point - 2 * margin;
            // The footer sits inside the bottom margin, below the Bottom line that the writer
            // keeps body content above.
            var y = pages[i].Height.Point - margin + 4;
            var right = $"Page {i + 1} of {pages.Count}";
            var rw = g.MeasureString(right, _small).Width;
            // The left text is clipped so it stops FooterSpace points short of the page number.
            // Because both strings share one rectangle, this keeps them from overlapping.
            g.DrawString(Fit(g, left, _small, width - rw - FooterSpace), _small, new XSolidBrush(Muted),
                new XRect(margin, y, width, 10), XStringFormats.TopLeft);
            g.DrawString(right, _small, new XSolidBrush(Muted), new XRect(margin, y, width, 10),
                XStringFormats.TopRight);
        }
    }

    /// <summary>Clips text to a width with an ellipsis — the masthead holds one line, so an
    /// over-long firm name is cut rather than wrapped.</summary>
    static string Fit(XGraphics g, string text, XFont font, double width)
    {
        // A width of zero or less returns the text unclipped, because no prefix could ever fit.
        if (width <= 0 || g.MeasureString(text, font).Width <= width)
        {
            return text;
        }

        var n = text.Length;
        // Characters are removed one at a time until the prefix plus the ellipsis fits. At least
        // one character is always kept, so the result may still overflow a very narrow width.
        while (n > 1 && g.MeasureString(text[..n] + "…", font).Width > width)
        {
            n--;
        }

        return text[..n] + "…";
    }
}

/// <summary>A laid-out PDF report. Body text is drawn at the writer's pen, and pages are added as
/// they fill. The brand shell goes at the top of the pages, and a page footer (the firm's word,
/// "Page n of m") is added at save.</summary>
public sealed class PdfReportWriter : IDisposable
{
    private const double Margin = 40;
    private static readonly XColor Muted = XColor.FromArgb(0x66, 0x66, 0x66);
    private static readonly XColor Rule = XColor.FromArgb(0xD9, 0xDD, 0xE3);
    private static readonly XColor HeadFill = XColor.FromArgb(0xF3, 0xF5, 0xF8);

    /// <summary>
    /// The static constructor runs before any writer exists, so font resolution is set up before
    /// the first XFont is measured.
    /// </summary>
    static PdfReportWriter() => PdfReportFrame.UseWindowsFonts();

    private readonly PdfReportFrame _frame;
    private readonly bool _landscape;

    public readonly XFont Body = new("Arial", 9);
    public readonly XFont Bold = new("Arial", 9, XFontStyleEx.Bold);
    readonly XFont _heading = new("Arial", 11.5, XFontStyleEx.Bold);
    readonly XFont _small = new("Arial", 7.5);

    public PdfReportWriter(ReportBranding branding, ReportContext context, bool landscape = false)
    {
        _frame = new PdfReportFrame(branding, context);
        // _doc is initialised before this constructor body runs, so SetInfo and NewPage can use it
        // here.
        _frame.SetInfo(_doc);
        _landscape = landscape;
        NewPage();
    }

    readonly PdfDocument _doc = new();
    readonly List<PdfPage> _pages = new();
    XGraphics? _g;
    double _y;
    bool _finished;

    public double Width => _pages[^1].Width.Point - 2 * Margin;
    public double Room => Bottom - _y;
    public int PageCount => _pages.Count;

    double Bottom => _pages[^1].Height.Point - Margin - PdfReportFrame.FooterSpace;
    XGraphics G => _g!;

    void NewPage()
    {
        // Only one XGraphics is open at a time. The previous page's graphics are disposed before
        // the next page is added.
        _g?.Dispose();
        var p = _doc.AddPage();
        p.Size = PdfSharp.PageSize.A4;
        if (_landscape)
        {
            p.Orientation = PdfSharp.PageOrientation.Landscape;
        }

        _pages.Add(p);
        _g = XGraphics.FromPdfPage(p);
        // Only the first page gets the full brand header, and every later page gets the masthead.
        // _y starts below whichever one was drawn.
        _y = _frame.DrawHeader(_g, p, Margin, _pages.Count == 1);
    }

    public void Gap(double h) => _y += h;

    /// <summary>Body text, word-wrapped to the page width. Each line moves the pen down by the
    /// font's height, and a new page starts when a line would not fit.</summary>
    public void Text(string text, XColor? color = null, XFont? font = null)
    {
        font ??= Body;
        foreach (var line in Wrap(text, font, Width))
        {
            var step = font.GetHeight() + 1;
            if (_y + step > Bottom)
            {
                NewPage();
            }

            G.DrawString(line, font, new XSolidBrush(color ?? XColors.Black),
                new XRect(Margin, _y, Width, step), XStringFormats.TopLeft);
            _y += step;
        }
    }

    /// <summary>Small muted text for the call-outs under the body.</summary>
    public void Note(string text) => Text(text, Muted, _small);

    public void Heading(string text)
    {
        // The check below keeps at least Margin points of room after the heading's gap, so a
        // heading is not left stranded at the foot of a page.
        _y += 10;
        if (_y + Margin > Bottom)
        {
            NewPage();
        }

        Text(text, _frame.Accent, _heading);
        // The heading's underline is drawn just below the last line of the heading text.
        G.DrawLine(new XPen(Rule, 0.8), Margin, _y + 1, Margin + Width, _y + 1);
        _y += 5;
    }

    /// <summary>Registers a header to print again when a table runs onto a later page. Passing null
    /// clears it. <see cref="Row"/> uses it when a non-header row breaks the page.</summary>
    public void RepeatHeader(IReadOnlyList<string>? cells, IReadOnlyList<double>? widths)
    {
        _repeat = cells != null && widths != null
            ? (ValueTuple<IReadOnlyList<string>, IReadOnlyList<double>>?)(cells, widths)
            : null;
    }

    (IReadOnlyList<string> cells, IReadOnlyList<double> widths)? _repeat;

    /// <summary>One table row. Cells are wrapped to their column widths, and a header row is shaded.
    /// When the row does not fit, a new page starts, and the registered header is repeated first.
    /// <paramref name="widths"/> must have an entry for every cell.</summary>
    public void Row(IReadOnlyList<string> cells, IReadOnlyList<double> widths, bool header = false,
        int rightFrom = -1, int rightTo = int.MaxValue, IReadOnlyList<XColor>? colors = null)
    {
        var font = header ? Bold : Body;
        // Wrapping uses the column width less 6, which matches the 3-point inset on each side of
        // the drawn cell. A null cell is treated as empty.
        var wrapped = cells.Select((c, i) => Wrap(c ?? "", font, widths[i] - 6)).ToList();
        var lineH = font.GetHeight() + 1;
        // Each wrapped line takes lineH, plus 2 points of padding above and below. With three
        // lines at a 10-point line height, for example, the row is 34 points tall.
        var height = (wrapped.Max(l => l.Count) * lineH) + 4;
        if (_y + height > Bottom)
        {
            NewPage();
            // The repeated header is drawn with header set to true, so it cannot repeat itself. It
            // is not repeated when the overflowing row is itself a header.
            if (!header && _repeat is { } r)
            {
                Row(r.cells, r.widths, true);
            }
        }

        var full = widths.Sum();
        if (header)
        {
            G.DrawRectangle(new XSolidBrush(HeadFill), Margin, _y, full, height);
        }

        var x = Margin;
        for (int c = 0; c < cells.Count; c++)
        {
            // When there are fewer colors than cells, the last color is used for every remaining
            // column.
            var brush = new XSolidBrush(colors == null ? XColors.Black : colors[Math.Min(c, colors.Count - 1)]);
            var yy = _y + 2;
            foreach (var line in wrapped[c])
            {
                G.DrawString(line, font, brush,
                    new XRect(x + 3, yy, widths[c] - 6, lineH),
                    rightFrom >= 0 && c >= rightFrom && c <= rightTo ? XStringFormats.TopRight : XStringFormats.TopLeft);
                yy += lineH;
            }

            x += widths[c];
        }

        _y += height;
        G.DrawLine(new XPen(Rule, 0.4), Margin, _y, Margin + full, _y);
    }

    /// <summary>A picture (a logo) or a rendered drawing, fitted into the page width. The caller owns
    /// the <paramref name="image"/> (dispose it after the save).</summary>
    public void Picture(XImage image, double maxHeight)
    {
        var scale = ReportBranding.FitScale(image.PointWidth, image.PointHeight, Width, maxHeight);
        var w = image.PointWidth * scale;
        var h = image.PointHeight * scale;
        // A picture taller than a full page still gets a fresh page, but it is not scaled further
        // and can run past Bottom.
        if (_y + h > Bottom)
        {
            NewPage();
        }

        G.DrawImage(image, Margin, _y, w, h);
        _y += h + 6;
    }

    /// <summary>
    /// Finish runs only once, so calling Save and ToArray, or saving twice, does not draw the
    /// footers twice.
    /// </summary>
    void Finish()
    {
        if (_finished)
        {
            return;
        }

        _finished = true;
        _g?.Dispose();
        _g = null;                 // the last page's graphics are finished before the footer pass draws on all of them
        _frame.DrawFooters(_pages, Margin);
    }

    public void Save(string path)
    {
        Finish();
        // Missing parent folders are created before saving. A bare file name gives a directory
        // from GetFullPath, so dir is rarely empty.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        _doc.Save(path);
    }

    public byte[] ToArray()
    {
        Finish();
        using var ms = new MemoryStream();
        // The stream is left open here, so ToArray can read it after the save.
        _doc.Save(ms, false);
        return ms.ToArray();
    }

    public void Dispose()
    {
        _g?.Dispose();
        _doc.Dispose();
    }

    /// <summary>Word-wrap that honours newlines. A word wider than the width is split over lines
    /// of its own.</summary>
    List<string> Wrap(string text, XFont font, double width)
    {
        var lines = new List<string>();
        foreach (var paragraph in text.Replace("\r", "").Split('\n'))
        {
            var cur = "";
            foreach (var word in paragraph.Split(' '))
            {
                var w = word;
                // A word wider than the width is cut at the longest prefix that fits, and never at
                // less than one character. The while test stops at length 1, so a single glyph
                // wider than the column cannot loop forever.
                while (G.MeasureString(w, font).Width > width && w.Length > 1)
                {
                    // Any pending words are flushed first, so the split pieces start on a line of
                    // their own.
                    if (cur.Length > 0)
                    {
                        lines.Add(cur);
                        cur = "";
                    }

                    // The search starts at Length - 1 because the whole word is already known not
                    // to fit.
                    var n = w.Length - 1;
                    while (n > 1 && G.MeasureString(w[..n], font).Width > width)
                    {
                        n--;
                    }

                    lines.Add(w[..n]);
                    w = w[n..];
                }

                var test = cur.Length == 0 ? w : cur + " " + w;
                // A line that is still empty takes the word even when it overflows, which keeps
                // every line non-empty for non-empty input.
                if (G.MeasureString(test, font).Width > width && cur.Length > 0)
                {
                    lines.Add(cur);
                    cur = w;
                }
                else
                {
                    cur = test;
                }
            }

            // Every paragraph adds at least one line, even an empty one. Blank lines in the source
            // therefore keep their vertical space.
            lines.Add(cur);
        }

        return lines;
    }
}
