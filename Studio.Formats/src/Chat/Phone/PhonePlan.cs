using System.Globalization;
using Studio.Core.Chat;
using Studio.Formats;
namespace Studio.Formats.Chat.Phone;

/// <summary>
/// Everything to be imported, decided before it is written, with what was read and kept counted.
/// </summary>
public sealed class PhonePlan
{
    public ChatSet Chat { get; } = new();
    public List<PhoneDocument> Documents { get; } = [];
    public List<PhoneMissing> Missing { get; } = [];

    /// <summary>The choices made, which decided what each document holds.</summary>
    public required PhoneImportOptions Options { get; init; }

    /// <summary>What was read across the extractions.</summary>
    public int MessagesRead { get; internal set; }

    /// <summary>What is left to import.</summary>
    public int MessagesKept { get; internal set; }

    /// <summary>What was left out only because a choice made here meant it.</summary>
    public int LeftOutByChoice { get; internal set; }

    /// <summary>Reported more than once by one extraction.</summary>
    public int DuplicatesWithinPhone { get; internal set; }

    /// <summary>Reported more than once by two phones of a case, where the same conversation is in both extractions.</summary>
    public int DuplicatesAcrossPhones { get; internal set; }

    public void SaveExcel(string path)
    {
        var zone = Options.TimeZone;
        // Every time in the sheets is shown in the chosen zone, and a missing time is left blank
        // rather than written as a date.
        string t(DateTimeOffset? v) => v is { } x ? TimeZoneInfo.ConvertTime(x, zone)
            .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";

        // The row number starts at one and follows the order of Documents, so any sort must be
        // done before saving.
        var docs = Documents.Select((d, i) => (IReadOnlyList<string>)[(i + 1).ToString(CultureInfo.InvariantCulture), d.KindName, d.Custodian, d.Title, d.App,
            d.People, t(d.First), t(d.Last), d.Messages.ToString(CultureInfo.InvariantCulture), d.Attachments.ToString(CultureInfo.InvariantCulture),
            d.Deleted.ToString(CultureInfo.InvariantCulture), d.Collection]);
        // Counts use N0 with the invariant culture, so 12345 is always written "12,345" whatever
        // the machine's own settings are.
        List<IReadOnlyList<string>> sum =
        [
            ["Documents", Documents.Count.ToString("N0", CultureInfo.InvariantCulture)],
            ["Messages read", MessagesRead.ToString("N0", CultureInfo.InvariantCulture)],
            ["Messages kept", MessagesKept.ToString("N0", CultureInfo.InvariantCulture)],
            ["Left out by the choices made", LeftOutByChoice.ToString("N0", CultureInfo.InvariantCulture)],
            ["Duplicates removed within a phone", DuplicatesWithinPhone.ToString("N0", CultureInfo.InvariantCulture)],
            ["Duplicates removed across phones", DuplicatesAcrossPhones.ToString("N0", CultureInfo.InvariantCulture)],
            ["Attachments not in the extraction", Missing.Count.ToString("N0", CultureInfo.InvariantCulture)],
            ["Times shown in", zone.DisplayName],
        ];
        // The three sheets are written together; the column names must stay in step with the order
        // of the row values above.
        SimpleXlsx.Write(path,
            new SimpleXlsx.Sheet("Documents", ["#", "Kind", "Custodian", "Title", "App", "People", "First", "Last", "Messages", "Attachments", "Deleted", "Conversation ID"], docs),
            new SimpleXlsx.Sheet("Summary", ["Item", "Count"], sum),
            new SimpleXlsx.Sheet("Missing attachments", ["Kind", "File name", "Conversation"],
                Missing.Select(m => (IReadOnlyList<string>)[m.Kind, m.Name, m.Conversation])));
    }
}
