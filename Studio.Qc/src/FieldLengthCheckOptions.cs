/*
 * Holds the settings FieldLengthCheck reads: the default limits for text and long text fields,
 * per-field overrides, the fields to check, and whether to report longest values. For every limit,
 * 0 means the field is measured but nothing is reported as too long.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Studio.Qc;

/// <summary>Options for <see cref="FieldLengthCheck"/>.</summary>
public sealed class FieldLengthCheckOptions
{
    public FieldLengthCheckOptions()
    {
    }

    [DisplayName("Limit for text fields")]
    [Description("Values longer than this many characters in Text and Single choice fields are reported. 0 means no limit.")]
    public int TextLimit { get; set; } = 255;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Limit for long text fields")]
    [Description("Values longer than this in Long text fields are reported. 0 means no limit.")]
    public int LongTextLimit { get; set; } = 0;

    [DisplayName("List the longest value in each field")]
    public bool ReportLongestValues { get; set; } = true;

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Limits for particular fields")]
    [Description("Field name and its own limit, used instead of the limits above. 0 means no limit for that field.")]
    public Dictionary<string, int> FieldLimits { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [DisplayName("Fields to check")]
    [Description("Leave empty to check every text and choice field.")]
    public List<string> Fields { get; set; } = new();
}
