/*
 * Names the three exhibit numbering choices, each with a readable label in its Description
 * attribute.
 */
using System.ComponentModel;

namespace Studio.Imaging;

/// <summary>How exhibits are numbered.</summary>
public enum ExhibitNumbering
{
    [Description("Numbers (1, 2, 3 …)")] Numbers,
    [Description("Letters (A, B, C …)")] Letters,
    [Description("Read from a field")] FromField,
}
