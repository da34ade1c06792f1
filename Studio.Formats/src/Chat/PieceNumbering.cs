/*
 * Three choices, numbered 0 to 2; Suffix is zero and so the default.
 */
namespace Studio.Formats.Chat;

public enum PieceNumbering
{
    Suffix,
    New,
    Continue,
}
