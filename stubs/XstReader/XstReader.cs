// Stand-in for the XstReader PST library, which no registry serves. Debian's readpst (pst-utils)
// unpacks the PST into one .eml per item in a folder tree, and MimeKit reads each back. readpst's
// output doesn't keep an item's message class, so every message here reports the mail class IPM.Note.
using System.Diagnostics;
using MimeKit;

namespace XstReader
{
    /// <summary>A PST, unpacked by readpst into a temporary folder until disposed.</summary>
    public sealed class XstFile : IDisposable
    {
        private readonly string _temp;

        public XstFile(string path)
        {
            if (!File.Exists(path)) throw new FileNotFoundException("The PST isn't there.", path);
            _temp = Path.Combine(Path.GetTempPath(), "xst-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_temp);
            var start = new ProcessStartInfo("readpst") { RedirectStandardError = true, RedirectStandardOutput = true };
            foreach (var a in new[] { "-e", "-8", "-D", "-q", "-o", _temp, Path.GetFullPath(path) }) start.ArgumentList.Add(a);
            Process p;
            try { p = Process.Start(start)!; }
            catch (System.ComponentModel.Win32Exception ex) { throw new InvalidOperationException("readpst isn't installed (Debian: apt-get install pst-utils).", ex); }
            using (p)
            {
                var error = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new IOException("readpst couldn't read the PST: " + error.Result.Trim());
            }
            RootFolder = new XstFolder(_temp, "");
        }

        public XstFolder RootFolder { get; }

        public void Dispose()
        {
            try { Directory.Delete(_temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>A folder of the PST, as readpst laid it out.</summary>
    public sealed class XstFolder
    {
        private readonly string _dir;

        internal XstFolder(string dir, string path) { _dir = dir; Path = path; }

        /// <summary>The folder's path inside the PST, "Inbox/Teams" style.</summary>
        public string Path { get; }

        public IEnumerable<XstFolder> GetFolders() =>
            Directory.EnumerateDirectories(_dir).Order(StringComparer.Ordinal)
                .Select(d => new XstFolder(d, Path.Length == 0 ? System.IO.Path.GetFileName(d) : Path + "/" + System.IO.Path.GetFileName(d)));

        public IEnumerable<XstMessage> GetMessages() =>
            Directory.EnumerateFiles(_dir, "*.eml").OrderBy(f => int.TryParse(System.IO.Path.GetFileNameWithoutExtension(f), out var n) ? n : int.MaxValue)
                .Select(f => new XstMessage(f));
    }

    public enum XstMessageBodyFormat { PlainText, Html, Rtf }

    public sealed record XstMessageBody(XstMessageBodyFormat Format, string Text);

    public sealed record XstRecipient(string? DisplayName, string? Address);

    public sealed record XstRecipients(IReadOnlyList<XstRecipient> To);

    /// <summary>One item, read from the .eml readpst wrote for it.</summary>
    public sealed class XstMessage
    {
        private readonly string _file;
        private MimeMessage? _mime;

        internal XstMessage(string file) => _file = file;

        private MimeMessage Mime => _mime ??= MimeMessage.Load(_file);

        /// <summary>Lets go of the parsed message; it is read again when asked.</summary>
        public void ClearContents() => _mime = null;

        public string? Subject => Mime.Subject;
        public string? From => Mime.From.Mailboxes.FirstOrDefault() is { } f ? f.Name is { Length: > 0 } n ? n : f.Address : null;
        public DateTime? Date => Mime.Date == DateTimeOffset.MinValue ? null : Mime.Date.UtcDateTime;
        public DateTime? SubmittedTime => null;
        public DateTime? ReceivedTime => null;
        public string? InternetMessageId => Mime.MessageId;

        public ElementProperties.MessageImportance Importance => Mime.Importance switch
        {
            MimeKit.MessageImportance.High => ElementProperties.MessageImportance.High,
            MimeKit.MessageImportance.Low => ElementProperties.MessageImportance.Low,
            _ => ElementProperties.MessageImportance.Normal,
        };

        public XstRecipients Recipients => new([.. Mime.To.Mailboxes.Select(m => new XstRecipient(m.Name is { Length: > 0 } n ? n : null, m.Address))]);

        public XstMessageBody? GetBody() =>
            Mime.HtmlBody is { } html ? new(XstMessageBodyFormat.Html, html)
            : Mime.TextBody is { } text ? new(XstMessageBodyFormat.PlainText, text) : null;

        public XstAttachments Attachments => new([.. Mime.Attachments.OfType<MimePart>().Select(p => new XstAttachment(p))]);

        /// <summary>The properties readpst carries over into the message; others are null.</summary>
        public object? PropertyValue(ElementProperties.PropertyCanonicalName name) => name switch
        {
            ElementProperties.PropertyCanonicalName.PidTagMessageClass => "IPM.Note",
            ElementProperties.PropertyCanonicalName.PidTagConversationTopic => Mime.Headers["Thread-Topic"],
            ElementProperties.PropertyCanonicalName.PidTagSenderName => Mime.From.Mailboxes.FirstOrDefault()?.Name is { Length: > 0 } n ? n : null,
            ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress or ElementProperties.PropertyCanonicalName.PidTagSenderEmailAddress => Mime.From.Mailboxes.FirstOrDefault()?.Address,
            _ => null,
        };
    }

    public sealed class XstAttachments(IReadOnlyList<XstAttachment> all)
    {
        /// <summary>The attachments that are files, not parts of the body.</summary>
        public IEnumerable<XstAttachment> VisibleFiles() => all;
    }

    public sealed class XstAttachment
    {
        private readonly MimePart _part;

        internal XstAttachment(MimePart part) => _part = part;

        public string? LongFileName => _part.FileName;
        public string? FileName => _part.FileName;
        public string? DisplayName => _part.ContentType.Name;

        public long Size
        {
            get { using var s = new MemoryStream(); _part.Content?.DecodeTo(s); return s.Length; }
        }

        public void SaveToFile(string path)
        {
            using var file = File.Create(path);
            _part.Content?.DecodeTo(file);
        }
    }

    /// <summary>The names of the properties and values callers ask for.</summary>
    public static class ElementProperties
    {
        public enum PropertyCanonicalName
        {
            PidTagMessageClass,
            PidTagConversationId,
            PidTagConversationTopic,
            PidTagSenderName,
            PidTagSenderSmtpAddress,
            PidTagSenderEmailAddress,
        }

        public enum MessageImportance { Low, Normal, High }
    }
}
