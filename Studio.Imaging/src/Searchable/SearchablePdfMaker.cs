using System.Collections.Concurrent;
using System.Diagnostics;
using Studio.Core;

namespace Studio.Imaging.Searchable;

/// <summary>
/// Turns lists of <see cref="SearchableJob"/>s into searchable PDFs - one job per PDF, pages and
/// jobs working in parallel, results reported in input order.
/// </summary>
public static class SearchablePdfMaker
{
    /// <summary>A PDF page with at least this many letters or digits already has its own text.</summary>
    public const int TextLetters = 20;

    /// <summary>A page with at least <see cref="TextLetters"/> but fewer than this many letters is treated as a stamp:
    /// one with a big picture of the page on it still gets a turn at OCR (see <see cref="SearchablePdfMaker.PageWorker.ExistingText"/>).</summary>
    public const int StampLetters = 300;

    /// <summary>How many pages/jobs are worked on at once. Uses
    /// <see cref="Performance.MaxThreads"/> when the user has set a limit.</summary>
    public static int Threads =>
        Performance.MaxThreads <= 0 ? Environment.ProcessorCount : Math.Clamp(Performance.MaxThreads, 1, Environment.ProcessorCount);

    /// <param name="ocr">null = don't run OCR at all; pages that have no text keep no text</param>
    /// <param name="pdfDpi">how big to draw a PDF page</param>
    /// <param name="archive">draw every input PDF page as a picture and OCR it, instead of keeping pages that
    /// already have their own text (see <see cref="TextLetters"/>)</param>
    /// <param name="done">called for each job, in input order, when it is finished (or skipped)</param>
    public static SearchableTotals Run(IReadOnlyList<SearchableJob> jobs, SearchableOcr ocr, Action<SearchableResult> done,
        CancellationToken cancel, int threads = 0, float pdfDpi = 300, bool archive = false)
    {
        // A threads value of zero or less falls back to the shared Threads setting.
        threads = threads > 0 ? threads : Threads;
        SearchableTotals totals = new();
        Stopwatch watch = Stopwatch.StartNew();

        // one job's pages -> one PDF, made on many threads
        List<(SearchableJob Job, int Page)> work =
            jobs.SelectMany(j => Enumerable.Range(0, j.Pages.Count).Select(p => (Job: j, Page: p))).ToList();
        Dictionary<SearchableJob, JobState> states = jobs.ToDictionary(j => j, j => new JobState(j));
        SortedDictionary<int, SearchableResult> finished = new();
        int nextToHand = 0;
        List<int> order = jobs.Select(j => j.Index).ToList();
        object handLock = new();

        Action<SearchableResult> handBack = result =>
        {
            lock (handLock)
            {
                if (result.Ok) totals.Pdfs++; else totals.Failed++;
                totals.ReadPages += result.ReadPages;
                totals.KeptPages += result.KeptPages;
                totals.AsIsImages += result.AsIsImages;
                finished[result.Job.Index] = result;
                // Jobs are handed back strictly in input order: a finished result waits in the
                // dictionary until every earlier job's Index has come through, so done runs once
                // per job, in order, inside the lock.
                while (nextToHand < order.Count && finished.Remove(order[nextToHand], out SearchableResult? ready))
                {
                    nextToHand++;
                    done(ready);
                }
            }
        };

        // a job with no pages at all
        foreach (SearchableJob job in jobs.Where(j => j.Pages.Count == 0)) handBack(Finish(states[job], archive));

        ConcurrentBag<PageWorker> readers = new();
        using ThreadLocal<PageWorker> worker = new(() => { PageWorker w = new(pdfDpi, archive); readers.Add(w); return w; }, trackAllValues: false);
        try
        {
            ParallelOptions options = new() { MaxDegreeOfParallelism = threads, CancellationToken = cancel };
            // NoBuffering hands out one page at a time, so a slow page doesn't hold a batch of
            // queued pages on one thread.
            Parallel.ForEach(Partitioner.Create(work, EnumerablePartitionerOptions.NoBuffering), options, item =>
            {
                JobState state = states[item.Job];
                // Once one page fails, the job's other pages are skipped rather than read, and the
                // first recorded problem is the one reported.
                if (state.Problem == null)
                    try { state.Pages[item.Page] = worker.Value!.Make(item.Job.Pages[item.Page], ocr); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    { state.Problem ??= $"Page {item.Page + 1} couldn't be read ({Plain(ex)})."; }
                // The thread that takes Remaining to zero finishes the job, so Finish runs exactly
                // once per job even when pages finish on different threads. Pages skipped after a
                // problem still count down.
                if (Interlocked.Decrement(ref state.Remaining) == 0) handBack(Finish(state, archive));
            });
        }
        finally
        {
            foreach (PageWorker w in readers) w.Dispose();
        }

        watch.Stop();
        totals.Elapsed = watch.Elapsed;
        return totals;
    }

    private sealed class JobState
    {
        public JobState(SearchableJob job) { Job = job; Pages = new PageDone?[job.Pages.Count]; Remaining = job.Pages.Count; }
        public SearchableJob Job { get; }
        public PageDone?[] Pages { get; }
        public int Remaining;
        public volatile string? Problem;
    }

    private static SearchableResult Finish(JobState state, bool archive)
    {
        SearchableJob job = state.Job;
        List<string> texts = state.Pages.Select(p => p?.Text ?? "").ToList();
        // Blank counts null entries in the job's source list, not failed pages.
        int blank = job.Pages.Count(p => p == null);
        if (state.Problem != null)
            return new SearchableResult(job, state.Problem, texts, 0, 0, 0, blank);
        // Null sources produce no PageDone, so they are left out of the written PDF.
        List<PageDone> kept = state.Pages.Where(p => p != null).Select(p => p!).ToList();
        if (kept.Count == 0) return new SearchableResult(job, "It has no page pictures to make a PDF from.", texts, 0, 0, 0, blank);
        try
        {
            SearchablePdfWriter.Write(kept.Select(p => p.Page).ToList(), job.Target, archive);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new SearchableResult(job, "The PDF couldn't be saved (" + Plain(ex) + ").", texts, 0, 0, 0, blank);
        }
        // A kept page that OCR didn't read counts as guessed. This includes pages that kept their
        // own PDF text.
        return new SearchableResult(job, null, texts,
            ReadPages: kept.Count(p => p.Read), KeptPages: kept.Count(p => !p.Read),
            AsIsImages: kept.Count(p => p.Page is ImagePage { Image.AsIs: true }), NoPicture: blank);
    }

    /// <summary>The exception without the wrapper (and, for the common ones, a plain sentence instead of .NET's).</summary>
    private static string Plain(Exception ex)
        => ex switch
        {
            OutOfMemoryException => "the file isn't a readable image",
            UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException => "the PDF has a password",
            PdfSharp.Pdf.IO.PdfReaderException reader when reader.Message.Contains("password", StringComparison.OrdinalIgnoreCase) => "the PDF has a password",
            _ => (ex.InnerException ?? ex).Message
        };

    /// <summary>A finished page, its text, and whether OCR read it.</summary>
    private sealed record PageDone(SearchablePage? Page, string Text, bool Read);

    /// <summary>One thread's page reader and open input PDF, torn down together.</summary>
    private sealed class PageWorker : IDisposable
    {
        private readonly PageReader _reader;
        private readonly float _pdfDpi;
        private readonly bool _archive;
        private string? _pdfPath;
        private UglyToad.PdfPig.PdfDocument? _pdf;

        public PageWorker(float pdfDpi, bool archive) { _pdfDpi = pdfDpi; _archive = archive; _reader = new PageReader(pdfDpi); }

        public PageDone? Make(PageSource? source, SearchableOcr? ocr)
        {
            // A null source becomes a null page, which Finish leaves out and counts as blank.
            if (source == null) return null;
            if (ocr == null)
                using (PagePicture picture = _reader.Read(source))
                {
                    if (source.IsPdf)
                    {
                        // A drawn PDF page may carry no usable resolution, so the requested pdfDpi
                        // is used instead. The same value goes on both axes.
                        float dpi = picture.Bitmap.HorizontalResolution > 1 ? picture.Bitmap.HorizontalResolution : _pdfDpi;
                        return new PageDone(new ImagePage(PageImage.Drawn(picture.Bitmap), dpi, dpi, null), "", false);
                    }
                    return new PageDone(new ImagePage(PageImage.For(source, picture), picture.Bitmap.HorizontalResolution,
                        picture.Bitmap.VerticalResolution, null), "", false);
                }
            // With archive set, every PDF page is redrawn and OCR'd, even if it already has text.
            if (source.IsPdf && _archive)
            {
                // draw the PDF page as a picture and OCR it either way
                using PagePicture picture = _reader.Read(source);
                OcrPage words = ocr.Read(picture.Bitmap);
                float dpi = picture.Bitmap.HorizontalResolution > 1 ? picture.Bitmap.HorizontalResolution : _pdfDpi;
                return new PageDone(new ImagePage(PageImage.Drawn(picture.Bitmap), dpi, dpi, words), words.Text, true);
            }
            if (source.IsPdf)
            {
                string? text = ExistingText(source);
                if (text != null)
                    return new PageDone(new PdfSourcePage(source.Path, source.Frame, null), text, false);
                using PagePicture picture = _reader.Read(source);
                OcrPage words = ocr.Read(picture.Bitmap);
                return new PageDone(new PdfSourcePage(source.Path, source.Frame, words), words.Text, true);
            }
            {
                using PagePicture picture = _reader.Read(source);
                PageImage image = PageImage.For(source, picture);
                OcrPage words = ocr.Read(picture.Bitmap);
                return new PageDone(new ImagePage(image, picture.Bitmap.HorizontalResolution,
                    picture.Bitmap.VerticalResolution, words), words.Text, true);
            }
        }

        /// <summary>The page's own text when it has enough letters (a page with only a few letters that is mostly
        /// covered by images is read again instead); null = read the page again.</summary>
        private string? ExistingText(PageSource source)
        {
            // Keep the last opened PDF while pages come from the same file. A different path
            // closes it and opens the new one.
            if (!string.Equals(_pdfPath, source.Path, StringComparison.OrdinalIgnoreCase))
            {
                _pdf?.Dispose();
                _pdf = UglyToad.PdfPig.PdfDocument.Open(source.Path);
                _pdfPath = source.Path;
            }
            // PdfPig numbers pages from 1, while Frame counts from 0.
            UglyToad.PdfPig.Content.Page page = _pdf!.GetPage(source.Frame + 1);
            string text = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page);
            int letters = text.Count(char.IsLetterOrDigit);
            if (letters < TextLetters) return null;
            // Pages with few letters (for example 20 to 299) may be a stamp or header on a scanned
            // picture. If images cover more than half of the page (for example 60% of a 612×792
            // area), the page is OCR'd instead.
            if (letters < StampLetters)
            {
                // The Max with 1 keeps a zero-sized page from dividing by zero.
                double pageArea = Math.Max(1, page.Width * page.Height);
                double imaged = page.GetImages().Sum(i => Math.Abs(i.BoundingBox.Width * i.BoundingBox.Height));
                if (imaged / pageArea > 0.5) return null;
            }
            return text;
        }

        public void Dispose()
        {
            _reader.Dispose();
            _pdf?.Dispose();
        }
    }
}
