using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Sheets;

/// <summary>Small readers over Office Open XML parts. Elements and attributes are found by local name, whatever
/// their namespace (files written to the strict and the transitional schema both read); a null element gives null.</summary>
internal static partial class OoXml
{
    /// <summary>No DTDs and nothing fetched from outside the file.</summary>
    public static readonly XmlReaderSettings ReaderSettings = new()
    {
        DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreComments = true, IgnoreProcessingInstructions = true,
    };

    public static XDocument LoadXml(Stream stream)
    {
        using var reader = XmlReader.Create(stream, ReaderSettings);
        return XDocument.Load(reader);
    }

    /// <summary>The first child element of that name.</summary>
    public static XElement? El(XElement? parent, string name) =>
        parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>Every child element of that name.</summary>
    public static IEnumerable<XElement> Els(XElement? parent, string name) =>
        parent?.Elements().Where(e => e.Name.LocalName == name) ?? [];

    /// <summary>Down a path of child names.</summary>
    public static XElement? Path(XElement? element, params string[] names)
    {
        foreach (var name in names) element = El(element, name);
        return element;
    }

    /// <summary>An attribute without a namespace (or, failing that, one of any namespace) by local name.</summary>
    public static string? Attr(XElement? element, string name) =>
        element is null ? null
        : element.Attribute(name)?.Value ?? element.Attributes().FirstOrDefault(a => a.Name.LocalName == name)?.Value;

    /// <summary>A relationship attribute (r:id, r:embed), in whichever relationships namespace the file uses.</summary>
    public static string? RelAttr(XElement? element, string name) =>
        element?.Attributes().FirstOrDefault(a => a.Name.LocalName == name
            && a.Name.NamespaceName.EndsWith("relationships", StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>The val attribute of a child element, as in &lt;sz val="11"/&gt;.</summary>
    public static string? Val(XElement? parent, string child) => Attr(El(parent, child), "val");

    public static int? Int(XElement? element, string name) =>
        Attr(element, name) is { } s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    public static double? Num(XElement? element, string name) =>
        Attr(element, name) is { } s && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>A boolean attribute: "1" or "true" is true, "0" or "false" false, anything else the fallback.</summary>
    public static bool Bool(XElement? element, string name, bool fallback = false) => Attr(element, name) switch
    {
        "1" or "true" or "on" => true,
        "0" or "false" or "off" => false,
        _ => fallback,
    };

    /// <summary>A flag element such as &lt;b/&gt; or &lt;b val="0"/&gt;: null when absent, true unless its val says no.</summary>
    public static bool? Flag(XElement? parent, string child) => El(parent, child) is { } e ? Bool(e, "val", true) : null;

    /// <summary>Decodes the _xHHHH_ escapes Excel writes for characters XML can't hold.</summary>
    public static string Unescape(string text) =>
        text.Contains("_x", StringComparison.Ordinal)
            ? Escape().Replace(text, m => ((char)int.Parse(m.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToString())
            : text;

    [GeneratedRegex("_x([0-9A-Fa-f]{4})_")]
    private static partial Regex Escape();
}
