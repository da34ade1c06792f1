using Whisper.net;

namespace Studio.Media;

/// <summary>Tidies a transcript: drops segments that are only sound labels, collapses phrases the model looped, and merges runs of identical segments.</summary>
public static class TranscriptCleaner
{
    /// <summary>
    /// Runs of this many or more segments with equal keys become one segment; shorter runs stay
    /// separate.
    /// </summary>
    public const int RunLimit = 3;

    public static List<TranscriptSegment> Clean(IReadOnlyList<TranscriptSegment> segments)
    {
        var kept = new List<TranscriptSegment>(segments.Count);
        int i = 0;
        while (i < segments.Count)
        {
            // Looped phrases are collapsed before the label test and the key, so a looped line
            // compares as if said once.
            string text = Unloop(segments[i].Text.Trim());
            if (text.Length == 0 || IsSoundLabel(text)) { i++; continue; }

            string key = Key(text);
            int run = i + 1;
            while (run < segments.Count && Key(Unloop(segments[run].Text.Trim())) == key)
                run++;

            if (run - i >= RunLimit)
            {
                // Collapse the run into one segment spanning all of it, with the text said once.
                kept.Add(new TranscriptSegment(segments[i].Start, segments[run - 1].End, text));
            }
            else
            {
                for (int j = i; j < run; j++)
                    kept.Add(segments[j] with { Text = text });
            }
            // run always lies past i, so every pass moves forward.
            i = run;
        }
        return kept;
    }

    /// <summary>A segment made up only of labels such as <c>[music]</c>, <c>(applause)</c>, <c>*laughs*</c> or ♪ marks.</summary>
    internal static bool IsSoundLabel(string text) => System.Text.RegularExpressions.Regex.IsMatch(text,
        @"^\s*(?:(?:\*[^*]*\*|\[[^\]]*\]|\([^)]*\)|♪+[^♪]*♪*)\s*)+$");

    /// <summary>Collapses a phrase repeated four or more times in a row into a single occurrence.</summary>
    internal static string Unloop(string text) => System.Text.RegularExpressions.Regex.Replace(
        text, @"(\b[\w'’][\w'’ ,.\-]{1,60}?)(?:[\s,.]+\1\b){3,}", "$1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Only letters and digits count, lower-cased, so "Thank you." and "thank you" give the same
    /// key.
    /// </summary>
    private static string Key(string text) => new(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

/// <summary>Speech to text on the local machine through Whisper.net, the whisper.cpp bindings.</summary>
public sealed class Transcriber : ISpeechEngine
{
    private readonly WhisperFactory _factory;

    public Transcriber(string modelPath)
    {
        _factory = WhisperFactory.FromPath(modelPath);
    }

    /// <summary>The languages offered, as code and display name.</summary>
    public static IReadOnlyList<(string Code, string Name)> Languages { get; } = new[]
    {
        ("auto", "Work it out"),
        ("en", "English"), ("es", "Spanish"), ("fr", "French"), ("de", "German"),
        ("it", "Italian"), ("pt", "Portuguese"), ("nl", "Dutch"), ("ru", "Russian"), ("uk", "Ukrainian"),
        ("pl", "Polish"), ("tr", "Turkish"), ("ar", "Arabic"), ("he", "Hebrew"), ("hi", "Hindi"),
        ("zh", "Chinese"), ("ja", "Japanese"), ("ko", "Korean"), ("vi", "Vietnamese"), ("th", "Thai"),
        ("id", "Indonesian"), ("tl", "Tagalog"), ("fa", "Persian"), ("ro", "Romanian"), ("el", "Greek"),
        ("cs", "Czech"), ("sv", "Swedish"), ("da", "Danish"), ("no", "Norwegian"), ("fi", "Finnish"), ("hu", "Hungarian"),
    };

    public static string LanguageName(string code)
        => Languages.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)).Name ?? code;

    /// <summary>Transcribe a file. Progress runs 0..1.</summary>
    public async Task<Transcript> TranscribeAsync(string path, TranscribeOptions options,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // Reading the file runs off the caller's thread.
        var samples = await Task.Run(() => AudioReader.Read(path, cancel), cancel);
        return await TranscribeAsync(samples, options, progress, cancel);
    }

    public async Task<Transcript> TranscribeAsync(float[] samples, TranscribeOptions options,
        IProgress<double>? progress, CancellationToken cancel)
    {
        // Length assumes 16,000 samples per second; 480,000 samples give 30 seconds.
        var length = TimeSpan.FromSeconds(samples.Length / 16000d);

        var builder = _factory.CreateBuilder()
            .WithLanguage(options.Language)
            .WithThreads(options.Threads)
            .WithNoContext()
            .WithTemperature(0)                 // Greedy decoding.
            .WithTemperatureInc(0.2f)           // Temperature step used when a segment fails to decode cleanly.
            .WithEntropyThreshold(2.4f)
            .WithLogProbThreshold(-1.0f)
            .WithNoSpeechThreshold(0.6f);

        if (options.IntoEnglish) builder = builder.WithTranslate();   // Translate into English.
        // The handler reports whole percent, so 50 becomes 0.5 to fit the 0..1 contract.
        if (progress != null) builder = builder.WithProgressHandler(p => progress.Report(p / 100.0));

        // Disposed once enumeration ends; the factory stays open until Dispose.
        await using var processor = builder.Build();
        var segments = new List<TranscriptSegment>();
        string? language = null;
        await foreach (var s in processor.ProcessAsync(samples, cancel))
        {
            // The language is the one the first segment reports.
            language ??= s.Language;
            segments.Add(new TranscriptSegment(s.Start, s.End, s.Text));
        }

        if (options.CleanUp)
            segments = TranscriptCleaner.Clean(segments);

        // With no segments under "auto", the language is left empty rather than "auto".
        return new Transcript(segments, language ?? (options.Language == "auto" ? "" : options.Language), length);
    }

    public void Dispose() => _factory.Dispose();
}
