namespace Studio.Formats.Chat.Phone;

/// <summary>What to keep, and how much of it, which is decided before anything is imported.</summary>
public sealed class PhoneImportOptions
{
    /// <summary>The custodian of each extraction, by name as the extraction itself has it.</summary>
    public Dictionary<string, string> Custodians { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Apps to keep, or none for all of them.</summary>
    public HashSet<string>? Apps { get; set; }

    /// <summary>People to keep, by name, or none for all of them.</summary>
    public HashSet<string>? People { get; set; }
    /// <summary>
    /// Without a kind, these bounds are not tied to a zone here.
    /// </summary>
    public DateTime? From { get; set; }
    public DateTime? To { get; set; }

    /// <summary>The zone the times are shown in. UTC unless told otherwise.</summary>
    public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;

    /// <summary>How chat is made into documents.</summary>
    public PhoneSplit Split { get; set; } = PhoneSplit.Day;

    /// <summary>The pause that ends a burst of talk, for the bursts of talk.</summary>
    public TimeSpan QuietGap { get; set; } = TimeSpan.FromHours(1);

    /// <summary>A burst that runs longer than this is cut into parts of no more than it.</summary>
    public int MaxMessages { get; set; } = 10_000;

    /// <summary>A part of chat that is kept inside a document may not exceed this, by its size on disk.</summary>
    public long MaxBytes { get; set; } = 2L << 30;

    /// <summary>How calls are made into documents.</summary>
    public PhoneCallMode CallMode { get; set; }
    /// <summary>
    /// Each of these turns one kind of record on or off; records are off unless asked for.
    /// </summary>
    public bool Calls { get; set; } = true;
    public bool Voicemail { get; set; } = true;
    public bool Emails { get; set; } = true;
    public bool Records { get; set; }

    /// <summary>The same message reported more than once is removed.</summary>
    public bool RemoveDuplicates { get; set; } = true;

    /// <summary>Files carried over with the conversations, each made a document of its own so it can be read and tagged.</summary>
    public bool AttachmentsAsDocuments { get; set; }

    /// <summary>Numbers and addresses put together by the examiner, which the extraction keeps apart but which are one person's.</summary>
    public Dictionary<string, string> Merges { get; } = [];
}
