/*
 * Two choices; Double is zero and so the default value.
 */
namespace Studio.Formats;

public enum QuoteInValue
{
    Double,
    Remove,
}
