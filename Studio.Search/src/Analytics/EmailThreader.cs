using System.Text.RegularExpressions;

namespace Studio.Search.Analytics;

/// <summary>
/// <para>
/// Conversation reconstruction for e-mail, in deterministic layers and no statistics. The
/// first is structural: a message joins the conversation of the message it answers, by following
/// Message-ID through In-Reply-To and References back to it, or through the thread-topic hash
/// Exchange writes into the conversation index. Where none of that is present, a reply joins the
/// nearest earlier message with the same topic and a shared participant. The topic is the subject
/// with <c>RE:</c>/<c>AW:</c>/<c>SV:</c>/<c>FW:</c> and similar markers removed.
/// </para>
/// <para>
/// The second layer, <see cref="Inclusive"/>, works out which messages are redundant because
/// another message of the same conversation contains their text and attachments.
/// </para>
/// </summary>
public static class EmailThreader
{
    private static readonly Regex Prefixes = new(
        @"^\s*((re|fw|fwd|aw|wg|sv|vs|antw|rif|tr|ref|res|enc|r)\s*(\[\d+\]|\(\d+\))?\s*[:：]\s*|\[[^\]]{1,40}\]\s*)+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Address = new(@"[\w.+'-]+@[\w-]+(\.[\w-]+)+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex MessageIds = new(@"<[^<>\s]+>|[^<>\s,;]+@[^<>\s,;]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Header lines already have their own fields, and real bodies say "From:" inside
    // sentences, but forwarding templates start a line with it.
    private static readonly Regex HeaderLine = new(
        @"^[\s>|]*(from|sent|to|cc|bcc|subject|date|importance|attachments?|reply-to|von|gesendet|an|betreff|de|envoyé|à|objet)\s*:.*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Separator = new(
        @"^[\s>|]*(-{2,}\s*(original message|forwarded message|ursprüngliche nachricht|message d'origine)\s*-{2,}|on\s.{4,200}\swrote:|begin forwarded message:)\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>The subject with every reply and forward marker removed, and whether one was present.</summary>
    public static (string Topic, bool Reply) Topic(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return ("", false);
        var match = Prefixes.Match(subject);
        // Only a leading run of markers is removed, so "Meeting re: budget" keeps its text; a
        // subject that is nothing but markers becomes an empty topic.
        var rest = match.Success ? subject[match.Length..] : subject;
        // Whitespace is collapsed and lowercased, so "RE:  Budget  Q3" and "budget q3" give the
        // same topic. A bare bracket tag such as "[EXT]" is stripped without making the message a
        // reply.
        return (
            string.Join(' ', rest.ToLowerInvariant().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries)),
            match.Success && Regex.IsMatch(match.Value, @"(re|fw|fwd|aw|wg|sv|vs|antw|rif|tr|ref|res|enc|r)\s*(\[\d+\]|\(\d+\))?\s*[:：]", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// The message-ids in a header field, angle brackets stripped. A header that is not in angle
    /// brackets at all is accepted too, so anything with an @ counts, and failing that a single
    /// bare token.
    /// </summary>
    public static List<string> Ids(string? value)
    {
        var ids = new List<string>();
        if (string.IsNullOrWhiteSpace(value)) return ids;
        foreach (Match match in MessageIds.Matches(value))
        {
            var id = match.Value.Trim('<', '>', ' ').ToLowerInvariant();
            // The same id listed twice is kept once, so a References header that repeats itself
            // adds one edge.
            if (id.Length > 2 && !ids.Contains(id)) ids.Add(id);
        }
        // The bare fallback runs only when no token matched, and it needs more than four
        // characters and no space.
        if (ids.Count == 0 && value.Trim().Trim('<', '>') is { Length: > 4 } bare && !bare.Contains(' '))
            ids.Add(bare.ToLowerInvariant());
        return ids;
    }

    /// <summary>The conversation index as bytes, whether the column is BLOB or TEXT.</summary>
    public static byte[]? ConversationBytes(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var text = value.Trim();
        // Hex is assumed only for an even length of at least 44 digits, enough for the 22-byte
        // header; anything else is read as Base64.
        var hex = text.Length >= 44 && text.Length % 2 == 0 && text.All(Uri.IsHexDigit);
        try
        {
            var bytes = hex ? Convert.FromHexString(text) : Convert.FromBase64String(text);
            // Fewer than 22 bytes cannot hold the conversation header, so such a value counts as
            // absent.
            return bytes.Length >= 22 ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    private static HashSet<string> People(EmailHeader e)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in new[] { e.From, e.To, e.Cc })
        {
            if (string.IsNullOrWhiteSpace(field)) continue;
            var found = false;
            foreach (Match m in Address.Matches(field)) { set.Add(m.Value.ToLowerInvariant()); found = true; }
            // Free-text names are split on ';' and ',' only when the field holds no address, so a
            // field with an address never adds its display names.
            if (found) continue;
            foreach (var part in field.Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (part.Length > 1) set.Add(part.ToLowerInvariant());
        }
        return set;
    }

    /// <summary>Disjoint sets, because conversation relations can arrive in any order.</summary>
    private sealed class UnionFind
    {
        private readonly List<int> _parent;
        private readonly List<byte> _rank;

        public UnionFind(int size)
        {
            _parent = [.. Enumerable.Range(0, size)];
            _rank = [.. new byte[size]];
        }

        /// <summary>A node of its own, for identifiers that connect things rather than messages.</summary>
        public int Add() { _parent.Add(_parent.Count); _rank.Add(0); return _parent.Count - 1; }

        public int Find(int x)
        {
            // Path halving: each step points a node at its grandparent, keeping later finds short.
            while (_parent[x] != x) { _parent[x] = _parent[_parent[x]]; x = _parent[x]; }
            return x;
        }

        public void Union(int a, int b)
        {
            a = Find(a); b = Find(b);
            if (a == b) return;
            // The lower-ranked root hangs under the higher one; ranks grow only on a tie, so the
            // byte rank stays small.
            if (_rank[a] < _rank[b]) (a, b) = (b, a);
            _parent[b] = a;
            if (_rank[a] == _rank[b]) _rank[a]++;
        }
    }

    /// <summary>
    /// Group by an explicit, ordered relation: a message either names its parent, or the nearest
    /// earlier message it shares a participant with and has the same topic.
    /// </summary>
    public static ThreadLayout Group(IReadOnlyList<EmailHeader> emails)
    {
        var count = emails.Count;
        foreach (var e in emails)
        {
            (e.Topic, e.ReplyLike) = Topic(e.Subject);
            e.People = People(e);
        }

        var nodes = new Dictionary<string, int>(StringComparer.Ordinal);

        var parent = Enumerable.Repeat(-1, count).ToArray();
        var uf = new UnionFind(count);
        // Identifiers get their own nodes, so two messages that cite the same missing parent still
        // end up in one thread.
        int Node(string key)
        {
            if (!nodes.TryGetValue(key, out var id)) { id = uf.Add(); nodes[key] = id; }
            return id;
        }

        // Walk oldest to newest so that when two messages claim an identifier,
        // the earlier one keeps it.
        var order = Enumerable.Range(0, count)
            .OrderBy(i => emails[i].Sent ?? DateTime.MaxValue).ThenBy(i => emails[i].RowId).ToArray();

        var idOwner = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var i in order)
            foreach (var id in Ids(emails[i].MessageId)) idOwner.TryAdd(id, i);

        var hashOwner = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var i in order)
            if (emails[i].ConversationIndex is { } ci) hashOwner.TryAdd(Convert.ToHexString(ci), i);

        var messagePair = new bool[count];

        for (var i = 0; i < count; i++)
        {
            var e = emails[i];
            var mine = Ids(e.MessageId);
            foreach (var id in mine) uf.Union(i, Node("m:" + id));

            var refs = Ids(e.InReplyTo);
            var ids = e.References.SelectMany(Ids).ToList();

            // Any cited id other than the message's own marks it as a structural reply, which
            // later keeps it out of the topic fallback.
            foreach (var id in refs.Concat(ids))
                if (!mine.Contains(id)) { uf.Union(i, Node("m:" + id)); messagePair[i] = true; }

            // In-Reply-To is tried first, then References from last to first, since the last
            // reference is the direct parent.
            foreach (var id in refs.Concat(ids.AsEnumerable().Reverse()))
                if (idOwner.TryGetValue(id, out var owner) && owner != i && !mine.Contains(id))
                { parent[i] = owner; break; }

            if (e.ConversationIndex is { } bytes)
            {
                // The first 22 bytes identify the conversation; each further 5 bytes is one reply.
                uf.Union(i, Node("c:" + Convert.ToHexString(bytes, 0, 22)));
                if (bytes.Length > 22) messagePair[i] = true;
                if (parent[i] < 0)
                {
                    // The index is cut back one 5-byte reply block at a time. A 32-byte index
                    // tries the 27-byte and then the 22-byte prefix, so the nearest known ancestor
                    // wins.
                    for (var n = bytes.Length - 5; n >= 22 && parent[i] < 0; n -= 5)
                        if (hashOwner.TryGetValue(Convert.ToHexString(bytes, 0, n), out var owner) && owner != i)
                            parent[i] = owner;
                }
            }
        }

        // The fallback for mail without any of this.
        foreach (var sameTopic in Enumerable.Range(0, count)
            .Where(i => emails[i].Topic.Length > 0)
            .GroupBy(i => emails[i].Topic))
        {
            var ordered = sameTopic.OrderBy(i => emails[i].Sent ?? DateTime.MaxValue).ThenBy(i => emails[i].RowId).ToList();
            for (var j = 1; j < ordered.Count; j++)
            {
                var i = ordered[j];
                // Only messages with a reply marker and no structural link are matched by topic,
                // so an original with a reused subject starts its own thread.
                if (messagePair[i] || parent[i] >= 0 || !emails[i].ReplyLike) continue;
                // Only the nearest 400 earlier messages are looked at, so a large topic
                // does not turn quadratic.
                for (var k = j - 1; k >= 0 && k >= j - 400; k--)
                {
                    var candidate = ordered[k];
                    // A shared participant is required, so unrelated senders with the same topic
                    // stay apart.
                    if (emails[candidate].People.Overlaps(emails[i].People))
                    {
                        uf.Union(i, candidate);
                        parent[i] = candidate;
                        break;
                    }
                }
            }
        }

        // Every parent belongs to its child's thread, and a parent chain that loops is cut.
        for (var i = 0; i < count; i++)
            if (parent[i] >= 0 && uf.Find(parent[i]) != uf.Find(i)) uf.Union(i, parent[i]);
        for (var i = 0; i < count; i++)
        {
            var seen = new HashSet<int> { i };
            var cur = parent[i];
            // A chain that comes back to a node it has seen is cut at the message being walked.
            // Thread grouping is unaffected because the union was already made.
            while (cur >= 0) { if (!seen.Add(cur)) { parent[i] = -1; break; } cur = parent[cur]; }
        }

        // Compute group ids from UnionFind and renumber so that threads are
        // handed out oldest-first.
        var group = new int[count];
        var threads = new List<List<int>>();
        var map = new Dictionary<int, int>();
        // Threads are numbered in send order, so thread 0 holds the oldest message.
        foreach (var i in order)
        {
            var key = uf.Find(i);
            if (!map.TryGetValue(key, out var g)) { g = threads.Count; map[key] = g; threads.Add([]); }
            group[i] = g;
            threads[g].Add(i);
        }

        // Depth. Without a parent, the length of the conversation index gives it.
        var indent = new int[count];
        for (var i = 0; i < count; i++)
        {
            var depth = 0;
            // The cap of 200 bounds the walk even if some chain were still long.
            for (var j = parent[i]; j >= 0 && depth < 200; j = parent[j]) depth++;
            // A message with no parent in a multi-message thread takes its depth from its index,
            // one level per 5 bytes. A 32-byte index gives depth 2.
            if (parent[i] < 0 && emails[i].ConversationIndex is { Length: > 22 } ci2 && threads[group[i]].Count > 1)
                depth = (ci2.Length - 22) / 5;
            indent[i] = depth;
        }

        return new ThreadLayout { Thread = group, Parent = parent, Indent = indent, Threads = threads };
    }

    public static uint[] Words(string text)
    {
        if (text.Length == 0) return [];
        return AnalyticsText.WordHashes(Separator.Replace(HeaderLine.Replace(text, " "), " "), 200_000);
    }

    public static HashSet<ulong> Shingles(uint[] words)
    {
        var s = new HashSet<ulong>();
        // Under three words there are no trigrams, so single word hashes stand in and short
        // messages can still be compared.
        if (words.Length < 3) { foreach (var w in words) s.Add(w); return s; }
        // Two words are packed into 64 bits, multiplied by a large odd constant to spread the
        // bits, and the third is XORed in.
        for (var i = 0; i + 2 < words.Length; i++) s.Add(((ulong)words[i] << 32 | words[i + 1]) * 11400714819323198485UL ^ words[i + 2]);
        return s;
    }

    public static double Contained(HashSet<ulong> a, HashSet<ulong> b)
    {
        // An empty set is fully contained in anything, and nothing non-empty is contained in an
        // empty set.
        if (a.Count == 0) return 1;
        if (b.Count == 0) return 0;
        var hit = 0;
        foreach (var x in a) if (b.Contains(x)) hit++;
        return (double)hit / a.Count;
    }

    /// <summary>
    /// Which members of a thread must be read. A message is not inclusive when another member
    /// is at least nearly as long, contains its word shingles and holds all of its attachments.
    /// When the two are copies of each other, the earlier one is kept. Messages with neither
    /// text nor attachments are never inclusive.
    /// </summary>
    public static bool[] Inclusive(IReadOnlyList<EmailHeader> emails, IReadOnlyList<int> members,
        IReadOnlyList<int> parent, Func<int, uint[]> words, double threshold = 0.90)
    {
        var count = members.Count;
        var keep = Enumerable.Repeat(true, count).ToArray();
        if (count < 2) return keep;

        // Shingles and sizes are computed once per member and serve both
        // directions of the asymmetric test.
        var sets = new HashSet<ulong>[count];
        var sizes = new int[count];
        for (var i = 0; i < count; i++)
        {
            var w = words(members[i]);
            sizes[i] = w.Length;
            sets[i] = Shingles(w);
        }

        var position = new Dictionary<int, int>();
        for (var i = 0; i < count; i++) position[members[i]] = i;
        // In a large thread, only a message's descendants are compared with it.
        HashSet<int>[]? down = null;
        // Above 300 members every pair would cost too much, so each message is compared only with
        // its descendants and with messages of about its size.
        if (count > 300)
        {
            down = new HashSet<int>[count];
            for (var i = 0; i < count; i++) down[i] = [];
            for (var i = 0; i < count; i++)
            {
                var guard = 0;
                // The guard stops the walk after 200 ancestors.
                for (var p = parent[members[i]]; p >= 0 && guard++ < 200; p = parent[p])
                    if (position.TryGetValue(p, out var j)) down[j].Add(i);
            }
        }

        // This is the reverse test. It is false only when sub is at least 90% of sup's length,
        // contains sup and sup is sent later, which means sub is the copy that sub should keep.
        bool BodyBound(int sup, int sub)
            => !(sizes[sub] >= sizes[sup] * 0.90 && Contained(sets[sup], sets[sub]) >= threshold
                 && Covers(emails[members[sub]].Attachments, emails[members[sup]].Attachments)
                 && Earlier(emails[members[sub]], emails[members[sup]]));

        for (var a = 0; a < count; a++)
        {
            // A message with no words and no attachments has nothing to read, so it is dropped at
            // once.
            if (sizes[a] == 0 && emails[members[a]].Attachments.Count == 0) { keep[a] = false; continue; }
            var candidates = down == null
                ? Enumerable.Range(0, count)
                : down[a].Concat(Around(a));

            foreach (var b in candidates)
            {
                // b must be at least 90% of a's length, contain 90% of a's shingles and hold all
                // of a's attachments. With the default threshold, a 100-word message needs a
                // container of at least 90 words.
                if (b == a || sizes[b] < sizes[a] * 0.90
                    || Contained(sets[a], sets[b]) < threshold
                    || !Covers(emails[members[b]].Attachments, emails[members[a]].Attachments)) continue;
                if (BodyBound(b, a))
                { keep[a] = false; break; }
            }
        }
        return keep;

        // The other members of about the same size, where copies of this message are found.
        IEnumerable<int> Around(int a) => Enumerable.Range(0, count).Where(b =>
            b != a && Math.Abs(sizes[b] - sizes[a]) <= Math.Max(3, sizes[a] / 10));
    }

    private static bool Earlier(EmailHeader a, EmailHeader b)
    {
        var x = a.Sent ?? DateTime.MaxValue;
        var y = b.Sent ?? DateTime.MaxValue;
        // Undated messages count as latest; equal times fall back to RowId.
        return x < y || (x == y && a.RowId < b.RowId);
    }

    /// <summary>True when <c>outer</c> holds every attachment <c>inner</c> holds.</summary>
    private static bool Covers(IReadOnlyCollection<string> outer, IReadOnlyCollection<string> inner)
        => inner.Count == 0 || inner.All(i => outer.Contains(i, StringComparer.OrdinalIgnoreCase));
}
