using Fluent;
using Button = System.Windows.Controls.Button;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;
using Studio.Formats;
using Studio.Imaging;
using Studio.Natives;

namespace Studio.App;

public partial class MainWindow
{
    // ---- Review controls ----------------------------------------------------

    private static void InstallWordSearch()
    {
        WordSearchHook.Install();
    }

    private void MarkWordHits(string words)
    {
        Viewer.ShowSearchHits(words);
    }

    /// <summary>
    /// Add the review tab and the search bar. Called once the ribbon is up,
    /// since the tab is added to the existing ribbon rather than replacing it.
    /// </summary>
    private void SetUpReview()
    {
        InstallWordSearch();
        SetUpSearchBar();
        // When another workspace is opened, the search bar starts over.
        DependencyPropertyDescriptor.FromProperty(TitleProperty, typeof(Window)).AddValueChanged(this, (_, _) =>
        {
            if (ReferenceEquals(_barProject, _project)) return;
            _barProject = _project;
            ResetSearchBar();
        });
        // Just after Home, where a viewer's tools belong.
        Ribbon.Tabs.Insert(Ribbon.Tabs.OfType<RibbonTabItem>().FirstOrDefault(t => Equals(t.Header, "Home")) is { } home
            ? Ribbon.Tabs.IndexOf(home) + 1 : 0, ReviewTab());
        DocGrid.SelectionChanged += (_, _) => UpdateCoding();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.F9 && _project is not null)
            {
                // F9 toggles the coding panel, and only while a workspace is open.
                SetCoding(!(_coding is { Visibility: Visibility.Visible }));
                e.Handled = true;
            }
        };
    }

    /// <summary>The search bar above the document list: a saved search to search within, the words, and Search.</summary>
    private void SetUpSearchBar()
    {
        _barGo = new Button { Content = "Search", MinWidth = 70, Margin = new Thickness(6, 0, 0, 0), ToolTip = "Find the documents whose text matches the words." };
        _barGo.Click += async (_, _) => await SearchFromBar();
        _barTerms.KeyDown += async (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await SearchFromBar();
        };
        _barTerms.DropDownOpened += (_, _) => FillBarRecent();
        _barScope.DropDownOpened += (_, _) => FillBarScopes();
        _barScope.Margin = new Thickness(0, 0, 6, 0);
        _barProblem.Margin = new Thickness(8, 0, 0, 0);
        _barProblem.VerticalAlignment = VerticalAlignment.Center;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 6) };
        row.Children.Add(new TextBlock { Text = "Search in", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
        row.Children.Add(_barScope);
        row.Children.Add(_barTerms);
        row.Children.Add(_barGo);
        row.Children.Add(_barProblem);
        DockPanel.SetDock(row, Dock.Top);
        DocumentsArea.Children.Insert(0, row);
        ResetSearchBar();
    }

    /// <summary>The bar as a newly opened workspace finds it: no words, its own recent searches and saved searches.</summary>
    private void ResetSearchBar()
    {
        _barTerms.Text = "";
        HideBarProblem();
        UpgradeRecentSearches();
        FillBarRecent();
        FillBarScopes();
    }

    /// <summary>Runs what the search bar holds.</summary>
    private async void RunSearchBar() => await SearchFromBar();

    // ---- the review bar -----------------------------------------------------

    /// <summary>The documents stepped from in review, so Back can return to them.</summary>
    private readonly List<int> _reviewSteps = [];
    private int _reviewAt = -1;
    private bool _reviewStepping;

    /// <summary>The bar over the review: Back, where in the list the document is, and the viewer and coding switches.</summary>
    private void BuildReviewBar()
    {
        if (_reviewBar is not null) return;
        _reviewBackButton = new Button { Content = "\u2190 Back", Margin = new Thickness(0, 0, 8, 0), ToolTip = "The document shown before this one." };
        _reviewBackButton.Click += (_, _) => ReviewBack();
        var previous = new Button { Content = "Previous", Margin = new Thickness(0, 0, 4, 0), ToolTip = "The previous document (Alt+Page Up)." };
        previous.Click += (_, _) => GoTo(Math.Max(0, DocGrid.SelectedIndex - 1));
        var next = new Button { Content = "Next", Margin = new Thickness(0, 0, 8, 0), ToolTip = "The next document (Alt+Page Down)." };
        next.Click += (_, _) => GoTo(DocGrid.SelectedIndex + 1);
        _reviewIndexBox = new TextBox { Width = 60, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Type a number and press Enter to go to that document." };
        _reviewIndexBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (int.TryParse(_reviewIndexBox.Text, out var n)) GoTo(n - 1);
            else UpdateReviewBar();
        };
        _reviewCountText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 12, 0) };
        _reviewDocText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        _reviewViewerButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        _reviewViewerButton.Click += (_, _) => SetViewer(!(ViewerColumn.ActualWidth > 0));
        _reviewCodingButton = new Button { Margin = new Thickness(8, 0, 0, 0) };
        _reviewCodingButton.Click += (_, _) => SetCoding(!(_coding is { Visibility: Visibility.Visible }));
        var close = new Button { Content = "Close review", Margin = new Thickness(8, 0, 0, 0), ToolTip = "Go back to the document list (Esc)." };
        close.Click += (_, _) => ExitReview();
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        right.Children.Add(_reviewViewerButton);
        right.Children.Add(_reviewCodingButton);
        right.Children.Add(close);
        var row = new DockPanel { Margin = new Thickness(10, 6, 10, 6), LastChildFill = false };
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        foreach (UIElement e in new UIElement[] { _reviewBackButton, previous, next, _reviewIndexBox, _reviewCountText, _reviewDocText })
            row.Children.Add(e);
        _reviewBar = new Border { Child = row, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1) };
        UpdateReviewToggles();
    }

    /// <summary>Follows the list's selection while reviewing: each step is remembered for Back.</summary>
    private void HookReview()
    {
        if (_reviewHooked) return;
        _reviewHooked = true;
        DocGrid.SelectionChanged += (_, _) =>
        {
            if (!_reviewMode) return;
            if (!_reviewStepping && _reviewAt >= 0 && _reviewAt != DocGrid.SelectedIndex)
            {
                _reviewSteps.Add(_reviewAt);
                if (_reviewSteps.Count > 50) _reviewSteps.RemoveAt(0);
            }
            _reviewAt = DocGrid.SelectedIndex;
            UpdateReviewBar();
        };
    }

    /// <summary>Back in review: the document shown before this one.</summary>
    private void ReviewBack()
    {
        if (_reviewSteps.Count == 0) return;
        var index = _reviewSteps[^1];
        _reviewSteps.RemoveAt(_reviewSteps.Count - 1);
        _reviewStepping = true;
        try { GoTo(index); }
        finally { _reviewStepping = false; }
    }

    /// <summary>Where the review stands: the document's place in the list, its id and whether Back can go anywhere.</summary>
    private void UpdateReviewBar()
    {
        if (_reviewBar is null) return;
        _reviewAt = DocGrid.SelectedIndex;
        _reviewIndexBox.Text = _reviewAt >= 0 ? (_reviewAt + 1).ToString("N0") : "";
        _reviewCountText.Text = "of " + (_rows?.Count ?? 0).ToString("N0");
        _reviewDocText.Text = (DocGrid.SelectedItem as RowView)?.Row.DocId ?? "";
        _reviewBackButton.IsEnabled = _reviewSteps.Count > 0;
        UpdateReviewToggles();
    }

    /// <summary>The viewer and coding switches on the review bar say what a click does now.</summary>
    private void UpdateReviewToggles()
    {
        if (_reviewViewerButton is null || _reviewCodingButton is null) return;
        _reviewViewerButton.Content = ViewerColumn.ActualWidth > 0 || !_reviewAttached ? "Hide viewer" : "Show viewer";
        _reviewCodingButton.Content = _coding is { Visibility: Visibility.Visible } ? "Hide coding" : "Show coding";
    }
}
