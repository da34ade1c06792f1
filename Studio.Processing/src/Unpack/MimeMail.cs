/*
 * Converts between raw mail bytes and EmailData, using MimeKit for all MIME parsing and writing.
 * ReadEml loads one message and hands it to FromMessage, which maps headers onto EmailData and its
 * Outlook item fields, picks a body and collects attachments. It recurses into attached messages
 * and records undecodable parts in Problems instead of failing the whole mail. ReadMbox lazily
 * yields each mailbox message as a numbered .eml entry. WriteEml goes the other way, rebuilding
 * headers and a nested multipart body whose boundaries are derived from a hash of the mail's main
 * fields.
 */
using System.Text;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;
using Studio.Formats.Natives;   // HtmlToText

namespace Studio.Processing.Unpack;

/// <summary>
/// E-mail in both directions. Unpacking reads a raw RFC 5322 message (and mbox
/// mailboxes) into <see cref="EmailData"/>; rebuilding writes one back out.
/// MIME parsing and writing are MimeKit's — the only mail logic hand-rolled here is
/// reading Outlook's item fields out of the headers a mailer left behind.
/// </summary>
public static class MimeMail
{
    // MARK: Unpacking

    /// <summary>A raw RFC 5322 message ('.eml').</summary>
    public static EmailData ReadEml(byte[] data)
    {
        MimeMessage message;
        try
        {
            using var stream = new MemoryStream(data, false);
            // MimeKit signals an unparsable message with FormatException, which is rewrapped here
            // as a Corrupt processing failure.
            message = MimeMessage.Load(stream);
        }
        catch (FormatException ex)
        {
            throw new ProcessingFailure(FailureKind.Corrupt, "the email couldn't be read", ex);
        }
        return FromMessage(message);
    }

    /// <summary>
    /// Also called for each attached message, so nested mails get their own EmailData under
    /// Unpacked.Mail.
    /// </summary>
    internal static EmailData FromMessage(MimeMessage message)
    {
        // Blank trims and turns whitespace-only values into null. MimeKit exposes the Message-Id
        // without angle brackets, so they are added back here.
        var mail = new EmailData
        {
            From = Join(message.From),
            To = Join(message.To),
            Cc = Join(message.Cc),
            Bcc = Join(message.Bcc),
            Subject = Blank(message.Subject),
            MessageId = Blank(message.MessageId) is { } id ? $"<{id}>" : null,
            ConversationIndex = Blank(message.Headers["Thread-Index"]),
            Conversation = Blank(message.Headers["Thread-Topic"])
        };

        if (message.Headers.Contains(HeaderId.Date))
        {
            // Sent is only filled when a Date header really exists, rather than taking whatever
            // message.Date reports for a missing one.
            mail.Sent = message.Date;
        }
        // Receipt time comes from the date after the last ';' of the first Received header.
        if (message.Headers.FirstOrDefault(h => h.Id == HeaderId.Received) is { Value: { } received }
            && received.LastIndexOf(';') is >= 0 and var split
            && DateUtils.TryParse(received[(split + 1)..].Trim(), out var when))
        {
            // Only the first Received header is read. Splitting at the last ';' keeps a ';' in the
            // route part from cutting the date. With no ';' or an unparsable tail, Received stays
            // unset.
            mail.Received = when;
        }
        mail.Set(OutlookItem.ItemKind, "Email");

        // Normal importance and any other value map to null.
        mail.Set(OutlookItem.Importance, message.Importance switch
        {
            MessageImportance.Low => "Low", MessageImportance.High => "High", _ => null
        });
        // Personal and Private must match exactly, ignoring case, while Confidential matches as a
        // substring, so "Company-Confidential" becomes "Confidential".
        var sensitivity = Blank(message.Headers["Sensitivity"]);
        mail.Set(OutlookItem.Sensitivity, sensitivity switch
        {
            { } s when s.Equals("Personal", StringComparison.OrdinalIgnoreCase) => "Personal",
            { } s when s.Equals("Private", StringComparison.OrdinalIgnoreCase) => "Private",
            { } s when s.Contains("Confidential", StringComparison.OrdinalIgnoreCase) => "Confidential",
            _ => null
        });
        mail.Set(OutlookItem.Categories, Blank(message.Headers["Keywords"]));
        // Stripping then re-adding brackets leaves exactly one pair, so "<a@b>" and "a@b" both
        // become "<a@b>".
        mail.Set(OutlookItem.InReplyTo, Blank(message.InReplyTo) is { } reply ? $"<{reply.Trim('<', '>')}>" : null);
        if (message.References.Count > 0)
        {
            mail.Set(OutlookItem.References, string.Join(" ", message.References.Select(r => $"<{r}>")));
        }

        // OnBehalfOf is recorded only when a Sender header exists and its address differs from the
        // first From mailbox, compared case-insensitively. The value stored is that From mailbox.
        if (message.Sender is { } sender
            && message.From.Mailboxes.FirstOrDefault() is { } principal
            && !string.Equals(sender.Address, principal.Address, StringComparison.OrdinalIgnoreCase))
        {
            mail.Set(OutlookItem.OnBehalfOf, principal.ToString());
        }

        mail.Html = message.HtmlBody;
        // Body is never null: it is the plain-text part, else text converted from the HTML, else
        // "".
        mail.Body = message.TextBody ?? (mail.Html is null ? "" : EmailReader.HtmlToText(mail.Html));

        // The counter advances for every attachment, including failed ones, so a third unnamed
        // attachment is "Attachment 3".
        var index = 0;
        foreach (var part in message.Attachments)
        {
            index++;
            try
            {
                switch (part)
                {
                    // Case order matters: a MessagePart holding a message is handled first, and
                    // one without a message reaches the last case and becomes a Problem. Entities
                    // matching no case are skipped.
                    case MessagePart part2 when part2.Message is not null:
                    {
                        // A forwarded .eml — keep it readable as a mail of its own
                        using var inner = new MemoryStream();
                        // The attached message is kept both as serialized .eml bytes and as parsed
                        // EmailData.
                        part2.Message.WriteTo(FormatOptions.Default, inner);
                        var name = part2.ContentDisposition?.FileName
                            ?? $"{Safe(part2.Message.Subject, $"Attached message {index}")}.eml";
                        mail.Attachments.Add(new Unpacked(name, inner.ToArray()) { Mail = FromMessage(part2.Message) });
                        break;
                    }
                    case MimePart file:
                        using (var stream = new MemoryStream())
                        {
                            // A part with no content yields a zero-length attachment.
                            file.Content?.DecodeTo(stream);
                            mail.Attachments.Add(new Unpacked(file.FileName ?? $"Attachment {index}", stream.ToArray()));
                        }
                        break;
                    case MessagePart:
                        mail.Problems.Add((part.ContentDisposition?.FileName ?? $"Attached message {index}",
                                           new ProcessingFailure(FailureKind.Corrupt, "the attached message is empty")));
                        break;
                }
            }
            catch (Exception ex) when (ex is FormatException or InvalidOperationException or IOException)
            {
                // A part that fails to decode is recorded under its name or positional fallback,
                // and the loop goes on with the next part.
                mail.Problems.Add((part.ContentDisposition?.FileName ?? $"Attachment {index}",
                                   new ProcessingFailure(FailureKind.Corrupt, "the attachment couldn't be decoded", ex)));
            }
        }
        // Inline images the HTML draws from — kept as extraction, not rendering
        if (mail.Html is { Length: > 0 } shown)
        {
            // Only non-attachment parts whose Content-ID the HTML references as "cid:…", ignoring
            // case, are taken. For example, Content-ID "img1" is matched by src="cid:img1".
            foreach (var part in message.BodyParts.OfType<MimePart>()
                .Where(p => !p.IsAttachment && p.ContentId is { Length: > 0 } cid
                            && shown.Contains($"cid:{cid}", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    using var stream = new MemoryStream();
                    part.Content?.DecodeTo(stream);
                    var name = part.FileName
                        ?? (MimeTypes.TryGetExtension(part.ContentType.MimeType, out var ext) ? part.ContentId + ext : part.ContentId);
                    mail.Attachments.Add(new Unpacked(name, stream.ToArray(), "", null, true));
                }
                catch (Exception ex) when (ex is FormatException or InvalidOperationException or IOException) { }
            }
        }

        return mail;
    }

    /// <summary>An .mbox mailbox, one '.eml' entry per message.</summary>
    public static IEnumerable<Unpacked> ReadMbox(string path, CancellationToken cancel)
    {
        // Because this is an iterator, the file stays open until enumeration finishes or the
        // enumerator is disposed.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var parser = new MimeParser(stream, MimeFormat.Mbox);
        var index = 0;
        while (!parser.IsEndOfStream)
        {
            cancel.ThrowIfCancellationRequested();
            MimeMessage message;
            try { message = parser.ParseMessage(cancel); }
            catch (FormatException ex)
            {
                // A parse failure on the very first message means the file can't be read as a
                // mailbox. A later failure just ends the sequence, keeping the messages already
                // yielded.
                if (index == 0) throw new ProcessingFailure(FailureKind.Corrupt, "the mailbox couldn't be read", ex);
                yield break;
            }
            index++;
            using var writer = new MemoryStream();
            message.WriteTo(FormatOptions.Default, writer);
            // The five-digit running number keeps entries in mailbox order and distinct, so a
            // seventh message titled "Hello" becomes "00007 Hello.eml".
            yield return new Unpacked($"{index:00000} {Safe(message.Subject, "Message")}.eml", writer.ToArray());
        }
    }

    // MARK: Rebuilding

    /// <summary>An edited message back out as a plain RFC 5322 ('.eml') message.</summary>
    public static byte[] WriteEml(EmailData mail)
    {
        var message = new MimeMessage();
        message.Headers.Remove(HeaderId.Date);          // MimeKit would otherwise stamp now
        // The Message-Id is removed too and only set again when the mail carries a non-empty one.
        message.Headers.Remove(HeaderId.MessageId);
        AddAddresses(message.From, mail.From);
        AddAddresses(message.To, mail.To);
        AddAddresses(message.Cc, mail.Cc);
        AddAddresses(message.Bcc, mail.Bcc);
        message.Subject = mail.Subject ?? "";
        if (mail.Sent is { } sent) message.Date = sent;
        // A value such as "< >" trims to nothing, so no Message-Id is written.
        if (mail.MessageId is { } id && id.Trim('<', '>', ' ') is { Length: > 0 } bare)
        {
            message.MessageId = bare;
        }
        if (mail.ConversationIndex is { } cIndex) message.Headers.Add("Thread-Index", cIndex);
        if (mail.Conversation is { } topic) message.Headers.Add("Thread-Topic", topic);

        // This key is used only for the multipart boundaries: the first 16 hex digits of a SHA-1
        // over From, To, Subject, Sent and Body. Rewriting the same mail therefore gives the same
        // boundaries.
        var key = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(
            string.Join("\n", [mail.From, mail.To, mail.Subject, mail.Sent?.ToString("O", System.Globalization.CultureInfo.InvariantCulture), mail.Body])))).Substring(0, 16);

        // Strings this type has no header for would go missing without a trace,
        // so they fold into the head of the text body.
        var text = mail.Body ?? "";
        // Non-email items have no headers for their fields, so Extra and Times (except Folder and
        // MessageClass) become "Label: value" lines. X-Item-Type records the item kind.
        if (mail.Kind != "Email")
        {
            var head = new StringBuilder();
            foreach (var (field, value) in mail.Extra)
            {
                if (field == OutlookItem.Folder || field == OutlookItem.MessageClass) continue;
                head.Append(field.Label).Append(": ").Append(value).Append("\r\n");
            }
            foreach (var (field, value, day) in mail.Times)
            {
                // Whole-day values are formatted by DayOf, and all others as UTC minutes, e.g. "…
                // 14:30 UTC".
                head.Append(field.Label).Append(": ")
                    .Append(day ? OutlookItem.DayOf(value) : value.UtcDateTime.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC")
                    .Append("\r\n");
            }
            // A blank line separates the folded fields from the original body text.
            if (head.Length > 0) text = head + "\r\n" + text;
            message.Headers.Add("X-Item-Type", mail.Kind);
        }
        else
        {
            // Only Importance, Sensitivity, Categories, InReplyTo and References map back to
            // headers. Any other Extra field is not written, and Importance values other than Low
            // or High leave MimeKit's default.
            foreach (var (field, value) in mail.Extra)
            {
                if (field == OutlookItem.Importance)
                {
                    if (value == "Low") message.Importance = MessageImportance.Low;
                    else if (value == "High") message.Importance = MessageImportance.High;
                }
                else if (field == OutlookItem.Sensitivity) message.Headers.Add("Sensitivity", value);
                else if (field == OutlookItem.Categories) message.Headers.Add("Keywords", value);
                else if (field == OutlookItem.InReplyTo) message.Headers.Add(HeaderId.InReplyTo, value);
                else if (field == OutlookItem.References) message.Headers.Add(HeaderId.References, value);
            }
        }

        // The body nests outward: text/plain, wrapped with HTML in multipart/alternative when HTML
        // exists, then in multipart/mixed when there are non-inline attachments. Inline images are
        // not written back.
        MimeEntity body = new TextPart("plain") { Text = text };
        if (mail.Html is { Length: > 0 } html)
        {
            var alternative = new MultipartAlternative { Boundary = "=_alt_" + key };
            alternative.Add(body);
            alternative.Add(new TextPart("html") { Text = html });
            body = alternative;
        }
        if (mail.Attachments.Any(a => !a.Inline))
        {
            var mixed = new Multipart("mixed") { Boundary = "=_mix_" + key };
            mixed.Add(body);
            foreach (var attachment in mail.Attachments.Where(a => !a.Inline))
            {
                // The MIME type is guessed from the attachment's name, and the content is always
                // base64-encoded.
                var file = new MimePart(MimeTypes.GetMimeType(attachment.Name))
                {
                    Content = new MimeContent(new MemoryStream(attachment.Data, false), ContentEncoding.Default),
                    ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
                    ContentTransferEncoding = ContentEncoding.Base64,
                    FileName = attachment.Name
                };
                mixed.Add(file);
            }
            body = mixed;
        }
        message.Body = body;

        using var output = new MemoryStream();
        message.WriteTo(FormatOptions.Default, output);
        return output.ToArray();
    }

    private static void AddAddresses(InternetAddressList list, string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Splitting on ';' mirrors the "; " separator Join uses on reading. A piece that doesn't
        // parse becomes a mailbox named with that text and an empty address, so the text is kept.
        foreach (var part in text.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (InternetAddress.TryParse(part, out var address)) list.Add(address);
            else list.Add(new MailboxAddress(part, ""));
        }
    }

    /// <summary>
    /// An empty list gives null rather than "".
    /// </summary>
    private static string? Join(InternetAddressList list) =>
        list.Count == 0 ? null : string.Join("; ", list.Select(a => a.ToString()));

    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    internal static string Safe(string? text, string fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback;
        var bad = Path.GetInvalidFileNameChars();
        var clean = new string(text.Trim().Select(c => bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        // Invalid file-name and control characters become '_', and the result is capped at 80
        // characters with trailing spaces trimmed. On Windows, "Re: a/b" becomes "Re_ a_b".
        return clean.Length > 80 ? clean[..80].TrimEnd() : clean;
    }
}
