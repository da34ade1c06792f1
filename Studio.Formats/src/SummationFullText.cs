/*
 * Three choices, numbered 0 to 2; None is zero and so the default.
 */
namespace Studio.Formats;

public enum SummationFullText
{
    None,
    Document,
    Page,
}
