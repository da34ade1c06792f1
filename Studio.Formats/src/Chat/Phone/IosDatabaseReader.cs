/*
 * Reads an iPhone's Messages, WhatsApp and call-history SQLite stores into one PhoneExtraction.
 * Read finds each store, either a loose database or entries named sms.db, ChatStorage.sqlite or
 * CallHistory.storedata inside a folder or .zip opened through ChatSource. It opens each store
 * read-only, and ReadStore hands it to Messages, WhatsApp or Calls according to the tables it
 * holds. Those readers add conversations, events and calls to the shared extraction and turn
 * numbers and addresses into ids through Person, so the same contact found in different stores
 * gets the same id. Attachments are resolved by a find callback that Read builds for each store.
 * Finish runs once at the end to add the holder and name unnamed chats.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using Studio.Core.Chat;

namespace Studio.Formats.Chat.Phone;

/// <summary>
/// The reader for an iPhone's own stores, as a file-system extraction lays them out (a folder or a
/// .zip) or as one loose database: Messages (sms.db), WhatsApp (ChatStorage.sqlite) and the call
/// history (CallHistory.storedata). People are known by their number or address as
/// <see cref="PhoneText.Key"/> compares it, and the phone holder by <see cref="PhoneExtraction.OwnerId"/>.
/// </summary>
public static class IosDatabaseReader
{
    /// <summary>
    /// The id used for the holder as the sender of outgoing messages, the reader of incoming ones,
    /// and a member of every conversation once Finish has run.
    /// </summary>
    private const string OwnerId = PhoneExtraction.OwnerId;
    /// <summary>
    /// Matched case-insensitively against the last segment of an entry's path, so a store is found
    /// in any folder of the extraction.
    /// </summary>
    private static readonly string[] Stores = ["sms.db", "ChatStorage.sqlite", "CallHistory.storedata"];

    /// <summary>Whether the path is one of the stores, or a folder or .zip that holds one.</summary>
    public static bool Looks(string path)
    {
        // A bad archive, a locked path or a broken database counts as "not this format" rather
        // than an error.
        try
        {
            // A loose SQLite file is judged by its tables, not its name: it passes if it has any
            // of message, ZWAMESSAGE or ZCALLRECORD. A SQLite file with none of them is rejected
            // here without being tried as an archive.
            if (File.Exists(path) && IsSqlite(path)) return Tables(path).Overlaps(["message", "ZWAMESSAGE", "ZCALLRECORD"]);
            // A path that doesn't exist is turned away before ChatSource is asked to open it. A
            // file that isn't SQLite goes on to be tried as a folder or archive.
            if (!Directory.Exists(path) && !File.Exists(path)) return false;
            using ChatSource s = ChatSource.Open(path);
            return s.Entries.Any(e => Stores.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or SqliteException) { return false; }
    }

    /// <summary>Read every store found. Attachments are copied under <paramref name="attachmentFolder"/> when they sit in a .zip.</summary>
    public static PhoneExtraction Read(string path, string? attachmentFolder, CancellationToken cancel = default)
    {
        // Uses the same test as Looks, so a SQLite file is always read directly as a store and
        // anything else always goes through ChatSource.
        bool loose = File.Exists(path) && IsSqlite(path);
        var x = new PhoneExtraction
        {
            Source = Path.GetFullPath(path),
            Format = "an iPhone's own databases",
            Sha256 = File.Exists(path) ? PhoneReportReader.Hash(path, cancel) : "",
            Device = "iPhone",
        };
        // Finish falls back to this name for the holder when the extraction has no owner name.
        x.SuggestedCustodian = PhoneText.CustodianFromName(path);
        // With no attachment folder, media stays null and is passed to Extract as null for every
        // attachment.
        var media = attachmentFolder == null ? null : Path.Combine(attachmentFolder, "ios");

        if (loose)
        {
            // A loose store's files are looked for where the phone keeps them: "~" is two folders
            // above Library/SMS, and WhatsApp's media sit beside its database.
            string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            // The callback resolves a relative path against the database's own folder. GetFullPath
            // collapses the leading "../../" that Messages paths are given. A file that isn't
            // there gives null, so Attach records it as missing.
            ReadStore(x, path, Path.GetFileName(path), rel =>
            {
                string file = Path.GetFullPath(Path.Combine(dir, rel));
                return File.Exists(file) ? (file, new FileInfo(file).Length) : null;
            }, cancel);
        }
        else
        {
            using ChatSource s = ChatSource.Open(path);
            // Every matching entry is read, so an extraction with more than one copy of a store
            // adds all of them to the same extraction.
            foreach (string entry in s.Entries.Where(e => Stores.Contains(Path.GetFileName(e), StringComparer.OrdinalIgnoreCase)))
            {
                cancel.ThrowIfCancellationRequested();
                // The entry's folder with its trailing slash, so a relative path can be appended
                // directly: "a/Library/SMS/sms.db" gives "a/Library/SMS/", and an entry at the
                // root gives "".
                string folder = entry.Contains('/') ? entry[..(entry.LastIndexOf('/') + 1)] : "";
                // Set only when Copy runs, so the finally block deletes the temporary copy and
                // never a file that Extract returned.
                string? temp = null;
                try
                {
                    // SQLite opens files only, so a store inside a .zip is read from a copy.
                    string db = s.Extract(entry, null) ?? (temp = Copy(s, entry));
                    ReadStore(x, db, Path.GetFileName(entry), rel =>
                    {
                        // Joined and normalised against the store's folder: "a/Library/SMS/" +
                        // "../../Library/SMS/Attachments/x.jpg" becomes
                        // "a/Library/SMS/Attachments/x.jpg".
                        string? found = s.Find(Normal(folder + rel));
                        // An entry that isn't found, or that Extract returns no path for, yields
                        // null.
                        string? saved = found == null ? null : s.Extract(found, media);
                        return saved == null ? null : (saved, s.Size(found!));
                    }, cancel);
                }
                finally { if (temp != null) File.Delete(temp); }
            }
        }
        // Runs after every store, so the holder and chat names are settled over everything read.
        Finish(x);
        return x;
    }

    private static string Copy(ChatSource s, string entry)
    {
        // GetTempFileName creates an empty file, which File.Create then overwrites. Read deletes
        // it once the store has been read.
        string temp = Path.GetTempFileName();
        using Stream src = s.OpenRead(entry);
        using FileStream dst = File.Create(temp);
        src.CopyTo(dst);
        return temp;
    }

    /// <summary>"a/b/../c" as "a/c", so a path relative to a store finds its entry.</summary>
    private static string Normal(string path)
    {
        // A ".." with nothing left to remove is dropped, so "../x" becomes "x". Empty segments
        // from doubled or trailing slashes are dropped as well.
        var parts = new List<string>();
        foreach (string p in path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (p != ".") parts.Add(p);
        return string.Join('/', parts);
    }

    private static bool IsSqlite(string path)
    {
        // Compares the first 16 bytes with the SQLite file header. A file shorter than that is not
        // treated as SQLite.
        var head = new byte[16];
        using FileStream f = File.OpenRead(path);
        return f.Read(head) == 16 && System.Text.Encoding.ASCII.GetString(head) == "SQLite format 3\0";
    }

    private static SqliteConnection Open(string path)
    {
        // Read-only, and with pooling off, so disposing the connection releases the file and Read
        // can delete a temporary copy straight afterwards.
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        c.Open();
        return c;
    }

    /// <summary>
    /// Opens its own short-lived connection, so it works with or without one already open on the
    /// same file.
    /// </summary>
    private static HashSet<string> Tables(string path)
    {
        using SqliteConnection c = Open(path);
        return [.. Rows(c, "SELECT name FROM sqlite_master WHERE type = 'table'").Select(r => (string)r[0]!)];
    }

    /// <summary>
    /// Loads the whole result into memory, with DBNull turned to null. This lets callers test with
    /// "is null" and closes the reader before the next query on the same connection.
    /// </summary>
    private static List<object?[]> Rows(SqliteConnection c, string sql)
    {
        using SqliteCommand command = c.CreateCommand();
        command.CommandText = sql;
        using SqliteDataReader r = command.ExecuteReader();
        var rows = new List<object?[]>();
        while (r.Read())
        {
            var row = new object?[r.FieldCount];
            for (int i = 0; i < row.Length; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// An empty string also becomes null, so a blank name or path falls through a ?? to the next
    /// choice.
    /// </summary>
    private static string? Str(object? o) => o is null ? null : Convert.ToString(o, CultureInfo.InvariantCulture) is { Length: > 0 } s ? s : null;
    /// <summary>
    /// Null reads as 0, so a missing flag counts as false and a missing time as none.
    /// </summary>
    private static double Num(object? o) => o is null ? 0 : Convert.ToDouble(o, CultureInfo.InvariantCulture);

    /// <summary>
    /// Apple's time: seconds since 2001-01-01 UTC, or nanoseconds in newer Messages stores; 0 is none.
    /// </summary>
    private static DateTimeOffset? Apple(object? o)
    {
        double v = Num(o);
        if (v == 0) return null;
        // Anything above 1e11 is taken as nanoseconds: 6.5e17 becomes 6.5e8 seconds, about 20.6
        // years after 2001. Seconds stay below 1e11 for over 3,000 years, so the two ranges don't
        // meet.
        if (Math.Abs(v) > 1e11) v /= 1e9;
        return new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).AddSeconds(v);
    }

    /// <summary>A person by number or address, the id every reader of phones gives them.</summary>
    private static string? Person(PhoneExtraction x, string? handle, string? name = null)
    {
        // A handle that gives no key, such as null or "", yields no person. Callers treat that
        // null as an unknown sender.
        string key = PhoneText.Key(handle ?? "");
        if (key.Length == 0) return null;
        ChatParticipant p = x.Chat.AddPerson(key, name ?? handle);
        // ??= keeps the first handle seen for a key, so a later handle with the same key doesn't
        // replace it.
        p.AccountId ??= handle;
        // Taken as an email when it has "@", unless it is a WhatsApp id, which also contains "@".
        if (handle!.Contains('@') && !handle.Contains("whatsapp", StringComparison.OrdinalIgnoreCase)) p.Email ??= handle;
        return key;
    }

    private static void ReadStore(PhoneExtraction x, string db, string name, Func<string, (string Path, long Size)?> find, CancellationToken cancel)
    {
        using SqliteConnection c = Open(db);
        var tables = Tables(db);
        // A store is recognised by its tables, not its file name. A file holding more than one set
        // of tables is read by each reader that matches.
        if (tables.Contains("message") && tables.Contains("chat")) Messages(x, c, name, find, cancel);
        if (tables.Contains("ZWAMESSAGE")) WhatsApp(x, c, name, find, cancel);
        if (tables.Contains("ZCALLRECORD")) Calls(x, c, name);
    }

    /// <summary>
    /// A null path means the event has no file at all. A path that find can't resolve is logged in
    /// Missing with its conversation. The title, or else the path's file name, is the name shown
    /// either way.
    /// </summary>
    private static void Attach(PhoneExtraction x, ChatEvent e, Func<string, (string Path, long Size)?> find, string? relative, string? title, string id)
    {
        if (relative == null) return;
        string display = title ?? PhoneText.FileName(relative);
        if (find(relative) is { } file) e.Attachments.Add(new ChatAttachment(id, display, file.Size) { Path = file.Path });
        else x.Missing.Add(new PhoneMissing("Attachment", display, e.Conversation));
    }

    /// <summary>sms.db: iMessage and SMS, each chat with its handles, messages and attachments.</summary>
    private static void Messages(PhoneExtraction x, SqliteConnection c, string name, Func<string, (string Path, long Size)?> find, CancellationToken cancel)
    {
        // Handles, chat members and attachments are loaded once into lookups keyed by ROWID, so
        // each message finds its sender and files without another query.
        var handles = Rows(c, "SELECT ROWID, id FROM handle").ToDictionary(r => Convert.ToInt64(r[0]), r => Str(r[1]));
        var members = Rows(c, "SELECT chat_id, handle_id FROM chat_handle_join").ToLookup(r => Convert.ToInt64(r[0]), r => Convert.ToInt64(r[1]));
        // Keyed by message id and ordered by attachment ROWID, so a message's attachments keep the
        // order the store gave them.
        var files = Rows(c, """
            SELECT j.message_id, a.ROWID, a.filename, a.transfer_name FROM message_attachment_join j
            JOIN attachment a ON a.ROWID = j.attachment_id ORDER BY a.ROWID
            """).ToLookup(r => Convert.ToInt64(r[0]));
        foreach (var chat in Rows(c, "SELECT ROWID, display_name, account_login FROM chat ORDER BY ROWID"))
        {
            long chatId = Convert.ToInt64(chat[0]);
            // The account the phone used in the chat ("P:+1202…", "E:someone@…") is the holder's own.
            if (Str(chat[2]) is { } login && login.IndexOf(':') is var at && at >= 0 && login[(at + 1)..] is { Length: > 0 } own && !x.OwnerIds.Contains(own))
                x.OwnerIds.Add(own);
            var conv = new ChatConversation { Id = "sms-" + chatId, Name = Str(chat[1]) ?? "", Platform = "Messages", Custodian = OwnerId };
            // A member whose handle id isn't in the handle table gives no participant. Two handles
            // with the same key, such as one number used over both SMS and iMessage, are added
            // only once.
            foreach (long h in members[chatId])
                if (Person(x, handles.GetValueOrDefault(h)) is { } p && !conv.Participants.Contains(p)) conv.Participants.Add(p);
            x.Chat.Conversations.Add(conv);
            // Taken before Finish adds the holder, so a count of 1 means exactly one other person
            // in the chat.
            var others = conv.Participants.ToList();

            using SqliteCommand command = c.CreateCommand();
            // Sorted by date, then by ROWID, so messages with the same time keep the order in
            // which they were stored.
            command.CommandText = """
                SELECT m.ROWID, m.guid, m.text, m.handle_id, m.date, m.is_from_me, m.service, m.thread_originator_guid, m.date_read, m.date_delivered
                FROM message m JOIN chat_message_join j ON j.message_id = m.ROWID WHERE j.chat_id = $chat ORDER BY m.date, m.ROWID
                """;
            command.Parameters.AddWithValue("$chat", chatId);
            using SqliteDataReader r = command.ExecuteReader();
            while (r.Read())
            {
                cancel.ThrowIfCancellationRequested();
                long rowId = r.GetInt64(0);
                // A null is_from_me is read as not from the holder.
                bool mine = !r.IsDBNull(5) && r.GetInt64(5) == 1;
                string? from = mine ? OwnerId : Person(x, r.IsDBNull(3) ? null : handles.GetValueOrDefault(r.GetInt64(3)));
                var e = new ChatEvent
                {
                    Id = r.IsDBNull(1) ? "sms-m" + rowId : r.GetString(1),
                    Conversation = conv.Id,
                    Participant = from,
                    Timestamp = Apple(r.GetValue(4)),
                    Body = r.IsDBNull(2) ? "" : r.GetString(2),
                    Parent = r.IsDBNull(7) ? null : r.GetString(7),
                    Direction = mine ? "outgoing" : from == null ? "" : "incoming",
                };
                // An empty service is shown as "Messages", and any other value is kept as it
                // stands.
                string app = (r.IsDBNull(6) ? "" : r.GetString(6)) switch { "iMessage" => "iMessage", "SMS" => "SMS", "" => "Messages", var s => s };
                e.Custom.Add(new ChatCustom(PhoneText.AppField, app));
                e.Custom.Add(new ChatCustom(PhoneText.TraceField, $"{name}, message {rowId}"));
                // Who read or got it: the holder, for what came in; the one other person, for what went out.
                string? reader = mine ? (others.Count == 1 ? others[0] : null) : OwnerId;
                // The read time wins over the delivery time, so a message gets at most one
                // receipt. An outgoing message in a chat with several others gets none, because
                // reader is null there.
                if (reader != null && Apple(r.GetValue(8)) is { } read) e.ReadReceipts.Add(new ChatReceipt(reader, read, "read"));
                else if (reader != null && Apple(r.GetValue(9)) is { } delivered) e.ReadReceipts.Add(new ChatReceipt(reader, delivered, "delivered"));
                foreach (var a in files[rowId])
                {
                    // Messages names its files from the holder's home folder, "~/Library/SMS/Attachments/…".
                    string? file = Str(a[2]);
                    // "~/Library/SMS/Attachments/x" becomes "../../Library/SMS/Attachments/x",
                    // relative to the store's Library/SMS folder, which sits two levels below "~".
                    if (file != null && file.StartsWith("~/", StringComparison.Ordinal)) file = "../../" + file[2..];
                    Attach(x, e, find, file, Str(a[3]), "sms-a" + Convert.ToInt64(a[1]));
                }
                x.Chat.Events.Add(e);
            }
        }
    }

    /// <summary>ChatStorage.sqlite: WhatsApp chats, group members, messages and their media.</summary>
    private static void WhatsApp(PhoneExtraction x, SqliteConnection c, string name, Func<string, (string Path, long Size)?> find, CancellationToken cancel)
    {
        // A member row with no session gets 0, so it matches no session.
        var members = Rows(c, "SELECT Z_PK, ZMEMBERJID, ZCONTACTNAME, ZCHATSESSION FROM ZWAGROUPMEMBER")
            .ToDictionary(r => Convert.ToInt64(r[0]), r => (Jid: Str(r[1]), Name: Str(r[2]), Session: r[3] is null ? 0 : Convert.ToInt64(r[3])));
        var media = Rows(c, "SELECT Z_PK, ZMEDIALOCALPATH, ZTITLE FROM ZWAMEDIAITEM").ToDictionary(r => Convert.ToInt64(r[0]), r => (Path: Str(r[1]), Title: Str(r[2])));
        // Each session keeps its direct-chat partner so that a message with no sender details can
        // fall back on it.
        var sessions = new Dictionary<long, (ChatConversation Conversation, string? Partner)>();
        foreach (var s in Rows(c, "SELECT Z_PK, ZCONTACTJID, ZPARTNERNAME, ZSESSIONTYPE FROM ZWACHATSESSION ORDER BY Z_PK"))
        {
            long id = Convert.ToInt64(s[0]);
            // A session type of 1 is read as a group. Any other value is a direct chat, whose
            // partner comes from ZCONTACTJID with ZPARTNERNAME as the name.
            bool group = Num(s[3]) == 1;
            var conv = new ChatConversation { Id = "wa-" + id, Name = Str(s[2]) ?? "", Platform = "WhatsApp", Custodian = OwnerId, Type = group ? ChatConversationType.Group : ChatConversationType.Direct };
            string? partner = group ? null : Person(x, Str(s[1]), Str(s[2]));
            if (partner != null) conv.Participants.Add(partner);
            foreach (var m in members.Values.Where(m => m.Session == id))
                if (Person(x, m.Jid, m.Name) is { } p && !conv.Participants.Contains(p)) conv.Participants.Add(p);
            sessions[id] = (conv, partner);
            x.Chat.Conversations.Add(conv);
        }
        foreach (var m in Rows(c, "SELECT Z_PK, ZCHATSESSION, ZISFROMME, ZFROMJID, ZTEXT, ZMESSAGEDATE, ZGROUPMEMBER, ZMEDIAITEM, ZSTANZAID FROM ZWAMESSAGE ORDER BY ZMESSAGEDATE, Z_PK"))
        {
            cancel.ThrowIfCancellationRequested();
            // A message with no session, or with a session missing from the table, is skipped.
            if (m[1] is null || !sessions.TryGetValue(Convert.ToInt64(m[1]), out var session)) continue;
            bool mine = Num(m[2]) == 1;
            // The sender is the holder if the message is from the holder, else the group-member
            // row's JID and name, else ZFROMJID, else the direct chat's partner, and null if all
            // of those are missing.
            string? from = mine ? OwnerId
                : m[6] is { } member && members.TryGetValue(Convert.ToInt64(member), out var gm) ? Person(x, gm.Jid, gm.Name)
                : Str(m[3]) is { } jid ? Person(x, jid) : session.Partner;
            var e = new ChatEvent
            {
                Id = Str(m[8]) ?? "wa-m" + Convert.ToInt64(m[0]),
                Conversation = session.Conversation.Id,
                Participant = from,
                Timestamp = Apple(m[5]),
                Body = Str(m[4]) ?? "",
                Direction = mine ? "outgoing" : from == null ? "" : "incoming",
            };
            e.Custom.Add(new ChatCustom(PhoneText.AppField, "WhatsApp"));
            e.Custom.Add(new ChatCustom(PhoneText.TraceField, $"{name}, message {Convert.ToInt64(m[0])}"));
            // Media paths are relative to the WhatsApp folder that holds the database.
            if (m[7] is { } item && media.TryGetValue(Convert.ToInt64(item), out var file))
                Attach(x, e, find, file.Path, file.Title, "wa-a" + Convert.ToInt64(item));
            x.Chat.Events.Add(e);
        }
    }

    /// <summary>CallHistory.storedata: one call a row.</summary>
    private static void Calls(PhoneExtraction x, SqliteConnection c, string name)
    {
        foreach (var r in Rows(c, "SELECT Z_PK, ZADDRESS, ZDATE, ZDURATION, ZORIGINATED, ZANSWERED, ZCALLTYPE, ZSERVICE_PROVIDER FROM ZCALLRECORD ORDER BY ZDATE, Z_PK"))
        {
            bool outgoing = Num(r[4]) == 1, answered = Num(r[5]) == 1;
            // A missing provider or the telephony provider is shown as "Phone", FaceTime as
            // "FaceTime", and anything else as it stands.
            string app = Str(r[7]) switch { null or "com.apple.Telephony" => "Phone", "com.apple.FaceTime" => "FaceTime", var s => s };
            // An answered call is "Established". An unanswered call is "Unanswered" when the
            // holder placed it and "Missed" when it came in.
            x.Calls.Add(new PhoneCall("call-" + Convert.ToInt64(r[0]), Apple(r[2]), outgoing ? "Outgoing" : "Incoming",
                TimeSpan.FromSeconds(Num(r[3])), answered ? "Established" : outgoing ? "Unanswered" : "Missed",
                Num(r[6]) == 8, app, Person(x, Str(r[1]))!, false, $"{name}, call {Convert.ToInt64(r[0])}"));
        }
    }

    /// <summary>The holder as a person, and a name for each chat the phone didn't name.</summary>
    private static void Finish(PhoneExtraction x)
    {
        // The holder's name is the owner name, else the custodian suggested from the path, else
        // "Phone owner".
        ChatParticipant owner = x.Chat.AddPerson(OwnerId, x.OwnerName.Length > 0 ? x.OwnerName : x.SuggestedCustodian.Length > 0 ? x.SuggestedCustodian : "Phone owner");
        // The first account found in sms.db's account_login, if any, becomes the holder's account
        // unless one is already set.
        owner.AccountId ??= x.OwnerIds.FirstOrDefault();
        x.Chat.FillParticipants();
        foreach (ChatConversation c in x.Chat.Conversations)
        {
            // The holder is added to every conversation from every store.
            if (!c.Participants.Contains(OwnerId)) c.Participants.Add(OwnerId);
            // Chats that already have a name are left alone, and so is any chat whose id is
            // already in AutoNamed, since Add returns false for it.
            if (c.Name.Length > 0 || !x.AutoNamed.Add(c.Id)) continue;
            var others = c.Participants.Where(p => p != OwnerId).Select(p => x.Chat.Person(p)?.Name ?? p).ToList();
            // Names up to four people. With six others, for example, the name reads "A, B, C, D
            // and 2 more".
            c.Name = others.Count == 0 ? c.Platform + " (no one else named)"
                : string.Join(", ", others.Take(4)) + (others.Count > 4 ? $" and {others.Count - 4} more" : "");
        }
    }
}
