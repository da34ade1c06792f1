using System.ComponentModel;
using System.Reflection;

namespace Studio.Scripting;

/// <summary>
/// One setting of a script — discovered from its <see cref="ScriptOptions"/> class, and everything
/// that builds its dialog box, reads its command line, and stores it in a project reads this.
/// </summary>
public sealed class OptionInfo
{
    // The options class doesn't change while the app runs, so what reflection finds is kept.
    static readonly Dictionary<Type, IReadOnlyList<OptionInfo>> Cache = [];

    OptionInfo(PropertyInfo property)
    {
        Property = property;
        var meta = property.GetCustomAttribute<OptionAttribute>();
        Label = meta?.Label ?? property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? Words(property.Name);
        Help = meta?.Help ?? property.GetCustomAttribute<DescriptionAttribute>()?.Description ?? "";
        Order = meta?.Order ?? 0;
        Group = meta?.Group ?? property.GetCustomAttribute<CategoryAttribute>()?.Category ?? "";
        Required = meta?.Required ?? false;
        Advanced = property.GetCustomAttribute<AdvancedOptionAttribute>() != null
            || property.GetCustomAttribute<EditorBrowsableAttribute>()?.State == EditorBrowsableState.Advanced;

        Field = property.GetCustomAttribute<FieldPickerAttribute>();
        File = property.GetCustomAttribute<FilePickerAttribute>();
        // Name it ...Field/...Fields or ...File and it gets a picker for free — ceremony a script
        // author may forget, and a setting that takes a column name shouldn't be typed in.
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (meta == null && Field == null && File == null
            && property.GetCustomAttribute<FolderPickerAttribute>() == null)
        {
            var name = property.Name;
            // && binds tighter than ||: a string ending in Field, or a list ending in Fields, gets
            // a picker. This only happens when no option or picker attribute was given.
            if (type == typeof(string) && name.EndsWith("Field", StringComparison.Ordinal)
                || IsList(type) && name.EndsWith("Fields", StringComparison.Ordinal))
                Field = new FieldPickerAttribute { MayCreate = true };
            else if (type == typeof(string) && (name.EndsWith("File", StringComparison.Ordinal) || name.EndsWith("LoadFile", StringComparison.Ordinal)))
                File = new FilePickerAttribute("Load files|*.dat;*.csv;*.txt;*.opt;*.lfp;*.dii;*.oll;*.lst|All files|*.*");
        }

        // Number maps are settled before the picker checks and return early, so a picker attribute
        // on one is ignored.
        if (type == typeof(Dictionary<string, int>) || type == typeof(Dictionary<string, long>))
        { Kind = OptionKind.NumberMap; return; }
        // A picker beats the property's type, so a string with a FieldPicker is a Field, not Text.
        // Any type not listed throws when the options are first read.
        Kind = Field != null ? (IsList(type) ? OptionKind.Fields : OptionKind.Field)
             : property.GetCustomAttribute<FolderPickerAttribute>() != null ? OptionKind.Folder
             : File != null ? OptionKind.File
             : type == typeof(string) ? (property.GetCustomAttribute<MultiLineAttribute>() == null
                 ? OptionKind.Text : OptionKind.LongText)
             : IsList(type) ? OptionKind.TextList
             : type == typeof(bool) ? OptionKind.YesNo
             : type == typeof(int) || type == typeof(long) ? OptionKind.WholeNumber
             : type == typeof(decimal) || type == typeof(double) ? OptionKind.Decimal
             : type == typeof(DateOnly) ? OptionKind.Date
             : type == typeof(DateTime) ? OptionKind.DateTime
             : type.IsEnum ? OptionKind.Choice
             : throw new NotSupportedException(
                 $"Setting {property.Name} has a type ({type.Name}) the script form can't show.");
    }

    /// <summary>The settings of a script's options, in the order the dialog box draws them.</summary>
    public static IReadOnlyList<OptionInfo> For(Type optionsType)
    {
        // The cache is a plain static dictionary, so reading and filling it happen under the lock.
        lock (Cache)
        {
            if (Cache.TryGetValue(optionsType, out var known))
                return known;
            // Only public read/write, non-indexed properties without JsonIgnore count. They are
            // sorted by Order, with ties kept in the order reflection lists them.
            var found = optionsType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Where(p => p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() == null)
                .Select((p, i) => (Option: new OptionInfo(p), i))
                .OrderBy(x => x.Option.Order).ThenBy(x => x.i)
                .Select(x => x.Option)
                .ToList();
            Cache[optionsType] = found;
            return found;
        }
    }

    public PropertyInfo Property { get; }
    public string Name => Property.Name;
    public string Label { get; }
    public string Help { get; }
    public int Order { get; }
    public string Group { get; }
    public bool Required { get; }
    public bool Advanced { get; }
    public OptionKind Kind { get; }
    public FieldPickerAttribute? Field { get; }
    public FilePickerAttribute? File { get; }

    /// <summary>For an enum setting, the choices it can have, with what each one shows as.</summary>
    public IReadOnlyList<(object Value, string Label)> Choices
    {
        get
        {
            // Each choice shows its Description if it has one, otherwise its name split into
            // words.
            var type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
            return !type.IsEnum
                ? []
                : [.. Enum.GetValues(type).Cast<object>()
                    .Select(v => (v, type.GetField(v.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description
                        ?? Words(v.ToString()!)))];
        }
    }

    /// <summary>Whether a setting holds anything at all — a blank line or none left is nothing.</summary>
    public static bool IsEmpty(object? value) => value switch
    {
        null => true,
        string text => string.IsNullOrWhiteSpace(text),
        System.Collections.IEnumerable items => !items.Cast<object?>().Any(i => i is string t ? !string.IsNullOrWhiteSpace(t) : i != null),
        _ => false,
    };

    /// <summary>What a setting holds, as a list of names, wherever it came from.</summary>
    public static IEnumerable<string> Names(object? value) => value switch
    {
        string text when !string.IsNullOrWhiteSpace(text) => [text.Trim()],
        IEnumerable<string> items => items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()),
        _ => [],
    };

    /// <summary>"Email address", a label someone reads instead of a property name.</summary>
    internal static string Words(string name)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            var c = name[i];
            // A space goes before a capital only after a lowercase letter, e.g. "EmailAddress"
            // becomes "Email address", while "CSVFile" stays "CSVFile".
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                sb.Append(' ').Append(char.ToLowerInvariant(c));
            else
                sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Counts string arrays and generic types assignable to IEnumerable&lt;string&gt;. A string
    /// itself is excluded even though it is enumerable.
    /// </summary>
    internal static bool IsList(Type type) => type != typeof(string)
        && ((type.IsArray && type.GetElementType() == typeof(string))
            || (type.IsGenericType && typeof(IEnumerable<string>).IsAssignableFrom(type)));
}
