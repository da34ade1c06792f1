namespace Studio.Formats.Chat;

/// <summary>The settings a chat source needs in order to come in correctly. The Source is what
/// the person picked.</summary>
public sealed class ChatImportSettings
{
    public required string Source { get; set; }
    public ChatSourceKind Kind { get; set; }
    public ChatNumberPlan Numbers { get; set; } = ChatNumberPlan.Default;
    /// <summary>
    /// Message times are read in UTC unless a zone is set.
    /// </summary>
    public TimeZoneInfo TimeZone { get; set; } = TimeZoneInfo.Utc;
    public string? AttachmentFolder { get; set; }
    public ChatTimeSplit Split { get; set; }
}

/// <summary>What the import made. DocIds are the documents written, summary is the one line
/// shown afterwards.</summary>
public sealed class ChatImportResult
{
    public List<string> DocIds { get; } = [];
    /// <summary>
    /// Summary uses the singular only at exactly 1, so 0 reads "0 conversations".
    /// </summary>
    public int Conversations { get; internal set; }
    public long Messages { get; internal set; }
    public int People { get; internal set; }
    public long Attachments { get; internal set; }
    public List<string> Notes { get; } = [];

    /// <summary>Brought in {conversations:N0} conversations with {messages:N0} messages from
    /// {people:N0} people.</summary>
    public string Summary =>
        $"Brought in {Conversations:N0} conversation{(Conversations == 1 ? "" : "s")} with "
        + $"{Messages:N0} message{(Messages == 1 ? "" : "s")} from {People:N0} "
        + $"{(People == 1 ? "person" : "people")}.";
}

/// <summary>A numbering pattern - a prefix, the next number and how many digits wide - with the
/// last number already in use as the example.</summary>
public sealed record ChatNextNumber(string Prefix, long Next, int Digits, string Last)
{
    /// <summary>
    /// Pads Next with leading zeros to Digits width using the invariant culture, so the digits do
    /// not change with the user's culture. Prefix "C-", Next 7, Digits 4 gives "C-0007". A number
    /// wider than Digits is written in full, never cut.
    /// </summary>
    public string First => Prefix + Next.ToString("D" + Digits, System.Globalization.CultureInfo.InvariantCulture);
}
