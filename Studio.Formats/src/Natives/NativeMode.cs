/*
 * Four modes; File, not None, is zero and so the default.
 */
namespace Studio.Formats.Natives;

public enum NativeMode
{
    File,
    Html,
    None,
    Info,
}
