using Studio.Formats.Chat;
using Studio.Formats.Natives;
using XstReader;

namespace Studio.Processing.Unpack;

/// <summary>
/// Reads the messages of a PST or OST, folder by folder. Teams items are handed back as chat
/// items (their attachments saved under the chat folder); everything else as e-mail.
/// </summary>
public static class PstMail
{
    public static IEnumerable<MailboxMessage> Read(string path, CancellationToken cancel, string chatFolder)
    {
        XstFile file;
        try { file = new XstFile(path); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            throw new ProcessingFailure(FailureKind.Corrupt, "the mailbox couldn't be read", ex);
        }
        using (file)
        {
            var pending = new Stack<XstFolder>();
            pending.Push(file.RootFolder);
            var teams = 0;
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                foreach (var sub in folder.GetFolders().Reverse()) pending.Push(sub);
                foreach (var message in folder.GetMessages())
                {
                    var cls = message.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagMessageClass) as string ?? "";
                    var where = folder.Path.Replace('/', '\\');
                    if (TeamsPstReader.IsTeams(cls))
                        yield return new MailboxMessage(where, new EmailData(),
                            TeamsPstReader.ToItem(message, cls, folder, chatFolder, teams++));
                    else
                        yield return new MailboxMessage(where, Mail(message, cls));
                    message.ClearContents();
                }
            }
        }
    }

    private static EmailData Mail(XstMessage m, string cls)
    {
        var body = m.GetBody();
        var html = body?.Format == XstMessageBodyFormat.Html ? body.Text : null;
        var mail = new EmailData
        {
            From = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress) is string address
                ? (m.From is { } name && name != address ? $"{name} <{address}>" : address) : m.From ?? "",
            To = string.Join("; ", m.Recipients.To.Select(r => r.DisplayName is { } n && r.Address is { } a ? $"{n} <{a}>" : r.Address ?? r.DisplayName)),
            Subject = m.Subject ?? "",
            Sent = m.Date is { } sent ? new DateTimeOffset(sent, TimeSpan.Zero) : null,
            MessageId = m.InternetMessageId is { Length: > 0 } id ? $"<{id.Trim('<', '>')}>" : null,
            Conversation = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagConversationTopic) as string,
            Html = html,
            Body = body?.Format == XstMessageBodyFormat.PlainText ? body.Text : html is null ? "" : EmailReader.HtmlToText(html),
            MessageClass = cls.Length > 0 ? cls : null,
        };
        mail.Kind = OutlookItem.KindOf(mail.MessageClass);
        mail.Set(OutlookItem.ItemKind, mail.Kind);
        mail.Set(OutlookItem.MessageClass, mail.MessageClass);
        mail.Set(OutlookItem.Importance, m.Importance switch
        {
            ElementProperties.MessageImportance.Low => "Low", ElementProperties.MessageImportance.High => "High", _ => null
        });
        var index = 0;
        foreach (var a in m.Attachments.VisibleFiles())
        {
            index++;
            var file = a.LongFileName ?? a.FileName ?? a.DisplayName ?? $"Attachment {index}";
            var temp = Path.GetTempFileName();
            try
            {
                a.SaveToFile(temp);
                mail.Attachments.Add(new Unpacked(file, File.ReadAllBytes(temp)));
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or FormatException)
            {
                mail.Problems.Add((file, new ProcessingFailure(FailureKind.Corrupt, "the attachment couldn't be decoded", ex)));
            }
            finally { File.Delete(temp); }
        }
        return mail;
    }
}
