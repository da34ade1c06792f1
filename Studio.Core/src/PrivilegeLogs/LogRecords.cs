namespace Studio.Core.PrivilegeLogs;

/// <summary>The matter's log protocol: the log's shape, its rules, its numbering and its columns.</summary>
public sealed record LogProtocol
{
    public LogType LogType { get; init; } = LogType.DocumentByDocument;
    public ThreadRule ThreadRule { get; init; } = ThreadRule.EachEmail;
    public FamilyRule FamilyRule { get; init; } = FamilyRule.Separately;
    public AttorneyMarking AttorneyMarking { get; init; } = AttorneyMarking.Asterisk;
    public IReadOnlyList<LogColumn> Columns { get; init; } = ColumnsFor(LogType.DocumentByDocument);
    public string Caption { get; init; } = "";
    public string ProducingParty { get; init; } = "";
    public string ControlPrefix { get; init; } = "PRIV";
    public int ControlDigits { get; init; } = 5;
    public string DateFormat { get; init; } = "MM/dd/yyyy";
    public IReadOnlyList<string> ClientDomains { get; init; } = [];
    public IReadOnlyList<string> CounselDomains { get; init; } = [];

    /// <summary>The columns a log of this type shows by default.</summary>
    public static IReadOnlyList<LogColumn> ColumnsFor(LogType type) => type switch
    {
        LogType.Metadata => [LogColumn.ControlNumber, LogColumn.Bates, LogColumn.Date, LogColumn.DocType, LogColumn.Author, LogColumn.To,
            LogColumn.Cc, LogColumn.Bcc, LogColumn.Subject, LogColumn.Custodian, LogColumn.Privilege, LogColumn.Status],
        LogType.MetadataPlusDescription => [LogColumn.ControlNumber, LogColumn.Bates, LogColumn.Date, LogColumn.DocType, LogColumn.Author,
            LogColumn.To, LogColumn.Cc, LogColumn.Bcc, LogColumn.Subject, LogColumn.Privilege, LogColumn.Description, LogColumn.Status],
        LogType.Categorical => [LogColumn.Category, LogColumn.Date, LogColumn.Privilege, LogColumn.Description, LogColumn.Status],
        _ => [LogColumn.ControlNumber, LogColumn.Bates, LogColumn.Date, LogColumn.DocType, LogColumn.Author, LogColumn.To, LogColumn.Cc,
            LogColumn.Privilege, LogColumn.Description, LogColumn.Status],
    };
}

/// <summary>One row of the privilege log.</summary>
public sealed record LogEntry
{
    public long Id { get; init; }
    public string ControlNumber { get; init; } = "";
    public string Bates { get; init; } = "";
    public string Date { get; init; } = "";
    public string DocType { get; init; } = "";
    public string Author { get; init; } = "";
    public string To { get; init; } = "";
    public string Cc { get; init; } = "";
    public string Bcc { get; init; } = "";
    public string Subject { get; init; } = "";
    public string Custodian { get; init; } = "";
    public PrivilegeKind Privilege { get; init; }
    public string OtherPrivilege { get; init; } = "";
    public string Description { get; init; } = "";
    public string Topic { get; init; } = "";
    public string Category { get; init; } = "";
    public EntryStatus Status { get; init; }
    public string ClawedBack { get; init; } = "";
    /// <summary>Written by hand: a refill keeps the row's wording.</summary>
    public bool Edited { get; init; }
    public bool Withdrawn { get; init; }
    public string WithdrawnWhy { get; init; } = "";
    public string Note { get; init; } = "";
    public string FamilyKey { get; init; } = "";
    public string ThreadKey { get; init; } = "";
    /// <summary>An attachment whose description follows its parent's row.</summary>
    public bool Derived { get; init; }
    public long? ParentEntryId { get; init; }
    /// <summary>The documents (row ids) this row covers.</summary>
    public IReadOnlyList<long> DocumentIds { get; init; } = [];
    /// <summary>The document ids (control numbers of the documents) this row covers.</summary>
    public IReadOnlyList<string> DocIds { get; init; } = [];

    public string FirstDocId => DocIds.Count > 0 ? DocIds[0] : "";
}

/// <summary>A person named on the log.</summary>
public sealed record LogPerson
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Emails { get; init; } = [];
    /// <summary>Other names the person appears under.</summary>
    public IReadOnlyList<string> Aliases { get; init; } = [];
    public string Organization { get; init; } = "";
    public string Role { get; init; } = "";
    public bool IsAttorney { get; init; }
    /// <summary>A mailing list rather than a person.</summary>
    public bool IsList { get; init; }
    public string AttorneyFrom { get; init; } = "";
    public string AttorneyTo { get; init; } = "";
}

/// <summary>A description template: wording with [field] places filled from each row.</summary>
public sealed record DescriptionTemplate
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>A log recorded as served.</summary>
public sealed record ServedLog
{
    public long Id { get; init; }
    public int Number { get; init; }
    public LogEdition Kind { get; init; }
    public string ServedOn { get; init; } = "";
    public string ServedBy { get; init; } = "";
    public string Note { get; init; } = "";
    public IReadOnlyList<LogEntry> Rows { get; init; } = [];
}

/// <summary>Where the log draws its rows from: the tags, and the fields its columns are read from. Blank means not used (or found by its usual name).</summary>
public sealed record FillOptions
{
    public string PrivilegedField { get; init; } = "";
    /// <summary>Values that mean privileged; empty counts any value saying privilege, withhold or redact (but not "not").</summary>
    public IReadOnlyList<string> PrivilegedValues { get; init; } = [];
    public string RedactedField { get; init; } = "";
    public bool RedactionBoxesMeanRedacted { get; init; }
    public string PrivilegeTypeField { get; init; } = "";
    public string DescriptionField { get; init; } = "";
    public string CategoryField { get; init; } = "";
    public string ThreadField { get; init; } = "";
    public string DateField { get; init; } = "";
    public string DocTypeField { get; init; } = "";
    public string AuthorField { get; init; } = "";
    public string ToField { get; init; } = "";
    public string CcField { get; init; } = "";
    public string BccField { get; init; } = "";
    public string SubjectField { get; init; } = "";
    public string CustodianField { get; init; } = "";
}
