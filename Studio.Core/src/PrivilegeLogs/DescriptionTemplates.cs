using System.Text.RegularExpressions;

namespace Studio.Core.PrivilegeLogs;

/// <summary>Description templates: wording with [field] places, filled from each row, its people and its parent row.</summary>
public static partial class DescriptionTemplates
{
    /// <summary>The [fields] a template can use.</summary>
    public static IReadOnlyList<(string Name, string Meaning)> Fields { get; } =
    [
        ("DocType", "the document type"), ("Date", "the document date"), ("Author", "who wrote or sent it"),
        ("Recipients", "who it went to"), ("Attorney", "the attorneys named on it"), ("Subject", "its subject or title"),
        ("Topic", "the subject area given to the row"), ("Privilege", "the privilege claimed"), ("Custodian", "whose files it came from"),
        ("Category", "the row's category"), ("Parent", "the log number of the row it is attached to"),
    ];

    /// <summary>The starting set, added to a matter the first time templates are asked for.</summary>
    internal static readonly (string Name, string Text)[] Starting =
    [
        ("Request for legal advice", "[DocType] from [Author] to [Attorney] requesting legal advice regarding [Topic]."),
        ("Legal advice given", "[DocType] from [Attorney] providing legal advice regarding [Topic]."),
        ("Prepared for counsel", "[DocType] prepared at the direction of [Attorney] in anticipation of litigation regarding [Topic]."),
        ("Draft for legal review", "Draft [DocType] sent to [Attorney] for legal review regarding [Topic]."),
        ("Attachment", "Attachment to [Parent] reflecting legal advice regarding [Topic]."),
    ];

    /// <summary>Fills the template on each row; rows written by hand are left alone unless <paramref name="overwriteManual"/>. Returns the rows whose wording changed.</summary>
    public static List<LogEntry> Apply(DescriptionTemplate template, IEnumerable<LogEntry> rows, PeopleList people,
        IReadOnlyDictionary<long, LogEntry> byId, bool overwriteManual)
    {
        var changed = new List<LogEntry>();
        foreach (var row in rows)
        {
            if (row.Edited && !overwriteManual) continue;
            var text = Fill(template.Text, row, people, byId);
            if (text != row.Description) changed.Add(row with { Description = text, Edited = false });
        }
        return changed;
    }

    /// <summary>The template's wording for one row. A [field] with nothing to fill it stays as it is written.</summary>
    public static string Fill(string text, LogEntry row, PeopleList people, IReadOnlyDictionary<long, LogEntry> byId) =>
        Place().Replace(text, m =>
        {
            var value = m.Groups[1].Value.ToLowerInvariant() switch
            {
                "doctype" => row.DocType,
                "date" => row.Date,
                "author" => Names(row.Author, people),
                "recipients" => Names(string.Join("; ", row.To, row.Cc, row.Bcc), people),
                "attorney" => string.Join(", ", people.OnRow(row).Where(p => p.IsAttorney).Select(p => p.Name).Distinct()),
                "subject" => row.Subject,
                "topic" => row.Topic,
                "privilege" => PrivilegeText.Name(row.Privilege, row.OtherPrivilege),
                "custodian" => row.Custodian,
                "category" => row.Category,
                "parent" => row.ParentEntryId is { } parent && byId.TryGetValue(parent, out var p) ? p.ControlNumber : "",
                _ => null,
            };
            return string.IsNullOrWhiteSpace(value) ? m.Value : value.Trim();
        });

    /// <summary>Whether a description still holds a [field] nothing filled.</summary>
    public static bool HasGaps(string description) => Place().IsMatch(description);

    /// <summary>The [fields] in a wording that aren't template fields.</summary>
    public static IReadOnlyList<string> UnknownFields(string text) =>
        [.. Place().Matches(text).Select(m => m.Groups[1].Value)
            .Where(n => !Fields.Any(f => f.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).Distinct(StringComparer.OrdinalIgnoreCase)];

    private static string Names(string addresses, PeopleList people) =>
        string.Join(", ", PrivilegeText.ParseAddresses(addresses).Select(a => people.Find(a)?.Name ?? (a.Name.Length > 0 ? a.Name : a.Email)).Distinct());

    [GeneratedRegex(@"\[([A-Za-z]+)\]")]
    private static partial Regex Place();
}
