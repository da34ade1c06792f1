using System.ComponentModel;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Studio.Core.Model;
using Studio.Core.Storage;
using Whisper.net.Wave;

namespace Studio.Media;

/// <summary>Progress from a run: how many documents are finished, how many there are in all, and how far the current one is.</summary>
public sealed record RunProgress(int Done, int Total, double Within, string Status);

/// <summary>What happened, for the dialog and the job queue to report.</summary>
public sealed class MediaRunResult
{
    public int Done { get; internal set; }
    public int Skipped { get; internal set; }
    public int Failed { get; internal set; }
    public int NotMedia { get; internal set; }
    public bool Cancelled { get; internal set; }
    /// <summary>One line per problem, naming the document.</summary>
    public List<string> Notes { get; } = [];
}

/// <summary>What the Transcribe dialog chose.</summary>
public sealed class TranscribeRunSettings
{
    /// <summary>Which model to use on this computer. Used when <see cref="UseDeepgram"/> is off.</summary>
    public string ModelPath { get; set; } = "";
    public TranscribeOptions Options { get; set; } = new();
    /// <summary>Use the cloud transcriber instead of the model above.</summary>
    public bool UseDeepgram { get; set; }
    public required string OutputFolder { get; set; }
    /// <summary>Make the transcript the document's text file.</summary>
    public bool MakeText { get; set; } = true;
    /// <summary>Write a .srt beside the transcript, whether or not a video is made.</summary>
    public bool WriteSubtitles { get; set; }
    /// <summary>Include the time before each line in the text. On by default.</summary>
    public bool Times { get; set; } = true;
    /// <summary>Make a copy of the video with the subtitles attached or drawn on it.</summary>
    public bool MakeVideo { get; set; }
    /// <summary>Draw the subtitles into the picture instead of attaching them. FFmpeg is needed for either.</summary>
    public bool BurnIn { get; set; }
    /// <summary>Transcribe documents that already have a transcript and remake their subtitles and videos.</summary>
    public bool Redo { get; set; }

    internal HttpMessageHandler? DeepgramHandler { get; set; }
    /// <summary>Swapped in only by tests, so they never reach the network.</summary>
    internal HttpMessageHandler? DeepLHandler { get; set; }
}

/// <summary>Makes a transcript (and optionally subtitles and a video) for each of a project's audio and video documents.</summary>
public static class TranscribeRun
{
    /// <summary>
    /// These names are the project's field names. Renaming one would stop earlier documents' values
    /// from being found or skipped.
    /// </summary>
    public const string LanguageField = "Spoken Language";
    public const string LengthField = "Media Length";
    public const string TranscriptField = "Transcript Path";
    public const string VideoField = "Subtitled Video Path";

    public static async Task<MediaRunResult> RunAsync(Project project, IReadOnlyCollection<string> docIds, TranscribeRunSettings s,
        IProgress<RunProgress>? progress, CancellationToken cancel)
    {
        var result = new MediaRunResult();
        // A null docIds selects every document in the project. Ids are compared without regard to
        // case.
        var wanted = docIds?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var media = project.Documents.All(DocumentParts.Files).Where(d => (wanted == null || wanted.Contains(d.DocId)) && MediaFiles.IsMedia(d.Native?.Path)).ToList();
        // Selected documents whose native is not audio or video are only counted, for the summary.
        var other = project.Documents.All(DocumentParts.Files).Count(d => wanted == null || wanted.Contains(d.DocId)) - media.Count;
        result.NotMedia = other;
        if (media.Count == 0) { result.Notes.Add("None of these documents has an audio or video native."); return result; }

        project.Fields.GetOrAdd(LanguageField, FieldType.Text);
        project.Fields.GetOrAdd(LengthField, FieldType.Text);
        project.Fields.GetOrAdd(TranscriptField, FieldType.Text);
        if (s.MakeVideo)
        {
            // FFmpeg is checked before any document is touched, so a missing FFmpeg stops the
            // whole run with nothing done.
            if (!FfmpegTool.IsInstalled) throw new InvalidOperationException("FFmpeg isn't downloaded yet, so videos with subtitles can't be made.");
            project.Fields.GetOrAdd(VideoField, FieldType.Text);
        }

        var soundOnly = 0;
        Directory.CreateDirectory(s.OutputFolder);
        using ISpeechEngine transcriber = s.UseDeepgram
            ? new DeepgramTranscriber(DeepgramTranscriber.Key ?? throw new InvalidOperationException("This copy of the app has no Deepgram key. Pick a speech model on this computer."), s.DeepgramHandler)
            : new Transcriber(s.ModelPath);
        // English is translated only for cloud runs with IntoEnglish set and a DeepL key present.
        // Otherwise this is null and the transcript stays in its spoken language.
        using var english = s.UseDeepgram && s.Options.IntoEnglish && DeepLTranslator.Key is { } deeplKey ? new DeepLTranslator(deeplKey, s.DeepLHandler) : null;
        for (var i = 0; i < media.Count; i++)
        {
            var d = media[i];
            // Cancellation is checked between documents. A request made during a document is
            // handled by the catch below.
            if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
            var native = d.Native!.Path;
            // The loop index is copied so the progress callbacks each report their own document.
            var index = i;
            // Without Redo, a document counts as already done only when its Transcript Path field
            // names a file that still exists. An empty field or a missing file means it is
            // transcribed again.
            if (!s.Redo && d[TranscriptField] is string existing && existing.Length > 0 && File.Exists(existing))
            {
                // Put a missing video back rather than skipping the whole document.
                var existingSrt = Path.ChangeExtension(existing, ".srt");
                // The video is remade from the existing .srt beside the transcript, so no new
                // transcription is needed. It is tried only when the video field is empty or names
                // a missing file, and both the .srt and the native exist.
                if (s.MakeVideo && (d[VideoField] is not string v || !File.Exists(v)) && File.Exists(existingSrt) && File.Exists(native))
                {
                    try
                    {
                        var made = await VideoAsync(project, d.DocId, native, existingSrt, s, index, media.Count, progress, cancel);
                        if (made is null) soundOnly++;
                        // VideoAsync returns only true or null. True counts the document as done.
                        // Null means sound only, and the document then falls through to be counted
                        // as skipped.
                        if (made is true) { result.Done++; continue; }
                    }
                    catch (OperationCanceledException) { result.Cancelled = true; break; }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                    {
                        result.Failed++;
                        result.Notes.Add($"{d.DocId}: the video with subtitles couldn't be made. {ex.Message}");
                        continue;
                    }
                }
                result.Skipped++;
                continue;
            }
            if (!File.Exists(native)) { result.Failed++; result.Notes.Add($"{d.DocId}: the file isn't there ({native})."); continue; }
            progress?.Report(new(i, media.Count, 0, $"Listening to {d.DocId}"));
            try
            {
                var reading = new Progress<double>(p => progress?.Report(new(index, media.Count, p, $"Listening to {d.DocId}")));
                var transcript = await transcriber.TranscribeAsync(native, s.Options, reading, cancel);
                if (english is not null) transcript = await IntoEnglishAsync(transcript, english, cancel);

                var path = Path.Combine(s.OutputFolder, Safe(d.DocId) + ".txt");
                // The header is only used with times on. It holds the id, file name, length and,
                // if known, the language, followed by a blank line.
                var header = s.Times ? $"{d.DocId} — {Path.GetFileName(native)} — {Transcript.Clock(transcript.Length)}"
                    + (transcript.Language.Length > 0 ? " — " + Transcriber.LanguageName(transcript.Language) : "") + $"{Environment.NewLine}{Environment.NewLine}" : "";
                // The transcript is written with a UTF-8 byte order mark. The .srt below is
                // written without one.
                await File.WriteAllTextAsync(path, s.Times ? transcript.TimedText(header) : transcript.PlainText, new UTF8Encoding(true), cancel);
                var srt = Path.ChangeExtension(path, ".srt");
                // The .srt is always written when a video is wanted, because the video is made
                // from it.
                if (s.WriteSubtitles || s.MakeVideo) await File.WriteAllTextAsync(srt, transcript.Srt(), new UTF8Encoding(false), cancel);

                // The fields and the text file change only on Complete. An exception before
                // Complete leaves this document's values unchanged.
                using (var w = project.Documents.BeginWrite("Transcribed " + d.DocId))
                {
                    w.SetValues(d.DocId, new Dictionary<string, object?>
                    {
                        [LanguageField] = transcript.Language.Length > 0 ? Transcriber.LanguageName(transcript.Language) : "",
                        [LengthField] = Transcript.Clock(transcript.Length),
                        [TranscriptField] = path,
                    });
                    if (s.MakeText) w.ReplaceFiles(d.DocId, FileKind.Text, [path]);
                    w.Complete();
                }

                if (s.MakeVideo)
                {
                    try
                    {
                        // A failed video after a good transcript adds a note but still counts as
                        // done. The transcript and fields are already saved above.
                        if (await VideoAsync(project, d.DocId, native, srt, s, index, media.Count, progress, cancel) is null) soundOnly++;
                    }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
                    {
                        result.Notes.Add($"{d.DocId}: transcribed, but the video with subtitles couldn't be made. {ex.Message}");
                    }
                }
                result.Done++;
            }
            catch (OperationCanceledException) { result.Cancelled = true; break; }
            catch (Exception ex) when (ex is TranscriptionStoppedException or TranslationStoppedException)
            {
                result.Failed++;
                result.Notes.Add($"Stopped at {d.DocId}: {ex.Message} Documents finished before this are kept.");
                break;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException or COMException or FormatException
                or NotSupportedException or ArgumentException or Whisper.net.WhisperProcessingException)
            {
                // Some files carry a video codec Windows recognizes but cannot open; skip them rather than stop.
                result.Failed++;
                result.Notes.Add($"{d.DocId}: couldn't be transcribed. {Plain(ex)}");
            }
            catch (CorruptedWaveException ex) { result.Failed++; result.Notes.Add($"{d.DocId}: couldn't be transcribed. {Plain(ex)}"); }
            catch (NotSupportedWaveException ex) { result.Failed++; result.Notes.Add($"{d.DocId}: couldn't be transcribed. {Plain(ex)}"); }
        }
        // One recording gives "1 recording has", and three give "3 recordings have".
        if (soundOnly > 0) result.Notes.Add($"{soundOnly} recording{(soundOnly == 1 ? " has" : "s have")} sound only (no picture), so no video was made; the transcript and subtitles are there.");
        return result;
    }

    /// <summary>Translates each line of a transcript into English, keeping the time and speaker of every line.</summary>
    private static async Task<Transcript> IntoEnglishAsync(Transcript t, DeepLTranslator deepl, CancellationToken cancel)
    {
        // A transcript already in English, or one with no segments, goes back unchanged without
        // calling DeepL.
        if (t.Language.Equals("en", StringComparison.OrdinalIgnoreCase) || t.Segments.Count == 0) return t;
        // Deepgram labels the speaker at the front of the line; translate what was said, not the label.
        var labels = t.Segments.Select(s => Regex.Match(s.Text, @"^Speaker \d+: ") is { Success: true } m ? m.Value : "").ToList();
        // Each segment has its label cut off the front. "Speaker 2: hola" becomes "hola".
        var said = t.Segments.Select((s, i) => s.Text[labels[i].Length..]).ToList();
        var english = await deepl.TranslateLinesAsync(said, "English", cancel);
        // This relies on TranslateLinesAsync giving back one line per input line, in the same
        // order. Each label is then put back in front of the matching translated line.
        return t with { Segments = [.. t.Segments.Select((s, i) => s with { Text = labels[i] + english[i] })] };
    }

    /// <summary>Makes the copy of the video; null when there is no picture to put subtitles on.</summary>
    private static async Task<bool?> VideoAsync(Project project, string docId, string native, string srt, TranscribeRunSettings s,
        int index, int total, IProgress<RunProgress>? progress, CancellationToken cancel)
    {
        var info = await SubtitledVideo.ProbeAsync(native, cancel);
        // Audio-only natives return null, and no video or field is written.
        if (!info.HasPicture) return null;
        var status = s.BurnIn ? $"Putting the words onto {docId}'s video" : $"Adding subtitles to {docId}'s video";
        progress?.Report(new(index, total, 0, status));
        var making = new Progress<double>(p => progress?.Report(new(index, total, p, status)));
        var video = await SubtitledVideo.MakeAsync(native, srt, Path.Combine(s.OutputFolder, Safe(docId)), s.BurnIn, info, making, cancel);
        using var w = project.Documents.BeginWrite($"Made {docId}'s video with subtitles");
        w.SetValues(docId, new Dictionary<string, object?> { [VideoField] = video });
        w.Complete();
        return true;
    }

    /// <summary>
    /// Each character that is invalid in a file name becomes '_'. Which characters those are
    /// depends on the platform.
    /// </summary>
    internal static string Safe(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        return new string(name.Select(c => bad.Contains(c) ? '_' : c).ToArray());
    }
    /// <summary>
    /// COMException messages are swapped for a plain sentence. Every other exception shows its own
    /// message.
    /// </summary>
    internal static string Plain(Exception ex) => ex is COMException
        ? "Windows couldn't read the sound in this file (it may be damaged or use an unusual codec)."
        : ex.Message;
}

// ───────── Translate ─────────

/// <summary>What the Translate dialog chose.</summary>
public sealed class TranslateRunSettings
{
    /// <summary>Empty asks DeepL to work the language out from the text.</summary>
    public string? From { get; set; }
    public string Into { get; set; } = "English";
    /// <summary>Leave a document alone when DeepL says its text is already in the language being translated into.</summary>
    public bool SkipSameLanguage { get; set; } = true;
    public required string OutputFolder { get; set; }
    /// <summary>Empty translates each document's own text; a field name translates that field instead.</summary>
    public string? SourceField { get; set; }
    /// <summary>Make the translation the document's text file, keeping the original's path in a field.</summary>
    public bool MakeText { get; set; }
    /// <summary>Translate documents that already have a translation.</summary>
    public bool Redo { get; set; }
    /// <summary>Translate only this much of each document; 0 translates it all.</summary>
    public int MaxCharacters { get; set; }

    /// <summary>Swapped in only by tests, so they never reach the network.</summary>
    internal HttpMessageHandler? DeepLHandler { get; set; }
}

/// <summary>Translates each document's own text (or one of its fields) into another language with DeepL.</summary>
public static class TranslateRun
{
    /// <summary>
    /// These are the project's field names. Renaming one would stop earlier translations from being
    /// found and skipped.
    /// </summary>
    public const string LanguageField = "Source Language";
    public const string TranslationField = "Translation Path";
    public const string OriginalTextField = "Original Text Path";

    public static async Task<MediaRunResult> RunAsync(Project project, IReadOnlyCollection<string> docIds, TranslateRunSettings s,
        IProgress<RunProgress>? progress, CancellationToken cancel)
    {
        var result = new MediaRunResult();
        var wanted = docIds?.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var docs = project.Documents.All(DocumentParts.Files).Where(d => wanted == null || wanted.Contains(d.DocId)).ToList();

        // No harm adding the fields that are written, even if nothing ends up translated.
        project.Fields.GetOrAdd(LanguageField, FieldType.Text);
        project.Fields.GetOrAdd(TranslationField, FieldType.Text);
        if (s.MakeText) project.Fields.GetOrAdd(OriginalTextField, FieldType.Text);

        Directory.CreateDirectory(s.OutputFolder);
        // A missing DeepL key throws before the loop, so no document is counted.
        using var translator = new DeepLTranslator(DeepLTranslator.Key ?? throw new InvalidOperationException("This copy of the app has no DeepL key. Contact support."), s.DeepLHandler);
        for (var i = 0; i < docs.Count; i++)
        {
            var d = docs[i];
            if (cancel.IsCancellationRequested) { result.Cancelled = true; break; }
            // Without Redo, a document is skipped only when its Translation Path field names a
            // file that still exists.
            if (!s.Redo && d[TranslationField] is string existing && existing.Length > 0 && File.Exists(existing)) { result.Skipped++; continue; }
            string? textPath = null;
            string text;
            // With a source field, that field's value is translated, and it is "" when the field
            // is empty or absent.
            if (s.SourceField is { Length: > 0 } f) text = d[f]?.ToString() ?? "";
            else
            {
                // The first text file that exists on disk is used. None at all gives "", which is
                // skipped below.
                textPath = d.TextFiles.Select(file => file.Path).FirstOrDefault(File.Exists);
                try { text = textPath is null ? "" : await File.ReadAllTextAsync(textPath, cancel); }
                catch (OperationCanceledException) { result.Cancelled = true; break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
                {
                    result.Failed++;
                    result.Notes.Add($"{d.DocId}: couldn't be translated. {ex.Message}");
                    continue;
                }
            }
            // Text that is empty or only whitespace is skipped without calling DeepL.
            if (text.Trim().Length == 0) { result.Skipped++; continue; }
            // The text is cut to MaxCharacters. With 1000 and a 2,500-character text, only the
            // first 1,000 are sent, and a note says so.
            if (s.MaxCharacters > 0 && text.Length > s.MaxCharacters) { text = text[..s.MaxCharacters]; result.Notes.Add($"{d.DocId}: only the first {s.MaxCharacters:N0} characters were translated."); }
            var index = i;
            try
            {
                // Use the language picked in the dialog; otherwise let DeepL work it out and keep what it said.
                progress?.Report(new(i, docs.Count, 0, "Reading " + d.DocId));
                var picked = s.From is { Length: > 0 };
                string? language = picked ? s.From : null;
                if (!picked && s.SkipSameLanguage && language is not null && language.StartsWith(s.Into, StringComparison.OrdinalIgnoreCase))
                {
                    using var w = project.Documents.BeginWrite($"Checked the language of {d.DocId}");
                    w.SetValues(d.DocId, new Dictionary<string, object?> { [LanguageField] = language });
                    w.Complete();
                    result.Skipped++;
                    continue;
                }
                var progressing = new Progress<double>(p => progress?.Report(new(index, docs.Count, p,
                    language is null ? "Translating " + d.DocId : $"Translating {d.DocId} from {language}")));
                var output = await translator.TranslateAsync(text, s.Into, s.From, progressing, cancel);
                var translation = output.Text;
                if (language is null)
                {
                    language = output.Language ?? "Unknown";
                    // This check runs only after DeepL has translated the text and reported the
                    // language. A skipped document still records its language.
                    if (!picked && s.SkipSameLanguage && language.StartsWith(s.Into, StringComparison.OrdinalIgnoreCase))
                    {
                        using var w = project.Documents.BeginWrite($"Checked the language of {d.DocId}");
                        w.SetValues(d.DocId, new Dictionary<string, object?> { [LanguageField] = language });
                        w.Complete();
                        result.Skipped++;
                        continue;
                    }
                }
                var path = Path.Combine(s.OutputFolder, TranscribeRun.Safe(d.DocId) + ".txt");
                await File.WriteAllTextAsync(path, translation, new UTF8Encoding(true), cancel);
                using (var w = project.Documents.BeginWrite("Translated " + d.DocId))
                {
                    var values = new Dictionary<string, object?> { [LanguageField] = language, [TranslationField] = path };
                    // The original text path is stored only when the field is empty. A second
                    // translation therefore never replaces it with the path of an earlier
                    // translation.
                    if (s.MakeText && textPath is not null && (d[OriginalTextField] is not string original || original.Length == 0))
                        values[OriginalTextField] = textPath;
                    w.SetValues(d.DocId, values);
                    // The translation becomes the document's text file. The next run without a
                    // SourceField would read this file, not the original.
                    if (s.MakeText) w.ReplaceFiles(d.DocId, FileKind.Text, [path]);
                    w.Complete();
                    result.Done++;
                }
            }
            catch (OperationCanceledException) { result.Cancelled = true; break; }
            catch (TranslationStoppedException ex)
            {
                result.Failed++;
                result.Notes.Add($"Stopped at {d.DocId}: {ex.Message} Documents finished before this are kept.");
                break;
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or ArgumentException)
            {
                result.Failed++;
                result.Notes.Add($"{d.DocId}: couldn't be translated. {ex.Message}");
            }
        }
        // The summary note is added only when every selected document was skipped and no other
        // note was written.
        if (result.Done == 0 && result.Skipped == docs.Count && docs.Count > 0 && result.Notes.Count == 0)
            result.Notes.Add("Nothing needed translating: every document was empty, already translated, or already in " + s.Into + ".");
        return result;
    }

    /// <summary>
    /// The number is written with invariant-culture separators. Count(1200, "file") gives "1,200
    /// files" and Count(1, "file") gives "1 file".
    /// </summary>
    internal static string Count(int n, string thing) => n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + thing + (n == 1 ? "" : "s");
}
