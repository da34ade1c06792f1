/*
 * Builds letter-size synthetic pages whose ground-truth text is known exactly. Make picks a
 * generator: Letter or Table draws onto a white canvas from Blank, and the tokens come from a
 * Random seeded from the arguments, so equal arguments repeat the same text. Skew, Noisy and
 * Threshold then take that page, dispose its bitmap and return a record copy with a new picture
 * and the same Text. Noisy and Threshold pass the page through GrayPage and pack the result with
 * ToBilevel into a 1-bit image. The caller owns the returned page and releases its bitmap through
 * Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace Studio.Imaging.Searchable;

/// <summary>A synthetic scanned page with its ground-truth content.</summary>
public sealed record SyntheticPage(string Name, Bitmap Picture, string Text) : IDisposable
{
    public void Dispose() => Picture.Dispose();
}

/// <summary>
/// Generates synthetic scanned pages for benchmarks and design probes. Each
/// page has known ground-truth text so recognition and redactor coverage can
/// be measured without the client corpus: printed-style pages, pages rendered
/// at other resolutions, noise, skew, small print, fax-quality pages and tables.
/// </summary>
public static class SyntheticPages
{
    /// <summary>
    /// Vocabulary for plain word tokens; Token draws from it for 8 of its 14 outcomes.
    /// </summary>
    private static readonly string[] Words = [
        "the", "agreement", "between", "parties", "shall", "remain", "in", "effect", "until", "terminated",
        "by", "written", "notice", "invoice", "payment", "received", "account", "balance", "schedule", "meeting",
        "please", "review", "attached", "documents", "confidential", "privileged", "counsel", "regarding", "shipment", "delivery",
        "warehouse", "quarterly", "report", "revenue", "expenses", "approved", "budget", "project", "deadline", "contract",
        "amendment", "signature", "office", "manager", "director", "employee", "records", "policy", "insurance", "claim",
        "settlement", "discovery", "production", "request", "response", "of", "and", "for", "with", "to", "from",
        "on", "we", "will", "have", "been", "our", "your", "this", "that", "which", "after", "before",
        "customer", "supplier", "pricing", "terms", "conditions", "liability", "indemnity", "jurisdiction", "arbitration", "board"];

    /// <summary>
    /// The first 12 entries are surnames and the last 8 are cities; Table relies on that split by
    /// index.
    /// </summary>
    private static readonly string[] Names = [
        "Johnson", "Martinez", "Nguyen", "Okafor", "Schmidt", "Rossi", "Patel", "Kowalski", "Anderson", "Fischer",
        "Dubois", "Tanaka", "Chicago", "Houston", "Denver", "Atlanta", "Boston", "Seattle", "Phoenix", "Portland"];

    /// <summary>One realistic business token.</summary>
    private static string Token(Random r) => r.Next(14) switch
    {
        0 => Names[r.Next(Names.Length)],
        1 => r.Next(1, 9999).ToString(System.Globalization.CultureInfo.InvariantCulture),
        2 => $"${r.Next(1, 999):N0},{r.Next(100, 999)}.{r.Next(10, 99)}",
        3 => $"{r.Next(1, 13):00}/{r.Next(1, 29):00}/20{r.Next(10, 27)}",
        4 => $"ABC{r.Next(0, 999999):000000}",
        5 => Names[r.Next(Names.Length)].ToLowerInvariant() + "@example.com",
        _ => Words[r.Next(Words.Length)]
    };

    /// <summary>
    /// Any kind without a case throws ArgumentOutOfRangeException. Skewed, NoisyScan and Fax build
    /// a Letter page first and hand it to a post-processor that replaces its bitmap.
    /// </summary>
    public static SyntheticPage Make(SyntheticKind kind, int seed = 1) => kind switch
    {
        SyntheticKind.Clean300 => Letter("Clean page, 300 dpi", seed, dpi: 300, points: 11, fontName: "Times New Roman"),
        SyntheticKind.Clean200 => Letter("Clean page, 200 dpi", seed, dpi: 200, points: 11, fontName: "Arial"),
        SyntheticKind.Skewed => Skew(Letter("Slanted page (3°), 300 dpi", seed, dpi: 300, points: 11, fontName: "Times New Roman"), 3),
        SyntheticKind.NoisyScan => Noisy(Letter("Noisy black-and-white scan, 300 dpi", seed, dpi: 300, points: 11, fontName: "Courier New"), seed),
        SyntheticKind.SmallPrint => Letter("Small print (7 pt), 300 dpi", seed, dpi: 300, points: 7, fontName: "Arial"),
        SyntheticKind.Table => Table("Ruled table, 300 dpi", seed, dpi: 300),
        SyntheticKind.Fax => Threshold(Letter("Fax, 150 dpi black and white", seed, dpi: 150, points: 11, fontName: "Arial"), dpi: 150),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>
    /// Page of 8.5 by 11 inches at the given dpi, for example 2550 by 3300 pixels at 300 dpi. Pixel
    /// units let callers scale fonts and positions by dpi themselves. The caller must dispose both
    /// the returned bitmap and g.
    /// </summary>
    private static Bitmap Blank(int dpi, out Graphics g)
    {
        var bitmap = new Bitmap((int)(8.5 * dpi), 11 * dpi, PixelFormat.Format24bppRgb);
        bitmap.SetResolution(dpi, dpi);
        g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.PageUnit = GraphicsUnit.Pixel;
        return bitmap;
    }

    /// <summary>Body text of wrapped word lines, both as a bitmap and as its extractable text.</summary>
    private static SyntheticPage Letter(string name, int seed, int dpi, float points, string fontName)
    {
        // Mixes seed, point size and dpi so that kinds sharing a seed still get different text;
        // seed 1, 11 pt and 300 dpi give 7919 + 341 + 300 = 8560.
        var r = new Random((seed * 7919) + ((int)points * 31) + dpi);
        var bitmap = Blank(dpi, out var g);
        using (g)
        using (var font = new Font(fontName, points * dpi / 72f, GraphicsUnit.Pixel))
        {
            var text = new System.Text.StringBuilder();

            // A one-inch margin on every side; the right edge is enforced by the width test below.
            int margin = dpi;
            var width = bitmap.Width - margin;
            var lineHeight = font.GetHeight(g) * 1.25f;
            var y = (float)margin;

            var line = new System.Text.StringBuilder();
            // Draws the pending line at y, records it with a newline in the ground truth and moves
            // y down. An empty line does nothing, so repeated calls are harmless.
            void Flush()
            {
                if (line.Length == 0)
                {
                    return;
                }
                g.DrawString(line.ToString(), font, Brushes.Black, margin, y);
                text.Append(line).Append('\n');
                line.Clear();
                y += lineHeight;
            }
            // Stops while two more line heights still fit above the bottom margin, so the final
            // Flush after the loop also lands inside the page.
            while (y + (lineHeight * 2) < bitmap.Height - margin)
            {
                var token = Token(r);
                var candidate = line.Length == 0 ? token : line + " " + token;
                // If adding the token would cross the right margin, the current line is emitted
                // first and the token starts a new line. A single token wider than the page still
                // gets a line of its own.
                if (margin + g.MeasureString(candidate, font).Width > width)
                {
                    Flush();
                }
                if (line.Length > 0)
                {
                    line.Append(' ');
                }
                line.Append(token);
                // About one token in 90 ends a paragraph. The extra 0.6-line gap appears only in
                // the image, because the text still gets a single newline.
                if (r.Next(90) == 0)
                {
                    Flush();
                    y += lineHeight * 0.6f;
                }
            }
            Flush();

            return new SyntheticPage(name, bitmap, text.ToString());
        }
    }

    /// <summary>Form-like page: a ruled table of labelled cells with values and exact ground truth.</summary>
    private static SyntheticPage Table(string name, int seed, int dpi)
    {
        // The seed is kept independent of dpi, so the table content depends only on seed.
        var r = new Random(seed * 104729);
        var bitmap = Blank(dpi, out var g);
        using (g)
        using (var body = new Font("Arial", 10 * dpi / 72f, GraphicsUnit.Pixel))
        using (var header = new Font("Arial", 10 * dpi / 72f, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var pen = new Pen(Color.Black, Math.Max(1, dpi / 150f)))
        {
            var text = new System.Text.StringBuilder();

            // Header band with labels; value rows below it, each cell text floating
            // inside its own box so a layout engine that keeps spacing sees a table.
            string[] labels = ["Date", "Invoice", "Customer", "City", "Amount"];
            // Column widths in inches, 7.0 in total; starting 0.75 inch from the left, the table
            // ends at 7.75 inches.
            var widths = new[] { 1.3, 1.4, 1.6, 1.3, 1.4 }.Select(w => (float)(w * dpi)).ToArray();
            float left = dpi * 0.75f;
            float top = dpi;
            float rowHeight = body.GetHeight(g) * 1.8f;
            // Fills the page height minus two inches. At 300 dpi the ruled table can extend past
            // the one-inch top offset by up to one row height below 10 inches.
            int rows = (int)((bitmap.Height - (2 * dpi)) / rowHeight);
            for (int i = 0; i < rows; i++)
            {
                float x = left;
                // Row 0 is the header band. Later rows draw a date, an invoice number, a surname
                // from the first 12 Names and a city from the last 8.
                string[] values = i == 0 ? labels : [
                    $"{r.Next(1, 13):00}/{r.Next(1, 29):00}/20{r.Next(10, 27)}",
                    $"INV-{r.Next(10000, 99999)}",
                    Names[r.Next(12)],
                    Names[12 + r.Next(8)],
                    $"${r.Next(1, 99):N0},{r.Next(100, 999)}.{r.Next(10, 99)}"
                ];
                for (int c = 0; c < values.Length; c++)
                {
                    // Each cell gets its own rectangle, with text inset 0.08 inch from the left
                    // and 0.2 row height from the top.
                    g.DrawRectangle(pen, x, top + (i * rowHeight), widths[c], rowHeight);
                    g.DrawString(values[c], i == 0 ? header : body, Brushes.Black,
                        x + (dpi * 0.08f), top + (i * rowHeight) + (rowHeight * 0.2f));
                    x += widths[c];
                }
                // The ground truth is one line per row with cells joined by single spaces and no
                // column markers.
                text.Append(string.Join(" ", values)).Append('\n');
            }

            return new SyntheticPage(name, bitmap, text.ToString());
        }
    }

    /// <summary>Rotates the page about its centre; the ground-truth text is kept as is.</summary>
    private static SyntheticPage Skew(SyntheticPage page, float degrees)
    {
        var source = page.Picture;
        var bitmap = new Bitmap(source.Width, source.Height, PixelFormat.Format24bppRgb);
        bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.White);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bicubic;
            // Translate, rotate and translate back turn the image about its centre instead of the
            // origin. Corners rotated off the canvas are lost, and exposed areas stay white.
            g.TranslateTransform(source.Width / 2f, source.Height / 2f);
            g.RotateTransform(degrees);
            g.TranslateTransform(-source.Width / 2f, -source.Height / 2f);
            g.DrawImage(source, 0, 0, source.Width, source.Height);
        }
        // The input page's bitmap is released here, so the caller must use only the returned copy.
        source.Dispose();
        return page with { Picture = bitmap };
    }

    /// <summary>
    /// Speckle and salt noise on top of a mild blur, then re-binarized, so the
    /// page is delivered as bilevel input like a black-and-white scan.
    /// </summary>
    private static SyntheticPage Noisy(SyntheticPage page, int seed)
    {
        var gray = GrayPage.From(page.Picture);
        var r = new Random(seed * 31337);

        var pixels = gray.Pixels;
        var width = gray.Width;
        // The blur reads from pixels and writes into a clone, so already blurred neighbours never
        // feed back. Edge rows and columns keep their original values.
        var blurred = (byte[])pixels.Clone();
        for (int y = 1; y < gray.Height - 1; y++)
        {
            for (int x = 1; x < width - 1; x++)
            {
                int i = (y * width) + x;
                // Weights are 4 for the centre and 1 for each of the four neighbours, divided by
                // 8; a white pixel beside one black neighbour becomes (1020 + 765) / 8 = 223.
                blurred[i] = (byte)((pixels[i] * 4 + pixels[i - 1] + pixels[i + 1] + pixels[i - width] + pixels[i + width]) / 8);
            }
        }
        for (int i = 0; i < blurred.Length; i++)
        {
            // One roll per pixel: under 0.012 sets it black, 0.012 to 0.02 sets it white, and
            // otherwise it shifts by -40 to +40, clamped. For example 230 + 35 clamps to 255.
            double roll = r.NextDouble();
            if (roll < 0.012)
            {
                blurred[i] = 0;
            }
            else if (roll < 0.02)
            {
                blurred[i] = 255;
            }
            else
            {
                blurred[i] = (byte)Math.Clamp(blurred[i] + r.Next(-40, 41), 0, 255);
            }
        }

        page.Picture.Dispose();
        var noisy = new GrayPage(blurred, width, gray.Height, gray.Dpi).Binarize();
        return page with { Picture = ToBilevel(noisy) };
    }

    private static SyntheticPage Threshold(SyntheticPage page, int dpi)
    {
        // GrayPage does the binarizing; this method only swaps the bitmap and frees the old one.
        var gray = GrayPage.From(page.Picture).Binarize();
        page.Picture.Dispose();
        return page with { Picture = ToBilevel(gray) };
    }

    private static Bitmap ToBilevel(GrayPage page)
    {
        var bitmap = new Bitmap(page.Width, page.Height, PixelFormat.Format1bppIndexed);
        bitmap.SetResolution(page.Dpi, page.Dpi);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, page.Width, page.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        try
        {
            // Buffer sized to the absolute stride, which includes row padding. Clearing it per row
            // resets every pixel to index 0 before light pixels are set.
            var row = new byte[Math.Abs(data.Stride)];
            for (int y = 0; y < page.Height; y++)
            {
                Array.Clear(row);
                int offset = y * page.Width;
                for (int x = 0; x < page.Width; x++)
                {
                    // Values of 128 or more set the bit to palette index 1, white in the default
                    // 1-bit palette; darker pixels stay black.
                    if (page.Pixels[offset + x] >= 128)
                    {
                        // Bits are packed most significant first, so x = 10 sets byte 1 with mask
                        // 0x20.
                        row[x >> 3] |= (byte)(0x80 >> (x & 7));
                    }
                }
                // Each row is written at Scan0 plus y times the stride, matching the locked
                // bitmap's row layout.
                System.Runtime.InteropServices.Marshal.Copy(row, 0, data.Scan0 + (y * data.Stride), row.Length);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
