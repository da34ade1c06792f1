/*
 * Flag bits; All is 7, File, Document and Email together, so it sets every defined bit.
 */
namespace Studio.Formats.Metadata;

[Flags]
public enum MetadataGroups
{
    None = 0,
    File = 1,
    Document = 2,
    Email = 4,
    All = 7,
}
