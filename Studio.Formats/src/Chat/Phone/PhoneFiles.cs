using Studio.Core.Chat;
using Studio.Formats;
namespace Studio.Formats.Chat.Phone;

/// <summary>An attachment a conversation names but the extraction does not hold.</summary>
public sealed record PhoneMissing(string Kind, string Name, string Conversation);

/// <summary>
/// What was found inside a lot of extracted-phone material, and where it came from.
/// </summary>
public sealed class PhoneExtraction
{
    /// <summary>
    /// The fixed id that stands for the owner, apart from the numbers in OwnerIds.
    /// </summary>
    public const string OwnerId = "phone-owner";

    /// <summary>What was read, by name.</summary>
    public required string Source { get; init; }

    public string Format { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public string Device { get; set; } = "";
    public string OwnerName { get; set; } = "";

    /// <summary>The owner's own numbers and addresses.</summary>
    public List<string> OwnerIds { get; } = [];

    /// <summary>The custodian proposed for this extraction.</summary>
    public string SuggestedCustodian { get; set; } = "";

    /// <summary>The time zone the report gives its times, where it says.</summary>
    public string? ReportTimeZone { get; set; }

    public ChatSet Chat { get; } = new();
    public List<PhoneCall> Calls { get; } = [];
    public List<PhoneVoicemail> Voicemails { get; } = [];
    public List<PhoneEmail> Emails { get; } = [];
    public List<PhoneTable> Tables { get; } = [];
    public List<PhoneMissing> Missing { get; } = [];
    /// <summary>
    /// Compared by exact case, unlike the counted dictionaries below, which ignore case.
    /// </summary>
    public HashSet<string> AutoNamed { get; } = new(StringComparer.Ordinal);

    public int Links { get; set; }

    /// <summary>What the tool did not read, each counted.</summary>
    public SortedDictionary<string, int> NotUsed { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Fields the tool does not know, each counted.</summary>
    public SortedDictionary<string, int> UnknownFields { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The applications chat and mail came from, with how many of each.</summary>
    public IReadOnlyList<(string App, int Count)> Apps()
        => Chat.Events.GroupBy(PhoneText.AppOf).Select(g => (g.Key, g.Count())).OrderByDescending(x => x.Item2).ToList();

    /// <summary>The first and last of what this material holds.</summary>
    public (DateTimeOffset? First, DateTimeOffset? Last) Range()
    {
        // Mail is not counted here, so a lot holding only mail has no range.
        var times = Chat.Events.Select(e => e.Timestamp).Concat(Calls.Select(c => c.Time))
            .Concat(Voicemails.Select(v => v.Time)).OfType<DateTimeOffset>().ToList();
        // An empty material gives (null, null) rather than throwing from Min and Max; events,
        // calls or voicemail with no time are dropped by OfType, so they never set the range.
        return times.Count == 0 ? default : (times.Min(), times.Max());
    }
}
