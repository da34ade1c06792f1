/*
 * Three choices, numbered 0 to 2; None is zero and so the default.
 */
namespace Studio.Formats.Chat;

public enum PieceCoding
{
    None,
    All,
    Layout,
}
