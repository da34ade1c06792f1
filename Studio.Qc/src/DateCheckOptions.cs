/*
 * Holds the settings for the date check: the earliest and latest dates to accept, how to read day
 * and month order in text, and which text fields to read as dates. Each option carries a display
 * name and description for the settings editor.
 */
using System.ComponentModel;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Formats;

namespace Studio.Qc;

/// <summary>Options for <see cref="DateCheck"/>.</summary>
public sealed class DateCheckOptions
{
    [DisplayName("Earliest expected date")]
    [Description("Dates before this are reported.")]
    public DateOnly Earliest { get; set; } = new(1980, 1, 1);

    /// <summary>
    /// Nullable so that an unset bound can be told apart from any real date.
    /// </summary>
    [DisplayName("Latest expected date")]
    [Description("Dates after this are reported. Leave empty to use today, so dates in the future are reported.")]
    public DateOnly? Latest { get; set; }

    [DisplayName("Date order")]
    [Description("How to read dates like 03/04/2021 in text fields: month first (US) or day first.")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public DateOrder DateOrder { get; set; }

    [DisplayName("Check text fields that hold dates")]
    [Description("Also check text fields whose name contains “date” (or the fields listed below) for values that aren't real dates.")]
    public bool CheckTextFields { get; set; } = true;

    [DisplayName("Text fields to check")]
    [Description("Text fields to read as dates. Leave empty to use every text field whose name contains “date”.")]
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    public List<string> TextFields { get; set; } = new();
}
