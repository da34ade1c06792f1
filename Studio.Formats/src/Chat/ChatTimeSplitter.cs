using System.Globalization;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Splits every conversation into pieces by time block and by a cap on the
/// messages a piece holds. A message is in one piece or another, never in
/// both.
///
/// A <see cref="ChatEvent"/>'s <c>parent</c> names a message by id, and a
/// split can separate that message from its reply. Such a reply is marked
/// with <see cref="CrossReplyNote"/>, and the result counts them beside the
/// conversations split and the pieces made.
/// </summary>
public static class ChatTimeSplitter
{
    /// <summary>The most messages a piece holds by default.</summary>
    public const int MaxMessages = 10000;

    /// <summary>The custom field a reply carries when its parent is in another piece.</summary>
    public const string CrossReplyNote = "Reply to another document";

    /// <summary>
    /// Hours per block for each split; anything else gives 0, which BlockStart treats like a whole
    /// day. A week is 168 hours so Label shows its end a week on.
    /// </summary>
    public static int Hours(ChatTimeSplit split) => split switch
    {
        ChatTimeSplit.Hours4  => 4,
        ChatTimeSplit.Hours8  => 8,
        ChatTimeSplit.Hours12 => 12,
        ChatTimeSplit.Week    => 168,
        ChatTimeSplit.Hours24 => 24,
        _ => 0,
    };

    /// <summary>
    /// The start of the instant's block, in the given time zone.
    /// Weeks start on Monday.
    /// </summary>
    public static DateTime BlockStart(
        DateTimeOffset t, ChatTimeSplit split, TimeZoneInfo zone)
    {
        // Blocks follow the wall clock of the given zone, not UTC, so an event at 23:30 UTC can
        // fall on the next day in a zone ahead of UTC.
        var c = TimeZoneInfo.ConvertTime(t, zone).DateTime;
        // Monday-based weeks: DayOfWeek counts Sunday as 0, so (d + 6) % 7 gives days since
        // Monday; a Sunday steps back 6 days, a Wednesday 2.
        if (split == ChatTimeSplit.Week)
            return c.Date.AddDays(-(((int)c.DayOfWeek + 6) % 7));

        int w = Hours(split);
        // Hours are floored to a multiple of the width: with 8-hour blocks, 14:35 becomes 8 / 8 *
        // 8 → 16:00? No: 14 / 8 * 8 = 8, so the block starts at 08:00. Widths of 24 or more, or 0,
        // start at midnight.
        return w <= 0 || w >= 24 ? c.Date : c.Date.AddHours(c.Hour / w * w);
    }

    /// <summary>
    /// Splits the set in place: a conversation that crosses a time block or
    /// the message cap becomes several, covering it between them; one that
    /// does not is kept whole. A reply whose parent landed in another piece
    /// gets a <see cref="CrossReplyNote"/> field. When a folder is given,
    /// each piece from a source file is written there as its own file.
    /// </summary>
    public static ChatSplitResult Split(
        ChatSet set, ChatTimeSplit split, TimeZoneInfo zone,
        string? rsmfFolder = null, int maxMessages = MaxMessages)
    {
        var kept = new List<ChatConversation>();
        var events = new List<ChatEvent>();
        int touched = 0, crossed = 0, made = 0;

        // Conversations by source file, so pieces from a file that holds
        // several get names apart.
        var byFile = set.Conversations
            .Where(c => c.SourceFile is not null)
            .GroupBy(c => c.SourceFile!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var conv in set.Conversations)
        {
            // Timed events come first in time order, untimed ones last; the original index breaks
            // ties, so equal times keep their stored order.
            var stream = set.EventsOf(conv.Id)
                .Select((e, i) => (e, i))
                .OrderBy(x => x.e.Timestamp is null ? 1 : 0)
                .ThenBy(x => x.e.Timestamp)
                .ThenBy(x => x.i)
                .Select(x => x.e)
                .ToList();

            var pieces = Pieces(stream, split, zone, maxMessages);
            // A conversation that yields one piece (or none, when it has no events) keeps its own
            // id and is not counted as split.
            if (pieces.Count <= 1)
            {
                kept.Add(conv);
                events.AddRange(stream);
                made++;
                continue;
            }

            touched++;

            // Build the pieces before filing them, so a reply finds the
            // conversation its parent landed in.
            var built = new Dictionary<string, ChatConversation>();
            var filed = new List<(ChatConversation Conv, List<ChatEvent> Stream)>();
            for (int i = 0; i < pieces.Count; i++)
            {
                var (label, pieceStream) = pieces[i];
                var piece = new ChatConversation
                {
                    Id = $"{conv.Id}@{i + 1:D3}",
                    Name = $"{conv.Name} ({label})",
                    Platform = conv.Platform, Type = conv.Type,
                    Participants = conv.Participants.ToList(), Custodian = conv.Custodian,
                    Custom = conv.Custom.ToList(), SourceFile = conv.SourceFile,
                };
                foreach (var e in pieceStream)
                {
                    // Events are moved to the piece by rewriting their conversation id in place.
                    e.Conversation = piece.Id;
                    // TryAdd keeps the first piece for an id, so a duplicate message id points
                    // replies at its earliest occurrence.
                    if (e.Id is not null) built.TryAdd(e.Id, piece);
                }

                filed.Add((piece, pieceStream));
            }

            // Done after every piece is built, so a parent later in the stream than its reply is
            // still found. Only parents within this same conversation are looked up.
            foreach (var (piece, pieceStream) in filed)
                foreach (var e in pieceStream)
                    if (e.Parent is { } p
                        && built.TryGetValue(p, out var target) && target != piece)
                    {
                        e.Custom.Add(new ChatCustom(
                            CrossReplyNote, $"Answers a message in “{target.Name}”"));
                        crossed++;
                    }

            // With a folder given, a piece from a source file is written there
            // as its own file and points at it.
            foreach (var (piece, pieceStream) in filed)
            {
                if (rsmfFolder is not null && conv.SourceFile is { } file)
                {
                    var n = ChatText.SafeName(Path.GetFileNameWithoutExtension(file));
                    var same = byFile[file];
                    // When one source file holds several conversations, a two-digit number by
                    // their order in the set keeps their file names apart.
                    if (same.Count > 1) n += $"_{same.IndexOf(conv) + 1:D2}";
                    // The piece number comes from its position in this conversation's list, so
                    // names run _01, _02 per conversation.
                    var path = Path.Combine(rsmfFolder, $"{n}_{filed.IndexOf((piece, pieceStream)) + 1:D2}.rsmf");
                    RsmfWriter.Write(set, new ChatSlice(piece, pieceStream, 1, 1),
                        path, new ChatWriteOptions());
                    // After writing, the piece points at its own new file instead of the shared
                    // source.
                    piece.SourceFile = path;
                }

                kept.Add(piece);
                events.AddRange(pieceStream);
                made++;
            }
        }

        // The set is rebuilt in place only after every conversation is done, so EventsOf above
        // still reads the original events.
        set.Conversations.Clear();
        set.Conversations.AddRange(kept);
        set.Events.Clear();
        set.Events.AddRange(events);

        return new ChatSplitResult(touched, made, crossed);
    }

    /// <summary>
    /// One conversation's events, grouped into pieces — by time block when
    /// the split is on, then in turn by the cap. A block within the cap keeps
    /// its own label; one over it becomes "part n of N". Ordered; an event
    /// with no time rides with the one before it.
    /// </summary>
    internal static List<(string Label, List<ChatEvent> Events)> Pieces(
        List<ChatEvent> events, ChatTimeSplit split, TimeZoneInfo zone, int maxMessages)
    {
        var blocks = new List<(string Label, List<ChatEvent> Events)>();
        if (split == ChatTimeSplit.None)
        {
            blocks.Add(("", events));
        }
        else
        {
            DateTime? current = null;
            foreach (var e in events)
            {
                var key = e.Timestamp is { } t ? (DateTime?)BlockStart(t, split, zone) : null;
                // A new block opens on the first event or whenever the block key changes; an
                // untimed event has a null key.
                if (blocks.Count == 0 || key != current)
                {
                    // An event with no time stays in the block before it; it
                    // does not open a "no time given" block of its own.
                    if (blocks.Count > 0 && e.Timestamp is null)
                    {
                        blocks[^1].Events.Add(e);
                        continue;
                    }

                    current = key;
                    // Only an untimed event that comes first opens a block, labelled "no time
                    // given"; it takes the next timed event's block start only if that key is also
                    // null.
                    blocks.Add((key is { } k ? Label(k, split) : "no time given", new List<ChatEvent>()));
                }

                blocks[^1].Events.Add(e);
            }
        }

        var out2 = new List<(string, List<ChatEvent>)>();
        foreach (var (label, piece) in blocks)
        {
            // A cap of zero or less means no cap.
            if (maxMessages <= 0 || piece.Count <= maxMessages)
            {
                out2.Add((label, piece));
                continue;
            }

            // Ceiling division: 25 events with a cap of 10 gives 3 parts of 10, 10 and 5.
            int n = (piece.Count + maxMessages - 1) / maxMessages;
            for (int i = 0; i < n; i++)
            {
                var part = $"part {i + 1} of {n}";
                // With the split off the label is empty, so a part's label is just "part n of N".
                out2.Add((label.Length == 0 ? part : label + ", " + part,
                    piece.GetRange(i * maxMessages, Math.Min(maxMessages, piece.Count - i * maxMessages))));
            }
        }

        return out2;
    }

    /// <summary>What a piece is called — the date its block starts on, then the span.</summary>
    private static string Label(DateTime start, ChatTimeSplit split)
    {
        // Invariant culture keeps labels like "Mar 4, 2024" the same on every machine.
        var day = start.ToString("MMM d, yyyy", CultureInfo.InvariantCulture);
        int w = Hours(split);
        return split switch
        {
            ChatTimeSplit.Hours24 => day,
            ChatTimeSplit.Week    => "week of " + day,
            _                     => $"{day} {Clock(start)} to {Clock(start.AddHours(w))}",
        };
    }

    private static string Clock(DateTime t) => t.ToString("h:mm tt", CultureInfo.InvariantCulture);
}
