using System.Text.Json.Serialization;

namespace Studio.Processing;

/// <summary>
/// One NIST release as described by its release manifest: version, sets, sizes, checksum
/// and the file or the split parts it is downloaded from.
/// </summary>
public sealed record NistRelease
{
    /// <summary>
    /// Text as given in the manifest; nothing here parses or compares it.
    /// </summary>
    public string Version { get; init; } = "";
    /// <summary>Comma-separated set identifiers, for example "734,735,736" or "1,2,9,17".</summary>
    public string Sets { get; init; } = "";
    /// <summary>
    /// Count and Bytes are taken from the manifest as stated and not checked here.
    /// </summary>
    public long Count { get; init; }
    public long Bytes { get; init; }
    /// <summary>SHA-256 of the .sqlite file.</summary>
    public string Sha256 { get; init; } = "";
    /// <summary>Path of the .sqlite file, absolute or relative to the manifest's address.</summary>
    public string File { get; init; } = "";
    /// <summary>
    /// Free text from the manifest.
    /// </summary>
    public string Built { get; init; } = "";
    /// <summary>Paths of the split parts, relative to the manifest's address. Empty when the file is not split.</summary>
    public IReadOnlyList<string> Parts { get; init; } = [];

    /// <summary>
    /// Where the file can be downloaded from, in order: one address per part, or the
    /// file's own address when it is not split.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<Uri> DownloadUris => Parts.Count == 0
        ? [FileUri]
        : [.. Parts.Select(p => new Uri(new Uri(ManifestUrl), p))];

    /// <summary>The address the manifest was fetched from.</summary>
    [JsonIgnore]
    public string ManifestUrl { get; init; } = "";

    /// <summary>
    /// The address of <see cref="File"/>: used as it stands when absolute, otherwise
    /// resolved against <see cref="ManifestUrl"/>.
    /// </summary>
    [JsonIgnore]
    public Uri FileUri => Uri.TryCreate(File, UriKind.Absolute, out var whole) ? whole : new Uri(new Uri(ManifestUrl), File);
}
