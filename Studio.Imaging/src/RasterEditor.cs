using System.Buffers.Binary;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using BitMiracle.LibTiff.Classic;

namespace Studio.Imaging;

/// <summary>
/// The pixel work on page images: edits (turns, trims, margins, clean-up, redaction boxes, stamps and
/// stickers) drawn onto a page, the colour checks, and TIFF writing (Group 4 for black and white,
/// several pages in one file) through LibTiff.
/// </summary>
internal static class RasterEditor
{
    /// <summary>The resolution taken for an image that doesn't say its own.</summary>
    private const float UnknownDpi = 300f;

    /// <summary>Edits every page of <paramref name="source"/> into <paramref name="target"/>, in the source's
    /// own format; black-and-white pages stay black and white. Returns how many pages were changed; when
    /// none is, nothing is written.</summary>
    public static int Process(string source, string target, Func<int, PageEdit?> editFor)
    {
        using var stream = new MemoryStream(File.ReadAllBytes(source));
        using var image = Image.FromStream(stream, false, false);
        var frames = image.FrameDimensionsList.Contains(FrameDimension.Page.Guid) ? image.GetFrameCount(FrameDimension.Page) : 1;
        var pages = new List<Bitmap>();
        var changed = 0;
        try
        {
            for (var f = 0; f < frames; f++)
            {
                if (frames > 1) image.SelectActiveFrame(FrameDimension.Page, f);
                var bilevel = IsBilevel(image);
                using var rgb = ToRgb(image);
                var edit = editFor(f);
                Bitmap page;
                if (edit is null || edit.IsEmpty) page = (Bitmap)rgb.Clone();
                else { page = Apply(rgb, edit, bilevel); changed++; }
                if (bilevel)
                {
                    var bw = ToBilevel(page);
                    page.Dispose();
                    page = bw;
                }
                pages.Add(page);
            }
            if (changed == 0) return 0;
            // The target's folder is made as it's needed, as a script's output folder may be new.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!);
            switch (Path.GetExtension(target).ToLowerInvariant())
            {
                case ".tif" or ".tiff":
                    using (var output = File.Create(target)) SaveTiff(pages, output);
                    break;
                case ".jpg" or ".jpeg":
                    SaveJpeg(pages[0], target);
                    break;
                case ".png":
                    pages[0].Save(target, ImageFormat.Png);
                    break;
                default:
                    pages[0].Save(target, ImageFormat.Bmp);
                    break;
            }
            return changed;
        }
        finally
        {
            foreach (var p in pages) p.Dispose();
        }
    }

    /// <summary>A new page with <paramref name="edit"/> drawn on <paramref name="page"/>: redaction boxes first
    /// (where they were marked), then the turn, clean-up, trim and margins, then stamps and stickers on the
    /// finished page. With <paramref name="paleIsLight"/> the result is shown as black and white, the way
    /// a black-and-white page is saved.</summary>
    public static Bitmap Apply(Bitmap page, PageEdit edit, bool paleIsLight = false)
    {
        var current = ToRgb(page);
        try
        {
            var wide = current.Width > current.Height;
            var redact = edit.RedactOnly switch
            {
                RotateWhich.Landscape => wide,
                RotateWhich.Portrait => !wide,
                _ => true,
            };
            if (redact && edit.Redactions.Count > 0)
            {
                using var g = Graphics.FromImage(current);
                foreach (var box in edit.Redactions) DrawBox(g, box, current);
            }

            var turn = edit.RotationFor(current.Width, current.Height);
            if (turn != 0) Replace(ref current, Turn(current, turn));

            if (edit.CleanUp is { IsEmpty: false } cleanUp) Replace(ref current, ImageCleanUp.Apply(current, cleanUp));
            if (!edit.Trim.IsZero) Replace(ref current, Trim(current, edit.Trim, edit.CutTrim));
            if (!edit.AddSpace.IsZero) Replace(ref current, AddSpace(current, edit.AddSpace, edit.KeepSize));

            using (var g = Graphics.FromImage(current))
            {
                g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PageUnit = GraphicsUnit.Pixel;
                foreach (var stamp in edit.Stamps) DrawStamp(g, stamp, edit.Style, edit.Gaps, edit.ClearBehindText, current);
                foreach (var sticker in edit.Stickers.Where(s => !s.IsEmpty)) DrawSticker(g, sticker, current.Width, current.Height, DpiX(current), DpiY(current));
            }

            if (paleIsLight)
            {
                using var bw = ToBilevel(current);
                Replace(ref current, ToRgb(bw));
            }
            return current;
        }
        catch
        {
            current.Dispose();
            throw;
        }
    }

    /// <summary>A 24-bit copy of the image's current frame on white, keeping its resolution.</summary>
    public static Bitmap ToRgb(Image image)
    {
        var copy = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
        copy.SetResolution(DpiX(image), DpiY(image));
        using var g = Graphics.FromImage(copy);
        g.Clear(Color.White);
        g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        return copy;
    }

    /// <summary>A one-bit copy: each pixel darker than the middle grey is black.</summary>
    public static Bitmap ToBilevel(Bitmap image)
    {
        using var rgb = image.PixelFormat == PixelFormat.Format24bppRgb ? null : ToRgb(image);
        var source = rgb ?? image;
        int width = source.Width, height = source.Height;
        var bits = new Bitmap(width, height, PixelFormat.Format1bppIndexed);
        bits.SetResolution(DpiX(image), DpiY(image));
        var from = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var to = bits.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
        try
        {
            var row = new byte[from.Stride];
            var packed = new byte[to.Stride];
            // The palette of a new one-bit bitmap is black then white, so a set bit is white.
            for (var y = 0; y < height; y++)
            {
                Marshal.Copy(from.Scan0 + y * from.Stride, row, 0, from.Stride);
                Array.Clear(packed);
                for (var x = 0; x < width; x++)
                {
                    int i = x * 3;
                    if (row[i] * 114 + row[i + 1] * 587 + row[i + 2] * 299 >= 128_000) packed[x >> 3] |= (byte)(0x80 >> (x & 7));
                }
                Marshal.Copy(packed, 0, to.Scan0 + y * to.Stride, to.Stride);
            }
        }
        finally
        {
            source.UnlockBits(from);
            bits.UnlockBits(to);
        }
        return bits;
    }

    /// <summary>Whether the image's current frame is one bit a pixel, by its pixel format or, where the
    /// decoder widens it, by its TIFF BitsPerSample tag.</summary>
    public static bool IsBilevel(Image image)
    {
        if (image.PixelFormat == PixelFormat.Format1bppIndexed) return true;
        if (!image.PropertyIdList.Contains(258)) return false;
        var bits = image.GetPropertyItem(258)?.Value;
        return bits is { Length: >= 2 } && BitConverter.ToUInt16(bits, 0) == 1 && (bits.Length == 2 || !image.PropertyIdList.Contains(277)
            || image.GetPropertyItem(277)?.Value is not { Length: >= 2 } samples || BitConverter.ToUInt16(samples, 0) == 1);
    }

    /// <summary>Whether the picture has colour in it, not just greys: more than one pixel in five thousand
    /// whose red, green and blue differ by more than a little (a small coloured stamp counts).</summary>
    public static bool HasColour(Bitmap picture)
    {
        using var rgb = picture.PixelFormat == PixelFormat.Format24bppRgb ? null : ToRgb(picture);
        var source = rgb ?? picture;
        var data = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var row = new byte[data.Stride];
            long coloured = 0, seen = 0;
            for (var y = 0; y < source.Height; y += 2)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                for (var x = 0; x < source.Width; x += 2)
                {
                    int i = x * 3, b = row[i], g = row[i + 1], r = row[i + 2];
                    seen++;
                    if (Math.Max(r, Math.Max(g, b)) - Math.Min(r, Math.Min(g, b)) > 60) coloured++;
                }
            }
            return coloured * 5000 > seen;
        }
        finally
        {
            source.UnlockBits(data);
        }
    }

    /// <summary>Where a sticker falls, in inches from the top left, on a page of that size.</summary>
    public static (double Left, double Top, double Right, double Bottom) StickerBox(Sticker sticker, double widthInches, double heightInches)
    {
        using var scratch = new Bitmap(1, 1);
        using var g = Graphics.FromImage(scratch);
        g.PageUnit = GraphicsUnit.Pixel;
        // Laid out in points, 72 to the inch, as the page is drawn at any resolution.
        var (x, y, width, height, _) = StickerLayout.Place(sticker, (float)(widthInches * 72), (float)(heightInches * 72), 72, 72, line => Measure(g, line, 72));
        return (x / 72d, y / 72d, (x + width) / 72d, (y + height) / 72d);
    }

    /// <summary>Writes the pages as one TIFF: one-bit pages in CCITT Group 4, others as RGB with LZW.</summary>
    public static void SaveTiff(IReadOnlyList<Bitmap> pages, Stream target)
    {
        using var tiff = Tiff.ClientOpen("page", "w", new NonClosing(target), new TiffStream())
            ?? throw new IOException("The TIFF file couldn't be started.");
        for (var p = 0; p < pages.Count; p++)
        {
            var page = pages[p];
            var bilevel = page.PixelFormat == PixelFormat.Format1bppIndexed;
            tiff.SetField(TiffTag.SUBFILETYPE, FileType.PAGE);
            tiff.SetField(TiffTag.PAGENUMBER, p, pages.Count);
            tiff.SetField(TiffTag.IMAGEWIDTH, page.Width);
            tiff.SetField(TiffTag.IMAGELENGTH, page.Height);
            tiff.SetField(TiffTag.XRESOLUTION, (double)DpiX(page));
            tiff.SetField(TiffTag.YRESOLUTION, (double)DpiY(page));
            tiff.SetField(TiffTag.RESOLUTIONUNIT, ResUnit.INCH);
            tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            tiff.SetField(TiffTag.ROWSPERSTRIP, page.Height);
            if (bilevel)
            {
                tiff.SetField(TiffTag.BITSPERSAMPLE, 1);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.COMPRESSION, Compression.CCITTFAX4);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISWHITE);
                tiff.SetField(TiffTag.FILLORDER, FillOrder.MSB2LSB);
            }
            else
            {
                tiff.SetField(TiffTag.BITSPERSAMPLE, 8);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 3);
                tiff.SetField(TiffTag.COMPRESSION, Compression.LZW);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
            }
            var format = bilevel ? PixelFormat.Format1bppIndexed : PixelFormat.Format24bppRgb;
            // A one-bit page whose first palette entry is black has white as a set bit, the other way
            // round from min-is-white, so its bits are turned over.
            var invert = bilevel && page.Palette.Entries is { Length: > 0 } palette && palette[0].GetBrightness() < 0.5f;
            var data = page.LockBits(new Rectangle(0, 0, page.Width, page.Height), ImageLockMode.ReadOnly, format);
            try
            {
                var length = bilevel ? (page.Width + 7) / 8 : page.Width * 3;
                var row = new byte[data.Stride];
                for (var y = 0; y < page.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, data.Stride);
                    if (invert) for (var i = 0; i < length; i++) row[i] = (byte)~row[i];
                    // GDI+ keeps blue first; TIFF wants red first.
                    if (!bilevel) for (var i = 0; i < length; i += 3) (row[i], row[i + 2]) = (row[i + 2], row[i]);
                    tiff.WriteScanline(row, y);
                }
            }
            finally
            {
                page.UnlockBits(data);
            }
            tiff.WriteDirectory();
        }
    }

    /// <summary>One page as a one-page TIFF file, Group 4 when it is one bit a pixel.</summary>
    public static void SaveTiff(Bitmap page, string path)
    {
        using var output = File.Create(path);
        SaveTiff([page], output);
    }

    /// <summary>One page as a one-page TIFF into a stream.</summary>
    public static void SaveTiff(Bitmap page, Stream target) => SaveTiff([page], target);

    /// <summary>A page as a JPEG of good quality, keeping the page's resolution.</summary>
    public static void SaveJpeg(Bitmap page, string path)
    {
        using var rgb = page.PixelFormat == PixelFormat.Format24bppRgb ? null : ToRgb(page);
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1);
        quality.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 90L);
        using var encoded = new MemoryStream();
        (rgb ?? page).Save(encoded, jpeg, quality);
        var bytes = encoded.ToArray();
        // libgdiplus writes no density into the JFIF header: its units (byte 13, 1 = dots per inch) and
        // the X and Y density after it are set from the page.
        if (bytes.AsSpan(6, 5).SequenceEqual("JFIF\0"u8))
        {
            bytes[13] = 1;
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(14), (ushort)Math.Round(DpiX(page)));
            BinaryPrimitives.WriteUInt16BigEndian(bytes.AsSpan(16), (ushort)Math.Round(DpiY(page)));
        }
        File.WriteAllBytes(path, bytes);
    }

    /// <summary>Draws one sticker on a page <paramref name="width"/> by <paramref name="height"/> pixels.</summary>
    internal static void DrawSticker(Graphics g, Sticker sticker, float width, float height, float dpiX, float dpiY)
    {
        var (x, y, w, h, placements) = StickerLayout.Place(sticker, width, height, dpiX, dpiY, line => Measure(g, line, dpiY));
        var box = new RectangleF(x, y, w, h);
        if (sticker.Fill is { } fill)
        {
            using var brush = new SolidBrush(Color.FromArgb(fill.R, fill.G, fill.B));
            if (sticker.Border == StickerBorder.Rounded) { using var path = Rounded(box, dpiX * 0.08f); g.FillPath(brush, path); }
            else g.FillRectangle(brush, box);
        }
        var c = sticker.BorderColour;
        using var pen = new Pen(Color.FromArgb(c.R, c.G, c.B), (float)(sticker.BorderWidth * dpiY / 72));
        var inset = pen.Width / 2;
        var edge = RectangleF.FromLTRB(box.Left + inset, box.Top + inset, box.Right - inset, box.Bottom - inset);
        switch (sticker.Border)
        {
            case StickerBorder.Box:
                g.DrawRectangle(pen, edge.X, edge.Y, edge.Width, edge.Height);
                break;
            case StickerBorder.Rounded:
                using (var path = Rounded(edge, dpiX * 0.08f)) g.DrawPath(pen, path);
                break;
            case StickerBorder.Double:
                g.DrawRectangle(pen, edge.X, edge.Y, edge.Width, edge.Height);
                var gap = pen.Width * 2;
                g.DrawRectangle(pen, edge.X + gap, edge.Y + gap, edge.Width - 2 * gap, edge.Height - 2 * gap);
                break;
        }
        foreach (var placed in placements)
        {
            using var font = FontFor(placed.Line.Style, dpiY);
            var colour = placed.Line.Style.Colour;
            using var brush = new SolidBrush(Color.FromArgb(colour.R, colour.G, colour.B));
            g.DrawString(placed.Line.Text, font, brush, placed.X, placed.Y, StringFormat.GenericTypographic);
            if (placed.Line.RuleBelow)
            {
                var ruleY = StickerLayout.RuleY(placed, dpiY);
                g.DrawLine(pen, x + w * 0.1f, ruleY, x + w * 0.9f, ruleY);
            }
        }
    }

    /// <summary>A stamp's lines in their spot, inside the gaps, on a white ground when asked.</summary>
    private static void DrawStamp(Graphics g, Stamp stamp, StampStyle fallback, Edges gaps, bool clearBehind, Bitmap page)
    {
        var lines = stamp.Lines;
        if (lines.Count == 0) return;
        var style = stamp.Style ?? fallback;
        float dpiX = DpiX(page), dpiY = DpiY(page);
        using var font = FontFor(style, dpiY);
        var widths = lines.Select(l => g.MeasureString(l, font, PointF.Empty, StringFormat.GenericTypographic).Width).ToList();
        var lineHeight = (float)(style.Size * 1.2 * dpiY / 72);
        float left = (float)(gaps.Left * dpiX), top = (float)(gaps.Top * dpiY);
        float width = page.Width - left - (float)(gaps.Right * dpiX), height = page.Height - top - (float)(gaps.Bottom * dpiY);
        var places = StampLayout.Place(stamp.Spot, left, top, width, height, widths, lineHeight).ToList();
        using var ink = new SolidBrush(Color.FromArgb(style.Colour.R, style.Colour.G, style.Colour.B));
        for (var i = 0; i < lines.Count; i++)
        {
            if (clearBehind && widths[i] > 0) g.FillRectangle(Brushes.White, places[i].X - 2, places[i].Y, widths[i] + 4, lineHeight);
            g.DrawString(lines[i], font, ink, places[i].X, places[i].Y, StringFormat.GenericTypographic);
        }
    }

    /// <summary>A redaction box: <see cref="RedactBox.OfPage"/> boxes are fractions of the page, others inches.</summary>
    private static void DrawBox(Graphics g, RedactBox box, Bitmap page)
    {
        var rect = box.OfPage
            ? new RectangleF((float)(box.Left * page.Width), (float)(box.Top * page.Height), (float)(box.Width * page.Width), (float)(box.Height * page.Height))
            : new RectangleF((float)(box.Left * DpiX(page)), (float)(box.Top * DpiY(page)), (float)(box.Width * DpiX(page)), (float)(box.Height * DpiY(page)));
        using var fill = new SolidBrush(Color.FromArgb(box.Fill.R, box.Fill.G, box.Fill.B));
        g.FillRectangle(fill, rect);
        if (string.IsNullOrWhiteSpace(box.Label) || rect.Height < 4) return;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        var size = Math.Min(rect.Height * 0.6f, 12f * DpiY(page) / 72f);
        using var font = new Font("Arial", Math.Max(1f, size), FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter };
        g.DrawString(box.Label, font, box.Fill.IsDark ? Brushes.White : Brushes.Black, rect, format);
    }

    /// <summary>The page turned clockwise by a quarter, half or three quarters, drawn onto a new page
    /// (libgdiplus's RotateFlip corrupts memory on 24-bit pages).</summary>
    private static Bitmap Turn(Bitmap page, int degrees)
    {
        var sideways = degrees is 90 or 270;
        int width = sideways ? page.Height : page.Width, height = sideways ? page.Width : page.Height;
        var turned = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        turned.SetResolution(sideways ? DpiY(page) : DpiX(page), sideways ? DpiX(page) : DpiY(page));
        using var g = Graphics.FromImage(turned);
        g.Clear(Color.White);
        g.TranslateTransform(width / 2f, height / 2f);
        g.RotateTransform(degrees);
        g.DrawImage(page, new Rectangle(-page.Width / 2, -page.Height / 2, page.Width, page.Height));
        return turned;
    }

    private static Bitmap Trim(Bitmap page, Edges trim, bool cut)
    {
        float dpiX = DpiX(page), dpiY = DpiY(page);
        int left = Px(trim.Left, dpiX), right = Px(trim.Right, dpiX), top = Px(trim.Top, dpiY), bottom = Px(trim.Bottom, dpiY);
        if (cut)
        {
            var keep = Rectangle.FromLTRB(Math.Min(left, page.Width - 1), Math.Min(top, page.Height - 1),
                Math.Max(Math.Min(left, page.Width - 1) + 1, page.Width - right), Math.Max(Math.Min(top, page.Height - 1) + 1, page.Height - bottom));
            var cropped = new Bitmap(keep.Width, keep.Height, PixelFormat.Format24bppRgb);
            cropped.SetResolution(dpiX, dpiY);
            using var g = Graphics.FromImage(cropped);
            g.DrawImage(page, new Rectangle(0, 0, keep.Width, keep.Height), keep, GraphicsUnit.Pixel);
            return cropped;
        }
        var white = (Bitmap)page.Clone();
        using (var g = Graphics.FromImage(white))
        {
            g.FillRectangle(Brushes.White, 0, 0, page.Width, top);
            g.FillRectangle(Brushes.White, 0, page.Height - bottom, page.Width, bottom);
            g.FillRectangle(Brushes.White, 0, 0, left, page.Height);
            g.FillRectangle(Brushes.White, page.Width - right, 0, right, page.Height);
        }
        return white;
    }

    private static Bitmap AddSpace(Bitmap page, Edges space, bool keepSize)
    {
        float dpiX = DpiX(page), dpiY = DpiY(page);
        int left = Px(space.Left, dpiX), right = Px(space.Right, dpiX), top = Px(space.Top, dpiY), bottom = Px(space.Bottom, dpiY);
        // Keeping the size shrinks the picture into the page less the margins, keeping its shape.
        int width = keepSize ? page.Width : page.Width + left + right, height = keepSize ? page.Height : page.Height + top + bottom;
        var bigger = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        bigger.SetResolution(dpiX, dpiY);
        using var g = Graphics.FromImage(bigger);
        g.Clear(Color.White);
        if (!keepSize) g.DrawImage(page, new Rectangle(left, top, page.Width, page.Height));
        else
        {
            float roomX = Math.Max(1, width - left - right), roomY = Math.Max(1, height - top - bottom);
            var scale = Math.Min(roomX / page.Width, roomY / page.Height);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(page, left + (roomX - page.Width * scale) / 2, top + (roomY - page.Height * scale) / 2, page.Width * scale, page.Height * scale);
        }
        return bigger;
    }

    private static (float width, float height) Measure(Graphics g, StickerLine line, float perInch)
    {
        using var font = FontFor(line.Style, perInch);
        var size = g.MeasureString(line.Text.Length == 0 ? " " : line.Text, font, PointF.Empty, StringFormat.GenericTypographic);
        return (size.Width, Math.Max(size.Height, font.GetHeight(g)));
    }

    private static Font FontFor(StampStyle style, float perInch)
    {
        var how = (style.Bold ? FontStyle.Bold : 0) | (style.Italic ? FontStyle.Italic : 0) | (style.Underline ? FontStyle.Underline : 0);
        return new Font(style.Font, Math.Max(1f, (float)(style.Size * perInch / 72)), how, GraphicsUnit.Pixel);
    }

    private static GraphicsPath Rounded(RectangleF box, float radius)
    {
        var r = Math.Max(1f, Math.Min(radius, Math.Min(box.Width, box.Height) / 2));
        var path = new GraphicsPath();
        path.AddArc(box.Left, box.Top, 2 * r, 2 * r, 180, 90);
        path.AddArc(box.Right - 2 * r, box.Top, 2 * r, 2 * r, 270, 90);
        path.AddArc(box.Right - 2 * r, box.Bottom - 2 * r, 2 * r, 2 * r, 0, 90);
        path.AddArc(box.Left, box.Bottom - 2 * r, 2 * r, 2 * r, 90, 90);
        path.CloseFigure();
        return path;
    }

    private static void Replace(ref Bitmap current, Bitmap next)
    {
        current.Dispose();
        current = next;
    }

    private static int Px(double inches, float dpi) => Math.Max(0, (int)Math.Round(inches * dpi));

    internal static float DpiX(Image image) => image.HorizontalResolution > 1 ? image.HorizontalResolution : UnknownDpi;

    internal static float DpiY(Image image) => image.VerticalResolution > 1 ? image.VerticalResolution : UnknownDpi;

    /// <summary>Keeps the caller's stream open when LibTiff closes the file.</summary>
    private sealed class NonClosing(Stream inner) : Stream
    {
        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
    }
}
