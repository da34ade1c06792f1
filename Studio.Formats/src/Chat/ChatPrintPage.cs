/*
 * Renders chat conversations as HTML: Html wraps Body in a full document whose head embeds Styles,
 * and Body hands each conversation with its events to Conversation in the order given.
 * Conversation writes a heading, metadata, people chips with message counts, a Summary line, then
 * every event in list order, with a date rule whenever the UTC day changes. Avatar, Picture and
 * DataUri read local files into base64 data URIs, so the page needs no outside files; any file
 * that cannot be inlined falls back to initials or an attachment card. Chat-supplied text is
 * HTML-encoded through E before it is written.
 */
using System.Net;
using System.Text;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>Renders chat conversations as one self-contained, print-ready HTML page: a people strip, a
/// conversation summary, date rules, avatars in each message, reply context, attachment cards, reactions and
/// pictures inline as data URIs.</summary>
public static class ChatPrintPage
{
    /// <summary>Pictures larger than this are shown as attachment cards instead of inline.</summary>
    public const long MaxPictureBytes = 15L << 20;

    /// <summary>
    /// Html embeds these rules in the page head; callers of Body alone must supply them for the
    /// classes to take effect. Each conversation section ends with a page break except the last.
    /// </summary>
    public const string Styles = "body{font-family:'Segoe UI',Arial,sans-serif;font-size:13px;color:#1F2328;background:#fff;margin:0}.conv{break-after:page}.conv:last-child{break-after:auto}h1{font-size:18px;margin:0 0 6px;color:#0F5257}.meta{color:#57606A;font-size:12px;margin-bottom:4px}.people{margin:8px 0 4px}.chip{display:inline-block;border:1px solid #D0D7DE;border-radius:12px;padding:2px 9px 2px 3px;margin:0 6px 6px 0;font-size:12px}.chip .av{width:18px;height:18px;font-size:8px;margin-right:5px;vertical-align:middle}.count{color:#57606A;margin-left:3px}.summary{font-weight:600;margin:4px 0 10px}.day{text-align:center;margin:14px 0 8px}.day span{background:#E7F0F0;color:#0F5257;border-radius:10px;padding:2px 12px;font-size:12px;font-weight:600}.m{display:flex;gap:10px;margin:0 0 10px;break-inside:avoid}.m.reply{margin-left:44px}.av{flex:none;display:inline-flex;align-items:center;justify-content:center;width:32px;height:32px;border-radius:50%;color:#fff;font-weight:600;font-size:12px;overflow:hidden}.av img{width:100%;height:100%;object-fit:cover}.who{font-weight:600;color:#0F5257}.t{color:#57606A;font-size:11px;margin-left:6px}.flag{font-size:11px;margin-left:6px;color:#9A3412}.quote{border-left:3px solid #E0A100;color:#57606A;font-size:12px;padding:1px 8px;margin:3px 0}.body{white-space:pre-wrap;word-wrap:break-word;margin-top:2px}.pic{margin-top:6px}.pic img{max-width:440px;max-height:520px;border:1px solid #D0D7DE;border-radius:4px}.card{display:inline-block;border:1px solid #D0D7DE;border-radius:6px;padding:5px 10px;margin:6px 6px 0 0;font-size:12px}.card .sz{color:#57606A;margin-left:10px}.rx{margin-top:4px}.rx span{display:inline-block;background:#F3F4F6;border-radius:10px;padding:1px 8px;margin-right:4px;font-size:12px}.ev{color:#57606A;font-style:italic;font-size:12px;margin:0 0 8px 42px}";

    public static string Html(ChatSet set, IEnumerable<(ChatConversation Conversation, IReadOnlyList<ChatEvent> Events)> conversations)
    {
        // Materialized once so the count can pick the title and Body can reuse the same list
        // without enumerating the source twice.
        var list = conversations.ToList();
        // The title is the conversation name only when there is exactly one; zero or several give
        // "Conversations".
        return $$"""
            <!doctype html><html><head><meta charset="utf-8"><title>{{E(list.Count == 1 ? list[0].Conversation.Name : "Conversations")}}</title><style>{{Styles}}</style></head><body>{{Body(set, list)}}</body></html>
            """;
    }

    /// <summary>
    /// Produces only the body markup, so it can be placed inside a page that already carries
    /// Styles.
    /// </summary>
    public static string Body(ChatSet set, IEnumerable<(ChatConversation Conversation, IReadOnlyList<ChatEvent> Events)> conversations)
    {
        var sb = new StringBuilder();
        // An IEnumerable cannot be checked for emptiness up front, so the loop sets this flag and
        // an empty input yields the notice paragraph.
        var any = false;
        foreach (var (c, events) in conversations) { Conversation(sb, set, c, events); any = true; }
        if (!any)
            sb.Append("<p class=\"meta\">This file has no conversations.</p>");
        return sb.ToString();
    }

    /// <summary>Every conversation in the set in file order with its events.</summary>
    public static IEnumerable<(ChatConversation Conversation, IReadOnlyList<ChatEvent> Events)> All(ChatSet set)
        => set.Conversations.Select(c => (c, (IReadOnlyList<ChatEvent>)set.EventsOf(c.Id).ToList()));

    /// <summary>
    /// Renders every conversation in the set, in set order.
    /// </summary>
    public static string Html(ChatSet set) => Html(set, All(set));

    /// <summary>
    /// Writes one section for a conversation; events are rendered in the order of the list passed
    /// in, not sorted here.
    /// </summary>
    private static void Conversation(StringBuilder sb, ChatSet set, ChatConversation c, IReadOnlyList<ChatEvent> events)
    {
        // Resolves an id to the person's name, falls back to the raw id when the set has no match,
        // and gives "Unknown" for null.
        string N(string? id) => id is null ? "Unknown" : set.Person(id)?.Name ?? id;

        sb.Append("<section class=\"conv\"><h1>").Append(E(c.Name)).Append("</h1>");
        var meta = new List<string>();
        // An empty platform is left out, and the remaining parts are joined with " · ".
        if (c.Platform.Length > 0) meta.Add(c.Platform);
        meta.Add(c.Type == ChatConversationType.Channel ? "Channel" : "Direct conversation");
        if (c.Custodian is { Length: > 0 } cust) meta.Add("Custodian: " + N(cust));
        sb.Append("<div class=\"meta\">").Append(E(string.Join(" · ", meta))).Append("</div>");

        // Names first, each with its message count. Channels name scores of people; a transcript that opens on the
        // moderator's post answers nothing about who was there.
        var counts = events.Where(e => e.Type == ChatEventType.Message && e.Participant is not null)
            .GroupBy(e => e.Participant!).ToDictionary(g => g.Key, g => g.Count());
        // Listed participants come first in their own order, then people who posted but are not
        // listed; Distinct also drops repeats. Participants a,b with posters b,c give a,b,c.
        var people = c.Participants.Concat(counts.Keys.Where(k => !c.Participants.Contains(k))).Distinct().ToList();
        if (people.Count > 0)
        {
            sb.Append("<div class=\"people\">");
            foreach (var p in people)
                sb.Append("<span class=\"chip\">").Append(Avatar(set, p)).Append(E(N(p)))
                  .Append("<span class=\"count\">").Append(counts.GetValueOrDefault(p)).Append("</span></span>");
            sb.Append("</div>");
        }
        sb.Append("<div class=\"summary\">").Append(E(Summary(events))).Append("</div>");

        // Reply context is resolved against the conversation's events by their source-assigned Id.
        var byId = events.Where(e => e.Id is not null).GroupBy(e => e.Id!).ToDictionary(g => g.Key, g => g.First());
        // Holds the last date heading written. Events without a timestamp leave it unchanged, so
        // they sit under the previous day's rule.
        string? day = null;
        foreach (var e in events)
        {
            if (e.Timestamp is { } ts)
            {
                var d = ts.UtcDateTime.ToString("dddd, MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
                if (d != day) { day = d; sb.Append("<div class=\"day\"><span>").Append(E(d)).Append("</span></div>"); }
            }
            // Empty when there is no timestamp; 14:05 UTC becomes "2:05 PM UTC".
            var t = e.Timestamp is { } tt ? tt.UtcDateTime.ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture) + " UTC" : "";

            if (e.Type != ChatEventType.Message)
            {
                // Join and Leave are phrased from the participant, and any other non-message event
                // shows its own Body as the note.
                var note = e.Type == ChatEventType.Join ? N(e.Participant) + " joined"
                         : e.Type == ChatEventType.Leave ? N(e.Participant) + " left" : e.Body;
                sb.Append("<div class=\"ev\">").Append(E(note)).Append("<span class=\"t\">").Append(E(t)).Append("</span></div>");
                continue;
            }
            // The reply indent is applied only when the parent is found in this conversation; an
            // unresolved parent renders as an ordinary message with no quote.
            sb.Append("<div class=\"m").Append(e.Parent is not null && byId.ContainsKey(e.Parent) ? " reply" : "").Append("\">")
              .Append(Avatar(set, e.Participant))
              .Append("<div><span class=\"who\">").Append(E(N(e.Participant))).Append("</span>")
              .Append("<span class=\"t\">").Append(E(t)).Append("</span>");
            if (e.HighImportance) sb.Append("<span class=\"flag\">Important</span>");
            if (e.Edits.Count > 0) sb.Append("<span class=\"flag\">Edited</span>");
            if (e.Deleted) sb.Append("<span class=\"flag\">Deleted</span>");

            // The quote holds the parent's author and a shortened body.
            if (e.Parent is not null && byId.TryGetValue(e.Parent, out var parent))
                sb.Append("<div class=\"quote\">Reply to ").Append(E(N(parent.Participant))).Append(": ").Append(E(Short(parent.Body))).Append("</div>");

            // An empty body is left out, for example when a message is only an attachment.
            if (e.Body.Length > 0) sb.Append("<div class=\"body\">").Append(E(e.Body)).Append("</div>");
            foreach (var a in e.Attachments)
            {
                // A null result means the attachment is not an inlinable picture, so a card is
                // drawn instead.
                var img = Picture(a);
                if (img is not null)
                    sb.Append("<div class=\"pic\"><img src=\"").Append(img).Append("\" alt=\"").Append(E(a.Display)).Append("\"></div>");
                else
                    sb.Append("<span class=\"card\">").Append(E(a.Display.Length > 0 ? a.Display : "Attachment"))
                      .Append(a.Size > 0 ? "<span class=\"sz\">" + E(ChatDocumentText.Size(a.Size)) + "</span>" : "").Append("</span>");
            }
            if (e.Reactions.Count > 0)
            {
                sb.Append("<div class=\"rx\">");
                foreach (var r in e.Reactions) sb.Append("<span>").Append(E(r.Value)).Append(' ').Append(r.Count).Append("</span>");
                sb.Append("</div>");
            }
            // Closes the text column and then the message row opened above.
            sb.Append("</div></div>");
        }
        sb.Append("</section>");
    }

    /// <summary>"847 messages from Jun 3, 2024 to Sep 12, 2025." It says how much of a conversation the
    /// events hold. Days only, so two exports of the same span agree.</summary>
    public static string Summary(IReadOnlyList<ChatEvent> events)
    {
        // Only messages are counted, but the date range below uses timestamps from every event
        // type.
        var messages = events.Count(e => e.Type == ChatEventType.Message);
        // N0 groups thousands by the current culture, so 1234 reads "1,234 messages" in English
        // cultures.
        var span = messages == 1 ? "1 message" : $"{messages:N0} messages";
        var days = events.Select(e => e.Timestamp).OfType<DateTimeOffset>().Select(t => t.UtcDateTime.Date).ToList();
        // With no timestamps the summary is the count alone.
        if (days.Count == 0) return span;
        static string D(DateTime d) => d.ToString("MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture);
        var first = days.Min();
        var last = days.Max();
        // A single UTC day gives "on" plus that date; otherwise "from" and "to" with the earliest
        // and latest days.
        return first == last ? $"{span} on {D(first)}" : $"{span} from {D(first)} to {D(last)}";
    }

    /// <summary>
    /// Case-insensitive, so ".PNG" matches. It doubles as the list of extensions that may be
    /// inlined.
    /// </summary>
    private static readonly Dictionary<string, string> PictureTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif", [".bmp"] = "image/bmp", [".webp"] = "image/webp",
    };

    private static readonly string[] Tones =
        ["#0F5257", "#B07D00", "#4A6F8A", "#7A4E6B", "#3E7C5A", "#8C553A", "#555F9E", "#2F6F73"];

    private static string Avatar(ChatSet set, string? person)
    {
        var name = person is null ? "?" : set.Person(person)?.Name ?? person;
        var hash = 0;
        // The hash is taken from the id rather than the display name, so a person keeps one colour
        // on every page; null hashes to 0 and gets the first tone.
        foreach (var ch in person ?? "") hash = hash * 31 + ch;
        // Casting to uint before the modulo keeps a negative hash in range 0 to 7.
        var tone = Tones[(int)((uint)hash % Tones.Length)];
        // Avatar photos are capped at 2L << 20, which is 2,097,152 bytes. The type comes from the
        // avatar path's extension.
        var photo = set.Person(person)?.AvatarPath is { } p ? DataUri(p, 2L << 20) : null;
        return photo is not null
            ? $"<span class=\"av\" style=\"background:{tone}\"><img src=\"{photo}\" alt=\"\"></span>"
            : $"<span class=\"av\" style=\"background:{tone}\">{E(Initials(name))}</span>";
    }

    private static string? Picture(ChatAttachment a)
    {
        var path = a.Path;
        if (path is null) return null;
        var ext = Path.GetExtension(path);
        // A path without an extension borrows it from the display name; path "blob1" with display
        // "photo.JPG" gives ".JPG", which maps to image/jpeg.
        if (ext.Length == 0) ext = Path.GetExtension(a.Display);
        // The inline limit is MaxPictureBytes, 15L << 20 or 15,728,640 bytes.
        return PictureTypes.ContainsKey(ext) ? DataUri(path, MaxPictureBytes, ext) : null;
    }

    private static string? DataUri(string path, long max, string? ext = null)
    {
        try
        {
            // An unknown extension returns null before the file is touched.
            if (!PictureTypes.TryGetValue(ext ?? Path.GetExtension(path), out var type)) return null;
            var info = new FileInfo(path);
            // Missing, empty or over-limit files return null. Otherwise the whole file is read
            // into memory, and base64 grows it by about a third.
            if (!info.Exists || info.Length == 0 || info.Length > max) return null;
            return $"data:{type};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Two letters in "First Last" order. A comma means the name is inverted ("Smith, John"), so
    /// its first two words are swapped back before the letters are taken.</summary>
    public static string Initials(string name)
    {
        // Tokens that do not start with a letter or digit are dropped, so stray symbols do not
        // become initials.
        var words = name.Split(new[] { ' ', ',', '.', '_', '-', '@' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToList();
        // The swap keeps only the first two words: "Doe, Jane Q" becomes Jane, Doe and then "JD".
        if (name.Contains(',') && words.Count >= 2) words = [words[1], words[0]];
        // No words give "?", one word gives its first letter, and more take the first and last
        // words: "mary_ann" gives "MA".
        return words.Count == 0 ? "?" : words.Count == 1 ? words[0][..1].ToUpperInvariant()
            : (words[0][..1] + words[^1][..1]).ToUpperInvariant();
    }

    /// <summary>
    /// Cuts to 90 characters plus an ellipsis and turns newlines into spaces, so the quote stays on
    /// one line.
    /// </summary>
    private static string Short(string text) => (text.Length <= 90 ? text : text[..90] + "…").Replace('\n', ' ');
    /// <summary>
    /// The encoded output works both as element text and inside the double-quoted alt attribute.
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}
