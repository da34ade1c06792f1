/*
 * Reads a delimited text file of chat messages into a ChatSet, one event per data row. The header
 * row is matched against lists of accepted headings to locate each field. Rows are grouped into
 * conversations keyed by the conversation cell, or by the file's own name when there is none.
 * Senders, attachments and unreadable times are gathered row by row, and once every row is in,
 * conversations with more than two distinct senders are marked as groups.
 */
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>A table of messages with its own headings, one row per message, for when an
/// export has been turned into a spreadsheet. The column names are matched loosely because
/// every tool spells them differently; what has to be there is the conversation, who sent it,
/// when, and the text.</summary>
internal static class CsvChatReader
{
    private static readonly string[] ConversationNames = ["conversation", "conversation id", "chat", "chat name", "channel", "thread", "room", "group"];
    private static readonly string[] SenderNames = ["sender", "from", "author", "user", "participant", "sender name", "name"];
    private static readonly string[] EmailNames = ["email", "sender email", "from email", "address"];
    private static readonly string[] TimeNames = ["timestamp", "time", "date", "sent", "date sent", "datetime", "date/time", "created", "sent date"];
    private static readonly string[] BodyNames = ["message", "body", "text", "content", "message text"];
    private static readonly string[] AttachmentNames = ["attachment", "attachments", "file", "files"];
    private static readonly string[] PlatformNames = ["platform", "application", "app", "source"];

    public static ChatSet Read(string path)
    {
        var set = new ChatSet();
        var format = DelimitedFormat.Detect(path);
        using var reader = DelimitedReader.Open(path, format);
        var header = reader.ReadHeader() ?? throw new InvalidDataException("The CSV is empty.");
        // Returns the first column, in header order, whose trimmed and lower-cased heading is in
        // the list, or -1. With both From and Name present, whichever comes first becomes the
        // sender column.
        int Col(string[] names) => Array.FindIndex(header, h => names.Contains(h.Trim().ToLowerInvariant()));
        int cConv = Col(ConversationNames), cSender = Col(SenderNames), cEmail = Col(EmailNames),
            cTime = Col(TimeNames), cBody = Col(BodyNames), cAtt = Col(AttachmentNames), cPlatform = Col(PlatformNames);
        // Only the text column is required, plus either a sender or an email column; any other
        // missing column reads as null on every row.
        if (cBody < 0) throw new InvalidDataException("The CSV needs a column for the message text (Message, Body or Text).");
        if (cSender < 0 && cEmail < 0) throw new InvalidDataException("The CSV needs a column for who sent each message (Sender, From or Author).");

        // Returns null for an absent column (-1), a row shorter than the header, or an empty cell,
        // so callers can chain defaults with ??.
        string? Get(int i, ref DelimitedRecord r) => i < 0 || i >= r.Values.Length || r.Values[i].Length == 0 ? null : r.Values[i];
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        int badTimes = 0;
        foreach (var rec in reader.ReadAll())
        {
            // A foreach variable can't be passed by ref, so the record is copied first.
            var r = rec;
            // Rows without a conversation cell all share one conversation named after the file,
            // e.g. export.csv gives export.
            string convName = Get(cConv, ref r) ?? Path.GetFileNameWithoutExtension(path);
            var conv = set.Conversations.FirstOrDefault(c => c.Id == convName);
            if (conv is null)
            {
                // Only the row that creates a conversation sets its platform, defaulting to Chat.
                conv = new ChatConversation { Id = convName, Name = convName, Platform = Get(cPlatform, ref r) ?? "Chat" };
                set.Conversations.Add(conv);
            }
            // The email is the person's key when present, otherwise the sender name; a row with
            // neither keeps a null participant.
            string? sender = Get(cEmail, ref r) ?? Get(cSender, ref r);
            if (sender is not null) set.AddPerson(sender, Get(cSender, ref r), Get(cEmail, ref r));
            var time = ChatText.Time(Get(cTime, ref r));
            // Counts only cells that held text yet didn't parse; empty time cells are not counted.
            if (time is null && Get(cTime, ref r) is not null) badTimes++;
            var ev = new ChatEvent
            {
                Conversation = conv.Id,
                Participant = sender,
                Timestamp = time,
                Body = Get(cBody, ref r) ?? "",
                Id = "line" + r.LineNumber,
            };
            // The cell is a semicolon-separated list; relative entries resolve against the CSV's
            // folder, and a file that isn't found gets size 0 and no Path.
            foreach (var bit in (Get(cAtt, ref r) ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                string p = Path.IsPathRooted(bit) ? bit : Path.Combine(folder, bit);
                ev.Attachments.Add(new ChatAttachment(Path.GetFileName(bit), Path.GetFileName(bit), File.Exists(p) ? new FileInfo(p).Length : 0)
                    { Path = File.Exists(p) ? p : null });
            }
            set.Events.Add(ev);
        }
        foreach (var conv in set.Conversations)
        {
            // A null sender counts as one distinct participant here; at most two leaves Type
            // unchanged.
            int senders = set.Events.Where(e => e.Conversation == conv.Id).Select(e => e.Participant).Distinct().Count();
            if (senders > 2) conv.Type = ChatConversationType.Group;
        }
        if (badTimes > 0) set.Notes.Add($"{badTimes:N0} message time{(badTimes == 1 ? "" : "s")} in the CSV couldn't be read.");
        set.FillParticipants();
        return set;
    }
}
