using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Studio.Formats.Reporting;

namespace Studio.Imaging;

/// <summary>
/// Edits the pages of a PDF where they are, without turning them into pictures: turns set on the page,
/// trims and margins by its boxes (a whitened trim is covered, not removed), and redaction boxes,
/// stamps and stickers drawn over the page. Clean-up needs pixels and isn't done to PDF pages.
/// </summary>
internal static class PdfEditor
{
    /// <summary>Edits every page of <paramref name="source"/> into <paramref name="target"/>; returns how
    /// many pages were changed. When none is, nothing is written.</summary>
    public static int Process(string source, string target, Func<int, PageEdit?> editFor)
    {
        PdfReportFrame.UseWindowsFonts();
        using var stream = new MemoryStream(File.ReadAllBytes(source));
        using var pdf = PdfReader.Open(stream, PdfDocumentOpenMode.Modify);
        var changed = 0;
        for (var i = 0; i < pdf.PageCount; i++)
        {
            var edit = editFor(i);
            if (edit is null || edit.IsEmpty) continue;
            Edit(pdf.Pages[i], edit);
            changed++;
        }
        if (changed == 0) return 0;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        pdf.Save(target);
        return changed;
    }

    private static void Edit(PdfPage page, PageEdit edit)
    {
        var box = page.MediaBox;
        double width = box.Width, height = box.Height;
        var wide = width > height;

        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            var redact = edit.RedactOnly switch { RotateWhich.Landscape => wide, RotateWhich.Portrait => !wide, _ => true };
            if (redact)
                foreach (var r in edit.Redactions)
                {
                    var rect = r.OfPage ? new XRect(r.Left * width, r.Top * height, r.Width * width, r.Height * height)
                        : new XRect(r.Left * 72, r.Top * 72, r.Width * 72, r.Height * 72);
                    gfx.DrawRectangle(new XSolidBrush(XColor.FromArgb(r.Fill.R, r.Fill.G, r.Fill.B)), rect);
                    if (!string.IsNullOrWhiteSpace(r.Label) && rect.Height >= 4)
                        gfx.DrawString(r.Label, new XFont("Arial", Math.Min(rect.Height * 0.6, 12), XFontStyleEx.Bold),
                            r.Fill.IsDark ? XBrushes.White : XBrushes.Black, rect, XStringFormats.Center);
                }

            if (!edit.Trim.IsZero && !edit.CutTrim)
            {
                var t = edit.Trim;
                gfx.DrawRectangle(XBrushes.White, 0, 0, width, t.Top * 72);
                gfx.DrawRectangle(XBrushes.White, 0, height - t.Bottom * 72, width, t.Bottom * 72);
                gfx.DrawRectangle(XBrushes.White, 0, 0, t.Left * 72, height);
                gfx.DrawRectangle(XBrushes.White, width - t.Right * 72, 0, t.Right * 72, height);
            }
        }

        // Cutting and adding space move the page's edges; the content stays where it is.
        double x1 = box.X1, y1 = box.Y1, x2 = box.X2, y2 = box.Y2;
        if (!edit.Trim.IsZero && edit.CutTrim)
        {
            var t = edit.Trim;
            x1 += Math.Max(0, t.Left) * 72; x2 -= Math.Max(0, t.Right) * 72;
            y1 += Math.Max(0, t.Bottom) * 72; y2 -= Math.Max(0, t.Top) * 72;
        }
        if (!edit.AddSpace.IsZero)
        {
            var s = edit.AddSpace;
            x1 -= Math.Max(0, s.Left) * 72; x2 += Math.Max(0, s.Right) * 72;
            y1 -= Math.Max(0, s.Bottom) * 72; y2 += Math.Max(0, s.Top) * 72;
        }
        if (x1 != box.X1 || y1 != box.Y1 || x2 != box.X2 || y2 != box.Y2)
        {
            page.MediaBox = new PdfRectangle(new XPoint(x1, y1), new XPoint(Math.Max(x2, x1 + 1), Math.Max(y2, y1 + 1)));
            page.CropBox = page.MediaBox;
        }

        // Stamps and stickers go on the finished page, measured from its new edges.
        if (edit.Stamps.Any(s => s.Lines.Count > 0) || edit.Stickers.Any(s => !s.IsEmpty))
        {
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            double pageWidth = page.MediaBox.Width, pageHeight = page.MediaBox.Height;
            var gaps = edit.Gaps;
            foreach (var stamp in edit.Stamps)
            {
                var lines = stamp.Lines;
                if (lines.Count == 0) continue;
                var style = stamp.Style ?? edit.Style;
                var font = FontFor(style);
                var widths = lines.Select(l => (float)gfx.MeasureString(l, font).Width).ToList();
                var line = (float)(style.Size * 1.2);
                var places = StampLayout.Place(stamp.Spot, (float)(gaps.Left * 72), (float)(gaps.Top * 72),
                    (float)(pageWidth - gaps.Left * 72 - gaps.Right * 72), (float)(pageHeight - gaps.Top * 72 - gaps.Bottom * 72), widths, line).ToList();
                var ink = new XSolidBrush(XColor.FromArgb(style.Colour.R, style.Colour.G, style.Colour.B));
                for (var i = 0; i < lines.Count; i++)
                {
                    if (edit.ClearBehindText) gfx.DrawRectangle(XBrushes.White, places[i].X - 1, places[i].Y, widths[i] + 2, line);
                    gfx.DrawString(lines[i], font, ink, new XRect(places[i].X, places[i].Y, widths[i], line), XStringFormats.TopLeft);
                }
            }
            foreach (var sticker in edit.Stickers.Where(s => !s.IsEmpty)) DrawSticker(gfx, sticker, pageWidth, pageHeight);
        }

        var turn = edit.RotationFor(width, height);
        if (turn != 0) page.Rotate = (page.Rotate + turn) % 360;
    }

    private static void DrawSticker(XGraphics gfx, Sticker sticker, double pageWidth, double pageHeight)
    {
        var (x, y, w, h, placements) = StickerLayout.Place(sticker, (float)pageWidth, (float)pageHeight, 72, 72, line =>
        {
            var size = gfx.MeasureString(line.Text.Length == 0 ? " " : line.Text, FontFor(line.Style));
            return ((float)size.Width, (float)size.Height);
        });
        var c = sticker.BorderColour;
        var pen = new XPen(XColor.FromArgb(c.R, c.G, c.B), sticker.BorderWidth);
        XBrush? fill = sticker.Fill is { } f ? new XSolidBrush(XColor.FromArgb(f.R, f.G, f.B)) : null;
        var inset = sticker.BorderWidth / 2;
        var edge = new XRect(x + inset, y + inset, Math.Max(1, w - 2 * inset), Math.Max(1, h - 2 * inset));
        switch (sticker.Border)
        {
            case StickerBorder.Rounded:
                gfx.DrawRoundedRectangle(pen, fill, edge, new XSize(6, 6));
                break;
            case StickerBorder.Box:
                gfx.DrawRectangle(pen, fill, edge);
                break;
            case StickerBorder.Double:
                gfx.DrawRectangle(pen, fill, edge);
                var gap = sticker.BorderWidth * 2;
                gfx.DrawRectangle(pen, new XRect(edge.X + gap, edge.Y + gap, Math.Max(1, edge.Width - 2 * gap), Math.Max(1, edge.Height - 2 * gap)));
                break;
            default:
                if (fill is not null) gfx.DrawRectangle(fill, new XRect(x, y, w, h));
                break;
        }
        foreach (var placed in placements)
        {
            var colour = placed.Line.Style.Colour;
            gfx.DrawString(placed.Line.Text, FontFor(placed.Line.Style), new XSolidBrush(XColor.FromArgb(colour.R, colour.G, colour.B)),
                new XRect(placed.X, placed.Y, placed.Width, placed.Height), XStringFormats.TopLeft);
            if (placed.Line.RuleBelow)
            {
                var ruleY = StickerLayout.RuleY(placed, 72);
                gfx.DrawLine(pen, x + w * 0.1, ruleY, x + w * 0.9, ruleY);
            }
        }
    }

    private static XFont FontFor(StampStyle style)
    {
        var how = (style.Bold ? XFontStyleEx.Bold : XFontStyleEx.Regular) | (style.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular)
                  | (style.Underline ? XFontStyleEx.Underline : XFontStyleEx.Regular);
        return new XFont(style.Font, Math.Max(1, style.Size), how);
    }
}
