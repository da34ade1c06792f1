using System.Net.Http;

namespace Studio.Imaging.Searchable;

/// <summary>
/// The languages OCR can read, and where their trained data lives.
/// </summary>
/// <remarks>
/// The trained data isn't shipped in Studio's store: it's downloaded once, on first use, into
/// <see cref="Folder"/>.
/// </remarks>
public static class OcrLanguages
{
    /// <summary>
    /// The languages table. <c>TesseractCode</c> is the code Tesseract knows the language by
    /// (and the file's name).
    /// </summary>
    public static IReadOnlyList<OcrLanguage> All { get; } =
    [
        new("English",               "en", "eng"),
        new("Spanish",               "es", "spa"),
        new("French",                "fr", "fra"),
        new("German",                "de", "deu"),
        new("Italian",               "it", "ita"),
        new("Portuguese",            "pt", "por"),
        new("Dutch",                 "nl", "nld"),
        new("Polish",                "pl", "pol"),
        new("Czech",                 "cs", "ces"),
        new("Danish",                "da", "dan"),
        new("Swedish",               "sv", "swe"),
        new("Norwegian",             "nb", "nor"),
        new("Finnish",               "fi", "fin"),
        new("Hungarian",             "hu", "hun"),
        new("Romanian",              "ro", "ron"),
        new("Greek",                 "el", "ell"),
        new("Turkish",               "tr", "tur"),
        new("Russian",               "ru", "rus"),
        new("Ukrainian",             "uk", "ukr"),
        new("Chinese (Simplified)",  "zh-Hans", "chi_sim"),
        new("Chinese (Traditional)", "zh-Hant", "chi_tra"),
        new("Japanese",              "ja", "jpn"),
        new("Korean",                "ko", "kor"),
        new("Arabic",                "ar", "ara"),
        new("Hebrew",                "he", "heb"),
        new("Hindi",                 "hi", "hin"),
        new("Vietnamese",            "vi", "vie"),
        new("Thai",                  "th", "tha"),
    ];

    /// <summary>Studio's own store of <c>*.traineddata</c>. Tests point this somewhere else.</summary>
    public static string Folder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valvarex", "OCR Languages");

    /// <summary>Parses a language or a <c>+</c>-list of them ("French", "fr", "eng+fr", "spa+por"). Empty input means English.</summary>
    /// <exception cref="ArgumentException">A name the OCR doesn't know — with the ones it knows.</exception>
    public static IReadOnlyList<OcrLanguage> Parse(string? text)
    {
        // Null, empty or whitespace-only input falls back to English, the first entry of All;
        // moving English away from the top of the table changes this default.
        if (string.IsNullOrWhiteSpace(text))
        {
            return [All[0]];
        }
        List<OcrLanguage> parsed = [];
        // Commas and semicolons separate languages as well as "+", and empty pieces are dropped,
        // so "eng++fr" and " fr ; de " both parse.
        foreach (string part in text.Split([',', ';', '+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // First match in table order wins, so a piece that could match more than one entry
            // goes to the earliest. "fr-CA" matches French through its region suffix, and
            // "Chinese" matches "Chinese (Simplified)" by its first word.
            OcrLanguage? language = All.FirstOrDefault(l =>
                l.Name.Equals(part, StringComparison.OrdinalIgnoreCase) ||
                l.TesseractCode.Equals(part, StringComparison.OrdinalIgnoreCase) ||
                l.WindowsTag.Equals(part, StringComparison.OrdinalIgnoreCase) ||
                part.StartsWith(l.WindowsTag + "-", StringComparison.OrdinalIgnoreCase) ||
                l.Name.StartsWith(part + " ", StringComparison.OrdinalIgnoreCase));
            if (language is null)
            {
                throw new ArgumentException($"“{part}” isn't a language the OCR knows. Try one of: {string.Join(", ", All.Select(l => l.Name))}.");
            }
            // Duplicates are dropped but the first-seen order is kept, so "fr+French+eng" gives
            // French then English.
            if (!parsed.Contains(language))
            {
                parsed.Add(language);
            }
        }
        // Input made only of separators, such as "+", produces no pieces and falls back to English
        // like empty input.
        return parsed.Count > 0 ? parsed : [All[0]];
    }

    /// <summary>The trained data lives in a folder per tier — "best" or "fast" — because the two
    /// are different files for the same language.</summary>
    public static string FolderFor(bool best) => Path.Combine(Folder, best ? "best" : "fast");

    /// <summary>Where a language's trained data lives in <paramref name="best"/> mode.</summary>
    public static string PathOf(OcrLanguage language, bool best) => Path.Combine(FolderFor(best), language.TesseractCode + ".traineddata");

    /// <summary>Whether a language's trained data is available: already in Studio's store (where <see cref="EnsureDownloaded"/> puts it),
    /// or, in fast mode, in the installed <c>tessdata</c> folder, from where it is copied into the store.</summary>
    public static bool IsDownloaded(OcrLanguage language, bool best)
    {
        string stored = PathOf(language, best);
        if (File.Exists(stored))
        {
            return true;
        }
        // Fast-tier data from the installed `tessdata` folder counts too; best-tier data never does.
        string installed = Path.Combine(AppContext.BaseDirectory, "tessdata", language.TesseractCode + ".traineddata");
        // Best-tier data is never taken from the installed folder, because the files there are
        // only trusted to be the fast tier.
        if (best || !File.Exists(installed))
        {
            return false;
        }
        // Copy the installed data into the store, through a part-file and a move.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(stored)!);
            // A random suffix keeps this part-file apart from Download's fixed ".part" name and
            // from another copy running at the same time, since this copy does not take
            // DownloadLock.
            string partial = stored + "." + Guid.NewGuid().ToString("N")[..8] + ".part";
            File.Copy(installed, partial);
            // The move is the only step that makes the stored name appear, so a reader never sees
            // a half-copied file.
            File.Move(partial, stored, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // If the copy fails but another caller has stored the file meanwhile, the language
            // still counts as available.
            return File.Exists(stored);
        }
    }

    /// <summary>Tesseract's own repositories — the same .traineddata files, at two speed/accuracy trade-offs.</summary>
    private static string UrlOf(OcrLanguage language, bool best)
        => $"https://github.com/tesseract-ocr/tessdata_{(best ? "best" : "fast")}/raw/main/{language.TesseractCode}.traineddata";

    /// <summary>Downloads the trained data for the requested languages that isn't already here, blocking until all of them are —
    /// part-files and a move, so an interrupted download never leaves a broken half-file that looks like a real one.</summary>
    public static void EnsureDownloaded(IEnumerable<OcrLanguage> languages, bool best, Action<OcrLanguage, double>? progress, CancellationToken cancel, HttpMessageHandler? handler = null)
    {
        // Waits for the lock before checking, so a language finished by a caller that held the
        // lock is found and not fetched twice.
        DownloadLock.Wait(cancel);
        try
        {
            foreach (OcrLanguage language in languages)
            {
                if (!IsDownloaded(language, best))
                {
                    // Blocks on the async download; each language's progress callback gets that
                    // language's own fraction from 0 to 1.
                    Download(language, best, p => progress?.Invoke(language, p), cancel, handler).GetAwaiter().GetResult();
                }
            }
        }
        finally
        {
            DownloadLock.Release();
        }
    }

    /// <summary>One download at a time — concurrent ones would otherwise fight over the same part-file.</summary>
    private static readonly SemaphoreSlim DownloadLock = new(1, 1);

    private static async Task Download(OcrLanguage language, bool best, Action<double> progress, CancellationToken cancel, HttpMessageHandler? handler)
    {
        Directory.CreateDirectory(FolderFor(best));
        string final = PathOf(language, best);
        string part = final + ".part";
        using HttpClient http = handler is null ? new() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromMinutes(10);
        http.DefaultRequestHeaders.UserAgent.ParseAdd("Valvarex/1.0");
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body streams to disk
            // instead of being buffered in memory.
            response = await http.GetAsync(UrlOf(language, best), HttpCompletionOption.ResponseHeadersRead, cancel);
            response.EnsureSuccessStatusCode();
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidOperationException($"The {language.Name} OCR language couldn't be downloaded ({ex.Message}). Check the internet connection and try again.", ex);
        }
        using (response)
        {
            // With no Content-Length, total is 0 and progress stays at 0 until the download ends.
            long total = response.Content.Headers.ContentLength ?? 0;
            await using Stream source = await response.Content.ReadAsStreamAsync(cancel);
            await using (FileStream sink = File.Create(part))
            {
                byte[] buffer = new byte[1024 * 1024];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await sink.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    // Clamped at 1 in case more bytes arrive than were announced; for example 3 MB
                    // of a 2 MB header reports 1.0, not 1.5.
                    progress(total > 0 ? Math.Min(1, (double)done / total) : 0);
                }
            }
        }
        // A body under 1000 bytes is taken as a failed download, not trained data, and is deleted
        // before it is ever moved into place.
        if (new FileInfo(part).Length < 1000)
        {
            File.Delete(part);
            throw new InvalidOperationException($"The {language.Name} OCR language didn't download properly. Try again later.");
        }
        File.Move(part, final, overwrite: true);
    }
}
