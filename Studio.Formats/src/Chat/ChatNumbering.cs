/*
 * Three choices, numbered 0 to 2; New is zero and so the default.
 */
namespace Studio.Formats.Chat;

public enum ChatNumbering
{
    New,
    FileNames,
    Continue,
}
