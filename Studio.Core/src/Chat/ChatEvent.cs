namespace Studio.Core.Chat;

/// <summary>A message, or a join, leave or system notice, in one conversation.</summary>
public sealed class ChatEvent
{
    public string? Id { get; set; }
    public ChatEventType Type { get; set; }
    public string Conversation { get; set; } = "";
    /// <summary>The id of the person it is from.</summary>
    public string? Participant { get; set; }
    public DateTimeOffset? Timestamp { get; set; }
    public string Body { get; set; } = "";
    /// <summary>The id of the event this replies to.</summary>
    public string? Parent { get; set; }
    public bool Deleted { get; set; }
    public bool HighImportance { get; set; }
    /// <summary>"incoming", "outgoing" or empty.</summary>
    public string Direction { get; set; } = "";
    public List<ChatAttachment> Attachments { get; set; } = [];
    public List<ChatReaction> Reactions { get; set; } = [];
    public List<ChatEdit> Edits { get; set; } = [];
    public List<ChatReceipt> ReadReceipts { get; set; } = [];
    public List<ChatCustom> Custom { get; set; } = [];
}

public enum ChatEventType { Message, Join, Leave, System, TimeChange }
