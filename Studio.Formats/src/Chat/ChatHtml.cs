/*
 * Builds one HTML string for a chat slice: an embedded stylesheet, a heading with the platform,
 * participant names and the slice's time range, then one row per event in slice order. Every
 * timestamp is converted to the given zone before formatting, so day headers and times follow that
 * zone rather than the stored offset. Events other than messages become italic notes. Messages
 * carry author, time, flags, body, attachments and reactions.
 */
using System.Globalization;
using System.Net;
using System.Text;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Renders a conversation as one self-contained web page laid out for reading: a heading and parties
/// line, a header for each day, and each message as a speech-bubble-style row. A reply is drawn with a
/// bar down its left so it reads as part of the message it answers.
/// </summary>
public static class ChatHtml
{
    /// <summary>
    /// The link callback decides, attachment by attachment, whether an anchor is written; when it
    /// returns null, or none is passed, only the display name appears.
    /// </summary>
    public static string Page(ChatSet set, ChatSlice slice, TimeZoneInfo zone, Func<ChatAttachment, string>? link = null)
    {
        ChatConversation conversation = slice.Conversation;
        StringBuilder builder = new();

        builder.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>")
               .Append(ChatText.Html(conversation.Name)).Append("</title><style>")
               .Append("body{font-family:Segoe UI,Arial,sans-serif;background:#fff;color:#222;margin:24px;max-width:860px}")
               .Append("h1{font-size:20px;margin:0 0 4px}.meta{color:#666;font-size:13px;margin-bottom:18px}")
               .Append(".day{color:#666;font-size:12px;text-align:center;margin:18px 0 8px;border-bottom:1px solid #e3e3e3;line-height:0}")
               .Append(".day span{background:#fff;padding:0 8px}.m{margin:6px 0;padding:8px 12px;border-radius:8px;background:#f2f4f7}")
               .Append(".m.reply{margin-left:36px;border-left:3px solid #3A3F45}.who{font-weight:600;color:#3A3F45}.t{color:#888;font-size:12px;margin-left:8px}")
               .Append(".note{color:#777;font-style:italic;font-size:13px;margin:6px 0}.del{color:#B42318;font-size:12px}.att{font-size:13px;margin-top:4px}")
               .Append(".rx{font-size:12px;color:#555;margin-top:4px}.hi{color:#B42318;font-weight:600}.body{white-space:pre-wrap;margin-top:2px}")
               .Append("</style></head><body>");

        // A participant with no entry in the set falls back to its raw identifier, so the parties
        // line lists every conversation participant.
        builder.Append("<h1>").Append(ChatText.Html(conversation.Name)).Append("</h1><div class=\"meta\">")
               .Append(ChatText.Html(conversation.Platform)).Append(" · ")
               .Append(ChatText.Html(string.Join(", ", conversation.Participants.Select(p => set.Person(p)?.Name ?? p))))
               .Append(" · ").Append(ChatText.Html(ChatText.Show(slice.Begin, zone))).Append(" to ")
               .Append(ChatText.Html(ChatText.Show(slice.End, zone))).Append(" (").Append(ChatText.Html(zone.DisplayName)).Append(")</div>");

        // Holds the last day header written, so a new header is emitted only when the formatted
        // date changes. An event with no timestamp gives an empty day, which neither writes a
        // header nor resets lastDay. For example, Monday, untimed, Monday yields a single Monday
        // header.
        string? lastDay = null;
        foreach (ChatEvent item in slice.Events)
        {
            string day = item.Timestamp is null ? string.Empty : TimeZoneInfo.ConvertTime(item.Timestamp.Value, zone).ToString("dddd, MMMM d, yyyy", CultureInfo.InvariantCulture);
            if (day != lastDay && day.Length > 0)
            {
                builder.Append("<div class=\"day\"><span>").Append(ChatText.Html(day)).Append("</span></div>");
                lastDay = day;
            }

            string who = set.Person(item.Participant)?.Name ?? item.Participant ?? string.Empty;
            // Stays null for untimed events; appending null adds nothing, so the time span is left
            // empty.
            string? when = item.Timestamp is null ? null : TimeZoneInfo.ConvertTime(item.Timestamp.Value, zone).ToString("HH:mm:ss", CultureInfo.InvariantCulture);

            if (item.Type != ChatEventType.Message)
            {
                // Join and Leave are worded from the participant's name; any other non-message
                // type shows its body text instead.
                builder.Append("<div class=\"note\">").Append(ChatText.Html(item.Type == ChatEventType.Join ? who + " joined" : item.Type == ChatEventType.Leave ? who + " left" : item.Body))
                       .Append(" <span class=\"t\">").Append(when).Append("</span></div>");
                continue;
            }

            // Only a non-null Parent is checked, not whether that parent is in this slice. Any
            // such message gets the indented, left-barred reply style.
            builder.Append("<div class=\"m").Append(item.Parent is null ? string.Empty : " reply").Append("\"><span class=\"who\">")
                   .Append(ChatText.Html(who)).Append("</span>");
            builder.Append("<span class=\"t\">").Append(when).Append("</span>");
            if (item.HighImportance) builder.Append(" <span class=\"hi\">!</span>");
            if (item.Deleted) builder.Append(" <span class=\"del\">deleted</span>");
            if (item.Edits.Count > 0) builder.Append(" <span class=\"t\">(edited)</span>");
            builder.Append("<div class=\"body\">").Append(ChatText.Html(item.Body)).Append("</div>");

            foreach (ChatAttachment attachment in item.Attachments)
            {
                string? href = link?.Invoke(attachment);
                builder.Append("<div class=\"att\">📎 ");
                if (href is not null)
                    builder.Append("<a href=\"").Append(WebUtility.HtmlEncode(href)).Append("\">").Append(ChatText.Html(attachment.Display)).Append("</a>");
                else
                    builder.Append(ChatText.Html(attachment.Display));
                builder.Append("</div>");
            }

            // Each reaction is written as its value, a space and its count, joined by two spaces:
            // values A with 3 and B with 1 give "A 3  B 1".
            if (item.Reactions.Count > 0)
                builder.Append("<div class=\"rx\">").Append(ChatText.Html(string.Join("  ", item.Reactions.Select(r => r.Value + " " + r.Count))))
                       .Append("</div>");

            builder.Append("</div>");
        }

        return builder.Append("</body></html>").ToString();
    }
}
