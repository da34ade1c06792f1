/*
 * Hours4 through Hours24 hold ordinals 1 to 4, not hour counts; None is zero.
 */
namespace Studio.Formats.Chat;

public enum ChatTimeSplit
{
    None,
    Hours4,
    Hours8,
    Hours12,
    Hours24,
    Week,
}
