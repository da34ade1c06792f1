using Studio.Processing.Unpack;

namespace Studio.Processing.Helpers;

/// <summary>The e-mail part of a saved item: the message's own header fields.</summary>
internal sealed class SavedEmail
{
    /// <summary>
    /// Header fields are copied as they stand; only Body and Kind have defaults, "" and "Email",
    /// when a saved copy lacks them.
    /// </summary>
    public string From { get; set; }
    public string To { get; set; }
    public string Cc { get; set; }
    public string Bcc { get; set; }
    public string Subject { get; set; }
    /// <summary>
    /// Sent and Received stay null when the message had no such time.
    /// </summary>
    public DateTimeOffset? Sent { get; set; }
    public DateTimeOffset? Received { get; set; }
    /// <summary>
    /// MessageId, ConversationIndex, Conversation, Html and MessageClass may be null and are saved
    /// as null.
    /// </summary>
    public string? MessageId { get; set; }
    public string? ConversationIndex { get; set; }
    public string? Conversation { get; set; }
    public string Body { get; set; } = "";
    public string? Html { get; set; }
    public string Kind { get; set; } = "Email";
    public string? MessageClass { get; set; }
    /// <summary>(name, inline) for each attachment.</summary>
    public List<(string Name, bool Inline)> Attachments { get; set; } = [];
    /// <summary>(field name, kind, message) for problems the message has.</summary>
    public List<(string Name, FailureKind Kind, string Message)> Problems { get; set; } = [];
    /// <summary>(field name, value) for further fields of the message.</summary>
    public List<(string Name, string Value)> Extra { get; set; } = [];
    /// <summary>(field name, value, local?) for the times the message carries.</summary>
    public List<(string Name, DateTimeOffset At, bool Local)> Times { get; set; } = [];
}
