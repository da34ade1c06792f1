/*
 * Builds two fixed sets of sample phone evidence on disk, each from a single call that takes a
 * target folder and returns the path it created. Report writes one zip holding an XML report and
 * the binary files that its attachment, tagged-file and voicemail entries point to by relative
 * path. Databases writes a folder tree with SQLite stores for messages, a chat app and call
 * history, plus one attachment image. One message's text and instant appear in both outputs, so a
 * reader of both can pair them up. The rest are private builders for XML nodes, SQLite files, PNG
 * images and WAV tones.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;

namespace Studio.Formats.Chat.Phone;

/// <summary>Made-up phone files: Physical Analyzer report and iMessage databases.</summary>
public static class PhoneSample
{
    /// <summary>The examiner's side of every conversation in the sample.</summary>
    public const string OwnerNumber = "+1 202 555 0100";
    /// <summary>The second number the owner has used.</summary>
    public const string SecondOwnerNumber = "+1 202 555 0133";
    /// <summary>The one message present identically in the report and in a database copy, for the reconciliation demo.</summary>
    public const string SharedText = "Running ten minutes late.";

    /// <summary>The instant of the shared message.</summary>
    public static readonly DateTimeOffset SharedTime = new(2025, 3, 10, 9, 15, 0, TimeSpan.FromHours(-4));

    /// <summary>
    /// Every report element name is built as Ns plus a local name, so the whole tree shares this
    /// one namespace; attributes are added without it.
    /// </summary>
    private static XNamespace Ns => "http://pa.cellebrite.com/report/2.0";

    /// <summary>Writes a report.xml and every chat binary it references.</summary>
    public static string Report(string folder)
    {
        // CreateDirectory does nothing if the folder already exists, so calling Report twice into
        // the same folder works.
        Directory.CreateDirectory(folder);
        // The zip name is fixed, so each call replaces the archive left by the previous one in the
        // same folder.
        string path = Path.Combine(folder, "EVD0000001 Doe, Jane iPhone 12 MOB.zip");
        // The tree has three parts: extraction metadata, decodedData with one modelType group per
        // kind of record, and taggedFiles. Attachment paths and the taggedFiles Local Path are
        // relative to the Report/ folder inside the zip, matching the entry names written below.
        // Message m7 has a file_id instead of an extracted path, so it can only be found through
        // file f1. The report holds two records with the same sender, body and time but different
        // identifiers: m1 in chat1 and the standalone m40.
        var doc = new XElement(Ns + "project",
            new XAttribute("id", "sample"), new XAttribute("name", "Sample phone"), new XAttribute("reportVersion", "5.0"),
            new XElement(Ns + "metadata",
                new XAttribute("section", "Extraction Data"),
                Item("DeviceInfoSelectedDeviceName", "iPhone 12"),
                Item("DeviceInfoSelectedManufacturer", "Apple"),
                Item("Time zone settings (ID)", "America/New_York")),
            new XElement(Ns + "decodedData",
                Type("DeviceInfoEntry",
                    Model("DeviceInfoEntry", "d1", Field("EntryName", "MSISDN"), Field("EntryValue", OwnerNumber)),
                    Model("DeviceInfoEntry", "d2", Field("EntryName", "Owner Name"), Field("EntryValue", "Jane Doe"))),
                Type("Contact",
                    Contact("c1", "Ann Lee", "+1 (202) 555-0111"),
                    Contact("c2", "Bob Ray", "+1 202 555 0122"),
                    Contact("c3", "Cal Fox", "+44 7700 900123"),
                    Contact("c4", "Sam Roe", SecondOwnerNumber)),
                Type("Chat",
                    // A dual-number iMessage thread with native attachments, replies and a deleted line.
                    Model("Chat", "chat1",
                        Field("Source", "Native Messages"), Field("ChatType", "Unknown"),
                        Multi("Participants", Party("p1", "+12025550111", "Ann Lee"), Party("p2", OwnerNumber, "", owner: true)),
                        Multi("Messages",
                            Message("m1", "msg-0001", "Sms", At(2025, 3, 8, 23, 50), Party("p3", "+12025550111", "Ann Lee"), "Lunch tomorrow?"),
                            Message("m2", "msg-0002", "IMessage", At(2025, 3, 9, 0, 10), Party("p4", OwnerNumber, "", owner: true), "Sure, noon works. Here's the place.", folder: "Sent", attachments:
                                new[] { Attachment("a1", "photo.png", "image/png", "chats/Messages_sample/1/photo.png") }),
                            Message("m3", "msg-0003", "IMessage", At(2025, 3, 9, 0, 12), Party("p5", "+12025550111", "Ann Lee"), "See you there!",
                                attachments: new[] { Attachment("a2", "clip.mov", "video/quicktime", "chats/Messages_sample/1/clip.mov") }, replyTo: "msg-0002"),
                            Message("m4", "msg-0004", "IMessage", At(2025, 3, 9, 14, 0), Party("p6", "+12025550111", "Ann Lee"), "Never mind that last part.", deleted: true),
                            Message("m5", "msg-0005", "IMessage", At(2025, 3, 9, 14, 5), Party("p7", "+12025550111", "Ann Lee"), "Voice note",
                                attachments: new[] { Attachment("a3", "memo.wav", "audio/wav", "chats/Messages_sample/1/memo.wav") }),
                            Message("m6", "msg-0006", "IMessage", At(2025, 3, 9, 14, 6), Party("p8", "+12025550111", "Ann Lee"), "And the menu",
                                attachments: new[] { Attachment("a4", "menu.pdf", "application/pdf", "chats/Messages_sample/1/menu.pdf") }),
                            // The same image again, via an attachment link with no inline copy:
                            // it must resolve through taggedFiles by its hash.
                            Message("m7", "msg-0007", "IMessage", At(2025, 3, 9, 14, 7), Party("p9", "+12025550111", "Ann Lee"), "Same photo again",
                                attachments: new[] { new XElement(Ns + "model",
                                    new XAttribute("type", "Attachment"), new XAttribute("id", "a5"), new XAttribute("file_id", "f1"),
                                    Field("Filename", "photo2.png"), Field("ContentType", "image/png")) }))),
                    // A three-person native group, with one reply.
                    Model("Chat", "chat2",
                        Field("Source", "Native Messages"), Field("Name", "Lunch crew"),
                        Multi("Participants", Party("p10", "+12025550111", "Ann Lee"), Party("p11", "+12025550122", "Bob Ray"), Party("p12", OwnerNumber, "", owner: true)),
                        Multi("Messages",
                            Message("m10", "msg-0010", "IMessage", At(2025, 3, 11, 12, 0), Party("p13", "+12025550122", "Bob Ray"), "Who's in for Friday?"),
                            Message("m11", "msg-0011", "IMessage", At(2025, 3, 11, 12, 2), Party("p14", "+12025550111", "Ann Lee"), "Me!"),
                            Message("m12", "msg-0012", "IMessage", At(2025, 3, 11, 12, 3), Party("p15", OwnerNumber, "", owner: true), "Count me in.", folder: "Sent"))),
                    // A WhatsApp thread, with no reply links in the export.
                    Model("Chat", "chat3",
                        Field("Source", "WhatsApp"),
                        Multi("Participants", Party("p16", "447700900123@s.whatsapp.net", "Cal Fox"), Party("p17", OwnerNumber, "", owner: true)),
                        Multi("Messages",
                            Message("m20", "wa-0001", "AppMessage", At(2025, 3, 12, 8, 30), Party("p18", "447700900123@s.whatsapp.net", "Cal Fox"), "Morning! Call later?", source: "WhatsApp"),
                            Message("m21", "wa-0002", "AppMessage", At(2025, 3, 12, 8, 31), Party("p19", OwnerNumber, "", owner: true), "Yes, after 5.", folder: "Sent", source: "WhatsApp"))),
                    // A one-to-one thread: the second number of the pair.
                    Model("Chat", "chat4",
                        Field("Source", "Native Messages"),
                        Multi("Participants", Party("p20", "+12025550133", "Sam Roe"), Party("p21", OwnerNumber, "", owner: true)),
                        Multi("Messages",
                            Message("m30", "msg-0030", "IMessage", SharedTime, Party("p22", OwnerNumber, "", owner: true), SharedText, folder: "Sent")))),
                // One standalone SMS and one message from Recents.
                Type("InstantMessage",
                    Message("m40", "msg-0040", "Sms", At(2025, 3, 8, 23, 50), Party("p40", "+12025550111", "Ann Lee"), "Lunch tomorrow?", to: new[] { Party("p41", OwnerNumber, "", owner: true) }),
                    Model("InstantMessage", "m41",
                        Field("Identifier", "rec-0001"), Field("Source", "Recents"),
                        Time("TimeStamp", At(2025, 3, 10, 18, 0)),
                        Multi("To", Party("p42", "bob.ray@example.com", "Bob Ray")))),
                Type("Call", Model("Call", "call1",
                    Field("Direction", "Incoming"), Field("Status", "Established"), Field("Duration", "00:02:05"),
                    Field("VideoCall", "False"), Field("ServiceIdentifier", "com.apple.Telephony"),
                    Time("TimeStamp", At(2025, 3, 9, 13, 0)),
                    Multi("Parties", Party("p50", "+12025550111", "Ann Lee"), Party("p51", OwnerNumber, "", owner: true)))),
                Type("Voicemail", Model("Voicemail", "vm1",
                    Time("Timestamp", At(2025, 3, 13, 17, 45)), Field("Duration", "00:00:04"),
                    Single("From", Party("p60", "+12025550122", "Bob Ray")),
                    Field("voicemail_extracted_path", "voicemails/file_1/vm1.wav"))),
                Type("Email", Model("Email", "e1",
                    Field("Subject", "Friday lunch"), Field("Body", "Booked a table for four at noon."),
                    Field("Folder", "Inbox"), Time("TimeStamp", At(2025, 3, 11, 9, 0)),
                    Single("From", Party("p70", "bob.ray@example.com", "Bob Ray")),
                    Multi("To", Party("p71", "jane.doe@example.com", "Jane Doe")))),
                Type("Location", Model("Location", "l1", Field("Name", "Sample Park"), Time("TimeStamp", At(2025, 3, 11, 12, 30)))),
                Type("ActivitySensorData", Model("ActivitySensorData", "s1", Field("Value", "1")))),
            new XElement(Ns + "taggedFiles",
                new XElement(Ns + "file", new XAttribute("id", "f1"),
                    new XElement(Ns + "metadata", new XAttribute("section", "File"), Item("Local Path", "files/Image/photo2.png")))));

        // ZipArchiveMode.Create expects to make a new file, so any zip left from an earlier run is
        // deleted first.
        if (File.Exists(path)) { File.Delete(path); }
        // The archive is disposed when the method returns, after every Put call. Disposing it is
        // what writes the central directory and produces a readable zip.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // Put writes each entry in full and disposes its stream before the next CreateEntry.
        // Create mode allows only one entry stream to be open at a time.
        void Put(string name, byte[] bytes)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(bytes);
        }
        // The declaration is passed to XDocument, but XDocument.ToString leaves it out of its
        // output. The UTF-8 bytes are written without a byte-order mark.
        Put("Report/report.xml", Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), doc).ToString()));
        // The colour arguments only make the two PNGs look different. The inline photo and the
        // tagged-file photo2 are therefore different images, even though m7 calls its file the
        // same photo again.
        Put("Report/chats/Messages_sample/1/photo.png", Png(15, 82, 87));
        Put("Report/chats/Messages_sample/1/clip.mov", Encoding.ASCII.GetBytes("made-up video"));
        // Wav(1, 440) gives 8000 samples, which is 16000 data bytes of a 440 Hz tone. The
        // voicemail tone below lasts two seconds at 330 Hz.
        Put("Report/chats/Messages_sample/1/memo.wav", Wav(1, 440));
        Put("Report/files/Image/photo2.png", Png(224, 161, 0));
        Put("Report/voicemails/file_1/vm1.wav", Wav(2, 330));

        // The caller gets the zip path, not the folder.
        return path;
    }

    /// <summary>Writes an AFU carving folder: iOS Messages, WhatsApp and call stores, and an attachment.</summary>
    public static string Databases(string folder)
    {
        // Nanoseconds since the 2001 epoch. A UTC tick is 100 ns, so a one-second gap of
        // 10,000,000 ticks becomes 1,000,000,000. Using UtcTicks means the offset of the input
        // does not change the result.
        static long Ns2001(DateTimeOffset moment) => (moment.UtcTicks - new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero).UtcTicks) * 100;
        // Seconds since the same epoch, as a double, for the Core Data style REAL columns.
        static double Sec2001(DateTimeOffset occurred) => (occurred - new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;

        // A carving tree: the evidence folder, then the app folders below it.
        string root = Path.Combine(folder, "EVD0000002 Roe, Sam iPhone");
        // Every store sits under private/var/mobile, so the tree looks like a device file system
        // below the evidence folder returned at the end.
        string sms = Path.Combine(root, "private", "var", "mobile", "Library", "SMS");
        string whatsapp = Path.Combine(root, "private", "var", "mobile", "Containers", "Shared", "AppGroup", "group.net.whatsapp");
        string calls = Path.Combine(root, "private", "var", "mobile", "Library", "CallHistoryDB");
        // The attachment's real location is built to match the tail of attachment row 1's tilde
        // path, Library/SMS/Attachments/ab/12/A1B2C3/IMG_0002.png, taking tilde as the mobile
        // folder.
        string media = Path.Combine(sms, "Attachments", "ab", "12", "A1B2C3");
        // Creating media also creates its parents, but sms is listed as well so the loop does not
        // depend on that order.
        foreach (string dir in new[] { sms, whatsapp, calls, media }) { Directory.CreateDirectory(dir); }
        // Only this one attachment file is written, so attachment row 2's path leads to nothing on
        // disk.
        File.WriteAllBytes(Path.Combine(media, "IMG_0002.png"), Png(57, 128, 64));

        string smsDb = Path.Combine(sms, "sms.db");
        // The store is seen from the second device: handle 1 is the owner number without spaces.
        // Chat 1 links handle 1 to messages 1 and 2, and chat 2 links the email handle to messages
        // 3 and 4. account_login stores the second owner number with its spaces removed behind a
        // P: prefix. Doubling single quotes keeps the SQL literal valid if SharedText ever gains
        // an apostrophe. Message 1 has is_from_me 0 because, from this device, the report owner's
        // sent message arrives. Its date_read is one minute later, and message 2 replies to it
        // through thread_originator_guid S-1.
        Db(smsDb,
            "CREATE TABLE handle (ROWID INTEGER PRIMARY KEY, id TEXT, service TEXT)",
            "CREATE TABLE chat (ROWID INTEGER PRIMARY KEY, guid TEXT, chat_identifier TEXT, display_name TEXT, service_name TEXT, account_login TEXT)",
            "CREATE TABLE chat_handle_join (chat_id INTEGER, handle_id INTEGER)",
            "CREATE TABLE chat_message_join (chat_id INTEGER, message_id INTEGER)",
            "CREATE TABLE message (ROWID INTEGER PRIMARY KEY, guid TEXT, text TEXT, handle_id INTEGER, date INTEGER, is_from_me INTEGER, service TEXT, thread_originator_guid TEXT, date_read INTEGER, date_delivered INTEGER)",
            "CREATE TABLE attachment (ROWID INTEGER PRIMARY KEY, filename TEXT, transfer_name TEXT, mime_type TEXT)",
            "CREATE TABLE message_attachment_join (message_id INTEGER, attachment_id INTEGER)",
            "INSERT INTO handle VALUES (1, '+12025550100', 'iMessage'), (2, 'dee.poe@example.com', 'iMessage')",
            "INSERT INTO chat VALUES (1, 'iMessage;-;+12025550100', '+12025550100', '', 'iMessage', 'P:" + SecondOwnerNumber.Replace(" ", "") + "'), (2, 'iMessage;-;dee', 'dee.poe@example.com', '', 'iMessage', 'E:sam.roe@example.com')",
            "INSERT INTO chat_handle_join VALUES (1, 1), (2, 2)",
            // The shared message, exactly as the report holds it.
            $"INSERT INTO message VALUES (1, 'S-1', '{SharedText.Replace("'", "''")}', 1, {Ns2001(SharedTime)}, 0, 'iMessage', NULL, {Ns2001(SharedTime.AddMinutes(1))}, 0)",
            $"INSERT INTO message VALUES (2, 'S-2', 'No problem.', 1, {Ns2001(SharedTime.AddMinutes(2))}, 1, 'iMessage', 'S-1', 0, 0)",
            // A second thread, with an attachment, one of whose two files is gone.
            $"INSERT INTO message VALUES (3, 'S-3', 'Look at this', 2, {Ns2001(SharedTime.AddDays(1))}, 0, 'iMessage', NULL, 0, 0)",
            $"INSERT INTO message VALUES (4, 'S-4', 'Got it, thanks', 2, {Ns2001(SharedTime.AddDays(1).AddMinutes(3))}, 1, 'SMS', NULL, 0, 0)",
            "INSERT INTO chat_message_join VALUES (1, 1), (1, 2), (2, 3), (2, 4)",
            "INSERT INTO attachment VALUES (1, '~/Library/SMS/Attachments/ab/12/A1B2C3/IMG_0002.png', 'IMG_0002.png', 'image/png'), (2, '~/Library/SMS/Attachments/cd/34/D4E5F6/gone.jpg', 'gone.jpg', 'image/jpeg')",
            "INSERT INTO message_attachment_join VALUES (3, 1), (3, 2)");

        // One chat session with a single partner. The partner's message carries its sender id, and
        // the reply from me leaves ZFROMJID null. The group-member and media tables exist but get
        // no rows. REAL dates are formatted with the invariant culture so the decimal separator is
        // a dot. A comma would split the number into two SQL values and break the column count.
        Db(Path.Combine(whatsapp, "ChatStorage.sqlite"),
            "CREATE TABLE ZWACHATSESSION (Z_PK INTEGER PRIMARY KEY, ZCONTACTJID TEXT, ZPARTNERNAME TEXT, ZSESSIONTYPE INTEGER)",
            "CREATE TABLE ZWAGROUPMEMBER (Z_PK INTEGER PRIMARY KEY, ZMEMBERJID TEXT, ZCONTACTNAME TEXT, ZCHATSESSION INTEGER)",
            "CREATE TABLE ZWAMEDIAITEM (Z_PK INTEGER PRIMARY KEY, ZMEDIALOCALPATH TEXT, ZTITLE TEXT, ZFILESIZE INTEGER)",
            "CREATE TABLE ZWAMESSAGE (Z_PK INTEGER PRIMARY KEY, ZCHATSESSION INTEGER, ZISFROMME INTEGER, ZFROMJID TEXT, ZTEXT TEXT, ZMESSAGEDATE REAL, ZGROUPMEMBER INTEGER, ZMEDIAITEM INTEGER, ZSTANZAID TEXT)",
            "INSERT INTO ZWACHATSESSION VALUES (1, '447700900123@s.whatsapp.net', 'Cal Fox', 0)",
            "INSERT INTO ZWAMESSAGE VALUES (1, 1, 0, '447700900123@s.whatsapp.net', 'Are we still on for the call?', " + Sec2001(SharedTime.AddHours(3)).ToString(CultureInfo.InvariantCulture) + ", NULL, NULL, 'W-1')",
            "INSERT INTO ZWAMESSAGE VALUES (2, 1, 1, NULL, 'Yes', " + Sec2001(SharedTime.AddHours(3).AddMinutes(1)).ToString(CultureInfo.InvariantCulture) + ", NULL, NULL, 'W-2')");

        // One call record addressed to the report owner's number, thirty minutes after the shared
        // message, lasting 95 seconds.
        Db(Path.Combine(calls, "CallHistory.storedata"),
            "CREATE TABLE ZCALLRECORD (Z_PK INTEGER PRIMARY KEY, ZADDRESS TEXT, ZDATE REAL, ZDURATION REAL, ZORIGINATED INTEGER, ZANSWERED INTEGER, ZCALLTYPE INTEGER, ZSERVICE_PROVIDER TEXT)",
            "INSERT INTO ZCALLRECORD VALUES (1, '+12025550100', " + Sec2001(SharedTime.AddMinutes(30)).ToString(CultureInfo.InvariantCulture) + ", 95, 1, 1, 1, 'com.apple.Telephony')");

        // Pooled connections hold the file open, which later test runs would trip over.
        SqliteConnection.ClearAllPools();

        // Returns the evidence folder, the root of the carving tree, rather than any database
        // path.
        return root;
    }

    /// <summary>
    /// Picks the UTC offset from the local wall-clock time. Anything at or after the fixed
    /// switch-over instant gets -4 hours and anything earlier gets -5. The comparison uses a plain
    /// DateTime, so it compares local clock readings with no offset applied.
    /// </summary>
    private static DateTimeOffset At(int y, int mo, int d, int h, int mi) =>
        new(y, mo, d, h, mi, 0, new DateTime(y, mo, d, h, mi, 0) >= new DateTime(2025, 3, 9, 2, 0, 0)
            ? TimeSpan.FromHours(-4) : TimeSpan.FromHours(-5));

    /// <summary>
    /// The value goes in a CDATA section, so characters such as a comma or parentheses are stored
    /// as given.
    /// </summary>
    private static XElement Item(string name, string value) =>
        new(Ns + "item", new XAttribute("name", name), new XCData(value));

    /// <summary>
    /// Groups models under a modelType element. The params array lets callers pass any number of
    /// models, including none.
    /// </summary>
    private static XElement Type(string type, params object[] models) =>
        new(Ns + "modelType", new XAttribute("type", type), models);

    /// <summary>
    /// Each model starts out Intact with High confidence. Message can overwrite deleted_state
    /// afterwards.
    /// </summary>
    private static XElement Model(string type, string id, params object[] content) =>
        new(Ns + "model", new XAttribute("type", type), new XAttribute("id", id),
            new XAttribute("deleted_state", "Intact"), new XAttribute("decoding_confidence", "High"),
            content);

    /// <summary>
    /// Each field is typed String both on the field and on its value element, and the text is
    /// wrapped in CDATA.
    /// </summary>
    private static XElement Field(string name, string value) =>
        new(Ns + "field", new XAttribute("name", name), new XAttribute("type", "String"),
            new XElement(Ns + "value", new XAttribute("type", "String"), new XCData(value)));

    /// <summary>
    /// formattedTimestamp has whole seconds, and the element text adds milliseconds. Both carry the
    /// offset, so a 23:50 time before the switch reads 23:50:00.000-05:00 in the text.
    /// </summary>
    private static XElement Time(string name, DateTimeOffset t) =>
        new(Ns + "field", new XAttribute("name", name), new XAttribute("type", "TimeStamp"),
            new XElement(Ns + "value", new XAttribute("type", "TimeStamp"),
                new XAttribute("formattedTimestamp", t.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
                t.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture)));

    /// <summary>
    /// The field's type comes from its first model's type attribute. With no models it becomes an
    /// empty string rather than failing.
    /// </summary>
    private static XElement Multi(string name, params XElement[] models) =>
        new(Ns + "multiModelField", new XAttribute("name", name),
            new XAttribute("type", models.FirstOrDefault()?.Attribute("type")?.Value ?? ""), models);

    /// <summary>
    /// The null-forgiving access relies on the model having a type attribute, which every Model
    /// result has.
    /// </summary>
    private static XElement Single(string name, XElement model) =>
        new(Ns + "modelField", new XAttribute("name", name), new XAttribute("type", model.Attribute("type")!.Value), model);

    /// <summary>
    /// Party writes IsPhoneOwner as the strings True or False, not as a boolean.
    /// </summary>
    private static XElement Party(string id, string identifier, string name, bool owner = false) =>
        Model("Party", id, Field("Identifier", identifier), Field("Name", name), Field("IsPhoneOwner", owner ? "True" : "False"));

    /// <summary>
    /// The phone-number model id is the contact id plus n, so c1 gets c1n and ids stay unique
    /// across contacts.
    /// </summary>
    private static XElement Contact(string id, string name, string number) =>
        Model("Contact", id, Field("Name", name), Multi("Entries", Model("PhoneNumber", $"{id}n", Field("Value", number), Field("Category", "Mobile"))));

    private static XElement Attachment(string id, string name, string contentType, string path) =>
        Model("Attachment", id, Field("Filename", name), Field("ContentType", contentType), Field("attachment_extracted_path", path));

    /// <summary>
    /// Optional arguments default to an incoming, read, intact message from the native messages
    /// source. Folder Sent switches Status to Sent.
    /// </summary>
    private static XElement Message(string id, string identifier, string type, DateTimeOffset at, XElement from, string body, string folder = "Inbox", XElement[]? attachments = null, string? replyTo = null, bool deleted = false, string source = "Native Messages", XElement[]? to = null)
    {
        var item = Model("InstantMessage", id,
            Field("Identifier", identifier), Field("Source", source), Field("Type", type),
            Field("Folder", folder), Field("Status", folder == "Sent" ? "Sent" : "Read"),
            Time("TimeStamp", at), Single("From", from), Field("Body", body));
        // Children are appended in a fixed order: To, then Attachments, then MessageExtraData.
        if (to != null) { item.Add(Multi("To", to)); }

        if (attachments != null) { item.Add(Multi("Attachments", attachments)); }
        if (replyTo != null)
        {
            // OriginalMessageId holds the replied-to message's Identifier field, such as msg-0002,
            // not its model id m2. The extra-data model id is the message id plus r.
            item.Add(Multi("MessageExtraData", Model("ReplyMessageData", $"{id}r", Field("Label", "Default"), Field("OriginalMessageId", replyTo))));
        }

        // SetAttributeValue replaces the Intact value that Model set, rather than adding a second
        // attribute.
        if (deleted) { item.SetAttributeValue("deleted_state", "Deleted"); }
        return item;
    }

    private static void Db(string path, params string[] statements)
    {
        // Deleting the old file means the CREATE TABLE statements never run against an existing
        // schema.
        if (File.Exists(path)) { File.Delete(path); }
        // With pooling turned off, disposing the connection closes the file.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false };
        using var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        // Statements run in the given order on one connection, each as its own command, so the
        // tables must be created before the inserts that fill them. The first failing statement
        // throws, leaving a partly built file.
        foreach (string statement in statements)
        {
            using var command = connection.CreateCommand();
            command.CommandText = statement;
            command.ExecuteNonQuery();
        }
    }

    /// <summary>A 96 by 64 RGB image in one colour, with a white band across the middle.</summary>
    internal static byte[] Png(byte r, byte g, byte b)
    {
        // Each row starts with a filter-type byte, so stride is 1 + 96 * 3 = 289 bytes and raw
        // holds 64 * 289 = 18496 bytes. The filter bytes stay zero, which means no filtering.
        const int width = 96, height = 64, stride = 1 + width * 3;
        byte[] raw = new byte[height * stride];
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                // Rows 25 to 39 inclusive, 15 rows, are painted white. All other rows use the
                // given colour.
                bool band = y > 24 && y < 40;
                raw[row + 1 + x * 3] = band ? (byte)255 : r;
                raw[row + 2 + x * 3] = band ? (byte)255 : g;
                raw[row + 3 + x * 3] = band ? (byte)255 : b;
            }
        }

        using var png = new MemoryStream();
        // The fixed eight-byte PNG signature that every PNG file starts with.
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13];
        BigEndian(header, 0, width);
        BigEndian(header, 4, height);
        // Bit depth 8 with colour type 2 means 8-bit RGB. The remaining zero bytes select the
        // default compression and filter and no interlacing.
        header[8] = 8;
        header[9] = 2;
        Chunk(png, "IHDR", header);
        using (var packed = new MemoryStream())
        {
            // leaveOpen is true, so disposing the zlib stream flushes the compressed data but
            // leaves packed readable for ToArray.
            using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) { zlib.Write(raw); }
            Chunk(png, "IDAT", packed.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Writes the most significant byte first. For example, 96 becomes 0, 0, 0, 96.
    /// </summary>
    private static void BigEndian(byte[] buffer, int at, int value)
    {
        buffer[at] = (byte)(value >> 24);
        buffer[at + 1] = (byte)(value >> 16);
        buffer[at + 2] = (byte)(value >> 8);
        buffer[at + 3] = (byte)value;
    }

    /// <summary>
    /// The length counts only the data, while the CRC covers the four type bytes plus the data, as
    /// the PNG chunk layout requires. An empty IEND chunk is length 0, the type, then the CRC.
    /// </summary>
    private static void Chunk(Stream stream, string type, byte[] data)
    {
        var length = new byte[4];
        BigEndian(length, 0, data.Length);
        stream.Write(length);
        byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        stream.Write(body);
        var crc = new byte[4];
        // Casting the CRC to int keeps its bit pattern, and the byte shifts in BigEndian read it
        // back unchanged.
        BigEndian(crc, 0, (int)Crc(body));
        stream.Write(crc);
    }

    /// <summary>
    /// The bitwise form of the reflected CRC-32 that PNG uses. It starts from all ones, shifts
    /// right through the polynomial for each bit, and inverts at the end.
    /// </summary>
    private static uint Crc(byte[] data)
    {
        uint crc = uint.MaxValue;
        foreach (byte value in data)
        {
            crc ^= value;
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }
        return crc ^ uint.MaxValue;
    }

    /// <summary>A mono 16-bit sine tone at 8 kHz.</summary>
    internal static byte[] Wav(double seconds, double hz)
    {
        // Any fraction of a sample is dropped. For example, 0.5 seconds gives 4000 samples.
        int samples = (int)(8000 * seconds);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // The u8 literals are written as raw bytes. The string overload of BinaryWriter would add
        // a length prefix.
        writer.Write("RIFF"u8);
        // The RIFF size is the 36 header bytes after this field plus the data bytes. One second
        // gives 36 + 16000 = 16036.
        writer.Write(36 + samples * 2);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        // The format chunk is 16 bytes: PCM format 1, one channel, 8000 Hz, 16000 bytes per
        // second, 2-byte blocks and 16 bits per sample.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(8000);
        writer.Write(16000);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples * 2);
        for (int i = 0; i < samples; i++)
        {
            // An amplitude of 6000 stays well inside the short range, so the cast never wraps.
            writer.Write((short)(Math.Sin(2 * Math.PI * hz * i / 8000) * 6000));
        }
        // Flush pushes any buffered bytes into the stream before ToArray copies it.
        writer.Flush();
        return stream.ToArray();
    }
}
