using System.Globalization;
using Studio.Scripting;

namespace Studio.Cli;

internal static partial class ScriptCommands
{
    /// <summary>
    /// Sets one option from a <c>--set "Setting=value"</c>. The setting is named by its property
    /// or its label; a list (or a text kept as one item a line) takes its items separated with ';',
    /// a number map "key=1;other=2". Only the name is trimmed: a value may be or hold spaces.
    /// </summary>
    public static void Apply(ScriptOptions options, string assignment)
    {
        int equals = assignment.IndexOf('=');
        if (equals <= 0) throw new UsageException($"--set needs Setting=value, not '{assignment}'.");
        string name = assignment[..equals].Trim(), text = assignment[(equals + 1)..];

        var all = OptionInfo.For(options.GetType());
        var option = all.FirstOrDefault(i => string.Equals(i.Name, name, StringComparison.OrdinalIgnoreCase))
            ?? all.FirstOrDefault(i => string.Equals(i.Label, name, StringComparison.OrdinalIgnoreCase))
            ?? throw new UsageException($"'{name}' isn't a setting of this script. Settings: {string.Join(", ", all.Select(i => i.Name))}.");

        var type = Nullable.GetUnderlyingType(option.Property.PropertyType) ?? option.Property.PropertyType;
        var items = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        try
        {
            object? value = text.Length == 0 && type != typeof(string) ? null
                : type == typeof(string) ? (option.Kind == OptionKind.LongText && option.Help.StartsWith("One ", StringComparison.Ordinal) ? string.Join('\n', items) : text)
                : option.Kind == OptionKind.NumberMap ? NumberMap(type, items)
                : OptionInfo.IsList(type) ? ToList(type, items)
                : type == typeof(bool) ? text.ToLowerInvariant() switch
                {
                    "yes" or "y" or "true" or "1" or "on" => true,
                    "no" or "n" or "false" or "0" or "off" => false,
                    _ => throw new FormatException("Use yes or no."),
                }
                : type.IsEnum ? option.Choices.FirstOrDefault(c => string.Equals(c.Value.ToString(), text.Replace(" ", ""), StringComparison.OrdinalIgnoreCase)
                        || string.Equals(c.Label, text, StringComparison.OrdinalIgnoreCase)).Value
                    ?? throw new FormatException($"Use one of {string.Join(", ", option.Choices.Select(c => c.Value))}.")
                : type == typeof(DateOnly) ? DateOnly.FromDateTime(DateTime.Parse(text, CultureInfo.InvariantCulture))
                : type == typeof(DateTime) ? DateTime.Parse(text, CultureInfo.InvariantCulture)
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            option.Property.SetValue(options, value);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
        {
            throw new UsageException($"'{text}' doesn't fit {option.Label}: {e.Message}");
        }
    }

    private static object NumberMap(Type type, string[] items)
    {
        var map = (System.Collections.IDictionary)Activator.CreateInstance(type, StringComparer.OrdinalIgnoreCase)!;
        var number = type.GetGenericArguments()[1];
        foreach (var item in items)
        {
            int at = item.LastIndexOf('=');
            if (at <= 0) throw new FormatException($"'{item}' needs key=number.");
            map[item[..at].Trim()] = Convert.ChangeType(item[(at + 1)..].Trim(), number, CultureInfo.InvariantCulture);
        }
        return map;
    }
}
