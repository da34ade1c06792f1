using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Imaging.Scripts;

namespace Studio.Imaging;

/// <summary>
/// What a run's exhibit mark carries besides its label: the design to stamp with, and the words
/// typed into the dialog (case, witness, date, reporter), so a script can stamp the same sticker
/// without the dialog.
/// </summary>
public sealed class ExhibitMarkStyle
{
    /// <summary>
    /// Written compactly, since it is kept with the run rather than as a file.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>A sentence built before this one, or by hand, to nothing rather than a crash.</summary>
    public static ExhibitMarkStyle FromJson(string? json)
    {
        // Empty or unreadable text gives the default style, so an old or damaged mark still
        // stamps.
        if (string.IsNullOrWhiteSpace(json)) return new ExhibitMarkStyle();
        try { return JsonSerializer.Deserialize<ExhibitMarkStyle>(json, Json) ?? new ExhibitMarkStyle(); }
        catch (JsonException) { return new ExhibitMarkStyle(); }
    }

    /// <summary>
    /// Trimmed and null-free, so empty means "not typed" when the bands are filled in.
    /// </summary>
    public static ExhibitMarkStyle Of(ExhibitStamps.Options o) => new()
    {
        Design = o.Design(),
        Case = o.Case?.Trim() ?? "",
        Witness = o.Witness?.Trim() ?? "",
        Date = o.Date?.Trim() ?? "",
        Reporter = o.Reporter?.Trim() ?? "",
    };

    /// <summary>The design to stamp with.</summary>
    public ExhibitDesign Design { get; set; } = new();

    /// <summary>The case number written with the form. Empty when none was.</summary>
    public string Case { get; set; } = "";

    /// <summary>
    /// Written with the form; empty when none was, so the document's own value is used.
    /// </summary>
    public string Witness { get; set; } = "";
    public string Date { get; set; } = "";
    public string Reporter { get; set; } = "";

    static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
