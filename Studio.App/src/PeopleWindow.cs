/*
 * Keeps an editable table of people on the privilege log, bound to an in-memory row collection,
 * and writes it back to the project's privilege log only on Save. Load rebuilds the rows and the
 * domain summary below the table after every gather, save and join. Gather folds newly found names
 * into the rows without storing them. Delete picked only drops rows, and Save then deletes any
 * stored id no longer in the table. Join saves first so every picked row has a stored id before
 * the merge.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

namespace Studio.App;

/// The people on the log - one line per person, with every name and address they appear under, so
/// the same person is the same name on the log everywhere. Merging the
/// privilege log from the load file and the mail begin with the names and addresses as written;
/// this is where they're gathered up, joined when the same person appears twice, marked as attorneys
/// (and as attorneys from when), and kept through saving again. The email domains below the table
/// are the check: anything but the client's and counsel's is someone to look at.
internal sealed class PeopleWindow : Window
{
    private readonly Project _project;
    /// <summary>
    /// The grid's items source; edits reach the store only through ToPerson, in Save or Gather.
    /// </summary>
    private readonly ObservableCollection<PersonRow> _rows = [];
    private readonly DataGrid _grid;
    private readonly TextBlock _domains;

    /// <summary>
    /// Set once a save succeeds, including the save Join makes before merging, so it stays true
    /// even if the dialog is then cancelled.
    /// </summary>
    public bool Changed { get; private set; }

    public PeopleWindow(Project project)
    {
        _project = project;
        ToolUi.Setup(this, "People on the privilege log", width: 1120);
        ResizeMode = ResizeMode.CanResizeWithGrip;

        // CanUserAddRows lets a new line be typed in; such a row has Id 0 until Save reloads the
        // rows from what was stored.
        _grid = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            Height = 360,
            HeadersVisibility = DataGridHeadersVisibility.Column,
            RowHeaderWidth = 0,
        };
        _grid.ItemsSource = _rows;
        _grid.Columns.Add(Text("Name on the log", nameof(PersonRow.Name), 160));
        _grid.Columns.Add(Text("Organization", nameof(PersonRow.Organization), 150));
        _grid.Columns.Add(Text("Title or role", nameof(PersonRow.Role), 150));
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Attorney", Binding = new Binding(nameof(PersonRow.IsAttorney)), Width = 64 });
        _grid.Columns.Add(Text("Attorney from", nameof(PersonRow.AttorneyFrom), 92));
        _grid.Columns.Add(Text("Attorney until", nameof(PersonRow.AttorneyTo), 92));
        _grid.Columns.Add(Text("Email addresses", nameof(PersonRow.Emails), 200));
        _grid.Columns.Add(Text("Also appears as", nameof(PersonRow.Aliases), 160));
        _grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Mailing list", Binding = new Binding(nameof(PersonRow.IsList)), Width = 70 });

        _domains = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(ToolUi.Note("One line per person, with every name and address they appear under, so the log names them the same way every time. Tick Attorney for anyone acting as a lawyer; give dates (yyyy-mm-dd) if they only acted as one for a while. Names are marked on the log as the protocol says.", top: 0));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 6) };
        buttons.Children.Add(ToolUi.Button("Find people on the log", (_, _) => Gather()));
        buttons.Children.Add(ToolUi.Button("Join picked", (_, _) => Join()));
        buttons.Children.Add(ToolUi.Button("Delete picked", (_, _) => DeletePicked()));
        panel.Children.Add(buttons);
        panel.Children.Add(_grid);
        panel.Children.Add(new TextBlock { Text = "Email domains on the log", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 0) });
        panel.Children.Add(_domains);
        // DialogResult is set only when Save returns true, so a failed save leaves the window open
        // with the edits in it.
        panel.Children.Add(LogUi.Buttons(LogUi.Ok("Save", (_, _) => { if (Save()) DialogResult = true; }), LogUi.Cancel(this)));
        Content = panel;
        Load(project.PrivilegeLog.People());
    }

    private void Load(IEnumerable<LogPerson> people)
    {
        _rows.Clear();
        // Sorted by name ignoring case under the current culture, so "adams" and "Adams" sit
        // together whatever order the people came in.
        foreach (var p in people.OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase))
            _rows.Add(PersonRow.From(p));
        var log = _project.PrivilegeLog;
        var protocol = log.Protocol;
        // Only matchable entries feed the domain check; a domain whose side stays Unknown is
        // neither the client's nor counsel's.
        var saved = PeopleList.Domains(log.Entries(matchable: true), protocol);
        var outside = saved.Where(l => l.Side == PeopleList.DomainSide.Unknown).ToList();
        // Each outside domain lists at most four control numbers: with six, the first four are
        // shown and then an ellipsis. The client and counsel lists are always appended, as "not
        // set" when empty.
        _domains.Text = saved.Count == 0
            ? "No email addresses on the log yet."
            : (outside.Count == 0 ? "Every domain is the client's or counsel's. " : $"Outside the client and counsel ({outside.Count:N0}), which can break the privilege: {string.Join("; ", outside.Select(o => $"{o.Domain} on {o.Entries:N0} rows ({string.Join(", ", o.ControlNumbers.Take(4))}{(o.ControlNumbers.Count > 4 ? " …" : "")})"))}. ")
            + $"Client domains: {(protocol.ClientDomains.Count > 0 ? string.Join(", ", protocol.ClientDomains) : "not set")}. "
            + $"Counsel domains: {(protocol.CounselDomains.Count > 0 ? string.Join(", ", protocol.CounselDomains) : "not set")} (set them in Protocol).";
    }

    /// Gather every name and email address on the log and fold it into the list - the names and
    /// addresses as the load file and the mail wrote them, joined where the same address appears
    /// under two of them, with what they've appeared as beside the name. Saved separately.
    private void Gather()
    {
        // Commits a cell still being typed in, so the current row's text is read below rather than
        // lost.
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        // Only rows with a name are carried in; they go to the gatherer as the people already
        // known, and only what it returns beyond them counts as new.
        var before = _rows.Where(r => r.Name.Trim().Length > 0).Select(r => r.ToPerson()).ToList();
        var gathered = _project.PrivilegeLog.Entries();
        var people = before.Concat(PeopleList.Gather(gathered, before)).ToList();
        // The result is shown but not stored; closing without Save leaves the stored list as it
        // was.
        Load(people);
        // The title compares counts: with 12 rows before and 15 after, it reports 3 more people.
        IdDialog.Show(this, IdDialogKind.Information,
            people.Count == before.Count ? "No one new on the log" : $"Found {people.Count - before.Count:N0} more people",
            "People with the same email address are one line; their other display names are kept under Also appears as. Save to keep them.");
    }

    private bool Save()
    {
        _grid.CommitEdit(DataGridEditingUnit.Row, true);
        try
        {
            // A row is kept if it has a name or an email address; a line with both blank is
            // dropped, and if it had a stored id, that id is deleted below.
            var people = _rows.Where(r => r.Name.Trim().Length > 0 || r.Emails.Trim().Length > 0)
                .Select(r => r.ToPerson()).ToList();
            var log = _project.PrivilegeLog;
            // Deletion is by difference: every stored id missing from the kept rows, including
            // rows removed with Delete picked, is deleted before the rest is saved.
            var gone = log.People().Select(p => p.Id).Except(people.Select(p => p.Id)).ToList();
            if (gone.Count > 0) log.DeletePeople(gone);
            var saved = log.SavePeople(people, $"Saved {people.Count:N0} people on the privilege log");
            Changed = true;
            // Reloading from what SavePeople returned gives the rows their stored ids and trimmed
            // text, which Join relies on.
            Load(saved);
            return true;
        }
        catch (ArgumentException exception) { return LogUi.Problem(this, "The people list couldn't be saved", exception); }
    }

    /// Join the lines picked - the same person that's got in twice - into the first of them.
    private void Join()
    {
        // The picked rows are captured before Save, because Save's reload replaces every row
        // object.
        var picked = _grid.SelectedItems.OfType<PersonRow>().ToList();
        if (picked.Count < 2)
        {
            IdDialog.Show(this, IdDialogKind.Information, "Pick two or more people", "Pick the lines that are the same person (Ctrl+click), then Join picked. The first one picked keeps its name.");
            return;
        }
        // Saving first stores unsaved edits and new lines so each picked one has an id; if the
        // save fails, nothing is joined.
        if (!Save()) return;
        // Each picked row is found again among the reloaded rows by its name and address text,
        // falling back to its old id; ids of 0 or less are dropped. The ids keep the selection
        // order.
        var ids = picked.Select(p => _rows.FirstOrDefault(r => r.Name == p.Name && r.Emails == p.Emails)?.Id ?? p.Id).Where(id => id > 0).ToList();
        try { _project.PrivilegeLog.MergePeople(ids); }
        catch (ArgumentException exception) { LogUi.Problem(this, "Those people couldn't be joined", exception); return; }
        Load(_project.PrivilegeLog.People());
    }

    private void DeletePicked()
    {
        // The selection is copied first because removing rows changes it during the loop; the
        // stored people go only on Save.
        foreach (var row in _grid.SelectedItems.OfType<PersonRow>().ToList()) _rows.Remove(row);
    }

    /// One person, for the grid.
    public sealed class PersonRow
    {
        public long Id { get; set; }
        public string Name { get; set; } = "";
        public string Organization { get; set; } = "";
        public string Role { get; set; } = "";
        public bool IsAttorney { get; set; }
        public string AttorneyFrom { get; set; } = "";
        public string AttorneyTo { get; set; } = "";
        public string Emails { get; set; } = "";
        public string Aliases { get; set; } = "";
        public bool IsList { get; set; }

        /// <summary>
        /// Email and alias lists become one "; "-joined string so each can be edited in a single
        /// text cell.
        /// </summary>
        public static PersonRow From(LogPerson p) => new()
        {
            Id = p.Id, Name = p.Name, Organization = p.Organization, Role = p.Role,
            IsAttorney = p.IsAttorney, AttorneyFrom = p.AttorneyFrom, AttorneyTo = p.AttorneyTo,
            Emails = string.Join("; ", p.Emails), Aliases = string.Join("; ", p.Aliases), IsList = p.IsList,
        };

        /// <summary>
        /// The reverse of From: text is trimmed and the email and alias cells are split back into
        /// lists by LogUi.Split.
        /// </summary>
        public LogPerson ToPerson() => new()
        {
            Id = Id, Name = Name.Trim(), Organization = Organization.Trim(), Role = Role.Trim(),
            IsAttorney = IsAttorney, AttorneyFrom = AttorneyFrom.Trim(), AttorneyTo = AttorneyTo.Trim(),
            Emails = LogUi.Split(Emails), Aliases = LogUi.Split(Aliases), IsList = IsList,
        };
    }

    private static DataGridTextColumn Text(string header, string path, double width)
        => new() { Header = header, Binding = new Binding(path), Width = width };
}
