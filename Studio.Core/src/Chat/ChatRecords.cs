namespace Studio.Core.Chat;

/// <summary>A file sent with a message; Path is where it was saved, null when it wasn't there.</summary>
public sealed record ChatAttachment(string Id, string Display, long Size)
{
    public string? Path { get; set; }
}

public sealed record ChatReaction(string Value, int Count, List<string> Participants);

public sealed record ChatEdit(string Participant, DateTimeOffset? Timestamp, string? Previous, string? New);

/// <summary>Action is "read" or "delivered".</summary>
public sealed record ChatReceipt(string Participant, DateTimeOffset? Timestamp, string Action);

/// <summary>A named value a platform carries that has no field of its own.</summary>
public sealed record ChatCustom(string Name, string Value);

/// <summary>How a piece was cut from a conversation document.</summary>
public sealed record ChatPieceRecord(string Source, List<int> Positions, int Added, string People, string Coding,
                                     string Numbering, string MadeBy, DateTimeOffset Made);
