namespace Studio.Processing.Unpack;

/// <summary>One e-mail (or other Outlook item) as read from EML, MSG, MBOX or PST.</summary>
public sealed class EmailData
{
    public string? From { get; set; } = "";
    public string? To { get; set; } = "";
    public string? Cc { get; set; } = "";
    public string? Bcc { get; set; } = "";
    public string? Subject { get; set; } = "";
    public DateTimeOffset? Sent { get; set; }
    public DateTimeOffset? Received { get; set; }
    public string? MessageId { get; set; }
    public string? ConversationIndex { get; set; }
    public string? Conversation { get; set; }
    public string Body { get; set; } = "";
    public string? Html { get; set; }
    public string Kind { get; set; } = "Email";
    public string? MessageClass { get; set; }
    public List<Unpacked> Attachments { get; } = [];
    /// <summary>Attachments that couldn't be taken out, by name.</summary>
    public List<(string Field, ProcessingFailure Value)> Problems { get; } = [];
    /// <summary>Further item fields with their values.</summary>
    public List<(ItemField Field, string Value)> Extra { get; } = [];
    /// <summary>Times the item carries; Local marks a day-only time.</summary>
    public List<(ItemField Field, DateTimeOffset At, bool Local)> Times { get; } = [];

    /// <summary>Sets a field; an empty value leaves it out.</summary>
    public void Set(ItemField field, string? value)
    {
        Extra.RemoveAll(e => e.Field.Name == field.Name);
        if (!string.IsNullOrWhiteSpace(value)) Extra.Add((field, value));
    }

    public string? Get(ItemField field) => Extra.FirstOrDefault(e => e.Field.Name == field.Name).Value;

    public void SetTime(ItemField field, DateTimeOffset? at, bool allDay)
    {
        Times.RemoveAll(t => t.Field.Name == field.Name);
        if (at is { } when) Times.Add((field, when, allDay));
    }
}

/// <summary>A file taken out of a container: an archive entry, an attachment or a mailbox message.</summary>
public sealed record Unpacked(string Name, byte[] Data, string Folder = "", DateTime? ModifiedUtc = null, bool Inline = false)
{
    /// <summary>The message, when the file is itself an e-mail already read.</summary>
    public EmailData? Mail { get; init; }
}

/// <summary>Why an item couldn't be opened, thrown by the readers and kept on its row.</summary>
public sealed class ProcessingFailure(FailureKind kind, string message, Exception? inner = null) : Exception(message, inner)
{
    public FailureKind Kind { get; } = kind;

    /// <summary>Why, as the row's reason reads.</summary>
    public string Reason => Kind switch
    {
        FailureKind.PasswordProtected => Message.Length > 0 ? "Password protected: " + Message : "Password protected: none of the passwords opened it",
        FailureKind.Unsupported => "Not supported: " + Message,
        _ => Message.Length > 0 ? char.ToUpperInvariant(Message[0]) + Message[1..] : "It couldn't be read",
    };
}
