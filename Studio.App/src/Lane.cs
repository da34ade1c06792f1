using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace Studio.App;

/// <summary>A list view's columns built in code: each shows the text a function reads from the row.</summary>
internal static class Lane
{
    public static GridView Grid(params GridViewColumn[] columns)
    {
        var view = new GridView();
        foreach (var column in columns) view.Columns.Add(column);
        return view;
    }

    public static GridViewColumn Column(string header, double width, Func<object, string?> text) => new()
    {
        Header = header,
        Width = width,
        DisplayMemberBinding = new Binding { Converter = new TextOf(text) },
    };

    private sealed class TextOf(Func<object, string?> text) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            value is null ? "" : text(value);

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
            throw new NotSupportedException();
    }
}
