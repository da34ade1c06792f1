using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Studio.Imaging;

/// <summary>
/// Tidies a scanned page as a <see cref="CleanUp"/> asks: white-on-black pages turned round, black
/// scanner borders and hole punches whitened, specks taken off, a slanted page straightened, and the
/// page fitted to letter size.
/// </summary>
public static class ImageCleanUp
{
    /// <summary>A cleaned copy of <paramref name="page"/>; the page itself is left as it is.</summary>
    public static Bitmap Apply(Bitmap page, CleanUp how)
    {
        var current = RasterEditor.ToRgb(page);
        var (pixels, stride) = Read(current);
        int width = current.Width, height = current.Height;
        var changed = false;
        // Dark pixels, the same middle-grey cut that black and white uses.
        bool Dark(int x, int y) { var i = y * stride + x * 3; return pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299 < 128_000; }
        void Whiten(int x, int y) { var i = y * stride + x * 3; pixels[i] = pixels[i + 1] = pixels[i + 2] = 255; }

        if (how.AutoInvert)
        {
            long dark = 0;
            for (var y = 0; y < height; y++) for (var x = 0; x < width; x++) if (Dark(x, y)) dark++;
            // More than half the page dark is a negative: every pixel is turned over.
            if (dark * 2 > (long)width * height)
            {
                for (var y = 0; y < height; y++)
                    for (var i = y * stride; i < y * stride + width * 3; i++) pixels[i] = (byte)(255 - pixels[i]);
                changed = true;
            }
        }

        if (how.RemoveBorder || how.RemoveHolePunch || how.Despeckle)
        {
            float dpi = RasterEditor.DpiX(current);
            var seen = new bool[width * height];
            var blob = new List<int>();
            var stack = new Stack<int>();
            for (var start = 0; start < seen.Length; start++)
            {
                if (seen[start] || !Dark(start % width, start / width)) continue;
                // One run of touching dark pixels, with its bounds.
                blob.Clear();
                stack.Push(start);
                seen[start] = true;
                int left = width, right = 0, top = height, bottom = 0;
                while (stack.Count > 0)
                {
                    var at = stack.Pop();
                    blob.Add(at);
                    int x = at % width, y = at / width;
                    left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    foreach (var (nx, ny) in new[] { (x - 1, y), (x + 1, y), (x, y - 1), (x, y + 1) })
                    {
                        if (nx < 0 || ny < 0 || nx >= width || ny >= height) continue;
                        var next = ny * width + nx;
                        if (!seen[next] && Dark(nx, ny)) { seen[next] = true; stack.Push(next); }
                    }
                }
                int w = right - left + 1, h = bottom - top + 1;
                var touchesEdge = left == 0 || top == 0 || right == width - 1 || bottom == height - 1;
                // A border is dark that reaches the page's edge and runs along a good part of it.
                var border = how.RemoveBorder && touchesEdge && (w > width / 3 || h > height / 3);
                // A hole punch is a roughly round spot a quarter inch or so across, within an inch of an edge.
                var nearEdge = left < dpi || top < dpi || right > width - dpi || bottom > height - dpi;
                var round = w >= dpi * 0.15f && w <= dpi * 0.5f && h >= dpi * 0.15f && h <= dpi * 0.5f
                    && Math.Abs(w - h) <= Math.Max(w, h) / 4 && blob.Count > 0.6 * w * h;
                var punch = how.RemoveHolePunch && nearEdge && round;
                var speck = how.Despeckle && w <= how.SpeckSize && h <= how.SpeckSize;
                if (border || punch || speck)
                {
                    foreach (var at in blob) Whiten(at % width, at / width);
                    changed = true;
                }
            }
        }

        if (changed) Write(current, pixels, stride);

        if (how.Deskew && Skew(current) is var angle && Math.Abs(angle) >= 0.2f)
        {
            var straight = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            straight.SetResolution(current.HorizontalResolution, current.VerticalResolution);
            using (var g = Graphics.FromImage(straight))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform(-angle);
                g.TranslateTransform(-width / 2f, -height / 2f);
                g.DrawImage(current, new Rectangle(0, 0, width, height));
            }
            current.Dispose();
            current = straight;
        }

        if (how.FitToLetter)
        {
            float dpiX = RasterEditor.DpiX(current), dpiY = RasterEditor.DpiY(current);
            var wide = current.Width > current.Height;
            int fitWidth = (int)Math.Round((wide ? 11 : 8.5) * dpiX), fitHeight = (int)Math.Round((wide ? 8.5 : 11) * dpiY);
            var letter = new Bitmap(fitWidth, fitHeight, PixelFormat.Format24bppRgb);
            letter.SetResolution(dpiX, dpiY);
            using (var g = Graphics.FromImage(letter))
            {
                g.Clear(Color.White);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                var scale = Math.Min((float)fitWidth / current.Width, (float)fitHeight / current.Height);
                g.DrawImage(current, (fitWidth - current.Width * scale) / 2, (fitHeight - current.Height * scale) / 2, current.Width * scale, current.Height * scale);
            }
            current.Dispose();
            current = letter;
        }
        return current;
    }

    /// <summary>The slant of the text lines in degrees, clockwise, found as the angle within five
    /// degrees at which the rows of dark pixels are most uneven (the lines sharpest).</summary>
    private static float Skew(Bitmap page)
    {
        // Worked on a copy at most 800 pixels across, which is plenty to see lines of text.
        var scale = Math.Min(1f, 800f / Math.Max(page.Width, page.Height));
        int width = Math.Max(1, (int)(page.Width * scale)), height = Math.Max(1, (int)(page.Height * scale));
        using var small = new Bitmap(page, width, height);
        using var rgb = RasterEditor.ToRgb(small);
        var (pixels, stride) = Read(rgb);
        var dark = new List<(int X, int Y)>();
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var i = y * stride + x * 3;
                if (pixels[i] * 114 + pixels[i + 1] * 587 + pixels[i + 2] * 299 < 128_000) dark.Add((x, y));
            }
        if (dark.Count < 50) return 0;
        float best = 0; double bestScore = double.MinValue;
        for (var tenths = -50; tenths <= 50; tenths += 2)
        {
            var radians = tenths / 10.0 * Math.PI / 180;
            double sin = Math.Sin(radians), cos = Math.Cos(radians);
            var rows = new int[height * 2 + width];
            foreach (var (x, y) in dark)
            {
                var row = (int)(y * cos - x * sin) + width;
                if (row >= 0 && row < rows.Length) rows[row]++;
            }
            double score = 0;
            for (var r = 1; r < rows.Length; r++) score += (double)(rows[r] - rows[r - 1]) * (rows[r] - rows[r - 1]);
            if (score > bestScore) { bestScore = score; best = tenths / 10f; }
        }
        return best;
    }

    private static (byte[] Pixels, int Stride) Read(Bitmap rgb)
    {
        var data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        try
        {
            var pixels = new byte[data.Stride * rgb.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return (pixels, data.Stride);
        }
        finally
        {
            rgb.UnlockBits(data);
        }
    }

    private static void Write(Bitmap rgb, byte[] pixels, int stride)
    {
        var data = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        try { Marshal.Copy(pixels, 0, data.Scan0, Math.Min(pixels.Length, data.Stride * rgb.Height)); }
        finally { rgb.UnlockBits(data); }
    }
}
