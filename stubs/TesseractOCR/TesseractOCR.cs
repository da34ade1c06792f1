// Stand-in for the TesseractOCR package, which is not served: the engine, page and picture the code
// calls, over Debian's libtesseract (its C API) and leptonica (libtesseract5, liblept5).
using System.Runtime.InteropServices;
using TesseractOCR.Enums;

namespace TesseractOCR.Enums
{
    /// <summary>Which recognizer Tesseract runs (its OcrEngineMode).</summary>
    public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }

    /// <summary>How Tesseract splits a page into blocks and lines (its PageSegMode).</summary>
    public enum PageSegMode
    {
        OsdOnly = 0, AutoOsd = 1, AutoOnly = 2, Auto = 3, SingleColumn = 4, SingleBlockVertText = 5, SingleBlock = 6,
        SingleLine = 7, SingleWord = 8, CircleWord = 9, SingleChar = 10, SparseText = 11, SparseTextOsd = 12, RawLine = 13,
    }
}

namespace TesseractOCR
{
    /// <summary>One Tesseract recognizer, started on a data folder and languages ("eng+deu").</summary>
    public sealed class Engine : IDisposable
    {
        private IntPtr _api;

        public Engine(string dataPath, string language, EngineMode mode)
        {
            _api = Native.TessBaseAPICreate();
            if (Native.TessBaseAPIInit2(_api, dataPath, language, (int)mode) != 0)
            {
                Native.TessBaseAPIDelete(_api);
                _api = IntPtr.Zero;
                throw new InvalidOperationException($"Tesseract couldn't start with {language} from {dataPath}.");
            }
        }

        public bool SetVariable(string name, string value) => Native.TessBaseAPISetVariable(_api, name, value) != 0;

        public bool SetVariable(string name, bool value) => SetVariable(name, value ? "1" : "0");

        public bool SetVariable(string name, int value) => SetVariable(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>Reads the picture; the page holds what was read.</summary>
        public Page Process(Pix.Image image, PageSegMode mode = PageSegMode.Auto)
        {
            ObjectDisposedException.ThrowIf(_api == IntPtr.Zero, this);
            Native.TessBaseAPISetPageSegMode(_api, (int)mode);
            Native.TessBaseAPISetImage2(_api, image.Handle);
            if (Native.TessBaseAPIRecognize(_api, IntPtr.Zero) != 0) throw new InvalidOperationException("Tesseract couldn't read the page.");
            return new Page(_api);
        }

        public void Dispose()
        {
            if (_api == IntPtr.Zero) return;
            Native.TessBaseAPIEnd(_api);
            Native.TessBaseAPIDelete(_api);
            _api = IntPtr.Zero;
        }
    }

    /// <summary>What the engine read from one picture.</summary>
    public sealed class Page : IDisposable
    {
        private readonly IntPtr _api;

        internal Page(IntPtr api) => _api = api;

        /// <summary>The words as Tesseract's TSV: level, page, block, paragraph, line, word, box, confidence, text.</summary>
        public string TsvText => Take(Native.TessBaseAPIGetTsvText(_api, 0));

        /// <summary>The words as plain text.</summary>
        public string Text => Take(Native.TessBaseAPIGetUTF8Text(_api));

        private static string Take(IntPtr text)
        {
            if (text == IntPtr.Zero) return "";
            try { return Marshal.PtrToStringUTF8(text) ?? ""; }
            finally { Native.TessDeleteText(text); }
        }

        public void Dispose() => Native.TessBaseAPIClear(_api);
    }

    internal static class Native
    {
        private const string Tess = "libtesseract.so.5";
        internal const string Lept = "liblept.so.5";

        [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
        [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
        [DllImport(Tess)] public static extern void TessBaseAPIEnd(IntPtr api);
        [DllImport(Tess)] public static extern void TessBaseAPIClear(IntPtr api);
        [DllImport(Tess, CharSet = CharSet.Ansi)] public static extern int TessBaseAPIInit2(IntPtr api, string dataPath, string language, int mode);
        [DllImport(Tess, CharSet = CharSet.Ansi)] public static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
        [DllImport(Tess)] public static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
        [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
        [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
        [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetTsvText(IntPtr api, int page);
        [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr api);
        [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);

        [DllImport(Lept)] public static extern IntPtr pixCreate(int width, int height, int depth);
        [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);
        [DllImport(Lept)] public static extern int pixSetXRes(IntPtr pix, int res);
        [DllImport(Lept)] public static extern int pixSetYRes(IntPtr pix, int res);
        [DllImport(Lept)] public static extern int pixGetXRes(IntPtr pix);
        [DllImport(Lept)] public static extern int pixGetYRes(IntPtr pix);
        [DllImport(Lept)] public static extern IntPtr pixGetData(IntPtr pix);
        [DllImport(Lept)] public static extern int pixGetWpl(IntPtr pix);
    }
}

namespace TesseractOCR.Pix
{
    /// <summary>A leptonica picture.</summary>
    public sealed class Image : IDisposable
    {
        private IntPtr _pix;

        private Image(IntPtr pix) => _pix = pix;

        internal IntPtr Handle => _pix;

        /// <summary>A blank picture of that size and bits a pixel.</summary>
        public static Image Create(int width, int height, int depth)
        {
            var pix = Native.pixCreate(width, height, depth);
            return pix == IntPtr.Zero ? throw new OutOfMemoryException("The picture couldn't be made.") : new Image(pix);
        }

        public int XRes { get => Native.pixGetXRes(_pix); set => Native.pixSetXRes(_pix, value); }

        public int YRes { get => Native.pixGetYRes(_pix); set => Native.pixSetYRes(_pix, value); }

        /// <summary>The picture's pixels: 32-bit words, <see cref="ImageData.WordsPerLine"/> a row.</summary>
        public ImageData GetData() => new(Native.pixGetData(_pix), Native.pixGetWpl(_pix));

        public void Dispose()
        {
            if (_pix != IntPtr.Zero) Native.pixDestroy(ref _pix);
        }
    }

    /// <summary>Where a picture's pixels are, and how many words a row takes.</summary>
    public sealed record ImageData(IntPtr PixData, int WordsPerLine);
}
