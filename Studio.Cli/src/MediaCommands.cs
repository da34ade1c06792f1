/*
 * Runs the command-line actions that list local models, transcribe a project's documents and
 * translate them. Transcribe picks Deepgram or a local model, then makes sure the model and, for
 * video output, FFmpeg are on disk. It fetches either one only when --download is given. It then
 * opens the project, turns the options into run settings, waits on the run and prints the counts.
 * Translate follows the same path but requires DeepL instead of a model. Problems with the command
 * line end a command by throwing UsageException, and Ok is the only code these commands return.
 */
using System.Globalization;
using Studio.Core.Storage;
using Studio.Media;

namespace Studio.Cli;

/// <summary>Transcribing and translating the documents in a project.</summary>
internal static class MediaCommands
{
    private const int Ok = 0;

    public static int Models(Options o)
    {
        Console.WriteLine($"Models are kept in {ModelStore.Folder}");

        foreach (LocalModel m in ModelStore.All)
        {
            // The id is padded to 28 columns on the left, the use to 11, and the size to 8 on the
            // right, so the rows line up as a table.
            Console.WriteLine($"  {m.Id,-28} {(m.Use == ModelUse.Transcription ? "transcribe" : "translate"),-11} {m.SizeText,8}  {(ModelStore.IsDownloaded(m) ? "downloaded" : "not downloaded")}  {m.Name}");
        }

        return Ok;
    }

    /// <summary>
    /// Resolves --model, or the fallback id when it is absent. It rejects an id that is unknown or
    /// meant for the other use, and lists the valid ids for this use in the message. A model that
    /// is missing is downloaded only when --download is set.
    /// </summary>
    private static async Task<LocalModel> ModelAsync(Options o, ModelUse use, string fallback)
    {
        string id = o.Value("model") ?? fallback;
        LocalModel? model = ModelStore.Find(id);

        if (model is null || model.Use != use)
        {
            throw new UsageException($"--model '{id}' isn't one of: {string.Join(", ", ModelStore.For(use).Select(x => x.Id))}.");
        }

        if (ModelStore.IsDownloaded(model))
        {
            WarnMemory(model);
            return model;
        }

        if (!o.Flag("download"))
        {
            throw new UsageException($"The model {model.Id} isn't on this computer yet. Add --download to fetch it (about {model.SizeText}, one time, from huggingface.co).");
        }

        Console.WriteLine($"Downloading {model.Name} (about {model.SizeText})…");
        // Starting at -1 means -1 / 10 truncates to 0, so readings from 0 to 9 percent print
        // nothing. For example, 5% prints nothing, 12% prints and sets last to 12, 15% stays quiet
        // and 20% prints again.
        int last = -1;

        await ModelStore.DownloadAsync(model, new Progress<double>(p =>
        {
            int percent = (int)(p * 100);

            // Compares tens bands instead of exact values, so at most one line is printed for each
            // band of ten percent.
            if (percent / 10 != last / 10)
            {
                last = percent;
                Console.WriteLine($"  {percent}%");
            }
        }));

        WarnMemory(model);
        return model;
    }

    /// <summary>Warns when a model won't fit in what's free now — it will still run, just slowly.</summary>
    private static void WarnMemory(LocalModel model)
    {
        long free = Studio.Core.Performance.AvailableMemory;
        // Needed memory is the model file's size plus 1,200,000,000 bytes. A 500,000,000-byte file
        // therefore needs 1.7e9 bytes.
        long needed = new FileInfo(ModelStore.PathOf(model)).Length + 1_200_000_000L;   // the file, plus the working memory

        // A free figure of zero or less gives no warning, so the check only fires on a positive
        // reading below the need.
        if (free > 0 && free < needed)
        {
            // Dividing by 1073741824 (2^30) gives gigabytes with one decimal, so 1,700,000,000
            // bytes shows as 1.6.
            Console.Error.WriteLine($"Warning: {model.Name} needs about {needed / 1073741824.0:0.#} GB of free memory and {free / 1073741824.0:0.#} GB is free. It will run very slowly; close other programs or pick a smaller --model.");
        }
    }

    /// <summary>Makes sure Studio's FFmpeg is on this computer.</summary>
    private static async Task FfmpegAsync(Options o)
    {
        if (FfmpegTool.IsInstalled)
        {
            return;
        }

        if (!o.Flag("download"))
        {
            throw new UsageException("Making videos with subtitles needs FFmpeg, which isn't on this computer yet. Add --download to fetch it (about 80 MB, one time, from github.com (the FFmpeg builds linked from ffmpeg.org); license LGPL 2.1 or later).");
        }

        Console.WriteLine("Downloading FFmpeg (about 80 MB)…");
        int last = -1;

        await FfmpegTool.DownloadAsync(new Progress<double>(p =>
        {
            int percent = (int)(p * 100);

            if (percent / 10 != last / 10)
            {
                last = percent;
                Console.WriteLine($"  {percent}%");
            }
        }));
    }

    /// <summary>
    /// Returns null when --docs is absent. Otherwise it splits on commas, trims each entry and
    /// drops the empty ones, so "a, ,b" gives a and b.
    /// </summary>
    private static IReadOnlyCollection<string>? Docs(Options o)
    {
        return o.Value("docs")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static void Print(MediaRunResult r, string verb)
    {
        Console.WriteLine($"{verb} {r.Done:N0}, left alone {r.Skipped:N0}, couldn't do {r.Failed:N0}{(r.Cancelled ? " (stopped)" : "")}.");

        foreach (string note in r.Notes)
        {
            Console.WriteLine($"  {note}");
        }
    }

    // ===================== transcribe =====================

    public static int Transcribe(Options o)
    {
        string path = Program.WithExtension(o.Positional(0, "project"));
        // An explicit --model counts as Deepgram only when it equals "deepgram", ignoring case.
        // Without --model, Deepgram is the default whenever a key is present.
        bool deepgram = o.Value("model") is { } m ? m.Equals("deepgram", StringComparison.OrdinalIgnoreCase) : DeepgramTranscriber.Available;

        // Reached only when "deepgram" was asked for by name in a build without a key.
        if (deepgram && !DeepgramTranscriber.Available)
        {
            throw new UsageException("This copy of valvarex-cli has no Deepgram key. Use --model whisper-base, whisper-small or whisper-large-v3-turbo-q5.");
        }

        // No local model is resolved or downloaded for Deepgram, and the async lookup is waited on
        // synchronously.
        LocalModel? local = deepgram ? null : ModelAsync(o, ModelUse.Transcription, "whisper-base").GetAwaiter().GetResult();

        // Either flag makes a video, so FFmpeg is checked before the project is opened.
        if (o.Flag("subtitled-video") || o.Flag("burn-in"))
        {
            FfmpegAsync(o).GetAwaiter().GetResult();
        }

        using Project project = Project.Open(path);

        // With Deepgram the model path is left empty. The default output folder sits beside the
        // project, so /a/p.ext writes to "/a/p transcripts".
        var settings = new TranscribeRunSettings
        {
            UseDeepgram = deepgram,
            ModelPath = local is null ? "" : ModelStore.PathOf(local),
            OutputFolder = o.Value("out") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileNameWithoutExtension(path) + " transcripts"),
            Options = new TranscribeOptions { Language = o.Value("language") ?? "auto", IntoEnglish = o.Flag("english") },
            WriteSubtitles = o.Flag("srt"),
            MakeVideo = o.Flag("subtitled-video") || o.Flag("burn-in"),
            BurnIn = o.Flag("burn-in"),
            Times = !o.Flag("no-times"),
            MakeText = !o.Flag("keep-text"),
            Redo = o.Flag("redo"),
        };

        // Only reports with Within equal to 0 are printed, and Done + 1 turns the count into a
        // 1-based position such as "2 of 5".
        var progress = new Progress<RunProgress>(p =>
        {
            if (p.Within == 0)
            {
                Console.WriteLine($"{p.Status} ({p.Done + 1} of {p.Total})");
            }
        });

        // CancellationToken.None means the run can't be cancelled from here.
        MediaRunResult r = TranscribeRun.RunAsync(project, Docs(o), settings, progress, CancellationToken.None).GetAwaiter().GetResult();
        Print(r, "Transcribed");
        return Ok;
    }

    // ====================== translate =====================

    public static int Translate(Options o)
    {
        string path = Program.WithExtension(o.Positional(0, "project"));

        // The key is checked before the project is opened, so a build without a key never touches
        // the file.
        if (!DeepLTranslator.Available)
        {
            throw new UsageException("This copy of valvarex-cli has no DeepL key, so it can't translate.");
        }

        using Project project = Project.Open(path);

        // If --max-chars isn't a number, int.Parse throws a FormatException rather than a
        // UsageException. When the option is absent, MaxCharacters is 0.
        var settings = new TranslateRunSettings
        {
            OutputFolder = o.Value("out") ?? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, Path.GetFileNameWithoutExtension(path) + " translations"),
            Into = o.Value("into") ?? "English",
            From = o.Value("from"),
            SourceField = o.Value("field"),
            MakeText = o.Flag("make-text"),
            SkipSameLanguage = !o.Flag("all-languages"),
            MaxCharacters = o.Value("max-chars") is { } c ? int.Parse(c, CultureInfo.InvariantCulture) : 0,
            Redo = o.Flag("redo"),
        };

        var progress = new Progress<RunProgress>(p =>
        {
            if (p.Within == 0)
            {
                Console.WriteLine($"{p.Status} ({p.Done + 1} of {p.Total})");
            }
        });

        MediaRunResult r = TranslateRun.RunAsync(project, Docs(o), settings, progress, CancellationToken.None).GetAwaiter().GetResult();
        Print(r, "Translated");
        return Ok;
    }
}
