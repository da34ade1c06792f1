/*
 * Three kinds, numbered 0 to 2; Images is zero and so the default.
 */
namespace Studio.Formats;

public enum FolderKind
{
    Images,
    Text,
    Natives,
}
