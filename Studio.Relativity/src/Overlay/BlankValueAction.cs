/*
 * Two choices for blank values; LeaveAlone is zero, so it is the default.
 */
namespace Studio.Relativity.Overlay;

public enum BlankValueAction
{
    LeaveAlone,
    Clear,
}
