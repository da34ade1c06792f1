using System.Globalization;
using Studio.Core.Chat;
using Studio.Formats;
using System.Text.RegularExpressions;
namespace Studio.Formats.Chat.Phone;

public static partial class PhoneText
{
    public const string AppField = "Sent with";
    public const string TraceField = "Source location";
    public const string HashField = "Source SHA-256";
    public const string SourceField = "Source file";

    public static string AppOf(ChatEvent e)
        => e.Custom.FirstOrDefault(c => c.Name == AppField)?.Value ?? "Messages";

    /// <summary>
    /// A number as it is compared, so the same phone is the same phone though one has a plus, a country code, and the other
    /// neither. Anything that is not a number is compared without regard to case.
    /// </summary>
    public static string Key(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        var s = id.Trim();
        var at = s.IndexOf('@');
        // A WhatsApp address keeps only its part before the at sign, so it compares equal to the
        // bare number; an at sign in first place is left alone.
        if (at > 0 && s.EndsWith("whatsapp.net", StringComparison.OrdinalIgnoreCase)) s = s[..at];
        // Five or more digits, spaces, dashes, dots or brackets, with an optional leading plus;
        // anything else falls through to lower case.
        if (PhoneLike().IsMatch(s))
        {
            var digits = new string(s.Where(char.IsAsciiDigit).ToArray());
            // Only the last ten digits are kept, so "+1 555 123 4567" and "5551234567" give the
            // same key; two numbers that differ only before their last ten digits also match.
            return digits.Length > 10 ? digits[^10..] : digits;
        }
        return s.ToLowerInvariant();
    }

    /// <summary>The last part of a listed path, which is sometimes a name rather than a folder.</summary>
    public static string FileName(string name)
    {
        var s = name.Replace('\\', '/').TrimEnd('/');
        var i = s.LastIndexOf('/');
        // A path ending in a slash, or with none, gives back the name as given, untouched by the
        // slash changes.
        return i < 0 || i >= s.Length - 1 ? name : s[(i + 1)..];
    }

    /// <summary>
    /// The person in whose phone an extraction was done, taken from the name of the folder it is kept in.
    /// </summary>
    public static string CustodianFromName(string name)
    {
        var words = Path.GetFileNameWithoutExtension(name.TrimEnd('\\', '/'))
            .Split([' ', '_'], StringSplitOptions.RemoveEmptyEntries).ToList();

        // A leading case number or exhibit code names what was done, not the person whose phone it is.
        while (words.Count > 0 && EvidenceNumber().IsMatch(words[0])) words.RemoveAt(0);

        var at = words.FindIndex(w => DeviceWord().IsMatch(w));
        // Everything from the first device word on is dropped, so a name of only such words gives
        // an empty custodian.
        if (at >= 0) words = words.Take(at).ToList();
        return string.Join(' ', words).Trim('-', ' ', ',');
    }

    /// <summary>
    /// At an hour or more the hours are shown, 3725 seconds as "1:02:05"; below it, 95 seconds as
    /// "1:35". A day or more wraps, since h shows only the hours past whole days.
    /// </summary>
    public static string Duration(TimeSpan d) => d.TotalHours >= 1d
        ? d.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
        : d.ToString(@"m\:ss", CultureInfo.InvariantCulture);

    [GeneratedRegex(@"^\+?[\d\s\-\.\(\)]{5,}$")]
    private static partial Regex PhoneLike();

    /// <summary>
    /// A word with a digit, at most six letters before it and an optional dash or hash, such as
    /// "EX-12" or "2023".
    /// </summary>
    [GeneratedRegex(@"^(?=.*\d)[A-Za-z]{0,6}[-#]?\d[\w\-]*$")]
    private static partial Regex EvidenceNumber();

    [GeneratedRegex(@"^(iPhone|iPad|iPod|Apple|Samsung|Galaxy|SM-\w+|Pixel|Google|Android|Motorola|Moto|LG|Huawei|OnePlus|Xiaomi|Nokia|Sony|Phone|Mobile|MOB|Cell|Tablet|Device|UFDR|Report|Extraction|FFS|Logical|Physical)$",
        RegexOptions.IgnoreCase)]
    private static partial Regex DeviceWord();
}
