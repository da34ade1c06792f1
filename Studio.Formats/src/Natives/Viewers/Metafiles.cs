/*
 * Renders a metafile to a PNG page on Windows through the GDI+ flat API. Draw starts GDI+ once per
 * process via Start, then loads and scales the drawing. It paints it onto a new 32-bit ARGB bitmap
 * cleared to white, locks the bitmap's bits, and repacks them as RGB for PngWriter. Any nonzero
 * GDI+ status, or a missing library or entry point, yields null instead of an exception. The
 * finally block releases whichever of the three handles is still held.
 */
namespace Studio.Formats.Natives.Viewers;

using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

/// <summary>Draws a metafile through GDI+.</summary>
[SupportedOSPlatform("windows")]
internal static class Metafiles
{
    private const string Gdip = "gdiplus.dll";
    private const int Argb32 = 0x0026200A;   // PixelFormat32bppARGB

    [DllImport(Gdip)] private static extern int GdiplusStartup(out nint token, ref StartupInput input, nint output);
    [DllImport(Gdip, CharSet = CharSet.Unicode)] private static extern int GdipLoadImageFromFile(string file, out nint image);   // GDI+ loads an Enhanced metafile itself, where WPF will not.
    [DllImport(Gdip)] private static extern int GdipGetImageWidth(nint image, out uint width);
    [DllImport(Gdip)] private static extern int GdipGetImageHeight(nint image, out uint height);
    [DllImport(Gdip)] private static extern int GdipCreateBitmapFromScan0(int width, int height, int stride, int format, nint scan0, out nint bitmap);
    [DllImport(Gdip)] private static extern int GdipGetImageGraphicsContext(nint image, out nint graphics);
    [DllImport(Gdip)] private static extern int GdipGraphicsClear(nint graphics, uint color);
    [DllImport(Gdip)] private static extern int GdipSetSmoothingMode(nint graphics, int mode);
    [DllImport(Gdip)] private static extern int GdipSetInterpolationMode(nint graphics, int mode);
    [DllImport(Gdip)] private static extern int GdipDrawImageRectI(nint graphics, nint image, int x, int y, int width, int height);
    [DllImport(Gdip)] private static extern int GdipDeleteGraphics(nint graphics);
    [DllImport(Gdip)] private static extern int GdipDisposeImage(nint image);
    [DllImport(Gdip)] private static extern int GdipBitmapLockBits(nint bitmap, ref GpRect rect, uint flags, int format, [Out, In] BitmapData data);
    [DllImport(Gdip)] private static extern int GdipBitmapUnlockBits(nint bitmap, [Out, In] BitmapData data);

    /// <summary>The drawing, on white, as a PNG page; nothing when GDI+ can't draw it.</summary>
    public static PicturePage? Draw(string path, int maxSide)
    {
        if (!Start()) return null;
        nint image = 0, bitmap = 0, canvas = 0;
        try
        {
            if (GdipLoadImageFromFile(path, out image) != 0 || image == 0) return null;
            GdipGetImageWidth(image, out var sourceWidth);
            GdipGetImageHeight(image, out var sourceHeight);
            if (sourceWidth == 0 || sourceHeight == 0) return null;
            // Example: a 2000×1000 source with maxSide 1000 gets scale 0.5 and becomes 1000×500. A
            // 200×100 source is enlarged by 400/200 = 2 to 400×200, whatever maxSide is.
            var scale = Math.Min(1.0, maxSide / (double)Math.Max(sourceWidth, sourceHeight));     // A metafile is vector art, so a small one is drawn up to 400 pixels.
            if (Math.Max(sourceWidth, sourceHeight) < 400) scale = 400.0 / Math.Max(sourceWidth, sourceHeight);
            var width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
            var height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
            // Stride 0 with a zero scan0 lets GDI+ allocate and own the pixel memory, which
            // GdipDisposeImage later frees.
            if (GdipCreateBitmapFromScan0(width, height, 0, Argb32, 0, out bitmap) != 0) return null;
            if (GdipGetImageGraphicsContext(bitmap, out canvas) != 0) return null;
            GdipGraphicsClear(canvas, 0xFFFFFFFFu);
            GdipSetSmoothingMode(canvas, 4);        // AntiAlias; the interpolation is high-quality bicubic.
            GdipSetInterpolationMode(canvas, 7);
            if (GdipDrawImageRectI(canvas, image, 0, 0, width, height) != 0) return null;
            // The graphics context is deleted before the bits are locked so drawing is finished.
            // It is then zeroed so the finally block does not delete it a second time.
            GdipDeleteGraphics(canvas); canvas = 0;
            var rect = new GpRect { Width = width, Height = height };
            var data = new BitmapData();
            // Flag 1 locks for reading in the same ARGB format. GDI+ fills data with Scan0 and
            // Stride, which stay valid until the unlock in the inner finally.
            if (GdipBitmapLockBits(bitmap, ref rect, 1 /*ImageLockModeRead*/, Argb32, data) != 0) return null;
            try
            {
                // Stride can be negative for a bottom-up bitmap. Rows are read by stepping the
                // signed stride from Scan0 and written at the absolute stride, so the buffer is
                // always top row first. A 400-pixel row gives stride 1600.
                var stride = Math.Abs(data.Stride);
                var bgra = new byte[stride * height];
                for (var y = 0; y < height; y++) Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * stride, stride);
                var rgb = width * 3;
                var pixels = new byte[rgb * height];     // The alpha is dropped: the drawing is on white.
                for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
                {
                    var src = y * stride + x * 4;
                    var dst = y * rgb + x * 3;
                    // 32bpp ARGB sits in memory as B, G, R, A, so source bytes 2, 1 and 0 become
                    // red, green and blue.
                    pixels[dst] = bgra[src + 2]; pixels[dst + 1] = bgra[src + 1]; pixels[dst + 2] = bgra[src];
                }
                return new PicturePage(PngWriter.Encode(width, height, PngWriter.Kind.Rgb, pixels, rgb), width, height);
            }
            finally { GdipBitmapUnlockBits(bitmap, data); }
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or OutOfMemoryException) { return null; }
        finally
        {
            if (canvas != 0) GdipDeleteGraphics(canvas);
            if (bitmap != 0) GdipDisposeImage(bitmap);
            if (image != 0) GdipDisposeImage(image);
        }
    }

    private static readonly object Gate = new();
    private static nint _token;

    private static bool Start()
    {
        lock (Gate)
        {
            // A nonzero token means startup already succeeded; later calls reuse it under the
            // lock, so concurrent first calls start GDI+ only once.
            if (_token != 0) return true;
            try
            {
                // Only Version is set; the other fields stay zero.
                var input = new StartupInput { Version = 1 };
                return GdiplusStartup(out _token, ref input, 0) == 0;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return false; }
        }
    }

    /// <summary>
    /// The field order follows GDI+'s startup input structure, which the default sequential struct
    /// layout preserves for marshalling.
    /// </summary>
    private struct StartupInput
    {
        public uint Version;
        public nint DebugEventCallback;
        public int SuppressBackgroundThread;
        public int SuppressExternalCodecs;
    }

    private struct GpRect { public int X, Y, Width, Height; }

    /// <summary>
    /// Being a class, it is passed by reference with In/Out marshalling, so GDI+ can fill it on
    /// lock and read it back on unlock.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private sealed class BitmapData
    {
        public int Width, Height, Stride, PixelFormat;
        public nint Scan0, Reserved;
    }
}
