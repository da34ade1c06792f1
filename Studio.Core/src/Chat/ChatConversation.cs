namespace Studio.Core.Chat;

/// <summary>One chat, channel or thread: the unit that becomes a document.</summary>
public sealed class ChatConversation
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public ChatConversationType Type { get; set; }
    /// <summary>The ids of the people in it.</summary>
    public List<string> Participants { get; set; } = [];
    /// <summary>The id of the person whose device or account it came from.</summary>
    public string? Custodian { get; set; }
    public List<ChatCustom> Custom { get; set; } = [];
    /// <summary>The file it was read from, when it came from one.</summary>
    public string? SourceFile { get; set; }
}

public enum ChatConversationType { Direct, Channel, Group = Channel, Room = Channel }
