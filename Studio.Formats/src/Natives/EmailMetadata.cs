using System;
using System.Collections.Generic;

namespace Studio.Formats.Natives;

/// <summary>
/// Normalized email metadata of one message.
/// </summary>
public sealed record EmailMetadata(
    string? From, string? To, string? Cc, string? Bcc, string? Subject,
    DateTime? Sent, DateTime? Received, string? MessageId,
    string? ConversationIndex, string? Conversation,
    IReadOnlyList<string> Attachments);
