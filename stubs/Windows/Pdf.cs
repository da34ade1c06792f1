// Stand-in for WinRT's Windows.Data.Pdf, which exists only on Windows: pages are counted, measured
// and rendered to PNG by PDFium through the PDFtoImage package.
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    /// <summary>An opened PDF.</summary>
    public sealed class PdfDocument
    {
        private readonly byte[] _bytes;

        private PdfDocument(byte[] bytes)
        {
            _bytes = bytes;
            PageCount = (uint)PDFtoImage.Conversion.GetPageCount(bytes);
        }

        public uint PageCount { get; }

        /// <summary>Opens the file; fails when it isn't a PDF PDFium can read.</summary>
        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(IStorageFile file)
        {
            try { return new AsyncOperation<PdfDocument>(Task.FromResult(new PdfDocument(File.ReadAllBytes(file.Path)))); }
            catch (Exception e) { return new AsyncOperation<PdfDocument>(Task.FromException<PdfDocument>(e)); }
        }

        /// <summary>The page at a zero-based index.</summary>
        public PdfPage GetPage(uint pageIndex)
        {
            if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            return new PdfPage(_bytes, (int)pageIndex);
        }
    }

    /// <summary>One page of a PDF.</summary>
    public sealed class PdfPage : IDisposable
    {
        private readonly byte[] _bytes;

        internal PdfPage(byte[] bytes, int index)
        {
            _bytes = bytes;
            Index = (uint)index;
            // PDFium gives points (72 to the inch); WinRT gives device-independent pixels (96).
            var points = PDFtoImage.Conversion.GetPageSize(bytes, index);
            Size = new Size(points.Width * 96f / 72f, points.Height * 96f / 72f);
        }

        public uint Index { get; }

        /// <summary>The page's size in device-independent pixels.</summary>
        public Size Size { get; }

        /// <summary>Renders the page as PNG into <paramref name="outputStream"/>, at the asked width
        /// (and height), or at 96 dpi when neither is given.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            try
            {
                int? width = options.DestinationWidth > 0 ? (int)options.DestinationWidth : null;
                int? height = options.DestinationHeight > 0 ? (int)options.DestinationHeight : null;
                var render = new PDFtoImage.RenderOptions(
                    Dpi: 96, Width: width, Height: height, WithAnnotations: true, WithAspectRatio: width is null || height is null);
                PDFtoImage.Conversion.SavePng(outputStream.Stream, _bytes, (int)Index, options: render);
                return new AsyncAction(Task.CompletedTask);
            }
            catch (Exception e) { return new AsyncAction(Task.FromException(e)); }
        }

        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream) =>
            RenderToStreamAsync(outputStream, new PdfPageRenderOptions());

        public void Dispose() { }
    }

    /// <summary>How a page is rendered: its size in pixels.</summary>
    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }

        public uint DestinationHeight { get; set; }
    }
}
