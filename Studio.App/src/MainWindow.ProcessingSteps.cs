using Microsoft.Win32;

namespace Studio.App;

using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;

public partial class MainWindow
{
    /// <summary>
    /// The four processing steps, in order, each with the line it shows.
    /// </summary>
    internal static readonly (string Title, string Help)[] ProcessingSteps =
    [
        ("Inventory", "List the files"),
        ("Discover", "Open and read"),
        ("Publish", "Save documents"),
        ("Report", "Write the report")
    ];

    /// <summary>
    /// The productions still running this session, keyed by the record's Id.
    /// </summary>
    private static readonly Dictionary<string, RunningProduction> Producing = new(StringComparer.OrdinalIgnoreCase);
}
