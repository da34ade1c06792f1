using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// Shows calendar (.ics) and contact (.vcf) files: a meeting appears with its places, names, and repeat rule;
/// a business card shows as one, with its photo.
/// </summary>
internal static partial class CardViewer
{
    /// <summary>
    /// Caps the number of cards written per file; the footer note still reports the full count, so
    /// large files stay readable while saying how much was left out.
    /// </summary>
    private const int MaxCards = 2_000;

    /// <summary>One property of a component, its parameters, and its value with escapes removed.</summary>
    public sealed record Property(string Name, Dictionary<string, string> Parameters, string Value);

    /// <summary>One component, a meeting, an alarm, a contact, with its properties and nested components.</summary>
    public sealed class Component(string name)
    {
        public string Name { get; } = name;
        public List<Property> Properties { get; } = [];
        public List<Component> Children { get; } = [];
        public Property Get(string name) => Properties.FirstOrDefault(p => p.Name == name);

        public IEnumerable<Property> All(string name) => Properties.Where(p => p.Name == name);
    }

    /// <summary>
    /// Reads the format these two use, which are the same format. Lines begin one meaning with a name and
    /// colon, nest inside one another, and continue across lines that start with a space or a tab.
    /// </summary>
    public static List<Component> Parse(string text)
    {
        var result = new List<Component>();
        var stack = new Stack<Component>();
        foreach (var line in Unfold(text))
        {
            var split = ValueStart(line);
            // A line with no colon (-1) or starting with one (0) has no name, so it is skipped.
            if (split <= 0)
            {
                continue;
            }

            var named = line[..split];
            var value = line[(split + 1)..];

            // The first field before any semicolon is the name; the ones after are parameters.
            var pieces = named.Split(';');
            // Names are upper-cased here, so later lookups such as Get("SUMMARY") match whatever
            // case the file used.
            var name = pieces[0].Trim().ToUpperInvariant();

            var dot = name.LastIndexOf('.');
            if (dot >= 0) // "item1.EMAIL" is the email the company labels under "item1"
            {
                name = name[(dot + 1)..];
            }

            // Each BEGIN nests under the open component, or becomes a top-level result when none
            // is open.
            if (name == "BEGIN")
            {
                var child = new Component(value.Trim().ToUpperInvariant());
                if (stack.Count > 0)
                {
                    stack.Peek().Children.Add(child);
                }
                else
                {
                    result.Add(child);
                }

                stack.Push(child);
                continue;
            }

            if (name == "END")
            {
                // END pops whatever is open without checking its name. A stray END with nothing
                // open is ignored rather than throwing.
                if (stack.Count > 0)
                {
                    stack.Pop();
                }

                continue;
            }

            // Properties outside any BEGIN/END have no component to belong to and are dropped.
            if (stack.Count == 0)
            {
                continue;
            }

            // A repeated parameter name keeps its last value, except TYPE, whose values are joined.
            // Quotes are trimmed only from the ends of the value.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var parameter in pieces.Skip(1))
            {
                var at = parameter.IndexOf('=');
                if (at > 0)
                {
                    var key = parameter[..at].Trim();
                    var given = parameter[(at + 1)..].Trim('"');
                    parameters[key] = key.Equals("TYPE", StringComparison.OrdinalIgnoreCase)
                                      && parameters.TryGetValue(key, out var prior) ? prior + "," + given : given;
                    continue;
                }

                // vCard 2.1 writes a bare word where 3.0 would write TYPE=word.
                parameters["TYPE"] = parameters.TryGetValue("TYPE", out var t) ? t + "," + parameter : parameter;
            }

            // QUOTED-PRINTABLE, with an "=" at the end of a line joining the lines.
            if (parameters.TryGetValue("ENCODING", out var encoding)
                && encoding.Equals("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
            {
                value = QuotedPrintable(value, parameters.TryGetValue("CHARSET", out var charset)
                    ? charset : "utf-8");
            }

            stack.Peek().Properties.Add(new Property(name, parameters, value));
        }

        return result;
    }

    // The first colon that is not inside quotes, which is where the value begins.
    private static int ValueStart(string line)
    {
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
            {
                quoted = !quoted;
            }
            else if (line[i] == ':' && !quoted)
            {
                return i;
            }
        }

        return -1;
    }

    // A line that begins with a space or tab belongs to the one above, which is how long lines are wrapped.
    private static List<string> Unfold(string text)
    {
        var result = new List<string>();
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Only the first space or tab of a continuation is dropped; any further leading
            // whitespace belongs to the value.
            if (raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t') && result.Count > 0)
            {
                result[^1] += raw[1..];
                continue;
            }

            // A quoted-printable line ending in "=" carries on in the next line.
            if (result.Count > 0 && result[^1].EndsWith('=')
                                 && result[^1].Contains("QUOTED-PRINTABLE", StringComparison.OrdinalIgnoreCase))
            {
                // The trailing "=" is cut before joining, so it never reaches QuotedPrintable as a
                // stray character.
                result[^1] = result[^1][..^1] + raw;
                continue;
            }

            result.Add(raw);
        }

        return result;
    }

    // "=4A" is the character 4A; "=" at the end of a line is nothing.
    private static string QuotedPrintable(string value, string charset)
    {
        var bytes = new List<byte>();
        for (var i = 0; i < value.Length; i++)
        {
            // An escape needs two hex digits after the "="; anything else, including a lone "=",
            // is kept as it stands.
            if (value[i] == '=' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]))
            {
                bytes.Add(Convert.ToByte(value[(i + 1)..(i + 3)], 16));
                i += 2;
                continue;
            }

            // Plain characters go in as UTF-8 bytes beside the decoded ones, and the whole run is
            // decoded once. This lets a character split across escapes, such as "=C3=A9" into "é",
            // come out whole.
            bytes.AddRange(Encoding.UTF8.GetBytes(value[i].ToString()));
        }

        try
        {
            // Encoding.GetEncoding throws ArgumentException for a name it does not know, which is
            // when UTF-8 is used instead.
            return Encoding.GetEncoding(charset).GetString([.. bytes]);
        }
        catch (ArgumentException)
        {
            return Encoding.UTF8.GetString([.. bytes]);
        }
    }

    // "\n" in either file is a line break; the other escapes stand for what they are.
    public static string Unescape(string value) => EscapeRegex().Replace(value, m =>
        m.Value[1] is 'n' or 'N' ? "\n" : m.Value[1].ToString());

    /// <summary>
    /// Only these five escapes are undone; any other backslash pair is left as written.
    /// </summary>
    [GeneratedRegex(@"\\[nN,;\\:]")]
    private static partial Regex EscapeRegex();

    public static NativeRendering Calendar(string path)
    {
        // Entries are taken from inside VCALENDAR and also at the top level, so a bare VEVENT with
        // no wrapper still shows.
        var entries = Parse(ViewerKit.ReadText(path, 20_000_000).Item1).SelectMany(
            r => r.Name == "VCALENDAR" ? r.Children : [r]).Where(
            c => c.Name is "VEVENT" or "VTODO" or "VJOURNAL").ToList();
        if (entries.Count == 0)
        {
            return FileKinds.Unknown(path, "No calendar entries were found in this file.");
        }

        var sb = new StringBuilder();
        var shown = entries.Take(MaxCards);
        foreach (var entry in shown)
        {
            var kind = entry.Name == "VTODO" ? "Task" : entry.Name == "VJOURNAL" ? "Journal entry" : "";
            var title = entry.Get("SUMMARY") is { } t ? Unescape(t.Value) : "(no title)";
            sb.Append("<div class='card'><h2>").Append(ViewerKit.E(title)).Append("</h2><table class='facts'>");
            if (kind.Length > 0)
            {
                Cell("Kind", kind);
            }

            var start = entry.Get("DTSTART");
            // An entry is all-day when marked VALUE=DATE or when its start is a bare
            // eight-character date, such as "20260403".
            var allDay = start is not null && (start.Parameters.TryGetValue("VALUE", out var v)
                             && v.Equals("DATE", StringComparison.OrdinalIgnoreCase)
                         || start.Value.Trim().Length == 8);
            Cell(allDay ? "Date" : "Starts", When(start));
            var end = entry.Get("DTEND") ?? entry.Get("DUE");

            // An all-day event's end is the day after it, which reads as a second date, so it is left out.
            if (!allDay || end is null || !IsNextDay(start, end))
            {
                Cell(entry.Name == "VTODO" ? "Due" : "Ends", When(end));
            }

            if (entry.Get("DURATION") is { } duration)
            {
                Cell("Lasts", Lasts(duration.Value));
            }

            Cell("Repeats", entry.Get("RRULE") is { } r ? Repeats(r.Value) : null);
            Cell("Where", entry.Get("LOCATION") is { } l ? Unescape(l.Value) : null);
            Cell("Organizer", entry.Get("ORGANIZER") is { } o ? Person(o) : null);
            var attendees = entry.All("ATTENDEE").Select(Person).ToList();
            if (attendees.Count > 0)
            {
                Cell("Attendees", string.Join("\n", attendees));
            }

            Cell("Status", entry.Get("STATUS")?.Value is { } s ? Title(s) : null);
            Cell("Priority", entry.Get("PRIORITY")?.Value);
            if (entry.Get("CLASS")?.Value is { } cls && !cls.Equals("PUBLIC", StringComparison.OrdinalIgnoreCase))
            {
                Cell("Privacy", Title(cls));
            }

            Cell("Categories", entry.Get("CATEGORIES") is { } c ? Unescape(c.Value) : null);
            Cell("Link", entry.Get("URL")?.Value);
            // Alarms are only counted; their triggers and actions are not shown.
            var alarms = entry.Children.Count(c => c.Name == "VALARM");
            if (alarms > 0)
            {
                Cell("Reminders", alarms == 1 ? "1 reminder" : $"{alarms} reminders");
            }

            sb.Append("</table>");
            if (entry.Get("DESCRIPTION") is { } d && Unescape(d.Value).Trim() is { Length: > 0 } description)
            {
                sb.Append("<div class='desc'>").Append(ViewerKit.E(description)).Append("</div>");
            }

            sb.Append("</div>");
        }

        // entries.Count is taken before Take, so the note can give the total even when only
        // MaxCards cards were written.
        var note = entries.Count > MaxCards
            ? $"Only the first {MaxCards:N0} of {entries.Count:N0} entries are shown."
            : entries.Count == 1 ? "A calendar entry." : $"{entries.Count:N0} calendar entries.";
        return ViewerKit.Html(Path.GetFileName(path), sb.ToString(), note);

        // Empty rows are left out, and a value with a line break in it keeps it.
        void Cell(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                sb.Append("<tr><th>").Append(label).Append("</th><td>")
                    .Append(ViewerKit.E(value).Replace("\n", "<br>")).Append("</td></tr>");
            }
        }
    }

    // Who a person property is: the name and the address together, and which part answered an invitation.
    private static string Person(Property p)
    {
        var address = Regex.Replace(p.Value, "^mailto:", "", RegexOptions.IgnoreCase);
        var named = p.Parameters.TryGetValue("CN", out var cn) ? cn : null;
        var text = named is not null && !named.Equals(address, StringComparison.OrdinalIgnoreCase)
            ? named + " <" + address + ">" : address;
        // Only the three answered states are shown. NEEDS-ACTION and unknown values add nothing.
        if (p.Parameters.TryGetValue("PARTSTAT", out var status) && status.ToUpperInvariant() switch
        {
            "ACCEPTED" => "accepted",
            "DECLINED" => "declined",
            "TENTATIVE" => "tentative",
            _ => null,
        } is { } answer)
        {
            text += " (" + answer + ")";
        }

        return text;
    }

    // "ACCEPTED" into "Accepted", and a dash into a space, which is how these read in the meeting itself.
    private static string Title(string s) => s.Length == 0
        ? s : char.ToUpperInvariant(s[0]) + s[1..].ToLowerInvariant().Replace('-', ' ');

    // "Friday, April 3, 2026, 2:00 PM", or where there is no time the date alone.
    internal static string? When(Property? p)
    {
        if (p is null)
        {
            return null;
        }

        var raw = p.Value.Trim();
        // A bare date has no time or zone, so no conversion is made.
        if (DateTime.TryParseExact(raw, "yyyyMMdd", Us, DateTimeStyles.None, out var date))
        {
            return date.ToString("dddd, MMMM d, yyyy", Us);
        }

        // "T" is the letter that separates a date from a time, as it does in every one of these formats.
        var utc = raw.EndsWith('Z');
        // Whatever cannot be read as a date, with or without a time, is shown as written rather
        // than dropped.
        if (!DateTime.TryParseExact(raw.TrimEnd('Z'), ["yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm"],
                Us, DateTimeStyles.None, out var when))
        {
            return raw;
        }

        if (utc)
        {
            // UTC times are shown in the viewer machine's local time. A TZID time is shown as
            // written, with its zone named after it.
            when = DateTime.SpecifyKind(when, DateTimeKind.Utc).ToLocalTime();
        }

        var text = when.ToString("dddd, MMMM d, yyyy, h:mm tt", Us);
        return !utc && p.Parameters.TryGetValue("TZID", out var zone)
            ? text + " (" + zone.Replace('_', ' ') + ")" : text;
    }

    private static bool IsNextDay(Property start, Property end) =>
        DateTime.TryParseExact(start.Value.Trim(), "yyyyMMdd", Us, DateTimeStyles.None, out var from)
        && DateTime.TryParseExact(end.Value.Trim(), "yyyyMMdd", Us, DateTimeStyles.None, out var to)
        && to == from.AddDays(1);

    // "PT1H30M" is an hour and a half.
    private static string? Lasts(string iso)
    {
        // The pattern is not anchored and every part is optional, so it matches almost any text. A
        // value that yields no nonzero count falls back to the raw text at the end.
        var m = Regex.Match(iso, @"P(?:(\d+)W)?(?:(\d+)D)?(?:T(?:(\d+)H)?(?:(\d+)M)?(?:(\d+)S)?)?");
        if (!m.Success)
        {
            return iso;
        }

        var parts = new List<string>();
        void Add(int group, string unit)
        {
            // Zero parts are skipped, so "PT1H0M" reads "1 hour". "PT1H30M" reads "1 hour, 30
            // minutes".
            if (m.Groups[group].Success && int.TryParse(m.Groups[group].Value, out var count) && count > 0)
            {
                parts.Add($"{count} {unit}{(count == 1 ? "" : "s")}");
            }
        }

        Add(1, "week");
        Add(2, "day");
        Add(3, "hour");
        Add(4, "minute");
        Add(5, "second");
        return parts.Count == 0 ? iso : string.Join(", ", parts);
    }

    // "FREQ=WEEKLY;BYDAY=MO,WE,FR" is every Monday, Wednesday, and Friday.
    private static string? Repeats(string rule)
    {
        var parts = rule.Split(';').Select(p => p.Split('=', 2))
            .Where(p => p.Length == 2)
            .ToDictionary(p => p[0].ToUpperInvariant(), p => p[1], StringComparer.OrdinalIgnoreCase);
        // An INTERVAL of 1, missing or unreadable gives the singular form. For example,
        // FREQ=WEEKLY;INTERVAL=2 gives "Every 2 weeks".
        var every = parts.TryGetValue("INTERVAL", out var n) && int.TryParse(n, out var i) && i > 1 ? i : 1;
        var freq = parts.TryGetValue("FREQ", out var f) ? f?.ToUpperInvariant() switch
        {
            "DAILY" => "day", "WEEKLY" => "week", "MONTHLY" => "month",
            "YEARLY" => "year", "HOURLY" => "hour", "MINUTELY" => "minute", _ => null,
        } : null;
        // A rule with an unknown or missing FREQ is shown as written.
        if (freq is null)
        {
            return rule;
        }

        var text = (every == 1 ? "Every " + freq : $"Every {every} {freq}s");
        if (parts.TryGetValue("BYDAY", out var days))
        {
            // Ordinals are stripped, so "1MO" and "-1FR" read as plain day names. Unknown codes
            // pass through as written.
            var names = days.Split(',').Select(d => Regex.Replace(d, @"^[-+]?\d*", "").ToUpperInvariant()
                switch
                {
                    "MO" => "Monday", "TU" => "Tuesday", "WE" => "Wednesday", "TH" => "Thursday",
                    "FR" => "Friday", "SA" => "Saturday", "SU" => "Sunday", var x => x,
                });
            text += " on " + string.Join(", ", names);
        }

        if (parts.TryGetValue("COUNT", out var count))
        {
            text += ", " + count + " times";
        }

        if (parts.TryGetValue("UNTIL", out var until))
        {
            // UNTIL is read by When, so a UTC value appears in local time like DTSTART does.
            text += ", until " + (When(new Property("UNTIL", new(), until)) ?? until);
        }

        return text;
    }

    public static NativeRendering Contacts(string path)
    {
        // Unlike Calendar, only top-level VCARD components are shown.
        var cards = Parse(ViewerKit.ReadText(path, 20_000_000).Item1).Where(c => c.Name == "VCARD").ToList();
        if (cards.Count == 0)
        {
            return FileKinds.Unknown(path, "No contacts were found in this file.");
        }

        var sb = new StringBuilder();
        var shown = cards.Take(MaxCards);
        foreach (var card in shown)
        {
            // FN is the name as it is meant to be shown; N has it in pieces, in an order some do not use.
            var name = card.Get("FN") is { } fn && Unescape(fn.Value).Trim() is { Length: > 0 } f ? f
                       : card.Get("N") is { } n ? NameFromParts(n.Value)
                       : card.Get("ORG")?.Value ?? "(no name)";
            // The ORG fallback is unescaped here too. Folded or multi-line names collapse to
            // single spaces.
            name = Regex.Replace(Unescape(name), @"\s+", " ").Trim();
            sb.Append("<div class='card'>");

            // The photo arrives either as a data address or in base64.
            if (card.Get("PHOTO") is { } picture && Photo(picture) is { } image)
            {
                sb.Append("<img class='photo' alt='' src='").Append(image).Append("'>");
            }

            sb.Append("<h2>").Append(ViewerKit.E(name.Length == 0 ? "(no name)" : name)).Append("</h2><table class='facts'>");
            Cell("Title", card.Get("TITLE") is { } t ? Unescape(t.Value) : null);
            Cell("Company", card.Get("ORG") is { } o
                ? string.Join(", ", o.Value.Split(';').Select(Unescape).Where(x => x.Length > 0)) : null);
            foreach (var phone in card.All("TEL"))
            {
                Cell(Labelled("Phone", phone), Regex.Replace(phone.Value, "^tel:", "", RegexOptions.IgnoreCase));
            }

            foreach (var email in card.All("EMAIL"))
            {
                Cell(Labelled("Email", email), email.Value);
            }

            foreach (var adr in card.All("ADR"))
            {
                // po box; extended; street; city; state; postal code; country
                var parts = adr.Value.Split(';').Select(Unescape).ToArray();
                string At(int i) => i < parts.Length ? parts[i].Trim() : "";
                var lines = new[]
                {
                    At(0), At(1), At(2),
                    string.Join(" ", new[] { At(3) + (At(4).Length > 0 && At(3).Length > 0 ? "," : ""), At(4), At(5) }
                        .Where(x => x.Length > 0)),
                    At(6),
                };
                Cell(Labelled("Address", adr), string.Join("\n", lines.Where(l => l.Length > 0)));
            }

            foreach (var url in card.All("URL"))
            {
                Cell("Website", url.Value);
            }

            Cell("Birthday", card.Get("BDAY") is { } b ? Birthday(b.Value) : null);
            sb.Append("</table>");
            if (card.Get("NOTE") is { } note && Unescape(note.Value).Trim() is { Length: > 0 } text)
            {
                sb.Append("<div class='desc'>").Append(ViewerKit.E(text)).Append("</div>");
            }

            sb.Append("</div>");
        }

        var summary = cards.Count > MaxCards
            ? $"Only the first {MaxCards:N0} of {cards.Count:N0} contacts are shown."
            : cards.Count == 1 ? "A contact card." : $"{cards.Count:N0} contacts.";
        return ViewerKit.Html(Path.GetFileName(path), sb.ToString(), summary);

        // Empty rows are left out, and a value with a line break in it keeps it.
        void Cell(string label, string? value)
        {
            // Labels here come from Labelled, which can carry the file's text, so unlike Calendar
            // they are escaped too.
            if (!string.IsNullOrWhiteSpace(value))
            {
                sb.Append("<tr><th>").Append(ViewerKit.E(label)).Append("</th><td>")
                    .Append(ViewerKit.E(value).Replace("\n", "<br>")).Append("</td></tr>");
            }
        }
    }

    // N is family; given; middle; prefix; suffix.
    private static string NameFromParts(string value)
    {
        var parts = value.Split(';');
        string At(int i) => i < parts.Length ? parts[i] : "";
        // The parts are put in reading order. For example, "Doe;John;Q;Dr.;Jr." reads "Dr. John Q
        // Doe Jr.".
        return string.Join(" ", new[] { At(3), At(1), At(2), At(0), At(4) }.Where(x => x.Length > 0));
    }

    // "HOME,CELL" as "Phone (home, mobile)", so two phone numbers say which is which.
    private static string Labelled(string label, Property p)
    {
        if (!p.Parameters.TryGetValue("TYPE", out var types))
        {
            return label;
        }

        var words = types.Split(',').Select(t => t.Trim().ToUpperInvariant() switch
            {
                "HOME" => "home", "WORK" => "work", "CELL" => "mobile", "FAX" => "fax",
                "PAGER" => "pager", "MAIN" => "main", "IPHONE" => "mobile", _ => null,
            }).Where(t => t is not null).Distinct().ToList();
        return words.Count > 0 ? label + " (" + string.Join(", ", words) + ")" : label;
    }

    private static string Birthday(string value)
    {
        // Dashes are removed and only eight characters are read. "1990-04-03" and
        // "19900403T000000" both become "April 3, 1990". Anything else is shown as written.
        var trimmed = value.Replace("-", "").Trim();
        return DateTime.TryParseExact(trimmed.Length >= 8 ? trimmed[..8] : trimmed, "yyyyMMdd", Us,
            DateTimeStyles.None, out var date)
            ? date.ToString("MMMM d, yyyy", Us) : value;
    }

    // Base64, or a data address already; and only the pictures a page's address can hold.
    private static string? Photo(Property p)
    {
        var value = p.Value.Trim();
        if (value.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
        {
            return value.Contains('\'') ? null : value;
        }

        if (!(p.Parameters.TryGetValue("ENCODING", out var encoding)
              && (encoding.Equals("b", StringComparison.OrdinalIgnoreCase)
                  || encoding.Equals("BASE64", StringComparison.OrdinalIgnoreCase))))
        {
            return null;
        }

        try
        {
            // Whitespace left by folding is removed before decoding. Bad base64 throws
            // FormatException, which means no photo.
            var bytes = Convert.FromBase64String(Regex.Replace(value, @"\s", ""));
            var mime = ViewerKit.PictureMime(bytes);
            // Only bytes that PictureMime recognises become an image. Anything else gives no
            // photo.
            return mime is null ? null : ViewerKit.ImageUri(mime, bytes);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// A fixed culture keeps day and month names and the date order the same on every machine.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
}
