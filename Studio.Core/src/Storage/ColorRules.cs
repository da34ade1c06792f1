using System.Text.Json;

namespace Studio.Core.Storage;

/// <summary>What a colour rule looks for in a column's values.</summary>
public enum ColorRuleKind
{
    Equals, Contains, StartsWith, IsBlank, IsNotBlank,
    /// <summary>A value more than one document holds.</summary>
    HasDuplicates, Duplicates = HasDuplicates,
}

/// <summary>Colours a grid cell of <paramref name="Column"/> whose value passes the test (<paramref name="Color"/> as #RRGGBB).</summary>
public sealed record ColorRule(string Column, ColorRuleKind Kind, string? Value, string Color)
{
    /// <summary>Whether a cell's text passes; <paramref name="repeated"/> holds the column's values that more than one document has.</summary>
    public bool Matches(string? text, IReadOnlySet<string>? repeated = null)
    {
        text = text?.Trim() ?? "";
        var value = Value?.Trim() ?? "";
        return Kind switch
        {
            ColorRuleKind.Equals => text.Equals(value, StringComparison.OrdinalIgnoreCase),
            ColorRuleKind.Contains => value.Length > 0 && text.Contains(value, StringComparison.OrdinalIgnoreCase),
            ColorRuleKind.StartsWith => value.Length > 0 && text.StartsWith(value, StringComparison.OrdinalIgnoreCase),
            ColorRuleKind.IsBlank => text.Length == 0,
            ColorRuleKind.IsNotBlank => text.Length > 0,
            ColorRuleKind.HasDuplicates => text.Length > 0 && repeated?.Contains(text) == true,
            _ => false,
        };
    }
}

/// <summary>The grid's colour rules, kept with the project.</summary>
public static class ColorRules
{
    private const string Key = "grid.color_rules";

    public static List<ColorRule> Load(Project project) =>
        project.GetMeta(Key) is { } json ? JsonSerializer.Deserialize<List<ColorRule>>(json) ?? [] : [];

    public static void Save(Project project, IReadOnlyList<ColorRule> rules) =>
        project.SetMeta(Key, JsonSerializer.Serialize(rules));
}
