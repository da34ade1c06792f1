using Fluent;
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
        Ribbon.Tabs.Insert(Ribbon.Tabs.FirstOrDefault(t => Equals(t.Header, "Home")) is { } home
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
}
