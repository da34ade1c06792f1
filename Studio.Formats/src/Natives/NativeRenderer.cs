/*
 * Turns a file path into a NativeRendering that a caller can show. Images and PDFs are handed back
 * as the file itself. Mail, Word, slide, workbook, HTML, RSMF chat, RTF and plain-text files are
 * rebuilt as HTML strings and wrapped by Page, which adds shared styles, an optional note line and
 * a Content-Security-Policy allowing only inline styles and data: or cid: images. Render picks the
 * route by extension and turns the listed read errors into an "unreadable" result. SlidesPage and
 * Paragraphs read XML parts straight from the zip archive, SheetsPage caps each sheet at
 * MaxSheetRows rows, and RtfText strips RTF commands with a small group-tracking scanner.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Studio.Core.Chat;
using Studio.Formats.Chat;
using Studio.Formats.Natives.Viewers;

namespace Studio.Formats.Natives;

/// <summary>
/// Rebuilds clean, native-looking HTML views of documents, mail, slide decks, workbooks and chats from their own parts,
/// so the preview reads right without Word, PowerPoint or Outlook installed.
/// </summary>
/// <remarks>
/// Scripts are disabled on the page rather than trusted as safe — the content always comes from one of these files,
/// and there's nothing to run.
/// </remarks>
public static class NativeRenderer
{
  /// <summary>
  /// The mode tells the caller whether to show the original file (File), the returned HTML (Html)
  /// or nothing (None). The third value carries a message, as in the unreadable fallback below.
  /// </summary>
  public static NativeRendering Render(string path)
  {
    // The extension keeps its dot and its case, so "Report.DOCX" gives ".DOCX". A name with no
    // extension gives an empty string, which falls through to the default branch.
    var ext = Path.GetExtension(path);

    // The set ignores case, so ".PNG" and ".png" both go straight back as File mode with no HTML
    // built.
    if (AsIs.Contains(ext))
      return new(NativeMode.File, null, null);

    try
    {
      // Lower-casing is needed because the case labels are lower-case, while the HashSets compare
      // without case.
      switch (ext.ToLowerInvariant())
      {
        case ".msg":
          return new(NativeMode.Html, EmailPage(EmailReader.ReadMsg(path)), null);
        case ".eml":
          return new(NativeMode.Html, EmailPage(EmailReader.ReadEml(path)), null);

        // Word files get extra page-view CSS, and bodyClass "word" lets the body.word rule apply.
        case ".docx":
        case ".docm":
        case ".dotx":
          return new(NativeMode.Html, Page(Path.GetFileName(path), WordRenderer.Html(path),
            "Shown without Word, so page breaks, headers and some layout may differ.",
            // White “pages” on a grey desk so the document reads like a page view, not a web page.
            """
            body.word { background: #E9ECF1; padding: 18px 12px; }
            .page { background: #fff; max-width: 816px; margin: 0 auto; padding: 72px 80px; box-shadow: 0 1px 4px rgba(0,0,0,.18);
                    font-family: Calibri, 'Segoe UI', sans-serif; font-size: 11pt; line-height: 1.35; color: #111; box-sizing: border-box; }
            .page p { margin: 0 0 8px; }
            .page h1 { font-size: 26pt; font-weight: 400; margin: 0 0 10px; color: #17365D; }
            .page h2 { font-size: 16pt; font-weight: 400; margin: 16px 0 6px; color: #2F5496; }
            .page h3 { font-size: 13pt; font-weight: 400; margin: 14px 0 4px; color: #1F3763; }
            .page h4, .page h5, .page h6 { font-size: 11pt; font-weight: 600; margin: 12px 0 4px; color: #2F5496; }
            .page ul, .page ol { margin: 0 0 8px; padding-left: 28px; }
            .page .tab { display: inline-block; width: 48px; }
            .page .link { color: #0563C1; text-decoration: underline; }
            .page hr.break { border: 0; border-top: 1px dashed #C5CBD3; margin: 24px -80px; }
            .page img { max-width: 100%; height: auto; vertical-align: middle; }
            .page .pic { color: #6B7280; font-style: italic; }
            table.wtable { border-collapse: collapse; margin: 0 0 10px; width: 100%; }
            table.wtable td { border: 1px solid #BFC5CD; padding: 4px 6px; vertical-align: top; }
            table.wtable td p { margin: 0; }
            table.wtable td.merged { border-top: 0; }
            """, bodyClass: "word"), null);

        case ".pptx":
        case ".pptm":
        case ".ppsx":
          return SlidesPage(path);

        case ".xlsx":
        case ".xlsm":
          return SheetsPage(path);

        case ".htm":
        case ".html":
          // The file's whole text, including any html and head tags of its own, goes unescaped
          // into Page's body, and the policy in Page's head still limits what the page can load.
          return new(NativeMode.Html, Page(Path.GetFileName(path), File.ReadAllText(path)), null);

        case ".rsmf":
          return RsmfPage(path);

        case ".rtf":
          // Latin1 maps each byte to one char, so the \'hh escapes that RtfText turns into chars
          // line up with the file's bytes. The '\n' breaks it emits become the paragraphs that
          // Text renders.
          return Text(Path.GetFileName(path), RtfText(File.ReadAllText(path, Encoding.Latin1)).Split('\n'), "Text from the RTF file; formatting isn't shown.");

        default:
          // Older spreadsheet formats get None with no message, and this check runs before
          // NativeViewers so no viewer is tried for them.
          if (OtherSpreadsheets.Contains(ext))
            return new(NativeMode.None, null, null);

          // A null result means no viewer took the file, so the text checks below get their turn.
          var viewer = NativeViewers.Render(path);
          if (viewer is not null)
            return viewer;

          // A known text extension is enough even for an empty file, which then shows an empty
          // pre. Otherwise the byte sniff decides, and it rejects empty files.
          if (PlainText.Contains(ext) || LooksLikeText(path))
            return new(NativeMode.Html, Page(Path.GetFileName(path), "<pre>" + E(ReadText(path)) + "</pre>"), null);

          return FileKinds.Unknown(path);
      }
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException or XmlException or UnauthorizedAccessException or ArgumentException or KeyNotFoundException or IndexOutOfRangeException or OverflowException or FormatException or NotSupportedException or InvalidOperationException or OutOfMemoryException)
    {
      // Only the exception types in the filter reach this point; any other exception leaves
      // Render. A JsonException from RSMF parsing arrives here as InvalidDataException, and a bad
      // \'hh hex pair in RTF arrives as FormatException.
      const string unreadable = "This file couldn't be read; it may be damaged, locked by another program, or saved in a way the viewer doesn't know. Use the open button above to see it in its own program.";
      // If building the fallback itself fails to read the file, the message is still returned with
      // None mode.
      try { return FileKinds.Unknown(path, unreadable); }
      catch (Exception inner) when (inner is IOException or UnauthorizedAccessException) { return new(NativeMode.None, null, unreadable); }
    }
  }

  /// <summary>
  /// Loads an RSMF file's chat into the conversation view (<see cref="ChatPrintPage"/>). Throws
  /// <see cref="InvalidDataException"/> when the chat inside the file can't be read.
  /// </summary>
  public static NativeRendering RsmfPage(string path)
  {
    // RsmfReader stages what it decodes from the file in a temporary folder, which is removed once the view is built.
    var stage = Path.Combine(Path.GetTempPath(), "valvarex-rsmf-" + Guid.NewGuid().ToString("N")[..8]);
    // The staging folder name takes the first 8 hex digits of a new Guid, so concurrent renders
    // use separate folders.
    try
    {
      var chat = RsmfReader.Read(path, stage).Chat;
      return new(NativeMode.Html, Page(Path.GetFileName(path), ChatPrintPage.Body(chat, ChatPrintPage.All(chat)),
        null, """
          body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#1F2328;background:#fff;margin:0}
          .conv{break-after:page}.conv:last-child{break-after:auto}
          h1{font-size:18px;margin:0 0 6px;color:#0F5257}
          .meta{color:#57606A;font-size:12px;margin-bottom:4px}
          .people{margin:8px 0 4px}.chip{display:inline-block;border:1px solid #D0D7DE;border-radius:12px;padding:2px 9px 2px 3px;margin:0 6px 6px 0;font-size:12px}
          .chip .av{width:18px;height:18px;font-size:8px;margin-right:5px;vertical-align:middle}
          .count{color:#57606A;margin-left:3px}
          .summary{font-weight:600;margin:4px 0 10px}
          .day{text-align:center;margin:14px 0 8px}.day span{background:#E7F0F0;color:#0F5257;border-radius:10px;padding:2px 12px;font-size:12px;font-weight:600}
          .m{display:flex;gap:10px;margin:0 0 10px;break-inside:avoid}
          .m.reply{margin-left:44px}
          .av{flex:none;display:inline-flex;align-items:center;justify-content:center;width:32px;height:32px;border-radius:50%;color:#fff;font-weight:600;font-size:12px;overflow:hidden}
          .av img{width:100%;height:100%;object-fit:cover}
          .who{font-weight:600;color:#0F5257}
          .t{color:#57606A;font-size:11px;margin-left:6px}
          .flag{font-size:11px;margin-left:6px;color:#9A3412}
          .quote{border-left:3px solid #E0A100;color:#57606A;font-size:12px;padding:1px 8px;margin:3px 0}
          .body{white-space:pre-wrap;word-wrap:break-word;margin-top:2px}
          .pic{margin-top:6px}.pic img{max-width:440px;max-height:520px;border:1px solid #D0D7DE;border-radius:4px}
          .card{display:inline-block;border:1px solid #D0D7DE;border-radius:6px;padding:5px 10px;margin:6px 6px 0 0;font-size:12px}
          .card .sz{color:#57606A;margin-left:10px}
          .rx{margin-top:4px}.rx span{display:inline-block;background:#F3F4F6;border-radius:10px;padding:1px 8px;margin-right:4px;font-size:12px}
          .ev{color:#57606A;font-style:italic;font-size:12px;margin:0 0 8px 42px}
          """), null);
    }
    catch (System.Text.Json.JsonException)
    {
      // The JSON failure is rethrown as InvalidDataException, a type Render's catch filter
      // accepts, so the caller gets the unreadable message rather than a crash.
      throw new InvalidDataException("The chat inside this RSMF file can't be read.");
    }
    finally
    {
      // The finally block runs after both success and the rethrow, and it deletes the folder
      // recursively. IO and access errors during removal are ignored so they don't hide the result
      // or the original exception.
      try { if (Directory.Exists(stage)) Directory.Delete(stage, true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* temp staging is self-cleaning */ }
    }
  }

  /// <summary>The mail's head and rendering as an HTML page ready for <see cref="Render"/></summary>
  public static string EmailPage(EmailContent m)
  {
    // The header block is built first, then the body, in one builder that the local Row function
    // also writes to.
    var sb = new StringBuilder();
    sb.Append("<div class='mail'><h1>").Append(E(m.Subject ?? "(no subject)")).Append("</h1><table class='head'>");
    Row("From", m.From);
    // The date uses the current culture's full weekday and month names plus its short time
    // pattern. A null Sent makes the value null, so Row leaves the line out.
    Row("Sent", m.Sent is { } sent ? $"{sent:dddd d MMMM yyyy}, {sent:t}" : null);
    Row("To", m.To);
    Row("Cc", m.Cc);
    Row("Bcc", m.Bcc);
    // Attachment names are joined with "; " into a single encoded cell, and the row is omitted
    // when the list is empty.
    if (m.Attachments.Count > 0) Row("Attachments", string.Join("; ", m.Attachments));
    sb.Append("</table></div><div class='body'>");

    // The HTML body goes in unescaped, trimmed by BodyOf. A plain-text body is encoded and placed
    // in a pre so its line breaks survive.
    if (!string.IsNullOrWhiteSpace(m.BodyHtml)) sb.Append(BodyOf(m.BodyHtml));
    else sb.Append("<pre class='text'>").Append(E(m.BodyText ?? "")).Append("</pre>");

    sb.Append("</div>");
    // The check matches an img tag whose src starts with http: or https:, quoted or not. It only
    // decides whether the note is shown, while Page's policy and its img rule keep such pictures
    // from loading either way. A src of cid:part1 does not match.
    var remote = m.BodyHtml != null && Regex.IsMatch(m.BodyHtml, "<img[^>]+src\\s*=\\s*[\"']?https?:", RegexOptions.IgnoreCase);
    return Page(m.Subject ?? "Email", sb.ToString(),
      remote ? "Pictures linked from the internet aren't loaded, so nothing is sent from this PC." : null);

    void Row(string name, string? value)
    {
      // The label is a fixed word from this method and is not encoded; only the value is. Null or
      // whitespace values add no row.
      if (!string.IsNullOrWhiteSpace(value)) sb.Append("<tr><th>").Append(name).Append("</th><td>").Append(E(value)).Append("</td></tr>");
    }
  }

  /// <summary>The document part of an HTML message, pulled out of its <c>&lt;html&gt;</c> shell</summary>
  private static string BodyOf(string html)
  {
    // From here, "from" points just past the '>' of the opening body tag. If "<body" has no later
    // '>', IndexOf gives -1 and +1 makes it 0, which the final check treats as no body found.
    var from = html.IndexOf("<body", StringComparison.OrdinalIgnoreCase);
    if (from >= 0) from = html.IndexOf('>', from) + 1;
    var to = html.LastIndexOf("</body>", StringComparison.OrdinalIgnoreCase);

    // Styles set before the body are kept
    var style = "";
    // Only the first style block is kept, and only when it starts before the body or the message
    // has no body tag.
    var s = html.IndexOf("<style", StringComparison.OrdinalIgnoreCase);
    if (s >= 0 && (from < 0 || s < from))
    {
      var e = html.IndexOf("</style>", s, StringComparison.OrdinalIgnoreCase);
      // The +8 covers the length of "</style>" so the closing tag is included.
      if (e > s) style = html[s..(e + 8)];
    }

    // With a usable body range only its inner part is returned after the style. Otherwise the
    // whole input is returned, and the style text is then repeated in front of it.
    return style + (from > 0 && to > from ? html[from..to] : html);
  }

  private static NativeRendering SlidesPage(string path)
  {
    // The archive stays open until the method ends, because Paragraphs opens entry streams from
    // it.
    using var zip = ZipFile.OpenRead(path);

    // The order is in the file name (ppt/slides/slide12.xml), and plain alphabetical sorting puts 12 before 2.
    var slides = zip.Entries
      .Where(e => e.FullName.StartsWith("ppt/slides/slide", StringComparison.OrdinalIgnoreCase)
                  && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
      .OrderBy(e => int.TryParse(new string(e.Name.Where(char.IsDigit).ToArray()), out var n) ? n : 0)
      .ToList();

    var sb = new StringBuilder();
    var page = 0;
    foreach (var slide in slides)
    {
      // The label counts slides in sorted order, so gaps in the file numbers don't show. Entries
      // whose names hold no digits sort as 0 and come first.
      sb.Append("<section class='slide'><div class='label'>Slide ").Append(++page).Append("</div>");
      // Slide XML uses "p" paragraphs, "t" text runs and "br" breaks; no tab element is passed.
      // Empty paragraphs are dropped so spacer lines don't show.
      foreach (var paragraph in Paragraphs(slide, "p", "t", null, "br").Where(p => p.Length > 0))
        sb.Append("<p>").Append(E(paragraph)).Append("</p>");
      sb.Append("</section>");
    }

    return new(NativeMode.Html, Page(Path.GetFileName(path), sb.ToString(),
      "Text from the slides; layout and pictures aren't shown."), null);
  }

  /// <summary>
  /// The cap applies to each sheet separately, not to the workbook as a whole.
  /// </summary>
  public const int MaxSheetRows = 1000;

  private static NativeRendering SheetsPage(string path)
  {
    var sb = new StringBuilder();
    foreach (var name in ExcelReader.SheetNames(path))
    {
      sb.Append("<h2>").Append(E(name)).Append("</h2><table class='grid'>");
      // With using var inside the loop, each sheet's reader is disposed at the end of its
      // iteration before the next one opens.
      using var reader = ExcelReader.Open(path, name);
      // A sheet with no header row gives an empty array, so the header row is empty and colspan
      // falls back to 1.
      var names = reader.ReadHeader() ?? [];
      sb.Append("<tr>");
      foreach (var n in names) sb.Append("<th>").Append(E(n)).Append("</th>");
      sb.Append("</tr>");

      var shown = 0;
      while (reader.Read() is { } row)
      {
        // The pre-increment means rows 1 to 1000 are written, and reading row 1001 writes the note
        // and stops the loop.
        if (++shown > MaxSheetRows)
        {
          sb.Append($"<tr><td colspan='{Math.Max(1, names.Length)}' class='more'>Only the first {MaxSheetRows:N0} rows are shown.</td></tr>");
          break;
        }

        sb.Append("<tr>");
        foreach (var cell in row.Values) sb.Append("<td>").Append(E(cell)).Append("</td>");
        sb.Append("</tr>");
      }

      sb.Append("</table>");
    }

    return new(NativeMode.Html, Page(Path.GetFileName(path), sb.ToString(),
      "Values from the workbook; formatting and charts aren't shown."), null);
  }

  /// <summary>All the paragraphs of one entry — one string per paragraph, with the element names the part uses</summary>
  private static List<string> Paragraphs(ZipArchiveEntry entry, string paragraph, string text, string? tab, string? lineBreak)
  {
    // Element names are compared by local name only, so "a:p" matches "p" whatever the namespace
    // prefix.
    var result = new List<string>();
    using var stream = entry.Open();
    // Prohibiting DTDs makes a part with a DOCTYPE throw XmlException, which Render catches.
    using var xml = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, IgnoreComments = true });

    var current = new StringBuilder();
    var inParagraph = false;
    while (xml.Read())
    {
      if (xml.NodeType == XmlNodeType.Element)
      {
        if (xml.LocalName == paragraph)
        {
          inParagraph = true;
          current.Clear();
          // A self-closing paragraph has no end element, so it is recorded as an empty string
          // right away.
          if (xml.IsEmptyElement) { result.Add(""); inParagraph = false; }
        }
        else if (xml.LocalName == text && inParagraph && !xml.IsEmptyElement)
          current.Append(xml.ReadElementContentAsString());
        else if (xml.LocalName == tab && inParagraph)
          current.Append('\t');
        else if (xml.LocalName == lineBreak && inParagraph)
          current.Append('\n');
      }
      else if (xml.NodeType == XmlNodeType.EndElement && xml.LocalName == paragraph && inParagraph)
      {
        // Text is only collected between a paragraph's start and end, so runs outside any
        // paragraph are ignored. A tab or lineBreak passed as null never matches, because
        // LocalName is never null.
        result.Add(current.ToString());
        inParagraph = false;
      }
    }

    return result;
  }

  private static NativeRendering Text(string title, IEnumerable<string> paragraphs, string? note)
  {
    var sb = new StringBuilder("<div class='doc'>");
    foreach (var paragraph in paragraphs)
      sb.Append(paragraph.Length == 0 ? "<p>&nbsp;</p>" : "<p>" + E(paragraph).Replace("\n", "<br>") + "</p>");
    sb.Append("</div>");

    return new(NativeMode.Html, Page(title, sb.ToString(), note), null);
  }

  private static string ReadText(string path)
  {
    // With byte-order-mark detection on, UTF-16 and UTF-32 files with a mark are decoded
    // correctly; otherwise UTF-8 is used.
    using var reader = new StreamReader(path, Encoding.UTF8, true);
    // At most 2,000,000 chars are read, which bounds the size of the pre on very large logs.
    var buffer = new char[2_000_000];
    var read = reader.ReadBlock(buffer, 0, buffer.Length);
    var text = new string(buffer, 0, read);
    // If the reader hasn't reached the end, the text was cut and a marker is added.
    return reader.EndOfStream ? text : text + "\n\n… (the rest of the file isn't shown)";
  }

  // A file that starts with a UTF-16 mark, or holds no zero bytes in its head, is taken as plain text
  private static bool LooksLikeText(string path)
  {
    // Only the first 8192 bytes are checked.
    var head = new byte[8192];
    using var stream = File.OpenRead(path);
    var read = stream.Read(head, 0, head.Length);
    if (read == 0) return false;
    // UTF-16 text holds zero bytes even for plain letters ("A" is 41 00), so its byte-order mark
    // is accepted before the zero-byte test.
    if (read >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF))) return true;
    return !((ReadOnlySpan<byte>)head)[..read].Contains((byte)0);
  }

  /// <summary>The words in an RTF file, with the commands left out</summary>
  /// <remarks>The text itself can be ANSI-escaped (<c>\'e9</c>) and uses <c>\par</c> for paragraph breaks.</remarks>
  public static string RtfText(string rtf)
  {
    // skip is non-zero while inside a group whose text is dropped. The stack remembers, for each
    // open brace, whether the enclosing group was being skipped.
    var sb = new StringBuilder();
    var skip = 0;
    var skipGroups = new Stack<bool>();

    for (var i = 0; i < rtf.Length; i++)
    {
      var c = rtf[i];
      if (c == '{') { skipGroups.Push(skip > 0); continue; }
      // A closing brace restores the outer group's state; one with no match resets skipping to
      // off.
      if (c == '}') { if (skipGroups.Count > 0) skip = skipGroups.Pop() ? 1 : 0; else skip = 0; continue; }

      if (c == '\\' && i + 1 < rtf.Length)
      {
        var n = rtf[i + 1];
        if (n is '\\' or '{' or '}') { if (skip == 0) sb.Append(n); i++; continue; }          // escaped characters
        // \'hh gives one byte from two hex digits, cast straight to a char, and i moves past the
        // quote and both digits. Digits that aren't hex throw FormatException.
        if (n == '\'' && i + 3 < rtf.Length) { if (skip == 0) sb.Append((char)Convert.ToByte(rtf.Substring(i + 2, 2), 16)); i += 3; continue; }
        // \* marks an ignorable destination, and its whole group is dropped until the matching
        // brace pops the stack.
        if (n == '*') { skip++; i++; continue; }                                              // destination we don't keep

        // A control word is read as letters, then an optional signed number, then one delimiting
        // space. For "\fs24 Hello", word is "fs", param is "24", and j lands on "H". A backslash
        // followed by any other symbol gives an empty word, and that symbol is then read as
        // ordinary text.
        var j = i + 1;
        while (j < rtf.Length && char.IsLetter(rtf[j])) j++;
        var word = rtf[(i + 1)..j];
        var paramStart = j;
        while (j < rtf.Length && (char.IsDigit(rtf[j]) || rtf[j] == '-')) j++;                // the numeric parameter
        var param = rtf[paramStart..j];
        if (j < rtf.Length && rtf[j] == ' ') j++;                                             // one space follows a command

        // \uN gives the character itself (negative N counts from 65536), and the fallback
        // character that follows it is passed over.
        if (word == "u" && int.TryParse(param, out var code))
        {
          if (skip == 0) sb.Append((char)(code < 0 ? code + 65536 : code));
          if (j + 1 < rtf.Length && rtf[j] == '\\' && rtf[j + 1] == '\'') j = Math.Min(rtf.Length, j + 4);
          else if (j < rtf.Length && rtf[j] is not ('{' or '}' or '\\')) j++;
          // j - 1 is used because the loop's own i++ moves on to j.
          i = j - 1;
          continue;
        }

        // The "or" patterns bind to word, so this reads as skip == 0 and word being one of the
        // listed names. Skipping ends at the group's closing brace.
        if (skip == 0 && word is "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict" or "header" or "footer" or "listtable" or "listoverridetable")
        { skip = 1; }                                                                        // groups that are layout, not the document text

        // Paragraph, line and table-row commands all become line breaks, which Render later splits
        // on.
        if (skip == 0 && word is "par" or "line" or "row") sb.Append('\n');
        else if (skip == 0 && word == "tab") sb.Append('\t');
        i = j - 1;
        continue;
      }

      // Raw CR and LF in RTF source are only formatting, so they are never copied into the text.
      if (skip == 0 && c != '\r' && c != '\n') sb.Append(c);
    }

    // Trim removes the leading and trailing breaks left by commands at the edges.
    return sb.ToString().Trim();
  }

  /// <summary>
  /// Every piece of file text placed in the page goes through this HTML encoding, except HTML
  /// bodies that are inserted on purpose.
  /// </summary>
  private static string E(string s) => WebUtility.HtmlEncode(s);

  /// <summary>Places the content inside a page that's readable and can't reach out to the internet</summary>
  public static string Page(string title, string body, string? note = null, string? extraStyles = null, string? bodyClass = null) => $$"""
    <!doctype html><html><head><meta charset="utf-8"><title>{{E(title)}}</title>
    <meta http-equiv="Content-Security-Policy" content="default-src 'none'; img-src data: cid:; style-src 'unsafe-inline'">
    <style>
      body { font-family: 'Segoe UI', sans-serif; font-size: 14px; color: #1F2937; margin: 0; padding: 18px 22px; background: #fff; }
      .note { font-size: 12px; color: #6B7280; margin: -4px 0 14px; }
      .mail h1 { font-size: 19px; font-weight: 600; margin: 0 0 10px; }
      table.head { border-collapse: collapse; margin-bottom: 14px; }
      table.head th { text-align: left; color: #6B7280; font-weight: 600; padding: 2px 14px 2px 0; vertical-align: top; white-space: nowrap; }
      table.head td { padding: 2px 0; }
      .mail { border-bottom: 1px solid #E5E7EB; margin-bottom: 14px; }
      pre { white-space: pre-wrap; word-wrap: break-word; font-family: Consolas, monospace; font-size: 13px; }
      pre.text { font-family: 'Segoe UI', sans-serif; font-size: 14px; }
      .doc p { margin: 0 0 8px; line-height: 1.45; }
      .slide { border: 1px solid #E5E7EB; border-radius: 6px; padding: 12px 16px; margin-bottom: 12px; }
      .slide .label { font-size: 12px; color: #3A3F45; font-weight: 600; margin-bottom: 6px; }
      table.grid { border-collapse: collapse; margin-bottom: 18px; font-size: 13px; }
      table.grid th, table.grid td { border: 1px solid #E5E7EB; padding: 3px 8px; text-align: left; vertical-align: top; }
      table.grid th { background: #F3F5F8; }
      .more { color: #6B7280; font-style: italic; }
      h2 { font-size: 15px; color: #3A3F45; margin: 16px 0 6px; }
      img:not([src^="data:"]) { display: none; }
      {{extraStyles ?? ""}}
    </style></head><body{{(bodyClass is null ? "" : " class='" + bodyClass + "'")}}>
    {{(note is null ? "" : "<div class='note'>" + E(note) + "</div>")}}{{body}}
    </body></html>
    """;

  private static readonly HashSet<string> AsIs = new(StringComparer.OrdinalIgnoreCase)
    { ".pdf", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp", ".svg", ".ico", ".avif" };

  private static readonly HashSet<string> PlainText = new(StringComparer.OrdinalIgnoreCase)
    { ".txt", ".csv", ".log", ".dat", ".md", ".tsv" };

  // No native reader for these spreadsheet flavours
  private static readonly HashSet<string> OtherSpreadsheets = new(StringComparer.OrdinalIgnoreCase)
    { ".xls", ".xlsb", ".xlt", ".xltx", ".xltm" };
}
