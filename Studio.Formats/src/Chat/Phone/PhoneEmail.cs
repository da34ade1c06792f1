using Studio.Core.Chat;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Represents one e-mail message — received or sent — as recovered from the
/// phone, with its sender, recipients, subject, body, folder and attachments.
/// </summary>
public sealed record PhoneEmail(
    string Id, DateTimeOffset? Time, string From,
    IReadOnlyList<string> To, string Subject, string Body,
    string Folder, IReadOnlyList<ChatAttachment> Attachments,
    bool Deleted, string Trace);
