using System.Text.RegularExpressions;

namespace Studio.Core.Pii;

/// <summary>Takes words marked for redaction out of a document's text, leaving their label in their place.</summary>
public static class TextRedaction
{
    /// <summary>Replaces every marked value (any case) with [label], or [REDACTED] when it has none; adds the count to <paramref name="replaced"/>.</summary>
    public static string Apply(string text, IEnumerable<(string Value, string Label)> marks, ref int replaced)
    {
        var count = 0;
        // Longer values first, so a value inside another is not cut out of it first.
        foreach (var (value, label) in marks.Where(m => m.Value.Length > 0).OrderByDescending(m => m.Value.Length))
            text = Regex.Replace(text, Regex.Escape(value), _ => { count++; return "[" + (label.Length > 0 ? label : "REDACTED") + "]"; }, RegexOptions.IgnoreCase);
        replaced += count;
        return text;
    }
}
