/*
 * Four choices, numbered 0 to 3; Keep is zero and so the default.
 */
namespace Studio.Formats;

public enum FileNaming
{
    Keep,
    DocId,
    PageId,
    Pattern,
}
