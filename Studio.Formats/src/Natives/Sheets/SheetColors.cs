/*
 * Resolves workbook colour references to "#RRGGBB" strings using per-instance state. LoadTheme
 * overwrites the table of scheme names from a theme part. LoadPalette swaps in a copy of the
 * standard indexed palette patched with the workbook's own entries, so both must run before Sheet
 * or Drawing for the workbook's own colours to apply. Sheet handles SpreadsheetML rgb, theme and
 * indexed references with a tint, and Drawing handles DrawingML colour elements and their
 * modifiers. Both pass through Parse and Hex, which clamp and round every channel.
 */
using System.Globalization;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Sheets;

/// <summary>Turns a workbook's colour references (RGB, theme with tint, indexed palette, DrawingML scheme colours with
/// their modifiers) into "#RRGGBB".</summary>
internal sealed class SheetColors
{
    private static readonly string[] Standard =
    [
        "000000", "FFFFFF", "FF0000", "00FF00", "0000FF", "FFFF00", "FF00FF", "00FFFF",
        "000000", "FFFFFF", "FF0000", "00FF00", "0000FF", "FFFF00", "FF00FF", "00FFFF",
        "800000", "008000", "000080", "808000", "800080", "008080", "C0C0C0", "808080",
        "9999FF", "993366", "FFFFCC", "CCFFFF", "660066", "FF8080", "0066CC", "CCCCFF",
        "000080", "FF00FF", "FFFF00", "00FFFF", "800080", "800000", "008080", "0000FF",
        "00CCFF", "CCFFFF", "CCFFCC", "FFFF99", "99CCFF", "FF99CC", "CC99FF", "FFCC99",
        "3366FF", "33CCCC", "99CC00", "FFCC00", "FF9900", "FF6600", "666699", "969696",
        "003366", "339966", "003300", "333300", "993300", "993366", "333399", "333333",
        "000000", "FFFFFF",
    ];

    // The theme's colours by scheme name; the defaults are Office's own theme.
    private readonly Dictionary<string, string> _scheme = new(StringComparer.Ordinal)
    {
        ["dk1"] = "000000", ["lt1"] = "FFFFFF", ["dk2"] = "44546A", ["lt2"] = "E7E6E6",
        ["accent1"] = "4472C4", ["accent2"] = "ED7D31", ["accent3"] = "A5A5A5", ["accent4"] = "FFC000",
        ["accent5"] = "5B9BD5", ["accent6"] = "70AD47", ["hlink"] = "0563C1", ["folHlink"] = "954F72",
    };

    // A cell's theme index names these (light and dark swapped, as Excel does).
    private static readonly string[] ThemeOrder = ["lt1", "dk1", "lt2", "dk2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink"];

    /// <summary>
    /// This starts as the shared table; LoadPalette replaces it with a copy, so Standard is never
    /// written to.
    /// </summary>
    private string[] _palette = Standard;

    public void LoadTheme(XDocument? theme)
    {
        // Only the first clrScheme anywhere in the theme is read; a null theme or one without a
        // scheme keeps the defaults.
        var scheme = theme?.Descendants().FirstOrDefault(e => e.Name.LocalName == "clrScheme");
        if (scheme is null) return;
        // Each scheme entry's first child holds its colour. lastClr is preferred over val, and
        // only six-character values are taken. Names outside the defaults are added as well.
        foreach (var entry in scheme.Elements())
            if (entry.Elements().FirstOrDefault() is { } color
                && (OoXml.Attr(color, "lastClr") ?? OoXml.Attr(color, "val")) is { Length: 6 } hex)
                _scheme[entry.Name.LocalName] = hex.ToUpperInvariant();
    }

    /// <summary>A workbook's own indexed palette, replacing the standard one where it has entries.</summary>
    public void LoadPalette(List<string?> custom)
    {
        var palette = (string[])Standard.Clone();
        // Null or short entries keep the standard colour, longer ones keep their last six
        // characters (FF4472C4 gives 4472C4), and entries past the standard length are ignored.
        for (int i = 0; i < custom.Count && i < palette.Length; i++)
            if (custom[i] is { Length: >= 6 } rgb) palette[i] = rgb[^6..].ToUpperInvariant();
        _palette = palette;
    }

    /// <summary>A SpreadsheetML colour element (rgb, theme, indexed, with tint), or null for none or automatic.</summary>
    public string? Sheet(XElement? color)
    {
        if (color is null || OoXml.Bool(color, "auto")) return null;
        // rgb takes precedence over theme, and theme over indexed. An index outside its table
        // gives null, as does a colour that has none of the three.
        string? hex = OoXml.Attr(color, "rgb") is { Length: >= 6 } rgb ? rgb[^6..]
            : OoXml.Int(color, "theme") is { } t && t >= 0 && t < ThemeOrder.Length ? _scheme[ThemeOrder[t]]
            : OoXml.Int(color, "indexed") is { } i && i >= 0 && i < _palette.Length ? _palette[i]
            : null;
        if (hex is null) return null;
        var (r, g, b) = Parse(hex);
        // A negative tint scales each channel toward black, and a positive one moves it toward
        // white. Red 200 with tint -0.25 gives 150; red 100 with tint 0.5 gives 177.5, which is
        // written as B2.
        if (OoXml.Num(color, "tint") is { } tint && tint != 0)
            (r, g, b) = tint < 0 ? (r * (1 + tint), g * (1 + tint), b * (1 + tint))
                : (r + (255 - r) * tint, g + (255 - g) * tint, b + (255 - b) * tint);
        return Hex(r, g, b);
    }

    /// <summary>The colour inside a DrawingML fill, line or style reference (srgbClr, schemeClr, sysClr, prstClr), with
    /// its lumMod, lumOff, tint and shade applied.</summary>
    public string? Drawing(XElement? holder)
    {
        // scrgbClr is matched here but resolves to 808080 through the default arm.
        var color = holder?.Elements().FirstOrDefault(e => e.Name.LocalName is "srgbClr" or "schemeClr" or "sysClr" or "prstClr" or "scrgbClr");
        if (color is null) return null;
        // A sysClr without lastClr is white for window and black for anything else. tx1, bg1, tx2
        // and bg2 map onto dk1, lt1, dk2 and lt2. An unknown preset name gives an empty colour and
        // so null.
        string? hex = color.Name.LocalName switch
        {
            "srgbClr" => OoXml.Attr(color, "val"),
            "sysClr" => OoXml.Attr(color, "lastClr") ?? (OoXml.Attr(color, "val") == "window" ? "FFFFFF" : "000000"),
            "schemeClr" => OoXml.Attr(color, "val") switch
            {
                "tx1" => _scheme["dk1"], "bg1" => _scheme["lt1"], "tx2" => _scheme["dk2"], "bg2" => _scheme["lt2"],
                { } name when _scheme.TryGetValue(name, out var v) => v,
                _ => null,
            },
            "prstClr" => System.Drawing.Color.FromName(OoXml.Attr(color, "val") ?? "") is { A: > 0 } named
                ? $"{named.R:X2}{named.G:X2}{named.B:X2}" : null,
            _ => "808080",
        };
        if (hex is not { Length: 6 }) return null;
        var (r, g, b) = Parse(hex);
        // Modifiers apply in document order, and each val is in thousandths of a percent (75000 is
        // 0.75; a missing val is 1). Other children are ignored. lumMod 75000 then lumOff 25000
        // turn 200 into 150 + 63.75 = 213.75, which rounds to D6. Channels stay unclamped until
        // Hex.
        foreach (var change in color.Elements())
        {
            double v = (OoXml.Num(change, "val") ?? 100000) / 100000;
            switch (change.Name.LocalName)
            {
                case "lumMod": (r, g, b) = (r * v, g * v, b * v); break;
                case "lumOff": (r, g, b) = (r + 255 * v, g + 255 * v, b + 255 * v); break;
                case "shade": (r, g, b) = (r * v, g * v, b * v); break;
                // tint keeps a share v of the colour and mixes in white for the rest: v 0.6 on 100
                // gives 60 + 102 = 162.
                case "tint": (r, g, b) = (r * v + 255 * (1 - v), g * v + 255 * (1 - v), b * v + 255 * (1 - v)); break;
            }
        }
        return Hex(r, g, b);
    }

    /// <summary>The colour a share <paramref name="t"/> (0 to 1) of the way from one "#RRGGBB" to another.</summary>
    public static string Blend(string from, string to, double t)
    {
        var (r1, g1, b1) = Parse(from.TrimStart('#'));
        var (r2, g2, b2) = Parse(to.TrimStart('#'));
        // t is clamped to 0–1. Blending #000000 to #FFFFFF at 0.5 gives 127.5, which rounds to
        // even as 128, so the result is #808080.
        t = Math.Clamp(t, 0, 1);
        return Hex(r1 + (r2 - r1) * t, g1 + (g2 - g1) * t, b1 + (b2 - b1) * t);
    }

    /// <summary>
    /// Only the last six characters are read; text that isn't hex gives black.
    /// </summary>
    private static (double R, double G, double B) Parse(string hex) =>
        int.TryParse(hex.AsSpan(hex.Length - 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v)
            ? ((v >> 16) & 255, (v >> 8) & 255, v & 255) : (0, 0, 0);

    /// <summary>
    /// Each channel is clamped to 0–255, rounded with midpoints to even, and written as two
    /// uppercase hex digits.
    /// </summary>
    private static string Hex(double r, double g, double b) =>
        $"#{(int)Math.Round(Math.Clamp(r, 0, 255)):X2}{(int)Math.Round(Math.Clamp(g, 0, 255)):X2}{(int)Math.Round(Math.Clamp(b, 0, 255)):X2}";
}
