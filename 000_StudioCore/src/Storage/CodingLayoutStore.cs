namespace Studio.Core.Storage;

/// <summary>The coding layout's rules about values.</summary>
public static class CodingLayoutStore
{
    /// <summary>Whether a coded value counts as not filled in: nothing, blank text or an empty list.</summary>
    public static bool IsBlank(object? value) => value switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        string[] list => list.Length == 0,
        _ => false,
    };
}
