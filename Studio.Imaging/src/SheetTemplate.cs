using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Core.Reporting;

namespace Studio.Imaging;

/// <summary>
/// One text block on a sheet: what it says, where it sits, and its look. <see cref="Size"/> is in
/// points whatever the page's DPI.
/// </summary>
public sealed class SheetBlock
{
    public string Text { get; set; } = "";
    public StampSpot Spot { get; set; } = StampSpot.Centre;
    public double Size { get; set; } = 14;
    public string Font { get; set; } = "Arial";
    public bool Bold { get; set; }
    public bool Italic { get; set; }

    /// <summary>A thin rule around the block.</summary>
    public bool Boxed { get; set; }

    /// <summary>
    /// A shallow copy is enough: every member is a string, number, bool or enum.
    /// </summary>
    public SheetBlock Copy() => (SheetBlock)MemberwiseClone();
}

/// <summary>
/// The shape of a standardized sheet: the kind produced in place of a placeholder page, or the cover
/// that stands ahead of a produced document.
/// </summary>
public sealed class SheetTemplate
{
    public const string Extension = ".begsheet";
    /// <summary>
    /// The filter also lists .idsheet, which opens with the same loader.
    /// </summary>
    public const string FileFilter = "Sheet templates (*.begsheet)|*.begsheet;*.idsheet|All files|*.*";

    public string PageSize { get; set; } = "Letter";
    public bool Landscape { get; set; }
    public double Margin { get; set; } = 0.75;

    /// <summary>Ringed in a thin rule.</summary>
    public bool Border { get; set; }

    /// <summary>A path, or <c>[FirmLogo]</c>; empty draws none.</summary>
    public string Logo { get; set; } = "";

    public StampSpot LogoSpot { get; set; } = StampSpot.TopCentre;
    /// <summary>
    /// The height follows the picture's own proportions; a 1.5 inch logo twice as wide as tall is
    /// 0.75 inch high.
    /// </summary>
    public double LogoWidth { get; set; } = 1.5;   // inches — judged by width, never by height
    public List<SheetBlock> Blocks { get; set; } = [];

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The firm's logo from the branding settings, as image bytes — or null when there's none. Used
    /// where a sheet names <c>[FirmLogo]</c> instead of a picture on disk.
    /// </summary>
    public static Func<byte[]?> FirmLogo { get; set; } = () =>
    {
        ReportBranding? branding = FirmBranding.Cached();
        return branding is { HasLogo: true } ? branding.Logo : null;
    };

    /// <summary>The default placeholder: a notice in the centre, the document's ID beneath, the page ID small in the corner.</summary>
    public static SheetTemplate Placeholder() => new()
    {
        Blocks =
        [
            new SheetBlock { Text = "Document Produced in Native Format", Spot = StampSpot.Centre, Size = 24, Bold = true },
            new SheetBlock { Text = "[DocID]", Spot = StampSpot.Centre, Size = 18 },
            new SheetBlock { Text = "[Page ID]", Spot = StampSpot.BottomRight, Size = 11 }
        ]
    };

    public static SheetTemplate Cover() => new()
    {
        Border = true,
        Logo = "[FirmLogo]",
        Blocks =
        [
            new SheetBlock { Text = "[BegBates] - [EndBates]", Spot = StampSpot.Centre, Size = 22, Bold = true },
            new SheetBlock { Text = "[Pages] pages", Spot = StampSpot.Centre, Size = 14 }
        ]
    };

    public static SheetTemplate Load(string path)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and is reported as empty.
            return JsonSerializer.Deserialize<SheetTemplate>(File.ReadAllText(path), Json)
                   ?? throw new InvalidDataException(Path.GetFileName(path) + " is empty.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " isn't a sheet template (" + exception.Message + ").", exception);
        }
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));

    public SheetTemplate Copy()
    {
        SheetTemplate copy = (SheetTemplate)MemberwiseClone();
        // Blocks are copied one by one so editing the copy can't change the original's list or
        // blocks.
        copy.Blocks = Blocks.Select(b => b.Copy()).ToList();
        return copy;
    }

    private Image? LoadLogo()
    {
        string path = Logo.Trim();
        if (path.Length == 0)
            return null;
        // The marker is matched whatever its case, after trimming; any other text is taken as a
        // file path.
        if (string.Equals(path, "[FirmLogo]", StringComparison.OrdinalIgnoreCase))
        {
            byte[]? bytes = FirmLogo();
            if (bytes is not { Length: > 0 })
                return null;
            // FromStream keeps the stream for the life of the image, so the image is copied while it is open.
            try
            {
                using MemoryStream stream = new(bytes);
                using Image loaded = Image.FromStream(stream);
                // Without this copy the returned image would keep using a stream already disposed
                // at the end of the block.
                return new Bitmap(loaded);
            }
            catch (ArgumentException)
            {
                // Bytes that aren't an image give no logo rather than failing the sheet.
                return null;
            }
        }
        // A path that doesn't exist gives no logo; an unreadable file there still throws.
        return File.Exists(path) ? Image.FromFile(path) : null;
    }

    /// <summary>Every variable the blocks use, once each.</summary>
    public IEnumerable<string> Names() =>
        Blocks.SelectMany(b => StampText.Names(b.Text)).Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>The page's width and height in inches, turned for landscape.</summary>
    public (double Width, double Height) Inches()
    {
        (double width, double height) = PageSize.ToUpperInvariant() switch
        {
            "A4" => (8.27, 11.69),
            "LEGAL" => (8.5, 14.0),
            _ => (8.5, 11.0)
        };
        return Landscape ? (height, width) : (width, height);
    }

    /// <summary>
    /// The sheet drawn as a bitmap. <paramref name="value"/> resolves one variable's name;
    /// <paramref name="dpi"/> is the page's own.
    /// </summary>
    public Bitmap Draw(Func<string, string> value, int dpi)
    {
        (double width, double height) = Inches();
        // Sizes are truncated, and kept at least one pixel: Letter at 300 DPI is 2550 by 3300.
        Bitmap bitmap = new(Math.Max(1, (int)(width * dpi)), Math.Max(1, (int)(height * dpi)), PixelFormat.Format24bppRgb);
        bitmap.SetResolution(dpi, dpi);
        using Graphics g = Graphics.FromImage(bitmap);
        g.Clear(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PageUnit = GraphicsUnit.Pixel;

        // The margin is held to a third of the shorter side, so the drawing area always keeps at
        // least a third of each dimension; 0.75 inch at 200 DPI is 150 pixels.
        float m = (float)(Math.Clamp(Margin, 0, Math.Min(width, height) / 3) * dpi);
        RectangleF page = new(m, m, bitmap.Width - 2 * m, bitmap.Height - 2 * m);

        // The border sits a tenth of an inch outside the margin, so text at the edge doesn't touch
        // it.
        if (Border)
            using (Pen rule = new(Color.Black, Math.Max(1, dpi / 50f)))
                g.DrawRectangle(rule, page.X - dpi / 10f, page.Y - dpi / 10f, page.Width + dpi / 5f, page.Height + dpi / 5f);

        float perPoint = dpi / 72f;
        float gap = dpi / 12f;                                   // between blocks at one spot

        // Each spot holds its blocks' measures and what to do with them once their rectangles exist.
        Dictionary<StampSpot, List<(SizeF Size, Action<PointF, float> Paint)>> bySpot = [];
        // Blocks are only gathered here; they can't be positioned until every block at the same
        // spot is measured.
        void Place(StampSpot spot, SizeF size, Action<PointF, float> paint)
        {
            if (!bySpot.TryGetValue(spot, out List<(SizeF Size, Action<PointF, float> Paint)>? list))
                bySpot[spot] = list = [];
            list.Add((size, paint));
        }

        // The logo is added before any block, so at a shared spot it always comes first, above the
        // text.
        Image? logo = LoadLogo();
        if (logo != null)
        {
            // Held to the page width, so a wide logo setting can't overrun the margins.
            float lw = (float)Math.Clamp(LogoWidth * dpi, 1, page.Width);
            float lh = lw * logo.Height / logo.Width;
            Place(LogoSpot, new SizeF(lw, lh), (at, _) => g.DrawImage(logo, at.X, at.Y, lw, lh));
        }

        List<Font> fonts = [];
        try
        {
            foreach (SheetBlock block in Blocks)
            {
                // Line breaks are made \n before filling, so a template saved with Windows line
                // endings measures the same.
                string text = StampText.Fill(block.Text.Replace("\r\n", "\n"), value);
                // A block whose variables all fill empty is skipped and leaves no gap at its spot.
                if (text.Trim().Length == 0)
                    continue;
                Font font = MakeFont(block, perPoint);
                // Fonts are kept alive until the deferred painting has run, then disposed together
                // in the finally.
                fonts.Add(font);
                SizeF measure = g.MeasureString(text, font, (int)page.Width);
                float pad = block.Boxed ? dpi / 12f : 0;
                // The block's rectangle is clipped to the page width; measuring was already
                // wrapped to it.
                SizeF size = new(Math.Min(page.Width, measure.Width + 2 * pad), measure.Height + 2 * pad);
                StringAlignment align = Column(block.Spot) switch { 0 => StringAlignment.Near, 2 => StringAlignment.Far, _ => StringAlignment.Center };
                bool boxed = block.Boxed;
                Place(block.Spot, size, (at, _) =>
                {
                    RectangleF frame = new(at.X, at.Y, size.Width, size.Height);
                    if (boxed)
                    {
                        using (Pen rule = new(Color.Black, Math.Max(1, dpi / 72f)))
                            g.DrawRectangle(rule, frame.X, frame.Y, frame.Width, frame.Height);
                        frame.Inflate(-pad, -pad);
                    }
                    using StringFormat format = new() { Alignment = align };
                    g.DrawString(text, font, Brushes.Black, frame, format);
                });
            }

            foreach ((StampSpot spot, List<(SizeF Size, Action<PointF, float> Paint)> items) in bySpot)
            {
                float total = items.Sum(i => i.Size.Height) + gap * (items.Count - 1);
                // Row 0 stacks down from the top, row 2 ends at the bottom margin, the middle
                // centres the whole stack.
                float y = Row(spot) switch { 0 => page.Top, 2 => page.Bottom - total, _ => page.Top + (page.Height - total) / 2 };
                foreach ((SizeF size, Action<PointF, float> paint) in items)
                {
                    float x = Column(spot) switch { 0 => page.Left, 2 => page.Right - size.Width, _ => page.Left + (page.Width - size.Width) / 2 };
                    paint(new PointF(x, y), size.Width);
                    y += size.Height + gap;
                }
            }
        }
        finally
        {
            foreach (Font font in fonts)
                font.Dispose();
            logo?.Dispose();
        }

        return bitmap;
    }

    private static int Row(StampSpot s) => (int)s / 3;
    private static int Column(StampSpot s) => (int)s % 3;

    private static Font MakeFont(SheetBlock block, float points)
    {
        FontStyle style = (block.Bold ? FontStyle.Bold : 0) | (block.Italic ? FontStyle.Italic : 0);
        // Sizes are held to 4–200 points; 14 points at 200 DPI is about 38.9 pixels.
        float size = (float)Math.Clamp(block.Size, 4, 200) * points;
        try
        {
            // A blank family name falls back to Arial.
            return new Font(block.Font.Trim().Length > 0 ? block.Font : "Arial", size, style, GraphicsUnit.Pixel);
        }
        catch (ArgumentException)
        {
            // A family that isn't installed; measure in the default face rather than lose the block.
            return new Font("Arial", size, style, GraphicsUnit.Pixel);
        }
    }
}
