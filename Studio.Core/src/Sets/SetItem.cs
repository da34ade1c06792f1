namespace Studio.Core.Sets;

/// <summary>One saved set of settings (a production, a trial binder, a profile ...): its kind, name and values.</summary>
public sealed record SetItem
{
    public long Id { get; init; }
    public string Kind { get; init; } = "";
    public string Name { get; init; } = "";
    public string Modified { get; init; } = "";
    public IReadOnlyDictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The project the set was read from, for its history.</summary>
    internal Storage.Project? Project { get; init; }

    /// <summary>A value, or empty when the set has none; setting one changes this copy only, until it is saved.</summary>
    public string this[string key]
    {
        get => Values.TryGetValue(key, out var value) ? value : "";
        set => Values = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase) { [key] = value ?? "" };
    }

    /// <summary>The set's history, newest first (empty for a set not read from a project).</summary>
    public IReadOnlyList<SetHistoryEntry> History() => Project is null ? [] : new ItemStore(Project).History(Id);

    public string Get(string key) => this[key];

    /// <summary>A Yes/No value.</summary>
    public bool Flag(string key) => this[key].Trim() is var v && (v.Equals("Yes", StringComparison.OrdinalIgnoreCase) || v.Equals("true", StringComparison.OrdinalIgnoreCase));

    public int Number(string key) => int.TryParse(this[key].Trim().Replace(",", ""), out var n) ? n : 0;

    /// <summary>A copy with one value changed.</summary>
    public SetItem With(string key, string? value) =>
        this with { Values = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase) { [key] = value ?? "" } };

    public SetItem With(IReadOnlyDictionary<string, string> values)
    {
        var copy = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in values) copy[key] = value;
        return this with { Values = copy };
    }
}

/// <summary>One change recorded on a set.</summary>
public sealed record SetHistoryEntry(string When, string What);
