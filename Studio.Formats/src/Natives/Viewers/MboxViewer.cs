using System.IO;
using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// An mbox mail folder: messages of plain text, each starting with a line that reads
/// "From " and ending where the next one begins. Every message is read with the plain text
/// part of it (or the text of its HTML part); pictures and the mail's formatting aren't shown.
/// </summary>
internal static class MboxViewer
{
    public const int MaxMessages = 200;
    private const int MaxBody = 100_000;

    public static NativeRendering Render(string path)
    {
        var messages = new List<EmailContent>();
        var truncated = false;

        // The bytes are passed through untouched: message parts are read by `EmailReader` each in its
        // own encoding, which is not this stream's.
        using (var reader = new StreamReader(path, Encoding.Latin1))
        {
            var current = new StringBuilder();
            var inMessage = false;

            void Flush()
            {
                if (current.Length == 0) return;
                try
                {
                    messages.Add(EmailReader.ReadEml(Encoding.Latin1.GetBytes(current.ToString())));
                }
                catch (Exception e) when (e is ArgumentException or FormatException or InvalidDataException) { }
                current.Clear();
            }

            while (reader.ReadLine() is { } line)
            {
                if (line.StartsWith("From ", StringComparison.Ordinal))
                {
                    Flush();
                    // At the limit the loop stops before starting another message; the one just
                    // flushed is the last kept.
                    if (messages.Count >= MaxMessages) { truncated = true; break; }
                    inMessage = true;
                    continue;
                }
                // Text before any "From " line is taken as a message of its own, but leading blank
                // lines are not.
                if (!inMessage) { if (line.Length == 0) continue; inMessage = true; }
                // ">From " lines are how mbox escapes a message body that would otherwise look like the start of the next one.
                current.Append(line.StartsWith(">From ", StringComparison.Ordinal) ? line[1..] : line).Append("\r\n");
            }
            // After a stop at the limit the current buffer is empty, so there is nothing left to
            // flush.
            if (!truncated) Flush();
        }

        if (messages.Count == 0)
            return FileKinds.Unknown(path, "No messages were found in this mailbox file.");

        var sb = new StringBuilder();
        foreach (var m in messages)
        {
            sb.Append("<div class='msg'><h2>").Append(ViewerKit.E(m.Subject ?? "(no subject)")).Append("</h2><table class='head'>");
            Row("From", m.From);
            Row("Sent", m.Sent is { } sent ? ViewerKit.When(sent) : null);
            Row("To", m.To);
            Row("Cc", m.Cc);
            if (m.Attachments.Count > 0) Row("Attachments", string.Join("; ", m.Attachments));
            sb.Append("</table>");

            // The HTML part is used only when the plain text part is missing or blank.
            var body = string.IsNullOrWhiteSpace(m.BodyText) ? m.BodyHtml is { } html ? EmailReader.HtmlToText(html) : ""
                                                             : m.BodyText;
            if (body.Length > MaxBody) body = body[..MaxBody] + "\n\n… (the rest of this message isn't shown)";
            sb.Append("<pre class='text'>").Append(ViewerKit.E(body.Trim())).Append("</pre></div>");
        }

        var note = truncated ? $"Only the first {MaxMessages:N0} messages are shown."
            : messages.Count == 1 ? "1 message."
            : $"{messages.Count:N0} messages, in the order they are stored.";

        return ViewerKit.Html(Path.GetFileName(path), sb.ToString(), note + " Message text only; pictures and formatting aren't shown.");

        void Row(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                sb.Append("<tr><th>").Append(name).Append("</th><td>").Append(ViewerKit.E(value)).Append("</td></tr>");
        }
    }
}
