/*
 * Eleven roles, numbered 0 to 10; Field is zero and so the default.
 */
namespace Studio.Formats;

public enum ColumnRole
{
    Field,
    DocId,
    BegBates,
    EndBates,
    ParentDocId,
    BegAttach,
    EndAttach,
    GroupId,
    NativePath,
    TextPath,
    Skip,
}
