using Studio.Core.Chat;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Represents one phone call log entry: the call status, the direction, the
/// call duration, whether it was video, the app and the participant.
/// </summary>
public sealed record PhoneCall(
    string Id, DateTimeOffset? Time, string Direction,
    TimeSpan Duration, string Status, bool Video,
    string App, string Person, bool Deleted, string Trace);
