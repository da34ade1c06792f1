using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Studio.Core.Chat;
using XstReader;

namespace Studio.Formats.Chat;

/// <summary>
/// Reads the Microsoft Teams messages held in a PST into the shared chat model. Teams writes one
/// message per item (<c>IPM.SkypeTeams.Message.*</c>); messages sharing a conversation id
/// (PidTagConversationId) form one conversation.
/// </summary>
public static class TeamsPstReader
{
    /// <summary>One Teams message read from the PST.</summary>
    public sealed record PstItem
    {
        public string MessageClass { get; init; } = "";
        public string? ConversationId { get; init; }
        public string? Topic { get; init; }
        public string? Folder { get; init; }
        public string? From { get; init; }
        public string? FromEmail { get; init; }
        public IReadOnlyList<(string Name, string? Email)> To { get; init; } = [];
        public DateTime? Sent { get; init; }
        public string Body { get; init; } = "";
        public bool BodyIsHtml { get; init; }
        public string? MessageId { get; init; }
        public bool HighImportance { get; init; }
        public IReadOnlyList<(string Name, long Size, string? SavedPath)> Attachments { get; init; } = [];
    }

    /// <summary>True for the PST message classes Teams writes (any version suffix).</summary>
    public static bool IsTeams(string messageClass) =>
        messageClass.StartsWith("IPM.SkypeTeams.Message", StringComparison.OrdinalIgnoreCase) ||
        messageClass.StartsWith("IPM.SkypeTeams", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads every Teams message in the PST, walking all folders from the root. Other items are
    /// counted and left out. Attachments are saved under <paramref name="attachmentFolder"/> when given.
    /// </summary>
    public static ChatSet Read(string pstPath, string? attachmentFolder, CancellationToken cancel = default)
    {
        var items = new List<PstItem>();
        int skipped = 0;
        try
        {
            using var file = new XstFile(pstPath);
            // Attachments go into a "teams-pst" sub-folder of the given folder; with no folder
            // given, nothing is saved.
            string? outFolder = attachmentFolder == null ? null : Path.Combine(attachmentFolder, "teams-pst");
            var pending = new Stack<XstFolder>();
            pending.Push(file.RootFolder);
            // The folders are walked depth-first with an explicit stack, so deep folder trees
            // don't recurse. Cancellation is checked once per folder.
            while (pending.Count > 0)
            {
                cancel.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                foreach (var sub in folder.GetFolders())
                    pending.Push(sub);
                foreach (var message in folder.GetMessages())
                {
                    // Items whose message class is missing or not text count as skipped, not
                    // Teams.
                    string cls = message.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagMessageClass) as string ?? "";
                    if (!IsTeams(cls))
                    {
                        skipped++;
                        continue;
                    }
                    items.Add(ToItem(message, cls, folder, outFolder, items.Count));
                    // Every field needed has already been copied into the PstItem, so the loaded
                    // contents are released here to keep memory flat across a large PST.
                    message.ClearContents();
                }
            }
        }
        catch (Exception ex) when (ex is not (OperationCanceledException or InvalidDataException or UnauthorizedAccessException))
        {
            throw new InvalidDataException("This PST couldn't be read. It may be damaged, password-protected, or still open in Outlook. " + ex.Message, ex);
        }

        var set = Build(items);
        // An empty result still returns a set, with a note saying whether other items were found.
        if (items.Count == 0)
            set.Notes.Add(skipped > 0
                ? $"This PST has no Teams messages ({skipped:N0} other items, such as emails, were left out). Import it as natives instead."
                : "This PST has no Teams messages.");
        else if (skipped > 0)
            set.Notes.Add($"{skipped:N0} items that aren't Teams messages (such as emails) were left out.");
        return set;
    }

    /// <summary>Decodes a collection of Teams PST items into the shared chat model.</summary>
    public static ChatSet Build(IEnumerable<PstItem> items)
    {
        var set = new ChatSet();
        // Messages without a time sort last, so a conversation's Name and the event order
        // follow the earliest dated message.
        foreach (var m in items.OrderBy(i => i.Sent ?? DateTime.MaxValue))
        {
            // Messages are grouped by conversation id, then by topic; messages with neither
            // share one conversation per folder.
            var key = m.ConversationId
                ?? (string.IsNullOrWhiteSpace(m.Topic) ? null : "topic:" + m.Topic.Trim())
                ?? "folder:" + m.Folder;
            var conv = set.Conversations.FirstOrDefault(c => c.Id == key);
            if (conv is null)
            {
                conv = new ChatConversation
                {
                    Id = key,
                    Name = string.IsNullOrWhiteSpace(m.Topic) ? "" : m.Topic.Trim(),
                    Platform = "Microsoft Teams",
                    Type = ChatConversationType.Room,
                };
                set.Conversations.Add(conv);
            }
            string? from = null;
            if (!string.IsNullOrWhiteSpace(m.FromEmail) || !string.IsNullOrWhiteSpace(m.From))
            {
                from = (m.FromEmail ?? m.From)!.Trim().ToLowerInvariant();
                set.AddPerson(from, m.From, m.FromEmail);
                if (!conv.Participants.Contains(from)) conv.Participants.Add(from);
            }
            foreach (var (name, email) in m.To)
            {
                var handle = (email ?? name).Trim().ToLowerInvariant();
                // A recipient whose name and email both trim to nothing is not added as a
                // participant.
                if (handle.Length == 0) continue;
                set.AddPerson(handle, name, email);
                if (!conv.Participants.Contains(handle)) conv.Participants.Add(handle);
            }
            var ev = new ChatEvent
            {
                Id = m.MessageId,
                Conversation = conv.Id,
                Participant = from,
                Timestamp = m.Sent is { } s
                    ? new DateTimeOffset(DateTime.SpecifyKind(s, s.Kind == DateTimeKind.Local
                        ? DateTimeKind.Local : DateTimeKind.Utc))
                    : null,
                Body = (m.BodyIsHtml ? ChatText.FromHtml(m.Body) : m.Body).Trim(),
                HighImportance = m.HighImportance,
            };
            foreach (var (name, size, saved) in m.Attachments)
                ev.Attachments.Add(new ChatAttachment(name, name, size) { Path = saved });
            set.Events.Add(ev);
        }
        // Conversations without a topic are named after their participants.
        foreach (var conv in set.Conversations.Where(c => c.Name.Length == 0))
            conv.Name = conv.Participants.Count == 0 ? "Teams chat"
                 : string.Join(", ", conv.Participants.Select(p => set.Person(p)?.Name ?? p));
        return set;
    }

    /// <summary>
    /// Unpacks one PST message into a <see cref="PstItem"/>, saving its visible attachments into a
    /// numbered sub-folder of <paramref name="outFolder"/> when one is given.
    /// </summary>
    public static PstItem ToItem(XstMessage m, string cls, XstFolder folder, string? outFolder, int index)
    {
        var body = m.GetBody();
        bool html = body?.Format == XstMessageBodyFormat.Html;
        // RTF bodies are not converted, so they become empty text.
        string text = body?.Format == XstMessageBodyFormat.Rtf ? "" : body?.Text ?? "";

        var files = new List<(string Name, long Size, string? SavedPath)>();
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var atts = m.Attachments.VisibleFiles().ToList();
        if (atts.Count > 0)
        {
            foreach (var a in atts)
            {
                string name = a.LongFileName ?? a.FileName ?? a.DisplayName ?? "attachment";
                string? saved = null;
                if (outFolder != null)
                {
                    // The folder number is the item's position among the Teams messages read so
                    // far plus one, so each message gets its own folder: index 0 gives "000001".
                    string dir = Path.Combine(outFolder, (index + 1).ToString("D6"));
                    Directory.CreateDirectory(dir);
                    // Characters not allowed in file names become underscores, so "a:b.txt" is
                    // saved as "a_b.txt".
                    string safe = string.Concat(name.Select(c =>
                        System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                    // A repeated name within one message gets a numbered suffix, such as "a (2).txt".
                    string unique = safe;
                    for (int n = 2; !usedNames.Add(unique); n++)
                        unique = $"{Path.GetFileNameWithoutExtension(safe)} ({n}){Path.GetExtension(safe)}";
                    saved = Path.Combine(dir, unique);
                    // If saving fails, the attachment is still listed with its name and size, but
                    // without a path.
                    try { a.SaveToFile(saved); }
                    catch (Exception ex) when (ex is IOException or InvalidOperationException
                        or UnauthorizedAccessException) { saved = null; }
                }
                files.Add((name, a.Size, saved));
            }
        }

        // ConversationId is binary in PSTs, so the hex form is used as the key; a textual value is
        // taken as it is. Null when empty, in which case Build buckets by topic.
        string? conversation = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagConversationId) switch
        {
            byte[] b when b.Length > 0 => Convert.ToHexString(b),
            string s when s.Length > 0 => s,
            _ => null,
        };
        return new PstItem
        {
            MessageClass = cls,
            ConversationId = conversation,
            Topic = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagConversationTopic) is string t && t.Length > 0
                        ? t : m.Subject,
            Folder = folder.Path,
            From = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagSenderName) as string ?? m.From,
            FromEmail = m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagSenderSmtpAddress) as string
                        ?? m.PropertyValue(ElementProperties.PropertyCanonicalName.PidTagSenderEmailAddress) as string,
            To = m.Recipients.To.Select(r => (r.DisplayName ?? r.Address ?? "", r.Address))
                  .Where(r => r.Item1.Length > 0).ToList(),
            Sent = m.SubmittedTime ?? m.Date ?? m.ReceivedTime,
            Body = text,
            BodyIsHtml = html,
            MessageId = m.InternetMessageId,
            HighImportance = m.Importance == ElementProperties.MessageImportance.High,
            Attachments = files,
        };
    }
}
