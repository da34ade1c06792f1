using System.Windows.Media;

namespace Studio.App;

/// <summary>
/// The application's name and the face its code-built windows use; the brushes, styles, icon font and wordmark
/// they look up by key are in App.xaml.
/// </summary>
public partial class App
{
    public const string Name = "Valvarex";

    public static readonly FontFamily UiFont = new("Segoe UI");
}
