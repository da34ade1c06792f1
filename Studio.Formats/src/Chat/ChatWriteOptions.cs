using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Options for writing a conversation out to a file.
/// </summary>
public sealed class ChatWriteOptions
{
    /// <summary>
    /// Zone used for times written in the file; UTC unless set.
    /// </summary>
    public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

    /// <summary>The name of the program that wrote the file.</summary>
    public string Generator { get; set; } = "Valvarex";

    /// <summary>The custodian written with the file.</summary>
    public string Custodian { get; set; } = "";
}
