using System.Globalization;
using System.Text;
using Studio.Core;
using Studio.Core.Chat;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Formats.Chat;

/// <summary>Brings chat and communication data into a project, one document per chat.</summary>
///
/// <remarks>
/// Each chat becomes a document, with the chat's own fields - platform, conversation,
/// participants, times, message counts - possibly a <b>text file</b> holding the whole conversation for
/// review and search, and its source file linked when no other document shares it.
/// Detail - messages, senders, attachments - lives in the project's own chat store.
/// </remarks>
///
/// <seealso cref="ChatImportSettings"/>
/// <seealso cref="ChatNumbering"/>
/// <seealso cref="ChatSplit"/>
/// <seealso cref="ChatProject.Import(Project, ChatImportSettings, CancellationToken)"/>
public static class ChatProject
{
    public const string PlatformField     = "Chat Platform";
    public const string ConversationField = "Conversation";
    public const string TypeField         = "Conversation Type";
    public const string ParticipantsField = "Participants";
    public const string CustodianField    = "Custodian";
    public const string MessagesField     = "Message Count";
    public const string AttachmentsField  = "Attachment Count";
    public const string FirstField        = "First Message";
    public const string LastField         = "Last Message";

    /// <summary>Where a chat's files are written when none is given. Next to the project, so it travels with it.</summary>
    public static string DefaultAttachmentFolder(Studio.Core.Storage.Project project) =>
        Path.Combine(Path.GetDirectoryName(project.FilePath)!, Path.GetFileNameWithoutExtension(project.FilePath) + " chat files");

    /// <summary>Read a chat in, cut long conversations by time, then bring it in as documents with their text.</summary>
    public static ChatImportResult Import(Project project, ChatImportSettings settings, CancellationToken cancel = default)
    {
        var folder = settings.AttachmentFolder ?? DefaultAttachmentFolder(project);
        var set = ChatReaders.Read(settings.Source, folder, settings.Kind, cancel);
        // Splitting happens before ids are assigned, so each time piece is numbered as a document
        // of its own.
        var split = ChatTimeSplitter.Split(set, settings.Split, settings.TimeZone,
                                           Path.Combine(folder, "Split"), 10000);
        var result = Import(project, set, settings.Numbers, Path.Combine(folder, "Text"));

        if (split.Conversations > 0)
            result.Notes.Add($"{split.Conversations:N0} long conversation{(split.Conversations == 1 ? " was" : "s were")} split by time; " +
                             $"the chat came in as {split.Documents:N0} documents in all. " +
                             "Periods with no messages have no document.");
        if (split.CrossReplies > 0)
            result.Notes.Add($"{split.CrossReplies:N0} repl{(split.CrossReplies == 1 ? "y answers a message" : "ies answer messages")} in a different document after the split. " +
                             "Each is marked “Reply to another document” in its message details.");
        return result;
    }

    /// <summary>Whether the chat pile carries its own file names (RSMF metadata) - so the button that uses them has something to offer.</summary>
    public static bool HasFileNames(string source) => ChatReaders.Detect(source) == ChatSourceKind.Rsmf;

    // ---- continuing past what's already there ---------------------------------------------------
    /// <summary>
    /// The highest chat number already in the workspace, and the scheme it belongs to - the piece
    /// documents left out. Null when the workspace holds no numbered documents at all: nothing to
    /// continue, so the next import takes its numbering as written.
    /// </summary>
    public static ChatNextNumber? NextInWorkspace(Studio.Core.Storage.Project project)
    {
        var shapes = new Dictionary<string, (int Count, long Highest, int Digits, string Example, int Last)>(StringComparer.OrdinalIgnoreCase);
        var i = 0;
        var serving = project.Chat.PieceDocIds();

        foreach (var id in project.Documents.DocIds())
        {
            i++;
            // Pieces of a split conversation are left out, so their numbers don't decide which
            // scheme comes next.
            if (serving.Contains(id)) continue;
            // Ids with no trailing digits, or more than 18, are skipped, so "REPORT" or a 20-digit
            // id never shapes the numbering.
            if (SplitNumber(id) is not var (prefix, n, digits)) continue;
            // A prefix's entry counts its documents, keeps the digit width and id of its highest
            // number, and records the position of its latest document so ties can be broken by
            // recency.
            shapes[prefix] = shapes.TryGetValue(prefix, out var s)
                ? (s.Count + 1, Math.Max(s.Highest, n), n >= s.Highest ? digits : s.Digits, n >= s.Highest ? id : s.Example, i)
                : (1, n, digits, id, i);
        }
        if (shapes.Count == 0) return null;
        // The scheme with the most documents wins; between equal counts, the one seen last in
        // document order.
        var chosen = shapes.OrderByDescending(x => x.Value.Count).ThenByDescending(x => x.Value.Last).First();
        return new ChatNextNumber(chosen.Key, chosen.Value.Highest + 1, chosen.Value.Digits, chosen.Value.Example);
    }

    internal static (string Prefix, long Number, int Digits)? SplitNumber(string docId)
    {
        // Longest trailing run of digits, up to 18 of them - one short of where long stops holding it.
        var at = docId.Length;
        while (at > 0 && char.IsAsciiDigit(docId[at - 1])) at--;
        var digits = docId.Length - at;
        // With "CHAT000123" this gives prefix "CHAT", number 123 and width 6; NumberStyles.None
        // rejects signs and spaces, and the cap keeps long.Parse from overflowing.
        return digits is 0 or > 18 ? null
             : (docId[..at], long.Parse(docId[at..], NumberStyles.None, CultureInfo.InvariantCulture), digits);
    }

    /// <summary>
    /// Where each conversation lands in the project. Re-bringing in something already there keeps that
    /// one's number, so name and indexing stay put; new chats take numbers the workspace leaves free,
    /// by whichever scheme was offered.
    /// </summary>
    public static Dictionary<string, string> AssignDocIds(Studio.Core.Storage.Project project, ChatSet set, ChatNumberPlan plan)
    {
        var taken = new HashSet<string>(project.Documents.DocIds(), StringComparer.OrdinalIgnoreCase);

        // Conversations the project already holds keep the document they were given.
        var servedFrom = project.Chat.Conversations().Select(c => c.Id).ToHashSet();
        var byFile     = set.Conversations.Where(c => c.SourceFile is not null)
                            .GroupBy(c => c.SourceFile!, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        string prefix = plan.Prefix;
        var digits    = plan.Digits;
        long next     = 0;

        string Numbered()
        {
            string d;
            // Numbers already taken are stepped over, so with CHAT000003 taken and next at 3 the
            // result is CHAT000004; next advances past each one tried.
            do d = prefix + (next++).ToString("D" + digits, CultureInfo.InvariantCulture); while (taken.Contains(d));
            return d;
        }
        string Unique(string id)
        {
            if (!taken.Contains(id)) return id;
            // The first free suffix wins: "report" taken gives "report_2", then "report_3".
            for (var n = 2; ; n++) if (!taken.Contains($"{id}_{n}")) return $"{id}_{n}";
        }

        // Continuing takes prefix, next number and width from the workspace; with no numbered
        // documents there, the plan's own scheme stays.
        if (plan.Mode == ChatNumbering.Continue && NextInWorkspace(project) is { } tail)
            (prefix, next, digits) = (tail.Prefix, tail.Next, tail.Digits);
        // Otherwise numbering starts one past the highest number the plan's prefix already has, or
        // at 1 when it has none.
        if (next == 0)
        {
            next = 1;
            foreach (var d in taken)
                if (SplitNumber(d) is var (p, n, _) && string.Equals(p, prefix, StringComparison.OrdinalIgnoreCase))
                    next = Math.Max(next, n + 1);
        }

        var result = new Dictionary<string, string>();
        foreach (var c in set.Conversations)
        {
            string id;
            if (servedFrom.Contains(c.Id))
            {
                var known = project.Chat.DocIdOf(c.Id);
                // A stored id whose document has since been removed doesn't count; the
                // conversation is numbered afresh.
                if (known is not null && project.Documents.Contains(known)) { result[c.Id] = known; continue; }
            }

            // A source name that SafeName reduces to nothing falls back to numbering.
            if (plan.Mode == ChatNumbering.FileNames && c.SourceFile is { } file
                && ChatText.SafeName(Path.GetFileNameWithoutExtension(file)) is { Length: > 0 } name)
            {
                // Several conversations from one file share its name and are told apart by
                // position: "log_01", "log_02".
                var many = byFile[file];
                id = Unique(many.Count == 1 ? name : $"{name}_{many.IndexOf(c) + 1:D2}");
            }
            else id = Numbered();
            // Each id is reserved at once so later conversations in this set can't take it.
            taken.Add(id);
            result[c.Id] = id;
        }
        return result;
    }

    /// <summary>Bring a loaded chat set in as new documents.</summary>
    public static ChatImportResult Import(Studio.Core.Storage.Project project, ChatSet set,
                                          string prefix = "CHAT", int digits = 6)
        => Import(project, set, new ChatNumberPlan(ChatNumbering.New, prefix, digits), null);

    /// <summary>Bring a loaded chat set in as new documents, writing a text file per chat into <paramref name="textFolder"/>.</summary>
    public static ChatImportResult Import(Studio.Core.Storage.Project project, ChatSet set,
                                          ChatNumberPlan plan, string? textFolder)
    {
        var result = new ChatImportResult();
        result.Notes.AddRange(set.Notes);
        // An empty set adds no fields and writes nothing, but still passes on the reader's notes.
        if (set.Conversations.Count == 0) { result.Notes.Add("No conversations were found."); return result; }

        var ids = AssignDocIds(project, set, plan);

        // One source file can hold several conversations; a file shared that way is linked to none of them.
        var fileCounts = set.Conversations.Where(c => c.SourceFile is not null)
                            .GroupBy(c => c.SourceFile!, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);

        // The chat's fields, defined once.
        project.Fields.GetOrAdd(PlatformField,     FieldType.Text);
        project.Fields.GetOrAdd(ConversationField, FieldType.Text);
        project.Fields.GetOrAdd(TypeField,         FieldType.Text);
        project.Fields.GetOrAdd(ParticipantsField, FieldType.MultiText);
        project.Fields.GetOrAdd(CustodianField,    FieldType.Text);
        project.Fields.GetOrAdd(MessagesField,     FieldType.Number);
        project.Fields.GetOrAdd(AttachmentsField,  FieldType.Number);
        project.Fields.GetOrAdd(FirstField,        FieldType.Text);
        project.Fields.GetOrAdd(LastField,         FieldType.Text);

        if (textFolder is not null) Directory.CreateDirectory(textFolder);

        using var writer = project.Documents.BeginWrite("Brought in chat");
        foreach (var conversation in set.Conversations)
        {
            var events = set.EventsOf(conversation.Id).ToList();
            var stamps = events.Select(e => e.Timestamp).OfType<DateTimeOffset>().ToList();

            var fields = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [PlatformField]     = conversation.Platform,
                [ConversationField] = conversation.Name,
                [TypeField]         = conversation.Type == ChatConversationType.Channel ? "Channel" : "Direct",
                [ParticipantsField] = string.Join("; ", conversation.Participants.Select(p => set.Person(p)?.Name ?? p)),
                [CustodianField]    = set.Person(conversation.Custodian)?.Name ?? conversation.Custodian ?? "",
                [MessagesField]     = (long)events.Count(e => e.Type == ChatEventType.Message),
                [AttachmentsField]  = (long)events.Sum(e => e.Attachments.Count),
                [FirstField]        = stamps.Count > 0 ? Flat(stamps.Min()) : "",
                [LastField]         = stamps.Count > 0 ? Flat(stamps.Max()) : "",
            };

            var docId = ids[conversation.Id];
            var textPath = textFolder is null ? null : WriteText(textFolder, docId, set, conversation, events);

            // The conversation's source file, linked only while no other document claims it.
            var linked = conversation.SourceFile is { } f && fileCounts[f] == 1 && File.Exists(f) ? f : null;

            // A re-imported conversation keeps its document: values are overwritten and files
            // replaced rather than a duplicate added.
            if (writer.Contains(docId))
            {
                writer.SetValues(docId, fields);
                if (textPath is not null) writer.ReplaceFiles(docId, FileKind.Text, new[] { textPath });
                if (linked is not null) writer.ReplaceFiles(docId, FileKind.Source, new[] { linked });
            }
            else
            {
                var doc = new Document(docId);
                foreach (var (k, v) in fields) doc.Values[k] = v;
                if (linked is not null) doc.Files.Add(new LinkedFile(FileKind.Source, linked));
                if (textPath is not null) doc.Files.Add(new LinkedFile(FileKind.Text, textPath));
                writer.Add(doc);
            }

            result.DocIds.Add(docId);
            result.Messages    += events.Count(e => e.Type == ChatEventType.Message);
            result.Attachments += events.Sum(e => e.Attachments.Count);
        }
        writer.Complete();

        // The chat store is filled only after the documents are written, so each conversation is
        // recorded with the id it was given.
        project.Chat.Add(set, ids);
        result.Conversations = set.Conversations.Count;
        result.People        = set.Participants.Count;
        return result;
    }

    /// <summary>
    /// Write the text file for chat documents that have none - chats brought in before text was
    /// written. Each is found by the conversation it holds, and only those without text are touched;
    /// nothing else moves. Returns how many got text.
    /// </summary>
    public static int FillMissingText(Studio.Core.Storage.Project project, string textFolder)
    {
        if (!project.Chat.Any) return 0;

        // Matching by document id would be safe only while the numbering keeps producing the same
        // ones; the conversation a document holds is what it was written from.
        var missing = new List<(string Id, ChatConversation Conv)>();
        foreach (var conv in project.Chat.Conversations())
        {
            var id = project.Chat.DocIdOf(conv.Id);
            // Conversations never given a document are skipped, as are ids whose document is gone.
            if (id is null) continue;
            var doc = project.Documents.Find(id);
            if (doc is not null && !doc.TextFiles.Any()) missing.Add((id, conv));
        }
        if (missing.Count == 0) return 0;

        Directory.CreateDirectory(textFolder);
        // Only the people are loaded; the text needs names for senders, not the other
        // conversations.
        var set = new ChatSet { Participants = [.. project.Chat.People()] };
        using var writer = project.Documents.BeginWrite("Added chat text");
        foreach (var (id, conv) in missing)
            writer.ReplaceFiles(id, FileKind.Text, new[] { WriteText(textFolder, id, set, conv, project.Chat.EventsOf(conv.Id)) });
        writer.Complete();
        return missing.Count;
    }

    /// <summary>One chat's text, written where review can find it.</summary>
    private static string WriteText(string folder, string docId, ChatSet set,
                                    ChatConversation conversation, IReadOnlyList<ChatEvent> events)
    {
        // docId goes through SafeName as well. Ids parsed from the archives are sanitised already, but
        // one brought in elsewhere - from a CSV - is whatever the file had, and a document named
        // ..\somewhere.csv would have its text written outside the text folder.
        var path = Path.Combine(folder, ChatText.SafeName(docId) + ".txt");
        // Written with a byte order mark, so tools that guess the encoding read it as UTF-8.
        File.WriteAllText(path, ChatDocumentText.Of(set, conversation, events), new UTF8Encoding(true));
        return path;
    }

    // ---- details of a chat, edited where they're reviewed ------------------------------------
    /// <summary>
    /// Save changes made to a chat's people and conversations, and refresh the fields of the documents
    /// whose conversation, participants or custodian changed. Returns how many documents were updated.
    /// </summary>
    public static int SaveEdits(Studio.Core.Storage.Project project,
                                IReadOnlyCollection<ChatParticipant> people,
                                IReadOnlyCollection<ChatConversation> conversations)
    {
        project.Chat.SaveDetails(people, conversations);

        // Reloaded after saving, so names come from the edited people rather than the old ones.
        var set = project.Chat.Load(null);
        var changedPeople = people.Select(p => p.Id).ToHashSet();
        // A renamed person changes every conversation they take part in or hold as custodian, not
        // just the edited ones.
        var affected = set.Conversations.Where(c =>
            conversations.Any(x => x.Id == c.Id)                                  // edited itself
            || c.Participants.Any(changedPeople.Contains)                          // a participant's name changed
            || (c.Custodian is not null && changedPeople.Contains(c.Custodian))).ToList();

        var updated = 0;
        using var writer = project.Documents.BeginWrite("Edited chat details");
        foreach (var c in affected)
        {
            var docId = project.Chat.DocIdOf(c.Id);
            // Conversations whose document was removed are passed over and not counted.
            if (docId is null || !writer.Contains(docId)) continue;
            // Only the fields an edit can change are set; counts and times stay as they were
            // imported.
            writer.SetValues(docId, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            {
                [PlatformField]     = c.Platform,
                [ConversationField] = c.Name,
                [TypeField]         = c.Type == ChatConversationType.Channel ? "Channel" : "Direct",
                [ParticipantsField] = string.Join("; ", c.Participants.Select(p => set.Person(p)?.Name ?? p)),
                [CustodianField]    = set.Person(c.Custodian)?.Name ?? c.Custodian ?? "",
            });
            updated++;
        }
        writer.Complete();
        return updated;
    }

    /// <summary>UTC, whole seconds, "2024-03-01 10:01:43 UTC".</summary>
    private static string Flat(DateTimeOffset t)
        => t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
}
