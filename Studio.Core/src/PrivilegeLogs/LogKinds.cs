namespace Studio.Core.PrivilegeLogs;

/// <summary>The shape of the log the protocol agreed.</summary>
public enum LogType { DocumentByDocument, Metadata, MetadataPlusDescription, Categorical }

/// <summary>Whether each email of a thread is its own row or the thread is one row.</summary>
public enum ThreadRule { EachEmail, OneEntryPerThread }

/// <summary>Whether attachments are logged as rows of their own or with their parent.</summary>
public enum FamilyRule { Separately, WithParent }

/// <summary>How attorneys are marked where names appear on the log.</summary>
public enum AttorneyMarking { Asterisk, Esq, None }

/// <summary>The columns a log can show, in their usual order.</summary>
public enum LogColumn
{
    ControlNumber, Bates, Date, DocType, Author, To, Cc, Bcc, Subject, Custodian, Privilege, Description, Category, Status,
}

/// <summary>Which rows an export holds: the whole log, or the rows against the last log served.</summary>
public enum LogEdition { Full, Supplemental, Amended, Cumulative, Whole = Full }

/// <summary>Whether a logged document is withheld whole or produced with redactions.</summary>
public enum EntryStatus { Withheld, Redacted }

/// <summary>The privilege claimed.</summary>
public enum PrivilegeKind { None, AttorneyClient, WorkProduct, AttorneyClientAndWorkProduct, CommonInterest, Other }

/// <summary>What a returned offline package does to one field, row or person.</summary>
public enum MergeAction { Changed, Conflict, Added, BothChanged = Conflict }

/// <summary>The kinds of problem the log checks find.</summary>
public enum CheckKind
{
    NoDescription, Boilerplate, CopiedDescription, UnfilledField, NoAttorney, OutsideDomain, FamilySplit, ThreadSplit, RedactedWithoutRedactions,
}
