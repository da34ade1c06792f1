using System.Windows;

namespace Studio.App;

/// <summary>Two documents' texts compared side by side, in a window of their own (the viewer's "Open larger").</summary>
internal sealed class TextCompareWindow : Window
{
    public TextCompareWindow(string firstName, string first, string secondName, string second)
    {
        Title = $"Compare {firstName} and {secondName}";
        Width = 1100;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        var view = new TextCompareView { Margin = new Thickness(14) };
        Content = view;
        Loaded += async (_, _) => await view.Show(firstName, first, secondName, second);
    }
}
