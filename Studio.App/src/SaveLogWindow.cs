/*
 * Exports the privilege log to xlsx, pdf or csv, and can record the export as a served log. The
 * served history read at open decides which editions are offered and is listed on screen. Save
 * runs in this order: build a file name, ask for a path, export, optionally mark the log as
 * served, then offer to open the file. Marking runs only after the export returns without an
 * exception.
 */
using System.IO;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;
using Studio.Formats.PrivilegeLogs;

namespace Studio.App;

sealed class SaveLogWindow : Window
{
	public SaveLogWindow(Project project, IReadOnlyList<LogEntry> picked)
	{
		IReadOnlyList<ServedLog> served = project.PrivilegeLog.Served();
		ToolUi.Setup(this, "Save the privilege log", 640);

		// With nothing served yet, only the whole log is offered, since the other editions
		// describe changes against a served log.
		var edition = LogUi.Pick(
			served.Count == 0 ? [LogEdition.Whole] : Enum.GetValues<LogEdition>(),
			LogEdition.Whole, e => e switch
			{
				LogEdition.Supplemental => "Supplemental: only rows added since the last log served",
				LogEdition.Amended => "Amended: every row, marked added, changed or withdrawn",
				LogEdition.Cumulative => "Cumulative: every row so far, with the log it first appeared on",
				_ => "The whole log"
			});
		var format = LogUi.Pick(new[] { "xlsx", "pdf", "csv" }, "pdf", f => f switch
		{
			"xlsx" => "Excel workbook (.xlsx)", "csv" => "CSV for another review tool (.csv)",
			_ => "PDF in the firm's report style (.pdf)"
		});
		// Hidden when no rows were picked, so an empty selection can't restrict the export.
		var only = new CheckBox { Content = $"Only the {picked.Count:N0} picked rows", IsChecked = false,
			Visibility = picked.Count > 0 ? Visibility.Visible : Visibility.Collapsed };
		var mark = new CheckBox
		{
			Content = "This is the log being served: remember what it says, so later logs can show what changed"
		};
		var note = LogUi.Box("");
		string history = served.Count == 0 ? "No log has been served yet." :
			$"Served so far: " + string.Join("; ", served.Select(s =>
				$"no. {s.Number} ({s.Kind}) on {When(s.ServedOn)} by {s.ServedBy}"));

		var panel = new StackPanel { Margin = new(18) };
		panel.Children.Add(ToolUi.Note("Excel and PDF carry the firm's report branding (Report branding in Setup). CSV is plain, for loading into another tool."));
		panel.Children.Add(LogUi.Form(("Log", edition), ("Save as", format), ("", only), ("", mark), ("Note (served logs)", note)));
		panel.Children.Add(ToolUi.Note(history, 8));
		panel.Children.Add(LogUi.Buttons(
			LogUi.Ok("Save", (_, _) =>
				{
					LogEdition kind = LogUi.Picked<LogEdition>(edition);
					string ext = LogUi.Picked<string>(format);
					// Characters not allowed in file names are replaced by underscores, so a
					// project named "A/B" gives a name starting "A_B - ".
					string name = $"{project.Name} - {LogTable.EditionName(kind).ToLower(System.Globalization.CultureInfo.CurrentCulture)}.{ext}";
					var dialog = new SaveFileDialog
					{
						FileName = string.Join("_", name.Split(Path.GetInvalidFileNameChars())),
						Filter = ext.ToUpperInvariant() + " file|*." + ext
					};
					if(dialog.ShowDialog(this) != true) return;
					// Null means every row; otherwise the Ids of the picked rows are passed to
					// both the export and the served marking.
					IReadOnlyCollection<long>? rows = only.IsChecked == true
						? [.. picked.Select(e => e.Id)] : null;
					try
					{
						LogTable table = PrivilegeLogExport.Save(project, kind, dialog.FileName, rows);
						// The served record gets the same edition and row set as the saved file.
						if(mark.IsChecked == true)
							PrivilegeLogTable.MarkServed(project, kind, note.Text.Trim(), rows);
						// An answer of 0 opens the saved file with the shell's associated program.
						if(IdDialog.Show(this, IdDialogKind.Information, "The log is saved",
							$"{table.Rows.Count:N0} rows covering {table.DocumentCount:N0} documents, in {dialog.FileName}." +
							(mark.IsChecked == true ? " It's remembered as served." : ""),
							"Open it", null, "Close") == 0)
							Process.Start(new ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
						DialogResult = true;
					}
					catch(Exception ex) when(ex is IOException or UnauthorizedAccessException
						or InvalidOperationException or ArgumentException)
					{ LogUi.Problem(this, "The log couldn't be saved", ex); }
				}),
			LogUi.Cancel(this)));
		Content = panel;
	}

	/// <summary>
	/// Shows a parsed served time as a local short date such as "Mar 4, 2026", and shows the raw
	/// text when parsing fails.
	/// </summary>
	static string When(string iso) =>
		DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
			System.Globalization.DateTimeStyles.None, out DateTimeOffset d) ?
			d.LocalDateTime.ToString("MMM d, yyyy", System.Globalization.CultureInfo.CurrentCulture) : iso;
}
