using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Scripting;

/// <summary>Keeps a script's settings together for saving them — to a file, or to a project.</summary>
public static class OptionsJson
{
    /// <summary>
    /// Enums are written as names and property names match ignoring case, so saved files stay
    /// readable after a value is reordered.
    /// </summary>
    public static readonly JsonSerializerOptions Settings = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        PropertyNameCaseInsensitive = true,
    };

    public static string Write(ScriptOptions options) => JsonSerializer.Serialize(options, options.GetType(), Settings);

    /// <summary>
    /// Copies the saved settings one at a time, for a script whose options class has changed
    /// shape since they were saved — a setting that's gone is left at its default,
    /// not a reason to lose all the rest.
    /// </summary>
    public static void Read(string json, ScriptOptions target)
    {
        // Unknown properties are ignored and missing ones keep their defaults. A JSON literal null
        // leaves target unchanged, and malformed JSON throws JsonException.
        if (JsonSerializer.Deserialize(json, target.GetType(), Settings) is not ScriptOptions saved)
            return;
        // Only listed options are copied, so JsonIgnore properties on target keep their values.
        foreach (var option in OptionInfo.For(target.GetType()))
            option.Property.SetValue(target, option.Property.GetValue(saved));
    }
}
