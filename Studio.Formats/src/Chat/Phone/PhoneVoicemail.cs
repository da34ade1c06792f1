using Studio.Core.Chat;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Represents one voicemail message with its duration and participant; the
/// audio clip travels as a standard attachment.
/// </summary>
public sealed record PhoneVoicemail(
    string Id, DateTimeOffset? Time, TimeSpan Duration,
    string Person, ChatAttachment Audio, bool Deleted, string Trace);
