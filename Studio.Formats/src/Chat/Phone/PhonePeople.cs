using Studio.Core.Chat;
using Studio.Formats;
namespace Studio.Formats.Chat.Phone;

/// <summary>One person across one or more numbers and addresses.</summary>
public sealed record PhonePerson(string Id, string Name, string Handle, int Messages, int Calls, bool Owner,
    IReadOnlyList<string> MergedIds);

/// <summary>One document, with what was made of it, for choosing and for counting.</summary>
public sealed class PhoneDocument
{
    public PhoneDocKind Kind { get; init; }
    public string Custodian { get; init; } = "";
    public string Title { get; set; } = "";
    public string App { get; init; } = "";
    public string People { get; set; } = "";
    public DateTimeOffset? First { get; set; }
    public DateTimeOffset? Last { get; set; }
    public int Messages { get; set; }
    public int Attachments { get; set; }
    public long Bytes { get; set; }

    /// <summary>Messages the phone reported as deleted.</summary>
    public int Deleted { get; set; }

    /// <summary>The conversation ID, so the extraction can be found again from the document.</summary>
    public string Collection { get; init; } = "";

    /// <summary>
    /// Which of these is set follows Kind; the rest stay null.
    /// </summary>
    internal PhoneExtraction? Phone { get; init; }
    internal ChatConversation? Conversation { get; init; }
    internal PhoneCall? Call { get; init; }
    internal PhoneVoicemail? VoicemailRecord { get; init; }
    internal PhoneEmail? Email { get; init; }
    internal PhoneTable? Table { get; init; }
    /// <summary>
    /// For an attachment made its own document, the document it came with.
    /// </summary>
    internal PhoneDocument? ParentDocument { get; init; }
    internal ChatAttachment? File { get; init; }

    public string KindName => Kind switch
    {
        PhoneDocKind.Messages => "Messages",
        PhoneDocKind.Call => "Call",
        PhoneDocKind.Voicemail => "Voicemail",
        PhoneDocKind.Email => "Email",
        PhoneDocKind.Attachment => "Attachment",
        _ => "Records",
    };
}

/// <summary>What importing made of these extractions.</summary>
public sealed class PhoneImportResult
{
    /// <summary>
    /// Documents counts all kinds, of which ChatDocuments are those of messages.
    /// </summary>
    public int Documents { get; internal set; }
    public int ChatDocuments { get; internal set; }
    public long Messages { get; internal set; }
    public int Attachments { get; internal set; }
    public List<string> DocIds { get; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>
    /// Words are made singular only at exactly one, so zero reads "0 documents".
    /// </summary>
    public string Summary => $"Made {Documents:N0} document{(Documents == 1 ? "" : "s")} ({ChatDocuments:N0} of messages, holding {Messages:N0} message{(Messages == 1 ? "" : "s")}).";
}
