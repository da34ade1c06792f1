using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Formats.Natives;

/// <summary>Everything in the document's text layer for the matter page.
/// A ".msg" is an OLE compound file with UTF-16 substorages; a ".eml"
/// is MIME text, with quoted-printable or base64 parts. Inline images
/// are embedded right where the HTML references them, so the page looks
/// the way the message did.</summary>
public static partial class EmailReader
{
    static EmailReader()
    {
        // Messages are often in legacy code pages (Windows-1252
        // etc.), and .NET Core ships none of those without this line.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    private static readonly string[] Months =
    {"jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"};

    // --- Outlook ------------------------------------------------------

    public static EmailContent ReadMsg(string path) => ReadMsg(File.ReadAllBytes(path));

    public static EmailContent ReadMsg(byte[] data)
    {
        CompoundEntry root = new CompoundFile(data).Root;
        MsgProperties top = new(root);
        // Code page 1252 is the fallback when no positive code page is stored.
        int codepage = top.Int(0x3FFD) is >0 and var cp ? cp : 1252;

        // Recipients, in the order Outlook addressed them. The display
        // string of each row is how Outlook renders the person.
        List<(int Type, string? Value)> recipients = root.Children
            .Where(c => !c.IsStream && c.Name.StartsWith("__recip_version1.0_", StringComparison.OrdinalIgnoreCase))
            // Transport and display addresses, combined when a display name
            // differs from the address - how Outlook itself renders a person.
            .Select(r => { MsgProperties p = new(r, 8); string? d = p.String(0x3001, codepage);
                string? a0 = p.String(0x39FE, codepage) ?? p.String(0x3003, codepage);
                if (a0 != null && !a0.Contains('@')) a0 = null;
                // The address is appended only when the display string does not already contain
                // it. A value without '@' is not treated as an address at all.
                string? line = d == null ? a0 : a0 == null || d.Contains(a0, StringComparison.OrdinalIgnoreCase) ? d : $"{d} <{a0}>";
                return (p.Int(0x0C15) ?? 1, line); })
            .Where(r => r.line != null).ToList();
        string? fromDisplay = top.String(0x0C1A, codepage) ?? top.String(0x0042, codepage);
        string? fromAddress = top.String(0x5D01, codepage) ?? top.String(0x0C1F, codepage) ?? top.String(0x0065, codepage);
        if (fromAddress != null && !fromAddress.Contains('@')) fromAddress = null;
        string? from = fromDisplay == null ? fromAddress
            : fromAddress == null || fromDisplay.Contains(fromAddress, StringComparison.OrdinalIgnoreCase) ? fromDisplay
            : $"{fromDisplay} <{fromAddress}>";

        // The HTML body is stored as bytes in the message's internet code
        // page (0x3FDE), falling back to the message's own code page; when
        // there is no binary stream, it may be stored as a string.
        string? html = null;
        byte[]? htmlBytes = top.Binary(0x1013);
        if (htmlBytes is {Length: >0})
        {
            // The HTML code page falls back to the message code page when the stored value is
            // missing or not positive.
            int htmlCodepage = top.Int(0x3FDE) is >0 and var hc ? hc : codepage;
            html = Decode(htmlBytes, htmlCodepage);
        }
        html ??= top.String(0x1013, codepage);

        List<string> attachments = new();
        foreach (CompoundEntry a in root.Children.Where(c => !c.IsStream
            && c.Name.StartsWith("__attach_version1.0_", StringComparison.OrdinalIgnoreCase)))
        {
            MsgProperties attachment = new(a, 8);
            string name = attachment.String(0x3707, codepage)
                ?? attachment.String(0x3704, codepage)
                ?? attachment.String(0x3001, codepage) ?? "(attachment)";

            // An attachment whose content id is referenced in the HTML, and whose data is under
            // 8,000,000 bytes, is inlined as a data: URI and left out of the attachment list.
            // Other attachments are listed by name.
            if (html != null && attachment.String(0x3712, codepage) is string cid
                && html.Contains("cid:" + cid, StringComparison.OrdinalIgnoreCase)
                && attachment.Binary(0x3701) is {Length: >0 and <8_000_000} image)
            {
                // When no MIME type is stored, it is guessed from the extension, and anything
                // unrecognised is assumed to be JPEG.
                string mime = attachment.String(0x370E, codepage) ?? Path.GetExtension(name).ToLowerInvariant() switch
                {
                    ".png" => "image/png", ".gif" => "image/gif", ".bmp" => "image/bmp", _ => "image/jpeg"
                };
                if (mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                {
                    html = Regex.Replace(html, "cid:" + Regex.Escape(cid),
                        $"data:{mime};base64,{Convert.ToBase64String(image)}", RegexOptions.IgnoreCase);
                    continue;
                }
            }
            attachments.Add(name);
        }

        // PidTagSubject.
        string? straightSubject = top.String(55, codepage);
        return new(straightSubject, from, Recipients(1, 0x0E04), Recipients(2, 0x0E03),
            Recipients(3, 0x0E02), top.Time(0x0039) ?? top.Time(0x0E06), top.String(0x1000, codepage),
            html, attachments);

        // Everyone addressed with one recipient type, or the message's own
        // display string when no recipient row has that type.
        string? Recipients(int type, int displayProp) => recipients.Any(r => r.Type == type)
            ? string.Join("; ", recipients.Where(r => r.Type == type).Select(r => r.Value))
            : top.String(displayProp, codepage);
    }

    // --- Internet -----------------------------------------------------

    public static EmailContent ReadEml(string path) => ReadEml(File.ReadAllBytes(path));

    public static EmailContent ReadEml(byte[] data)
    {
        // Latin-1 maps every byte to one char, so this string round-trips to the original bytes.
        // Each part is decoded in its own charset only later, in Decode.
        var (headers, body) = SplitHeaders(Encoding.Latin1.GetString(data));
        List<(string Type, string Text)> parts = new();
        List<string> attachments = new();
        ReadPart(headers, body, parts, attachments, 0);

        DateTime? date = null;
        // A trailing comment in parentheses, such as "(UTC)", is removed before parsing.
        if (Header(headers, "Date") is string d
            && DateTimeOffset.TryParse(Regex.Replace(d, @"\s*\(.*\)\s*$", ""), out DateTimeOffset dt))
            date = dt.LocalDateTime;

        return new(
            Words(Header(headers, "Subject")),
            Words(Header(headers, "From")), Words(Header(headers, "To")),
            Words(Header(headers, "Cc")), Words(Header(headers, "Bcc")), date,
            parts.FirstOrDefault(p => p.Type == "text/plain").Text,
            parts.FirstOrDefault(p => p.Type == "text/html").Text, attachments);
    }

    private static void ReadPart(List<(string, string)> headers, string body,
        List<(string Type, string Text)> parts, List<string> attachments, int depth)
    {
        string contentType = Header(headers, "Content-Type") ?? "text/plain";
        string type = contentType.Split(';')[0].Trim().ToLowerInvariant();
        string disposition = Header(headers, "Content-Disposition") ?? "";

        // Content-Type carries the name as `name="x.pdf"`; Content-Disposition
        // carries it as `filename=...`, possibly in the RFC 2231 form
        // (`filename*=UTF-8''x.pdf`). The same function reads both.
        string? fileName = Parameter(disposition, "filename") ?? Parameter(contentType, "name");

        // The depth limit of 20 bounds recursion on deeply nested or self-similar multipart input.
        // Beyond that depth the part is handled like a leaf.
        if (type.StartsWith("multipart/", StringComparison.Ordinal)
            && Parameter(contentType, "boundary") is string boundary && depth < 20)
        {
            // Text before the first delimiter is the preamble and is skipped by [1..]. A part that
            // starts with "--" directly after the boundary is the closing delimiter, so the loop
            // stops there.
            foreach (string part in body.Split("--" + boundary)[1..])
            {
                if (part.StartsWith("--", StringComparison.Ordinal)) break;   // the closing delimiter

                var (childHeaders, childBody) = SplitHeaders(part.TrimStart('\r', '\n'));
                ReadPart(childHeaders, childBody, parts, attachments, depth + 1);
            }
            return;
        }

        // A part with a file name, or one marked as an attachment, is listed and never read as a
        // body. That check runs before the text/plain and text/html test below. A nested message
        // is listed only below the top level.
        if (fileName != null || disposition.StartsWith("attachment", StringComparison.OrdinalIgnoreCase)
            || type == "message/rfc822" && depth > 0)
        {
            attachments.Add(Words(fileName) ?? "(attachment)");
            return;
        }

        // Only the first text/plain part and the first text/html part are kept, in document order.
        // Later alternatives of the same type are ignored.
        if (type is not ("text/plain" or "text/html") || parts.Any(p => p.Type == type)) return;

        byte[] content = (Header(headers, "Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant() switch
        {
            "base64" => FromBase64(body), "quoted-printable" => FromQuotedPrintable(body),
            _ => body.Select(c => (byte)c).ToArray()
        };
        parts.Add((type, Decode(content, Parameter(contentType, "charset") ?? "us-ascii")));
    }

    private static (List<(string, string)> Headers, string Body) SplitHeaders(string text)
    {
        int at = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        int skip = 4;
        // A bare-LF blank line that comes before the first CRLF blank line ends the headers, so a
        // file with mixed line endings splits at the earlier one.
        if (at < 0 || (text.IndexOf("\n\n", StringComparison.Ordinal) is >= 0 and var lf && lf < at))
        {
            at = text.IndexOf("\n\n", StringComparison.Ordinal);
            skip = 2;
        }
        string head = at < 0 ? text : text[..at];
        string rest = at < 0 ? "" : text[(at + skip)..];

        List<(string, string)> headers = new();
        // Folded header lines, where a newline is followed by a space or tab, are joined into one
        // logical line before the split on '\n'. Any '\r' left at a line end is removed by the
        // Trim below.
        foreach (string line in Regex.Replace(head, @"\r?\n[ \t]+", " ").Split('\n'))
        {
            int colon = line.IndexOf(':');
            if (colon > 0) headers.Add((line[..colon].Trim(), line[(colon + 1)..].Trim()));
        }
        return (headers, rest);
    }

    private static string? Header(List<(string Name, string Value)> headers, string name)
        => headers.FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Parameters carried inline after a header's value - quoted
    /// (`name="x.pdf"`) or bare, with or without the RFC 2231 asterisk on
    /// the name (`filename*=UTF-8''x.pdf`). The value is returned as
    /// written.</summary>
    private static string? Parameter(string header, string name)
    {
        // The quoted form is tried first, so a quoted value can hold ';' or spaces. The optional
        // '*' lets `filename*=` match as well. Its value is returned with the charset prefix still
        // in place.
        Match m = Regex.Match(header,
            $@"(?:^|;)\s*{Regex.Escape(name)}\*?\s*=\s*""(?<v>[^""]*)""|(?:^|;)\s*{Regex.Escape(name)}\*?\s*=\s*(?<v>[^;\s]+)",
            RegexOptions.IgnoreCase);
        return m.Success ? m.Groups["v"].Value : null;
    }

    /// <summary>RFC 2047 encoded words, each decoded in its own charset.
    /// Mojibake arrives the same way - the mailer read UTF-8 bytes as
    /// Latin-1 and encoded those - so undo it: if reading the characters
    /// U+0000 through U+00FF back as UTF-8 bytes is lossless, that is what
    /// the sender meant.</summary>
    private static string? Words(string? value)
    {
        if (value == null) return null;
        string text = EncodedWord().Replace(value, m => Decode(
            m.Groups["e"].Value.ToUpperInvariant() == "B"
                ? FromBase64(m.Groups["t"].Value) : FromQuotedPrintable(m.Groups["t"].Value.Replace('_', ' ')),
            m.Groups["c"].Value));
        // Adjacent encoded words are separated only by folding whitespace, which belongs to
        // neither word. Any such pair still in the text after decoding has that whitespace
        // removed.
        text = Regex.Replace(text, @"\?=\s+=\?", "?==?").Trim();
        // Only text that has characters above 127 and none above 255 can be UTF-8 bytes misread as
        // Latin-1. The strict decoder throws on any invalid sequence, and the text is then left as
        // it was.
        if (text.Any(c => c >= 128) && text.All(c => c <= 255))
            try { text = new UTF8Encoding(false, true).GetString(Encoding.Latin1.GetBytes(text)); }
            catch (DecoderFallbackException) { }
        return text.Length == 0 ? null : text;
    }
    [GeneratedRegex(@"=\?(?<c>[^?]+)\?(?<e>[bBqQ])\?(?<t>[^?]*)\?=")]
    private static partial Regex EncodedWord();

    private static byte[] FromBase64(string text)
    {
        // Line breaks and other noise are stripped and padding is restored. For example, 6
        // remaining chars gain 2 '=' to make 8. Input that still fails to decode yields an empty
        // array rather than an error.
        string clean = new(text.Where(c => char.IsLetterOrDigit(c) || c is '+' or '/').ToArray());
        clean = clean.PadRight(clean.Length + ((4 - clean.Length % 4) % 4), '=');
        try { return Convert.FromBase64String(clean); }
        catch (FormatException) { return Array.Empty<byte>(); }
    }

    private static byte[] FromQuotedPrintable(string text)
    {
        List<byte> bytes = new(text.Length);
        for (int c = 0; c < text.Length; c++)
        {
            char ch = text[c];
            if (ch == '=' && c + 2 < text.Length && c + 1 < text.Length)
            {
                // A soft line break is '=' followed by CR LF or by a bare LF; both are dropped
                // along with the '=', so wrapped lines join without a gap.
                if (text[c + 1] is '\r' or '\n') { c += text[c + 1] == '\r' && c + 2 < text.Length && text[c + 2] == '\n' ? 2 : 1; continue; }
                if (c + 2 < text.Length && Uri.IsHexDigit(text[c + 1]) && Uri.IsHexDigit(text[c + 2]))
                    { bytes.Add(Convert.ToByte(text[(c + 1)..(c + 3)], 16)); c += 2; continue; }
            }
            bytes.Add((byte)ch);
        }
        return bytes.ToArray();
    }

    private static string Decode(byte[] bytes, int codepage)
    {
        // Trailing NULs from fixed-size buffers are trimmed. An unknown code page falls back to
        // Latin-1.
        try { return Encoding.GetEncoding(codepage).GetString(bytes).TrimEnd('\0'); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
            { return Encoding.Latin1.GetString(bytes).TrimEnd('\0'); }
    }

    private static string Decode(byte[] bytes, string charset)
    {
        try { return Encoding.GetEncoding(charset.Trim('"', ' ')).GetString(bytes); }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
            { return Encoding.Latin1.GetString(bytes); }
    }

    // --- Text ---------------------------------------------------------

    /// <summary>The page reads as paragraphs, not HTML source: tags become
    /// line breaks, entities decode (&#39; included), and script and style
    /// content is dropped rather than printed as code.</summary>
    public static string HtmlToText(string html)
    {
        // The script, style and head blocks are removed before tags are stripped, so their
        // contents never reach the text.
        string t = Regex.Replace(html, @"<(script|style|head)\b.*?</\1>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        t = Regex.Replace(t, @"<br\s*/?>|</p>|</div>|</tr>|</li>|</h\d>", "\n", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, @"<[^>]+>", "");
        t = WebUtility.HtmlDecode(t);
        t = Regex.Replace(t, @"[ \t\u00A0]+", " ");
        // Runs of three or more line breaks, with any whitespace between them, collapse into a
        // single blank line.
        t = Regex.Replace(t, @"\n\s*\n\s*\n+", "\n\n");
        return t.Trim();
    }

    // --- Header metadata ------------------------------------------------

    public static EmailMetadata EmlMetadata(byte[] data)
    {
        EmailContent c = ReadEml(data);
        var (headers, _) = SplitHeaders(Encoding.Latin1.GetString(data));
        // Each hop prepends its Received header, so the first one is the
        // newest hop; its date follows the header's last ';'.
        string? received = Header(headers, "Received");
        int lastHop = received == null ? -1 : received.LastIndexOf(';');
        DateTime? transported = lastHop < 0 ? null : MailDate(received![(lastHop + 1)..]);
        return new(c.From, c.To, c.Cc, c.Bcc, c.Subject,
            MailDate(Header(headers, "Date")), transported,
            Header(headers, "Message-ID")?.Trim(), Header(headers, "Thread-Index")?.Trim(),
            Words(Header(headers, "Thread-Topic")), c.Attachments);
    }

    public static EmailMetadata MsgMetadata(byte[] data)
    {
        EmailContent c = ReadMsg(data);
        CompoundEntry root = new CompoundFile(data).Root;
        MsgProperties p = new(root);
        int codepage = p.Int(0x3FFD) is >0 and var cp ? cp : 1252;

        Dictionary<int, DateTime?> times = FixedTimes(root.Child("__properties_version1.0")?.Read() ?? Array.Empty<byte>());
        // PidTagConversationIndex, as Outlook stored it.
        byte[]? importance = p.Binary(0x0071);
        return new(c.From, c.To, c.Cc, c.Bcc, c.Subject,
            times.GetValueOrDefault(0x0039), times.GetValueOrDefault(0x0E06),
            p.String(0x1035, codepage), importance is {Length: >0} ? Convert.ToBase64String(importance) : null,
            p.String(0x0070, codepage),//0x0070 = PidTagConversationTopic
            c.Attachments);
    }

    /// <summary>Every 16-byte fixed-length property entry whose type is
    /// PtypTime, keyed by property id - the dates Outlook stored as file
    /// times. Entries start at byte 32 (8 header + 24 for top-level
    /// storages) and sit at a 16-byte stride.</summary>
    private static Dictionary<int, DateTime?> FixedTimes(byte[] bytes)
    {
        Dictionary<int, DateTime?> times = new();
        // Each entry is 16 bytes: the tag in bytes 0-3 and the value in bytes 8-15. The low 16
        // bits of the tag hold the property type and the high 16 bits hold the id.
        for (int at = 32; at + 16 <= bytes.Length; at += 16)
        {
            uint tag = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(at));
            if ((tag & 0xFFFF) != 0x0040) continue;

            long ft = BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(at + 8));
            // A file time of zero or less maps to null. Out-of-range values leave the id absent
            // from the result.
            try { times[(int)(tag >> 16)] = ft > 0 ? DateTime.FromFileTimeUtc(ft) : null; }
            catch (ArgumentOutOfRangeException) { }
        }
        return times;
    }

    /// <summary>RFC 5322 "date-time", date and time parts: "18 Jun 2025
    /// 09:12:30". Two-digit years are widened; the zone is ignored.</summary>
    internal static DateTime? MailDate(string? value)
    {
        if (value == null) return null;
        Match m = MailDatePattern().Match(value);
        if (!m.Success) return null;

        // Only the first three letters of the month are compared, so "June" and "Jun" both match.
        int month = Array.IndexOf(Months, m.Groups["mon"].Value[..3].ToLowerInvariant()) + 1;
        if (month == 0) return null;

        int year = int.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture);
        // Two-digit years below 50 become 20xx and the rest 19xx. For example, 49 becomes 2049 and
        // 50 becomes 1950.
        if (year < 100) year += year < 50 ? 2000 : 1900;
        int seconds = m.Groups["s"].Success ? int.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;
        // Seconds are capped at 59 so a leap second of 60 still parses. Any other out-of-range
        // part returns null.
        try { return new DateTime(year, month, int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture),
            int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture), Math.Min(seconds, 59)); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
    [GeneratedRegex(@"(?<d>\d{1,2})\s+(?<mon>[A-Za-z]{3,})\s+(?<y>\d{2,4})\s+(?<h>\d{1,2}):(?<m>\d{2})(?::(?<s>\d{2}))?")]
    private static partial Regex MailDatePattern();

    // --- MAPI property reader ------------------------------------------

    private sealed class MsgProperties
    {
        private readonly CompoundEntry _storage;
        private readonly Dictionary<int, (int Type, byte[] Value)> _fixed = new();

        /// <summary>
        /// Recipient and attachment storages pass 8 for the header size. The top-level storage uses
        /// the default of 32.
        /// </summary>
        public MsgProperties(CompoundEntry storage, int headerSize = 32)
        {
            _storage = storage;
            byte[] props = storage.Child("__properties_version1.0")?.Read() ?? Array.Empty<byte>();
            for (int at = headerSize; at + 16 <= props.Length; at += 16)
            {
                uint tag = BinaryPrimitives.ReadUInt32LittleEndian(props.AsSpan(at));
                _fixed[(int)(tag >> 16)] = ((int)(tag & 0xFFFF), props.AsSpan(at + 8, 8).ToArray());
            }
        }

        private byte[]? Stream(int id, int type) => _storage.Child($"__substg1.0_{id:X4}{type:X4}")?.Read();

        public string? String(int id, int codepage)
        {
            // Wide strings are tried first. Narrow strings are decoded in the caller's code page.
            if (Stream(id, 0x001F) is byte[] wide) return Clean(Encoding.Unicode.GetString(wide));
            if (Stream(id, 0x001E) is byte[] narrow) return Clean(Decode(narrow, codepage));
            return null;
        }

        public byte[]? Binary(int id) => Stream(id, 0x0102);

        public int? Int(int id) => _fixed.TryGetValue(id, out var p) && p.Type == 0x0003
            ? BinaryPrimitives.ReadInt32LittleEndian(p.Value) : null;

        public DateTime? Time(int id)
        {
            if (!_fixed.TryGetValue(id, out var p) || p.Type != 0x0040) return null;
            long ft = BinaryPrimitives.ReadInt64LittleEndian(p.Value);
            // Unlike FixedTimes, this result is converted to local time.
            try { return ft > 0 ? DateTime.FromFileTimeUtc(ft).ToLocalTime() : null; }
            catch (ArgumentOutOfRangeException) { return null; }
        }

        private static string? Clean(string s)
        {
            s = s.TrimEnd('\0').Trim();
            return s.Length == 0 ? null : s;
        }
    }
}
