using System.Globalization;
using System.IO;
using System.Text;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Writes a chat as .eml - the conversation as a real, dated message whose <c>Date:</c> is the start of
/// the slice, so a mail archive files it where a conversation belongs rather than where it was
/// exported from. The body is the same text and HTML as the other formats.
///
/// A chat is not a reply chain - nobody "replies" to an hour of a group channel - so no threading
/// headers are written. Any real threading would be inventing a relationship that is not in the data.
/// </summary>
public static class ChatEml
{
    /// <summary>
    /// Fixed boundary strings; they must not occur in any part body. Every body is base64, whose
    /// alphabet has no underscore, so they cannot.
    /// </summary>
    private const string Mixed = "_Chat_Mixed_";
    private const string Alternative = "_Chat_Alt_";

    /// <summary>
    /// The conversation as one message: participants as the recipients, the slice's start as the
    /// date, and the attachments carried along.
    /// </summary>
    public static void WriteBatch(ChatSet set, ChatSlice slice, string path, ChatWriteOptions options)
    {
        // Participants with no known person are dropped rather than written as bare ids.
        List<ChatParticipant> people = slice.Conversation.Participants.Select(set.Person).OfType<ChatParticipant>().ToList();
        // The sender is the first event that has a participant; everyone else in the conversation
        // becomes a recipient.
        ChatParticipant? from = set.Person(slice.Events.FirstOrDefault(e => e.Participant is not null)?.Participant);

        string html = ChatHtml.Page(set, slice, options.TimeZone);
        string text = ChatTranscript.Text(set, slice, options.TimeZone);
        // The part suffix is added only when the conversation was split, e.g. "(part 2 of 3)".
        string subject = slice.Conversation.Name + (slice.Parts > 1 ? $" (part {slice.Part} of {slice.Parts})" : string.Empty);

        Write(path, subject, from, people.Where(p => !ReferenceEquals(p, from)).ToList(), slice.Begin, text, html, slice.Events.SelectMany(e => e.Attachments), slice, options);
    }

    /// <summary>
    /// One .eml per message instead - for a case where individual messages are the documents being
    /// dealt with (each its own search result, each tagged on its own). Returns the paths written.
    /// </summary>
    public static IReadOnlyList<string> WriteEach(ChatSet set, ChatSlice slice, string folder, string stem, ChatWriteOptions options)
    {
        List<string> written = new();
        int number = 0;
        foreach (ChatEvent item in slice.Events.Where(e => e.Type == ChatEventType.Message))
        {
            number++;
            ChatParticipant? from = set.Person(item.Participant);
            // Excludes the sender by id before looking up people, so the sender never appears in
            // their own To line.
            List<ChatParticipant> to = slice.Conversation.Participants.Where(p => p != item.Participant).Select(set.Person).OfType<ChatParticipant>().ToList();

            // A five-digit counter keeps files sorting in message order up to 99999 messages;
            // beyond that names still stay unique but sort out of order.
            string path = Path.Combine(folder, $"{stem}_{number:D5}.eml");
            string subject = slice.Conversation.Name;
            string text = (item.Deleted ? "(deleted) " : string.Empty) + item.Body;

            // Passing no HTML makes the body a single plain-text part, and a null slice leaves out
            // the chat headers.
            Write(path, subject, from, to, item.Timestamp, text, null, item.Attachments, null, options);
            written.Add(path);
        }
        return written;
    }

    /// <summary>The message itself, written out the way a mail client would constitute it.</summary>
    private static void Write(string path, string subject, ChatParticipant? from, IReadOnlyList<ChatParticipant> to, DateTimeOffset? date, string text, string? html, IEnumerable<ChatAttachment> attachments, ChatSlice? slice, ChatWriteOptions options)
    {
        // A participant with no email is written as a name only.
        static string Address(ChatParticipant p) => RsmfWriter.Header(p.Name) + (string.IsNullOrEmpty(p.Email) ? string.Empty : " <" + p.Email + ">");

        StringBuilder builder = new();
        builder.Append("MIME-Version: 1.0\r\n");
        if (from is not null) builder.Append("From: ").Append(Address(from)).Append("\r\n");
        if (to.Count > 0) builder.Append("To: ").Append(string.Join(", ", to.Select(Address))).Append("\r\n");
        builder.Append("Subject: ").Append(RsmfWriter.Header(subject)).Append("\r\n");
        if (date is not null)
        {
            // The date is shifted into the chosen zone so the header shows local time with that
            // zone's offset.
            DateTimeOffset converted = TimeZoneInfo.ConvertTime(date.Value, options.TimeZone);
            builder.Append("Date: ").Append(converted.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)).Append(OffsetText(converted.Offset)).Append("\r\n");
        }
        builder.Append("X-Mailer: ").Append(options.Generator).Append("\r\n");
        if (slice is not null)
        {
            builder.Append("X-Chat-Platform: ").Append(RsmfWriter.Header(slice.Conversation.Platform)).Append("\r\n");
            builder.Append("X-Chat-Messages: ").Append(slice.Events.Count.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        }
        builder.Append("Content-Type: multipart/mixed; boundary=\"").Append(Mixed).Append("\"\r\n\r\n");

        builder.Append("--").Append(Mixed).Append("\r\n");
        // Plain text alone, or text and HTML as alternatives, so a reader shows HTML when it can.
        if (html is null)
        {
            builder.Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n").Append(RsmfWriter.Base64Lines(Encoding.UTF8.GetBytes(text)));
        }
        else
        {
            builder.Append("Content-Type: multipart/alternative; boundary=\"").Append(Alternative).Append("\"\r\n\r\n");
            builder.Append("--").Append(Alternative).Append("\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n").Append(RsmfWriter.Base64Lines(Encoding.UTF8.GetBytes(text)));
            builder.Append("--").Append(Alternative).Append("\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n").Append(RsmfWriter.Base64Lines(Encoding.UTF8.GetBytes(html)));
            builder.Append("--").Append(Alternative).Append("--\r\n");
        }

        foreach (ChatAttachment attachment in attachments)
        {
            // An attachment with no file on disk has nothing to attach.
            if (attachment.Path is null || !File.Exists(attachment.Path)) continue;
            // Uses the display name, or the file name when the display name is empty. The same
            // encoded name goes in both name and filename.
            string name = RsmfWriter.Header(attachment.Display.Length > 0 ? attachment.Display : Path.GetFileName(attachment.Path));
            builder.Append("--").Append(Mixed).Append("\r\nContent-Type: application/octet-stream; name=\"").Append(name).Append("\"\r\n")
                   .Append("Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n\r\n")
                   .Append(RsmfWriter.Base64Lines(File.ReadAllBytes(attachment.Path)));
        }

        builder.Append("--").Append(Mixed).Append("--\r\n");

        // Creates the output folder when it does not exist. The full path is resolved first so a
        // bare file name still has a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // UTF-8 without a byte-order mark, so the first bytes of the file are the first header.
        File.WriteAllText(path, builder.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Formats an offset as +hhmm or -hhmm, e.g. -5:30 becomes "-0530". Hours and minutes are made
    /// positive because the sign is written separately.
    /// </summary>
    private static string OffsetText(TimeSpan o) => (o < TimeSpan.Zero ? "-" : "+") + Math.Abs(o.Hours).ToString("D2", CultureInfo.InvariantCulture) + Math.Abs(o.Minutes).ToString("D2", CultureInfo.InvariantCulture);
}
