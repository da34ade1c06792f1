/*
 * A WPF dialog gathers settings for turning document natives into page images, runs the
 * ImageNatives script on a worker thread and shows its progress and report. It has two pages:
 * Run_Click builds the script from the controls with MakeScript, swaps to the run page and runs
 * ScriptRunner.Run inside Task.Run, with a Progress callback that updates the page. It then shows
 * either the finished page or the setup page again with a message. The _cancel field is the shared
 * run flag that Run_Click, Cancel_Click and OnClosing all test. Undo only sets UndoRequested and
 * closes the dialog with a true result, leaving the caller to act on it.
 */
#pragma warning disable IDE0060, CA1725, CA1852

using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Studio.Core.Storage;
using Studio.Natives.Imaging;
using Studio.Natives.Scripts;
using Studio.Scripting;

namespace Studio.App;

public partial class ImageNativesWindow : Window
{
	/// <summary>
	/// Pairs a label with a value for the combo boxes; ToString returns the label, so a ComboBox
	/// with no template shows the text while Picked reads the typed value back.
	/// </summary>
	private sealed record Choice<T>(string Text, T Value)
	{
		public override string ToString() => Text;
	}

	private readonly string _projectPath;
	/// <summary>
	/// Non-null only while a run is in progress; it blocks a second run, turns the Cancel button
	/// into Stop and stops the window from closing.
	/// </summary>
	private CancellationTokenSource? _cancel;

	// The result of a finished run.
	public ScriptRunResult? Result { get; private set; }

	// True when the user asked for Undo.
	public bool UndoRequested { get; private set; }

	// What was imaged, for the wrap-up page.
	private string _runScope = "";

	/// <summary>
	/// Fills every combo with a default choice so Picked always finds a selection, and falls back
	/// to the built-in printer when no Office app is found.
	/// </summary>
	public ImageNativesWindow(Project project, IReadOnlyList<ScriptsWindow.ScopeChoice> scopes)
	{
		InitializeComponent();
		_projectPath = project.FilePath;

		ScopeCombo.ItemsSource = scopes;
		ScopeCombo.SelectedIndex = 0;

		// Puts the default folder beside the project file, so a project at C:\Cases\A.proj gives
		// C:\Cases\Images from natives; with no directory part the result is a bare relative name.
		FolderBox.Text = Path.Combine(Path.GetDirectoryName(_projectPath) ?? "", "Images from natives");

		// Index 1 selects the second choice, 300 dots per inch.
		Fill(DpiCombo, 1,
			new Choice<int>("200 dots per inch", 200),
			new Choice<int>("300 dots per inch (standard)", 300),
			new Choice<int>("400 dots per inch", 400),
			new Choice<int>("600 dots per inch", 600));

		Fill(OrientationCombo, 0,
			new Choice<ImageNatives.Orientation>("As saved in the file", ImageNatives.Orientation.AsSaved),
			new Choice<ImageNatives.Orientation>("Landscape", ImageNatives.Orientation.Landscape),
			new Choice<ImageNatives.Orientation>("Portrait", ImageNatives.Orientation.Portrait));

		Fill(FitCombo, 0,
			new Choice<ImageNatives.Fit>("As saved in the file", ImageNatives.Fit.AsSaved),
			new Choice<ImageNatives.Fit>("All columns on one page wide", ImageNatives.Fit.OnePageWide),
			new Choice<ImageNatives.Fit>("Each sheet on one page", ImageNatives.Fit.OnePagePerSheet));

		Fill(HeadingsCombo, 0,
			new Choice<ImageNatives.Setting>("As saved in the file", ImageNatives.Setting.AsSaved),
			new Choice<ImageNatives.Setting>("Yes", ImageNatives.Setting.On),
			new Choice<ImageNatives.Setting>("No", ImageNatives.Setting.Off));

		Fill(OrderCombo, 0,
			new Choice<ImageNatives.Order>("As saved in the file", ImageNatives.Order.AsSaved),
			new Choice<ImageNatives.Order>("Down, then over", ImageNatives.Order.DownThenOver),
			new Choice<ImageNatives.Order>("Over, then down", ImageNatives.Order.OverThenDown));

		Fill(PaperCombo, 0,
			new Choice<ImageNatives.Paper>("Letter (8.5 x 11 in)", ImageNatives.Paper.Letter),
			new Choice<ImageNatives.Paper>("A4", ImageNatives.Paper.A4),
			new Choice<ImageNatives.Paper>("Legal (8.5 x 14 in)", ImageNatives.Paper.Legal));

		// The Office option is disabled only when Word, Excel and PowerPoint are all missing; any
		// one installed keeps it available.
		if ((new[] { OfficePdfPrinter.App.Word, OfficePdfPrinter.App.Excel, OfficePdfPrinter.App.PowerPoint })
			.Where(OfficePdfPrinter.Installed).ToList().Count == 0)
		{
			OfficeRadio.IsEnabled = false;
			OfficeRadioText.Text = "Print with Microsoft Office (Office isn't installed on this PC)";
			BuiltInRadio.IsChecked = true;
		}
	}

	/// <summary>
	/// The selected index must be inside the items array for the combo to start with a selection.
	/// </summary>
	private static void Fill<T>(ComboBox combo, int selected, params Choice<T>[] items)
	{
		combo.ItemsSource = items;
		combo.SelectedIndex = selected;
	}

	/// <summary>
	/// Throws if the combo has no selection or if T differs from the type it was filled with in the
	/// constructor.
	/// </summary>
	private static T Picked<T>(ComboBox combo)
		=> ((Choice<T>)combo.SelectedItem).Value;

	// --- the page --------------------------------------------------------------

	private void Browse_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new OpenFolderDialog { Title = "Choose a folder for the images" };
		// The start folder is set only when the box names a folder that already exists.
		if (Directory.Exists(FolderBox.Text))
		{
			dialog.InitialDirectory = FolderBox.Text;
		}
		if (dialog.ShowDialog(this) == true)
		{
			FolderBox.Text = dialog.FolderName;
		}
	}

	/// <summary>
	/// Reads every control on the UI thread before the run starts, so the worker task never touches
	/// a control; a disabled, unchecked Office radio gives OfficeChoice.Never.
	/// </summary>
	private ImageNatives MakeScript()
	{
		var s = new ImageNatives();
		var o = s.Settings;
		o.OutputFolder = FolderBox.Text.Trim();

		o.Documents = AllRadio.IsChecked == true ? ImageNatives.Which.All : ImageNatives.Which.NoImages;
		o.Dpi = Picked<int>(DpiCombo);
		o.Color = BlackWhiteRadio.IsChecked == true ? ImageNatives.Colors.BlackAndWhite : ImageNatives.Colors.Automatic;
		o.Office = OfficeRadio.IsChecked == true ? ImageNatives.OfficeChoice.WhenInstalled : ImageNatives.OfficeChoice.Never;
		o.TrackedChanges = TrackedCheck.IsChecked == true;
		o.SpeakerNotes = NotesCheck.IsChecked == true;
		o.HiddenSlides = HiddenSlidesCheck.IsChecked == true;
		o.SheetOrientation = Picked<ImageNatives.Orientation>(OrientationCombo);
		o.SheetFit = Picked<ImageNatives.Fit>(FitCombo);
		o.Headings = Picked<ImageNatives.Setting>(HeadingsCombo);
		o.PageOrder = Picked<ImageNatives.Order>(OrderCombo);
		o.Unhide = UnhideCheck.IsChecked == true;
		o.Gridlines = GridlinesCheck.IsChecked == true;
		o.AutoFitColumns = AutoFitCheck.IsChecked == true;
		o.Comments = CommentsCheck.IsChecked == true;
		o.IgnorePrintAreas = PrintAreaCheck.IsChecked == true;
		o.PaperSize = Picked<ImageNatives.Paper>(PaperCombo);
		return s;
	}

	private async void Run_Click(object sender, RoutedEventArgs e)
	{
		// Ignores clicks while a run is already going.
		if (_cancel is not null)
		{
			return;
		}
		if (string.IsNullOrWhiteSpace(FolderBox.Text))
		{
			ProblemText.Text = "Choose a folder to save the images in.";
			return;
		}

		var script = MakeScript();
		// With no scope picked, the label falls back to "All documents" and null rows go to the
		// runner.
		var scope = ScopeCombo.SelectedItem as ScriptsWindow.ScopeChoice;
		string scopeName = scope?.Text ?? "All documents";
		ProblemText.Text = "";
		StatusText.Text = "";
		// Created before the run page appears, so Stop works from the first moment.
		_cancel = new CancellationTokenSource();

		// "the project's 50 documents." with a full stop.
		_runScope = scopeName.EndsWith('.') ? scopeName : scopeName + ".";

		// Must follow the _runScope assignment, since the run page shows that text.
		ShowRunPage();

		// Created on the UI thread, so each report runs there; Total 0 shows an indeterminate bar
		// and "Getting ready…", while Done 12 of Total 50 shows "12 of 50 documents".
		var progress = new Progress<ScriptProgress>(p =>
		{
			RunProgress.IsIndeterminate = p.Total == 0;
			if (p.Total > 0)
			{
				RunProgress.Maximum = p.Total;
				RunProgress.Value = p.Done;
			}
			RunCount.Text = p.Total > 0 ? $"{p.Done:N0} of {p.Total:N0} documents" : "Getting ready…";
			if (!string.IsNullOrEmpty(p.Status))
			{
				RunNow.Text = "Now imaging " + p.Status;
			}
		});
		var token = _cancel.Token;
		// The background lambda uses only locals, never fields or controls of the window.
		string projectPath = _projectPath;

		try
		{
			var result = await Task.Run(() =>
			{
				// The project is opened again from its path on the worker thread and disposed when
				// the run returns or throws.
				using var project = Project.Open(projectPath);
				return ScriptRunner.Run(project, script, scope?.Rows, progress, token, "Image natives", true);
			});
			// Result is set only after a run completes; stops and failures leave the earlier
			// value.
			Result = result;
			ShowFinished(result);
		}
		catch (OperationCanceledException)
		{
			ShowSetupPage();
			StatusText.Text = "Stopped. Nothing was changed.";
		}
		catch (ScriptFailedException ex)
		{
			ShowSetupPage();
			ProblemText.Text = ex.Message;
			StatusText.Text = "Nothing was changed.";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
			or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
		{
			ShowSetupPage();
			ProblemText.Text = "The changes couldn't be saved: " + ex.Message;
			StatusText.Text = "Nothing was changed.";
		}
		finally
		{
			// Clearing the flag in every outcome lets a new run start and lets the window close;
			// the button goes back from Stop to Close.
			_cancel = null;
			CancelButton.Content = "Close";
		}
	}

	/// <summary>
	/// Hides every action button, leaving only Stop, so nothing else can start while the worker
	/// runs.
	/// </summary>
	private void ShowRunPage()
	{
		SetupPage.Visibility = Visibility.Collapsed;
		RunPage.Visibility = Visibility.Visible;
		RunTitle.Text = "Making the images…";
		RunWhat.Text = _runScope + " Saved in " + FolderBox.Text.Trim();
		RunIcon.Text = "\uE895";
		RunIcon.Foreground = (System.Windows.Media.Brush)FindResource("Brand");
		RunIconBox.Background = (System.Windows.Media.Brush)FindResource("PickedFill");
		RunProgress.IsIndeterminate = true;
		RunProgress.Value = 0;
		RunCount.Text = "Getting ready…";
		RunNow.Text = "";
		RunProgressArea.Visibility = Visibility.Visible;
		RunReport.Visibility = Visibility.Collapsed;
		RunNotesArea.Visibility = Visibility.Collapsed;
		RunButton.Visibility = Visibility.Collapsed;
		BackButton.Visibility = Visibility.Collapsed;
		OpenFolderButton.Visibility = Visibility.Collapsed;
		UndoButton.Visibility = Visibility.Collapsed;
		CancelButton.Content = "Stop";
	}

	/// <summary>
	/// The note count sets the title, icon and colours, so one note gives "Images made, with 1
	/// note" and a red-tinted icon box.
	/// </summary>
	private void ShowFinished(ScriptRunResult result)
	{
		int notes = result.Messages.Count;
		RunTitle.Text = notes == 0 ? "Images made" : $"Images made, with {notes:N0} note{(notes == 1 ? "" : "s")}";
		RunIcon.Text = notes == 0 ? "\uE73E" : "\uE7BA";
		RunIcon.Foreground = (System.Windows.Media.Brush)FindResource(notes == 0 ? "Brand" : "Danger");
		RunIconBox.Background = notes == 0
			? (System.Windows.Media.Brush)FindResource("PickedFill")
			: new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF7, 0xE7, 0xE8));

		RunProgressArea.Visibility = Visibility.Collapsed;
		RunWhat.Text = _runScope;

		// Falls back to "Done." when the report has no lines.
		RunReport.Text = result.Report.Lines.Count > 0 ? string.Join(Environment.NewLine, result.Report.Lines) : "Done.";
		RunReport.Visibility = Visibility.Visible;

		if (notes > 0)
		{
			RunNotesTitle.Text = notes == 1 ? "Check this:" : "Check these:";
			RunNotes.Text = string.Join(Environment.NewLine,
				result.Messages.Select(m => (m.DocId is null ? "" : m.DocId + ": ") + m.Text));
			RunNotesArea.Visibility = Visibility.Visible;
		}

		BackButton.Visibility = Visibility.Visible;
		// Undo is offered only when a backup exists and the run changed something.
		UndoButton.Visibility = result.BackupPath is not null && result.ChangedAnything
			? Visibility.Visible : Visibility.Collapsed;
		OpenFolderButton.Visibility = Directory.Exists(FolderBox.Text.Trim())
			? Visibility.Visible : Visibility.Collapsed;
	}

	/// <summary>
	/// Leaves the problem and status text alone, so each caller sets its own message afterwards.
	/// </summary>
	private void ShowSetupPage()
	{
		RunPage.Visibility = Visibility.Collapsed;
		SetupPage.Visibility = Visibility.Visible;
		RunButton.Visibility = Visibility.Visible;
		BackButton.Visibility = Visibility.Collapsed;
		OpenFolderButton.Visibility = Visibility.Collapsed;
		UndoButton.Visibility = Visibility.Collapsed;
	}

	private void Back_Click(object sender, RoutedEventArgs e)
	{
		// Back to the settings, with the settings still the ones asked for.
		ShowSetupPage();
		// Shows the first report line of the last finished run, or nothing if none finished.
		StatusText.Text = Result?.Report.Lines.FirstOrDefault() ?? "";
	}

	private void OpenFolder_Click(object sender, RoutedEventArgs e)
	{
		string folder = FolderBox.Text.Trim();
		if (!Directory.Exists(folder))
		{
			return;
		}
		try
		{
			// The folder is quoted so a path with spaces reaches Explorer as one argument.
			Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
		}
		catch (System.ComponentModel.Win32Exception)
		{
			StatusText.Text = "The folder couldn't be opened.";
		}
	}

	private void Undo_Click(object sender, RoutedEventArgs e)
	{
		UndoRequested = true;
		// Setting DialogResult closes the modal dialog; Undo is visible only after a run ends, so
		// OnClosing lets it close.
		DialogResult = true;
	}

	private void Cancel_Click(object sender, RoutedEventArgs e)
	{
		// One button serves as both Stop and Close: during a run it only signals cancellation, and
		// the run ends when the runner notices the token.
		if (_cancel is not null)
		{
			_cancel.Cancel();
			RunCount.Text = "Stopping…";
		}
		else
		{
			Close();
		}
	}

	protected override void OnClosing(CancelEventArgs e)
	{
		// Closing during a run cancels it and keeps the window open; the user closes again once
		// the finally block has cleared the flag.
		if (_cancel is not null)
		{
			e.Cancel = true;
			_cancel.Cancel();
			return;
		}
		base.OnClosing(e);
	}

	private void Help_Click(object sender, RoutedEventArgs e)
	{
		IdDialog.Show(this, IdDialogKind.Information, "About imaging natives",
			"This makes page images from each document's native file and attaches them as the document's pages, ready to load or produce.\n\n" +
			"• Black-and-white pages are single-page Group IV TIFFs; pages with color are JPGs. Relativity takes no color TIFFs.\n" +
			"• 300 dots per inch is Relativity's standard; 200 to 600 is the usual range.\n" +
			"• Word, Excel and PowerPoint are printed by Microsoft Office when it's on this PC, with macros off and links not updated. Without Office, a simpler built-in layout is used.\n" +
			"• PDFs and pictures are imaged as they are. Emails show their header lines, and pictures from the internet aren't downloaded.\n" +
			"• Files with a password aren't imaged. Filter on Imaging Status afterwards to find anything that wasn't.\n\n" +
			"Old image files are never deleted, and Undo puts the old pages back.");
	}

	// --- the title bar ---------------------------------------------------------

	private void Close_Click(object sender, RoutedEventArgs e) => Cancel_Click(sender, e);

	private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		// DragMove is called only while the left button is down, as WPF requires.
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}
}
