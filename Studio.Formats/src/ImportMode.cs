/*
 * Three modes, numbered 0 to 2; Append is zero and so the default.
 */
namespace Studio.Formats;

public enum ImportMode
{
    Append,
    Overlay,
    AppendAndOverlay,
}
