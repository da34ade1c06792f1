/*
 * Shows and edits the matter's privilege log protocol in a dialog. Each control is filled from the
 * saved protocol when the window opens. Choosing a log type resets the column ticks to that type's
 * default columns. The domain button fills only empty domain boxes. On Save, the controls are read
 * back into a copy of the protocol, which is stored only if at least one column is ticked.
 */
using System.Windows;
using System.Windows.Controls;

using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;

namespace Studio.App;

sealed class ProtocolWindow : Window
{
	public ProtocolWindow(Project project)
	{
		var log = project.PrivilegeLog;
		var p = log.Protocol;
		ToolUi.Setup(this, "Privilege log protocol", 720);

		// Each picker starts on the protocol's current value and labels its options through
		// PrivilegeText.Name.
		var type = LogUi.Pick(Enum.GetValues<LogType>(), p.LogType, PrivilegeText.Name);
		var thread = LogUi.Pick(Enum.GetValues<ThreadRule>(), p.ThreadRule, PrivilegeText.Name);
		var family = LogUi.Pick(Enum.GetValues<FamilyRule>(), p.FamilyRule, PrivilegeText.Name);
		var marking = LogUi.Pick(Enum.GetValues<AttorneyMarking>(), p.AttorneyMarking, PrivilegeText.Name);
		var prefix = LogUi.Box(p.ControlPrefix);
		// Offers lengths 3 through 8, since Range(3, 6) counts six values from 3. Each label shows
		// control number 1 built with the prefix saved when the window opened, not with the text
		// typed into the prefix box.
		var digits = LogUi.Pick(Enumerable.Range(3, 6), p.ControlDigits,
			d => $"{d} digits ({OfflineSample(p.ControlPrefix, d)})" );
		// Union adds the saved format when it is not one of the five presets, and drops it as a
		// duplicate when it is. Each label formats one fixed sample date and tags slash formats as
		// month first or day first.
		var date = LogUi.Pick(
			new[] { "MM/dd/yyyy", "M/d/yyyy", "yyyy-MM-dd", "MMMM d, yyyy", "dd/MM/yyyy" }.Union(new[] { p.DateFormat }),
			p.DateFormat,
			f => new DateTime(2026, 3, 4).ToString(f, System.Globalization.CultureInfo.InvariantCulture)
				+ (f.StartsWith("M/", StringComparison.Ordinal) || f.StartsWith("MM/", StringComparison.Ordinal) ?
					" (month first)" : f.StartsWith("dd/", StringComparison.Ordinal) ? " (day first)" : ""));
		var caption = LogUi.Box(p.Caption);
		var party = LogUi.Box(p.ProducingParty);
		var client = LogUi.Box(string.Join("; ", p.ClientDomains));
		var counsel = LogUi.Box(string.Join("; ", p.CounselDomains));

		var columns = new WrapPanel();
		foreach(LogColumn c in Enum.GetValues<LogColumn>())
			columns.Children.Add(new CheckBox
			{
				Content = PrivilegeText.Header(c), Tag = c, IsChecked = p.Columns.Contains(c),
				Margin = new(0, 2, 14, 2)
			});
		// Overwrites any ticks made by hand with the default columns for the newly picked type.
		type.SelectionChanged += (_, _) =>
		{
			IReadOnlyList<LogColumn> shapes = LogProtocol.ColumnsFor(LogUi.Picked<LogType>(type));
			foreach(CheckBox box in columns.Children)
				box.IsChecked = shapes.Contains((LogColumn)box.Tag);
		};
		// Entries and people are read when the button is clicked, and a box that already holds
		// text is left alone.
		var suggest = ToolUi.Button("Suggest from the log", (_, _) =>
		{
			var (c, co) = PeopleList.SuggestDomains(log.Entries(), log.People());
			if(client.Text.Trim().Length == 0) client.Text = string.Join("; ", c);
			if(counsel.Text.Trim().Length == 0) counsel.Text = string.Join("; ", co);
		});
		suggest.HorizontalAlignment = HorizontalAlignment.Left;

		var panel = new StackPanel { Margin = new(18) };
		panel.Children.Add(ToolUi.Note(
			"How this matter's log is kept, as agreed with the other side. Changing it changes how the log is filled and saved from now on."));
		panel.Children.Add(LogUi.Form(
			("What a row describes", type), ("Email threads", thread), ("Attachments", family),
			("Mark attorneys with", marking), ("Log numbers start with", prefix),
			("Log number length", digits), ("Dates show as", date), ("Case caption", caption),
			("Producing party", party), ("Client's email domains", client),
			("Counsel's email domains", counsel), ("", suggest), ("Columns on the log", columns)));
		panel.Children.Add(LogUi.Buttons(
			LogUi.Ok("Save", (_, _) =>
				{
					// Reads the ticks in the order the checkboxes were added, which follows the
					// LogColumn enum order.
					var shown = columns.Children.OfType<CheckBox>().Where(cb => cb.IsChecked == true)
						.Select(cb => (LogColumn)cb.Tag!).ToList();
					if(shown.Count == 0)
					{
						IdDialog.Show(this, IdDialogKind.Problem, "Pick some columns",
							"The log needs at least one column.", "OK");
						return;
					}
					// The with-copy keeps any protocol fields this form doesn't edit. Domains lose
					// a leading @ and are lowercased, so "@Firm.COM" is stored as "firm.com".
					LogProtocol chosen = p with
					{
						LogType = LogUi.Picked<LogType>(type), ThreadRule = LogUi.Picked<ThreadRule>(thread),
						FamilyRule = LogUi.Picked<FamilyRule>(family),
						AttorneyMarking = LogUi.Picked<AttorneyMarking>(marking),
						ControlPrefix = prefix.Text.Trim(), ControlDigits = LogUi.Picked<int>(digits),
						DateFormat = LogUi.Picked<string>(date),
						ClientDomains = LogUi.Split(client.Text)
							.Select(d => d.TrimStart('@').ToLowerInvariant()).ToList(),
						CounselDomains = LogUi.Split(counsel.Text)
							.Select(d => d.TrimStart('@').ToLowerInvariant()).ToList(),
						Caption = caption.Text.Trim(), ProducingParty = party.Text.Trim(),
						Columns = shown
					};
					log.SaveProtocol(chosen);
					// Setting DialogResult closes the dialog and reports success; the column check
					// above returns before this line, so the window stays open.
					DialogResult = true;
				}),
			LogUi.Cancel(this)));
		Content = panel;
	}

	static string OfflineSample(string prefix, int digits) =>
		PrivilegeLogStore.Control(prefix, digits, 1);
}
