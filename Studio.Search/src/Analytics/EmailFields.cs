/*
 * Recognizes email documents and names the metadata fields where their header values may be
 * stored. Each EmailFieldNames array lists candidate names in priority order for
 * AnalyticsText.Value, which takes the first non-blank match. IsEmail combines several such
 * lookups, and EmailHeader carries one message's extracted header values.
 */
using Studio.Core.Model;

namespace Studio.Search.Analytics;

public static class EmailFieldNames
{
	public static readonly string[] MessageId =
	[
		"MessageID", "Message-ID", "Message ID", "MessageId", "Internet Message ID", "InternetMessageID", "Email Message ID", "EmailMessageID",
	];
	public static readonly string[] InReplyTo =
	[
		"InReplyTo", "In-Reply-To", "In Reply To", "InReplyToID", "In-Reply-To ID", "Email In Reply To",
	];
	public static readonly string[] References =
	[
		"References", "EmailReferences", "Email References", "Message References",
	];
	public static readonly string[] ConversationIndex =
	[
		"ConversationIndex", "Conversation Index", "Thread-Index", "ThreadIndex", "Thread Index", "Email Conversation Index",
	];
	public static readonly string[] Subject =
	[
		"EmailSubject", "Email Subject", "Subject", "Conversation", "Title",
	];
	public static readonly string[] From =
	[
		"EmailFrom", "Email From", "From", "Sender", "Author",
	];
	public static readonly string[] To =
	[
		"EmailTo", "Email To", "To", "Recipients",
	];
	public static readonly string[] Cc =
	[
		"EmailCC", "Email CC", "CC", "Cc",
	];
	public static readonly string[] Bcc =
	[
		"EmailBCC", "Email BCC", "BCC", "Bcc",
	];
	/// <summary>
	/// The received-date names come last, so they are used only when no sent-date field yields a
	/// date.
	/// </summary>
	public static readonly string[] Sent =
	[
		"DateSent", "Date Sent", "SentDate", "Sent Date", "EmailDateSent", "Email Date Sent", "DateTimeSent", "Sent", "DateReceived", "Date Received",
	];
	/// <summary>
	/// AnalyticsText.Sent consults these only when the sent date carries no time of day.
	/// </summary>
	public static readonly string[] SentTime =
	[
		"TimeSent", "Time Sent", "SentTime", "Sent Time",
	];
	public static readonly string[] AttachmentNames =
	[
		"AttachmentNames", "Attachment Names", "Attachments",
	];
	public static readonly string[] FileName =
	[
		"FileName", "File Name", "Filename",
	];
	public static readonly string[] Kind =
	[
		"DocType", "Document Type", "FileExtension", "File Extension", "FileType", "File Type",
	];

	/// <summary>
	/// Checks the strongest evidence first: a message id or conversation index, then a kind value,
	/// then a .msg or .eml file name or native path, and finally the sender fields.
	/// </summary>
	public static bool IsEmail(Document doc)
	{
		if (AnalyticsText.Value(doc, MessageId) is not null || AnalyticsText.Value(doc, ConversationIndex) is not null)
		{
			return true;
		}
		// The lowercased kind must equal one of these words exactly, so for example "Email"
		// matches but "email file" does not.
		if (AnalyticsText.Value(doc, Kind)?.ToLowerInvariant() is "email" or "e-mail" or "msg" or "eml" or "message" or "mail")
		{
			return true;
		}
		var name = AnalyticsText.Value(doc, FileName);
		if (name is not null && (name.EndsWith(".msg", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)))
		{
			return true;
		}
		if (doc.Native?.Path is { } path && (path.EndsWith(".msg", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase)))
		{
			return true;
		}
		// Explicit email-sender fields are enough on their own, but a generic From field counts
		// only when a recipient field is also present.
		return AnalyticsText.Value(doc, ["EmailFrom", "Email From"]) is not null || (AnalyticsText.Value(doc, ["From"]) is not null && AnalyticsText.Value(doc, To) is not null);
	}
}

/// <summary>
/// Holds one message's header values, keyed by RowId and DocId. The public properties are
/// init-only, while the internal fields stay mutable and start out empty.
/// </summary>
public sealed class EmailHeader
{
	public required long RowId { get; init; }
	public required string DocId { get; init; }
	public DateTime? Sent { get; init; }
	public string? MessageId { get; init; }
	public string? InReplyTo { get; init; }
	/// <summary>
	/// Defaults to an empty array rather than null.
	/// </summary>
	public IReadOnlyList<string> References { get; init; } = Array.Empty<string>();
	public byte[]? ConversationIndex { get; init; }
	public string? Subject { get; init; }
	public string? From { get; init; }
	public string? To { get; init; }
	public string? Cc { get; init; }
	public IReadOnlyCollection<string> Attachments { get; init; } = Array.Empty<string>();
	internal bool ReplyLike;
	internal string Topic = "";
	internal HashSet<string> People = new();
}
