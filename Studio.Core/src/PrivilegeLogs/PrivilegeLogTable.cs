/*
 * Turns the stored log into a table for saving, as one of its editions. RowsOf picks the rows an
 * edition covers, using the log and the served logs' stored rows. Build lays those rows out under
 * the protocol's columns, adding a Change column for an amended log and a First Served column for
 * a cumulative one. MarkServed stores the same rows as a new served log, which later RowsOf and
 * Build calls read back. Cell and Names turn fields into text, with dates in the protocol's format
 * and attorneys marked.
 */
using System.Globalization;
using Studio.Core.Storage;

namespace Studio.Core.PrivilegeLogs;

/// <summary>A log laid out for saving: its title, headers and rows, and how many documents the rows cover.</summary>
public sealed record LogTable(string Title, LogEdition Edition, LogProtocol Protocol, IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows, int DocumentCount)
{
    /// <summary>
    /// Any edition value other than the three named ones is titled plainly "Privilege Log".
    /// </summary>
    public static string EditionName(LogEdition edition) => edition switch
    {
        LogEdition.Supplemental => "Supplemental Privilege Log",
        LogEdition.Amended => "Amended Privilege Log",
        LogEdition.Cumulative => "Cumulative Privilege Log",
        _ => "Privilege Log",
    };
}

/// <summary>Lays the log out as an edition (the whole log, or against the logs served) and records logs as served.</summary>
public static class PrivilegeLogTable
{
    /// <summary>A stored date (yyyy-MM-dd) in the protocol's format; text that isn't a date stays as it is.</summary>
    public static string FormatDate(string date, string format) =>
        DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d.ToString(format.Length > 0 ? format : "yyyy-MM-dd", CultureInfo.InvariantCulture) : date;

    /// <summary>The rows of an edition: <paramref name="picked"/> (row ids) limits them when given.</summary>
    internal static List<LogEntry> RowsOf(Project project, LogEdition edition, IEnumerable<long>? picked = null)
    {
        var log = project.PrivilegeLog;
        // The ids of every row that appeared on any served log, of whatever edition.
        var servedIds = log.Served().SelectMany(s => s.Rows).Select(e => e.Id).ToHashSet();
        var only = picked?.ToHashSet();
        // A supplemental log takes live rows never served. Amended and cumulative logs take live
        // rows plus withdrawn rows that were served, so a withdrawal can be shown. Any other
        // edition takes all live rows. Rows keep Entries order, and picked, when given, narrows
        // them further.
        return log.Entries(true).Where(e => only is null || only.Contains(e.Id)).Where(e => edition switch
        {
            LogEdition.Supplemental => !e.Withdrawn && !servedIds.Contains(e.Id),
            LogEdition.Amended or LogEdition.Cumulative => !e.Withdrawn || servedIds.Contains(e.Id),
            _ => !e.Withdrawn,
        }).ToList();
    }

    public static LogTable Build(Project project, LogEdition edition, IEnumerable<long>? picked = null)
    {
        var log = project.PrivilegeLog;
        var protocol = log.Protocol;
        var people = new PeopleList(log.People());
        var served = log.Served();
        // Served logs come in id order, so lastServed ends with each row's latest served copy and
        // firstOn keeps the number of the first served log that had it. For example, a row on logs
        // 1 and 3 gets firstOn 1 and its log-3 copy.
        var lastServed = new Dictionary<long, LogEntry>();
        var firstOn = new Dictionary<long, int>();
        foreach (var s in served)
            foreach (var e in s.Rows) { lastServed[e.Id] = e; firstOn.TryAdd(e.Id, s.Number); }
        var rows = RowsOf(project, edition, picked);
        var headers = protocol.Columns.Select(PrivilegeText.Header).ToList();
        if (edition == LogEdition.Amended) headers.Add("Change");
        if (edition == LogEdition.Cumulative) headers.Add("First Served");
        var cells = new List<IReadOnlyList<string>>();
        foreach (var e in rows)
        {
            var line = protocol.Columns.Select(c => Cell(e, c, protocol, people)).ToList();
            // Change reads "Withdrawn" plus any reason, "Added" for a row never served, or
            // "Changed" when any cell in the protocol's columns differs from the last served copy.
            // Edits to fields that are not columns leave it empty.
            if (edition == LogEdition.Amended)
                line.Add(e.Withdrawn ? "Withdrawn" + (e.WithdrawnWhy.Length > 0 ? ": " + e.WithdrawnWhy : "")
                    : !lastServed.TryGetValue(e.Id, out var before) ? "Added"
                    : protocol.Columns.Any(c => Cell(before, c, protocol, people) != Cell(e, c, protocol, people)) ? "Changed" : "");
            // A row on no served log shows "New".
            if (edition == LogEdition.Cumulative) line.Add(firstOn.TryGetValue(e.Id, out var n) ? "Log " + n : "New");
            cells.Add(line);
        }
        var title = LogTable.EditionName(edition) + (protocol.ProducingParty.Length > 0 ? " of " + protocol.ProducingParty : "");
        // Each row counts as its number of document ids, but at least one: rows with 3, 0 and 1
        // ids count as 5.
        return new LogTable(title, edition, protocol, headers, cells, rows.Sum(e => Math.Max(1, e.DocumentIds.Count)));
    }

    /// <summary>Records an edition as served, with its rows as they stand, so later editions can say what changed.</summary>
    public static ServedLog MarkServed(Project project, LogEdition edition, string note, IEnumerable<long>? picked = null)
    {
        // The new served log is numbered one past the count so far, dated with the local date, and
        // credited to the current user. It holds the rows RowsOf gives now, stored as JSON, so
        // later edits to the log leave it as it was.
        var log = project.PrivilegeLog;
        return log.AddServed(new ServedLog
        {
            Number = log.Served().Count + 1, Kind = edition, ServedOn = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ServedBy = Environment.UserName, Note = note, Rows = RowsOf(project, edition, picked),
        });
    }

    /// <summary>
    /// A Bates cell falls back to the document ids joined with commas; a column without a case here
    /// gives an empty cell.
    /// </summary>
    private static string Cell(LogEntry e, LogColumn column, LogProtocol protocol, PeopleList people) => column switch
    {
        LogColumn.ControlNumber => e.ControlNumber,
        LogColumn.Bates => e.Bates.Length > 0 ? e.Bates : string.Join(", ", e.DocIds),
        LogColumn.Date => FormatDate(e.Date, protocol.DateFormat),
        LogColumn.DocType => e.DocType,
        LogColumn.Author => Names(e.Author, protocol, people),
        LogColumn.To => Names(e.To, protocol, people),
        LogColumn.Cc => Names(e.Cc, protocol, people),
        LogColumn.Bcc => Names(e.Bcc, protocol, people),
        LogColumn.Subject => e.Subject,
        LogColumn.Custodian => e.Custodian,
        LogColumn.Privilege => PrivilegeText.Name(e.Privilege, e.OtherPrivilege),
        LogColumn.Description => e.Description,
        LogColumn.Category => e.Category,
        LogColumn.Status => PrivilegeText.Name(e.Status),
        _ => "",
    };

    /// <summary>Names as the log writes them, attorneys marked the protocol's way.</summary>
    private static string Names(string addresses, LogProtocol protocol, PeopleList people) =>
        string.Join("; ", PrivilegeText.ParseAddresses(addresses).Select(a =>
        {
            // A person on the list is shown by their list name; an unknown address shows its own
            // name, or its email when it has no name.
            var person = people.Find(a);
            var name = person?.Name ?? (a.Name.Length > 0 ? a.Name : a.Email);
            // Only people on the list marked as attorneys get the protocol's marking, "Name*" or
            // "Name, Esq."; Distinct then drops names repeated within the same cell.
            return person?.IsAttorney != true ? name : protocol.AttorneyMarking switch
            {
                AttorneyMarking.Asterisk => name + "*",
                AttorneyMarking.Esq => name + ", Esq.",
                _ => name,
            };
        }).Distinct());
}
