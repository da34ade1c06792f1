namespace Studio.Core.Pii;

/// <summary>Finds the details of the chosen kinds for redaction, naming each find's rule.</summary>
public sealed class RedactionFinder(IReadOnlyList<PiiKind> kinds)
{
    /// <summary>Each find: where it starts, how long it is, and the rule (the kind's name) that found it.</summary>
    public IReadOnlyList<(int Index, int Length, string Rule)> Find(string text) =>
        [.. PiiScanner.Find(text, kinds).Select(h => (h.Index, h.Length, PiiScanner.Name(h.Kind)))];

    /// <summary>The value with separators dropped and capitals flattened, so one number written two ways matches.</summary>
    public static string Key(string value) => new string([.. value.Where(char.IsLetterOrDigit)]).ToUpperInvariant();

    /// <summary>The find with up to 30 characters either side of it, on one line.</summary>
    public static (string Before, string Value, string After) Snippet(string text, int index, int length)
    {
        const int around = 30;
        int start = Math.Max(0, index - around), end = Math.Min(text.Length, index + length + around);
        static string Flat(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return (Flat(text[start..index]), text.Substring(index, length), Flat(text[(index + length)..end]));
    }
}
