using System.Globalization;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// An excerpt produced by the engine: a conversation, or one slice of it,
/// with its part number among the slices of that conversation.
/// </summary>
public sealed record ChatSlice(
    ChatConversation Conversation, IReadOnlyList<ChatEvent> Events, int Part, int Parts)
{
    /// <summary>
    /// Earliest and latest known times; null when no event in the slice has one.
    /// </summary>
    public DateTimeOffset? Begin => Events.Select(e => e.Timestamp).Where(t => t != null).Min();
    public DateTimeOffset? End => Events.Select(e => e.Timestamp).Where(t => t != null).Max();
    public int AttachmentCount => Events.Sum(e => e.Attachments.Count);
}

/// <summary>
/// Cuts each conversation into slices: events are grouped by day, week,
/// month or year in the given time zone, and a group over the cap is cut
/// into runs of at most that many events.
/// </summary>
public static class ChatSlicer
{
    public static IReadOnlyList<ChatSlice> Slice(
        ChatSet set, ChatSplit split, int maxEvents, TimeZoneInfo zone)
    {
        var slices = new List<ChatSlice>();
        foreach (var conv in set.Conversations)
        {
            var stream = set.EventsOf(conv.Id).ToList();
            if (stream.Count == 0) continue;

            // Blocks first, then the cap inside a block — the cap bounds a
            // block, it does not move the block's borders.
            var blocks = stream.GroupBy(e => Key(e.Timestamp, split, zone)).Select(g => g.ToList()).ToList();
            var pieces = new List<List<ChatEvent>>();
            foreach (var b in blocks)
                if (maxEvents <= 0 || b.Count <= maxEvents)
                    pieces.Add(b);
                else
                    for (int i = 0; i < b.Count; i += maxEvents)
                        pieces.Add(b.GetRange(i, Math.Min(maxEvents, b.Count - i)));

            // Part numbers count across all slices of a conversation, not within a block.
            for (int i = 0; i < pieces.Count; i++)
                slices.Add(new ChatSlice(conv, pieces[i], i + 1, pieces.Count));
        }

        return slices;
    }

    private static string Key(DateTimeOffset? t, ChatSplit split, TimeZoneInfo zone)
    {
        // With no split every event shares one key; with a split, all untimed events share the "~"
        // key and form one group together.
        if (split == ChatSplit.None || t is null) return split == ChatSplit.None ? "" : "~";
        var c = TimeZoneInfo.ConvertTime(t.Value, zone).Date;
        return split switch
        {
            ChatSplit.Day   => c.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ChatSplit.Week  => c.AddDays(-(((int)c.DayOfWeek + 6) % 7)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ChatSplit.Month => c.ToString("yyyy-MM", CultureInfo.InvariantCulture),
            _               => c.ToString("yyyy", CultureInfo.InvariantCulture),
        };
    }
}
