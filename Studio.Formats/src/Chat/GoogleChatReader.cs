/*
 * Reads the Google Chat part of a Takeout into a ChatSet. Each messages.json, taken in path order,
 * becomes one conversation named after its folder, with its name and members taken from the
 * group_info.json beside it. Every message becomes a ChatEvent carrying its sender, parsed time,
 * deletion flag, reply parent, reactions and attachments, which are extracted under a google
 * subfolder of the given folder. After all folders are read, replies whose root is absent lose
 * their parent, and a note reports any times TakeoutTime couldn't parse.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>The "Google Chat" folder of a Google Takeout: one folder per conversation, holding
/// its messages.json and any attachments. Times are "Nov 14, 2024 at 5:10:09 PM UTC"; the zone
/// is the one that instant was in, offsets and all.</summary>
internal static partial class GoogleChatReader
{
    /// <summary>
    /// The source is recognised only when some entry ends in /messages.json and some entry ends in
    /// group_info.json.
    /// </summary>
    public static bool Looks(ChatSource s) =>
        s.Entries.Any(e => e.EndsWith("/messages.json", StringComparison.OrdinalIgnoreCase))
        && s.Entries.Any(e => e.EndsWith("group_info.json", StringComparison.OrdinalIgnoreCase));

    public static ChatSet Read(ChatSource s, string? attachmentFolder)
    {
        var set = new ChatSet();
        string? dest = attachmentFolder is null ? null : Path.Combine(attachmentFolder, "google");
        int badTimes = 0;

        foreach (var messagesPath in s.Entries
                     .Where(e => e.EndsWith("/messages.json", StringComparison.OrdinalIgnoreCase))
                     .Order(StringComparer.OrdinalIgnoreCase))
        {
            // dir keeps its trailing slash so sibling files are found by plain concatenation, e.g.
            // Groups/DM abc/messages.json gives dir Groups/DM abc/ and dirName DM abc.
            string dir = messagesPath[..(messagesPath.LastIndexOf('/') + 1)];
            string dirName = dir.TrimEnd('/').Split('/')[^1];

            var info = s.Find(dir + "group_info.json") is { } gi ? s.ReadJson(gi) : null;
            var memberNodes = ChatText.Items(info?["members"]).ToList();
            foreach (var m in memberNodes)
            {
                // A member's email when there is one, otherwise their name: exports that withhold a
                // stranger's email still say who they are.
                var key = ChatText.Str(m["email"]) ?? ChatText.Str(m["name"]);
                if (key is not null) set.AddPerson(key, ChatText.Str(m["name"]), ChatText.Str(m["email"]));
            }

            // Without a group name, the members' names (or emails) joined by commas are used.
            // Folders starting with DM are direct chats; all others are groups.
            var conv = new ChatConversation
            {
                Id = dirName,
                Name = ChatText.Str(info?["name"])
                          ?? string.Join(", ", memberNodes
                              .Select(m => ChatText.Str(m["name"]) ?? ChatText.Str(m["email"]))
                              .OfType<string>()),
                Platform = "Google Chat",
                Type = dirName.StartsWith("DM", StringComparison.OrdinalIgnoreCase)
                    ? ChatConversationType.Direct : ChatConversationType.Group,
            };
            conv.Participants.AddRange(memberNodes.Select(m => ChatText.Str(m["email"]) ?? ChatText.Str(m["name"])).OfType<string>());
            // With no name and no members the join yields an empty string, so the folder name is
            // used instead.
            if (conv.Name.Length == 0) conv.Name = dirName;
            set.Conversations.Add(conv);

            var messages = s.ReadJson(messagesPath);
            foreach (var m in ChatText.Items(messages?["messages"]))
            {
                var creator = m["creator"];
                string? who = ChatText.Str(creator?["email"]) ?? ChatText.Str(creator?["name"]);
                if (who is not null) set.AddPerson(who, ChatText.Str(creator?["name"]), ChatText.Str(creator?["email"]));

                string? when = ChatText.Str(m["created_date"]) ?? ChatText.Str(m["updated_date"]);
                var time = TakeoutTime(when);
                // Counts only times that were present but couldn't be parsed.
                if (time is null && when is not null) badTimes++;

                var ev = new ChatEvent
                {
                    Id = ChatText.Str(m["message_id"]),
                    Conversation = conv.Id,
                    Participant = who,
                    Timestamp = time,
                    Body = ChatText.Str(m["text"]) ?? "",
                    Deleted = m["message_state"] is not null && ChatText.Str(m["message_state"]) == "DELETED",
                };

                // Replies arrive as one flat list carrying topic_id; the root of a topic is the
                // message whose id ends in it.
                var topic = ChatText.Str(m["topic_id"]);
                // For example, id A/B/C with topic_id T is a reply whose parent is A/B/T. Id A/B/T
                // itself is the root and gets no parent, and an id without a slash gets none
                // either.
                if (topic is not null && ev.Id is { } myId && !myId.EndsWith("/" + topic, StringComparison.Ordinal)
                    && myId.Contains('/'))
                    ev.Parent = myId[..myId.LastIndexOf('/')] + "/" + topic;

                foreach (var r in ChatText.Items(m["reactions"]))
                {
                    // The count is at least 1 even when no reactor emails are listed.
                    var reactors = ChatText.Items(r["reactor_emails"]).Select(ChatText.Str).OfType<string>().ToList();
                    ev.Reactions.Add(new ChatReaction(
                        ChatText.Str(r["emoji"]?["unicode"])
                            ?? ChatText.Str(r["emoji"]?["custom_emoji"]?["name"]) ?? "",
                        Math.Max(1, reactors.Count), reactors));
                }
                foreach (var f in ChatText.Items(m["attached_files"]))
                {
                    // The display name prefers original_name, but the file is looked up in the
                    // conversation folder by export_name; an attachment that isn't found has size
                    // 0 and no Path.
                    string name = ChatText.Str(f["original_name"]) ?? ChatText.Str(f["export_name"]) ?? "attachment";
                    string export = ChatText.Str(f["export_name"]) ?? name;
                    var entry = s.Find(dir + export);
                    ev.Attachments.Add(new ChatAttachment(export, name, entry is null ? 0 : s.Size(entry))
                        { Path = entry is null ? null : s.Extract(entry, dest) });
                }
                set.Events.Add(ev);
            }
        }

        // A reply whose root didn't survive the trip falls back to a standalone message.
        foreach (var g in set.Events.Where(e => e.Parent is not null).GroupBy(e => (e.Conversation, e.Parent)))
            if (!set.Events.Any(e => e.Id == g.Key.Parent)) foreach (var e in g) e.Parent = null;

        if (badTimes > 0)
        {
            var notes = set.Notes; notes.Add($"{badTimes:N0} Google Chat message time{(badTimes == 1 ? "" : "s")} couldn't be read, so {(badTimes == 1 ? "it keeps its" : "they keep their")} place at the end.");
        }
        set.FillParticipants();
        return set;
    }

    /// <summary>"Nov 14, 2024 at 5:10:09 PM UTC"</summary>
    internal static DateTimeOffset? TakeoutTime(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Takeout writes the spaces around "at" and before the zone as narrow no-break ones.
        var t = text.Replace('\u202F', ' ').Replace('\u00A0', ' ');
        var m = Takeout().Match(t);
        // Text that isn't in the Takeout shape is handed to the general parser.
        if (!m.Success) return ChatText.Time(t);
        // Date and clock are parsed together, trying full and abbreviated month names with 12- and
        // 24-hour clocks. For example, Nov 14, 2024 at 5:10:09 PM UTC becomes Nov 14, 2024 5:10:09
        // PM and matches the third format.
        if (!DateTime.TryParseExact(
                m.Groups[1].Value + " " + m.Groups[2].Value,
                ["MMMM d, yyyy h:mm:ss tt", "MMMM d, yyyy H:mm:ss", "MMM d, yyyy h:mm:ss tt", "MMM d, yyyy H:mm:ss"],
                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var local))
            return null;
        // Everything after the clock is the zone. Named US zones map to fixed offsets, UTC or GMT
        // followed by a sign and hours is read by Offset (e.g. GMT+5:30 gives +05:30), and
        // anything else is taken as offset zero.
        string zone = m.Groups[3].Value.Trim().ToUpperInvariant();
        var offset = zone switch
        {
            "UTC" or "GMT" or "Z" or "" => TimeSpan.Zero,
            "EST" => TimeSpan.FromHours(-5), "EDT" => TimeSpan.FromHours(-4),
            "CST" => TimeSpan.FromHours(-6), "CDT" => TimeSpan.FromHours(-5),
            "MST" => TimeSpan.FromHours(-7), "MDT" => TimeSpan.FromHours(-6),
            "PST" => TimeSpan.FromHours(-8), "PDT" => TimeSpan.FromHours(-7),
            _ => Offset().Match(zone) is { Success: true } o
                ? (o.Groups[1].Value == "-" ? -1 : 1) * new TimeSpan(int.Parse(o.Groups[2].Value, CultureInfo.InvariantCulture),
                               o.Groups[3].Success ? int.Parse(o.Groups[3].Value, CultureInfo.InvariantCulture) : 0, 0)
                : TimeSpan.Zero,
        };
        return new DateTimeOffset(local, offset);
    }

    /// <summary>
    /// Group 1 is the date after an optional weekday such as Thu, group 2 is the clock with
    /// optional AM/PM, and group 3 is the rest of the line, used as the zone.
    /// </summary>
    [GeneratedRegex("(?:[A-Za-z]+,\\s*)?([A-Za-z]+ \\d{1,2}, \\d{4})\\s+at\\s+(\\d{1,2}:\\d{2}:\\d{2}(?:\\s*[AP]M)?)\\s*(.*)$", RegexOptions.IgnoreCase)]
    private static partial Regex Takeout();

    /// <summary>
    /// It is matched against the upper-cased zone, so no IgnoreCase is needed; minutes may follow
    /// with or without a colon, e.g. UTC-0300 and UTC-3 both give minus three hours.
    /// </summary>
    [GeneratedRegex(@"^(?:UTC|GMT)([+-])(\d{1,2})(?::?(\d{2}))?$")]
    private static partial Regex Offset();
}
