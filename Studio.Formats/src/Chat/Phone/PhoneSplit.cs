/*
 * Four choices; the default, zero, is Hour, not Whole.
 */
namespace Studio.Formats.Chat.Phone;

public enum PhoneSplit
{
    Hour,
    Day,
    Week,
    Whole,
}
