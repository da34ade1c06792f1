using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// A plain-text transcript of a slice: two header lines, then one line per
/// event — a timestamp, then who joined or left, a time change, or the
/// participant and the body — with its attachments and reactions beneath.
/// </summary>
public static class ChatTranscript
{
    public static string Text(ChatSet set, ChatSlice slice, TimeZoneInfo zone)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(slice.Conversation.Name).Append(" (")
            .Append(slice.Conversation.Platform).Append(")\r\n");
        sb.Append("Participants: ").Append(
            string.Join(", ", slice.Conversation.Participants.Select(
                p => set.Person(p)?.Name ?? p))).Append("\r\n\r\n");

        foreach (var e in slice.Events)
        {
            // Falls back to the raw participant id when no person matches it, and to empty when
            // there is none.
            var who = set.Person(e.Participant)?.Name ?? e.Participant ?? "";
            sb.Append('[').Append(ChatText.Show(e.Timestamp, zone)).Append("] ");
            sb.Append(e.Type switch
            {
                ChatEventType.Join      => who + " joined",
                ChatEventType.Leave     => who + " left",
                ChatEventType.TimeChange => e.Body,
                _ => who + ": " + (e.Deleted ? "(deleted) " : "") + e.Body,
            });

            foreach (var a in e.Attachments)
                sb.Append("\r\n    Attachment: ").Append(a.Display);

            if (e.Reactions.Count > 0)
                sb.Append("\r\n    Reactions: ").Append(string.Join(" ",
                    e.Reactions.Select(r => r.Value + " " + r.Count)));

            // Lines end with CRLF throughout, header included.
            sb.Append("\r\n");
        }

        return sb.ToString();
    }
}
