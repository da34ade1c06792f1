/*
 * Turns an RSMF file into a ChatSet, along with its version and any MIME headers. Read first
 * checks for a zip signature. Otherwise Unwrap decodes the bytes as Latin-1, SplitPart separates
 * headers from body, and FindZip walks multipart boundaries until it finds a zip part, which it
 * turns back into bytes. The manifest inside the zip is then read in three passes: participants,
 * conversations, then events. Attachments and avatars are looked up by id in the same open
 * container and extracted while those passes run.
 */
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>Loads an RSMF container - a MIME message whose body part carries an <c>rsmf.zip</c>
/// holding <c>rsmf_manifest.json</c> with its participants, conversations and events.</summary>
public static partial class RsmfReader
{
    /// <summary>The parsed container: its version, the message headers and the chat.</summary>
    public sealed record RsmfFile(string Version, IReadOnlyDictionary<string, string> Headers, ChatSet Chat);

    /// <summary>Read an .eml (MIME, a .ceml, or a raw rsmf.zip) into a <see cref="ChatSet"/>.</summary>
    public static RsmfFile Read(string path, string? attachmentFolder)
    {
        // The whole file is read into memory, and an empty file is rejected before any format
        // check.
        var raw = File.ReadAllBytes(path);
        if (raw.Length == 0)
            throw new InvalidDataException(Path.GetFileName(path) + " is empty (0 bytes), so it has no messages to bring in.");
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        byte[]? zip;
        // A zip starts with the bytes 'P' 'K'; in that case there are no MIME headers, so headers
        // stays empty and the version can only come from the manifest.
        if (raw.Length > 1 && raw[0] == (byte)'P' && raw[1] == (byte)'K')
        {
            zip = raw;                                // a .ceml, or the zip itself
        }
        else
        {
            (var mimeHeaders, var mimeBody) = Unwrap(raw);
            foreach (var kv in mimeHeaders) headers[kv.Key] = kv.Value;
            // A null body means no zip-like part was found, or its base64 could not be decoded.
            zip = mimeBody ?? throw new InvalidDataException(Path.GetFileName(path) + " has no rsmf.zip attachment, so it isn't an RSMF file.");
        }
        using var stream = new MemoryStream(zip);
        // The container is disposed when Read returns, and the local Extract function uses it, so
        // every extraction happens inside the loops below.
        using var container = ChatSource.FromZip(stream);
        string? mf = container.Find("rsmf_manifest.json");
        // A missing manifest entry and JSON that is not an object both fail here.
        if ((mf != null ? container.ReadJson(mf) : null) is not JsonObject manifest)
            throw new InvalidDataException(Path.GetFileName(path) + " has no readable rsmf_manifest.json.");
        // Extracted files go to a subfolder named after the input file without its extension,
        // passed through ChatText.SafeName; with a null folder, Extract receives a null target.
        string? outFolder = attachmentFolder == null
            ? null : Path.Combine(attachmentFolder, ChatText.SafeName(Path.GetFileNameWithoutExtension(path)));

        var chat = new ChatSet();
        foreach (var node in ChatText.Items(manifest["participants"]))
        {
            string? pid = ChatText.Str(node!["id"]);
            // Participants with a missing or empty id are skipped entirely.
            if (pid == null || pid.Length == 0) continue;
            var p = chat.AddPerson(pid, ChatText.Str(node!["display"]), ChatText.Str(node!["email"]));
            p.AccountId = ChatText.Str(node!["account_id"]);
            p.AvatarPath = Extract(ChatText.Str(node!["avatar"]));
            p.Custom.AddRange(CustomOf(node!));
        }
        // The manifest-level collection id is copied as a custom field onto every conversation
        // that is kept.
        string? eventCollectionId = ChatText.Str(manifest["eventcollectionid"]);
        foreach (var node in ChatText.Items(manifest["conversations"]))
        {
            string? cid = ChatText.Str(node!["id"]);
            if (cid is null || cid.Length == 0) continue;
            var conv = new ChatConversation
            {
                Id = cid,
                Name = ChatText.Str(node!["display"]) ?? "",
                Platform = ChatText.Str(node!["platform"]) ?? "",
                Type = string.Equals(ChatText.Str(node!["type"]), "channel", StringComparison.OrdinalIgnoreCase)
                    ? ChatConversationType.Channel : ChatConversationType.Direct,
                Custodian = ChatText.Str(node!["custodian"]),
            };
            // Entries for which ChatText.Str gives null are dropped by OfType<string>().
            conv.Participants.AddRange(ChatText.Items(node!["participants"])
                .Select(ChatText.Str).OfType<string>());
            conv.Custom.AddRange(CustomOf(node!));
            if (eventCollectionId != null) conv.Custom.Add(new ChatCustom("eventcollectionid", eventCollectionId));
            chat.Conversations.Add(conv);
        }
        // Events that name no conversation fall back to the first conversation kept, or to "" if
        // there is none.
        string defaultConversation = chat.Conversations.FirstOrDefault()?.Id ?? "";
        foreach (var node in ChatText.Items(manifest["events"]))
        {
            var e = new ChatEvent
            {
                Id = ChatText.Str(node!["id"]),
                Type = (ChatText.Str(node!["type"]) ?? "message").ToLowerInvariant() switch
                {
                    "join" => ChatEventType.Join,
                    "leave" => ChatEventType.Leave,
                    "disclaimer" => ChatEventType.System,
                    _ => ChatEventType.Message,
                },
                Conversation = ChatText.Str(node!["conversation"]) ?? defaultConversation,
                Participant = ChatText.Str(node!["participant"]),
                Timestamp = ChatText.Time(ChatText.Str(node!["timestamp"])),
                Body = ChatText.Str(node!["body"]) ?? "",
                Parent = ChatText.Str(node!["parent"]),
                Deleted = ChatText.Bool(node!["deleted"]),
                HighImportance = string.Equals(ChatText.Str(node!["importance"]), "high", StringComparison.OrdinalIgnoreCase),
                Direction = ChatText.Str(node!["direction"]) ?? "",
            };
            foreach (var a in ChatText.Items(node!["attachments"]))
            {
                string? aid = ChatText.Str(a!["id"]);
                // Attachments without an id are skipped, the display name defaults to the id, and
                // Path stays null when the id is not found in the container.
                if (aid != null && aid.Length > 0)
                    e.Attachments.Add(new ChatAttachment(aid, ChatText.Str(a!["display"]) ?? aid, ChatText.Long(a!["size"])) { Path = Extract(aid) });
            }
            foreach (var r in ChatText.Items(node!["reactions"]))
            {
                var who = ChatText.Items(r!["participants"]).Select(ChatText.Str).OfType<string>().ToList();
                // The manifest count is used when it is positive; otherwise the number of listed
                // participants is used, with a minimum of 1. For example, count 0 with two names
                // gives 2, and count 0 with no names gives 1.
                int count = (int)ChatText.Long(r!["count"]);
                e.Reactions.Add(new ChatReaction(ChatText.Str(r!["value"]) ?? "",
                    count > 0 ? count : Math.Max(1, who.Count), who));
            }
            foreach (var edit in ChatText.Items(node!["edits"]))
                e.Edits.Add(new ChatEdit(ChatText.Str(edit!["participant"]) ?? "",
                    ChatText.Time(ChatText.Str(edit!["timestamp"])), ChatText.Str(edit!["previous"]), ChatText.Str(edit!["new"])));
            // A receipt without an action is recorded as "read".
            foreach (var rc in ChatText.Items(node!["read_receipts"]))
                e.ReadReceipts.Add(new ChatReceipt(ChatText.Str(rc!["participant"]) ?? "",
                    ChatText.Time(ChatText.Str(rc!["timestamp"])), ChatText.Str(rc!["action"]) ?? "read"));
            e.Custom.AddRange(CustomOf(node!));
            chat.Events.Add(e);
        }
        // Called only after every event has been added.
        chat.FillParticipants();
        // The manifest version wins; otherwise the X-RSMF-Version header is used, and "" when both
        // are absent, as for a raw zip with no version.
        return new RsmfFile(ChatText.Str(manifest["version"])
            ?? (headers.TryGetValue("X-RSMF-Version", out string? v) ? v : ""), headers, chat);

        // Custom entries with a missing or empty name are dropped, and a missing value becomes "".
        static IEnumerable<ChatCustom> CustomOf(JsonNode node) =>
            ChatText.Items(node["custom"])
                .Select(c => new ChatCustom(ChatText.Str(c!["name"]) ?? "", ChatText.Str(c!["value"]) ?? ""))
                .Where(c => c.Name.Length > 0);

        // An attachment part extracted by its attachment-id.
        string? Extract(string? id)
        {
            // Returns null for an empty id, or for an id with no matching entry in the container.
            if (string.IsNullOrEmpty(id)) return null;
            string? arc = container.Find(id);
            return arc == null ? null : container.Extract(arc, outFolder);
        }
    }

    /// <summary>The top-level part of a MIME message. A multipart needs boundary lines, so it is
    /// split on the text; a single part keeps its body as the original bytes (the nested zip part
    /// is Latin-1, which maps a byte to a char losslessly).</summary>
    internal static (Dictionary<string, string> Headers, byte[]? Body) Unwrap(byte[] eml)
    {
        (var headers, string body) = SplitPart(Encoding.Latin1.GetString(eml));
        byte[]? zip = FindZip(headers, body, 0);
        return (headers, zip);
    }

    /// <summary>The extractor works on bytes, and the zip was carried as Latin-1 text to keep it
    /// byte-exact - so it is read back the same way.</summary>
    private static byte[]? FindZip(Dictionary<string, string> headers, string body, int depth)
    {
        // Nesting more than five levels below the top part stops the search with null.
        if (depth > 5) return null;
        string type = headers.GetValueOrDefault("Content-Type") ?? "";
        if (type.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            var boundary = Boundary().Match(type);
            if (boundary != null && boundary.Success)
            {
                // Parts are split on "--" plus the boundary, and Skip(1) drops the preamble before
                // the first marker.
                string marker = "--" + boundary.Groups[1].Value;
                foreach (var part in body.Split(marker).Skip(1))
                {
                    if (part.StartsWith("--", StringComparison.Ordinal)) break;   // the closing boundary
                    (var partHeaders, string partBody) = SplitPart(part.TrimStart('\r', '\n'));
                    // Depth-first search: the first part in document order that yields a zip wins.
                    byte[]? found = FindZip(partHeaders, partBody, depth + 1);
                    if (found != null) return found;
                }
                // A multipart with a matched boundary returns here, so it is never treated as a
                // zip itself.
                return null;
            }
        }
        string disposition = headers.GetValueOrDefault("Content-Disposition") ?? "";
        // A part counts as a zip if its Content-Type mentions zip or its Content-Disposition
        // mentions ".zip".
        bool isZip = type.Contains("zip", StringComparison.OrdinalIgnoreCase)
            || disposition.Contains(".zip", StringComparison.OrdinalIgnoreCase)
            || type.Contains("rsmf.zip", StringComparison.OrdinalIgnoreCase);
        if (!isZip) return null;
        string transfer = (headers.GetValueOrDefault("Content-Transfer-Encoding") ?? "").Trim();
        if (transfer.Equals("base64", StringComparison.OrdinalIgnoreCase))
        {
            // All whitespace, including line breaks, is removed before decoding, and malformed
            // base64 gives null instead of an exception.
            string compact = new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray());
            try { return Convert.FromBase64String(compact); } catch (FormatException) { return null; }
        }
        // Other bodies are turned back into bytes with Latin-1, which reverses the Latin-1
        // decoding in Unwrap byte for byte.
        return Encoding.Latin1.GetBytes(body);
    }

    /// <summary>A part's headers and body, on the first blank line. Folded header lines are
    /// joined, with only the first occurrence of a name kept.</summary>
    private static (Dictionary<string, string> Headers, string Body) SplitPart(string text)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A CRLF blank line is looked for first, then an LF-only one; offset holds the length of
        // the separator that was found.
        int cut = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        int offset = 4;
        if (cut < 0)
        {
            cut = text.IndexOf("\n\n", StringComparison.Ordinal);
            offset = 2;
        }
        // Without a blank line, the part is treated as having no headers and an empty body.
        if (cut < 0) return (headers, "");
        string? name = null;
        foreach (string raw in text[..cut].Replace("\r\n", "\n").Split('\n'))
        {
            // A line starting with a space or tab continues the last header name seen, and is
            // joined to it with a single space.
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && name != null)
            {
                headers[name] = headers[name] + " " + raw.Trim();
                continue;
            }
            int colon = raw.IndexOf(':');
            // Lines with no colon, or with a colon in the first position, are ignored.
            if (colon <= 0) continue;
            name = raw[..colon].Trim();
            string value = raw[(colon + 1)..].Trim();
            if (!headers.ContainsKey(name)) headers[name] = value;
        }
        // The body starts right after the blank-line separator.
        return (headers, text[(cut + offset)..]);
    }

    /// <summary>
    /// Captures the boundary value, quoted or not, up to a quote or a semicolon; for example,
    /// boundary="abc"; x=1 yields abc.
    /// </summary>
    [GeneratedRegex("boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase)]
    private static partial Regex Boundary();
}
