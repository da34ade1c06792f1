/*
 * Builds a vertical list with one row per storage location, placing active locations before
 * retired ones, and adds an Add button below unless the whole set is locked. Each row starts its
 * own background status read, which fills in that row's status line when it finishes. Every change
 * goes through Do, which shows a dialog for expected failures and then calls Refresh. Refresh
 * clears and rebuilds every row from StorageLocations, so rows are never patched in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

using Studio.Core.Workspaces;

namespace Studio.App;

/// <summary>
/// Shows the named places a firm keeps its workspaces, the one new workspaces go to first, and
/// the controls for adding, renaming, making default and retiring them.
/// </summary>
sealed class StorageLocationsEditor : StackPanel
{
    public StorageLocationsEditor() => Refresh();

    public void Refresh()
    {
        // Refresh runs again after every change, so without clearing, the old rows would stay and
        // the new ones would be added below them.
        Children.Clear();
        var locked = StorageLocations.Locked;
        // With no default, defaultId is null, so no row gets the Default label.
        var defaultId = StorageLocations.Default?.Id;
        // Sorting on a bool puts false first, so active locations come before retired ones, and
        // the stable sort keeps the original order within each group.
        foreach (var location in StorageLocations.All().OrderBy(l => l.Retired))
        {
            Children.Add(Row(location, location.Id == defaultId, locked));
        }

        // A locked set gets no Add button.
        if (locked)
        {
            return;
        }
        var add = new Button { Content = "Add a storage location…", Style = (Style)Application.Current.FindResource("SecondaryButton"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
        add.Click += (_, _) =>
        {
            var window = new AddStorageLocationWindow(false) { Owner = Window.GetWindow(this) };
            // ShowDialog returns a nullable bool, so only an explicit true (not false or null)
            // triggers a rebuild.
            if (window.ShowDialog() == true)
            {
                Refresh();
            }
        };
        Children.Add(add);
    }

    /// <summary>
    /// One location: its name, what's in it, the controls the firm left open. The status line
    /// fills itself in once the read has come back, since reading it off a network share can
    /// take a moment and the page shouldn't wait for it.
    /// </summary>
    UIElement Row(StorageLocation location, bool isDefault, bool locked)
    {
        var muted = ToolUi.Muted;
        var row = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(buttons, Dock.Right);
        // DockPanel fills the remaining space with its last child by default, so the buttons go in
        // first and docked right, and the text panel added later takes the rest of the width.
        row.Children.Add(buttons);

        var text = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("TextStrong") };
        name.Inlines.Add(location.Name);
        if (isDefault)
        {
            name.Inlines.Add(new Run("   Default") { FontWeight = FontWeights.Normal, Foreground = (Brush)Application.Current.FindResource("Brand") });
        }
        if (location.Retired)
        {
            name.Inlines.Add(new Run("   Retired") { FontWeight = FontWeights.Normal, Foreground = muted });
        }
        text.Children.Add(name);
        // Long paths are cut with an ellipsis, and the tooltip still shows the full path.
        text.Children.Add(new TextBlock { Text = location.Path, Foreground = muted, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = location.Path });
        var status = new TextBlock { Text = "Checking…", Foreground = muted, Margin = new Thickness(0, 2, 0, 0) };
        text.Children.Add(status);
        row.Children.Add(text);
        // This call is not awaited, so the row is returned at once showing "Checking…" and its
        // text changes later.
        FillStatusAsync(location, status);

        // For managed or locked locations the only possible control is Make default, and only when
        // the set isn't locked and the location is active and not already the default.
        if (location.Managed || locked)
        {
            buttons.Children.Add(new TextBlock { Text = "Set by your firm", Foreground = muted, VerticalAlignment = VerticalAlignment.Center });
            if (!locked && !location.Retired && !isDefault)
            {
                buttons.Children.Add(Small("Make default", () => Do(() => StorageLocations.SetDefault(location.Id))));
            }
            return row;
        }
        if (!location.Retired)
        {
            if (!isDefault)
            {
                buttons.Children.Add(Small("Make default", () => Do(() => StorageLocations.SetDefault(location.Id))));
            }
            buttons.Children.Add(Small("Rename", () =>
            {
                // The validator returns null to accept and a message to reject, so an empty name
                // is refused; a null result means the dialog was cancelled.
                var newName = IdDialog.Ask(Window.GetWindow(this), "Rename storage location", "The name shown in lists. The folder doesn't change.", location.Name, "Save", t => t.Length != 0 ? null : "Give it a name.", false);
                if (newName is not null)
                {
                    Do(() => StorageLocations.Rename(location.Id, newName));
                }
            }));
            buttons.Children.Add(Small("Retire", () =>
            {
                var reply = IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question, $"Retire {location.Name}?", "New workspaces can't go there any more. Workspaces already there stay where they are and keep working, and you can move them to another location.", "Retire", null, "Cancel");
                if (reply == IdDialogChoice.Primary)
                {
                    Do(() => StorageLocations.Retire(location.Id));
                }
            }));
        }
        else
        {
            // Reusing a retired location calls Add with the same name and path.
            buttons.Children.Add(Small("Use again", () => Do(() => StorageLocations.Add(location.Name, location.Path))));
        }
        return row;
    }

    /// <summary>
    /// Whether one place can be reached, its free space and how many workspaces it holds, read
    /// off the interface thread and quietly: a location that can't be reached right now says so
    /// rather than waiting.
    /// </summary>
    static async Task FillStatusAsync(StorageLocation location, TextBlock status)
    {
        // Status runs on the thread pool, and the await resumes on the calling interface thread,
        // which lets the lines below set the TextBlock.
        var reading = await Task.Run(() => StorageLocations.Status(location));
        if (!reading.Online)
        {
            status.Text = "Offline: it can't be reached right now";
            status.Foreground = (Brush)Application.Current.FindResource("Danger");
            return;
        }
        var pieces = new System.Collections.Generic.List<string>();
        // When FreeBytes is null, the free-space part is left out and only the count shows.
        if (reading.FreeBytes is { } free)
        {
            pieces.Add($"{Size(free)} free");
        }
        // N0 adds group separators, so 1234 shows as "1,234 workspaces" in an English culture.
        pieces.Add(reading.Workspaces == 1 ? "1 workspace" : $"{reading.Workspaces:N0} workspaces");
        status.Text = string.Join("  ·  ", pieces);
    }

    /// <summary>
    /// Only these four exception types are caught; any other exception skips the Refresh below and
    /// propagates.
    /// </summary>
    void Do(System.Action change)
    {
        try
        {
            change();
        }
        catch (Exception exc) when (exc is System.IO.IOException or InvalidOperationException or UnauthorizedAccessException or ArgumentException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "That didn't change", exc.Message, "OK");
        }
        // The rebuild runs after both success and a handled failure, so the rows reflect what
        // StorageLocations now reports.
        Refresh();
    }

    static Button Small(string text, System.Action click)
    {
        var button = new Button { Content = text, Style = (Style)Application.Current.FindResource("SecondaryButton"), Margin = new Thickness(8, 0, 0, 0) };
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The cutoffs are powers of two: 1,649,267,441,664 bytes shows as "1.5 TB", 5,368,709,120
    /// shows as "5 GB", and 524,288,000 shows as "500 MB".
    /// </summary>
    public static string Size(long bytes) =>
        bytes >= 1L << 40 ? $"{bytes / (double)(1L << 40):N1} TB"
        : bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):N0} GB"
        : $"{bytes / (double)(1L << 20):N0} MB";
}
