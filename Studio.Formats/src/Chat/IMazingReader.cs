/*
 * Turns a spreadsheet export of phone messages into a ChatSet, building one conversation per chat
 * name and one event per data row. Looks and IsWorkbook only test a file, while Read does the
 * conversion. In Read, FindHeader finds each sheet's header row and leaves the reader there, so
 * the loop that follows sees only data rows. Replies are linked by matching their quoted text
 * against messages already read. Once every sheet is read, a final pass sets group chats, adds the
 * owner to each conversation, assigns receipts that were left without a participant, and writes
 * notes. Time converts every date cell into a DateTimeOffset.
 */
using System.Data;
using System.Globalization;
using System.Text;
using ExcelDataReader;
using ExcelDataReader.Exceptions;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Reads a message export from iMazing (Messages.xlsx and similar):
/// one row per message, with the chat's title, who sent it, when, and any
/// attachment. ExcelDataReader handles .xls as well as .xlsx.
/// </summary>
internal static partial class IMazingReader
{
    /// <summary>
    /// Used as the owner person's id, as the custodian of every conversation and as the sender of
    /// every outgoing row.
    /// </summary>
    public const string OwnerId = "phone-owner";

    /// <summary>
    /// Lower-cased header names that must all appear in a single row before FindHeader accepts that
    /// row as the header.
    /// </summary>
    private static readonly string[] Needed = ["chat session", "message date", "type", "text"];

    /// <summary>
    /// Registers the code-page encodings, which .NET doesn't load by default, so that older .xls
    /// files that use them can be decoded.
    /// </summary>
    static IMazingReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>
    /// Checks only the extension, case-insensitively, and never opens the file.
    /// </summary>
    public static bool IsWorkbook(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".xlsx" or ".xls" or ".xlsm";

    /// <summary>True if any sheet has the columns that make this one.</summary>
    public static bool Looks(string path)
    {
        // Each sheet is searched in turn, and a sheet with no matching row is read to its end.
        // Open and format failures count as "not this kind of file"; any other exception still
        // propagates.
        try
        {
            using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = ExcelReaderFactory.CreateReader(stream);
            do
                if (FindHeader(reader) is not null)
                    return true;
            while (reader.NextResult());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or NotSupportedException or ExcelReaderException)
        {
        }
        return false;
    }

    /// <summary>
    /// With no zone given, times are read as local time. With no owner name given, the name comes
    /// from the file name.
    /// </summary>
    public static ChatSet Read(string path, TimeZoneInfo? zone = null, string? ownerName = null)
    {
        zone ??= TimeZoneInfo.Local;
        ownerName ??= OwnerFromFileName(path);

        var set = new ChatSet();
        set.AddPerson(OwnerId, ownerName).Custom.Add(new ChatCustom("Role", "Phone owner"));

        // Attachments named in the sheet are looked for relative to this folder.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        int sheets = 0, badDates = 0;
        // A reply quotes its parent's text (the exports carry no ids), so those
        // quotes are matched back to the messages they quote.
        var textToEvent = new Dictionary<(string conversation, string text), string>();
        // Counts replies whose quoted text matched no earlier message, and feeds the note at the
        // end.
        var unmatchedReplies = 0;
        Stream stream;
        // The IOException is rewrapped with a message the user can act on, and the original is
        // kept as the inner exception.
        try { stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite); }
        catch (IOException ex) { throw new IOException(
            "The workbook couldn't be opened. Close it in Excel and try again.", ex); }
        using (stream)
        {
            IExcelDataReader workbook;
            // A failure here, such as an encrypted or damaged file, is rethrown as
            // InvalidDataException, the same type used when no sheet matches.
            try { workbook = ExcelReaderFactory.CreateReader(stream); }
            catch (Exception ex) when (ex is ExcelReaderException or NotSupportedException)
            {
                throw new InvalidDataException("This workbook couldn't be read. "
                    + "It may be damaged or password protected.", ex);
            }

            // The do-while is the body of the using statement, and each NextResult moves to the
            // next sheet. A continue still reaches that condition, so a sheet without a header is
            // skipped.
            using (workbook)
            do
            {
                string[]? header = FindHeader(workbook);
                if (header is null) continue;
                sheets++;
                string sheet = workbook.Name;

                // ix returns -1 for a column that isn't present. cell treats -1, or an index past
                // the row's FieldCount, as an empty cell. text turns blank cells into null.
                int ix(params string[] names) => Array.FindIndex(header,
                    h => names.Contains(h));
                object? cell(int i) => i < 0 || i >= workbook.FieldCount ? null : workbook.GetValue(i);
                string? text(int i) => cell(i) is { } c && Text(c) is { Length: > 0 } s ? s : null;

                int cName = ix("chat session", "chat", "conversation");
                int cWhen = ix("message date", "date");
                int cDeliv = ix("delivered date");
                int cRead = ix("read date");
                int cEdit = ix("edited date");
                int cService = ix("service");
                int cDir = ix("type");
                int cSender = ix("sender id");
                int cSenderName = ix("sender name");
                int cStatus = ix("status");
                int cReply = ix("replying to");
                int cSubject = ix("subject");
                int cText = ix("text");
                int cAttach = ix("attachment");
                int cAttachType = ix("attachment type");

                // Counts every row after the header, including skipped blank rows, so an event id
                // such as "Messages:7" stays tied to the row's position.
                int rowNum = 0;
                while (workbook.Read())
                {
                    rowNum++;
                    string? rawName = text(cName);
                    string body = text(cText) ?? "";
                    string? attachment = text(cAttach);
                    // A row with no chat name, no text and no attachment is treated as blank and
                    // dropped.
                    if (rawName is null && body.Length == 0 && attachment is null) continue;

                    // Rows without a chat name all go into one chat of their own.
                    string conversationName = rawName ?? "(no chat name)";
                    string platform = text(cService) ?? "Messages";
                    // Conversations are found by name with a linear search, so rows with the same
                    // chat name merge even across sheets. If one chat uses "iMessage" and then
                    // "SMS", its Platform becomes "iMessage / SMS".
                    ChatConversation? conversation = set.Conversations.FirstOrDefault(x => x.Id == conversationName);
                    if (conversation is null)
                    {
                        conversation = new ChatConversation
                        {
                            Id = conversationName,
                            Name = conversationName,
                            Platform = platform,
                            Custodian = OwnerId,
                        };
                        set.Conversations.Add(conversation);
                    }
                    else if (!conversation.Platform.Split(" / ").Contains(platform))
                        conversation.Platform += " / " + platform;

                    // Only a Type of "Outgoing", in any letter case, marks a row as the owner's.
                    // Any other value, or a missing one, counts as incoming.
                    bool outgoing = (text(cDir) ?? "").Equals("Outgoing", StringComparison.OrdinalIgnoreCase);
                    string senderId;
                    if (outgoing) senderId = OwnerId;
                    else
                    {
                        string? sid = text(cSender), sname = text(cSenderName);
                        // The sender id falls back to the sender name, then to "unknown". An
                        // AccountId already set is kept.
                        senderId = sid ?? sname ?? "unknown";
                        var person = set.AddPerson(senderId, sname);
                        if (sid is not null) person.AccountId ??= sid;
                    }

                    DateTimeOffset? when = Time(cell(cWhen), zone);
                    // An empty date cell is not counted as bad; only a cell that has a value Time
                    // can't parse is.
                    if (when is null && cell(cWhen) is not null) badDates++;

                    // The sheet name and row number form the event id. A subject, if any, goes on
                    // its own line above the body.
                    var e = new ChatEvent
                    {
                        Id = $"{sheet}:{rowNum}",
                        Conversation = conversation.Id,
                        Participant = senderId,
                        Timestamp = when,
                        Body = text(cSubject) is { } subject ? subject + "\n" + body : body,
                        Direction = outgoing ? "outgoing" : "incoming",
                    };
                    // Receipts on outgoing rows get an empty participant, because the recipient
                    // isn't known until every row is read; the pass after FillParticipants fills
                    // it in.
                    if (Time(cell(cDeliv), zone) is { } deliv)
                        e.ReadReceipts.Add(new ChatReceipt(senderId == OwnerId ? "" : OwnerId, deliv, "delivered"));
                    if (Time(cell(cRead), zone) is { } read)
                        e.ReadReceipts.Add(new ChatReceipt(senderId == OwnerId ? "" : OwnerId, read, "read"));
                    if (Time(cell(cEdit), zone) is { } edited)
                        e.Edits.Add(new ChatEdit(senderId, edited, null, null));
                    if (text(cService) is { } service) e.Custom.Add(new ChatCustom("Service", service));
                    if (text(cStatus) is { } status) e.Custom.Add(new ChatCustom("Status", status));
                    // Reply targets: iMazing quotes the parent's text, so match on that.
                    if (text(cReply) is { } replyTo)
                    {
                        // Only rows already read can match, so a reply that comes before its
                        // parent in row order stays unmatched.
                        if (textToEvent.TryGetValue((conversation.Id, Clean(replyTo)), out var parent))
                            e.Parent = parent;
                        else
                        {
                            unmatchedReplies++;
                            e.Custom.Add(new ChatCustom("Replying to", replyTo));
                        }
                    }

                    if (attachment is not null)
                    {
                        // One cell can list several files separated by newlines or semicolons. A
                        // file that isn't found keeps its name, with size 0 and a null Path.
                        foreach (string name in attachment.Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        {
                            string? actual = FindAttachment(folder, name);
                            e.Attachments.Add(new ChatAttachment(Path.GetFileName(name), Path.GetFileName(name),
                                actual is null ? 0 : new FileInfo(actual).Length) { Path = actual });
                        }
                        if (text(cAttachType) is { } type)
                            e.Custom.Add(new ChatCustom("Attachment type", type));
                    }
                    // TryAdd keeps the first message with a given cleaned text, so a reply quoting
                    // repeated text links to the earliest one.
                    if (body.Length > 0) textToEvent.TryAdd((conversation.Id, Clean(body)), e.Id);
                    set.Events.Add(e);
                }
            } while (workbook.NextResult());
        }

        if (sheets == 0)
            throw new InvalidDataException("No sheet in this workbook has the message columns "
                + "of an iMazing export (Chat Session, Message Date, Type and Text).");

        foreach (var c in set.Conversations)
        {
            // A chat counts as a group when its events have more than two distinct senders. For
            // example, owner, Ann and Bob give 3. The owner is counted only if they sent
            // something.
            if (set.Events.Where(e => e.Conversation == c.Id).Select(e => e.Participant).Distinct().Count() > 2)
                c.Type = ChatConversationType.Group;
        }
        set.FillParticipants();
        // The owner goes first in any conversation where FillParticipants didn't list them, for
        // example a chat with only incoming messages.
        foreach (var conversation in set.Conversations.Where(c => !c.Participants.Contains(OwnerId)))
            conversation.Participants.Insert(0, OwnerId);

        foreach (var conversation in set.Conversations)
        {
            // For each placeholder receipt: with exactly one other participant, the receipt
            // becomes theirs. Otherwise it is kept as a "Read" or "Delivered" custom field holding
            // the formatted time.
            var others = conversation.Participants.Where(p => p != OwnerId).ToList();
            foreach (var e in set.Events.Where(e => e.Conversation == conversation.Id
                && e.ReadReceipts.Any(r => r.Participant.Length == 0)))
            {
                var unnamed = e.ReadReceipts.Where(r => r.Participant.Length == 0).ToList();
                // The placeholders are removed before the re-add so that the copies added below
                // aren't removed with them.
                e.ReadReceipts.RemoveAll(r => r.Participant.Length == 0);
                foreach (var r in unnamed)
                {
                    if (others.Count == 1) e.ReadReceipts.Add(r with { Participant = others[0] });
                    else e.Custom.Add(new ChatCustom(r.Action == "read" ? "Read" : "Delivered",
                        r.Timestamp?.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture) ?? ""));
                }
            }
        }

        // StandardName is used even for times that fall in daylight saving, though the offsets
        // applied came from GetUtcOffset.
        if (set.Events.Count > 0)
            set.Notes.Add($"The workbook doesn't say which time zone its times are in; they were read as {zone.StandardName}.");
        if (badDates > 0)
            set.Notes.Add($"{badDates:N0} message time{(badDates == 1 ? "" : "s")} couldn't be read.");
        // Counts every listed attachment whose Path is still null, that is, every one
        // FindAttachment didn't locate.
        int missingAttachments = set.Events.SelectMany(e => e.Attachments).Count(a => a.Path is null);
        if (missingAttachments > 0)
            set.Notes.Add($"{missingAttachments:N0} attachment{(missingAttachments == 1 ? " wasn't" : "s weren't")} found beside the workbook; the messages list them by name.");
        if (unmatchedReplies > 0)
            set.Notes.Add($"{unmatchedReplies:N0} repl{(unmatchedReplies == 1 ? "y" : "ies")} quote a message that isn't in the export; the quoted text is kept with the reply.");
        return set;
    }

    /// <summary>"Messages - Owner's iPhone - 16.06.2024" gives its owner.</summary>
    internal static string OwnerFromFileName(string path)
    {
        // For example, "WhatsApp - Work Phone.xlsx" gives "Work Phone". "Export.xlsx", or a first
        // part other than Messages or WhatsApp, gives "Phone owner".
        var parts = Path.GetFileNameWithoutExtension(path).Split(" - ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Length >= 2 && (parts[0].Equals("Messages", StringComparison.OrdinalIgnoreCase)
            || parts[0].Equals("WhatsApp", StringComparison.OrdinalIgnoreCase)) ? parts[1] : "Phone owner";
    }

    /// <summary>
    /// The sheet's column names, trimmed and lower-cased, from the first row that has all the needed
    /// ones (exports put a title above the table); the reader is left on that row. Null when no row does.
    /// </summary>
    private static string[]? FindHeader(IExcelDataReader reader)
    {
        // Reads rows in order until one has every Needed name, so any title rows above the table
        // are consumed.
        while (reader.Read())
        {
            var header = new string[reader.FieldCount];
            for (int i = 0; i < header.Length; i++)
                header[i] = (reader.GetValue(i) is { } v ? Text(v) : null)?.ToLowerInvariant() ?? "";
            if (Needed.All(header.Contains)) return header;
        }
        return null;
    }

    /// <summary>
    /// Strings are trimmed, dates get a fixed format, and doubles use the invariant culture, so 3.5
    /// becomes "3.5" under any locale.
    /// </summary>
    private static string? Text(object o) => o switch
    {
        string s => s.Trim(),
        DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
        double dd => dd.ToString(CultureInfo.InvariantCulture),
        _ => o.ToString()?.Trim(),
    };

    /// <summary>
    /// Collapses runs of whitespace into single spaces and strips straight and curly double quotes
    /// at both ends. For example, "“Hi   there”" becomes Hi there, which matches a body of "Hi
    /// there".
    /// </summary>
    private static string Clean(string s) =>
        string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim('"', '“', '”');

    internal static DateTimeOffset? Time(object? raw, TimeZoneInfo zone)
    {
        DateTime local;
        switch (raw)
        {
            case null: return null;
            case DateTime d:
                local = d;
                break;
            // Numbers strictly between 1 and 2958466 are read as spreadsheet serial dates, where
            // the fraction is the time of day: 45000.5 is noon of that day.
            case double dd when dd > 1 && dd < 2958466:
                local = DateTime.FromOADate(dd);
                break;
            case string str when str.Trim().Length > 0:
                // Strings are tried in three ways: first as a serial number, then as a time with
                // an offset (containing '+' or ending in 'Z'), which keeps its own offset, and
                // last with en-US parsing, where 03/04 means March 4.
                if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out double serial) && serial > 1 && serial < 2958466)
                    local = DateTime.FromOADate(serial);
                else if (DateTimeOffset.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var ofs)
                    && str.Contains('+') | str.EndsWith('Z'))
                    return ofs;
                else if (DateTime.TryParse(str, CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out local)) { }
                else return null;
                break;
            default: return null;
        }
        // The kind is set to Unspecified so that the value is read as wall-clock time in the zone,
        // and the constructor accepts that zone's offset. Dates so near the ends of the range that
        // applying the offset overflows return null.
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        try { return new DateTimeOffset(local, zone.GetUtcOffset(local)); }
        catch (ArgumentException) { return null; }
    }

    private static string? FindAttachment(string folder, string name)
    {
        // A name with a null character is rejected outright, before any path call sees it.
        if (name.Contains('\0')) return null;
        string direct = Path.GetFullPath(Path.Combine(folder, name));
        // The name is used as a path relative to the folder only if it resolves inside it.
        // Otherwise the bare file name is tried in each immediate subfolder, one level deep, and
        // the first match wins.
        if (IsInside(folder, direct) && File.Exists(direct)) return direct;
        string leaf = Path.GetFileName(name);
        try
        {
            foreach (string sub in Directory.EnumerateDirectories(folder))
            {
                string candidate = Path.Combine(sub, leaf);
                if (File.Exists(candidate)) return candidate;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// The path is outside the folder when the relative path is rooted (another drive), is "..", or
    /// begins with "..". For example, folder C:\x with C:\x\a\b.jpg gives a\b.jpg, which is inside;
    /// C:\y\b.jpg gives ..\y\b.jpg, which is outside.
    /// </summary>
    private static bool IsInside(string folder, string path)
    {
        string rel = Path.GetRelativePath(folder, path);
        return rel != ".." && !Path.IsPathRooted(rel)
            && !rel.StartsWith(".." + Path.DirectorySeparatorChar)
            && !rel.StartsWith(".." + Path.AltDirectorySeparatorChar);
    }
}
