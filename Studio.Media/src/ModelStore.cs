using Whisper.net.Ggml;

namespace Studio.Media;

/// <summary>A speech model that runs on this computer, fetched once from Hugging Face.</summary>
public sealed record LocalModel(string Id, string Name, string Description, ModelUse Use, long Size, GgmlType Type, QuantizationType Quantization)
{
    /// <summary>The download's size as people read it, e.g. "148 MB".</summary>
    public string SizeText => Size >= 1_000_000_000 ? $"{Size / 1e9:0.#} GB" : $"{Size / 1_000_000:N0} MB";

    internal string FileName => $"ggml-{Id["whisper-".Length..]}.bin";

    /// <summary>The licence the model's weights are published under (the Whisper models: MIT).</summary>
    public string License { get; init; } = "MIT";
}

/// <summary>The speech models on offer, and the folder the downloaded ones are kept in.</summary>
public static class ModelStore
{
    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Valvarex", "Models");

    public static IReadOnlyList<LocalModel> All { get; } =
    [
        new("whisper-base", "Whisper base", "Quick, and fine for clear speech.", ModelUse.Transcription, 148_000_000, GgmlType.Base, QuantizationType.NoQuantization),
        new("whisper-small", "Whisper small", "Slower, and better with accents and noise.", ModelUse.Transcription, 488_000_000, GgmlType.Small, QuantizationType.NoQuantization),
        new("whisper-large-v3-turbo-q5", "Whisper large v3 turbo", "The most accurate; needs a fast computer.", ModelUse.Transcription, 574_000_000, GgmlType.LargeV3Turbo, QuantizationType.Q5_0),
    ];

    public static LocalModel? Find(string id) => All.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));

    public static IEnumerable<LocalModel> For(ModelUse use) => All.Where(m => m.Use == use);

    public static string PathOf(LocalModel model) => Path.Combine(Folder, model.FileName);

    public static bool IsDownloaded(LocalModel model) => File.Exists(PathOf(model));

    /// <summary>Fetches the model into the folder; progress runs 0..1. A broken-off download leaves nothing behind.</summary>
    public static async Task DownloadAsync(LocalModel model, IProgress<double>? progress, CancellationToken cancel = default)
    {
        Directory.CreateDirectory(Folder);
        var part = PathOf(model) + ".part";
        try
        {
            await using (var body = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(model.Type, model.Quantization, cancel))
            await using (var file = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, cancel)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    progress?.Report(Math.Min(1, (double)done / model.Size));
                }
            }
            File.Move(part, PathOf(model), overwrite: true);
            progress?.Report(1);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }
}
