using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Studio.Scripting;

/// <summary>One script to run in a pack, and how it's set up.</summary>
public sealed class ScriptPackStep
{
    public string ScriptId { get; set; } = "";

    /// <summary>Kept for packs made before <see cref="ScriptId"/> - found by this name if no script has that Id.</summary>
    public string ScriptName { get; set; } = "";

    public string Note { get; set; } = "";

    /// <summary>The script's settings - the values in its <see cref="ScriptOptions"/> - as they were when it was added.</summary>
    public JsonObject? Settings { get; set; }
}

/// <summary>
/// A saved run sheet: scripts arranged in an order, each with its own settings. Nothing in
/// it changes the way scripts run one at a time - it's just a way of saving and reusing a
/// combination, and of handing someone else the same combination.
/// </summary>
public sealed class ScriptPack
{
    public string Name { get; set; } = "New pack";

    public string Description { get; set; } = "";

    public List<ScriptPackStep> Steps { get; set; } = new();

    /// <summary>Capture a script the way it's set up right now.</summary>
    public ScriptPackStep Add(ScriptEntry entry, Script script)
    {
        var step = new ScriptPackStep
        {
            ScriptId = entry.Id,
            ScriptName = entry.Name,
            Settings = script.GetOptions() is { } options
                ? JsonNode.Parse(OptionsJson.Write(options)) as JsonObject
                : null,
        };
        Steps.Add(step);
        return step;
    }

    /// <summary>The steps with their scripts set up - a name that doesn't resolve is a pack made for different scripts, and saying so beats quietly skipping it.</summary>
    public IReadOnlyList<(ScriptEntry Entry, Script Script)> Resolve(ScriptLibrary library)
    {
        var runnable = new List<(ScriptEntry, Script)>();
        foreach (ScriptPackStep step in Steps)
        {
            // The Id is tried first, then the saved name; either can match an Id, a Name or an
            // alias, in any letter case.
            ScriptEntry? entry = library.Find(step.ScriptId) ?? library.Find(step.ScriptName)
                ?? throw new ScriptFailedException($"The pack uses “{step.ScriptName}”, which isn't in the script library.");
            Script script = entry.Create();
            // Saved settings are laid over the new script's defaults; a step without settings
            // keeps those defaults.
            if (script.GetOptions() is { } options && step.Settings is not null)
                OptionsJson.Read(step.Settings.ToJsonString(), options);
            runnable.Add((entry, script));
        }
        return runnable;
    }

    public const string FileExtension = ".begpack";

    public void Save(string path) => File.WriteAllText(path,
        JsonSerializer.Serialize(this, Json));

    public static ScriptPack Load(string path)
    {
        // A file holding just "null" deserializes to null and is reported as empty; bad JSON
        // becomes InvalidDataException, keeping the JsonException inside.
        try { return JsonSerializer.Deserialize<ScriptPack>(File.ReadAllText(path), Json) ?? throw new InvalidDataException($"{Path.GetFileName(path)} is empty."); }
        catch (JsonException ex) { throw new InvalidDataException($"{Path.GetFileName(path)} isn't a script pack, or it is damaged.", ex); }
    }

    /// <summary>
    /// Copies the options' serializer settings, so packs and script options are written alike; only
    /// the indenting differs.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(OptionsJson.Settings) { WriteIndented = true };
}
