/*
 * Builds a single .rsmf file for one conversation slice. Write first calls Zip, which copies the
 * attachment and avatar files into an in-memory archive, writes a JSON manifest of participants,
 * the conversation and its events, and reports back the attachment count and participant ids.
 * Write uses those results in the X-RSMF headers, then emits a two-part MIME message: a base64
 * plain-text transcript and the base64 zip. Header, Base64Lines and Iso format the header values,
 * the base64 bodies and the timestamps.
 */
namespace Studio.Formats.Chat;

using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Studio.Core.Chat;

/// <summary>Short-message <c>.rsmf</c> file for one conversation slice: a MIME multipart
/// message carrying a plain-text transcript and the manifest zip base64-encoded as an
/// attachment.</summary>
public static class RsmfWriter
{
    /// <summary>
    /// Written both as the X-RSMF-Version header and as the manifest's "version" field, so the two
    /// always agree.
    /// </summary>
    public const string Version = "2.0.0";

    public static void Write(ChatSet set, ChatSlice slice, string path, ChatWriteOptions options)
    {
        // Zip must run before any header is written, because the participant and attachment-count
        // headers depend on its out values.
        var zip = Zip(set, slice, out var attachments, out var people);
        // Custodian precedence: the explicit option when non-empty, else the name of the
        // conversation's custodian person, else empty, in which case the header is omitted.
        string custodian = options.Custodian.Length > 0 ? options.Custodian : set.Person(slice.Conversation.Custodian)?.Name ?? "";
        string collection = slice.Conversation.Custom.FirstOrDefault(c => c.Name == "eventcollectionid")?.Value
                            ?? slice.Conversation.Id;
        string text = ChatTranscript.Text(set, slice, options.TimeZone);

        var sb = new StringBuilder();
        // Empty or null values skip the header entirely. So a slice without Begin gets no
        // BeginDate, because Iso returns "" for null.
        void Head(string name, string value) { if (!string.IsNullOrEmpty(value)) sb.Append(name).Append(": ").Append(Header(value)).Append("\r\n"); }
        Head("X-RSMF-Version", Version);
        Head("X-RSMF-Generator", options.Generator);
        Head("X-RSMF-BeginDate", Iso(slice.Begin));
        Head("X-RSMF-EndDate", Iso(slice.End));
        Head("X-RSMF-EventCount", slice.Events.Count.ToString(CultureInfo.InvariantCulture));
        Head("X-RSMF-Application", slice.Conversation.Platform);
        Head("X-RSMF-Custodian", custodian);
        Head("X-RSMF-Participants", string.Join(", ", people.Select(p => set.Person(p)?.Name ?? p)));
        Head("X-RSMF-AttachmentCount", attachments.ToString(CultureInfo.InvariantCulture));
        Head("X-RSMF-EventCollectionID", collection);
        Head("MIME-Version", "1.0");
        // With Parts 3 and Part 2, the subject becomes "Name (part 2 of 3)"; a single-part slice
        // gets no suffix.
        Head("Subject", slice.Conversation.Name + (slice.Parts > 1 ? $" (part {slice.Part} of {slice.Parts})" : ""));
        if (slice.Begin is { } bd) Head("Date", bd.ToString("r", CultureInfo.InvariantCulture)); // RFC 1123
        Head("Content-Type", $"multipart/mixed; boundary=\"{Boundary}\"");
        // The blank line ends the header block; MIME parts follow.
        sb.Append("\r\n");

        sb.Append("--").Append(Boundary).Append("\r\n");
        sb.Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n");
        sb.Append(Base64Lines(Encoding.UTF8.GetBytes(text)));
        sb.Append("--").Append(Boundary).Append("\r\n");
        sb.Append("Content-Type: application/zip; name=\"" + RsmfMetadata + "\"\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"" + RsmfMetadata + "\"\r\n\r\n");
        sb.Append(Base64Lines(zip));
        // The trailing "--" after the boundary marks the end of the multipart body.
        sb.Append("--").Append(Boundary).Append("--\r\n");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // UTF8Encoding(false) writes no byte-order mark, so the file starts directly with the
        // first header.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>The zip member's name inside the MIME part.</summary>
    private const string RsmfMetadata = "rsmf.zip";
    /// <summary>The MIME multipart boundary.</summary>
    private const string Boundary = "_RSMF_Boundary_Delimiter_";

    /// <summary>The metadata zip member: <c>rsmf_manifest.json</c> plus the attachment
    /// files, unprefixed.</summary>
    internal static byte[] Zip(ChatSet set, ChatSlice slice, out int attachmentCount, out IReadOnlyList<string> people)
    {
        using var stream = new MemoryStream();
        // Zip entry times cannot go before 1980, so an earlier or missing Begin falls back to
        // 1980-01-01 UTC. The UTC clock time is re-wrapped with a zero offset.
        var stamp = slice.Begin?.ToUniversalTime() is { Year: >= 1980 } b ? new DateTimeOffset(b.DateTime, TimeSpan.Zero) : new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // Seeded with the manifest name so no attachment can claim it. The comparison ignores
        // case, so "A.png" and "a.png" collide.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "rsmf_manifest.json" };
        int attachments = 0;
        // leaveOpen keeps the MemoryStream alive after the archive is disposed. The archive must
        // be disposed, which writes its directory, before ToArray at the end.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Copies one file into the archive and returns its entry name. It returns null when
            // the path is null or the file does not exist, so callers drop that avatar or
            // attachment.
            string? Add(string? path, string wanted)
            {
                if (path is null || !File.Exists(path)) return null;
                string name = ChatText.SafeName(wanted);
                var stem = Path.GetFileNameWithoutExtension(name);
                var ext = Path.GetExtension(name);
                // On a clash it tries numbered names in turn: a second "photo.jpg" becomes
                // "photo_2.jpg", or "photo_3.jpg" if that is also taken.
                for (int n = 2; !names.Add(name); n++) name = $"{stem}_{n}{ext}";
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                entry.LastWriteTime = stamp;
                using (var target = entry.Open()) using (var source = File.OpenRead(path)) source.CopyTo(target);
                return name;
            }

            // Collects everyone who appears anywhere in the slice, plus the conversation's
            // participants and custodian. Empty and null ids are removed, and duplicates are kept
            // once in first-seen order.
            people = slice.Events.Select(e => e.Participant)
                .Concat(slice.Events.SelectMany(e => e.Reactions).SelectMany(r => r.Participants))
                .Concat(slice.Events.SelectMany(e => e.Edits).Select(x => x.Participant))
                .Concat(slice.Events.SelectMany(e => e.ReadReceipts).Select(r => r.Participant))
                .Concat(slice.Conversation.Participants).Append(slice.Conversation.Custodian)
                .OfType<string>().Where(s => s.Length > 0).Distinct().ToList();

            var ps = new JsonArray();
            foreach (var p in people)
            {
                var x = set.Person(p);
                var o = new JsonObject { ["id"] = p, ["display"] = x?.Name ?? p };
                if (x?.Email is { } em) o["email"] = em;
                if (x?.AccountId is { } acc) o["account_id"] = acc;
                // The avatar entry is named after the participant id plus the source file's
                // extension, and is run through the same clash handling.
                if (Add(x?.AvatarPath, "avatar_" + p + Path.GetExtension(x?.AvatarPath ?? "")) is { } av) o["avatar"] = av;
                if (x is { Custom.Count: >0 }) o["custom"] = Custom(x.Custom);
                ps.Add(o);
            }

            var c = slice.Conversation;
            var co = new JsonObject
            {
                ["id"] = c.Id, ["display"] = c.Name,
                ["platform"] = c.Platform.Length > 0 ? c.Platform : "Chat",
                ["type"] = c.Type == ChatConversationType.Channel ? "channel" : "direct",
                ["participants"] = new JsonArray(c.Participants.Where(people.Contains).Select(p => (JsonNode)p).ToArray()),
            };
            // The custodian is recorded only when it is also listed as a participant.
            if (c.Custodian is { Length: >0 } cu && c.Participants.Contains(cu)) co["custodian"] = cu;
            if (c.Custom.Count > 0) co["custom"] = Custom(c.Custom);

            // A parent reference is kept only when the parent event lies in this same slice, so
            // the manifest never points at an event it lacks.
            var ids = slice.Events.Select(e => e.Id).OfType<string>().ToHashSet();
            var evs = new JsonArray();
            foreach (var e in slice.Events)
            {
                var o = new JsonObject();
                if (e.Id is { } id) o["id"] = id;
                // System events are written as "disclaimer"; every type other than Join, Leave and
                // System is written as "message".
                o["type"] = e.Type switch
                    { ChatEventType.Join => "join", ChatEventType.Leave => "leave", ChatEventType.System => "disclaimer", _ => "message" };
                if (e.Parent is { } pa && ids.Contains(pa)) o["parent"] = pa;
                o["body"] = e.Body;
                if (e.Participant is { } pr) o["participant"] = pr;
                if (e.Timestamp is { } ts) o["timestamp"] = Iso(ts);
                o["conversation"] = c.Id;
                if (e.Deleted) o["deleted"] = true;
                if (e.HighImportance) o["importance"] = "high";
                // Other direction values are dropped rather than passed through.
                if (e.Direction is "incoming" or "outgoing") o["direction"] = e.Direction;
                if (e.Attachments.Count > 0)
                {
                    var att = new JsonArray();
                    foreach (var a in e.Attachments)
                        if (Add(a.Path, a.Display.Length > 0 ? a.Display : a.Id) is { } name)
                        {
                            attachments++;
                            // Only files actually copied are counted and listed. The size is read
                            // from the source file on disk.
                            att.Add(new JsonObject { ["id"] = name, ["display"] = a.Display.Length > 0 ? a.Display : name, ["size"] = new FileInfo(a.Path!).Length });
                        }
                    if (att.Count > 0) o["attachments"] = att;
                }
                // Reaction values longer than 30 characters are cut to their first 30.
                if (e.Reactions.Count > 0) o["reactions"] = new JsonArray(e.Reactions.Select(r => (JsonNode)new JsonObject
                    { ["value"] = r.Value.Length > 30 ? r.Value[..30] : r.Value, ["count"] = r.Count, ["participants"] = new JsonArray(r.Participants.Select(p => (JsonNode)p).ToArray()) }).ToArray());
                if (e.Edits.Count > 0) o["edits"] = new JsonArray(e.Edits.Select(x =>
                {
                    var eo = new JsonObject { ["participant"] = x.Participant };
                    if (x.Timestamp is { } t) eo["timestamp"] = Iso(t);
                    if (x.Previous is not null) eo["previous"] = x.Previous;
                    if (x.New is not null) eo["new"] = x.New;
                    return (JsonNode)eo;
                }).ToArray());
                if (e.ReadReceipts.Count > 0) o["read_receipts"] = new JsonArray(e.ReadReceipts.Select(r =>
                {
                    // Any action other than "delivered" is recorded as "read".
                    var ro = new JsonObject { ["participant"] = r.Participant, ["action"] = r.Action == "delivered" ? "delivered" : "read" };
                    if (r.Timestamp is { } t) ro["timestamp"] = Iso(t);
                    return (JsonNode)ro;
                }).ToArray());
                if (e.Custom.Count > 0) o["custom"] = Custom(e.Custom);
                evs.Add(o);
            }

            var manifest = new JsonObject { ["version"] = Version };
            // Matches the X-RSMF-EventCollectionID header: the custom "eventcollectionid" value if
            // present, else the conversation id.
            manifest["eventcollectionid"] = c.Custom.FirstOrDefault(x => x.Name == "eventcollectionid")?.Value ?? c.Id;
            manifest["participants"] = ps;
            manifest["conversations"] = new JsonArray(co);
            manifest["events"] = evs;
            var member = zip.CreateEntry("rsmf_manifest.json", CompressionLevel.Optimal);
            member.LastWriteTime = stamp;
            // Declared after the archive, so it is disposed first, flushing the manifest before
            // the archive closes.
            using var mw = new StreamWriter(member.Open(), new UTF8Encoding(false));
            mw.Write(manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        }
        attachmentCount = attachments;
        return stream.ToArray();
    }

    /// <summary>
    /// eventcollectionid and folder are left out of custom lists; eventcollectionid already has its
    /// own manifest field.
    /// </summary>
    private static JsonArray Custom(IEnumerable<ChatCustom> custom) => new(custom.Where(x => x.Name is not ("eventcollectionid" or "folder")).Select(x => (JsonNode)new JsonObject
        { ["name"] = x.Name, ["value"] = x.Value }).ToArray());

    /// <summary>
    /// Always UTC with a literal Z, in invariant culture. Null yields "", which Write treats as "no
    /// header".
    /// </summary>
    internal static string Iso(DateTimeOffset? t) => t is { } v ? v.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "";

    /// <summary>A header value, line breaks turned to spaces and RFC 2047-encoded when it
    /// holds anything but printable ASCII.</summary>
    internal static string Header(string value)
    {
        // Line breaks are replaced before the check, so a CR or LF alone never forces encoding and
        // never splits the header.
        value = value.Replace("\r", " ").Replace("\n", " ");
        // Any character outside 0x20–0x7E, such as "é", makes the whole value one UTF-8 base64
        // encoded-word.
        return value.All(c => c is >= ' ' and <= '~') ? value : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(value)) + "?=";
    }

    /// <summary>RFC 2045's 76-characters-per-line encoding.</summary>
    internal static string Base64Lines(byte[] data)
    {
        string all = Convert.ToBase64String(data);
        // The capacity allows two CRLF characters per full 76-character line, plus slack for the
        // last line.
        var sb = new StringBuilder(all.Length + all.Length / 76 * 2 + 4);
        // A 200-character string yields lines of 76, 76 and 48, each followed by CRLF. Empty data
        // yields an empty string.
        for (int i = 0; i < all.Length; i += 76) sb.Append(all, i, Math.Min(76, all.Length - i)).Append("\r\n");
        return sb.ToString();
    }
}
