/*
 * Renders one sample letter page as a 200-dpi, 8.5 by 11 inch image and returns it as a one-bit
 * TIFF byte array. Use installs Render as SamplePage's renderer, so it must run before pages are
 * drawn. Render draws onto a white colour bitmap from the top down: a clipped heading, a rule, the
 * body lines, then a centred "Page n of m" footer and the page ID right-aligned near the bottom.
 * RasterEditor then reduces the colour bitmap to one bit per pixel and writes it out as TIFF.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Studio.Core.Samples;

namespace Studio.Imaging;

/// <summary>
/// Draws sample-generation's letter pages (<see cref="SamplePage"/>) to 1-bit TIFF.
/// </summary>
public static class SamplePageRenderer
{
    private const int Dpi = 200;
    /// <summary>
    /// 1700 by 2200 pixels at 200 dpi is an 8.5 by 11 inch page.
    /// </summary>
    private const int PageWidth = 1700;
    private const int PageHeight = 2200;

    /// <summary>An inch in.</summary>
    private const int Margin = 200;

    public static void Use() => SamplePage.Renderer = Render;

    public static byte[] Render(SamplePageContent page)
    {
        using var image = new Bitmap(PageWidth, PageHeight, PixelFormat.Format24bppRgb);
        image.SetResolution(Dpi, Dpi);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.SmoothingMode = SmoothingMode.None;
            g.PageUnit = GraphicsUnit.Pixel;

            // The first page gets a larger title and starts lower (170 rather than 140).
            using var title = new Font("Arial", page.PageNumber == 1 ? 15 : 11, FontStyle.Bold, GraphicsUnit.Point);
            using var body = new Font("Arial", 11, FontStyle.Regular, GraphicsUnit.Point);
            using var small = new Font("Arial", 10, FontStyle.Regular, GraphicsUnit.Point);
            using var stamp = new Font("Arial", 12, FontStyle.Bold, GraphicsUnit.Point);
            using var rule = new Pen(Color.Black, 3f);

            // With 200-pixel margins the right edge is 1500, so text may span 1300 pixels.
            float right = PageWidth - Margin;
            float y = page.PageNumber == 1 ? 170f : 140f;

            string heading = Clip(g, page.Heading ?? "Document", title, right - Margin);
            g.DrawString(heading, title, Brushes.Black, Margin, y);
            y += title.GetHeight(g) + 12f;
            g.DrawLine(rule, Margin, y, right, y);
            y += 40f;

            float lineHeight = body.GetHeight(g) * 1.3f;
            foreach (string line in page.Lines)
            {
                // Lines that would start below 1870 are dropped without any notice.
                if (y > PageHeight - 330f)
                    break; // don't fall into the footer
                // Empty lines draw nothing but still advance y, so blank spacing is kept.
                if (line.Length > 0)
                    g.DrawString(line, body, Brushes.Black, Margin, y);
                y += lineHeight;
            }

            string footer = $"Page {page.PageNumber} of {page.PageCount}";
            SizeF footerSize = g.MeasureString(footer, small);
            g.DrawString(footer, small, Brushes.Black, (PageWidth - footerSize.Width) / 2f, PageHeight - 190f);

            string stampText = page.PageId;
            SizeF stampSize = g.MeasureString(stampText, stamp);
            g.DrawString(stampText, stamp, Brushes.Black, right - stampSize.Width, PageHeight - 130f);
        }

        // To one bit per pixel before saving.
        using var bilevel = RasterEditor.ToBilevel(image);
        bilevel.SetResolution(Dpi, Dpi);
        using var stream = new MemoryStream();
        RasterEditor.SaveTiff(bilevel, stream);
        return stream.ToArray();
    }

    /// <summary>Shortened with "..." so it fits <paramref name="width"/> pixels.</summary>
    private static string Clip(Graphics g, string text, Font font, float width)
    {
        if (g.MeasureString(text, font).Width <= width)
            return text;
        // Trimming stops at four characters, so a short result may still be wider than the width.
        while (text.Length > 4 && g.MeasureString(text + "...", font).Width > width)
            text = text[..^1];
        return text.TrimEnd() + "...";
    }
}
