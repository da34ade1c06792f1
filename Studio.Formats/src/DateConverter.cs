using System.Globalization;
using System.Text.RegularExpressions;

namespace Studio.Formats;

/// <summary>
/// Reads the dates in a column a tabular file may say in half a dozen ways and
/// writes them back in one way the program chooses. The choices are the presets
/// below or a pattern pasted in as CUSTOM(...).
///
/// Bare numbers are Excel date serials only when the column was read from Excel;
/// a CSV's 20240331 is read as yyyyMMdd.
/// "31/03/2024" parses under either order because its first field cannot be a
/// month; "03/04/2024" depends on the DateOrder passed in.
/// </summary>
public static partial class DateConverter
{
    /// <summary>Every date preset offered.</summary>
    public static IReadOnlyList<DateFormatChoice> Formats { get; } =
    [
        new DateFormatChoice("2024-03-31 (year first, sorts correctly)", "yyyy-MM-dd"),
        new DateFormatChoice("03/31/2024 (month first)", "MM/dd/yyyy"),
        new DateFormatChoice("3/31/2024 (month first, no leading zeros)", "M/d/yyyy"),
        new DateFormatChoice("31/03/2024 (day first)", "dd/MM/yyyy"),
        new DateFormatChoice("31.03.2024 (day first, dots)", "dd.MM.yyyy"),
        new DateFormatChoice("20240331 (digits only)", "yyyyMMdd"),
        new DateFormatChoice("March 31, 2024", "MMMM d, yyyy"),
        new DateFormatChoice("Mar 31, 2024", "MMM d, yyyy"),
        new DateFormatChoice("31 March 2024", "d MMMM yyyy"),
        new DateFormatChoice("31-Mar-2024", "dd-MMM-yyyy"),
        new DateFormatChoice("Sunday, March 31, 2024", "dddd, MMMM d, yyyy"),
        new DateFormatChoice("2024-03-31 14:05:09 (date and time)", "yyyy-MM-dd HH:mm:ss", HasTime: true),
        new DateFormatChoice("03/31/2024 2:05 PM (date and time)", "MM/dd/yyyy h:mm tt", HasTime: true),
        new DateFormatChoice("03/31/2024 14:05 (date and 24-hour time)", "MM/dd/yyyy HH:mm", HasTime: true),
        new DateFormatChoice("31/03/2024 14:05 (day first, 24-hour time)", "dd/MM/yyyy HH:mm", HasTime: true),
        new DateFormatChoice("2024-03-31T14:05:09 (ISO 8601)", "yyyy-MM-ddTHH:mm:ss", HasTime: true),
    ];

    /// <summary>Named formats spelled out rather than leaning on DateTime.Parse's culture.</summary>
    private static readonly string[] NameFormats =
    {
        "MMMM d, yyyy", "MMMM d yyyy", "MMM d, yyyy", "MMM d yyyy", "MMM. d, yyyy",
        "d MMMM yyyy", "d MMM yyyy", "d-MMM-yyyy", "dd-MMM-yyyy", "d-MMM-yy", "dd-MMM-yy",
        "dddd, MMMM d, yyyy", "ddd, MMM d, yyyy", "ddd, d MMM yyyy", "dddd, d MMMM yyyy",
        "MMMM yyyy", "MMM yyyy", "yyyy-MMM-dd", "d.MMM.yyyy",
    };

    [GeneratedRegex(@"^(\d{1,2})[/\-.](\d{1,2})[/\-.](\d{2}|\d{4})\b")]
    private static partial Regex NumericDate();

    [GeneratedRegex(@"\d{1,2}:\d{2}")]
    private static partial Regex Clock();

    [GeneratedRegex(@"\d:\d{2}(:\d{2})?(\.\d+)?\s*[+-]\d{2}:?\d{2}$")]
    private static partial Regex ZoneOffset();

    [GeneratedRegex(@"\s*\(?\b(UTC|GMT|EST|EDT|CST|CDT|MST|MDT|PST|PDT|BST|CET|CEST)\b\)?\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex ZoneName();

    /// <summary>
    /// Which order a run of ambiguous dates was written in, but only when the data
    /// answers it: a first field above twelve can only be a day, so one such date
    /// settles the column, and a column of "06/07/2024" and "08/11/2024" says
    /// nothing at all.
    /// </summary>
    public static DateOrder? GuessOrder(IEnumerable<string> samples)
    {
        var dayFirst = false;
        var monthFirst = false;
        foreach (var text in samples)
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            var match = NumericDate().Match(text.Trim());
            if (!match.Success) continue;
            // The pattern limits each field to two digits, so these parses cannot fail or
            // overflow.
            var first = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            var second = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // A first and second field both above twelve fit neither order, so such a row settles
            // nothing.
            if (first > 12 && second <= 12) dayFirst = true;
            else if (second > 12 && first <= 12) monthFirst = true;
        }
        // Both flags set means the column holds dates only one order can read, and neither set
        // means nothing settled it; either way no order is proposed.
        return dayFirst == monthFirst ? null : dayFirst ? DateOrder.DayFirst : DateOrder.MonthFirst;
    }

    /// <summary>The whole reading step, kept apart so it can be tested on its own.</summary>
    public static bool TryRead(string? text, DateOrder order, bool excelNumbers, out DateTime value, out bool hasTime)
    {
        value = default;
        hasTime = false;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Runs of whitespace collapse to one space so the exact formats below, which expect single
        // spaces, still match.
        var s = Regex.Replace(text.Trim(), @"\s+", " ");

        // Excel's serial counts days, date and time together.
        if (excelNumbers
            && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial)
            && serial >= 1 && serial < 2958466)
        {
            // FromOADate counts days from Excel's epoch and the fraction is the time of day, so
            // 45382.5 reads as noon on its day.
            value = DateTime.FromOADate(serial);
            // A serial with no fraction lands on midnight and is treated as a date alone.
            hasTime = value.TimeOfDay != TimeSpan.Zero;
            return true;
        }

        // Digits only: yyyyMMdd is a date and nothing else, and a fourteen-digit
        // run is the same date with HHmmss on it.
        if (s.All(char.IsAsciiDigit))
        {
            // Eight digits are tried only as yyyyMMdd, so a serial like 45382 from a CSV is never
            // read as a date.
            if (s.Length == 8 && DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out value))
                return Plausible(value);
            if (s.Length == 14 && DateTime.TryParseExact(s, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out value))
            {
                hasTime = true;
                return Plausible(value);
            }
            // A run of digits of any other length is not a date, and the readings below are not
            // tried.
            return false;
        }

        // The slash and dash forms go through ValueParser, unless the text carries
        // a zone suffix, which is left to the readings further down.
        if (ValueParser.TryDate(s, order, out value) && !LooksZoned(s))
        {
            // The time is reported by the presence of a clock in the text, not by the parsed
            // value, so "00:00" still counts as a time.
            hasTime = HasClock(s);
            return Plausible(value);
        }

        // Reading the named patterns before the culture parse keeps "Mar 31, 2024" independent of
        // the culture's rules.
        if (DateTime.TryParseExact(s, NameFormats, CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces, out value))
            return Plausible(value);

        // Month-name dates the named list does not spell, with a zone name suffix
        // ("31 Mar 2012 18:45:00 EST") stripped before parsing.
        var zoneless = ZoneName().Replace(s, "").Trim();
        // The culture settles which field comes first in a numeric date left to this fallback,
        // matching the order passed in.
        var culture = CultureInfo.GetCultureInfo(order == DateOrder.MonthFirst ? "en-US" : "en-GB");
        if (DateTimeOffset.TryParse(zoneless, culture, DateTimeStyles.AllowWhiteSpaces, out var zoned))
        {
            // DateTime drops the offset and keeps the clock as written, so no conversion to local
            // or UTC time happens.
            value = zoned.DateTime;
            // The clock is looked for in the text before the zone name was removed, which changes
            // nothing since zone names hold no digits.
            hasTime = HasClock(s);
            return Plausible(value);
        }
        if (DateTime.TryParse(zoneless, culture, DateTimeStyles.AllowWhiteSpaces, out value))
        {
            hasTime = HasClock(s);
            return Plausible(value);
        }
        return false;
    }

    // Years outside this are not taken as dates.
    private static bool Plausible(DateTime d) => d.Year is >= 1900 and <= 2200;

    /// <summary>
    /// One or two digits, a colon and two more; "9:05" and "14:05" both count.
    /// </summary>
    private static bool HasClock(string s) => Clock().IsMatch(s);

    /// <summary>A trailing Z with a clock, a trailing offset, or a trailing zone name.</summary>
    private static bool LooksZoned(string s) =>
        s.EndsWith('Z') && HasClock(s) || ZoneOffset().IsMatch(s) || ZoneName().IsMatch(s);

    /// <summary>
    /// Writes a value the way the format wants it. When the format has no time of
    /// its own, the time part is kept and the original had a clock, the time is
    /// appended after the date in the given pattern.
    /// </summary>
    public static string Write(DateTime value, DateFormatChoice format, DateTimePart time, bool hasTime,
        string timePattern = "HH:mm:ss")
    {
        var s = value.ToString(format.Pattern, CultureInfo.InvariantCulture);
        // A format with its own time writes it through the pattern, so the extra time is added
        // only for date-only formats.
        if (!format.HasTime && time == DateTimePart.Keep && hasTime)
            s += " " + value.ToString(timePattern, CultureInfo.InvariantCulture);
        return s;
    }

    /// <summary>Convert in one step, for callers holding pasted text rather than a cell.</summary>
    public static bool TryConvert(string? text, DateOrder order, bool excelNumbers,
        DateFormatChoice format, DateTimePart time, out string result, string timePattern = "HH:mm:ss")
    {
        result = "";
        if (!TryRead(text, order, excelNumbers, out var value, out var hasTime)) return false;
        result = Write(value, format, time, hasTime, timePattern);
        return true;
    }

    /// <summary>
    /// A pattern pasted in as CUSTOM(…), or null when it is not one — it must hold
    /// a month, day or year field and be a format string that ToString accepts.
    /// An H or h in it marks the format as carrying a time.
    /// </summary>
    public static DateFormatChoice? Custom(string pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern) || !pattern.Any(c => c is 'M' or 'd' or 'y')) return null;
        // A trial date with every field distinct and a time set is formatted once so that a
        // pattern ToString rejects is caught here, not at write time.
        try { new DateTime(2024, 3, 31, 14, 5, 9).ToString(pattern, CultureInfo.InvariantCulture); }
        catch (FormatException) { return null; }
        // The pattern serves as its own label.
        return new DateFormatChoice(pattern, pattern, pattern.Contains('H') || pattern.Contains('h'));
    }
}
