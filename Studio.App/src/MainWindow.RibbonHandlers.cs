using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Ui = Studio.App.Pages.Ui;

namespace Studio.App;

// The ribbon's and the status bar's own controls that BuildRibbon and BuildDocumentsArea wire: the ribbon's
// pinning, the viewer toggles, the column tools, the filter strip and the favourites.
public partial class MainWindow
{
    /// <summary>The ribbon opens pinned or folded as it was left.</summary>
    private void Ribbon_Loaded(object sender, RoutedEventArgs e) => Ribbon.IsMinimized = !AppSettings.Current.RibbonPinned;

    private void Ribbon_IsMinimizedChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (AppSettings.Current.RibbonPinned == !Ribbon.IsMinimized) return;
        AppSettings.Current.RibbonPinned = !Ribbon.IsMinimized;
        AppSettings.Current.Save();
    }

    private void AllPagesClose_Click(object sender, RoutedEventArgs e) => HideAllPages();

    // The three viewer toggles (ribbon panels, ribbon layout, grid bar) say the same thing.
    private void Viewer_Click(object sender, RoutedEventArgs e) => SetViewer(ViewerToggle.IsChecked == true);
    private void HomeViewer_Click(object sender, RoutedEventArgs e) => SetViewer(HomeViewerToggle.IsChecked == true);
    private void GridViewer_Click(object sender, RoutedEventArgs e) => SetViewer(GridViewerToggle.IsChecked == true);

    private void UpdateBadge_Click(object sender, RoutedEventArgs e) => ShowUpdatesPage();

    /// <summary>The favourite scripts (starred in the script library), each opening in the library.</summary>
    private void Favorites_DropDownOpened(object? sender, EventArgs e)
    {
        FavoritesButton.Items.Clear();
        var favorites = AppSettings.Current.FavoriteScripts;
        if (favorites.Count == 0)
        {
            FavoritesButton.Items.Add(new MenuItem { Header = "Star a script in the script library to keep it here.", IsEnabled = false });
            return;
        }
        // Scripts change the workspace, so in a read-only window they are there but off, as the ribbon's Scripts button is.
        foreach (var id in favorites.ToList())
        {
            var item = Ui.MenuItem(id, () => OpenScript(id), "Open it in the script library.");
            item.IsEnabled = _project is not null && !ReadOnlyMode;
            FavoritesButton.Items.Add(item);
        }
    }

    // ---- The column tools ------------------------------------------------------

    /// <summary>The grid's place of the column the column tools work on, or -1.</summary>
    private int CurrentColumnIndex() => CurrentColumn is { } info && _columns is not null ? _columns.FindIndex(c => ReferenceEquals(c.Info, info)) : -1;

    private async void ColumnSortUp_Click(object sender, RoutedEventArgs e) => await SortByColumn(CurrentColumnIndex(), false, descending: false);

    private async void ColumnSortDown_Click(object sender, RoutedEventArgs e) => await SortByColumn(CurrentColumnIndex(), false, descending: true);

    private void ColumnHide_Click(object sender, RoutedEventArgs e)
    {
        if (CurrentColumn is { } info) HideColumn(info);
    }

    /// <summary>The column tools show while a field's cell is the grid's current one, named after it.</summary>
    private void DocGrid_CurrentCellChanged(object? sender, EventArgs e)
    {
        var info = CurrentColumn;
        ColumnTools.Visibility = info is null ? Visibility.Collapsed : Visibility.Visible;
        ColumnTools.Header = info?.Name ?? "";
        RibbonActionsHub.Changed();
    }

    // ---- The filter strip --------------------------------------------------------

    /// <summary>Held rows stay where they are after an edit instead of sorting again.</summary>
    private bool HoldRows => HoldRowsCheck.IsChecked == true;

    private async void HoldRows_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null || HoldRows) return;
        HoldNote.Visibility = Visibility.Collapsed;
        await Resort(_sort, "Updating the grid…", keepSelection: true);
    }

    /// <summary>Switches the filter off (every document shows) and on again, keeping it.</summary>
    private async void FilterOn_Click(object sender, RoutedEventArgs e)
    {
        if (_project is null) return;
        _filterOff = FilterOnCheck.IsChecked != true;
        await Resort(_sort, _filterOff ? "Showing every document…" : "Filtering…", keepSelection: true);
    }

    /// <summary>The filters used before, newest first; picking one puts it back.</summary>
    private void RecentFilters_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        if (_filterHistory.Count == 0)
            menu.Items.Add(new MenuItem { Header = "There's no earlier filter yet.", IsEnabled = false });
        for (var i = _filterHistory.Count - 1; i >= 0; i--)
        {
            var at = i;
            menu.Items.Add(Ui.MenuItem(DescribeState(_filterHistory[i]), async () => await RestoreFilter(at), "Back to this filter."));
        }
        menu.IsOpen = true;
    }
}
