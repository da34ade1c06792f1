using System.Text.Json;
using Studio.Core;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>What a chat export offers.</summary>
/// <seealso cref="ChatExportResult"/>
public sealed class ChatExportSettings
{
    /// <summary>The folder written to.</summary>
    public required string Folder { get; set; }
    /// <summary>
    /// A flags value: more than one kind of file can be written in one export, and zero means none.
    /// </summary>
    public ChatOutput Outputs { get; set; } = ChatOutput.Rsmf;

    /// <summary>How a long conversation is divided by time.</summary>
    public ChatSplit Split { get; set; }
    /// <summary>
    /// The zone that decides where time periods begin and end when a conversation is divided.
    /// </summary>
    public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

    /// <summary>The custodian named in the written files.</summary>
    public string Custodian { get; set; } = "";

    /// <summary>The most messages in one file - zero is no limit.</summary>
    public int MaxMessages { get; set; }

    /// <summary>Only these documents; null is the whole project.</summary>
    public IReadOnlyCollection<string>? DocIds { get; set; }

    /// <summary>
    /// Returns every problem found instead of stopping at the first; an empty list means the
    /// settings can be used.
    /// </summary>
    public List<string> Validate()
    {
        var notices = new List<string>();
        if (string.IsNullOrWhiteSpace(Folder)) notices.Add("Choose a folder to write to.");
        if (Outputs == 0)                      notices.Add("Pick at least one kind of file to write.");
        if (MaxMessages < 0)                   notices.Add("The most messages in a file can't be below zero.");
        return notices;
    }
}

/// <summary>What an export wrote.</summary>
/// <seealso cref="ChatExportSettings"/>
public sealed class ChatExportResult
{
    public int Files { get; internal set; }
    public int Conversations { get; internal set; }
    public long Messages { get; internal set; }
    public string? ReportPath { get; internal set; }

    /// <summary>
    /// Singular and plural chosen for each count, so one file reads "1 file", not "1 files".
    /// </summary>
    public string Summary => $"Wrote {Files:N0} file{(Files == 1 ? "" : "s")} for {Conversations:N0} conversation{(Conversations == 1 ? "" : "s")} ({Messages:N0} message{(Messages == 1 ? "" : "s")}).";
}
