namespace Studio.App;

using System.ComponentModel;
using System.Windows;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

/// <summary>
/// One column of a parsed file, and how it maps onto a field: whether the field exists
/// already, what it's called, what it holds, and what its values look like.
/// </summary>
public sealed class ColumnRow : INotifyPropertyChanged
{
    private readonly Field? _existing;

    public ColumnRow(ColumnMapping mapping, string example, Field? existing)
    {
        Mapping  = mapping;
        Example  = example;
        // The existing field is kept whatever the role, so a column switched to a field role later
        // still keeps that field's type.
        _existing = existing;
        // A column brought in for its own role shows the file's name in the grid, so any stored
        // field name is cleared and never saved with it.
        if (UsesColumnName) mapping.FieldName = "";   // the grid displays the name; it isn't kept
    }

    public ColumnMapping Mapping { get; }

    /// <summary>What the column is called in the file.</summary>
    public string SourceName => Mapping.SourceName;

    /// <summary>The first value in the column, shown as a preview.</summary>
    public string Example { get; }

    public ColumnRole Role
    {
        get => Mapping.Role;
        set
        {
            // The old role is needed below to tell whether the default name was put there by a
            // field role and can be taken away again.
            var was = Mapping.Role;
            Mapping.Role = value;

            // A new field needs a name, and naming it after its own column is the likely
            // intent - so say so. Leaving a field role clears the name it was given by default.
            if ((value is ColumnRole.Field) &&
                Mapping.FieldName.Trim().Length == 0)
                FieldName = DefaultName;
            else if (value is not (ColumnRole.Field) &&
                     was is ColumnRole.Field &&
                     Mapping.FieldName.Trim() == DefaultName)
                FieldName = "";

            // Moving into a role that uses the column's name drops whatever name was typed, so it
            // can't be saved with a non-field column.
            if (UsesColumnName && Mapping.FieldName.Length > 0) Mapping.FieldName = "";

            // NameText, CanName and the placeholder all depend on the role, so each bound property
            // is raised for the grid to redraw.
            Changed(nameof(Role));
            Changed(nameof(CanName));
            Changed(nameof(CanChangeType));
            Changed(nameof(NameTip));
            Changed(nameof(NamePlaceholder));
            Changed(nameof(PlaceholderVisibility));
            Changed(nameof(NameText));
            Changed(nameof(UsesColumnName));
        }
    }

    /// <summary>
    /// Built once and shared by every row, so every row's dropdown shows the same choice objects in
    /// enum order.
    /// </summary>
    private static readonly IReadOnlyList<Choice<ColumnRole>> Roles =
        Enum.GetValues<ColumnRole>().Select(r => new Choice<ColumnRole>(r, ImportSettings.Describe(r))).ToList();

    private static readonly IReadOnlyList<Choice<FieldType>> Types =
        Enum.GetValues<FieldType>().Select(t => new Choice<FieldType>(t, t.DisplayName())).ToList();

    public IReadOnlyList<Choice<ColumnRole>> RoleChoices => Roles;
    public IReadOnlyList<Choice<FieldType>> TypeChoices => Types;

    /// <summary>False when the column isn't brought in at all.</summary>
    public bool CanName => Mapping.Role != ColumnRole.Skip;

    /// <summary>
    /// False once the column matches a field that's already in the workspace: such a
    /// column always keeps that field and its type.
    /// </summary>
    public bool CanChangeType => Mapping.SavedAsField && _existing is null;

    /// <summary>Why this column is named what it is, or <c>null</c> if it's the field's own name.</summary>
    public string? NameTip => UsesColumnName
        ? $"Brought in as the {ImportSettings.Describe(Mapping.Role)}."
        : null;

    /// <summary>
    /// Only a matched field explains why its type is locked; otherwise the grid shows no tip.
    /// </summary>
    public string? TypeTip =>
        _existing is null ? null : "This field is already in the workspace, so it keeps its type.";

    /// <summary>
    /// The name a new field takes from its column, set apart when a reserved or built-in
    /// name already has it.
    /// </summary>
    internal string DefaultName =>
        !FieldStore.ReservedNames.Contains(SourceName) && !BuiltInColumns.IsBuiltIn(SourceName)
            ? SourceName
            : SourceName + " (loaded)";

    /// <summary>
    /// True when the column is brought in for a role of its own rather than as a field, so
    /// the grid shows the file's own name for it.
    /// </summary>
    public bool UsesColumnName =>
        Mapping.Role is not (ColumnRole.Field or ColumnRole.Skip);

    /// <summary>The name the grid shows: the file's own for those columns, otherwise the field name.</summary>
    public string NameText
    {
        get => UsesColumnName ? SourceName : FieldName;
        // Edits to the shown name are ignored while the file's own name stands in for it, so it
        // can't overwrite the field name.
        set { if (!UsesColumnName) FieldName = value; }
    }

    /// <summary>What this column's name will be in the workspace.</summary>
    public string FieldName
    {
        get => Mapping.FieldName;
        // FieldName feeds NameText and the placeholder's visibility, so those are raised too or
        // the grid shows stale text and hint.
        set { Mapping.FieldName = value; Changed(nameof(FieldName)); Changed(nameof(NameText)); Changed(nameof(CanChangeType)); Changed(nameof(PlaceholderVisibility)); }
    }

    public string NamePlaceholder => Mapping.Role == ColumnRole.Skip
        ? "Not brought in"
        : "Type a field name";

    /// <summary>
    /// The hint "Type a field name" sits over the box, so it has to step aside the moment a
    /// name is shown: a <c>TextBlock</c> is painted over the box, not above it, and a
    /// watermark that stays put reads as text the field already holds. The file's own name
    /// shows in the box for these columns, so the hint has nothing left to say there.
    /// </summary>
    public Visibility PlaceholderVisibility =>
        UsesColumnName || !string.IsNullOrWhiteSpace(Mapping.FieldName)
            ? Visibility.Collapsed : Visibility.Visible;

    public FieldType FieldType
    {
        get => Mapping.FieldType;
        set { Mapping.FieldType = value; Changed(nameof(FieldType)); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
