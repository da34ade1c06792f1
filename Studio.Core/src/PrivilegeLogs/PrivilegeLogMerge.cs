/*
 * Compares a returned offline package with the log in three versions of each row and person: as
 * sent (Sent, SentPeople), as the reviewer returned it, and as it stands here now. Plan turns the
 * differences into MergeItems without writing anything. DecideAll, or the caller, then sets
 * UseTheirs on each conflict. Apply reads the current log again, writes the chosen values through
 * Save and SavePeople, and stores a merged marker keyed by the package id. Both steps share the
 * Fields and PersonFields tables: Plan compares their text forms, and Apply finds a setter again
 * by the item's Field name, so those names must stay unique across both tables.
 */
using Studio.Core.Storage;

namespace Studio.Core.PrivilegeLogs;

/// <summary>One change a returned package brings: a field of a row, a row added, or a person added.</summary>
public sealed record MergeItem(long EntryId, string Label, string Field, MergeAction Action, string Mine, string Theirs,
    string ChangedBy, string Machine, bool? UseTheirs = null);

/// <summary>What merging a returned package would do. Conflicts are fields changed on both sides since it was sent.</summary>
public sealed record MergePlan(PackageLog Package, IReadOnlyList<MergeItem> Items, bool AlreadyMerged)
{
    /// <summary>
    /// Counts every conflict item whether or not it has been decided, so the number stays the same
    /// after DecideAll.
    /// </summary>
    public int Conflicts => Items.Count(i => i.Action == MergeAction.Conflict);
}

/// <summary>What a merge did.</summary>
public sealed record MergeResult(int FieldsTaken, int ConflictsTheirs, int ConflictsMine, int RowsAdded, int PeopleAdded);

/// <summary>
/// Merges a returned offline package field by field against the log as it was sent: fields only the reviewer
/// changed are taken, fields changed on both sides are conflicts someone decides, and rows and people the reviewer
/// added are added. Every change is recorded with the reviewer's user and computer.
/// </summary>
public static class PrivilegeLogMerge
{
    /// <summary>
    /// Each entry pairs a display name with a getter that turns the field into text and a setter
    /// that returns a changed copy. Comparisons run on that text: enums round-trip through ToString
    /// and Enum.Parse, and booleans through "Yes"/"No". The name is what a MergeItem carries in
    /// Field, and it is how Apply finds the setter again.
    /// </summary>
    private static readonly (string Name, Func<LogEntry, string> Get, Func<LogEntry, string, LogEntry> Set)[] Fields =
    [
        ("Description", e => e.Description, (e, v) => e with { Description = v }),
        ("Topic", e => e.Topic, (e, v) => e with { Topic = v }),
        ("Privilege", e => e.Privilege.ToString(), (e, v) => e with { Privilege = Enum.Parse<PrivilegeKind>(v) }),
        ("Other privilege", e => e.OtherPrivilege, (e, v) => e with { OtherPrivilege = v }),
        ("Status", e => e.Status.ToString(), (e, v) => e with { Status = Enum.Parse<EntryStatus>(v) }),
        ("Category", e => e.Category, (e, v) => e with { Category = v }),
        ("Date", e => e.Date, (e, v) => e with { Date = v }),
        ("Type", e => e.DocType, (e, v) => e with { DocType = v }),
        ("Author", e => e.Author, (e, v) => e with { Author = v }),
        ("To", e => e.To, (e, v) => e with { To = v }),
        ("CC", e => e.Cc, (e, v) => e with { Cc = v }),
        ("BCC", e => e.Bcc, (e, v) => e with { Bcc = v }),
        ("Subject", e => e.Subject, (e, v) => e with { Subject = v }),
        ("Custodian", e => e.Custodian, (e, v) => e with { Custodian = v }),
        ("Note", e => e.Note, (e, v) => e with { Note = v }),
        ("Withdrawn", e => e.Withdrawn ? "Yes" : "No", (e, v) => e with { Withdrawn = v == "Yes" }),
        ("Why withdrawn", e => e.WithdrawnWhy, (e, v) => e with { WithdrawnWhy = v }),
    ];

    /// <summary>The fields of a person the reviewer can change; a merge item for one carries the person's id.</summary>
    private static readonly (string Name, Func<LogPerson, string> Get, Func<LogPerson, string, LogPerson> Set)[] PersonFields =
    [
        ("Person's name", p => p.Name, (p, v) => p with { Name = v }),
        ("Emails", p => string.Join("; ", p.Emails), (p, v) => p with { Emails = v.Split("; ", StringSplitOptions.RemoveEmptyEntries) }),
        ("Organization", p => p.Organization, (p, v) => p with { Organization = v }),
        ("Role", p => p.Role, (p, v) => p with { Role = v }),
        ("Attorney", p => p.IsAttorney ? "Yes" : "No", (p, v) => p with { IsAttorney = v == "Yes" }),
    ];

    /// <summary>
    /// Builds the plan from the current log without changing it. Rows missing from the sent set are
    /// the reviewer's additions, and rows deleted here are dropped. Every other row yields one item
    /// per field the reviewer changed. People are handled the same way with PersonFields.
    /// </summary>
    public static MergePlan Plan(Project project, PackageLog package)
    {
        var log = project.PrivilegeLog;
        // Withdrawn rows are included, so a field the reviewer changed on a row withdrawn here
        // still yields an item instead of being dropped as deleted.
        var mine = log.Entries(true).ToDictionary(e => e.Id);
        var sent = package.Sent.ToDictionary(e => e.Id);
        var items = new List<MergeItem>();
        foreach (var theirs in package.Entries)
        {
            // The label is the row's log number, else its first document id, else "#" and the row
            // id (e.g. "#42").
            var label = theirs.ControlNumber.Length > 0 ? theirs.ControlNumber : theirs.FirstDocId.Length > 0 ? theirs.FirstDocId : "#" + theirs.Id;
            if (!sent.TryGetValue(theirs.Id, out var before))
            {
                // An added row carries its description as the reviewer's value and an empty value
                // here; Apply looks the whole row up again by this id.
                items.Add(new(theirs.Id, label, "Row", MergeAction.Added, "", theirs.Description, package.ReturnedBy, package.ReturnedMachine));
                continue;
            }
            // A row deleted here since the package was sent takes nothing.
            if (!mine.TryGetValue(theirs.Id, out var here)) continue;
            foreach (var (name, get, _) in Fields)
            {
                string b = get(before), t = get(theirs), m = get(here);
                // b is the value as sent, t the reviewer's value and m the value here. Nothing is
                // listed when the reviewer left the field alone (t == b) or both sides already
                // agree (t == m). Otherwise the item is Changed if only the reviewer edited it, or
                // a Conflict if both did. With b "A" and t "B": m "A" gives Changed, m "C" gives
                // Conflict, and m "B" gives nothing.
                if (t == b || t == m) continue;
                items.Add(new(theirs.Id, label, name, m == b ? MergeAction.Changed : MergeAction.Conflict, m, t, package.ReturnedBy, package.ReturnedMachine));
            }
        }
        var sentPeople = package.SentPeople.ToDictionary(p => p.Id);
        var people = log.People().ToDictionary(p => p.Id);
        var known = new PeopleList(people.Values);
        foreach (var person in package.People)
        {
            if (!sentPeople.TryGetValue(person.Id, out var before))
            {
                // A person the reviewer added is listed only when no one here matches by name and
                // first email, so a person already added here is not added twice. The item has id
                // 0 and the person's name as its label, which is how Apply finds the person again.
                if (known.Find(new PrivilegeText.Address(person.Name, person.Emails.FirstOrDefault() ?? "")) is null)
                    items.Add(new(0, person.Name, "Person", MergeAction.Added, "", string.Join("; ", person.Emails), package.ReturnedBy, package.ReturnedMachine));
                continue;
            }
            // A person deleted here since sending takes none of the reviewer's changes, the same
            // as a deleted row.
            if (!people.TryGetValue(person.Id, out var here)) continue;
            foreach (var (name, get, _) in PersonFields)
            {
                string b = get(before), t = get(person), m = get(here);
                if (t == b || t == m) continue;
                items.Add(new(person.Id, here.Name, name, m == b ? MergeAction.Changed : MergeAction.Conflict, m, t, package.ReturnedBy, package.ReturnedMachine));
            }
        }
        // The package counts as already merged only when the stored marker equals this package's
        // ReturnedUtc in round-trip ("O") form, so a package returned again with a later time is
        // not flagged.
        var merged = log.GetSetting("merged:" + package.PackageId);
        return new MergePlan(package, [.. items], merged.Length > 0 && merged == package.ReturnedUtc.ToString("O"));
    }

    /// <summary>Decides every conflict the same way: true takes the reviewer's value, false keeps the value here.</summary>
    public static MergePlan DecideAll(MergePlan plan, bool useTheirs) =>
        plan with { Items = [.. plan.Items.Select(i => i.Action == MergeAction.Conflict ? i with { UseTheirs = useTheirs } : i)] };

    /// <summary>
    /// Works against the log as it is now, not as it was when planned: rows and people deleted in
    /// between are skipped and not counted. Field changes on the same row or person are gathered
    /// into one copy before anything is written. The writes and the merged marker then happen
    /// inside one project transaction block, and new rows are numbered afterwards.
    /// </summary>
    public static MergeResult Apply(Project project, MergePlan plan)
    {
        // Every conflict must carry a decision first; nothing is read or written while one is
        // open.
        if (plan.Items.Any(i => i.Action == MergeAction.Conflict && i.UseTheirs is null))
            throw new InvalidOperationException("Some fields were changed on both sides; decide them before merging.");
        var log = project.PrivilegeLog;
        var package = plan.Package;
        var mine = log.Entries(true).ToDictionary(e => e.Id);
        var theirs = package.Entries.ToDictionary(e => e.Id);
        var changed = new Dictionary<long, LogEntry>();
        var added = new List<LogEntry>();
        var people = new List<LogPerson>();
        var herePeople = log.People().ToDictionary(p => p.Id);
        var changedPeople = new Dictionary<long, LogPerson>();
        int taken = 0, conflictsTheirs = 0, conflictsMine = 0;
        foreach (var item in plan.Items)
        {
            if (item.Action == MergeAction.Added)
            {
                // A person the reviewer added is found again by exact name (first match only) and
                // given id 0, so SavePeople inserts it. An added row likewise gets id 0 and an
                // empty log number, so it is inserted and later numbered, and it is marked Edited.
                if (item.Field == "Person")
                    people.AddRange(package.People.Where(p => p.Name == item.Label).Take(1).Select(p => p with { Id = 0 }));
                else if (theirs.TryGetValue(item.EntryId, out var row))
                    added.Add(row with { Id = 0, ControlNumber = "", Edited = true });
                continue;
            }
            // A conflict kept on this side changes nothing and only counts toward ConflictsMine.
            if (item.Action == MergeAction.Conflict && item.UseTheirs == false) { conflictsMine++; continue; }
            // When the name isn't a person field, FirstOrDefault on the tuple array yields a
            // default tuple whose Set is null. This pattern therefore matches only person fields,
            // and row fields fall through to the code below.
            if (PersonFields.FirstOrDefault(f => f.Name == item.Field) is { Set: { } setPerson })
            {
                if (!herePeople.TryGetValue(item.EntryId, out var person)) continue;
                // The item's EntryId is the person's id here. Each field builds on the copy
                // already changed by earlier items, so the final copy holds every change to that
                // person.
                changedPeople[item.EntryId] = setPerson(changedPeople.GetValueOrDefault(item.EntryId, person), item.Theirs);
                if (item.Action == MergeAction.Conflict) conflictsTheirs++; else taken++;
                continue;
            }
            if (!mine.ContainsKey(item.EntryId)) continue;
            // Likewise for rows: each field is set on the row as earlier items left it, and the
            // result is marked Edited.
            var entry = changed.TryGetValue(item.EntryId, out var c) ? c : mine[item.EntryId];
            changed[item.EntryId] = Fields.First(f => f.Name == item.Field).Set(entry, item.Theirs) with { Edited = true };
            if (item.Action == MergeAction.Conflict) conflictsTheirs++; else taken++;
        }
        using (var transaction = project.Begin())
        {
            // The same note goes into the history for both the row save and the people save.
            var note = $"Merged package {OfflinePackages.Short(package.PackageId)} returned by {package.ReturnedBy}";
            // Changed and added rows are saved together under the "Offline review" source, with
            // the reviewer's user and computer from the package.
            if (changed.Count + added.Count > 0) log.Save([.. changed.Values, .. added], "Offline review", note, package.ReturnedBy, package.ReturnedMachine);
            if (people.Count + changedPeople.Count > 0) log.SavePeople([.. changedPeople.Values, .. people], note);
            // Plan reads this marker to set AlreadyMerged; it is written before Commit, in the
            // same block as the changes.
            log.PutSetting("merged:" + package.PackageId, package.ReturnedUtc.ToString("O"));
            transaction.Commit();
        }
        // Added rows were saved without a log number, so Number gives them the next numbers under
        // the current protocol; this runs after the transaction above.
        if (added.Count > 0) log.Number(log.Protocol);
        // PeopleAdded counts the people actually found by name, which can be fewer than the Person
        // items.
        return new MergeResult(taken, conflictsTheirs, conflictsMine, added.Count, people.Count);
    }
}
