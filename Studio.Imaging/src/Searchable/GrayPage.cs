using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Studio.Imaging.Searchable;

/// <summary>
/// A rendered page, gray 0–255 (0 dark end), <c>Width</c> to a row, <c>Height</c> rows. The step
/// between a rendered image and the OCR, with the straighten, despeckle and threshold stages.
/// </summary>
public sealed class GrayPage
{
    public GrayPage(byte[] pixels, int width, int height, float dpi)
    {
        // Extra pixels are allowed; only the first width × height are read as the page.
        if (pixels.Length < width * height) throw new ArgumentException("Not enough pixels for the page size.", nameof(pixels));
        // A zero or negative resolution falls back to 300.
        Pixels = pixels; Width = width; Height = height; Dpi = dpi > 0 ? dpi : 300f;
    }

    public byte[] Pixels { get; }
    public int Width { get; }
    public int Height { get; }
    public float Dpi { get; }

    /// <summary>A bitmap's gray image — luminance by Rec. 601 weights (77·r + 150·g + 29·b over 256).</summary>
    public static GrayPage From(Bitmap picture)
    {
        // A resolution of 1 or less is treated as unknown and replaced by 300.
        float dpi = picture.HorizontalResolution > 1 ? picture.HorizontalResolution : 300f;
        Bitmap? work = null;
        var source  = picture;
        if (picture.PixelFormat != PixelFormat.Format24bppRgb)
        {
            work = new Bitmap(picture.Width, picture.Height, PixelFormat.Format24bppRgb);
            work.SetResolution(dpi, dpi);
            using (var g = Graphics.FromImage(work))
            {
                g.Clear(Color.White);                            // alpha flattens onto white
                g.DrawImage(picture, new Rectangle(0, 0, picture.Width, picture.Height));
                source = work;
            }
        }
        try
        {
            int width = source.Width, height = source.Height, stride = width;
            var pixels = new byte[stride * height];
            var bits = source.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                // A bottom-up bitmap has a negative stride; the row address below still uses the
                // signed stride, only the copy length uses its size.
                int srcStride = Math.Abs(bits.Stride);
                var row = new byte[srcStride];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, srcStride);   // 24bpp rows, BGR
                    int d = y * stride;
                    for (int x = 0, s = 0; x < width; x++, s += 3)
                        pixels[d + x] = (byte)((row[s] * 29 + row[s + 1] * 150 + row[s + 2] * 77) >> 8);
                }
            }
            finally { source.UnlockBits(bits); }
            return new GrayPage(pixels, width, height, dpi);
        }
        finally { work?.Dispose(); }
    }

    /// <summary>
    /// A resampled copy at <paramref name="factor"/> ×, the Dpi resolution scaled with it; high-quality
    /// bicubic when enlarging, high-quality bilinear otherwise.
    /// </summary>
    public GrayPage Scale(double factor)
    {
        // A page is never scaled below one pixel on a side; 2550 × 0.5 gives 1275.
        int width = Math.Max(1, (int)Math.Round(Width * factor)), height = Math.Max(1, (int)Math.Round(Height * factor));
        using var source = ToBitmap();
        using var work = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(work))
        {
            g.Clear(Color.White);
            g.InterpolationMode = factor > 1 ? InterpolationMode.HighQualityBicubic : InterpolationMode.HighQualityBilinear;
            g.PixelOffsetMode   = PixelOffsetMode.HighQuality;
            using var attributes = new ImageAttributes();
            // Mirrored wrapping keeps the resampling filter from pulling in background at the
            // image edges, which would darken the border.
            attributes.SetWrapMode(WrapMode.TileFlipXY);
            g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, Width, Height, GraphicsUnit.Pixel, attributes);
        }
        work.SetResolution((float)(Dpi * factor), (float)(Dpi * factor));
        // From reads the resolution just set, so Dpi carries through the round trip.
        return From(work);
    }

    /// <summary>A copy rotated by <paramref name="degrees"/>, bilinear, corners white out.</summary>
    public GrayPage Straighten(double degrees)
    {
        int width = Width, height = Height;
        var result = new byte[width * height];
        double theta = degrees * Math.PI / 180, c = Math.Cos(theta), s = Math.Sin(theta);
        double cx = width / 2.0, cy = height / 2.0;
        var src = Pixels;
        Parallel.For(0, height, y =>
        {
            double dy = y - cy;
            int row = y * width;
            for (int x = 0; x < width; x++)
            {
                double dx = x - cx;
                // Each output pixel looks back through the inverse rotation about the page center,
                // so no output pixel is left unfilled.
                double sxf = dx * c - dy * s + cx, syf = dx * s + dy * c + cy;
                int sx = (int)Math.Floor(sxf), sy = (int)Math.Floor(syf);
                // The 2 × 2 sample needs the neighbor to the right and below, so source points on
                // the last row or column fall to white as well as those outside the page.
                if (sx < 0 || sy < 0 || sx + 1 >= width || sy + 1 >= height) { result[row + x] = 255; continue; }
                double fx = sxf - sx, fy = syf - sy;
                int i = sy * width + sx;
                double top    = src[i] + (src[i + 1] - src[i]) * fx;
                double bottom = src[i + width] + (src[i + width + 1] - src[i + width]) * fx;
                // The + 0.5 rounds to nearest; the blend of four 0–255 values stays within byte
                // range.
                result[row + x] = (byte)(top + (bottom - top) * fy + 0.5);
            }
        });
        return new GrayPage(result, width, height, Dpi);
    }

    /// <summary>A 3 × 3 median over every interior pixel — edge borders unchanged — thinning the scan noise for <see cref="Binarize"/>.</summary>
    public GrayPage Median3()
    {
        int width = Width, height = Height;
        var src = Pixels; var result = (byte[])src.Clone();
        // Pages under three rows or columns run no iterations and come back as an unchanged copy.
        Parallel.For(1, height - 1, y =>
        {
            Span<byte> window = stackalloc byte[9];
            for (int x = 1; x < width - 1; x++)
            {
                int n = 0;
                for (int dy = -1; dy <= 1; dy++)
                {
                    int r = (y + dy) * width + x;
                    window[n++] = src[r - 1]; window[n++] = src[r]; window[n++] = src[r + 1];
                }
                window.Sort();
                // The fifth of nine sorted values is the median.
                result[y * width + x] = window[4];
            }
        });
        return new GrayPage(result, width, height, Dpi);
    }

    /// <summary>Otsu's threshold off the whole page's tone, sampled at about two million pixels at most.</summary>
    public int OtsuThreshold()
    {
        var hist = new long[256];
        // Every step-th pixel is counted, so a 6,000,000-pixel page samples every third one; small
        // pages count them all.
        int step = Math.Max(1, Pixels.Length / 2_000_000);
        long n = 0;
        for (int i = 0; i < Pixels.Length; i += step) { hist[Pixels[i]]++; n++; }
        double sum = 0;
        for (int v = 0; v < 256; v++) sum += v * hist[v];
        // A page of a single tone never scores, so 128 is returned.
        double sumB = 0, best = -1; long wB = 0; int threshold = 128;
        for (int v = 0; v < 256; v++)
        {
            wB += hist[v];
            // Empty tones below the darkest ink are skipped; once every pixel is in the dark class
            // there is no split left.
            if (wB == 0) continue;
            long wF = n - wB;
            if (wF == 0) break;
            sumB += v * hist[v];
            double mB = sumB / wB, mF = (sum - sumB) / wF;
            double between = wB * (double)wF * (mB - mF) * (mB - mF);
            if (between > best) { best = between; threshold = v; }
        }
        return threshold;
    }

    /// <summary>A copy cut at <see cref="OtsuThreshold"/> — ink at or below the threshold 0, the rest 255.</summary>
    public GrayPage Binarize()
    {
        int threshold = OtsuThreshold();
        var result = new byte[Pixels.Length];
        // At or below the threshold counts as ink, so the threshold tone itself turns black.
        for (int i = 0; i < result.Length; i++) result[i] = Pixels[i] <= threshold ? (byte)0 : (byte)255;
        return new GrayPage(result, Width, Height, Dpi);
    }

    /// <summary>A 24-bit bitmap of the page, the Dpi resolution set.</summary>
    public Bitmap ToBitmap()
    {
        const PixelFormat fmt24 = PixelFormat.Format24bppRgb;
        var work = new Bitmap(Width, Height, fmt24);
        work.SetResolution(Dpi, Dpi);                            // 300 when unknown
        var bits = work.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, fmt24);
        try
        {
            int dstStride = Math.Abs(bits.Stride);
            var row = new byte[dstStride];                       // BGRBGR…, whatever padding sits past column Width stays black
            for (int y = 0; y < Height; y++)
            {
                int src = y * Width;
                for (int x = 0, d = 0; x < Width; x++, d += 3)
                    row[d] = row[d + 1] = row[d + 2] = Pixels[src + x];
                // The full padded stride is copied, so the padding bytes past Width × 3 stay zero
                // from the fresh row buffer.
                Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, dstStride);
            }
        }
        finally { work.UnlockBits(bits); }
        return work;
    }

    /// <summary>The page as a binary PGM (P5).</summary>
    public byte[] ToPgm()
    {
        var header = System.Text.Encoding.ASCII.GetBytes($"P5\n{Width} {Height}\n255\n");
        var data = new byte[header.Length + Width * Height];
        header.CopyTo(data, 0);
        Buffer.BlockCopy(Pixels, 0, data, header.Length, Width * Height);
        return data;
    }

    /// <summary>
    /// The <paramref name="part"/> rect cut of the page, padded out by <paramref name="pad"/> pixels of
    /// white on every side; part past the page cuts short, the padding holds.
    /// </summary>
    public GrayPage Crop(Rectangle part, int pad)
    {
        // The cut is clipped to the page first; a part wholly off the page leaves only the
        // padding, 2·pad on each side.
        part.Intersect(new Rectangle(0, 0, Width, Height));
        int width = part.Width + 2 * pad, height = part.Height + 2 * pad;
        var cut = new byte[width * height];
        Array.Fill(cut, (byte)255);
        for (int y = 0; y < part.Height; y++)
            Buffer.BlockCopy(Pixels, (part.Y + y) * Width + part.X, cut, (pad + y) * width + pad, part.Width);
        return new GrayPage(cut, width, height, Dpi);
    }
}
