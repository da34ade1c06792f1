namespace Studio.Scripting;

/// <summary>A script the program can run over the documents.</summary>
public abstract class Script
{
    /// <summary>Do the work.</summary>
    public abstract void Run(ScriptContext context);

    /// <summary>
    /// The written options. The sidebar shows them, keeps them between runs,
    /// and can set them. <c>null</c> when there's nothing for the human to fill in.
    /// </summary>
    public virtual ScriptOptions GetOptions() => null;

    /// <summary>What's wrong with how the options are filled in, in a sentence each.</summary>
    public virtual IEnumerable<string> Check(ScriptContext context) =>
        GetOptions()?.Check(context) ?? [];
}

/// <summary>
/// A script whose options are a class like this:
/// <code>
/// [Script("Uppercase the name")]
/// public sealed class Caps : Script&lt;Caps.Options&gt;
/// {
///     public sealed class Options : ScriptOptions
///     {
///         [Option("Field to change", Required = true)] [FieldPicker]
///         public string Field { get; set; } = "";
///     }
///
///     public override void Run(ScriptContext context)
///     {
///         var field = context.Field(Settings.Field);
///         foreach (var doc in context.Documents)
///         {
///             doc.Set(field, doc.Text(field).Trim().ToUpperInvariant());
///         }
///     }
/// }
/// </code>
/// </summary>
public abstract class Script<TOptions> : Script where TOptions : ScriptOptions, new()
{
    /// <summary>
    /// Created lazily on first read, so a script never sees a null Settings, even before the
    /// sidebar has set one.
    /// </summary>
    private TOptions? _settings;

    /// <summary>What the person picked.</summary>
    public TOptions Settings { get => _settings ??= new(); set => _settings = value ?? throw new ArgumentNullException(nameof(value)); }

    /// <summary>
    /// Sealed, so a script with typed options always shows the same object it keeps in Settings,
    /// and the sidebar and Run see one instance.
    /// </summary>
    public sealed override ScriptOptions GetOptions() => Settings;
}

/// <summary>Options a script asks for, written as properties.</summary>
public abstract class ScriptOptions
{
    /// <summary>Everything that's wrong, when the options are used for a run.</summary>
    public virtual IEnumerable<string> Check(ScriptContext context)
    {
        foreach (var option in OptionInfo.For(GetType()))
        {
            // Read through reflection, so the check works for any options class without it having
            // to list its own properties.
            var value = option.Property.GetValue(this);
            // A required option that is empty gives one message, and the field check below still
            // runs on the same value.
            if (option.Required && OptionInfo.IsEmpty(value))
            {
                yield return $"Fill in “{option.Label}”.";
            }
            // Field names are only checked for options marked as a field picker. A picker with
            // MayCreate accepts names that don't exist yet, because the run adds them.
            if (option.Field is not null)
            {
                foreach (var name in OptionInfo.Names(value))
                {
                    // Each name in the value is checked on its own, so one option can report
                    // several missing fields, one sentence each.
                    if (!option.Field.MayCreate && !context.HasField(name))
                    {
                        yield return $"“{option.Label}”: there's no field called {name}.";
                    }
                }
            }
        }
    }
}

/// <summary>A property a script asks a human for the value of.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OptionAttribute(string label) : Attribute
{
    /// <summary>
    /// The label is also the name used in every message Check gives for this option, so renaming it
    /// changes those texts.
    /// </summary>
    public string Label { get; } = label;

    /// <summary>A line under the option, saying what it changes.</summary>
    public string Help { get; init; } = "";

    /// <summary>The order the options are shown in. 0 is first.</summary>
    public int Order { get; init; }

    /// <summary>Whether the script won't run without it.</summary>
    public bool Required { get; init; }

    /// <summary>A heading, so related options sit together. Empty for none.</summary>
    public string Group { get; init; } = "";
}

/// <summary>An option that's the name of a field: the box becomes a list of the fields there are.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FieldPickerAttribute : Attribute
{
    /// <summary>The types the list shows. Empty for every field.</summary>
    public Core.Model.FieldType[] Types { get; init; } = [];

    /// <summary>Whether someone can type a name there isn't a field for: it gets added.</summary>
    public bool MayCreate { get; init; }
}

/// <summary>An option that's a folder: the box gets a browse button.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FolderPickerAttribute : Attribute;

/// <summary>An option that's folded behind “Advanced”, unless it already has a value.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AdvancedOptionAttribute : Attribute;

/// <summary>An option that's a file: the box gets a browse button.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FilePickerAttribute(string filter = "All files|*.*") : Attribute
{
    /// <summary>The file types the browse shows.</summary>
    public string Filter { get; } = filter;

    /// <summary>Whether the file being picked gets written, so it needn't exist yet.</summary>
    public bool Save { get; init; }
}

/// <summary>An option that's more than one line of text.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class MultiLineAttribute : Attribute;
