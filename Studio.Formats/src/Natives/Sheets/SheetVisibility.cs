/*
 * Three levels, numbered 0 to 2; Visible is zero and so the default.
 */
namespace Studio.Formats.Natives.Sheets;

public enum SheetVisibility
{
    Visible,
    Hidden,
    VeryHidden,
}
