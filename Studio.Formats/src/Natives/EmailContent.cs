using System;
using System.Collections.Generic;

namespace Studio.Formats.Natives;

/// <summary>
/// Structured content of an e-mail message.
/// </summary>
public sealed record EmailContent(
    string Subject,
    string From,
    string To,
    string Cc,
    string Bcc,
    DateTime? Sent,
    string BodyText,
    string BodyHtml,
    IReadOnlyList<string> Attachments);
