/*
 * Collects a field name and type for adding a field to a project, or a new name for an existing
 * field, whose type is then locked. Changed runs the name check from Problem and enables OK only
 * when it passes. The caller reads FieldName and FieldType once the dialog closes with a true
 * result.
 */
using System.Windows;
using System.Windows.Input;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>Add a field, or rename one. A field's type can't be changed when renaming.</summary>
public partial class FieldDialog : Window
{
    private readonly Project _project;
    private readonly Field? _existing;

    /// <param name="existing">The field to rename; <c>null</c> to add a new one.</param>
    public FieldDialog(Project project, Field? existing)
    {
        InitializeComponent();
        _project  = project;
        _existing = existing;

        TypeCombo.ItemsSource = Enum.GetValues<FieldType>().Select(t => new Choice<FieldType>(t, t.DisplayName())).ToList();
        TypeCombo.SelectedIndex = 0;

        if (existing is { })
        {
            HeaderText.Text        = $"Rename “{existing.Name}”";
            OkButton.Content       = "Rename";
            NameBox.Text           = existing.Name;
            // The cast relies on ItemsSource being the List set above; the item chosen is the
            // Choice whose Value equals the field's type.
            TypeCombo.SelectedItem = ((List<Choice<FieldType>>)TypeCombo.ItemsSource).First(c => c.Value == existing.Type);
            TypeCombo.IsEnabled    = false;
            TypeHint.Text          = "Renaming keeps every value. Exports use the new name.";
        }

        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
        // Runs the check once so OK starts disabled when the first name fails, such as the empty
        // name when adding.
        Changed(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Trimmed, so "  Age " is both checked and returned as "Age".
    /// </summary>
    public string    FieldName => NameBox.Text.Trim();
    public FieldType FieldType => ((Choice<FieldType>)TypeCombo.SelectedItem).Value;

    // ── Validation ──────────────────────────────────────────────────────────

    /// <summary>The reason this name won't do, or <c>null</c>.</summary>
    private string? Problem()
    {
        string name = FieldName;
        if (name.Length == 0) return "Type a name.";
        if (FieldStore.ReservedNames.Contains(name)) return $"“{name}” is a built-in column.";

        Field? taken = _project.Fields.Find(name);
        // Comparing Ids lets a rename keep its own name; when adding, _existing is null, so any
        // match counts.
        if (taken is { } && taken.Id != _existing?.Id) return "There's already a field with that name.";
        return null;
    }

    private void Changed(object sender, RoutedEventArgs e)
    {
        if (OkButton is null) return;
        string? problem = Problem();
        // An empty box shows no message while OK stays disabled.
        ProblemText.Text      = NameBox.Text.Length == 0 ? "" : (problem ?? "");
        OkButton.IsEnabled    = problem is null;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Checks again so DialogResult becomes true only for a name that passes.
        if (Problem() is not null) return;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); }
}
