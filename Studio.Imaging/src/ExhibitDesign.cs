using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Studio.Core;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Scripting;

namespace Studio.Imaging;

/// <summary>
/// How an exhibit sticker looks and how each copy is numbered: heading, number line, details,
/// font, colours, outline and where it sits on the page. A named style that can be saved and shared.
/// </summary>
public sealed class ExhibitDesign
{
    /// <summary>The style's name in the library.</summary>
    public string Name { get; set; } = "";

    /// <summary>How the sticker's lines are laid out.</summary>
    public ExhibitLayout Layout { get; set; }

    /// <summary>How the copies are numbered.</summary>
    public ExhibitNumbering Numbering { get; set; }

    /// <summary>For <see cref="ExhibitNumbering.FromField"/>: the field that holds each document's exhibit number.</summary>
    public string NumberField { get; set; } = "";

    /// <summary>Pad the numbers (<c>1</c> with <c>2</c> gives <c>01, 02</c>); <c>0</c> leaves them as they are.</summary>
    public int Digits { get; set; }

    /// <summary>Where the sticker sits on the page, as fractions of the width and height (top-left corner). Set both to use them instead of <see cref="Place"/>.</summary>
    public decimal? AtLeft { get; set; }

    /// <summary>Where the sticker sits on the page, as fractions of the width and height (top-left corner). Set both to use them instead of <see cref="Place"/>.</summary>
    public decimal? AtTop { get; set; }

    /// <summary>Whether the sticker was moved to a place of its own: both <see cref="AtLeft"/> and <see cref="AtTop"/> are set.</summary>
    public bool Dragged => AtLeft is not null && AtTop is not null;

    /// <summary>Which pages get the sticker.</summary>
    public ExhibitPages Pages { get; set; }

    /// <summary>The line above the number.</summary>
    public string Heading { get; set; } = "EXHIBIT";

    /// <summary>The line that carries the number.</summary>
    public string NumberLine { get; set; } = "[Exhibit]";

    /// <summary>The lines below the number.</summary>
    public string Details { get; set; } = "";

    /// <summary>Text written before each number.</summary>
    public string Prefix { get; set; } = "";

    /// <summary>Text written after each number.</summary>
    public string Suffix { get; set; } = "";

    /// <summary>
    /// The font's name, as the sticker writer looks it up.
    /// </summary>
    public string Font { get; set; } = "Arial";

    /// <summary>Text heights in points.</summary>
    public decimal HeadingSize { get; set; } = 10;

    /// <summary>
    /// The number line's height in points; checked with the others to lie between 4 and 96.
    /// </summary>
    public decimal NumberSize { get; set; } = 24;

    /// <summary>
    /// The height of each details line in points.
    /// </summary>
    public decimal DetailSize { get; set; } = 7;

    public bool Bold { get; set; } = true;

    /// <summary>The colour of the text, by name or as #RRGGBB.</summary>
    public string Colour { get; set; } = "black";

    /// <summary>The background, by name or as #RRGGBB; "none" for none.</summary>
    public string Fill { get; set; } = "white";

    /// <summary>
    /// The shape of the outline around the sticker.
    /// </summary>
    public StickerBorder Border { get; set; } = StickerBorder.Rounded;

    /// <summary>The outline's thickness in points.</summary>
    public decimal BorderWidth { get; set; } = (decimal) 1.5;

    /// <summary>Whether a line separates the heading from the number.</summary>
    public bool Divider { get; set; } = true;

    /// <summary>The sticker's least width in inches.</summary>
    public decimal MinWidth { get; set; } = (decimal) 1.3;

    /// <summary>The outline's colour; empty to use the text colour.</summary>
    public string OutlineColour { get; set; } = "";

    /// <summary>The sticker's scale in percent.</summary>
    public decimal Size { get; set; } = 100;

    /// <summary>
    /// Kept with the design and written to its file.
    /// </summary>
    public bool SameSize { get; set; } = true;

    /// <summary>
    /// The corner used when AtLeft and AtTop are not both set.
    /// </summary>
    public StampSpot Place { get; set; } = StampSpot.BottomRight;

    /// <summary>The distance from the side in inches.</summary>
    public decimal Across { get; set; } = (decimal) 0.3;

    /// <summary>The distance from the top or bottom in inches.</summary>
    public decimal UpDown { get; set; } = (decimal) 0.3;

    /// <summary>The space inside the outline in inches.</summary>
    public decimal Padding { get; set; } = (decimal) 0.08;

    /// <summary>
    /// A shallow copy: every member is a string, number or enum, so nothing is shared that could be
    /// changed in place.
    /// </summary>
    public ExhibitDesign Copy() => (ExhibitDesign)MemberwiseClone();

    /// <summary>
    /// Compared trimmed and without case, so "plain label " is still built in and can't be saved
    /// over.
    /// </summary>
    public static bool IsBuiltIn(string name) => BuiltIn.Any(b => string.Equals(b.Name, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads a colour: "none", a colour name, or hex. False for what isn't one, so nothing is
    /// judged by a half-typed colour name starting to look like another.
    /// </summary>
    public static bool TryColour(string? text, out Rgb? colour)
    {
        // Empty and "none" count as read, with no colour; callers tell them apart from a real
        // colour by the null.
        colour = null;
        var t = (text ?? "").Trim();
        if (t.Length == 0 || t.Equals("none", StringComparison.OrdinalIgnoreCase)) return true;
        // Names come before hex, so "black" is never taken for anything else.
        var named = Named.FirstOrDefault(n => string.Equals(n.Name, t, StringComparison.OrdinalIgnoreCase));
        if (named.Name is not null) { colour = named.Value; return true; }
        // Only exactly six hex digits, with or without a leading #, are read; "#fff" and
        // "#1234567" are refused.
        var hex = t.TrimStart('#');
        if (hex.Length == 6 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
        {
            // The byte casts keep the low eight bits of each shift: 0x1030B0 gives 16, 48, 176.
            colour = new Rgb((byte) (value >> 16), (byte) (value >> 8), (byte) value);
            return true;
        }
        return false;
    }

    /// <summary>The colour used for the text and the line; black when it's nothing it can read.</summary>
    [JsonIgnore]
    public Rgb TextRgb => TryColour(Colour, out var c) && c is not null ? c.Value : Rgb.Black;

    /// <summary>The colour the sticker is filled with, or null for none at all.</summary>
    [JsonIgnore]
    public Rgb? FillRgb => TryColour(Fill, out var c) ? c : new Rgb(255, 255, 255);

    /// <summary>The line's colour; the text colour when none is chosen.</summary>
    [JsonIgnore]
    public Rgb OutlineRgb => TryColour(OutlineColour, out var c) && c is not null ? c.Value : TextRgb;

    /// <summary>True when the colour choice isn't just black text, black line and a white background.</summary>
    [JsonIgnore]
    public bool HasColour =>
        !IsBlack(TextRgb) ||
        !IsBlack(OutlineRgb) ||
        FillRgb is { } fill && fill != new Rgb(255, 255, 255);

    /// <summary>
    /// Compared exactly, so a very dark grey such as #010101 still counts as colour.
    /// </summary>
    static bool IsBlack(Rgb c) => c == Rgb.Black;

    /// <summary>
    /// Upper-case pairs: (16, 48, 176) gives "#1030B0".
    /// </summary>
    public static string Hex(Rgb c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>
    /// "grey" is skipped so a shared value is named "gray", the spelling the form's lists use.
    /// </summary>
    public static string NameOf(Rgb c) => Named.FirstOrDefault(n => n.Value == c && n.Name != "grey").Name ?? Hex(c);

    /// <summary>What is wrong with the design, as things to mend before it is used.</summary>
    public IEnumerable<string> Problems()
    {
        // The sticker needs at least one of these two lines to have something to show.
        if (Heading.Trim().Length == 0 && NumberLine.Trim().Length == 0) yield return "Type a heading or a number line.";
        if (string.IsNullOrWhiteSpace(Font)) yield return "Choose a font.";
        foreach (var (text, height) in new[] { ("Heading size", HeadingSize), ("Number size", NumberSize), ("Details size", DetailSize) })
            if (height is < 4 or > 96) yield return $"“{text}” must be between 4 and 96 points.";
        // "none" reads but gives no colour, and text can't be invisible, so it is refused here.
        if (!TryColour(Colour, out var c) || c is null) yield return $"“{Colour}” isn't a text color; use black, red, blue, green, gray or #RRGGBB.";
        // Unlike the text colour, "none" is a valid background.
        if (!TryColour(Fill, out _)) yield return $"“{Fill}” isn't a background; use none, white, yellow, pink, light blue, light green or #RRGGBB.";
        // An empty outline colour means the text colour, so only a typed one is checked.
        if (!string.IsNullOrWhiteSpace(OutlineColour) && (!TryColour(OutlineColour, out var o) || o is null))
            yield return $"“{OutlineColour}” isn't an outline color; use black, red, blue, green, gray or #RRGGBB.";
        if (Size is < 25 or > 400) yield return "The size must be between 25% and 400%.";
        // Null positions pass; a set one must be a fraction of the page from 0 to 1.
        if (AtLeft is < 0 or > 1 || AtTop is < 0 or > 1) yield return "The stamp's place must be on the page.";
        if (BorderWidth is < (decimal) 0.25 or > 12) yield return "The outline must be between 0.25 and 12 points thick.";
        if (Across is < 0 or > 5) yield return "The distance from the side must be between 0 and 5 inches.";
        if (UpDown is < 0 or > 5) yield return "The distance from the top or bottom must be between 0 and 5 inches.";
        if (MinWidth is < 0 or > 8) yield return "The width must be between 0 and 8 inches.";
        if (Padding is < 0 or > 1) yield return "The space inside the outline must be between 0 and 1 inch.";
        if (Digits is < 0 or > 10) yield return "Pad numbers to at most 10 digits.";
        if (Numbering == ExhibitNumbering.FromField && NumberField.Trim().Length == 0)
            yield return "Choose the field that holds each document's exhibit number.";
        // Carriage returns are dropped first so Windows line endings count the same; blank lines
        // aren't counted.
        if (Details.Replace("\r", "").Split('\n').Count(l => l.Trim().Length > 0) > 6) yield return "Use at most 6 lines of details.";
    }

    /// <summary>
    /// Indented and with enums as names, so a shared file can be read and edited by hand.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    public static ExhibitDesign FromJson(string json)
    {
        ExhibitDesign? design;
        // Badly formed JSON is reported like a file without a name, as one message.
        try { design = JsonSerializer.Deserialize<ExhibitDesign>(json, Json); }
        catch (JsonException) { design = null; }
        if (design is null || string.IsNullOrWhiteSpace(design.Name))
            throw new InvalidDataException("The file isn't an exhibit stamp style.");
        // A file can carry null for any string; each is put back to its default so later code
        // never meets null.
        design.Name = design.Name.Trim();
        design.Heading ??= "";
        design.NumberLine ??= "";
        design.Details ??= "";
        design.Prefix ??= "";
        design.Suffix ??= "";
        design.NumberField ??= "";
        design.Font ??= "Arial";
        design.Colour ??= "black";
        design.Fill ??= "white";
        design.OutlineColour ??= "";
        // A size of zero is what a file without "Size" would read as under a plain default, so it
        // is put back to 100%.
        if (design.Size <= 0) design.Size = 100;
        return design;
    }

    /// <summary>The styles Studio comes with. They can't be saved over, so the library always has a way back to them.</summary>
    public static IReadOnlyList<ExhibitDesign> BuiltIn { get; } =
    [
        new ExhibitDesign { Name = "Exhibit sticker" },
        new()
        {
            Name = "Deposition sticker",
            Details = "[Witness]\nDate: [Date]\nReporter: [Reporter]",
            Fill = "yellow",
            MinWidth = (decimal) 1.5,
            NumberSize = 22,
        },
        new()
        {
            Name = "Plaintiff's trial exhibit",
            Heading = "PLAINTIFF'S EXHIBIT",
            Details = "[Case]",
            Border = StickerBorder.Double,
            HeadingSize = 9,
            NumberSize = 20,
            MinWidth = (decimal) 1.6,
            Place = StampSpot.BottomRight,
        },
        new()
        {
            Name = "Defendant's trial exhibit",
            Heading = "DEFENDANT'S EXHIBIT",
            Details = "[Case]",
            Border = StickerBorder.Double,
            Numbering = ExhibitNumbering.Letters,
            Colour = "blue",
            Fill = "light blue",
            HeadingSize = 9,
            NumberSize = 20,
            MinWidth = (decimal) 1.6,
        },
        new()
        {
            Name = "Boxed stamp",
            Layout = ExhibitLayout.OneLine,
            Details = "[DocID]",
            Border = StickerBorder.Box,
            BorderWidth = 1m,
            Divider = false,
            NumberSize = 12,
            DetailSize = 8,
            MinWidth = (decimal) 1.5,
            Place = StampSpot.TopRight,
        },
        new()
        {
            Name = "Plain label",
            Layout = ExhibitLayout.OneLine,
            Border = StickerBorder.None,
            Divider = false,
            NumberSize = 14,
            MinWidth = 0,
            Place = StampSpot.TopRight,
            Padding = (decimal) 0.03,
        },
    ];

    /// <summary>The colour names the form offers, with the colour each one means when written plainly.</summary>
    static readonly (string Name, Rgb Value)[] Named =
    [
        ("black", Rgb.Black), ("red", new(192, 16, 16)), ("blue", new(16, 48, 176)), ("green", new(16, 128, 48)),
        ("gray", new(96, 96, 96)), ("grey", new(96, 96, 96)), ("white", new(255, 255, 255)),
        ("yellow", new(255, 242, 158)), ("pink", new(251, 211, 224)), ("light blue", new(214, 230, 250)),
        ("light green", new(216, 240, 213)),
    ];

    /// <summary>The colours for the letters, the lines and the words.</summary>
    public static IReadOnlyList<string> TextColours { get; } = ["black", "red", "blue", "green", "gray"];

    /// <summary>What stands behind the sticker: none, and white or a block colour.</summary>
    public static IReadOnlyList<string> Fills { get; } = ["none", "white", "yellow", "pink", "light blue", "light green"];

    /// <summary>
    /// Case-insensitive names and enum names as text let hand-written files load.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
