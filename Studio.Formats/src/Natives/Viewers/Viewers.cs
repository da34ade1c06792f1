/*
 * Turns files into built-in previews: NativeViewers picks a viewer from the extension, and
 * MhtViewer rebuilds a MIME web archive as one self-contained HTML page. MhtViewer.Render reads
 * the whole file, splits it with Parts and Read into a flat list of decoded parts, and takes the
 * first HTML part as the page. It then rewrites picture references to data URIs, pulls linked CSS
 * parts into style blocks, drops scripts, and keeps only the body plus the head styles. Parts,
 * Text and Parameter are public or internal, so other code can reuse the MIME reading.
 */
namespace Studio.Formats.Natives.Viewers;

/// <summary>MHTML web archives.</summary>
internal static partial class MhtViewer
{
    /// <summary>
    /// A static constructor runs before Render or Text is first used, so Encoding.GetEncoding in
    /// Text can already resolve these codepage names.
    /// </summary>
    static MhtViewer()
    {
        // Saved web pages are very often in codepages the framework keeps out of
        // the box; ignoring them turns these files into unreadable mojibake.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// MIME HTML bundles a saved web page with every picture and stylesheet it
    /// used, as one readable email part per resource. Those parts are inlined
    /// as data URIs so the page shows up whole.
    /// </summary>
    public static NativeRendering Render(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // Only the first 512 bytes are checked. If they begin with '<' after a BOM and whitespace,
        // the file is plain HTML with an archive extension and becomes one text/html part.
        // Anything else is parsed as MIME.
        var parts = !ViewerKit.Decode(bytes.AsSpan(0, Math.Min(bytes.Length, 512))).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<')
            ? Parts(bytes)
            : [new Part(new(StringComparer.OrdinalIgnoreCase) { ["Content-Type"] = "text/html" }, bytes)];
        // Parts are listed in file order, depth first, so the first HTML part found wins and any
        // later HTML parts are only used as resources.
        var document = parts.FirstOrDefault(p => p.Type == "text/html");
        if (document == null)
        {
            // An archive with no HTML part falls back to its first plain-text part, which is shown
            // escaped inside a pre block.
            var text = parts.FirstOrDefault(p => p.Type == "text/plain");
            return text == null
                ? FileKinds.Unknown(path,
                    "No web page was found inside this web archive. Use the open button above to see it in its own program.")
                : ViewerKit.Html(Path.GetFileName(path), $"<pre class='text'>{ViewerKit.E(Text(text))}</pre>");
        }

        var html = Text(document);
        // Address → the part it stands for, by either the full address or the
        // bare file name (pages link each other both ways).
        var byName = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in parts)
        {
            // TryAdd keeps the first part when two parts share an address.
            if (part.Headers.GetValueOrDefault("Content-Location") is { Length: > 0 } location)
                byName.TryAdd(location.Trim(), part);
            // Content-ID values are stored with a "cid:" prefix and without angle brackets, so
            // src="cid:abc" finds a part whose header is <abc>.
            if (part.Headers.GetValueOrDefault("Content-ID") is { Length: > 0 } id)
                byName.TryAdd("cid:" + id.Trim().Trim('<', '>'), part);
        }

        var baseLocation = document.Headers.GetValueOrDefault("Content-Location")?.Trim();
        Part? Find(string reference)
        {
            reference = System.Net.WebUtility.HtmlDecode(reference.Trim());
            if (byName.TryGetValue(reference, out var part)) return part;
            if (baseLocation != null && Uri.TryCreate(baseLocation, UriKind.Absolute, out var baseUri) &&
                Uri.TryCreate(baseUri, reference, out var resolved) && byName.TryGetValue(resolved.ToString(), out part)) return part;
            var file = reference.Split('?', '#')[0];
            return byName.FirstOrDefault(kv => kv.Key.EndsWith("/" + file, StringComparison.OrdinalIgnoreCase)).Value;
        }

        // Running total of inlined picture bytes. The limit is tested before a picture is added,
        // so the picture that crosses 40,000,000 bytes is still inlined and only later ones keep
        // their original address.
        long inlined = 0;
        html = PictureSource().Replace(html, m =>
        {
            var part = Find(m.Groups["v"].Value);
            if (part == null || !part.Type.StartsWith("image/", StringComparison.Ordinal) || inlined > 40_000_000) return m.Value;
            inlined += part.Body.Length;
            // The picture type is sniffed from the bytes. SVG is text with no signature, so for it
            // the declared type is trusted. When neither applies, the attribute is left unchanged.
            var mime = ViewerKit.PictureMime(part.Body) ?? (part.Type == "image/svg+xml" ? "image/svg+xml" : null);
            // The attribute name keeps its original spelling, but the new value is always
            // double-quoted, whatever quoting it had before.
            return mime == null ? m.Value : $"{m.Groups["a"].Value}=\"{ViewerKit.ImageUri(mime, part.Body)}\"";
        });
        // Stylesheets are text in parts of their own; fetch them too, so the
        // page wears its own clothes rather than the viewer's default ones.
        var styles = new System.Text.StringBuilder();
        // Any link with an href is tried, not only stylesheet links. Only a target part of type
        // text/css is used.
        foreach (System.Text.RegularExpressions.Match link in StyleLink().Matches(html))
        {
            var part = Find(link.Groups["v"].Value);
            if (part != null && part.Type == "text/css")
                styles.Append("<style>").Append(Text(part).Replace("</style", "<\\/style", StringComparison.OrdinalIgnoreCase)).Append("</style>");
        }
        html = Scripts().Replace(html, "");
        if (styles.Length > 0)
        {
            // Styles go before </head>, where Body's head-style pickup will keep them. Without a
            // head they are put in front of the whole page.
            var at = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
            html = at < 0 ? styles + html : html.Insert(at, styles.ToString());
        }
        return new NativeRendering(NativeMode.Html,
            NativeRenderer.Page(Path.GetFileName(path), Body(html),
                "A saved web page. Nothing is loaded from the internet, so some pictures may be missing."));
    }

    /// <summary>A saved page keeps its own styles; only its inside is needed.</summary>
    private static string Body(string html)
    {
        // Style blocks before the first "<body" are kept. With no body tag, Max turns -1 into 0,
        // the prefix is empty and no styles are copied here, but the whole page is returned below
        // anyway.
        var styles = string.Concat(StyleBlock().Matches(html[..Math.Max(0, html.IndexOf("<body", StringComparison.OrdinalIgnoreCase))]).Select(m => m.Value));
        var open = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
        // If the body tag has no closing '>', IndexOf gives -1, open becomes 0, and the whole page
        // is used.
        if (open >= 0) open = html.IndexOf('>', open) + 1;
        var close = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);
        var inside = open > 0 && close > open ? html[open..close] : html;
        return styles + inside;
    }

    /// <summary>
    /// Matches a src or background attribute with a double-quoted, single-quoted or bare value.
    /// Group a holds the name and group v the value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("(?<a>\\b(?:src|background))\\s*=\\s*(?:\"(?<v>[^\"]*)\"|'(?<v>[^']*)'|(?<v>[^\\s>]+))", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex PictureSource();
    [System.Text.RegularExpressions.GeneratedRegex("<link\\b[^>]*\\bhref\\s*=\\s*[\"']?(?<v>[^\"'\\s>]+)[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex StyleLink();
    [System.Text.RegularExpressions.GeneratedRegex("<script\\b.*?</script\\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex Scripts();
    [System.Text.RegularExpressions.GeneratedRegex("<style\\b.*?</style\\s*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)]
    private static partial System.Text.RegularExpressions.Regex StyleBlock();

    public static List<Part> Parts(byte[] data)
    {
        var parts = new List<Part>();
        // Latin-1 maps each byte to exactly one char, so the MIME text can later be turned back
        // into the same bytes.
        Read(System.Text.Encoding.Latin1.GetString(data), parts, 0);
        return parts;
    }

    public sealed record Part(Dictionary<string, string> Headers, byte[] Body)
    {
        /// <summary>
        /// Drops parameters and lower-cases the rest, so "Text/HTML; charset=utf-8" gives
        /// "text/html". A part with no Content-Type counts as text/plain.
        /// </summary>
        public string Type => Headers.GetValueOrDefault("Content-Type", "text/plain").Split(';')[0].Trim().ToLowerInvariant();

        public string? Parameter(string name) => MhtViewer.Parameter(Headers.GetValueOrDefault("Content-Type", ""), name);
    }

    /// <summary>
    /// Depth-first walk that adds every non-multipart part to the list. Multipart containers are
    /// not added themselves, only their children.
    /// </summary>
    private static void Read(string raw, List<Part> into, int depth)
    {
        var (headers, body) = Split(raw);
        var type = headers.GetValueOrDefault("Content-Type", "text/plain");
        if (type.TrimStart().StartsWith("multipart/", StringComparison.OrdinalIgnoreCase))
        {
            var boundary = Parameter(type, "boundary");
            // A multipart without a boundary, or nested 20 levels deep, is kept as one ordinary
            // part holding its raw body.
            if (boundary != null && depth < 20)
            {
                // Skip(1) drops the preamble before the first delimiter. A chunk starting with
                // "--" follows the closing "--boundary--" and ends the list.
                foreach (var chunk in body.Split("--" + boundary).Skip(1))
                {
                    if (chunk.StartsWith("--", StringComparison.Ordinal)) break;
                    Read(chunk.TrimStart('\r', '\n'), into, depth + 1);
                }
                return;
            }
        }
        var encoding = (headers.GetValueOrDefault("Content-Transfer-Encoding") ?? "").Trim().ToLowerInvariant();
        // Any other transfer encoding, such as 7bit, 8bit or binary, or none at all, keeps the raw
        // bytes through the Latin-1 round trip.
        var content = encoding switch
        {
            "base64" => Base64(body),
            "quoted-printable" => QuotedPrintable(body),
            _ => System.Text.Encoding.Latin1.GetBytes(body),
        };
        into.Add(new Part(headers, content));
    }

    private static (Dictionary<string, string> Headers, string Body) Split(string text)
    {
        // The header block ends at the first blank line, whether it uses CRLF or bare LF. Text
        // with no blank line is all headers and has an empty body.
        var crlf = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lf = text.IndexOf("\n\n", StringComparison.Ordinal);
        var useCrlf = crlf >= 0 && (lf < 0 || crlf < lf);
        var at = useCrlf ? crlf : lf;
        var width = useCrlf ? 4 : 2;
        var block = at < 0 ? text : text[..at];
        var body = at < 0 ? "" : text[(at + width)..];
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A header may be broken over several lines; a continuation belongs to
        // the header above it.
        foreach (var line in System.Text.RegularExpressions.Regex.Replace(block, @"\r?\n[ \t]+", " ").Split('\n'))
        {
            var colon = line.IndexOf(':');
            // A colon at index 0 means a line with no name, so it is skipped. A repeated header
            // keeps its first value, and Trim also removes the \r left by splitting on \n.
            if (colon > 0) headers.TryAdd(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        return (headers, body);
    }

    internal static string? Parameter(string header, string name)
    {
        // The name must follow the start or a ';'. For "multipart/related; boundary=\"b1\"" and
        // "boundary", the result is b1 without the quotes.
        var match = System.Text.RegularExpressions.Regex.Match(header,
            "(?:^|;)\\s*" + System.Text.RegularExpressions.Regex.Escape(name) + "\\s*=\\s*(?:\"(?<v>[^\"]*)\"|(?<v>[^;\\s]+))",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return match.Success ? match.Groups["v"].Value : null;
    }

    public static string Text(Part p)
    {
        // A charset parameter wins. HTML without one is sniffed for "charset=" in its first 4096
        // bytes, which covers a meta tag.
        var charset = p.Parameter("charset");
        if (charset == null && p.Type == "text/html")
        {
            var head = System.Text.Encoding.ASCII.GetString(p.Body, 0, Math.Min(p.Body.Length, 4096));
            var sniffed = System.Text.RegularExpressions.Regex.Match(head, "charset\\s*=\\s*[\"']?(?<c>[\\w-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (sniffed.Success) charset = sniffed.Groups["c"].Value;
        }
        if (charset == null) return ViewerKit.Decode(p.Body);
        // An unknown charset name makes GetEncoding throw ArgumentException, so the generic
        // decoder is used instead.
        try { return System.Text.Encoding.GetEncoding(charset.Trim('"', ' ')).GetString(p.Body).TrimStart('\uFEFF'); }
        catch (ArgumentException) { return ViewerKit.Decode(p.Body); }
    }

    private static byte[] Base64(string text)
    {
        // Keeps only letters, digits, '+' and '/', which drops line breaks and any '=' padding,
        // then pads again to a multiple of four. For 22 chars, (4 - 22 % 4) % 4 = 2 '=' are added.
        // A leftover of 1, as with 21 chars, cannot be valid, and FormatException gives an empty
        // body.
        var clean = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where(text, c => char.IsAsciiLetterOrDigit(c) || c is '+' or '/')));
        clean = clean.PadRight(clean.Length + (4 - clean.Length % 4) % 4, '=');
        try { return Convert.FromBase64String(clean); }
        catch (FormatException) { return []; }
    }

    private static byte[] QuotedPrintable(string text)
    {
        var output = new List<byte>(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '=' && i + 1 < text.Length)
            {
                // An '=' at the end of a line is a soft break. The '=' and its LF or CRLF are
                // dropped, and the lines are joined.
                if (text[i + 1] is '\n' or '\r') { i += text[i + 1] == '\r' && i + 2 < text.Length && text[i + 2] == '\n' ? 2 : 1; continue; }
                if (i + 2 < text.Length && Uri.IsHexDigit(text[i + 1]) && Uri.IsHexDigit(text[i + 2]))
                {
                    // "=C3=A9" becomes the bytes C3 A9. An '=' not followed by two hex digits is
                    // kept as a literal byte below.
                    output.Add(Convert.ToByte(text.Substring(i + 1, 2), 16));
                    i += 2; continue;
                }
            }
            // The text came from Latin-1, so every char fits in a byte and the cast gives back the
            // original byte.
            output.Add((byte)c);
        }
        return output.ToArray();
    }
}

/// <summary>
/// Picks the built-in viewer for a file by its extension, or explains why a
/// kind of file can't be shown.
/// </summary>
internal static class NativeViewers
{
    /// <summary>
    /// The switch runs first, then the kind lists in the order below, so an extension present in
    /// more than one list goes to the earliest one. Null means no built-in viewer applies.
    /// </summary>
    public static NativeRendering? Render(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        switch (ext)
        {
            // Word 97-2003, 6.0/95, and the Word Wizard.
            case ".doc" or ".dot" or ".wiz":
                return LegacyOfficeViewer.Word(path);
            // PowerPoint 97-2003.
            case ".ppt" or ".pps" or ".pot":
                return LegacyOfficeViewer.PowerPoint(path);
            // OpenDocument text, spreadsheets and presentations, their templates,
            // and flat OpenDocument text.
            case ".odt" or ".ott" or ".ods" or ".ots" or ".odp" or ".otp" or ".fodt":
                return OpenDocumentViewer.Render(path);
            case ".ics" or ".vcs" or ".ical" or ".icalendar":
                return CardViewer.Calendar(path);
            case ".vcf" or ".vcard":
                return CardViewer.Contacts(path);
            case ".mht" or ".mhtml":
                return MhtViewer.Render(path);
            // Mailboxes.
            case ".mbox" or ".mbx":
                return MboxViewer.Render(path);
            // Microsoft's XML Paper Specification package.
            case ".xps" or ".oxps":
                return XpsViewer.Render(path);
            case ".vsdx" or ".vsdm" or ".vstx" or ".vssx":
                return VisioViewer.Render(path);
            // .ts is both a transport stream and TypeScript; only a real stream is media.
            case ".ts" when !LooksLikeText(path):
                return MediaViewer.Render(path);
        }
        if (IWorkViewer.Kinds.Contains(ext)) return IWorkViewer.Render(path);
        if (PictureViewer.Kinds.Contains(ext)) return PictureViewer.Render(path);
        if (MediaViewer.Playable.Contains(ext) || MediaViewer.NotPlayable.Contains(ext)) return MediaViewer.Render(path);
        if (ArchiveViewer.Kinds.Contains(ext)) return ArchiveViewer.Render(path);
        if (CodeViewer.Kinds.Contains(ext) || IsCodeName(path))
            return LooksLikeText(path) ? CodeViewer.Render(path) : FileKinds.Unknown(path, null);
        if (InfoOnly.Contains(ext))
            return FileKinds.Unknown(path, InfoWhy.GetValueOrDefault(ext) ?? "This kind of file can't be shown here. Use the open button above to see it in its own program.");
        return null;
    }

    // Projects, manifests, and rule lists that carry no suffix at all still read
    // as text, so they are caught by their full name.
    private static bool IsCodeName(string path) =>
        Path.GetFileName(path).ToLowerInvariant() is
            "dockerfile" or "makefile" or "rakefile" or "jenkinsfile" or "vagrantfile"
            or "gemfile" or "cmakelists.txt";

    /// <summary>
    /// Whether a file reads as text: it is empty, starts with a UTF-16 byte-order
    /// mark, or holds no zero byte in its first part.
    /// </summary>
    public static bool LooksLikeText(string path)
    {
        // Only the first 8192 bytes are read. An empty file counts as text.
        var head = ViewerKit.Head(path, 8192);
        if (head.Length == 0) return true;
        // UTF-16 text has zero bytes in every ASCII character, so its byte-order mark must be
        // accepted before the zero-byte test.
        if (head.Length >= 2 && (head[0] == 0xFF && head[1] == 0xFE || head[0] == 0xFE && head[1] == 0xFF)) return true; // BOM text
        return !head.AsSpan().Contains((byte)0);
    }

    /// <summary>
    /// Extensions that still get a rendering, which only explains that the file can't be shown,
    /// instead of null.
    /// </summary>
    private static readonly HashSet<string> InfoOnly = new(StringComparer.OrdinalIgnoreCase)
    {
        ".one", ".onetoc2", ".pub", ".vsd", ".vss", ".vst", ".mpp", ".accdb", ".mdb",
        ".wpd", ".wps", ".pst", ".ost", ".odg", ".ai", ".eps", ".dwg", ".dxf",
        ".exe", ".dll", ".msi", ".lnk", ".iso", ".dmg", ".vhd", ".vhdx", ".cab",
    };

    /// <summary>
    /// Extensions missing here fall back to the general message in Render.
    /// </summary>
    private static readonly Dictionary<string, string> InfoWhy = new(StringComparer.OrdinalIgnoreCase)
    {
        [".one"] = "OneNote sections can't be shown here. Use the open button above to see it in OneNote.",
        [".onetoc2"] = "This is OneNote's list of sections in a notebook; it holds no notes itself.",
        [".pub"] = "Publisher documents can't be shown here. Use the open button above to see it in Publisher.",
        [".vsd"] = "Visio 2003-2010 drawings can't be shown here. Use the open button above to see it in Visio.",
        [".vss"] = "Visio stencils can't be shown here. Use the open button above to see it in Visio.",
        [".vst"] = "Visio templates can't be shown here. Use the open button above to see it in Visio.",
        [".mpp"] = "Project plans can't be shown here. Use the open button above to see it in Project.",
        [".exe"] = "This is a program. It is never run by the viewer.",
        [".dll"] = "This is part of a program. It is never run by the viewer.",
        [".msi"] = "This is a program installer. It is never run by the viewer.",
        [".lnk"] = "This is a Windows shortcut to another file or program.",
    };
}
