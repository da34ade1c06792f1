/*
 * Builds a settings page that shows the app updater's state and lets the user check for, download,
 * skip or install updates and opt into early versions. Refresh rebuilds two cards from the shared
 * updater, the update policy and the saved settings. The page redraws whenever the updater raises
 * Changed, but only while it is loaded. Button handlers change the settings or start updater work
 * and then redraw or refresh the main window's update badges.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core;

namespace Studio.App;

/// <summary>Updates preferences and status.</summary>
sealed class UpdatesPage : FilePage
{
    /// <summary>
    /// Status card. Its first child is kept as the title and everything after it is rebuilt on each
    /// refresh.
    /// </summary>
    readonly StackPanel _status;
    /// <summary>
    /// Options card, rebuilt the same way below its heading.
    /// </summary>
    readonly StackPanel _options;
    readonly AppUpdater _updater = AppUpdater.Current;

    public UpdatesPage()
        : base("Updates")
    {
        _status = Card("");
        _options = Card("Options");

        // The page subscribes on load and unsubscribes on unload, so a page that is no longer
        // shown stops redrawing. It refreshes on load to catch changes made while it was unloaded.
        Loaded += (_, _) =>
        {
            _updater.Changed += Refresh;
            Refresh();
        };
        Unloaded += (_, _) => _updater.Changed -= Refresh;
        // Fills the cards right away, so the page has content before it is first loaded.
        Refresh();
    }

    /// <summary>
    /// Null when there is no application or its main window is not a MainWindow, so every call
    /// through it is skipped in that case.
    /// </summary>
    static MainWindow? Main => Application.Current?.MainWindow as MainWindow;

    #region Refresh

    /// <summary>
    /// Clears the dynamic rows, then takes one of three branches: no feed under the policy, nothing
    /// to offer, or an update in some state. Shared rows are added afterwards.
    /// </summary>
    void Refresh()
    {
        var policy = AppUpdater.Policy;
        var settings = AppSettings.Current;
        var version = AppUpdater.CurrentVersion.ToString(3);

        // The cast assumes the card's first child is a TextBlock.
        var title = (TextBlock)_status.Children[0];
        _status.Children.RemoveRange(1, _status.Children.Count - 1);

        var actions = new WrapPanel();
        var update = _updater.Available;

        // A null feed means updates are turned off by policy, so no check button is offered.
        if (policy.FeedFor(settings.UpdateFeed) is null)
        {
            title.Text = "Updates are managed by your IT team";
            Add(Text($"You have {App.Name} {version}. Your IT team has turned off update checks on this computer and installs new versions for you."));
        }
        else if (update is null || _updater.State == UpdateState.None)
        {
            title.Text = _updater.Checking ? "Checking for updates…" : $"{App.Name} is up to date";
            Add(Text($"You have version {version}."));

            // Any non-empty result other than the up-to-date message is shown as a problem, but
            // not while a check is running.
            if (!_updater.Checking && _updater.LastResult.Length > 0 && _updater.LastResult != "You have the newest version.")
            {
                AddProblem(_updater.LastResult, _updater.ProblemDetails);
            }

            // The returned task is discarded so the click handler does not wait on the check.
            actions.Children.Add(Action("Check for updates", () => { _ = CheckAsync(); }, primary: true));
        }
        else
        {
            var newVersion = update.Version.ToString(3);
            title.Text = _updater.State switch
            {
                UpdateState.Downloading => $"Downloading {App.Name} {newVersion}…",
                UpdateState.Ready => $"{App.Name} {newVersion} is ready to install",
                _ => $"{App.Name} {newVersion} is available",
            };

            if (_updater.State == UpdateState.Downloading)
            {
                var progress = new ProgressBar
                {
                    Value = _updater.Progress * 100,
                    Height = 8,
                    Margin = new Thickness(0, 12, 0, 0),
                    MaxWidth = 520,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Width = 520,
                };
                Add(progress);
                Add(Text($"{_updater.Progress:P0}. You can keep working while it downloads. {App.Name} restarts to install it when the download is done."));
            }
            else if (_updater.State == UpdateState.Ready)
            {
                Add(Text("It has been downloaded and checked. It installs when you close Begdocs, and then Begdocs opens again."));
                actions.Children.Add(Action("Restart now", () => Main?.RestartToUpdate(), primary: true));
            }
            else
            {
                var early = update.Channel == "early" ? " This is an early version." : "";
                Add(Text($"You have version {version}.{early}"));

                // Failed is handled here, with the Available-style branch, so the user can retry.
                if (_updater.State == UpdateState.Failed && _updater.Problem is { } problem)
                {
                    AddProblem(problem, _updater.ProblemDetails);
                }

                actions.Children.Add(Action(_updater.State == UpdateState.Failed ? "Try again" : "Download and restart", () => Main?.DownloadAndRestartAsync(), primary: true));

                // The stored skipped version uses the full version string, not the three-part one
                // that is displayed. The skip button is hidden once this exact version has been
                // skipped.
                if (settings.SkippedUpdate != update.Version.ToString())
                {
                    actions.Children.Add(Action("Skip this version", () =>
                    {
                        settings.SkippedUpdate = update.Version.ToString();
                        settings.Save();
                        // Refreshes the badges on the main window as well, since skipping changes
                        // what they should show.
                        Main?.RefreshUpdateBadges();
                        Refresh();
                    }));
                }
            }

            if (update.Notes.Length > 0)
            {
                Add(new TextBlock { Text = "What's new", FontWeight = FontWeights.SemiBold, Foreground = Strong, Margin = new Thickness(0, 14, 0, 0) });
                Add(Text(update.Notes));
            }

            if (_updater.State == UpdateState.Available || _updater.State == UpdateState.Failed)
            {
                Add(Text("The download runs in the background, so you can keep working. The update installs when Begdocs closes, and then Begdocs opens again."));
            }

            // No check is offered mid-download.
            if (_updater.State != UpdateState.Downloading)
            {
                actions.Children.Add(Action("Check for updates", () => { _ = CheckAsync(); }));
            }
        }

        if (actions.Children.Count > 0)
        {
            Add(actions);
        }

        // The last check time is shown only when a feed exists. It reads as today, yesterday, or
        // else the month name and day.
        if (settings.LastUpdateCheck is { } last && policy.FeedFor(settings.UpdateFeed) is not null)
        {
            var when = last.Date == DateTime.Today ? "today" : last.Date == DateTime.Today.AddDays(-1) ? "yesterday" : last.ToString("MMMM d");
            Add(Text($"Last checked {when} at {last:t}."));
        }

        _options.Children.RemoveRange(1, _options.Children.Count - 1);

        var earlyBox = new CheckBox
        {
            Content = "Get early versions",
            IsChecked = policy.EarlyFor(settings.EarlyVersions),
            Margin = new Thickness(0, 10, 0, 0),
            IsEnabled = policy.AllowEarlyVersions != false && policy.FeedFor(settings.UpdateFeed) is not null,
        };
        earlyBox.Click += (_, _) =>
        {
            settings.EarlyVersions = earlyBox.IsChecked == true;
            settings.Save();
            // Saves the choice and then checks again right away, so the offered update matches the
            // chosen channel.
            _ = CheckAsync();
        };
        _options.Children.Add(earlyBox);
        _options.Children.Add(Text("Early versions bring new features sooner, but may have more rough edges." +
            (policy.AllowEarlyVersions == false ? " Your IT team has turned them off on this computer." : "")));

        if (policy.FeedLocked && policy.FeedFor(settings.UpdateFeed) is { } url)
        {
            _options.Children.Add(Text("Your IT team sets where updates come from: " + url));
        }
    }

    /// <summary>
    /// Refreshes the badges once the check has finished.
    /// </summary>
    async Task CheckAsync()
    {
        await _updater.CheckAsync();
        Main?.RefreshUpdateBadges();
    }

    #endregion

    void AddProblem(string message, string details)
    {
        Add(new TextBlock
        {
            Text = message,
            Foreground = (Brush)Application.Current.FindResource("Danger"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        // Details that are empty or only whitespace get no expander. The read-only TextBox lets
        // the user select and copy the text.
        if (!string.IsNullOrWhiteSpace(details))
        {
            var expander = new Expander
            {
                Header = "Technical details",
                Margin = new Thickness(0, 6, 0, 0),
                Content = new TextBox
                {
                    Text = details,
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    BorderThickness = new Thickness(0),
                    Foreground = Muted,
                },
            };
            Add(expander);
        }
    }

    void Add(UIElement element) => _status.Children.Add(element);

    /// <summary>
    /// Muted, wrapped body text with a small top gap. All paragraph rows are built with this.
    /// </summary>
    static TextBlock Text(string text) => new() { Text = text, Foreground = Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
}
