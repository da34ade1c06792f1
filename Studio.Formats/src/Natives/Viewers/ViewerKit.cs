using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// Plumbing every viewer shares: one stylesheet, the fact table under each
/// document, and the handful of reads and guesses that are the same anywhere.
/// </summary>
internal static class ViewerKit
{
    /// <summary>
    /// Registering the code-page provider is what lets Decode ask for Windows-1252; without it, on
    /// .NET that call throws instead of returning an encoding.
    /// </summary>
    static ViewerKit() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public const string Styles =
        """
        table.facts { border-collapse: collapse; margin: 4px 0 16px; }
        table.facts th { text-align: left; color: #6B7280; font-weight: 600; padding: 3px 18px 3px 0; vertical-align: top; white-space: nowrap; }
        table.facts td { padding: 3px 0; word-break: break-word; }
        .info h1 { font-size: 19px; font-weight: 600; margin: 0 0 6px; }
        .info .why { margin: 0 0 14px; line-height: 1.45; }
        pre.hex { background: #F8FAFC; border: 1px solid #E5E7EB; border-radius: 6px; padding: 10px 12px; font-size: 12px; white-space: pre; overflow-x: auto; }
        .code { font-family: Consolas, monospace; font-size: 13px; border: 1px solid #E5E7EB; border-radius: 6px; background: #FBFCFD; }
        .code .l { display: flex; }
        .code .l i { font-style: normal; color: #9CA3AF; text-align: right; min-width: 3.2em; padding: 0 10px 0 6px; border-right: 1px solid #E5E7EB; background: #F3F5F8; user-select: none; flex: none; }
        .code .l span { white-space: pre-wrap; word-break: break-all; padding: 0 10px; flex: 1; }
        .pg { margin: 0 0 18px; }
        .pg .label { font-size: 12px; color: #3A3F45; font-weight: 600; margin-bottom: 4px; }
        .pg img { max-width: 100%; border: 1px solid #D1D5DB; box-shadow: 0 1px 3px rgba(0,0,0,.08); background: #fff; }
        .card { border: 1px solid #E5E7EB; border-radius: 6px; padding: 12px 16px; margin-bottom: 12px; }
        .card h2 { margin: 0 0 8px; color: #1F2937; font-size: 16px; }
        .card .photo { float: right; max-width: 96px; max-height: 96px; border-radius: 6px; margin-left: 12px; }
        .card .desc { white-space: pre-wrap; margin-top: 8px; line-height: 1.45; }
        .card::after { content: ''; display: block; clear: both; }
        .odt table { border-collapse: collapse; margin: 8px 0 12px; }
        .odt td, .odt th { border: 1px solid #D1D5DB; padding: 3px 8px; vertical-align: top; }
        .odt p { margin: 0 0 8px; line-height: 1.45; }
        .odt h1 { font-size: 22px; } .odt h2 { font-size: 18px; } .odt h3 { font-size: 16px; color: #1F2937; }
        .msg { border-top: 3px solid #3A3F45; padding-top: 10px; margin-top: 18px; }
        .msg:first-of-type { margin-top: 0; }
        .msg h2 { color: #1F2937; font-size: 16px; margin: 0 0 8px; }
        td.num { text-align: right; white-space: nowrap; }
        td.when { white-space: nowrap; }
        """;

    public static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    public static string Page(string title, string body, string? note = null)
        => NativeRenderer.Page(title, body, note, Styles);

    public static NativeRendering Html(string title, string body, string? note = null)
        => new(NativeMode.Html, Page(title, body, note));

    /// <summary>
    /// A negative size gives an empty string, which Facts then leaves out. For example, 1536 gives
    /// "1.5 KB" and 0 gives "0 bytes".
    /// </summary>
    public static string Size(long bytes) => bytes switch
    {
        < 0 => "",
        1 => "1 byte",
        < 1024 => $"{bytes:N0} bytes",
        < 1024L * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):0.##} GB",
    };

    /// <summary>
    /// The culture is fixed so month names and AM/PM don't change with the machine's culture.
    /// </summary>
    public static string When(DateTime t) => t.ToString("MMMM d, yyyy h:mm tt", CultureInfo.GetCultureInfo("en-US"));

    /// <summary>
    /// Hours don't wrap at a day, so 25 hours gives "25:00:00". Under an hour the form is m:ss, so
    /// 90 seconds gives "1:30".
    /// </summary>
    public static string Duration(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";

    /// <summary>The name, kind, size and dates every document shares, plus any of its own.</summary>
    public static string Facts(string path, IEnumerable<(string Name, string Value)>? more = null)
    {
        FileInfo info = new(path);
        StringBuilder table = new("<table class='facts'>");
        Add("Name", info.Name);
        Add("Kind", FileKinds.Describe(path));
        // FileInfo.Length throws for a file that isn't there, so size and dates are only added
        // when it exists. Name and kind are shown either way.
        if (info.Exists)
        {
            Add("Size", Size(info.Length));
            Add("Created", When(info.CreationTime));
            Add("Changed", When(info.LastWriteTime));
        }
        foreach ((string name, string value) in more ?? [])
            Add(name, value);
        return table.Append("</table>").ToString();

        void Add(string name, string? value)
        {
            // Blank values add no row, so an empty Size or an empty extra fact simply disappears.
            if (!string.IsNullOrWhiteSpace(value))
                table.Append($"<tr><th>{name}</th><td>{E(value)}</td></tr>");
        }
    }

    /// <summary>The whole of a rendering that is only facts, with an optional line above them.</summary>
    public static NativeRendering Info(
        string path,
        string why,
        string? extra = null,
        IEnumerable<(string Name, string Value)>? more = null)
    {
        StringBuilder body = new("<div class='info'>");
        body.Append($"<h1>{E(Path.GetFileName(path))}</h1>");
        body.Append($"<p class='why'>{E(why)}</p>");
        body.Append(Facts(path, more));
        // Extra is appended as it is, so it must already be HTML.
        body.Append("</div>").Append(extra ?? "");
        return new NativeRendering(NativeMode.Info, Page(Path.GetFileName(path), body.ToString()), why);
    }

    /// <summary>
    /// Reads just enough to know what is in it: a file can be far bigger than anyone
    /// should be handed at once. Returns the text and whether there was more to it than this.
    /// </summary>
    public static (string Text, bool Cut) ReadText(string path, int maxChars = 2_000_000)
    {
        using FileStream stream = File.OpenRead(path);
        // No decoding used here takes more than four bytes per character, so this many bytes can
        // always fill maxChars, and the extra four leave room for a byte-order marker. At the
        // default this is at most 8,000,004 bytes.
        int want = (int)Math.Min(stream.Length, maxChars * 4L + 4);
        byte[] bytes = new byte[want];
        int got = stream.ReadAtLeast(bytes, want, throwOnEndOfStream: false);
        string text = Decode(bytes.AsSpan(0, got));
        // Cut is true when bytes were left unread or when decoding gave more characters than
        // allowed.
        bool cut = got < stream.Length || text.Length > maxChars;
        return (text.Length > maxChars ? text[..maxChars] : text, cut);
    }

    /// <summary>
    /// UTF-8 with its marker dropped, then whichever byte layout a UTF-16 marker
    /// names, then strict UTF-8, and only then Windows-1252.
    /// </summary>
    public static string Decode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
            return Encoding.UTF8.GetString(bytes[3..]);
        if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
            return Encoding.Unicode.GetString(bytes[2..]);
        if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
            return Encoding.BigEndianUnicode.GetString(bytes[2..]);
        try
        {
            // Strict decoding throws on bad bytes, and that throw is what sends non-UTF-8 text to
            // the Windows-1252 path; the default UTF-8 decoder would put replacement characters in
            // instead.
            Encoding strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            return strict.GetString(TrimPartialUtf8(bytes));
        }
        catch (DecoderFallbackException)
        {
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>
    /// A chunk boundary that lands mid-character is not a file that is not UTF-8.
    /// The bytes still to come would have made it valid, so the unfinished
    /// character at the end is dropped before decoding.
    /// </summary>
    private static ReadOnlySpan<byte> TrimPartialUtf8(ReadOnlySpan<byte> b)
    {
        for (int cut = 1; cut <= Math.Min(3, b.Length); cut++)
        {
            byte lead = b[b.Length - cut];
            if ((lead & 0xC0) != 0x80)
            {
                // A byte that is not a valid lead counts as length 1, so it is kept and the strict
                // decoder rejects it.
                int length =
                    (lead & 0xE0) == 0xC0 ? 2 :
                    (lead & 0xF0) == 0xE0 ? 3 :
                    (lead & 0xF8) == 0xF0 ? 4 : 1;
                // An ASCII byte, or a sequence whose bytes are all present, keeps the whole span.
                // Otherwise the unfinished tail is dropped: a buffer ending E2 82 has lead E2,
                // which needs 3 bytes, with cut at 2, so both bytes go.
                return (lead & 0x80) == 0 || length <= cut ? b : b[..^cut];
            }
        }
        // More than three trailing continuation bytes can't be one character, so the span is left
        // whole and strict decoding fails over to Windows-1252.
        return b;
    }

    /// <summary>The first part of a file, for guessing what it is.</summary>
    public static byte[] Head(string path, int count)
    {
        using FileStream stream = File.OpenRead(path);
        // A count larger than the file gives the whole file. ReadExactly throws if the file
        // shrinks before it is read.
        byte[] bytes = new byte[(int)Math.Min(count, stream.Length)];
        stream.ReadExactly(bytes);
        return bytes;
    }

    public static string ImageUri(string mime, byte[] bytes) =>
        $"data:{mime};base64,{Convert.ToBase64String(bytes)}";

    /// <summary>
    /// The picture format a file's first bytes say it is, or null for one that says
    /// none of them and so has no business being one.
    /// </summary>
    public static string? PictureMime(ReadOnlySpan<byte> b)
    {
        // The checks below read bytes up to index 3, so four bytes are needed first; WebP needs
        // twelve and checks that itself.
        if (b.Length < 4)
            return null;
        if (b[0] == 0xFF && b[1] == 0xD8) return "image/jpeg";
        if (b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G') return "image/png";
        if (b[0] == 'G' && b[1] == 'I' && b[2] == 'F') return "image/gif";
        if (b[0] == 'B' && b[1] == 'M') return "image/bmp";
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "image/webp";
        return null;
    }
}
