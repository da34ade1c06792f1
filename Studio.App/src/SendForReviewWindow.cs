/*
 * Builds a modal window that gathers options and a passphrase for exporting a project's privilege
 * log as an encrypted review package. On "Make the package" it checks the passphrase, asks for a
 * target file, then passes the options to OfflinePackages.Create. The window closes only when the
 * package is written; otherwise it stays open for another try.
 */
using Microsoft.Win32;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Storage;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Studio.App;

sealed class SendForReviewWindow : Window
{
    public SendForReviewWindow(Project project, IReadOnlyList<LogEntry> picked)
    {
        ToolUi.Setup(this, "Send the log for review", 640);
        // Defaults to two weeks ahead; the earliest pickable day is tomorrow.
        var expires = new DatePicker { SelectedDate = DateTime.Today.AddDays(14),
            DisplayDateStart = DateTime.Today.AddDays(1) };
        // The option is hidden when nothing is picked, because it would then send no rows.
        var only = new CheckBox { Content = $"Only the {picked.Count:N0} picked rows",
            Visibility = picked.Count == 0 ? Visibility.Collapsed : Visibility.Visible };
        // Text starts ticked and images unticked.
        var text = new CheckBox { Content = "Include each document's text, so the reviewer can read it", IsChecked = true };
        var images = new CheckBox { Content = "Include page images (makes the package bigger)" };
        var note = LogUi.Box(height: 54);
        var pass1 = new PasswordBox { Height = 26 };
        var pass2 = new PasswordBox { Height = 26 };
        var card = new StackPanel { Margin = new Thickness(18) };
        card.Children.Add(ToolUi.Note("The package is one encrypted file. The reviewer opens it in Valvarex with "
            + "the passphrase, works without this workspace, saves it and sends it back; Bring back review then "
            + "merges their changes field by field. Give them the passphrase some other way than the file (a call, "
            + "not the same email)."));
        card.Children.Add(LogUi.Form(
            ("Can be opened until", expires),
            ("", only),
            ("", text),
            ("", images),
            ("Note for the reviewer", note),
            ("Passphrase", pass1),
            ("Passphrase again", pass2)));
        // Each failed check returns early, so the window stays open with its fields kept.
        card.Children.Add(LogUi.Buttons(LogUi.Ok("Make the package", (_, _) =>
        {
            // Both checks run before the save dialog, so the user is never asked for a file that
            // won't be written.
            if (pass1.Password.Length < 8)
            {
                IdDialog.Show(this, IdDialogKind.Problem, "Use a longer passphrase",
                    "It needs at least 8 characters; a few words together is best.");
                return;
            }
            if (pass1.Password != pass2.Password)
            {
                IdDialog.Show(this, IdDialogKind.Problem, "The passphrases don't match",
                    "Type the same passphrase in both boxes.");
                return;
            }
            var dialog = new SaveFileDialog
            {
                FileName = string.Join("_", $"{project.Name} privilege log for review".Split(Path.GetInvalidFileNameChars()))
                    + ".begpriv",
                Filter = "Privilege log package|*.begpriv"
            };
            if (dialog.ShowDialog(this) != true)
                return;
            try
            {
                // The expiry is the end of the chosen day: June 3 becomes June 3 23:59:59. A
                // cleared picker falls back to two weeks ahead. When the rows box is unticked or
                // hidden, an empty id array is passed.
                var info = OfflinePackages.Create(project, dialog.FileName, pass1.Password, new PackageOptions
                {
                    Expires = (expires.SelectedDate ?? DateTime.Today.AddDays(14)).Date.AddDays(1).AddSeconds(-1),
                    EntryIds = only.IsChecked == true ? picked.Select(e => e.Id).ToArray() : Array.Empty<long>(),
                    IncludeText = text.IsChecked == true,
                    IncludeImages = images.IsChecked == true,
                    Note = note.Text.Trim()
                });
                // The count, id and expiry come from what Create returns, not from the options
                // passed in.
                IdDialog.Show(this, IdDialogKind.Information, "The package is ready",
                    $"{info.Entries:N0} rows, package {OfflinePackages.Short(info.PackageId)}, in {dialog.FileName}. "
                    + $"It can be opened until {info.ExpiresUtc.ToLocalTime():MMMM d, yyyy}.");
                // Setting the result closes the window, and this happens only after a successful
                // write.
                DialogResult = true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or InvalidOperationException or ArgumentException)
            {
                // Only these four exception types are caught and shown here; any other type
                // propagates out of the click handler.
                LogUi.Problem(this, "The package couldn't be made", e);
            }
        }), LogUi.Cancel(this, "Cancel")));
        Content = card;
    }
}
