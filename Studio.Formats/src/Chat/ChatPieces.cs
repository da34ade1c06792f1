using System.Globalization;
using Studio.Core.Chat;
using Studio.Core.Model;
using Studio.Core.Storage;
using System.Text.Json;

namespace Studio.Formats.Chat;

/// <summary>
/// Make new documents from parts of existing ones.
///
/// A conversation that ran to four thousand messages is one thing to review
/// and another to code in pieces: send the hour that matters to one reviewer,
/// keep it together when you set the rest aside. A piece is not a copy of the
/// conversation with most messages deleted. It is marked, and everything made
/// from it can be found again, together or on its own.
///
/// Every piece is recorded against the document it came from.
/// </summary>
public static class ChatPieces
{
    /// <summary>Control numbers can be at most a hundred characters.</summary>
    public const int MaxDocIdLength = 100;

    /// <summary>What a piece's note to the original is called.</summary>
    public const string MadeFromField = "Made From";

    /// <summary>
    /// The fields a piece fills in from its own messages, so they are never
    /// copied over from the original's coding.
    /// </summary>
    private static readonly HashSet<string> ChatFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "Chat Platform", "Conversation", "Conversation Type", "Participants",
        "Custodian", "Message Count", "Attachment Count", "First Message",
        "Last Message", MadeFromField
    };

    /// <summary>
    /// The document a piece is made from, which is the one it is a piece of.
    /// A piece of a piece records the original rather than itself, so the
    /// record stays one level deep however many times a conversation has been
    /// cut up.
    /// </summary>
    public static string OriginalOf(Core.Storage.Project project, string docId)
        => project.Chat.OriginalOf(docId) ?? docId;

    /// <summary>
    /// A selection of messages, with everything each one points at added: the
    /// message a reply is to, and, transitively, that message's own parent.
    /// A piece that showed a reply without the message it answers would be
    /// showing a conversation in which somebody replies to nothing, which is
    /// not what happened and not what the reviewer was given.
    ///
    /// The second number is how many were added this way, which is the count
    /// the person making the piece needs in order to understand why the piece
    /// is longer than the messages they ticked.
    /// </summary>
    public static (SortedSet<int> Positions, int Added) WithParents(
        IReadOnlyList<ChatEvent> events, IEnumerable<int> picks)
    {
        // When two events share an Id, TryAdd keeps the earliest position. Events with no Id can
        // never be found as a parent.
        var id = new Dictionary<string, int>();
        for (int i = 0; i < events.Count; i++)
        {
            var eid = events[i].Id;
            if (eid != null) id.TryAdd(eid, i);
        }

        // Picks outside the list are dropped and repeated picks collapse, so asked counts only the
        // distinct valid picks.
        var selected = new SortedSet<int>(picks.Where(i => i >= 0 && i < events.Count));
        int asked = selected.Count;
        var queue = new Queue<int>(selected);
        // A position goes onto the queue only when selected.Add reports it as new. That stops the
        // walk even if parents point at each other in a loop.
        while (queue.Count > 0)
        {
            var parent = events[queue.Dequeue()].Parent;
            // A parent Id that no event carries is passed over, and the reply is kept without it.
            if (parent != null && id.TryGetValue(parent, out int at)
                && selected.Add(at))
                queue.Enqueue(at);
        }

        // For example, picks {5, 9}, where 9 replies to 3 and 3 replies to 1, give {1, 3, 5, 9}
        // with 2 added.
        return (selected, selected.Count - asked);
    }

    /// <summary>
    /// The control numbers the next <paramref name="count"/> pieces of a
    /// document should take.
    ///
    /// Numbers already in the workspace are never handed out again, and the
    /// numbers for several pieces are worked out together, so two pieces made
    /// in one pass cannot be given the same number.
    ///
    /// New numbers follow <paramref name="prefix"/> with
    /// <paramref name="digits"/> digits; continuing takes prefix, width and
    /// next number from the workspace instead.
    /// </summary>
    public static (IReadOnlyList<string> DocIds, string? Error) NextDocIds(
        Core.Storage.Project project, string docId, PieceNumbering numbering,
        int count = 1, string prefix = "CHAT", int digits = 6)
    {
        // Numbers are compared ignoring case, so CHAT000001 and chat000001 count as the same taken
        // number.
        var taken = new HashSet<string>(project.Documents.DocIds(),
            StringComparer.OrdinalIgnoreCase);
        var list = new List<string>();

        if (numbering == PieceNumbering.Suffix)
        {
            // The original's own number with a suffix, because that is the
            // number somebody looking for these messages will have.
            var prefixStr = OriginalOf(project, docId) + "_S";
            // Suffix numbering carries on after the highest suffix already used for the original.
            // With X_S002 and X_S007 present, the next is X_S008. NumberStyles.None rejects signs
            // and spaces, so only plain digit suffixes count.
            int n = 0;
            foreach (var t in taken)
            {
                if (t.StartsWith(prefixStr, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(t.AsSpan(prefixStr.Length), NumberStyles.None,
                        CultureInfo.InvariantCulture, out int m))
                    n = Math.Max(n, m);
            }
            while (list.Count < count)
            {
                // D3 pads to at least three digits. Past 999 the suffix simply grows, as in
                // X_S1000.
                var next = prefixStr + (++n).ToString("D3", CultureInfo.InvariantCulture);
                if (!taken.Contains(next)) list.Add(next);
            }
        }
        else
        {
            // Zero means no start has been chosen yet. Only Continue sets it beforehand, from the
            // workspace.
            long next = 0;
            if (numbering == PieceNumbering.Continue)
            {
                var from = ChatProject.NextInWorkspace(project);
                if (from is null)
                    return (Array.Empty<string>(),
                        "No document in this workspace ends in a number yet, so there's nothing to continue from. Make new numbers instead.");
                (prefix, next, digits) = (from.Prefix, from.Next, from.Digits);
            }
            // Only numbers whose prefix matches exactly, ignoring case, raise the start. Numbers
            // with a different prefix are ignored.
            if (next == 0)
            {
                // After the highest number the workspace already holds with
                // this prefix.
                next = 1;
                foreach (var t in taken)
                {
                    var split = ChatProject.SplitNumber(t);
                    if (split is { } p && string.Equals(p.Item1, prefix, StringComparison.OrdinalIgnoreCase))
                        next = Math.Max(next, p.Item2 + 1);
                }
            }
            while (list.Count < count)
            {
                // For example, prefix CHAT, 6 digits and next 42 give CHAT000042. A number wider
                // than the digit count is not cut.
                var doc = prefix + (next++).ToString("D" + digits, CultureInfo.InvariantCulture);
                if (!taken.Contains(doc)) list.Add(doc);
            }
        }

        // The numbers are returned even when the error is set, and only the first one that is too
        // long is reported.
        var over = list.FirstOrDefault(d => d.Length > MaxDocIdLength);
        return over is null ? (list, null) : (list,
            $"The new control number would be {over.Length} characters long " +
            $"({Shorten(over)}), and control numbers can be at most {MaxDocIdLength}. " +
            (numbering == PieceNumbering.Suffix
                ? "Pick the next available number instead."
                : "Pick a shorter way to number it."));
    }

    /// <summary>Make one piece. <paramref name="madeBy"/> defaults to the person at the machine.</summary>
    public static PieceResult Make(Core.Storage.Project project, PieceSettings s,
        string? madeBy = null)
        => MakeMany(project, new[] { s }, madeBy)[0];

    /// <summary>
    /// Make several pieces of the same document in one pass, which is what
    /// numbering pieces against the control numbers already in the workspace
    /// requires: two pieces must not be offered the same next number.
    /// </summary>
    public static IReadOnlyList<PieceResult> MakeMany(Core.Storage.Project project,
        IReadOnlyList<PieceSettings> pieces, string? madeBy = null)
    {
        if (pieces.Count == 0) return Array.Empty<PieceResult>();
        var first = pieces[0];
        // Prefix, digits and numbering come from the first piece alone. The other pieces'
        // numbering settings do not change the numbers given.
        var (ids, idError) = NextDocIds(project, first.DocId, first.Numbering,
            pieces.Count, first.Prefix, first.Digits);
        if (idError is not null) throw new PieceException(idError);
        if (pieces.Any(p => !string.Equals(p.DocId, first.DocId, StringComparison.OrdinalIgnoreCase)))
            throw new PieceException("Pieces made together must come from the same document.");

        var who = madeBy ?? Environment.UserName;
        var results = new List<PieceResult>();
        for (int i = 0; i < pieces.Count; i++)
            results.Add(MakeOne(project, pieces[i], ids[i], who));
        return results;
    }

    private static PieceResult MakeOne(Core.Storage.Project project, PieceSettings s,
        string newDocId, string who)
    {
        var convId = project.Chat.ConversationOf(s.DocId)
            ?? throw new PieceException($"{s.DocId} isn't a conversation, so messages can't be picked from it.");

        var set = project.Chat.Load(new[] { convId });
        // Single throws unless the load returns exactly one conversation.
        var conversation = set.Conversations.Single();
        var events = project.Chat.EventsOf(convId);

        var (positions, added) = WithParents(events, s.Picks);
        if (positions.Count == 0)
            throw new PieceException("Tick at least one message to make a new document from.");

        // The copies belong to a conversation of their own, named after the
        // new document.
        var newId = convId + "~" + newDocId;
        var copied = positions.Select(i => Copy(events[i], newId)).ToList();
        // Only events that name a participant contribute. Events with no one named add nobody.
        var used = copied.Select(e => e.Participant).OfType<string>().ToHashSet();

        var subset = new ChatConversation
        {
            Id = newId,
            Name = conversation.Name,
            Platform = conversation.Platform,
            Type = conversation.Type,
            Custodian = conversation.Custodian,
            // Everyone in the conversation, or only the people who are in the
            // piece. Someone in a conversation of four thousand messages who
            // never speaks in an hour is not part of that hour, and a document
            // that says they are misleads anyone scanning it.
            Participants = s.People == PiecePeople.Everyone
                ? conversation.Participants.ToList()
                : conversation.Participants.Where(used.Contains)
                    .Concat(used.Where(w => !conversation.Participants.Contains(w))).ToList(),
            Custom = conversation.Custom.ToList()
        };

        // A person only means something while an event points at them, so the
        // ones the piece no longer uses are dropped rather than carried on a
        // file that says they were here.
        var mentioned = subset.Participants
            .Concat(copied.Select(e => e.Participant))
            .Concat(copied.SelectMany(e => e.Reactions.SelectMany(r => r.Participants)))
            .Concat(copied.SelectMany(e => e.Edits.Select(x => x.Participant)))
            .Concat(copied.SelectMany(e => e.ReadReceipts.Select(r => r.Participant)))
            .Append(subset.Custodian)
            .OfType<string>().ToHashSet();

        // The custodian is kept among the people even when they never appear in the piece, so the
        // Custodian field can still show a name.
        var small = new ChatSet
        {
            Participants = set.Participants.Where(p => mentioned.Contains(p.Id)).ToList(),
            Conversations = new List<ChatConversation> { subset },
            Events = copied
        };

        // The documents are written first, because the workspace row is keyed
        // on the control number and the chat record has to be able to point at
        // it.
        Directory.CreateDirectory(s.Folder);
        var rsmfPath = Path.Combine(s.Folder, ChatText.SafeName(newDocId) + ".rsmf");
        RsmfWriter.Write(small, new ChatSlice(subset, copied, 1, 1), rsmfPath, new ChatWriteOptions());
        // SourceFile is set only after the file has been written, so it points at the new file
        // when the chat record is added below.
        subset.SourceFile = rsmfPath;

        var txtDir = Path.Combine(s.Folder, "Text");
        Directory.CreateDirectory(txtDir);
        var txtPath = Path.Combine(txtDir, ChatText.SafeName(newDocId) + ".txt");
        // The text is written with a byte order mark.
        File.WriteAllText(txtPath,
            ChatDocumentText.Of(small, subset, copied), new System.Text.UTF8Encoding(true));

        // The fields the copy is coded with: whatever the person chose, and
        // nothing that describes the rest of the conversation, which the copy
        // no longer has.
        var original = project.Documents.Find(s.DocId)
            ?? throw new PieceException($"{s.DocId} isn't in this workspace any more.");
        // This is what the piece records as its origin. A piece of a piece names the first
        // document, not the one it was cut from.
        var origId = OriginalOf(project, s.DocId);

        var copiedValues = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Coding choices other than All and Layout copy nothing.
        var fields = s.Coding switch
        {
            PieceCoding.All => original.Values.Keys.Where(k => !ChatFields.Contains(k)).ToList(),
            PieceCoding.Layout => project.CodingLayouts.Get(s.LayoutId)?.Fields
                .Select(f => f.FieldName).Where(k => !ChatFields.Contains(k)).ToList()
                ?? throw new PieceException("That coding layout isn't in this workspace any more."),
            _ => new List<string>()
        };
        foreach (var f in fields)
            if (original.Values.TryGetValue(f, out var v)) copiedValues[f] = v;

        // Who a piece is a piece of is a fact about its bookkeeping, which is
        // what fields are for.
        project.Fields.GetOrAdd(MadeFromField, FieldType.Text);

        // Events without a timestamp are left out of the first and last times. If none has one,
        // both fields are empty.
        var times = copied.Select(e => e.Timestamp).OfType<DateTimeOffset>().ToList();
        copiedValues["Chat Platform"] = subset.Platform;
        copiedValues["Conversation"] = subset.Name;
        copiedValues["Conversation Type"] = subset.Type == ChatConversationType.Channel ? "Channel" : "Direct";
        copiedValues["Participants"] = string.Join("; ",
            subset.Participants.Select(p => small.Person(p)?.Name ?? p));
        copiedValues["Custodian"] = small.Person(subset.Custodian)?.Name ?? subset.Custodian ?? "";
        // Counts are stored as long, in line with the other numeric field values.
        copiedValues["Message Count"] = (long)copied.Count(e => e.Type == ChatEventType.Message);
        copiedValues["Attachment Count"] = (long)copied.Sum(e => e.Attachments.Count);
        copiedValues["First Message"] = times.Count > 0 ? Flat(times.Min()) : "";
        copiedValues["Last Message"] = times.Count > 0 ? Flat(times.Max()) : "";
        copiedValues[MadeFromField] = origId;

        // What was done, for the workspace log and the piece record.
        var subsetWho = s.People == PiecePeople.Everyone
            ? "everyone in the conversation" : "only the people who wrote them";
        var copyOf = s.Coding switch
        {
            PieceCoding.All => "all coding copied",
            PieceCoding.Layout => "coding on “" + project.CodingLayouts.Get(s.LayoutId)?.Name + "” copied",
            _ => "no coding copied"
        };
        var numberedAs = s.Numbering switch
        {
            PieceNumbering.Suffix => "original number with a suffix",
            PieceNumbering.New => "new number",
            _ => "next number in the workspace"
        };
        // This counts message events only. positions.Count, used in the log line, counts every
        // event in the piece.
        var messageCount = copied.Count(e => e.Type == ChatEventType.Message);

        var noteToLog = string.Concat(
            $"{who} made {newDocId} from {Count(positions.Count, "message")} of {s.DocId}",
            !string.IsNullOrEmpty(s.Label) ? $" (“{s.Label}”)" : "",
            ": messages ", string.Join(", ", Ranges(positions.Select(i => i + 1))),
            added > 0 ? $", {Count(added, "message")} added because a reply answers them" : "",
            $"; {subsetWho}; {copyOf}; {numberedAs}.");

        var doc = new Core.Model.Document(newDocId);
        foreach (var pair in copiedValues) doc.Values[pair.Key] = pair.Value;
        doc.Files.Add(new LinkedFile(FileKind.Primary, rsmfPath));
        doc.Files.Add(new LinkedFile(FileKind.Text, txtPath));
        // The log note is cut to 400 characters. The full note is returned in the result.
        using (var writer = project.Documents.BeginWrite(Shorten(noteToLog, 400)))
        {
            writer.Add(doc);
            writer.Complete();
        }

        // The chat record maps the new conversation to its new document, so the piece opens as a
        // conversation of its own.
        project.Chat.Add(small, new Dictionary<string, string> { [newId] = newDocId });

        // The record keeps both the first document and the document the piece was cut from
        // directly.
        project.Chat.AddPiece(newDocId, origId, s.DocId, new ChatPieceRecord(
            s.DocId, positions.ToList(), added, subsetWho, copyOf, numberedAs, who, DateTimeOffset.UtcNow));

        return new PieceResult(newDocId, s.DocId, origId, messageCount, added, rsmfPath, noteToLog);
    }

    /// <summary>
    /// A copy of the event that belongs to <paramref name="conversation"/>.
    /// </summary>
    private static ChatEvent Copy(ChatEvent e, string conversation)
    {
        // A deep copy by round-trip keeps this in step with whatever the
        // format carries; what differs is which conversation it belongs to.
        var json = JsonSerializer.Serialize(e);
        // A null result is not expected for an object that was serialized a moment earlier.
        var c = JsonSerializer.Deserialize<ChatEvent>(json)!;
        c.Conversation = conversation;
        return c;
    }

    /// <summary>1,2,3,7,8 as "1-3, 7-8".</summary>
    internal static IEnumerable<string> Ranges(IEnumerable<int> numbers)
    {
        int? start = null, endv = null;
        // Sorting first lets the numbers arrive in any order.
        foreach (var n in numbers.Order())
        {
            if (endv is not null && n == endv + 1) { endv = n; continue; }
            if (start is not null) yield return start == endv ? $"{start}" : $"{start}-{endv}";
            start = endv = n;
        }
        if (start is not null) yield return start == endv ? $"{start}" : $"{start}-{endv}";
    }

    /// <summary>
    /// Keeping max - 1 characters and adding the ellipsis gives exactly max, so with the default a
    /// 50-character string becomes 40.
    /// </summary>
    private static string Shorten(string s, int max = 40) => s.Length <= max ? s : s[..(max - 1)] + "…";

    /// <summary>
    /// N0 groups digits in the current culture, so 4000 prints as "4,000" in English.
    /// </summary>
    private static string Count(int n, string noun) => $"{n:N0} {noun}{(n == 1 ? "" : "s")}";

    /// <summary>
    /// Converting to UTC makes times recorded with different offsets read consistently.
    /// </summary>
    private static string Flat(DateTimeOffset t) => t.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC";
}
