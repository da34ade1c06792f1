namespace Studio.Processing;

/// <summary>
/// How attachments are numbered; no use of it is shown here.
/// </summary>
public enum AttachmentNumbering
{
    NextNumber,
    ParentSuffix
}

public enum DedupeScope
{
    /// <summary>No duplicate removal — every item goes through.</summary>
    None,
    /// <summary>Remove duplicates across all custodians.</summary>
    Global,
    /// <summary>Remove duplicates within a custodian.</summary>
    Custodian
}

/// <summary>What an item ended up being.</summary>
public enum Outcome
{
    /// <summary>Not decided yet.</summary>
    Pending,
    /// <summary>
    /// A finished item that stayed whole rather than being opened into children.
    /// </summary>
    Document,
    /// <summary>Opened into children.</summary>
    Container,
    /// <summary>
    /// Duplicate, Nist and Filtered mark items set aside rather than kept as documents.
    /// </summary>
    Duplicate,
    Nist,
    Filtered,
    /// <summary>
    /// Processing of the item failed.
    /// </summary>
    Error
}

/// <summary>What kind of file an item is.</summary>
public enum FileRole
{
    /// <summary>
    /// Any file that is not a message, mailbox or archive.
    /// </summary>
    File,
    /// <summary>A single message, EML or MSG.</summary>
    Email,
    /// <summary>PST, OST, MBOX — holds messages.</summary>
    Mailbox,
    Archive
}
