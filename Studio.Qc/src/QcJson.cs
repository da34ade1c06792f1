using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Qc;

/// <summary>
/// The one JSON style the QC options are written in: indented, enums as
/// names, member names matched ignoring case, unknown members and absent
/// ones both tolerated (missing members keep their defaults).
/// </summary>
internal static class QcJson
{
    /// <summary>
    /// Shared and read-only once built; every check's options go through these same settings, so a
    /// change here alters every saved template.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
