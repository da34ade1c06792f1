using System.Text;
using System.Text.RegularExpressions;
using Studio.Formats.Natives;

namespace Studio.Processing;

/// <summary>
/// Identifies files by their own bytes first and by their name second.
/// A file renamed .txt that holds PDF bytes is a PDF; a file named 1.docx
/// that holds ZIP bytes with no Word content inside is a ZIP. The name
/// only decides where the bytes leave the choice open.
/// </summary>
public static class FileIdentifier
{
    public static FileType Identify(string path)
    {
        byte[] head;
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Only the first 4096 bytes at most are read; a shorter file gives a shorter head, and
            // every check below tests the length before indexing.
            head = new byte[Math.Min(4096L, stream.Length)];
            stream.ReadExactly(head);
        }

        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // The opener is passed rather than an open stream, so only ZIP and compound files are read
        // again, and each of them from the start.
        return Identify(head, ext, () => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read), path);
    }

    /// <summary>
    /// Order matters: each signature is tested before the looser ones below it, and text and mail
    /// come last because almost any byte run could pass them.
    /// </summary>
    internal static FileType Identify(byte[] head, string ext, Func<Stream> open, string? path = null)
    {
        // Mail stores
        if (StartsWith(head, "!BDN"u8))
            return ext == "ost"
                ? new FileType("Outlook offline mailbox", "ost", FileRole.Mailbox)
                : new FileType("Outlook mailbox", "pst", FileRole.Mailbox);

        // Documents
        if (StartsWith(head, "%PDF-"u8) || (head.Length > 8 && Encoding.Latin1.GetString(head, 0, Math.Min(head.Length, 1024)).Contains("%PDF-", StringComparison.Ordinal) && ext == "pdf"))
            return new FileType("PDF", "pdf", FileRole.File);

        // Still images
        if (StartsWith(head, [0x89, 0x50, 0x4E, 0x47]))
            return new FileType("PNG picture", "png", FileRole.File);
        // Three bytes are matched, so the check covers every JPEG marker that can follow the
        // start-of-image.
        if (StartsWith(head, [0xFF, 0xD8, 0xFF]))
            return new FileType("JPEG picture", "jpg", FileRole.File);
        if (StartsWith(head, "GIF8"u8))
            return new FileType("GIF picture", "gif", FileRole.File);
        if (StartsWith(head, [0x49, 0x49, 0x2A, 0x00]) || StartsWith(head, [0x4D, 0x4D, 0x00, 0x2A]))
            return new FileType("TIFF picture", "tif", FileRole.File);
        // "BM" alone is too common at the start of text, so a bitmap is claimed only when the name
        // agrees.
        if (StartsWith(head, "BM"u8) && head.Length > 14 && ext == "bmp")
            return new FileType("Bitmap picture", "bmp", FileRole.File);
        // RIFF is shared with other formats; only the form type at offset 8 marks WebP.
        if (head.Length > 12 && StartsWith(head, "RIFF"u8) && head.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            return new FileType("WebP picture", "webp", FileRole.File);

        // Archives and packages
        if (StartsWith(head, [0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C]))
            return new FileType("7-Zip archive", "7z", FileRole.Archive);
        // Only the first four bytes are compared, which matches both older and newer RAR
        // signatures.
        if (StartsWith(head, "Rar!"u8))
            return new FileType("RAR archive", "rar", FileRole.Archive);
        if (StartsWith(head, [0x1F, 0x8B]))
            return new FileType("GZIP archive", ext == "tgz" ? "tgz" : "gz", FileRole.Archive);
        // A tar header carries its magic at offset 257 rather than at the start, so it needs at
        // least 263 bytes.
        if (head.Length > 262 && head.AsSpan(257, 5).SequenceEqual("ustar"u8))
            return new FileType("TAR archive", "tar", FileRole.Archive);

        // Rich text is caught here because the text checks below would otherwise call it plain
        // text.
        if (StartsWith(head, "{\\rtf"u8))
            return new FileType("Rich text", "rtf", FileRole.File);

        // Any MZ file is a program; the name only chooses among the known library and driver
        // extensions.
        if (StartsWith(head, "MZ"u8))
            return new FileType("Program", ext is "dll" or "sys" or "ocx" or "drv" ? ext : "exe", FileRole.File);

        // ZIP containers must be opened and inspected
        if (StartsWith(head, [0x50, 0x4B, 0x03, 0x04]) || StartsWith(head, [0x50, 0x4B, 0x05, 0x06]))
            return Zip(open, ext);

        // Must come before the text checks, since a compound header holds NULs and would fail them
        // anyway, but it needs its own inspection.
        if (CompoundFile.Looks(head))
            return Compound(open, ext);

        // Mail store and mail
        if (StartsWith(head, "From "u8) && LooksLikeMail(head, skipLines: 1))
            return new FileType("Mailbox (MBOX)", "mbox", FileRole.Mailbox);

        // Checked after MBOX because an mbox file without its leading "From " line would pass here
        // too.
        if (LooksLikeMail(head, skipLines: 0))
            return new FileType("Email", "eml", FileRole.Email);

        if (LooksLikeText(head))
        {
            // The trimmed characters include the three Latin-1 characters that a UTF-8 byte order
            // mark decodes to.
            string t = Encoding.Latin1.GetString(head).TrimStart('\uFEFF', 'ï', '»', '¿', ' ', '\r', '\n', '\t');
            if (t.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || t.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
                return new FileType("Web page", ext == "htm" ? "htm" : "html", FileRole.File);
            if (t.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase))
                return new FileType("XML", ext.Length > 0 ? ext : "xml", FileRole.File);
            // A text name is kept only from the known list; any other name becomes txt.
            return new FileType("Text", ext is "txt" or "csv" or "tsv" or "log" or "md" or "xml" or "json" or "ics" or "vcf" or "html" or "htm" ? ext : "txt", FileRole.File);
        }

        // Nothing matched; the type falls back to the name, or "Unknown" when there is none.
        return new FileType(ext.Length > 0 ? ext.ToUpperInvariant() + " file" : "Unknown", ext, FileRole.File);
    }

    /// <summary>
    /// Package checks run from the most specific entry to the least, so a file with both Word and
    /// generic entries is a Word document.
    /// </summary>
    private static FileType Zip(Func<Stream> open, string ext)
    {
        // Identify by content first; the name only chooses among packages that look alike inside.
        try
        {
            using var s = open();
            using var zip = new System.IO.Compression.ZipArchive(s, System.IO.Compression.ZipArchiveMode.Read);
            if (zip.GetEntry("word/document.xml") is not null) return new FileType("Word document", "docx", FileRole.File);
            // Binary workbooks keep xl/workbook.bin instead of the XML part, so either one marks
            // Excel.
            if (zip.GetEntry("xl/workbook.xml") is not null || zip.GetEntry("xl/workbook.bin") is not null) return new FileType("Excel workbook", ext is "xlsm" or "xlsb" ? ext : "xlsx", FileRole.File);
            if (zip.GetEntry("ppt/presentation.xml") is not null) return new FileType("PowerPoint presentation", "pptx", FileRole.File);
            if (zip.GetEntry("visio/document.xml") is not null) return new FileType("Visio drawing", "vsdx", FileRole.File);
            if (zip.GetEntry("FixedDocumentSequence.fdseq") is not null) return new FileType("XPS document", "xps", FileRole.File);
            var mime = zip.GetEntry("mimetype");
            if (mime is not null)
            {
                string m;
                using (var r = new StreamReader(mime.Open())) m = r.ReadToEnd();
                if (m.Contains("opendocument.text")) return new FileType("OpenDocument text", "odt", FileRole.File);
                if (m.Contains("opendocument.spreadsheet")) return new FileType("OpenDocument spreadsheet", "ods", FileRole.File);
                if (m.Contains("opendocument.presentation")) return new FileType("OpenDocument presentation", "odp", FileRole.File);
                if (m.Contains("epub")) return new FileType("E-book", "epub", FileRole.File);
            }
            if (zip.Entries.Any(e => e.FullName.StartsWith("Index/", StringComparison.Ordinal) && e.FullName.EndsWith(".iwa", StringComparison.Ordinal)))
            {
                var kind = ext switch { "numbers" => "Apple Numbers spreadsheet", "key" => "Apple Keynote presentation", _ => "Apple Pages document" };
                return new FileType(kind, ext is "pages" or "numbers" or "key" ? ext : "pages", FileRole.File);
            }
            // Only when the content names no known package does the extension decide whether the
            // ZIP stays whole.
            if (KeptWhole.TryGetValue(ext, out string? named))
                return new FileType(named, ext, FileRole.File);
            return new FileType("ZIP archive", "zip", FileRole.Archive);
        }
        catch (InvalidDataException)
        {
            // A damaged or truncated directory still reports a ZIP archive rather than failing
            // identification.
            return new FileType("ZIP archive", "zip", FileRole.Archive);
        }
    }

    /// <summary>Extensions kept whole for display, never extracted.</summary>
    private static readonly Dictionary<string, string> KeptWhole = new(StringComparer.OrdinalIgnoreCase)
    {
        ["jar"] = "Program package", ["apk"] = "Program package",
        ["xpi"] = "Program package", ["vsix"] = "Program package",
        ["nupkg"] = "Program package", ["whl"] = "Program package",
        ["msix"] = "Program package", ["appx"] = "Program package",
        ["ipa"] = "Program package", ["pages"] = "Apple Pages document",
        ["numbers"] = "Apple Numbers spreadsheet", ["key"] = "Apple Keynote presentation",
        ["kmz"] = "Google Earth map", ["idml"] = "InDesign document",
        ["sketch"] = "Sketch design", ["xd"] = "Adobe XD design",
        ["3mf"] = "3D model", ["odg"] = "OpenDocument drawing",
        ["oxps"] = "XPS document",
    };

    private static readonly string[] MailHeaders = ["from:", "to:", "subject:", "date:", "received:", "return-path:", "message-id:", "mime-version:", "delivered-to:", "x-", "content-type:", "reply-to:", "cc:"];

    /// <summary>
    /// An RFC 5322 message: a header block of Name: value lines, at least two of them
    /// known headers, one naming the sender and one giving a date, subject or route,
    /// before any body. Latin-1 decoding maps every byte one to one, so no byte can
    /// fail the decode.
    /// </summary>
    private static bool LooksLikeMail(byte[] head, int skipLines)
    {
        if (!LooksLikeText(head)) return false;
        // At most 40 lines after the skipped ones are checked, so a long header block is judged by
        // its start.
        var lines = Encoding.Latin1.GetString(head).Replace("\r", "").Split('\n').Skip(skipLines).Take(40).ToList();
        if (lines.Count == 0) return false;

        int count = 0;
        bool from = false, dated = false;
        foreach (var line in lines)
        {
            // Stopping here means a body line is never mistaken for a header.
            if (line.Length == 0) break; // The blank line between headers and body
            if (line[0] is '\t' or ' ') continue; // A folded continuation of the line above
            var lower = line.ToLowerInvariant();
            if (!MailHeaders.Any(lower.StartsWith))
            {
                // An unknown but well-formed header is skipped without counting; any other line
                // means this is not mail.
                if (Regex.IsMatch(line, @"^[A-Za-z0-9-]+:")) continue;
                return false;
            }
            count++;
            if (lower.StartsWith("from:")) from = true;
            if (lower.StartsWith("date:") || lower.StartsWith("subject:") || lower.StartsWith("received:")) dated = true;
        }
        // Two known headers are required, so a single "From:" line in plain text is not enough.
        return count >= 2 && from && dated;
    }

    /// <summary>
    /// Whether the first block holds no NUL and fewer than one control byte in a hundred,
    /// tab, line feed, vertical tab, form feed and carriage return excepted. Bytes above
    /// 0x7F are not counted. Two UTF-16 byte order marks are enough to answer yes,
    /// because UTF-16 text is full of NULs.
    /// </summary>
    private static bool LooksLikeText(byte[] head)
    {
        if (head.Length == 0) return false;
        // Only the byte order marks for UTF-16 are matched; a head like FF FE 00 00 is also
        // accepted.
        if (head.Length >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF))) return true;
        int controls = 0;
        foreach (byte b in head)
        {
            if (b == 0x00) return false;
            // With 1000 bytes, nine control bytes still pass and ten fail.
            if (b < 0x09 || (b > 0x0D && b < 0x20)) controls++;
        }
        return controls * 100 < head.Length;
    }

    /// <summary>
    /// A CDFV2 compound document. The streams it holds tell an Outlook message, an
    /// encrypted Office file and the older Office formats apart.
    /// </summary>
    private static FileType Compound(Func<Stream> open, string ext)
    {
        try
        {
            using var s = open();
            // Past 512 MB the file is not loaded into memory and only the generic type is given.
            if (s.Length > 512L * 1024 * 1024)
                return new FileType("Office 97-2003 file", ext.Length > 0 ? ext : "bin", FileRole.File);

            var bytes = new byte[s.Length];
            s.ReadExactly(bytes);
            var root = new CompoundFile(bytes).Root;
            // An Outlook message needs both the property stream and at least one substorage
            // stream.
            if (root.Child("__properties_version1.0") is not null && root.Children.Any(c => c.Name.StartsWith("__substg1.0_", StringComparison.OrdinalIgnoreCase)))
                return new FileType("Outlook email", "msg", FileRole.Email);
            // Encrypted Office files of any era share this layout, so the name keeps its own
            // extension.
            if (root.Child("EncryptionInfo") is not null && root.Child("EncryptedPackage") is not null)
                return new FileType("Password-protected Office file", ext.Length > 0 ? ext : "docx", FileRole.File);
            if (root.Child("WordDocument") is not null) return new FileType("Word 97-2003 document", "doc", FileRole.File);
            // "Book" is the stream name older Excel workbooks used in place of "Workbook".
            if (root.Child("Workbook") is not null || root.Child("Book") is not null) return new FileType("Excel 97-2003 workbook", "xls", FileRole.File);
            if (root.Child("PowerPoint Document") is not null) return new FileType("PowerPoint 97-2003 presentation", "ppt", FileRole.File);
            if (root.Child("VisioDocument") is not null) return new FileType("Visio 2003 drawing", "vsd", FileRole.File);
        }
        catch (Exception ex) when (ex is InvalidDataException or IndexOutOfRangeException or ArgumentException or EndOfStreamException)
        {
        }
        // A damaged compound file or one with none of the known streams falls back to a generic
        // Office type.
        return new FileType("Office 97-2003 file", ext.Length > 0 ? ext : "bin", FileRole.File);
    }

    /// <summary>
    /// An empty head starts with nothing but the empty signature, so every check above fails for
    /// it.
    /// </summary>
    internal static bool StartsWith(byte[] h, ReadOnlySpan<byte> sig) => h.AsSpan().StartsWith(sig);
}
