/*
 * Four kinds, numbered 0 to 3; Opticon is zero and so the default.
 */
namespace Studio.Formats;

public enum ImageFileKind
{
    Opticon,
    Ipro,
    Summation,
    TrialDirector,
}
