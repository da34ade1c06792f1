using System.Buffers.Binary;
using System.Text;

using Studio.Formats.Natives;

namespace Studio.Processing.Unpack;

/// <summary>
/// Reads <c>.msg</c> Outlook messages. These are not MIME mail at all: they are Microsoft's
/// own property-store format, MAPI property tags over typed streams inside an OLE compound
/// file.
///
/// Strings are UTF-16 streams when present and otherwise byte streams in the code page
/// the message names (PidTagMessageCodepage, 0x3FFD), defaulting to windows-1252.
/// </summary>
public static class MsgMail
{
    // MAPI property tag = (id << 16) | type. Strings are either 31 (UTF-16 stream, name
    // suffix 001F) or 30 (code-page stream, suffix 001E); when both appear for one tag the
    // Unicode one is read. The boolean marks string properties; the others are read as
    // integers from the fixed-length table.
    private static readonly Dictionary<string, (int Tag, bool String)> MsgTags = new()
    {
        ["PidTagMessageClass"] = (0x001A, true),
        ["PidTagImportance"] = (0x0017, false),
        ["PidTagSensitivity"] = (0x0036, false),
        ["PidTagMessageFlags"] = (0x0E07, false),
        ["PidTagFlagStatus"] = (0x1090, false),
        ["PidTagInReplyToId"] = (0x1042, true),
        ["PidTagInternetReferences"] = (0x1039, true),
        ["PidTagSentRepresentingName"] = (0x0042, true),
        ["PidTagSenderName"] = (0x0C1A, true),
        ["PidTagDisplayName"] = (0x3001, true),
        ["PidTagGivenName"] = (0x3A06, true),
        ["PidTagSurname"] = (0x3A11, true),
        ["PidTagCompanyName"] = (0x3A16, true),
        ["PidTagTitle"] = (0x3A17, true),
        ["PidTagDepartmentName"] = (0x3A18, true),
        ["PidTagBusinessTelephoneNumber"] = (0x3A08, true),
        ["PidTagMobileTelephoneNumber"] = (0x3A1C, true),
        ["PidTagHomeTelephoneNumber"] = (0x3A09, true),
        ["PidTagHomeAddressStreet"] = (0x3A5D, true),
    };

    static MsgMail()
    {
        // Legacy Outlook carries windows-1252 and other ANSI code pages, which .NET Core
        // only offers through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static EmailData Read(byte[] data)
    {
        CompoundEntry root;
        try
        {
            root = new CompoundFile(data).Root;
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or
                                   ArgumentException or EndOfStreamException)
        {
            // Parse failures of the compound file are reported as a corrupt input rather than left
            // as raw exceptions.
            throw new ProcessingFailure(FailureKind.Corrupt,
                "the Outlook message couldn't be read", ex);
        }
        return Read(root, headerSize: 32);
    }

    /// <summary>One message storage. Nested messages are the same format at a shifted header.</summary>
    private static EmailData Read(CompoundEntry storage, int headerSize)
    {
        var p = new Props(storage, headerSize);
        // A missing, zero or negative PidTagMessageCodepage falls back to windows-1252.
        int cp = p.Int(0x3FFD) is int messageCodepage and > 0 ? messageCodepage : 1252;

        // Recipients: a sub-storage per person, carrying one row of the same property format.
        var recipients = storage.Children
            .Where(e => !e.IsStream && e.Name.StartsWith("__recip_version1.0_", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Name, StringComparer.Ordinal)
            .Select(e =>
            {
                var r = new Props(e, 8);
                string? name = r.Text(0x3001, cp);
                string? address = r.Text(0x39FE, cp) ?? r.Text(0x3003, cp);
                // Addresses without an '@' (X500 paths and the like) are discarded, so the display
                // name stands alone.
                if (address is not null && !address.Contains('@')) address = null;
                string? who = name is null ? address
                    : address is null || name.Contains(address, StringComparison.OrdinalIgnoreCase) ? name
                    : $"{name} <{address}>";
                // A recipient with no PidTagRecipientType (0x0C15) is treated as To (1).
                return (Type: r.Int(0x0C15) ?? 1, Who: who);
            })
            .Where(r => r.Who is not null)
            .ToList();
        string? Recipients(int type, int display)
        {
            // When no recipient rows of this type exist, the message's own display string for the
            // field is used instead.
            if (!recipients.Any(r => r.Type == type)) return p.Text(display, cp);
            return string.Join("; ", recipients.Where(r => r.Type == type).Select(r => r.Who));
        }

        // The sender's SMTP address comes from whichever property carries it; X500 paths
        // without an '@' are dropped. Display "Name <address>" when we have both halves,
        // the name alone when it already holds the address.
        string? sender = p.Text(0x0C1A, cp) ?? p.Text(0x0042, cp);
        string? senderAddress = p.Text(0x5D01, cp) ?? p.Text(0x0C1F, cp) ?? p.Text(0x65, cp);
        if (senderAddress is not null && !senderAddress.Contains('@')) senderAddress = null;
        string? from = sender is null ? senderAddress : senderAddress is null ? sender
            : sender.Contains(senderAddress, StringComparison.OrdinalIgnoreCase) ? sender
            : $"{sender} <{senderAddress}>";

        // The HTML body is binary and may be in the internet code page (0x3FDE), which takes
        // precedence over the message code page. Only when there is no binary form is a
        // string-typed 0x1013 tried.
        string? html = p.Binary(0x1013) is { Length: > 0 } htmlBytes
            ? Decode(htmlBytes, p.Int(0x3FDE) is int internetCodepage and > 0 ? internetCodepage : cp)
            : null;
        html ??= p.Text(0x1013, cp);
        // Body is never null: plain text first, otherwise text derived from the HTML, otherwise
        // empty.
        string body = p.Text(0x1000, cp) ?? (html is null ? "" : EmailReader.HtmlToText(html));
        var conversationIndex = p.Binary(0x0071);
        var email = new EmailData
        {
            From = from,
            To = Recipients(1, 0x0E04),
            Cc = Recipients(2, 0x0E03),
            Bcc = Recipients(3, 0x0E02),
            Subject = p.Text(0x0037, cp),
            Sent = p.Time(0x0039),
            Received = p.Time(0x0E06),
            MessageId = p.Text(0x1035, cp),
            ConversationIndex = conversationIndex is { Length: > 0 } ? Convert.ToBase64String(conversationIndex) : null,
            Conversation = p.Text(0x0070, cp),
            Body = body,
            Html = html,
        };

        // Outlook metadata beyond the classic mail fields, looked up by property name.
        OutlookItem.Read(name =>
        {
            if (!MsgTags.TryGetValue(name, out var t)) return null;
            return t.String ? p.Text(t.Tag, cp) : p.Int(t.Tag);
        }, email);

        int attachments = 0;
        foreach (var sub in storage.Children
            .Where(e => !e.IsStream && e.Name.StartsWith("__attach_version1.0_", StringComparison.OrdinalIgnoreCase))
            .OrderBy(e => e.Name, StringComparer.Ordinal))
        {
            attachments++;
            var a = new Props(sub, 8);
            // The numbering fallback uses the running count, so untitled attachments get stable
            // 1-based names in storage-name order.
            string title = a.Text(0x3707, cp) ?? a.Text(0x3704, cp) ?? a.Text(0x3001, cp) ?? $"Attachment {attachments}";
            int method = a.Int(0x3705) ?? 1;
            // An attachment counts as inline only when the HTML actually references its content id
            // through a "cid:" URL.
            bool inline = html is not null && a.Text(0x3712, cp) is { } cid && html.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase);
            try
            {
                // Method 5 is an embedded message. It is read recursively with the 24-byte header
                // and emitted as an .eml with the parsed mail attached.
                if (method == 5 && sub.Child("__substg1.0_3701000D") is { } nested)
                {
                    var inner = Read(nested, headerSize: 24);
                    email.Attachments.Add(new Unpacked(MimeMail.Safe(inner.Subject, $"Attached message {attachments}") + ".eml",
                        MimeMail.WriteEml(inner), "", null, false)
                    { Mail = inner });
                }
                else if (a.Binary(0x3701) is { } content)
                    email.Attachments.Add(new Unpacked(title, content, "", null, inline));
                else if (method is 2 or 3 or 4) email.Problems.Add((title, new(FailureKind.Unsupported,
                    "the attachment is a link to a file, not the file itself", null)));
                else email.Problems.Add((title, new(FailureKind.Unsupported, "the attachment has no content", null)));
            }
            catch (ProcessingFailure ex) { email.Problems.Add((title, ex)); }
        }
        return email;
    }

    private static string Decode(byte[] bytes, int codepage)
    {
        // Trailing NULs are trimmed after decoding because code-page streams may end with a
        // terminator.
        try { return Encoding.GetEncoding(codepage).GetString(bytes).TrimEnd('\0'); }
        // A stale or unknown code page number shouldn't cost the whole read.
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException)
        { return Encoding.Latin1.GetString(bytes).TrimEnd('\0'); }
    }

    /// <summary>
    /// The two property views of a message: the fixed-length table that lives in
    /// __properties_version1.0, and the variable-length values, which a stream stores
    /// under their own name. Variable-length lookups read the stream.
    /// </summary>
    private sealed class Props
    {
        private readonly CompoundEntry _storage;
        private readonly Dictionary<int, (int Type, byte[] Value)> _fixed = new();

        public Props(CompoundEntry storage, int headerSize)
        {
            _storage = storage;
            byte[] table = storage.Child("__properties_version1.0")?.Read() ?? [];
            // The header before the first row differs by storage: the top-level message uses 32
            // bytes, an embedded message 24, and recipient and attachment storages 8. A table
            // shorter than one row after the header yields no fixed properties.
            for (int o = headerSize; o + 16 <= table.Length; o += 16)
            {
                uint tag = BinaryPrimitives.ReadUInt32LittleEndian(table.AsSpan(o));
                // Each fixed row is 16 bytes: a 4-byte tag, 4 bytes of flags, then an 8-byte
                // value. Only the id half of the tag keys the map, so a later row with the same id
                // overwrites an earlier one.
                _fixed[(int)(tag >> 16)] = ((int)(tag & 0xFFFF), table.AsSpan(o + 8, 8).ToArray());
            }
        }

        /// <summary>
        /// Stream names are the id and type as four uppercase hex digits each, e.g. id 0x0037 with
        /// type 0x001F gives __substg1.0_0037001F.
        /// </summary>
        private byte[]? Stream(int id, int type) => _storage.Child($"__substg1.0_{id:X4}{type:X4}")?.Read();

        public string? Text(int id, int codepage)
        {
            // The UTF-16 stream wins over the code-page stream. Trailing NULs are stripped because
            // string streams often carry a terminator.
            string? text = Stream(id, 0x001F) is { } wide ? Encoding.Unicode.GetString(wide)
                : Stream(id, 0x001E) is { } narrow ? MsgMail.Decode(narrow, codepage)
                : null;
            text = text?.TrimEnd('\0').Trim();
            // Whitespace-only or empty strings collapse to null so the callers' ?? fallbacks move
            // on to the next property.
            return text is { Length: > 0 } ? text : null;
        }

        public byte[]? Binary(int id) => Stream(id, 0x0102);
        /// <summary>
        /// Only type 3 (32-bit integer) rows count. Any other type under the same id reads as
        /// absent, not as a reinterpreted value.
        /// </summary>
        public int? Int(int id) => _fixed.TryGetValue(id, out var p) && p.Type == 3 ? BinaryPrimitives.ReadInt32LittleEndian(p.Value) : null;

        /// <summary>DateTime.FromFileTimeUtc throws on values an odd clock can still hand over.</summary>
        public DateTimeOffset? Time(int id)
        {
            if (!_fixed.TryGetValue(id, out var p) || p.Type != 0x0040) return null;
            long ticks = BinaryPrimitives.ReadInt64LittleEndian(p.Value);
            // Zero or negative FILETIME values mean "not set" and give null instead of 1601-01-01.
            try { return ticks <= 0 ? null : new DateTimeOffset(DateTime.FromFileTimeUtc(ticks)); }
            catch (ArgumentOutOfRangeException) { return null; }
        }
    }
}
