using System.Globalization;
using Studio.Imaging.Scripts;

namespace Studio.Imaging;

/// <summary>
/// One stamp's individual look, as text: <c>font; size; style; color</c> — all four optional,
/// blanks keeping the fallback's setting.
/// </summary>
public static class StampLook
{
    private static readonly (string Name, Rgb Colour)[] Named =
    [
        ("black", Rgb.Black),
        ("red", new Rgb(192, 16, 16)),
        ("blue", new Rgb(16, 48, 176)),
        ("green", new Rgb(16, 128, 48)),
        ("gray", new Rgb(96, 96, 96)),
        ("grey", new Rgb(96, 96, 96))
    ];

    /// <summary>
    /// Reads "Font; 14; Bold Underline; red" into a style; whatever's missing keeps
    /// <paramref name="fallback"/>'s value. <paramref name="problem"/> speaks when a part is there
    /// but unusable (a non-numeric size, a colour that isn't named or #RRGGBB). The font family is
    /// not checked.
    /// </summary>
    public static StampStyle Parse(string? text, StampStyle fallback, out string? problem)
    {
        problem = null;
        if (string.IsNullOrWhiteSpace(text))
            return fallback;

        // Parts are split on semicolons by position, so "; 14" keeps the font and changes only the
        // size.
        string[] parts = text.Split(';').Select(p => p.Trim()).ToArray();
        StampStyle style = fallback;

        if (parts.Length > 0 && parts[0].Length > 0)
            style = style with { Font = parts[0] };

        if (parts.Length > 1 && parts[1].Length > 0)
        {
            // The invariant culture makes "10.5" read the same on every machine; sizes outside
            // 4–72 keep the fallback's.
            if (double.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out double size) && size is >= 4 and <= 72)
                style = style with { Size = size };
            else
                problem = "“" + parts[1] + "” isn't a text size between 4 and 72.";
        }

        if (parts.Length > 2)
        {
            List<string> words = parts[2].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => w.ToLowerInvariant()).ToList();
            List<string> unknown = words.Except(["bold", "italic", "underline", "regular", "plain"]).ToList();
            // Only the first problem found is reported; later ones don't replace it.
            if (unknown.Count > 0 && problem == null)
                problem = "“" + unknown[0] + "” isn't a text style; use bold, italic, underline or regular.";
            // Any style words present reset all three flags, so "italic" alone turns bold off;
            // unknown words still count, leaving all three off.
            if (words.Count > 0) // an empty part isn't a decision to make them regular
                style = style with { Bold = words.Contains("bold"), Italic = words.Contains("italic"), Underline = words.Contains("underline") };
        }

        if (parts.Length > 3 && parts[3].Length > 0)
        {
            if (TryColour(parts[3], out Rgb colour))
                style = style with { Colour = colour };
            else if (problem == null)
                problem = "“" + parts[3] + "” isn't a color; use black, red, blue, green, gray or #RRGGBB.";
        }

        // The first four parts are still applied when there are more.
        if (parts.Length > 4 && problem == null)
            problem = "A look has at most four parts: font; size; style; color.";

        return style;
    }

    /// <summary>The same text <see cref="Parse"/> reads: font; size; style; color.</summary>
    public static string Format(StampStyle style)
    {
        List<string> words = [];
        if (style.Bold)
            words.Add("bold");
        if (style.Italic)
            words.Add("italic");
        if (style.Underline)
            words.Add("underline");
        if (words.Count == 0)
            words.Add("regular");

        // Gray comes before grey in the table, so that colour is written as "gray"; an unnamed
        // colour gives a null name and falls to hex.
        string? name = Named.FirstOrDefault(n => n.Colour == style.Colour).Name;
        string colour = name ?? $"#{style.Colour.R:X2}{style.Colour.G:X2}{style.Colour.B:X2}";
        return $"{style.Font}; {style.Size.ToString(CultureInfo.InvariantCulture)}; {string.Join(' ', words)}; {colour}";
    }

    /// <summary>The RGB of a stamp colour; black for any other.</summary>
    public static Rgb ColourOf(StampColour colour) => colour switch
    {
        StampColour.Red => Named[1].Colour,
        StampColour.Blue => Named[2].Colour,
        StampColour.Green => Named[3].Colour,
        StampColour.Grey => Named[4].Colour,
        _ => Rgb.Black
    };

    private static bool TryColour(string text, out Rgb colour)
    {
        (string Name, Rgb Colour) named = Named.FirstOrDefault(n => string.Equals(n.Name, text, StringComparison.OrdinalIgnoreCase));
        if (named.Name != null)
        {
            colour = named.Colour;
            return true;
        }
        // The '#' is optional, so "c01010" also reads as a colour.
        string hex = text.TrimStart('#');
        // Exactly six digits are needed; "#fff" is rejected rather than expanded.
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int value))
        {
            colour = new Rgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
            return true;
        }
        colour = Rgb.Black;
        return false;
    }
}
