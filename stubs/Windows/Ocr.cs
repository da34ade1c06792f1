// Stand-in for WinRT's Windows.Media.Ocr, Windows.Globalization.Language, Windows.Graphics.Imaging's
// SoftwareBitmap and the AsBuffer extension, which exist only on Windows. Reading is handed on to
// Debian's tesseract program; its installed languages are the recognizer languages.
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes.</summary>
    public interface IBuffer
    {
        uint Length { get; }

        internal ArraySegment<byte> Bytes { get; }
    }

    internal sealed class ByteBuffer(ArraySegment<byte> bytes) : IBuffer
    {
        public uint Length => (uint)bytes.Count;

        ArraySegment<byte> IBuffer.Bytes => bytes;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    /// <summary>Byte arrays as WinRT buffers.</summary>
    public static class WindowsRuntimeBufferExtensions
    {
        public static IBuffer AsBuffer(this byte[] source) => new ByteBuffer(source);

        public static IBuffer AsBuffer(this byte[] source, int offset, int length) => new ByteBuffer(new ArraySegment<byte>(source, offset, length));
    }
}

namespace Windows.Globalization
{
    /// <summary>A language, by its BCP-47 tag.</summary>
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;

        /// <summary>
        /// Gives the .NET culture's English name, while Windows gives the name in the user's
        /// display language.
        /// </summary>
        public string DisplayName => CultureInfo.GetCultureInfo(LanguageTag).EnglishName;
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba16 = 12, Rgba8 = 30, Gray16 = 57, Gray8 = 62, Bgra8 = 87, Nv12 = 103, Yuy2 = 107 }

    /// <summary>A picture in memory; only eight-bit grey is kept.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels;
            PixelWidth = width;
            PixelHeight = height;
        }

        internal byte[] Pixels { get; }

        public int PixelWidth { get; }

        public int PixelHeight { get; }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            // Only Gray8 is taken here, and any other format throws NotSupportedException, unlike
            // Windows, which also copies Bgra8, Rgba8 and the other formats.
            if (format != BitmapPixelFormat.Gray8) throw new NotSupportedException("Only Gray8 pictures are kept here.");
            var bytes = source.Bytes;
            if (bytes.Count < width * height) throw new ArgumentException("The buffer is smaller than the picture.", nameof(source));
            return new SoftwareBitmap(bytes.Slice(0, width * height).ToArray(), width, height);
        }

        /// <summary>
        /// An empty body here, while Windows releases the bitmap's memory on Dispose.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    /// <summary>Reads the words on a picture, through the tesseract program.</summary>
    public sealed class OcrEngine
    {
        // Tesseract's language codes and the tags Windows gives the same languages.
        private static readonly Dictionary<string, string> Tags = new()
        {
            ["eng"] = "en-US", ["deu"] = "de-DE", ["fra"] = "fr-FR", ["spa"] = "es-ES", ["ita"] = "it-IT", ["por"] = "pt-PT",
            ["nld"] = "nl-NL", ["pol"] = "pl-PL", ["rus"] = "ru-RU", ["jpn"] = "ja-JP", ["chi_sim"] = "zh-CN", ["kor"] = "ko-KR",
        };

        private readonly string _code;

        private OcrEngine(string code, Language language)
        {
            _code = code;
            RecognizerLanguage = language;
        }

        public Language RecognizerLanguage { get; }

        /// <summary>
        /// A fixed 10000 here, where Windows reports the platform's own limit.
        /// </summary>
        public static uint MaxImageDimension => 10000;

        /// <summary>The languages tesseract has data for here.</summary>
        public static IReadOnlyList<Language> AvailableRecognizerLanguages => [.. Installed().Select(c => new Language(Tags[c]))];

        public static OcrEngine? TryCreateFromLanguage(Language language)
        {
            // Null also comes back when the tesseract program isn't installed or has no data for
            // the language, since only codes it lists that Tags maps are matched; Windows matches
            // the languages with an OCR pack installed.
            var code = Installed().FirstOrDefault(c => string.Equals(Tags[c], language.LanguageTag, StringComparison.OrdinalIgnoreCase));
            return code is null ? null : new OcrEngine(code, language);
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) =>
            new AsyncOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));

        private OcrResult Recognize(SoftwareBitmap bitmap)
        {
            if (bitmap.PixelWidth > MaxImageDimension || bitmap.PixelHeight > MaxImageDimension)
                throw new ArgumentException("The picture is larger than the recognizer takes.", nameof(bitmap));
            var picture = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".pgm");
            try
            {
                // A plain binary PGM: the header, then a byte a pixel, row by row.
                using (var file = File.Create(picture))
                {
                    file.Write(System.Text.Encoding.ASCII.GetBytes($"P5\n{bitmap.PixelWidth} {bitmap.PixelHeight}\n255\n"));
                    file.Write(bitmap.Pixels);
                }
                var tsv = Run(picture, "stdout", "-l", _code, "tsv");
                return new OcrResult(Parse(tsv));
            }
            finally
            {
                File.Delete(picture);
            }
        }

        /// <summary>Tesseract's TSV rows of level 5 (words), grouped by block, paragraph and line.</summary>
        private static List<OcrLine> Parse(string tsv)
        {
            var lines = new List<OcrLine>();
            string? key = null;
            List<OcrWord>? words = null;
            foreach (var row in tsv.Split('\n'))
            {
                var f = row.TrimEnd('\r').Split('\t');
                if (f.Length < 12 || f[0] != "5" || f[11].Trim().Length == 0) continue;
                var at = $"{f[1]}.{f[2]}.{f[3]}.{f[4]}";
                if (at != key || words is null) { words = []; lines.Add(new OcrLine(words)); key = at; }
                double N(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                words.Add(new OcrWord(f[11].Trim(), new Rect(N(6), N(7), N(8), N(9))));
            }
            return lines;
        }

        private static string[] Installed()
        {
            try { return [.. Run("--list-langs").Split('\n').Select(l => l.Trim()).Where(Tags.ContainsKey)]; }
            catch (System.ComponentModel.Win32Exception) { return []; }
        }

        private static string Run(params string[] arguments)
        {
            var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            foreach (var a in arguments) start.ArgumentList.Add(a);
            using var run = Process.Start(start)!;
            var errors = run.StandardError.ReadToEndAsync();
            var output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            if (run.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + errors.Result.Trim());
            return output;
        }
    }

    /// <summary>What was read: its lines.</summary>
    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;

        public string Text => string.Join("\n", Lines.Select(l => l.Text));
    }

    /// <summary>One line of words.</summary>
    public sealed class OcrLine(IReadOnlyList<OcrWord> words)
    {
        public IReadOnlyList<OcrWord> Words { get; } = words;

        public string Text => string.Join(" ", Words.Select(w => w.Text));
    }

    /// <summary>One word and where it is, in pixels.</summary>
    public sealed class OcrWord(string text, Rect boundingRect)
    {
        public string Text { get; } = text;

        public Rect BoundingRect { get; } = boundingRect;
    }
}
