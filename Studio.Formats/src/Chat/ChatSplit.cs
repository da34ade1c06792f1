/*
 * Five choices, numbered 0 to 4; None is zero and so the default.
 */
namespace Studio.Formats.Chat;

public enum ChatSplit
{
    None,
    Day,
    Week,
    Month,
    Year,
}
