namespace Studio.Imaging.Searchable;

/// <summary>What the reader is shown instead of what the page is – and only ever read from, never kept.</summary>
/// <param name="Page">The picture at reading resolution and square. This, and only this, is what the OCR sees.</param>
/// <param name="Scale">The factor the picture was scaled by – a line's height on this picture has to be put back by it.</param>
/// <param name="Skew">Degrees the page was turned by – a block on this picture has to turn back by the same.</param>
/// <param name="Cleaned">Whether the specks were taken off too.</param>
public sealed record PrepResult(GrayPage Page, double Scale, double Skew, bool Cleaned);

/// <summary>
/// What is put in front of the OCR instead of the page – and nothing else. The page that is shown, printed and
/// filed is the original, every pixel of it; this is only ever what the reader is given.
/// </summary>
public static class PagePrep
{
    public const float LowDpi = 200f;
    /// <summary>Turns smaller than this many degrees are left alone.</summary>
    public const double MinSkew = 0.3;

    public static PrepResult Prepare(GrayPage page, bool straighten = true, bool clean = true, int maxDimension = 10000)
    {
        var x = page.Dpi;
        // Example: a 150 dpi scan is scaled by 2 to reach 300 dpi, capped at 3. Pages at 200 dpi
        // or more, or with no dpi set, keep their size.
        var scale = x > 0 && x < LowDpi ? Math.Min(3d, 300d / page.Dpi) : 1d;
        // Stops the long side from exceeding maxDimension; this can shrink a large page even when
        // dpi is low.
        scale = Math.Min(scale, (double)maxDimension / Math.Max(page.Width, page.Height));
        var result = Math.Abs(scale - 1d) > 0.01 ? page.Scale(scale) : page;
        // Changes within 1% are not applied, so the reported scale is reset to exactly 1 to match
        // the untouched picture.
        if (Math.Abs(scale - 1d) <= 0.01) scale = 1d;
        var cleaned = false;
        // The median filter runs only when more than 12% of dark pixels are lone specks, because
        // it also thins fine strokes.
        if (clean && SpeckFraction(result) > 0.12) { result = result.Median3(); cleaned = true; }
        var skew = straighten ? FindSkew(result) : 0d;
        // Below MinSkew the page is left unrotated, and a skew of 0 is reported so callers do not
        // turn blocks back.
        if (Math.Abs(skew) >= MinSkew)
            result = result.Straighten(skew);
        else
            skew = 0d;
        return new PrepResult(result, scale, skew, cleaned);
    }

    /// <summary>The share of dark pixels with no dark neighbour – 0 when there are too few dark pixels to tell.</summary>
    public static double SpeckFraction(GrayPage page)
    {
        var dark = Math.Min(page.OtsuThreshold(), 160);
        var pixels = page.Pixels; var width = page.Width; var height = page.Height;
        long tested = 0, isolated = 0;
        // Samples about 600 rows whatever the height, but tests every column of each sampled row.
        var step = Math.Max(1, height / 600);
        for (var y = 1; y < height - 1; y += step)
        {
            var row = y * width;
            for (var x = 1; x < width - 1; x++)
            {
                if (pixels[row + x] > dark) continue;
                tested++;
                if (pixels[row + x - 1] > dark && pixels[row + x + 1] > dark && pixels[row - width + x] > dark && pixels[row + width + x] > dark
                    && pixels[row - width + x - 1] > dark && pixels[row - width + x + 1] > dark && pixels[row + width + x - 1] > dark && pixels[row + width + x + 1] > dark)
                    isolated++;
            }
        }
        // With fewer than 200 dark pixels the ratio is too noisy, so it reports 0 and no cleaning
        // happens.
        return tested < 200 ? 0d : (double)isolated / tested;
    }

    /// <summary>The angle by which the page is turned – 0 when it is already square, measured by how sharply the rows' valleys are cut.</summary>
    public static double FindSkew(GrayPage page, double range = 6)
    {
        // Cells of about 1/100 inch make the count roughly independent of resolution; at 300 dpi
        // this is 3 by 3 pixels.
        var step = Math.Max(1, (int)Math.Round(page.Dpi / 100));
        var dark = Math.Min(page.OtsuThreshold(), 160);
        var width = page.Width; var height = page.Height; var pixels = page.Pixels;
        var xs = new List<int>(); var ys = new List<int>();
        for (var yy = 0; yy + step <= height; yy += step)
            for (var xx = 0; xx + step <= width; xx += step)
            {
                var dark2 = false;
                for (var dy = 0; dy < step && !dark2; dy++)
                {
                    var i = (yy + dy) * width + xx;
                    for (var dx = 0; dx < step; dx++)
                        if (pixels[i + dx] <= dark) { dark2 = true; break; }
                }
                if (dark2) { xs.Add(xx / step); ys.Add(yy / step); }
            }
        var cells = width / step * (height / step);
        // Too little ink gives no rows to measure, and more than 40% dark cells suggests a photo
        // or dark background, so both cases report no skew.
        if (xs.Count < 300 || xs.Count > cells * 0.4) return 0;
        // Pads the profile so that ys - xs*tan stays in range for angles up to 45 degrees.
        var rows = height / step + width / step + 4; var offset = width / step + 2;
        double Score(double degrees)
        {
            var t = Math.Tan(degrees * Math.PI / 180);
            var profile = new int[rows + offset * 2];
            for (var i = 0; i < xs.Count; i++)
            {
                var y = (int)Math.Round(ys[i] - xs[i] * t) + offset;
                if ((uint)y < (uint)profile.Length) profile[y]++;
            }
            var score = 0d;
            // Sharp edges between text rows and gaps give large squared differences, so the true
            // angle scores highest.
            for (var i = 1; i < profile.Length; i++) { double d = profile[i] - profile[i - 1]; score += d * d; }
            return score;
        }
        // Starting from 0 and requiring a strictly better score keeps the page unrotated on ties.
        var best = 0d; var bestScore = Score(0);
        for (var d = -range; d <= range + 1e-9; d += 0.5)
        {
            var s = Score(d);
            if (s > bestScore) { bestScore = s; best = d; }
        }
        var coarse = best;
        // Refines to 0.05 degrees within half a coarse step of the best coarse angle.
        for (var d = coarse - 0.5; d <= coarse + 0.5 + 1e-9; d += 0.05)
        {
            var s = Score(d);
            if (s > bestScore) { bestScore = s; best = d; }
        }
        return Math.Round(best, 2);
    }
}
