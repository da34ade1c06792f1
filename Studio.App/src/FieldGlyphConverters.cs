using Studio.Core.Model;
using System.Globalization;
using System.Windows.Data;

namespace Studio.App;

/// WPF converters for database-field presentation - a glyph and a word for each
/// field type.

/// The glyph for a database field's kind.
public sealed class FieldKindGlyph : IValueConverter
{
    /// <summary>
    /// Any value that is not a FieldType, null included, gets the same text glyph as Text and
    /// unlisted kinds, so a binding never shows a blank icon. Number and Decimal share one glyph,
    /// as do Date and DateTime.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture) => value is FieldType kind ? kind switch
        {
            FieldType.WholeDocument => "\uE721",    // Search
            FieldType.LongText => "\uE7C3",         // Rich Text
            FieldType.YesNo => "\uE73E",            // CheckMark
            FieldType.Integer or FieldType.Decimal => "\uE8EF",  // Numbers
            FieldType.Date or FieldType.DateTime => "\uE787",   // Calendar
            FieldType.Time => "\uE823",             // Clock
            FieldType.Choice => "\uE8FD",           // RadioBtnOn
            FieldType.MultiValue => "\uE762",          // CheckList
            _ => "\uE8D2"                           // Text and anything else
        } : "\uE8D2";

    /// <summary>
    /// One-way only: bindings using this must be OneWay, since converting back always throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}

/// The word for a database field's kind.
public sealed class FieldKindText : IValueConverter
{
    /// <summary>
    /// Non-FieldType values, null included, fall back to "Text", matching the glyph converter's
    /// fallback so icon and label agree.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter,
        CultureInfo culture) => value is FieldType kind ? kind switch
        {
            FieldType.Text => "Text",
            FieldType.WholeDocument => "Words in the documents",
            FieldType.LongText => "Long text",
            FieldType.YesNo => "Yes / no",
            FieldType.Integer => "Number",
            FieldType.Decimal => "Decimal",
            FieldType.Date => "Date",
            FieldType.DateTime => "Date and time",
            FieldType.Time => "Time",
            FieldType.Choice => "Choice",
            FieldType.MultiValue => "Choices",
            _ => "Text"
        } : "Text";

    public object ConvertBack(object value, Type targetType, object parameter,
        CultureInfo culture) => throw new NotSupportedException();
}
