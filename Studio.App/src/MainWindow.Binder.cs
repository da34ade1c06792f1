using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Studio.App.Pages;
using Studio.Core.Reporting;
using Studio.Core.Sets;
using Studio.Core.Storage;
using Studio.Imaging.Binders;
using Studio.Natives.Imaging;

namespace Studio.App;

/// <summary>The trial binder's settings made into the library's plan, its check, and its tabs kept by hand.</summary>
public partial class MainWindow
{
	/// <summary>The binder's own value, or its field's default where it has none.</summary>
	static string BinderSetting(SetItem item, string key) =>
		item[key] is { Length: > 0 } value ? value : SetKinds.TrialBinder.Fields.FirstOrDefault(f => f.Key == key)?.Default ?? "";

	/// <summary>Where the binder's folder goes: its Save to folder, else a Trial binders folder beside a saved workspace.</summary>
	string? BinderOutputFor(SetItem item)
	{
		var chosen = BinderSetting(item, "output_folder").Trim();
		if (chosen.Length > 0) return chosen;
		if (_project is null || _project.IsUntitled) return null;
		return Path.Combine(Path.GetDirectoryName(_project.FilePath) ?? "", "Trial binders");
	}

	/// <summary>The binder as the library makes it, from the set's settings and tabs (the way the command line's binder command builds its plan).</summary>
	static BinderPlan BinderPlanFor(Project project, SetItem item, string folder, string? password) => new()
	{
		Name = item.Name,
		Folder = folder,
		Tabs = BinderTabs.Read(item),
		Form = BinderForms.Normalize(BinderSetting(item, "form")) is { Length: > 0 } form ? form : "PDF",
		NativesForMedia = BinderSetting(item, "natives_for_media") == "Yes",
		RedactionLayer = BinderSetting(item, "redaction_layer"),
		Exhibits = BinderSetting(item, "exhibits") == "Yes",
		NumberExhibits = BinderSetting(item, "number_exhibits") == "Yes",
		ExhibitPrefix = BinderSetting(item, "exhibit_prefix"),
		Columns = BinderColumn.Parse(BinderSetting(item, "columns")),
		DescriptionField = BinderSetting(item, "description_field"),
		DateField = BinderSetting(item, "date_field"),
		FromField = BinderSetting(item, "from_field"),
		FileName = BinderSetting(item, "file_name"),
		HtmlIndex = BinderSetting(item, "html_index") == "Yes",
		PdfIndex = BinderSetting(item, "pdf_index") == "Yes",
		CombinedPdf = BinderSetting(item, "combined_pdf") == "Yes",
		Searchable = BinderSetting(item, "searchable") == "Yes",
		Zip = BinderSetting(item, "zip") == "Yes",
		ZipPassword = password,
		Branding = WorkspaceBranding.Resolve(project),
		Context = ReportContext.For(item.Name, project),
		ImageNative = BinderSetting(item, "image_natives") != "Yes" ? null : (native, into, cancel) =>
		{
			using var imager = new NativeImager(new NativeImagingOptions());
			return imager.Image(native, n => Path.Combine(into, n.ToString("D4", CultureInfo.InvariantCulture)), cancel).Pages.Select(p => p.Path).ToList();
		},
	};

	/// <summary>What would go in and what stands in the way, worked out off the screen; null (after saying why) when it can't be.</summary>
	async Task<BinderCheck?> CheckBinderQuietly(SetItem item)
	{
		if (_project is null) return null;
		var path = _project.FilePath;
		var folder = BinderOutputFor(item) ?? Path.GetTempPath();
		try
		{
			return await Task.Run(() =>
			{
				using var p = Project.Open(path);
				return TrialBinder.Check(p, BinderPlanFor(p, new ItemStore(p).Get(item.Id) ?? item, folder, null));
			});
		}
		catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException or SqliteException)
		{
			ShowError("The binder couldn't be checked.", ex);
			return null;
		}
	}

	/// <summary>The findings, one a line: what is wrong and what to do.</summary>
	static string FindingsText(IEnumerable<BinderFinding> findings) =>
		string.Join(Environment.NewLine, findings.Select(f => (f.Serious ? "Problem: " : "Note: ") + f.Problem + " " + f.Fix));

	/// <summary>One kind of change with the documents it names, for the details of the update question.</summary>
	static string ChangeLines(string heading, IReadOnlyList<string> docs) =>
		docs.Count == 0 ? "" : heading + ": " + string.Join(", ", docs) + Environment.NewLine;

	static string Number(long n) => n.ToString("N0", CultureInfo.CurrentCulture);

	/// <summary>Opens the index or the folder in whatever the computer opens it with.</summary>
	void OpenBinderFile(string path)
	{
		try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or FileNotFoundException)
		{
			ShowError("It couldn't be opened.", ex);
		}
	}

	/// <summary>The binder's last export, for its page's summary.</summary>
	static IEnumerable<(string Label, string Value)> BinderSummary(SetItem item)
	{
		string Or(string key) => item[key] is { Length: > 0 } v ? v : "—";
		yield return ("Exported", Or("exported_on"));
		yield return ("Documents", Or("doc_count"));
		yield return ("Tabs", BinderTabs.Read(item).Count.ToString("N0", CultureInfo.CurrentCulture));
		yield return ("PDFs", Or("pdf_count"));
		yield return ("Natives", Or("native_count"));
		yield return ("Redacted", Or("redacted_count"));
		yield return ("Size", Or("size"));
		yield return ("Folder", Or("last_folder"));
	}

	/// <summary>The binder's own commands: check, export, copy and open what was made, and add a tab.</summary>
	IEnumerable<ConsoleGroup> BinderConsole(SetItem item)
	{
		var last = item["last_folder"];
		bool made = last.Length > 0 && Directory.Exists(last);
		yield return new ConsoleGroup("Binder",
		[
			new ConsoleItem("Check", () => _ = CheckBinderAsync(item), false, "See what goes in and anything to fix, without making it."),
			new ConsoleItem("Export", () => _ = ExportBinder(item), true, "Make the binder folder (or update the one made before)."),
			new ConsoleItem("Copy to...", made ? () => CopyBinder(item) : null!, false, "Copy the binder folder somewhere whole, such as a USB drive."),
			new ConsoleItem("Open the folder", made ? () => OpenBinderFile(last) : null!, false, "Open the folder it was last made in."),
		]);
		yield return new ConsoleGroup("Tabs", [new ConsoleItem("Add tab...", () => _ = AddBinderTab(item), false, "Add a divider of documents.")]);
	}

	/// <summary>Writes the tabs back to the binder and shows it again.</summary>
	void SaveBinderTabs(SetItem item, List<BinderTab> tabs, string what)
	{
		var store = new ItemStore(_project!);
		store.Save(BinderTabs.Write(store.Get(item.Id) ?? item, tabs), what);
		ReopenKindItem(SetKinds.TrialBinder, item.Id);
	}

	(IReadOnlyList<string> Searches, IReadOnlyList<string> Folders, IReadOnlyList<string> Fields) BinderTabChoices() =>
		(_project!.SavedSearches.All().Select(s => s.Name).ToList(),
		 _project.Folders.All().Select(f => _project.Folders.PathOf(f.Id)).OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase).ToList(),
		 _project.Fields.All.Select(f => f.Name).ToList());

	Task AddBinderTab(SetItem item)
	{
		if (_project is null) return Task.CompletedTask;
		if (BinderTabDialog.Edit(this, null, BinderTabChoices()) is { } tab)
		{
			var tabs = BinderTabs.Read(item);
			tabs.Add(tab);
			SaveBinderTabs(item, tabs, "Added the tab " + tab.Name);
		}
		return Task.CompletedTask;
	}

	void EditBinderTab(SetItem item, int index)
	{
		var tabs = BinderTabs.Read(item);
		if (_project is null || index < 0 || index >= tabs.Count) return;
		if (BinderTabDialog.Edit(this, tabs[index], BinderTabChoices()) is not { } tab) return;
		tabs[index] = tab;
		SaveBinderTabs(item, tabs, "Changed the tab " + tab.Name);
	}

	Task MoveBinderTab(SetItem item, int index, int by)
	{
		var tabs = BinderTabs.Read(item);
		int to = index + by;
		if (_project is null || index < 0 || index >= tabs.Count || to < 0 || to >= tabs.Count) return Task.CompletedTask;
		(tabs[index], tabs[to]) = (tabs[to], tabs[index]);
		SaveBinderTabs(item, tabs, "Moved the tab " + tabs[to].Name);
		return Task.CompletedTask;
	}

	Task RemoveBinderTab(SetItem item, int index)
	{
		var tabs = BinderTabs.Read(item);
		if (_project is null || index < 0 || index >= tabs.Count) return Task.CompletedTask;
		if (IdDialog.Show(this, IdDialogKind.Question, "Remove the tab?", "The tab " + tabs[index].Name + " comes out of the binder. Its documents stay in the workspace.", "Remove", null, "Cancel") != IdDialogChoice.Primary)
			return Task.CompletedTask;
		var name = tabs[index].Name;
		tabs.RemoveAt(index);
		SaveBinderTabs(item, tabs, "Removed the tab " + name);
		return Task.CompletedTask;
	}
}
