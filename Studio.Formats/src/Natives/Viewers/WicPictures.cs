/*
 * Decodes a picture file through the Windows Imaging Component and returns each page as PNG data
 * with its size. Pages creates the COM factory and a decoder and walks the frames up to a limit.
 * It hands each frame to Page, which may scale it and picks a target layout; Copy then converts,
 * copies and repacks the pixels before PngWriter encodes them. Every COM object is released in a
 * finally block by the method that obtained it. WIC failures become exceptions, which Pages turns
 * into a null result with a message.
 */
using System.Runtime.InteropServices;

namespace Studio.Formats.Natives.Viewers;

// Pictures through Windows' own decoder (WIC). The factory comes through plain COM
// activation, so this piece needs Windows.

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class WicPictures
{
    /// <summary>
    /// Class id used only to activate the factory in Pages through COM.
    /// </summary>
    private static readonly System.Guid FactoryClass =
        new("cacaf262-9370-4615-a13b-9f5539da4c0a");

    /// <summary>
    /// Pixel format ids that are compared against a frame's reported format or passed to the
    /// converter as the layout to produce.
    /// </summary>
    private static readonly System.Guid BlackWhite = new("6fddc324-4e03-4bfe-b185-3d77768dc905");
    private static readonly System.Guid Gray8 = new("6fddc324-4e03-4bfe-b185-3d77768dc908");
    private static readonly System.Guid Bgra32 = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");

    /// <summary>
    /// Page treats these formats as gray. A frame in any of them becomes 8-bit gray; any other
    /// format except BlackWhite becomes 32-bit BGRA.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<System.Guid> GrayFormats =
    [
        new("6fddc324-4e03-4bfe-b185-3d77768dc906"), // 2bpp
        new("6fddc324-4e03-4bfe-b185-3d77768dc907"), // 4bpp
        Gray8,
        new("6fddc324-4e03-4bfe-b185-3d77768dc90b"), // 16bpp
    ];

    /// Every page, pixels already converted to one of three simple layouts. The
    /// conversion happens here so no other code ever has to know the factory exists.
    /// Null, with an explanation, when Windows can't read the file or has no codec.
    public static System.Collections.Generic.List<PicturePage>? Pages(
        string path, int maxPages, int maxWidth, out int pageCount, out string? problem)
    {
        // Both outputs get defaults first. On success problem stays null, and any failure before
        // the frame count is read leaves pageCount at 0.
        pageCount = 0;
        problem = null;
        IWICImagingFactory? factory = null;
        IWICBitmapDecoder? decoder = null;

        try
        {
            // throwOnError makes a missing class registration throw instead of returning null. If
            // the activated object doesn't support the factory interface, the cast throws
            // InvalidCastException, which is caught below.
            factory = (IWICImagingFactory)System.Activator.CreateInstance(
                System.Type.GetTypeFromCLSID(FactoryClass, throwOnError: true)!)!;
            // This method is PreserveSig, so a failing HRESULT comes back here as a negative
            // number instead of an exception. That lets the missing-codec case get its own
            // message.
            int hr = factory.CreateDecoderFromFilename(path, System.IntPtr.Zero, 0x80000000u, 0, out decoder);
            if (hr < 0 || decoder is null)
            {
                // 0x88982F50 WINCODEC_ERR_COMPONENTNOTFOUND is the interesting one: no codec.
                problem = hr == unchecked((int)0x88982F50)
                    ? "Windows doesn't have a reader for this kind of picture on this PC."
                    : "Windows couldn't read the picture; it may be damaged.";
                return null;
            }
            // pageCount reports every frame in the file, even those past maxPages, so a caller can
            // tell how many were left out. Zero frames gives an empty list, not null.
            decoder.GetFrameCount(out uint frames);
            pageCount = (int)frames;
            var pages = new System.Collections.Generic.List<PicturePage>();
            // Stops at maxPages, so a maxPages of zero or less yields an empty list. An exception
            // from any one frame abandons all pages and goes to the catch below.
            for (uint i = 0; i < frames && pages.Count < maxPages; i++)
            {
                decoder.GetFrame(i, out var frame);
                // The frame is released whether or not Page succeeds.
                try { pages.Add(Page(factory, frame, maxWidth)); }
                finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(frame); }
            }
            return pages;
        }
        catch (System.Exception ex) when (
            ex is COMException or System.InvalidCastException or System.TypeLoadException
            or System.OutOfMemoryException or System.ArgumentException or System.NotSupportedException)
        {
            problem = "Windows couldn't read the picture; it may be damaged.";
            return null;
        }
        finally
        {
            // The decoder is released before the factory that created it. Either is null if its
            // creation never happened.
            if (decoder is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(decoder);
            if (factory is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(factory);
        }
    }

    // One frame, shrunk only when it's wider than wanted and converted to a pixel
    // layout the PNG writer knows. Scanned black-and-white stays one bit per pixel.
    private static PicturePage Page(IWICImagingFactory factory, IWICBitmapSource frame, int maxWidth)
    {
        // Size and format are read from the original frame. The format still chooses the target
        // layout after a scaler replaces the source.
        frame.GetSize(out uint width, out uint height);
        frame.GetPixelFormat(out System.Guid format);
        // Zero-size frames are rejected with ArgumentException, which Pages reports as a damaged
        // picture.
        if (width == 0 || height == 0) throw new System.ArgumentException("The page is empty.");

        // Black-and-white frames skip scaling entirely, so they keep their full width whatever
        // maxWidth is.
        if (format == BlackWhite) return Copy(factory, frame, width, height, BlackWhite, PngWriter.Kind.BlackWhite);

        IWICBitmapSource source = frame;
        IWICBitmapScaler? scaler = null;
        try
        {
            if (width > maxWidth)
            {
                // Height keeps the aspect ratio, rounded and never below 1. For example, 4000x3000
                // with maxWidth 1000 gives 750, while 5000x1 gives round(0.2) = 0, which is raised
                // to 1.
                uint newHeight = (uint)System.Math.Max(1, System.Math.Round(height * (double)maxWidth / width));
                Check(factory.CreateBitmapScaler(out scaler));
                // Mode 3 is Fant interpolation.
                Check(scaler.Initialize(frame, (uint)maxWidth, newHeight, 3));
                // From here the scaler, not the frame, feeds the converter, and width and height
                // describe the scaled image that Copy allocates for.
                source = scaler;
                width = (uint)maxWidth;
                height = newHeight;
            }
            // Gray formats become 8-bit gray; every other format is converted to 32-bit BGRA.
            return GrayFormats.Contains(format) ? Copy(factory, source, width, height, Gray8, PngWriter.Kind.Gray)
                                                : Copy(factory, source, width, height, Bgra32, PngWriter.Kind.Rgba);
        }
        finally
        {
            // Released only after Copy has finished reading from it.
            if (scaler is not null) System.Runtime.InteropServices.Marshal.ReleaseComObject(scaler);
        }
    }

    // Converted, copied, and then checked: opaque pictures drop the alpha channel --
    // half the bytes, and every viewer understands it, nobody drew with transparency.
    private static PicturePage Copy(IWICImagingFactory factory, IWICBitmapSource source,
        uint width, uint height, System.Guid target, PngWriter.Kind kind)
    {
        // Each call gets its own converter, which is released in the finally below even when
        // conversion or encoding throws.
        Check(factory.CreateFormatConverter(out IWICFormatConverter converter));
        try
        {
            // The converter is set up with no dither and no palette, and produces the target
            // layout from whatever format the source has.
            Check(converter.Initialize(source, ref target, 0 /* none */, System.IntPtr.Zero, 0, 0));
            // Unpadded bytes per row. BlackWhite packs 8 pixels per byte, rounded up, so width 10
            // needs 2; gray needs one byte per pixel and BGRA four.
            int bytesPerPixel = kind switch
            {
                PngWriter.Kind.BlackWhite => (int)((width + 7) / 8),
                PngWriter.Kind.Gray => (int)width,
                _ => (int)width * 4,
            };
            // Rows are padded to a multiple of 4 bytes: 2 becomes 4, 1001 becomes 1004 and 4000
            // stays 4000. The same stride goes to CopyPixels and PngWriter, so both walk the rows
            // alike.
            int stride = (bytesPerPixel + 3) & ~3;
            long size = stride * height;
            // A page over 400,000,000 bytes is refused with OutOfMemoryException, which Pages
            // catches and reports like any unreadable picture.
            if (size > 400_000_000) throw new System.OutOfMemoryException("The page is too big to show.");
            var pixels = new byte[size];
            // A null rect asks for the whole image, and the buffer length bounds how much the
            // converter may write.
            Check(converter.CopyPixels(System.IntPtr.Zero, (uint)stride, (uint)pixels.Length, pixels));

            if (kind == PngWriter.Kind.Rgba)
            {
                bool opaque = true;
                // Every pixel is swapped even after a transparent one is found, because the RGBA
                // branch further down encodes this same buffer.
                for (int y = 0; y < (int)height; y++)
                {
                    int row = y * stride;
                    for (int x = 0; x < (int)width; x++)
                    {
                        int i = row + x * 4; // BGRA -> RGBA
                        (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
                        // A single alpha below 255 anywhere keeps the alpha channel for the whole
                        // page.
                        if (pixels[i + 3] != 255) opaque = false;
                    }
                }
                if (opaque)
                {
                    // Same pixels, no alpha channel: half the bytes, and every viewer
                    // understands flat colour; nobody drew with transparency.
                    int flatStride = (int)width * 3;
                    // flatStride has no padding, so rows of width*3 bytes sit back to back. A page
                    // 1000 pixels wide gets rows of 3000 bytes instead of 4000.
                    var flat = new byte[flatStride * height];
                    for (int y = 0; y < (int)height; y++)
                        for (int x = 0; x < (int)width; x++)
                        {
                            // s walks the padded RGBA buffer and d the tight RGB one. After the
                            // swap above, the first three bytes are already in RGB order, and
                            // alpha is dropped.
                            int s = y * stride + x * 4, d = y * flatStride + x * 3;
                            flat[d] = pixels[s]; flat[d + 1] = pixels[s + 1]; flat[d + 2] = pixels[s + 2];
                        }
                    return new PicturePage(PngWriter.Encode((int)width, (int)height,
                        PngWriter.Kind.Rgb, flat, flatStride), (int)width, (int)height);
                }
            }

            // Gray, black-and-white and transparent RGBA pages are encoded straight from the
            // padded buffer.
            return new PicturePage(PngWriter.Encode((int)width, (int)height, kind, pixels, stride),
                (int)width, (int)height);
        }
        finally { System.Runtime.InteropServices.Marshal.ReleaseComObject(converter); }
    }

    /// <summary>
    /// Turns a negative HRESULT from a PreserveSig method into the matching .NET exception; zero
    /// and positive success codes pass through.
    /// </summary>
    private static void Check(int hr) { if (hr < 0) System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(hr); }

    // Just the declared prefix of each vtable; calls are by index.
    [ComImport, Guid("ec5ec8a9-c395-4314-9c77-54d7a935ff70"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICImagingFactory
    {
        /// <summary>
        /// PreserveSig hands back the raw HRESULT so Pages can tell a missing codec from other
        /// failures.
        /// </summary>
        [PreserveSig]
        int CreateDecoderFromFilename([MarshalAs(UnmanagedType.LPWStr)] string fileName,
            System.IntPtr vendor, uint access, int options, out IWICBitmapDecoder decoder);
        /// <summary>
        /// These parameterless members only fill vtable slots, so that CreateFormatConverter and
        /// CreateBitmapScaler reach their proper entries. Calling one would pass the wrong
        /// arguments.
        /// </summary>
        void CreateDecoderFromStream();
        void CreateDecoderFromFileHandle();
        void CreateComponentInfo();
        void CreateDecoder();
        void CreateEncoder();
        void CreatePalette();
        [PreserveSig]
        int CreateFormatConverter(out IWICFormatConverter converter);
        [PreserveSig]
        int CreateBitmapScaler(out IWICBitmapScaler scaler);
    }

    [ComImport, Guid("9edde9e7-8dee-47ea-99df-e6faf2ed44bf"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICBitmapDecoder
    {
        /// <summary>
        /// Slot fillers up to GetFrameCount; only the last two members are called. Without
        /// PreserveSig those two throw on a failing HRESULT, which Pages catches.
        /// </summary>
        void QueryCapability();
        void Initialize();
        void GetContainerFormat();
        void GetDecoderInfo();
        void CopyPalette();
        void GetMetadataQueryReader();
        void GetPreview();
        void GetColorContexts();
        void GetThumbnail();
        void GetFrameCount(out uint count);
        void GetFrame(uint index, out IWICBitmapSource frame);
    }

    [ComImport, Guid("00000120-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICBitmapSource
    {
        /// <summary>
        /// Members without PreserveSig throw on failure. CopyPixels returns its HRESULT so that
        /// Copy can pass it to Check.
        /// </summary>
        void GetSize(out uint width, out uint height);
        void GetPixelFormat(out System.Guid format);
        void GetResolution(out double dpiX, out double dpiY);
        void CopyPalette(System.IntPtr palette);
        [PreserveSig]
        int CopyPixels(System.IntPtr rect, uint stride, uint size,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer);
    }

    // COM interop needs the inherited slots declared again, in order.
    [ComImport, Guid("00000302-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICBitmapScaler : IWICBitmapSource
    {
        /// <summary>
        /// Redeclared with new, in the base interface's order, so that Initialize lands in the slot
        /// after CopyPixels.
        /// </summary>
        new void GetSize(out uint width, out uint height);
        new void GetPixelFormat(out System.Guid format);
        new void GetResolution(out double dpiX, out double dpiY);
        new void CopyPalette(System.IntPtr palette);
        [PreserveSig]
        new int CopyPixels(System.IntPtr rect, uint stride, uint size,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer);
        [PreserveSig]
        int Initialize(IWICBitmapSource source, uint width, uint height, int mode);
    }

    [ComImport, Guid("00000301-a8f2-4877-ba0a-fd2b6645fb94"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IWICFormatConverter : IWICBitmapSource
    {
        /// <summary>
        /// Same redeclaration as in the scaler, so the converter's Initialize follows the inherited
        /// slots.
        /// </summary>
        new void GetSize(out uint width, out uint height);
        new void GetPixelFormat(out System.Guid format);
        new void GetResolution(out double dpiX, out double dpiY);
        new void CopyPalette(System.IntPtr palette);
        [PreserveSig]
        new int CopyPixels(System.IntPtr rect, uint stride, uint size,
            [Out, MarshalAs(UnmanagedType.LPArray)] byte[] buffer);
        [PreserveSig]
        int Initialize(IWICBitmapSource source, ref System.Guid format,
            int dither, System.IntPtr palette, double alphaThreshold, int paletteType);
    }
}
