using System.Windows;
using System.Windows.Input;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Picks the field that names a family and makes the families. Only one field gets used because one
/// document lives in exactly one family, so a second column would have to agree with the first.
/// </summary>
public partial class FamiliesWindow : Window
{
    /// <summary>
    /// Set once in the constructor; both the preview and the apply go through this project's edits.
    /// </summary>
    private readonly Project _project;

    /// <summary>What it did, so the reader can say what changed and offer to say no.</summary>
    public FamilyLinkResult? Result { get; private set; }

    public FamiliesWindow(Project project)
    {
        InitializeComponent();
        _project = project;

        // Choice fields are left out, so only non-choice fields can name a family. They are sorted
        // by name, ignoring case, so the list reads the same whichever way fields were
        // capitalised.
        var fields = project.Fields.All
            .Where(f => !f.Type.IsChoice())
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        FieldCombo.ItemsSource = fields;
        // The first field whose name is in Likely wins, ignoring case; otherwise the first field.
        // This is null when there are no fields, and then no preview runs.
        FieldCombo.SelectedItem = fields.FirstOrDefault(f => Likely.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                                  ?? fields.FirstOrDefault();

        // With no fields the combo stays empty and Field_Changed never fills the text, so the
        // reason and the disabled button are set here.
        if (fields.Count == 0)
        {
            PreviewText.Text = "This workspace has no fields to link families by. Bring in a load file with a family group "
                               + "column first.";
            ApplyButton.IsEnabled = false;
        }
    }

    private void Field_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (FieldCombo.SelectedItem is not Field field)
        {
            return;
        }

        ProblemText.Text = "";
        try
        {
            // The preview is the same call as the apply with commit off, so the counts shown are
            // what applying would do.
            var preview = _project.Edits.LinkFamilies(field.Name, commit: false);
            PreviewText.Text = preview.Families == 0
                ? $"No two documents share a value in {field.Name}, so no families would be made."
                : preview.Changed == 0
                    ? $"{preview.Families:N0} families ({preview.Documents:N0} documents). They're already linked this way, "
                      + "so nothing would change."
                    : $"{preview.Families:N0} families ({preview.Documents:N0} documents). "
                      + $"{preview.Changed:N0} document{(preview.Changed == 1 ? "'s" : "s'")} parent would change.{Environment.NewLine}"
                      + "You can undo this afterwards.";
            // Applying is only offered when some parent would actually change. Zero families or an
            // existing identical linking leaves it off.
            ApplyButton.IsEnabled = preview.Changed > 0;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The old preview is cleared so it can't stand beside an error about a different
            // field.
            PreviewText.Text = "";
            ProblemText.Text = ex.Message;
            ApplyButton.IsEnabled = false;
        }
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (FieldCombo.SelectedItem is not Field field)
        {
            return;
        }

        try
        {
            // This runs again rather than reusing the preview, so the result reflects the data at
            // the moment of applying.
            Result = _project.Edits.LinkFamilies(field.Name, commit: true);
            DialogResult = true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The dialog stays open on failure so the reader can see the message and pick another
            // field.
            ProblemText.Text = ex.Message;
        }
    }

    /// <summary>
    /// Names that mean a family, case aside. The first field that has one of them is chosen to begin
    /// with, otherwise the first field.
    /// </summary>
    private static readonly string[] Likely = ["GroupID", "Group ID", "Group Identifier", "FamilyID", "Family ID", "Family Group", "Family Identifier"];

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }
}
