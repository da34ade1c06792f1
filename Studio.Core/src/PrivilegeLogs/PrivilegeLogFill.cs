/*
 * Builds or refreshes privilege log rows from the project's documents. Field names are settled
 * once by Resolve when the object is built. Run then picks the tagged documents, groups them into
 * units by the protocol's family and thread rules, and builds a fresh row per unit with Row. Each
 * fresh row is matched to an existing row through shared document ids, and additions, refreshes,
 * withdrawals and deletions are saved in one transaction. After that Run links attachment rows to
 * their parents' rows, copies parent descriptions onto them and numbers the log, so these later
 * steps rely on the saved ids.
 */
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.Core.PrivilegeLogs;

/// <summary>What a fill did to the log.</summary>
public sealed record FillResult(int Added, int Updated, int Kept, int Withdrawn, int Removed, int Numbered, IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Withdrawn and Removed appear only when nonzero, and Numbered and Notes are left out; N0 adds
    /// group separators in the current culture.
    /// </summary>
    public string Describe() =>
        $"{Added:N0} rows added, {Updated:N0} refreshed, {Kept:N0} kept as edited by hand"
        + (Withdrawn > 0 ? $", {Withdrawn:N0} withdrawn" : "") + (Removed > 0 ? $", {Removed:N0} removed" : "");
}

/// <summary>
/// Fills (or refreshes) the log from the documents tagged privileged or redacted, keeping families and threads
/// together as the protocol says. Rows edited by hand keep their wording; rows already served whose tag was taken
/// off are withdrawn rather than removed.
/// </summary>
public sealed partial class PrivilegeLogFill(Project project, FillOptions settings, IProgress<int>? progress = null)
{
    /// <summary>The options the fill reads, with the fields found by their usual names.</summary>
    public FillOptions Options { get; } = Resolve(project, settings);

    /// <summary>
    /// Each entry pairs the getter and setter of one option with the names tried when that option
    /// is blank. The list order is the priority, so a project with both "Date" and "DateSent" gets
    /// "DateSent" for the date.
    /// </summary>
    private static readonly (Func<FillOptions, string> Get, Func<FillOptions, string, FillOptions> Set, string[] Usual)[] Named =
    [
        (o => o.PrivilegedField, (o, v) => o with { PrivilegedField = v }, ["Privileged", "Privilege", "Privilege Status", "Privilege Designation", "Priv"]),
        (o => o.RedactedField, (o, v) => o with { RedactedField = v }, ["Redacted", "Redaction", "Redactions"]),
        (o => o.PrivilegeTypeField, (o, v) => o with { PrivilegeTypeField = v }, ["Privilege Type", "PrivilegeType", "Privilege Basis", "Privilege Reason"]),
        (o => o.DescriptionField, (o, v) => o with { DescriptionField = v }, ["Privilege Description", "PrivilegeDescription", "Priv Description"]),
        (o => o.CategoryField, (o, v) => o with { CategoryField = v }, ["Privilege Category", "PrivilegeCategory"]),
        (o => o.ThreadField, (o, v) => o with { ThreadField = v }, ["ThreadId", "Thread ID", "EmailThreadId", "Email Thread", "ConversationId", "Conversation"]),
        (o => o.DateField, (o, v) => o with { DateField = v }, ["DateSent", "Date Sent", "SentDate", "Sent", "DocDate", "Date", "DateCreated", "Date Created"]),
        (o => o.DocTypeField, (o, v) => o with { DocTypeField = v }, ["DocType", "Document Type", "DocumentType", "FileType", "File Type", "Type"]),
        (o => o.AuthorField, (o, v) => o with { AuthorField = v }, ["From", "EmailFrom", "Email From", "Author", "Sender"]),
        (o => o.ToField, (o, v) => o with { ToField = v }, ["To", "EmailTo", "Email To", "Recipients", "Recipient"]),
        (o => o.CcField, (o, v) => o with { CcField = v }, ["CC", "EmailCC", "Email CC"]),
        (o => o.BccField, (o, v) => o with { BccField = v }, ["BCC", "EmailBCC", "Email BCC"]),
        (o => o.SubjectField, (o, v) => o with { SubjectField = v }, ["Subject", "EmailSubject", "Email Subject", "Title", "FileName", "File Name"]),
        (o => o.CustodianField, (o, v) => o with { CustodianField = v }, ["Custodian", "Custodians", "Owner"]),
    ];

    /// <summary>
    /// The options with every field named as the project spells it, and blank ones found by their usual names.
    /// A field named that the project doesn't have is refused.
    /// </summary>
    public static FillOptions Resolve(Project project, FillOptions options)
    {
        var fields = project.Fields.All;
        foreach (var (get, set, usual) in Named)
        {
            var name = get(options).Trim();
            // A given name must match a project field case-insensitively, and it is replaced by
            // the project's own spelling ("privileged" becomes "Privileged"). A blank name takes
            // the first usual name the project has, or stays blank when it has none.
            var found = name.Length > 0
                ? fields.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException($"The project has no field called {name}.")
                : usual.Select(u => fields.FirstOrDefault(f => f.Name.Equals(u, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(f => f is not null);
            options = set(options, found?.Name ?? "");
        }
        return options;
    }

    /// <summary>A field value as the log writes it: lists joined with "; ", dates as yyyy-MM-dd.</summary>
    public static string Text(object? value) => value switch
    {
        null => "",
        string s => s.Trim(),
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : d.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
        IEnumerable list => string.Join("; ", list.Cast<object?>().Select(Text).Where(t => t.Length > 0)),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>The row ids of documents with redactions drawn on them.</summary>
    internal static IReadOnlySet<long> RedactedRows(Project project) => project.Redactions.Documents();

    /// <summary>Attachments logged on their own take their parent row's description; returns how many changed.</summary>
    public static int DeriveAttachmentDescriptions(PrivilegeLogStore log)
    {
        var all = log.Entries(true);
        var byId = all.ToDictionary(e => e.Id);
        // Only rows that are derived and not hand-edited, whose parent row still exists and has a
        // non-empty description that differs from theirs, are changed. For example, an attachment
        // with an empty description takes its parent's text, and all of them are saved in one
        // batch.
        var changed = all.Where(e => e.Derived && !e.Edited && e.ParentEntryId is { } p && byId.TryGetValue(p, out var parent)
                && parent.Description.Length > 0 && parent.Description != e.Description)
            .Select(e => e with { Description = byId[e.ParentEntryId!.Value].Description }).ToList();
        if (changed.Count > 0) log.Save(changed, "Fill", $"{changed.Count:N0} attachments took their parent's description");
        return changed.Count;
    }

    public FillResult Run()
    {
        var o = Options;
        var log = project.PrivilegeLog;
        var protocol = log.Protocol;
        var notes = new List<string>();
        // The run goes on after this note; with neither field named, a document can be tagged only
        // by drawn redaction boxes when that option is on.
        if (o.PrivilegedField.Length == 0 && o.RedactedField.Length == 0)
            notes.Add("No privileged or redacted field was found, so nothing was read. Name one (for example --privileged-field Privileged).");

        var docs = project.Documents.All(DocumentParts.All);
        var byDocId = docs.ToDictionary(d => d.DocId, StringComparer.OrdinalIgnoreCase);
        // With the option on, a document with drawn redactions counts as redacted whatever its
        // redacted field says.
        var boxes = o.RedactionBoxesMeanRedacted ? RedactedRows(project) : new HashSet<long>();
        // Privileged matches against the configured values, while Redacted passes an empty list,
        // so it always falls back to the word rules in Tagged.
        bool Privileged(Document d) => o.PrivilegedField.Length > 0 && Tagged(Text(d[o.PrivilegedField]), o.PrivilegedValues);
        bool Redacted(Document d) => (o.RedactedField.Length > 0 && Tagged(Text(d[o.RedactedField]), [])) || boxes.Contains(d.RowId);
        var tagged = docs.Where(d => Privileged(d) || Redacted(d)).ToList();
        // The note is added only when no note came before, so a run reports at most one of the
        // two.
        if (notes.Count == 0 && tagged.Count == 0) notes.Add($"No document is tagged privileged in {o.PrivilegedField}" + (o.RedactedField.Length > 0 ? $" or redacted in {o.RedactedField}." : "."));

        // Walks ParentDocId up to the top document, stopping at a blank parent or one the project
        // lacks; the seen set ends the walk if the parents loop.
        Document Top(Document d)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            while (d.ParentDocId is { Length: > 0 } parent && seen.Add(parent) && byDocId.TryGetValue(parent, out var up)) d = up;
            return d;
        }
        // Units: the documents that make one row. Attachments join their top parent's row when the protocol logs
        // them with their parent, and one thread makes one row when it says so.
        var taggedIds = tagged.Select(d => d.DocId).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var units = new List<List<Document>>();
        var unitOf = new Dictionary<string, List<Document>>(StringComparer.OrdinalIgnoreCase);
        // Processing in load order makes unit[0] the earliest-loaded document, which Row uses as
        // the lead for fields and the first Bates number.
        foreach (var d in tagged.OrderBy(d => d.LoadOrder))
        {
            string? key = null;
            // A document joins its top parent's unit only when that parent is tagged and isn't the
            // document itself. Failing that, it takes its thread value when the protocol wants one
            // row per thread, and under WithParent its own family key. A tagged parent P and
            // tagged attachment A both get "F:P", and if P isn't tagged A gets a thread key or
            // "F:A". The prefixes keep a thread value from colliding with a document id.
            if (protocol.FamilyRule == FamilyRule.WithParent && Top(d) is var top && top != d && taggedIds.Contains(top.DocId)) key = "F:" + top.DocId;
            else if (protocol.ThreadRule == ThreadRule.OneEntryPerThread && o.ThreadField.Length > 0 && Text(d[o.ThreadField]) is { Length: > 0 } thread) key = "T:" + thread;
            if (key is null && protocol.FamilyRule == FamilyRule.WithParent) key = "F:" + d.DocId;
            key ??= "D:" + d.DocId;
            if (!unitOf.TryGetValue(key, out var unit)) { unitOf[key] = unit = []; units.Add(unit); }
            unit.Add(d);
        }

        // served holds the ids of rows in any served log; matched stops two units from claiming
        // the same old row.
        var existing = log.Entries(true);
        var served = log.Served().SelectMany(s => s.Rows).Select(e => e.Id).ToHashSet();
        var matched = new HashSet<long>();
        var changes = new List<LogEntry>();
        int added = 0, updated = 0, kept = 0, withdrawn = 0, removed = 0;
        foreach (var unit in units)
        {
            var fresh = Row(unit, Top(unit[0]), Privileged, Redacted);
            var rowIds = fresh.DocumentIds.ToHashSet();
            // The first unmatched existing row sharing any document with the unit is taken, so the
            // order of existing rows decides ties.
            var old = existing.FirstOrDefault(e => !matched.Contains(e.Id) && e.DocumentIds.Any(rowIds.Contains));
            if (old is null) { changes.Add(fresh); added++; continue; }
            matched.Add(old.Id);
            // Hand-edited rows keep everything, including their document list, and are counted as
            // kept; since their documents are tagged again, only a withdrawal is lifted.
            if (old.Edited)
            {
                kept++;
                if (old.Withdrawn) changes.Add(old with { Withdrawn = false, WithdrawnWhy = "" });
                continue;
            }
            // Fresh data wins except for identity and hand-kept fields, which come from the old
            // row; a description or category the field leaves blank keeps the old value.
            var refreshed = fresh with
            {
                Id = old.Id, ControlNumber = old.ControlNumber, Topic = old.Topic, Note = old.Note, ClawedBack = old.ClawedBack,
                Derived = old.Derived, ParentEntryId = old.ParentEntryId,
                Description = fresh.Description.Length > 0 ? fresh.Description : old.Description,
                Category = fresh.Category.Length > 0 ? fresh.Category : old.Category,
            };
            // Unchanged rows are neither saved nor counted as updated.
            if (Same(refreshed, old)) continue;
            changes.Add(refreshed);
            updated++;
        }
        var gone = new List<long>();
        // Rows no unit claimed are handled here, except rows without documents and clawed-back
        // rows. Unserved rows are deleted, and served rows are marked withdrawn once; rows already
        // withdrawn are not saved or counted again.
        foreach (var e in existing.Where(e => !matched.Contains(e.Id) && e.DocumentIds.Count > 0 && e.ClawedBack.Length == 0))
        {
            if (!served.Contains(e.Id)) { gone.Add(e.Id); removed++; }
            else if (!e.Withdrawn) { changes.Add(e with { Withdrawn = true, WithdrawnWhy = "No longer tagged privileged or redacted." }); withdrawn++; }
        }
        // The deletes and saves are committed together in one transaction.
        using (var transaction = project.Begin())
        {
            log.Delete(gone);
            if (changes.Count > 0) log.Save(changes, "Fill", $"Filled the log from {o.PrivilegedField}{(o.RedactedField.Length > 0 ? " and " + o.RedactedField : "")}");
            transaction.Commit();
        }
        // Progress is reported once, as the unit count, after the saves.
        progress?.Report(units.Count);

        // Attachments logged on their own point at their parent's row once every row has its id.
        var rows = log.Entries(true);
        var byDoc = new Dictionary<long, LogEntry>();
        // TryAdd keeps the first row found for each document row id.
        foreach (var e in rows) foreach (var id in e.DocumentIds) byDoc.TryAdd(id, e);
        var links = new List<LogEntry>();
        // FamilyKey holds the top document's id, so the parent is the row holding that document,
        // unless it is this row. For example, an attachment row under P, where P's row has id 7,
        // gets ParentEntryId 7 and Derived true; if P isn't logged, it gets null and false. A row
        // is saved only when either value changes.
        foreach (var e in rows.Where(e => !e.Withdrawn && e.DocumentIds.Count > 0 && e.FamilyKey.Length > 0))
        {
            var parent = byDocId.TryGetValue(e.FamilyKey, out var top) && byDoc.TryGetValue(top.RowId, out var p) && p.Id != e.Id ? p : null;
            if (parent?.Id != e.ParentEntryId || (parent is not null) != e.Derived) links.Add(e with { ParentEntryId = parent?.Id, Derived = parent is not null });
        }
        if (links.Count > 0) log.Save(links, "Fill", "Linked attachments to their parents' rows");
        // This must follow the link save, since it reads Derived and ParentEntryId back from the
        // store.
        DeriveAttachmentDescriptions(log);
        // Numbering comes last so that rows added in this run get control numbers too.
        var numbered = log.Number(protocol);
        return new FillResult(added, updated, kept, withdrawn, removed, numbered, notes);
    }

    /// <summary>
    /// Every field is read from the lead document only; a date that parses under the invariant
    /// culture is rewritten as yyyy-MM-dd, and one that doesn't is kept as written.
    /// </summary>
    private LogEntry Row(List<Document> unit, Document top, Func<Document, bool> privileged, Func<Document, bool> redacted)
    {
        var o = Options;
        var lead = unit[0];
        string Field(string name) => name.Length > 0 ? Text(lead[name]) : "";
        var date = Field(o.DateField);
        var typeText = o.PrivilegeTypeField.Length > 0 ? Field(o.PrivilegeTypeField) : "";
        // The privilege type field decides when it has text; otherwise the privileged tag value
        // itself is parsed.
        var kind = PrivilegeText.ParsePrivilege(typeText.Length > 0 ? typeText : Field(o.PrivilegedField));
        var other = "";
        if (kind == PrivilegeKind.None)
        {
            // A type that names no known privilege is logged as Other in its own words; with no type, the tag stands
            // for attorney-client privilege.
            if (typeText.Length > 0) { kind = PrivilegeKind.Other; other = typeText; }
            else kind = PrivilegeKind.AttorneyClient;
        }
        // Bates runs from the lead's BegBates to the last document's EndBates, falling back to
        // DocIds, such as "ABC001 - ABC004"; when the two are equal, a single value is kept.
        var beg = lead.BegBates ?? lead.DocId;
        var end = unit[^1].EndBates ?? unit[^1].DocId;
        return new LogEntry
        {
            Bates = beg.Equals(end, StringComparison.OrdinalIgnoreCase) ? beg : beg + " - " + end,
            Date = DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dated) ? dated.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : date,
            DocType = Field(o.DocTypeField), Author = Field(o.AuthorField), To = Field(o.ToField), Cc = Field(o.CcField), Bcc = Field(o.BccField),
            Subject = Field(o.SubjectField), Custodian = Field(o.CustodianField),
            Privilege = kind, OtherPrivilege = other,
            Description = Field(o.DescriptionField), Category = Field(o.CategoryField),
            Status = unit.Any(redacted) ? EntryStatus.Redacted : EntryStatus.Withheld,
            FamilyKey = top.DocId, ThreadKey = Field(o.ThreadField),
            DocumentIds = [.. unit.Select(d => d.RowId)], DocIds = [.. unit.Select(d => d.DocId)],
        };
    }

    /// <summary>
    /// Record equality would compare the id lists by reference, so they are blanked for the record
    /// check and compared element by element, in order.
    /// </summary>
    private static bool Same(LogEntry a, LogEntry b) =>
        a with { DocumentIds = [], DocIds = [] } == b with { DocumentIds = [], DocIds = [] }
        && a.DocumentIds.SequenceEqual(b.DocumentIds) && a.DocIds.SequenceEqual(b.DocIds);

    /// <summary>
    /// Whether a tag value marks a document: one of the given values, or with none given any value saying
    /// privilege, withhold or redact (but not "not"), or a plain yes.
    /// </summary>
    private static bool Tagged(string value, IReadOnlyList<string> values)
    {
        // An empty value never marks a document.
        if (value.Length == 0) return false;
        // With values given, the tag is split on ";" and ","; any part equal to one of them
        // case-insensitively counts, so "Privileged; Redacted" matches ["Privileged"].
        if (values.Count > 0) return value.Split([';', ','], StringSplitOptions.TrimEntries).Any(v => values.Contains(v, StringComparer.OrdinalIgnoreCase));
        var lower = value.ToLowerInvariant();
        // Negations are checked first, so "not privileged" or "non-privileged" is refused before
        // the substring tests would accept it.
        if (NotWord().IsMatch(lower)) return false;
        return lower is "yes" or "y" or "true" or "1" or "x" || lower.Contains("privilege") || lower.Contains("withh") || lower.Contains("redact");
    }

    /// <summary>
    /// Matches the whole word "not", or "non" followed by whitespace or a hyphen; "none" does not
    /// match.
    /// </summary>
    [GeneratedRegex(@"\bnot\b|\bnon[\s\-]")]
    private static partial Regex NotWord();
}
