/*
 * Two orders; MonthFirst is zero and so the default value.
 */
namespace Studio.Formats;

public enum DateOrder
{
    MonthFirst,
    DayFirst,
}
