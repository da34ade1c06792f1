using System.Text;

namespace Studio.Imaging.Searchable;

/// <summary>
/// Measures OCR engines by how long they take and how well they read, on a set
/// of generated test pages.
///
/// Quality is judged by the character and word error rates, each the edit
/// distance between what was read and what the page says, divided by how long
/// the page says it is. It is also judged by the share of the page's words that
/// were found at all.
/// </summary>
public static class OcrBenchmark
{
    public static IReadOnlyList<(string Name, SearchableOcr.Engine Engine)> StandardSettings { get; } =
    [
        ("Tesseract, fast data (Accurate)", SearchableOcr.Engine.TesseractFast),
        ("Windows OCR (Fast)", SearchableOcr.Engine.Windows),
        ("Tesseract, best data", SearchableOcr.Engine.TesseractBest),
    ];

    /// <summary>Reads the same test pages with each setting.</summary>
    public static IReadOnlyList<BenchmarkRow> Run(
        IEnumerable<(string Name, SearchableOcr.Engine Engine)> settings,
        IEnumerable<SyntheticKind> kinds, int pagesPerKind, int threads, Action<string>? log = null,
        IReadOnlyList<OcrLanguage>? languages = null)
    {
        // With no languages given, the first known language is used.
        languages ??= [OcrLanguages.All[0]];
        var list = kinds.ToList();
        log?.Invoke($"Making {pagesPerKind * list.Count} test pages...");
        // Page seeds run from 1 to pagesPerKind, so every setting reads exactly the same pages in
        // the same order.
        var pages = list.SelectMany(k => Enumerable.Range(1, pagesPerKind).Select(s => (k, page: SyntheticPages.Make(k, s))))
                        .ToList();
        // Pages are turned gray once, up front, so the conversion never counts toward any engine's
        // time.
        var grays = pages.Select(p => GrayPage.From(p.page.Picture)).ToList();
        var rows = new List<BenchmarkRow>();

        try
        {
            foreach (var (name, engine) in settings)
            {
                using var ocr = new SearchableOcr(engine, languages, true, true);
                // Bring the recognizer up before anything is timed, so the time to
                // read the first page isn't the recognizer's start-up.
                ocr.WarmUp();
                foreach (var kind in list)
                {
                    // The pages of one kind are picked out by index, so each result lines up with
                    // its truth in the same slot.
                    var indexes = Enumerable.Range(0, pages.Count).Where(i => pages[i].k == kind).ToList();
                    var results = new OcrPage[indexes.Count];
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // Each thread writes only its own slot of results, so the array needs no lock.
                    Parallel.For(0, indexes.Count, new ParallelOptions { MaxDegreeOfParallelism = threads },
                                  i => results[i] = ocr.Read(grays[indexes[i]]));
                    watch.Stop();

                    double charError = 0, wordError = 0, found = 0;
                    for (int i = 0; i < indexes.Count; i++)
                    {
                        string truth = pages[indexes[i]].page.Text, read = results[i].Text;
                        charError += CharacterErrorRate(truth, read);
                        wordError += WordErrorRate(truth, read);
                        found += WordsFound(truth, read);
                    }
                    int n = indexes.Count;
                    // The rates are means over the pages, not pooled over all characters. With a
                    // pagesPerKind of zero, the first index here throws.
                    var row = new BenchmarkRow(name, pages[indexes[0]].page.Name, n, charError / n, wordError / n, found / n,
                                               watch.Elapsed.TotalSeconds, n / Math.Max(0.001, watch.Elapsed.TotalSeconds));
                    rows.Add(row);
                    log?.Invoke($"{row.Setting,-32} {row.Page,-38} CER {row.CharacterErrors,6:P2}  " +
                                $"WER {row.WordErrors,6:P2}  found {row.WordsFound,7:P2}  {row.PagesPerSecond,6:0.00} pages/s");
                }
            }
        }
        finally
        {
            // Pages are disposed even when an engine fails to start or read; the gray copies
            // aren't disposed here.
            foreach (var (_, page) in pages) page.Dispose();
        }
        return rows;
    }

    public static string ToMarkdown(IReadOnlyList<BenchmarkRow> rows)
    {
        var sb = new StringBuilder();
        sb.AppendLine("| Setting | Page | Character errors | Word errors | Words found | Pages/second |");
        sb.AppendLine("|---|---|---:|---:|---:|---:|");
        foreach (var r in rows)
            sb.AppendLine($"| {r.Setting} | {r.Page} | {r.CharacterErrors:P2} | {r.WordErrors:P2} | {r.WordsFound:P2} | {r.PagesPerSecond:0.00} |");
        return sb.ToString();
    }

    // -- Scoring -------------------------------------------------------------

    private static string[] Tokens(string text)
        => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Edit distance between the two texts, divided by the truth.</summary>
    public static double CharacterErrorRate(string truth, string read)
    {
        // The same words separated by spaces and by lines are the same page.
        string a = string.Join(" ", Tokens(truth)), b = string.Join(" ", Tokens(read));
        // An empty truth scores 0 when nothing was read and 1 when anything was, instead of
        // dividing by zero.
        if (a.Length == 0) return b.Length == 0 ? 0 : 1;
        return (double)Distance(a.AsSpan(), b.AsSpan()) / a.Length;
    }

    public static double WordErrorRate(string truth, string read)
    {
        string[] a = Tokens(truth), b = Tokens(read);
        if (a.Length == 0) return b.Length == 0 ? 0 : 1;
        // Words are compared whole, so one wrong letter costs a full word. For example, 1 wrong
        // word in 4 gives 0.25.
        return (double)Distance<string>(a, b) / a.Length;
    }

    /// <summary>
    /// The share of the truth's words that turn up anywhere in the read.
    ///
    /// This is the number a search working in words is judged by: a word that
    /// was read out of its place in the order still counts.
    /// </summary>
    public static double WordsFound(string truth, string read)
    {
        string[] a = Tokens(truth), b = Tokens(read);
        // An empty truth has nothing to miss, so it counts as fully found.
        if (a.Length == 0) return 1;

        // Each word may be matched once, and the same word is only as common
        // in the read as it is written down.
        var left = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (string word in b) left[word] = left.GetValueOrDefault(word) + 1;

        int found = 0;
        foreach (string word in a)
            if (left.TryGetValue(word, out int n) && n > 0) { left[word] = n - 1; found++; }
        return (double)found / a.Length;
    }

    /// <summary>Levenshtein distance, in two rows however long the strings.</summary>
    private static int Distance<T>(ReadOnlySpan<T> a, ReadOnlySpan<T> b) where T : IEquatable<T>
    {
        var previous = new int[b.Length + 1];
        var row = new int[b.Length + 1];
        // The first row is the cost of building b's first j items out of nothing.
        for (int j = 0; j <= b.Length; j++) previous[j] = j;

        for (int i = 1; i <= a.Length; i++)
        {
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
                row[j] = Math.Min(Math.Min(row[j - 1] + 1, previous[j] + 1),
                                   previous[j - 1] + (a[i - 1].Equals(b[j - 1]) ? 0 : 1));
            (previous, row) = (row, previous);
        }
        return previous[b.Length];
    }
}
