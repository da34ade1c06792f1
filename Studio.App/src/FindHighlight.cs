using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// A grid cell's background from the colour rules of its column (the converter parameter is the column's
/// header): the first rule the cell's text passes gives the colour; with none, the cell keeps its own.
/// </summary>
public sealed class FindHighlight : IValueConverter
{
    public static FindHighlight Instance { get; } = new();

    /// <summary>The rules of each column, by header (case ignored), in the order they are tried.</summary>
    public static Dictionary<string, List<ColorRule>> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The values more than one document holds, by header, for the repeated-value rules.</summary>
    public static Dictionary<string, IReadOnlySet<string>> Duplicates { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (parameter is not string header || !Rules.TryGetValue(header, out var rules)) return DependencyProperty.UnsetValue;
        var repeated = Duplicates.GetValueOrDefault(header);
        if (rules.FirstOrDefault(r => r.Matches(value as string, repeated)) is not { } rule) return DependencyProperty.UnsetValue;
        try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(rule.Color)); }
        catch (FormatException) { return DependencyProperty.UnsetValue; }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
