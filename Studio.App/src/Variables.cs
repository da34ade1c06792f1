namespace Studio.App;

/// <summary>The names a sheet's or stamp's [markers] use for a document's own values; any other marker reads
/// the metadata field of that name.</summary>
internal static class Variables
{
    public const string DocId = "DocID";
    public const string FileName = "File Name";
    public const string OriginalFileName = "Original File Name";
    public const string FileExtension = "File Extension";
}
