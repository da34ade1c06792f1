using System.Drawing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Studio.Formats.Reporting;
using Studio.Imaging.AutoRedact;
using Studio.Imaging.Searchable;

namespace Studio.Imaging;

/// <summary>
/// Edits the pages of a PDF where they are: turns set on the page, trims and margins by its boxes (a
/// whitened trim is covered, not removed), stamps and stickers drawn over the page. A page with redaction
/// boxes is made a picture with the boxes burned in, under its own words outside them. Clean-up needs
/// pixels and isn't done to PDF pages.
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
        using var pictures = new PageReader();
        using var words = new PageWordReader();
        PdfReference? font = null;
        var changed = 0;
        for (var i = 0; i < pdf.PageCount; i++)
        {
            var edit = editFor(i);
            if (edit is null || edit.IsEmpty) continue;
            var wide = pdf.Pages[i].MediaBox.Width > pdf.Pages[i].MediaBox.Height;
            var redact = edit.RedactOnly switch { RotateWhich.Landscape => wide, RotateWhich.Portrait => !wide, _ => true };
            if (redact && edit.Redactions.Count > 0) Burn(pdf, pdf.Pages[i], new PageSource(source, i), edit.Redactions, pictures, words, ref font);
            Edit(pdf.Pages[i], edit);
            changed++;
        }
        if (changed == 0) return 0;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
        pdf.Save(target);
        return changed;
    }

    /// <summary>Burns the boxes into the page: the page is drawn as a picture with the boxes filled in, as an
    /// image page is, and made over as that picture under an invisible layer of its own words (PdfPig's) that
    /// lie outside every box, so nothing under a box stays in the picture or the text.</summary>
    private static void Burn(PdfDocument pdf, PdfPage page, PageSource source, IReadOnlyList<RedactBox> boxes,
        PageReader pictures, PageWordReader words, ref PdfReference? font)
    {
        using var picture = pictures.Read(source);
        using var burned = RasterEditor.Apply(picture.Bitmap, new PageEdit { Redactions = boxes });
        float dpiX = RasterEditor.DpiX(burned), dpiY = RasterEditor.DpiY(burned);
        // Boxes and words alike as shares of the page, from its top left.
        var covered = boxes.Select(r => r.OfPage ? new RectangleF((float)r.Left, (float)r.Top, (float)r.Width, (float)r.Height)
            : new RectangleF((float)(r.Left * dpiX / burned.Width), (float)(r.Top * dpiY / burned.Height),
                (float)(r.Width * dpiX / burned.Width), (float)(r.Height * dpiY / burned.Height))).ToList();
        RectangleF Share(OcrWordBox w) => new((float)w.Left, (float)w.Top, (float)w.Width, (float)w.Height);
        var lines = (words.TextLayer(source, 1) ?? [])
            .Select(l => new OcrLine(l.Where(w => !covered.Any(c => c.IntersectsWith(Share(w))))
                .Select(w => new OcrWord(w.Text, new RectangleF((float)(w.Left * burned.Width), (float)(w.Top * burned.Height),
                    (float)(w.Width * burned.Width), (float)(w.Height * burned.Height)), null)).ToList()))
            .Where(l => l.Words.Count > 0).ToList();
        SearchablePdfWriter.Repaint(pdf, page, new ImagePage(PageImage.Drawn(burned), dpiX, dpiY,
            new OcrPage(lines, burned.Width, burned.Height, 0, "PDF")), ref font);
    }

    private static void Edit(PdfPage page, PageEdit edit)
    {
        var box = page.MediaBox;
        double width = box.Width, height = box.Height;

        if (!edit.Trim.IsZero && !edit.CutTrim)
        {
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append);
            var t = edit.Trim;
            gfx.DrawRectangle(XBrushes.White, 0, 0, width, t.Top * 72);
            gfx.DrawRectangle(XBrushes.White, 0, height - t.Bottom * 72, width, t.Bottom * 72);
            gfx.DrawRectangle(XBrushes.White, 0, 0, t.Left * 72, height);
            gfx.DrawRectangle(XBrushes.White, width - t.Right * 72, 0, t.Right * 72, height);
        }

        // Cutting and adding space move the page's edges; the content stays where it is.
        double x1 = box.X1, y1 = box.Y1, x2 = box.X2, y2 = box.Y2;
        if (!edit.Trim.IsZero && edit.CutTrim)
        {
            var t = edit.Trim;
            x1 += Math.Max(0, t.Left) * 72; x2 -= Math.Max(0, t.Right) * 72;
            y1 += Math.Max(0, t.Bottom) * 72; y2 -= Math.Max(0, t.Top) * 72;
        }
        if (!edit.AddSpace.IsZero && edit.KeepSize)
        {
            // Keeping the size shrinks the content into the page less the bands, keeping its shape, as on a picture.
            var s = edit.AddSpace;
            double w = x2 - x1, h = y2 - y1;
            double roomX = Math.Max(1, w - (Math.Max(0, s.Left) + Math.Max(0, s.Right)) * 72), roomY = Math.Max(1, h - (Math.Max(0, s.Top) + Math.Max(0, s.Bottom)) * 72);
            var scale = Math.Min(roomX / w, roomY / h);
            var left = x1 + Math.Max(0, s.Left) * 72 + (roomX - w * scale) / 2 - x1 * scale;
            var bottom = y1 + Math.Max(0, s.Bottom) * 72 + (roomY - h * scale) / 2 - y1 * scale;
            page.Contents.PrependContent().CreateStream(System.Text.Encoding.ASCII.GetBytes(
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"q {scale:0.#####} 0 0 {scale:0.#####} {left:0.###} {bottom:0.###} cm\n")));
            page.Contents.AppendContent().CreateStream("Q\n"u8.ToArray());
        }
        else if (!edit.AddSpace.IsZero)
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
            // The drawing starts at 0, 0, wherever the page's box now starts.
            gfx.TranslateTransform(page.MediaBox.X1, -page.MediaBox.Y1);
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
