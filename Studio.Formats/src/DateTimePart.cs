/*
 * Two choices; Keep is zero and so the default, Drop is one.
 */
namespace Studio.Formats;

public enum DateTimePart
{
    Keep,
    Drop,
}
