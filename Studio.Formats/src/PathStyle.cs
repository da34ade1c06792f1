/*
 * Two styles; Relative is zero and so the default value.
 */
namespace Studio.Formats;

public enum PathStyle
{
    Relative,
    Full,
}
