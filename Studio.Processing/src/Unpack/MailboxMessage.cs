using static Studio.Formats.Chat.TeamsPstReader;

namespace Studio.Processing.Unpack;

/// <summary>
/// One message read from a mailbox file, with the folder it sits in and, where there is one,
/// the Teams item it came from.
/// </summary>
public sealed record MailboxMessage(string Folder, EmailData Mail, PstItem? Teams = null);
