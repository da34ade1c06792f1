/*
 * Three choices, numbered 0 to 2; FileName is zero and so the default.
 */
namespace Studio.Formats;

public enum FolderNaming
{
    FileName,
    FolderName,
    Series,
}
