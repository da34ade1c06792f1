using System.Globalization;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Studio.Media;

/// <summary>
/// Turns recordings into a transcript by sending them to Deepgram's hosted speech-to-text.
///
/// A recording in a format Deepgram takes is uploaded as it is; anything else is converted
/// first, with ffmpeg when it is installed and as a WAV file otherwise.
///
/// Account and connection problems become <see cref="TranscriptionStoppedException"/> with a
/// sentence the user can act on; everything else an I/O sentence.
/// </summary>
public sealed class DeepgramTranscriber : ISpeechEngine
{
    private readonly HttpClient _http;

    internal const int MaxWords = 14;

    public DeepgramTranscriber(string key, HttpMessageHandler? handler = null)
    {
        // A caller's handler is left undisposed when this client is disposed, so the caller keeps
        // ownership of it.
        _http = handler is null ? new() : new(handler, false);
        // IDWB_DEEPGRAM_URL, read beside the key, points the client at another address (the stand-in, on a test machine).
        _http.BaseAddress = new(Environment.GetEnvironmentVariable("IDWB_DEEPGRAM_URL") is { Length: > 0 } url ? url : "https://api.deepgram.com/");
        _http.DefaultRequestHeaders.Authorization = new("Token", key.Trim());
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Valvarex/1.0");
        // Uploads and transcription of long recordings can take many minutes; the default timeout
        // of 100 seconds would cut them off.
        _http.Timeout = TimeSpan.FromMinutes(60);
    }

    public void Dispose() => _http.Dispose();

    /// <summary>The key for this copy of the app, or nothing when transcription is off.</summary>
    public static string? Key
    {
        get
        {
            // A non-empty environment variable always wins over the key built into the app, and it
            // is read on every call, so changing it takes effect at once.
            var key = Environment.GetEnvironmentVariable("IDWB_DEEPGRAM_KEY");
            if (key is { Length: > 0 }) return key.Trim();
            // The built-in resource is read at most once; after that the cached result, which may
            // be null, is returned even if the resource was missing.
            if (!_looked)
            {
                _looked = true;
                using var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("Studio.Media.DeepgramKey.txt");
                if (stream is not null)
                {
                    using var reader = new StreamReader(stream);
                    var text = reader.ReadToEnd().Trim();
                    // An empty or whitespace-only resource counts as no key, so Available stays
                    // false.
                    _builtIn = text.Length > 0 ? text : null;
                }
            }
            return _builtIn;
        }
    }

    /// <summary>Whether a recording made in this copy can be transcribed at all.</summary>
    public static bool Available => Key is not null;

    /// <summary>Formats Deepgram takes as they are.</summary>
    private static readonly string[] SendAsIs =
        { ".mp3", ".m4a", ".aac", ".wav", ".flac", ".ogg", ".opus" };

    /// <summary>
    /// A line of captions takes at most this many seconds.
    /// </summary>
    internal static readonly TimeSpan MaxLine = TimeSpan.FromSeconds(7);

    /// <summary>How long to wait between tries.</summary>
    internal static TimeSpan RetryUnit { get; set; } = TimeSpan.FromSeconds(1);

    private static string? _builtIn;
    private static bool _looked;

    public async Task<Transcript> TranscribeAsync(
        string path, TranscribeOptions options,
        IProgress<double>? progress, CancellationToken cancel)
    {
        progress?.Report(0.05);
        var (file, type, temporary) = await SoundToSendAsync(path, cancel);
        try
        {
            progress?.Report(0.2);
            var json = await SendAsync(file, type, options, cancel);
            progress?.Report(1);

            var parsed = Parse(json);
            return options.CleanUp
                ? parsed with { Segments = TranscriptCleaner.Clean(parsed.Segments) }
                : parsed;
        }
        finally
        {
            if (temporary)
            {
                try { File.Delete(file); }
                catch (IOException) { }             // cleanup must not mask the result
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    /// <summary>Converts only when the format isn't one Deepgram takes as it is.</summary>
    private static async Task<(string File, string Type, bool Temporary)> SoundToSendAsync(
        string path, CancellationToken cancel)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Files of 1.5 GB or more are converted even in an accepted format, which shrinks them to
        // small mono Opus or 16 kHz WAV before upload.
        if (SendAsIs.Contains(extension) && new FileInfo(path).Length < 1_500_000_000L)
            return (path, TypeOf(extension), false);

        var work = Path.Combine(Path.GetTempPath(), "idwb-sound-" + Guid.NewGuid().ToString("N"));

        // ffmpeg turns any format into a small mono Opus file.
        if (FfmpegTool.IsInstalled)
        {
            var ogg = work + ".ogg";
            var result = await FfmpegTool.RunAsync(new[]
            {
                "-y", "-hide_banner", "-i", path, "-vn",
                "-ac", "1", "-ar", "16000", "-c:a", "libopus", "-b:a", "32k", ogg,
            }, null, null, null, cancel);

            if (result.ExitCode == 0 && File.Exists(ogg))
                return (ogg, "audio/ogg", true);

            // Only I/O failures are ignored here; a failed conversion then falls through to the
            // WAV path.
            try { File.Delete(ogg); }   // a half-written file shouldn't survive the attempt
            catch (IOException) { }
        }

        // Without it, the sound is decoded here and written out as WAV.
        var wav = work + ".wav";
        // Decoding runs on the thread pool so a long file doesn't block the caller's thread.
        var samples = await Task.Run(() => AudioReader.Read(path, cancel), cancel);
        await using (var stream = File.Create(wav))
            WriteWav(stream, samples);
        return (wav, "audio/wav", true);
    }

    private static string TypeOf(string extension) => extension switch
    {
        ".mp3" => "audio/mpeg",
        ".m4a" => "audio/mp4",
        ".aac" => "audio/aac",
        ".wav" => "audio/wav",
        ".flac" => "audio/flac",
        _ => "audio/ogg",
    };

    /// <summary>The samples as a 16 kHz mono 16-bit WAV file.</summary>
    internal static void WriteWav(Stream stream, float[] samples)
    {
        using var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true);
        // Each sample takes two bytes, so 10 seconds at 16 kHz gives 320,000 data bytes.
        var dataLength = samples.Length * 2;
        writer.Write("RIFF"u8);
        // The RIFF size counts everything after this field: 4 bytes of "WAVE", 24 of the format
        // chunk and 8 of the data header, hence 36 plus the data.
        writer.Write(36 + dataLength);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);               // format chunk size
        writer.Write((short)1);         // PCM tag
        writer.Write((short)1);         // mono
        writer.Write(16000);            // rate
        // 16000 samples a second times 2 bytes each.
        writer.Write(32000);            // bytes/second
        writer.Write((short)2);         // block align
        writer.Write((short)16);        // bits
        writer.Write("data"u8);
        writer.Write(dataLength);
        foreach (var sample in samples)
            writer.Write((short)Math.Clamp(sample * 32767f, short.MinValue, short.MaxValue));
    }

    /// <summary>
    /// Posts the file — Deepgram picks the language unless the options name one, puts
    /// punctuation in and tells the speakers apart, so the answer is the whole transcript.
    /// </summary>
    private async Task<string> SendAsync(
        string file, string type, TranscribeOptions options, CancellationToken cancel)
    {
        // An empty language or "auto" asks Deepgram to detect it.
        var language = options.Language is { Length: > 0 } and not "auto"
            ? "language=" + Uri.EscapeDataString(options.Language)
            : "detect_language=true";

        var query = $"smart_format=true&punctuate=true&diarize=true&utterances=true&{language}";

        // nova-2 is tried when nova-3 turns the request down.
        foreach (var model in new[] { "nova-3", "nova-2" })
        {
            // The loop only ends by returning, throwing, or breaking to the next model.
            for (var attempt = 1; ; attempt++)
            {
                HttpResponseMessage response;
                try
                {
                    // The file is reopened on every attempt because a sent StreamContent has been
                    // read to its end.
                    await using var body = File.OpenRead(file);
                    using var request = new HttpRequestMessage(
                        HttpMethod.Post, $"v1/listen?model={model}&{query}")
                    {
                        Content = new StreamContent(body),
                    };
                    request.Content.Headers.ContentType = new(type);
                    response = await _http.SendAsync(request, cancel);
                }
                catch (HttpRequestException) when (attempt < 4) { await Task.Delay(Wait(attempt), cancel); continue; }
                catch (HttpRequestException ex)
                {
                    throw new TranscriptionStoppedException(
                        "Deepgram couldn't be reached. Check the internet connection " +
                        "(or ask IT whether deepgram.com is blocked). " + ex.Message);
                }
                catch (TaskCanceledException ex) when (!cancel.IsCancellationRequested)
                {
                    throw new IOException("Deepgram took too long to answer.", ex);
                }

                using (response)
                {
                    if (response.IsSuccessStatusCode)
                        return await response.Content.ReadAsStringAsync(cancel);

                    var status = (int)response.StatusCode;
                    var detail = await response.Content.ReadAsStringAsync(cancel);
                    if (status is 401 or 403)
                        throw new TranscriptionStoppedException(
                            "Deepgram didn't accept the app's key. Contact support.");
                    if (status == 402)
                        throw new TranscriptionStoppedException(
                            "The Deepgram credit is used up. Use a speech model on this " +
                            "computer for now, and let support know.");
                    // Server errors and rate limits are retried four times; the fifth failure
                    // falls through to the general error below.
                    if (status is >= 500 or 429 && attempt < 5)
                    {
                        await Task.Delay(Wait(attempt), cancel);
                        continue;
                    }
                    // Only a 400 from nova-3 moves on to nova-2; a 400 from nova-2 becomes an I/O
                    // error.
                    if (status == 400 && model == "nova-3")
                        break;          // a request this model can't do — the older one may
                    if (status == 413)
                        throw new IOException("The recording is too large to send to Deepgram.");
                    throw new IOException(
                        $"Deepgram couldn't transcribe this recording ({status}). {Short(detail)}");
                }
            }
        }
        // Reached only when nova-2 was also skipped, which the break above never allows.
        throw new IOException("Deepgram couldn't transcribe this recording.");
    }

    /// <summary>The sentence in a Deepgram error body, for the ones the user sees.</summary>
    private static string Short(string detail)
    {
        try
        {
            using var document = JsonDocument.Parse(detail);
            foreach (var property in new[] { "err_msg", "message", "reason" })
                if (document.RootElement.TryGetProperty(property, out var value) &&
                    value.GetString() is { Length: > 0 } text)
                    return text;
        }
        catch (JsonException) { }
        // A body that isn't JSON, or has none of the fields, is shown cut to 200 characters.
        return detail.Length > 200 ? detail[..200] : detail;
    }

    /// <summary>
    /// Doubles with each attempt: with a one-second unit, attempts 1, 2, 3, 4 wait 1, 2, 4, 8
    /// seconds.
    /// </summary>
    private static TimeSpan Wait(int attempt) =>
        RetryUnit * Math.Pow(2, attempt - 1);

    /// <summary>
    /// The transcript out of a <c>/v1/listen</c> response.
    ///
    /// A new line starts at a speaker change, when the line is full (too many words or too
    /// long), after a pause of more than a second and a half, and after a sentence end.
    /// "Speaker 1:" goes on a line only when there is more than one speaker.
    /// </summary>
    internal static Transcript Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // A response without duration reports zero rather than failing.
        var duration = root.TryGetProperty("metadata", out var metadata)
            && metadata.TryGetProperty("duration", out var seconds)
            ? TimeSpan.FromSeconds(seconds.GetDouble()) : TimeSpan.Zero;

        // The detected language sits on the channel; failing that, the metadata may name it.
        var channel = root.GetProperty("results").GetProperty("channels")[0];
        var language = channel.TryGetProperty("detected_language", out var detected)
            ? detected.GetString() ?? "" : "";
        // metadata is only defined when the TryGetProperty above found it, so its kind is checked
        // first.
        if (language.Length == 0 && metadata.ValueKind == JsonValueKind.Object
            && metadata.TryGetProperty("language", out var named))
            language = named.GetString() ?? "";
        // Keeps only the base language, so "en-US" becomes "en"; no language stays empty.
        language = language.Split('-')[0].ToLowerInvariant();

        var words = new List<Word>();
        var alternative = channel.GetProperty("alternatives")[0];
        if (alternative.TryGetProperty("words", out var all))
            foreach (var item in all.EnumerateArray())
                words.Add(new(
                    item.GetProperty("start").GetDouble(),
                    item.GetProperty("end").GetDouble(),
                    (item.TryGetProperty("punctuated_word", out var punctuated)
                        ? punctuated.GetString() : item.GetProperty("word").GetString()) ?? "",
                    item.TryGetProperty("speaker", out var speaker) ? speaker.GetInt32() : 0));
        // Words without a speaker count as speaker 0, so a response without diarization counts one
        // speaker and gets no labels.
        var speakers = words.Select(w => w.Speaker).Distinct().Count();

        var segments = new List<TranscriptSegment>();
        var line = new List<Word>();

        void Flush()
        {
            if (line.Count == 0) return;
            var text = string.Join(" ", line.Select(w => w.Text));
            // Deepgram numbers speakers from 0; users see them from 1.
            if (speakers > 1) text = $"Speaker {line[0].Speaker + 1}: {text}";
            segments.Add(new(
                TimeSpan.FromSeconds(line[0].Start), TimeSpan.FromSeconds(line[^1].End), text));
            line.Clear();
        }

        foreach (var word in words)
        {
            if (line.Count > 0)
            {
                var before = line[0];
                // The line length is measured from the first word's start to the new word's end,
                // so a word that would push it past seven seconds starts a new line.
                var breakLine = word.Speaker != before.Speaker
                    || line.Count >= MaxWords
                    || TimeSpan.FromSeconds(word.End - before.Start) > MaxLine
                    || word.Start - line[^1].End > 1.5;
                if (breakLine) Flush();
            }
            line.Add(word);
            // A word ending a sentence closes its line right away, even when it is the only word
            // on it.
            if (word.Text.Length > 0 && word.Text[^1] is '.' or '?' or '!')
                Flush();
        }
        // Sends out the last words when the transcript doesn't end with a sentence end.
        Flush();
        return new(segments, language, duration);
    }

    /// <summary>
    /// What is left on the account, or nothing when it can't be read — for instance on a key
    /// that can transcribe but can't list projects.
    /// </summary>
    public async Task<decimal?> BalanceAsync(CancellationToken cancel)
    {
        try
        {
            using var projects = JsonDocument.Parse(await _http.GetStringAsync("v1/projects", cancel));
            // Only the first project is read; an account with none gives an index error and so
            // null.
            var project = projects.RootElement.GetProperty("projects")[0]
                .GetProperty("project_id").GetString();
            using var balances = JsonDocument.Parse(
                await _http.GetStringAsync($"v1/projects/{project}/balances", cancel));
            var total = 0m;
            // The balances of the project are summed; with none the total is zero.
            foreach (var item in balances.RootElement.GetProperty("balances").EnumerateArray())
                total += item.GetProperty("amount").GetDecimal();
            return total;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException
            or KeyNotFoundException or InvalidOperationException or IndexOutOfRangeException or FormatException)
        {
            return null;
        }
    }

    /// <summary>A dollar amount the way every other amount in the app is shown.</summary>
    internal static string Money(decimal amount) => amount.ToString("C2", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>One heard word, when it began and ended, and who said it.</summary>
    private sealed record Word(double Start, double End, string Text, int Speaker);
}
