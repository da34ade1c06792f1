using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Studio.App.Pages;

/// <summary>
/// One screen that shows a record or a job: its settings, and for a job its progress and log,
/// or an edit form for the same fields.
/// </summary>
public sealed class SetPage : DockPanel, ILeavePage, IRibbonActions
{
    /// <summary>
    /// Rebuilds the spec whenever the page must re-read its data: after a save, on Refresh and on
    /// each live poll.
    /// </summary>
    private readonly Func<SetPageSpec> _make;
    private SetPageSpec _spec;
    private bool _editing;
    private bool _dirty;
    private bool _unlocked; // the settings were opened again after the last run
    private bool _runAfterSave; // from the Settings group's Save and run again
    private DispatcherTimer? _live; // polls the run log while a job is showing one
    private bool _ribbonDirty;

    public SetPage(Func<SetPageSpec> make, bool startInEdit = false)
    {
        _make = make;
        _spec = make();
        _editing = startInEdit;
        Background = Ui.Brush("Canvas");
        Render();
        // The ribbon is told once the page is in the tree, so it asks this page for its actions
        // rather than keeping the previous page's.
        Loaded += (_, _) => RibbonActionsHub.Changed();
    }

    // Leaving the page with unsaved edits asks first, because the edits are kept as the user
    // goes and nothing is written until Save.
    public bool ConfirmLeave()
    {
        // Only editors with changes ask, whether on the edit form or in the settings column. A
        // page nothing was typed into leaves without a dialog.
        if (!_dirty) return true;
        return IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question, "Close without saving?",
            "Your changes on this page haven't been saved.",
            "Close without saving", null, "Keep editing", null) == IdDialogChoice.Primary;
    }

    // ===== building ==========================================================

    private void Render()
    {
        Children.Clear();
        // Readers belong to the editors of the last build. Clearing them keeps Save from reading
        // controls that are no longer on the screen.
        _readers.Clear();
        // A fresh build shows the stored values, so there is nothing unsaved yet. Initial values
        // are set before the change handlers are attached, so building does not mark the page
        // dirty.
        _dirty = false;
        RibbonActionsHub.Changed();
        // Outside edit mode the whole page is the job or record layout, and the form below is not
        // built.
        if (!_editing) { RenderDesktop(); return; }

        FrameworkElement bar = EditHeader();
        DockPanel.SetDock(bar, Dock.Top);
        Children.Add(bar);

        var stack = new StackPanel
        {
            Margin = new Thickness(20, 4, 20, 24),
            MaxWidth = 1000,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        stack.Children.Add(Ui.Text("Required fields are marked with *.", true, 13, false));
        ((FrameworkElement)stack.Children[0]).SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 10));
        foreach (SetCard card in _spec.Cards)
        {
            // A tabbed card: each tab is its own card of fields, and the tab named Other
            // starts collapsed.
            var blocks = new List<(string Title, IReadOnlyList<SetField> Fields, bool Collapsed)>();
            // The card's own fields come first, under its title, and only if it has any.
            if (card.Fields.Count > 0) blocks.Add((card.Title, card.Fields, card.CollapsedInEdit));
            foreach ((string title, IReadOnlyList<SetField> fields) in card.Tabs)
                blocks.Add((title, fields, title == "Other"));
            foreach ((string title, IReadOnlyList<SetField> fields, bool collapsed) in blocks)
            {
                // Empty blocks are skipped, so a card with no fields draws no empty card.
                if (fields.Count == 0) continue;
                // Tabbed blocks pick their own column count: more than 8 fields gives two columns
                // (9 fields give 2, 8 give 1). Untabbed cards use the card's setting.
                int columns = card.Tabs.Count > 0 ? (fields.Count > 8 ? 2 : 1) : card.Columns;
                stack.Children.Add(Ui.Card(title,
                    Ui.Pairs(fields.Select(f => (f.Label.Trim() + (f.Required ? " *" : ""), Editor(f))), columns, 170),
                    card.Help, true, collapsed));
            }
        }
        Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
    }

    // A small gap before a button.
    private static Button Gap(Button b) { b.Margin = new Thickness(8, 0, 0, 0); return b; }

    // The page's name, so a blank "new" page still says what it is.
    private FrameworkElement EditHeader()
    {
        var h = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(20, 12, 20, 10) };
        h.Children.Add(new TextBlock
        {
            Text = _spec.Title.Length > 0 ? _spec.Title : "New " + _spec.Kind.ToLowerInvariant(),
            FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 20, 0),
        });
        return h;
    }
    private void Cancel()
    {
        if (!ConfirmLeave()) return;
        _dirty = false;
        // A page opened fresh with no record behind it goes back where it came from.
        if (string.IsNullOrEmpty(_spec.Title) && _spec.Back is { } back) { back(); return; }
        // A page with an AfterEdit hook lets the caller decide what follows. Otherwise the page
        // drops back to its own read view.
        if (_spec.AfterEdit is { } done) { done(); return; }
        _editing = false; Render();
    }

    // ONE way to save, called from the ribbon's Save group whether cards are showing, the
    // progress is, or the settings are: every editor is keyed, every key is collected, so a
    // card doesn't have to know the page around it.
    private void Save(Action? then)
    {
        if (_spec.Save == null) return;
        // Only fields with a reader are collected. Read-only fields never register one, so they
        // are never sent to Save.
        var values = _readers.ToDictionary(r => r.Key, r => r.Value());
        foreach (SetField f in _spec.Cards.SelectMany(c => c.Fields.Concat(c.Tabs.SelectMany(t => t.Fields))))
            if (f.Required && values.TryGetValue(f.Key, out string? got) && string.IsNullOrWhiteSpace(got))
            {
                IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, f.Label + " is needed",
                    "Fill in " + f.Label + ", then save.", "OK");
                _runAfterSave = false;
                return;
            }
        // Save returns null on success, or a message the user is shown word for word, with the
        // page left as it was.
        string? problem = _spec.Save(values);
        if (problem != null)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "It couldn't be saved", problem, "OK");
            _runAfterSave = false;
            return;
        }
        _dirty = false;
        // Save and new, and Save and back, hand over to their own action and skip the re-read and
        // re-render below.
        if (then != null) { then(); return; }
        // Re-read so the page shows what was stored, not what was typed.
        _spec = _make();
        // The run flag is copied and cleared before after() runs, because after() may leave or
        // rebuild the page. Run is then taken from the re-read spec.
        if (_spec.AfterEdit is { } after) { bool run = _runAfterSave; _runAfterSave = false; after(); if (run) _spec.Job?.Run?.Invoke(); return; }
        _editing = false; _unlocked = false; Render();
        // Run fires after Render, so the page already shows the saved settings and the refreshed
        // job when the run starts.
        if (_runAfterSave) { _runAfterSave = false; _spec.Job?.Run?.Invoke(); }
    }

    // Readers keyed by field, rebuilt each Render, so the ribbon's Save reads every card together.
    private readonly Dictionary<string, Func<string>> _readers = new();

    private UIElement Editor(SetField f)
    {
        switch (f.Kind)
        {
            case SetFieldKind.ReadOnly:
                // An empty read-only value shows a dash rather than a blank cell.
                return Ui.Text(f.Value.Length > 0 ? f.Value : "—", false, 13, false);
            case SetFieldKind.YesNo:
                var toggle = Ui.Switch(f.Value == "Yes", f.Label);
                toggle.Click += (_, _) => { _dirty = true; DirtyChanged(); };
                // Stored as the words Yes and No. Any other stored value starts the switch off.
                _readers[f.Key] = () => toggle.IsChecked == true ? "Yes" : "No";
                return toggle;
            case SetFieldKind.Choice:
                // Four or fewer choices get a list the eye can take in at once; five or more a
                // drop-down. The shown name and the stored value are pairs, because the shown
                // "None" must not be a real value.
                if (f.Choices.Count <= 4 && f.Choices.Count > 0)
                {
                    var list = new StackPanel();
                    var radios = new List<RadioButton>();
                    // The Guid makes the group unique to this build. Without it, radios with the
                    // same key on another page, or left from an earlier Render, would uncheck each
                    // other.
                    string group = "g" + f.Key + Guid.NewGuid().ToString("N");
                    foreach (string c in f.Choices)
                    {
                        var r = new RadioButton
                        {
                            Content = ChoiceText(c), Tag = c, GroupName = group,
                            IsChecked = c == f.Value, Margin = new Thickness(0, 2, 0, 2),
                        };
                        r.Checked += (_, _) => { _dirty = true; DirtyChanged(); };
                        radios.Add(r);
                        list.Children.Add(r);
                    }
                    // With no radio checked the value is empty, which Save's required check then
                    // refuses.
                    _readers[f.Key] = () => (radios.FirstOrDefault(r => r.IsChecked == true)?.Tag as string) ?? "";
                    return list;
                }
                var box = new ComboBox { Height = 28, MinWidth = 220, MaxWidth = 420, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(box, f.Label);
                foreach (string c in f.Choices) box.Items.Add(new ComboBoxItem { Content = ChoiceText(c), Tag = c });
                // A stored value matching no item leaves the box with no selection, and it reads
                // back as empty.
                box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == f.Value);
                box.SelectionChanged += (_, _) => { _dirty = true; DirtyChanged(); };
                _readers[f.Key] = () => ((box.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
                return box;
            default:
                var tb = new TextBox
                {
                    Text = f.Value,
                    MinWidth = 260, MaxWidth = 520,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    AcceptsReturn = f.Kind == SetFieldKind.LongText,
                    TextWrapping = f.Kind == SetFieldKind.LongText ? TextWrapping.Wrap : TextWrapping.NoWrap,
                    MinHeight = f.Kind == SetFieldKind.LongText ? 70 : 0,
                    Padding = new Thickness(4, 3, 4, 3),
                    ToolTip = f.Help, VerticalAlignment = VerticalAlignment.Top,
                };
                AutomationProperties.SetName(tb, f.Label);
                tb.TextChanged += (_, _) => { _dirty = true; DirtyChanged(); };
                // Text is trimmed on read. Whitespace alone counts as empty for the required
                // check.
                _readers[f.Key] = () => tb.Text.Trim();
                return tb;
        }
    }

    // The stored value of a choice, shown: the empty one reads as None.
    private static string ChoiceText(string stored) => stored.Length == 0 ? "None" : stored;

    // A value on the details side: a folder is a link that opens it, the rest are words.
    private static UIElement Value(SetField f)
    {
        // An empty value stays blank on the details side; only non-empty values go through
        // ChoiceText. A field with Open becomes a link only when there is text to click.
        string text = f.Value.Length > 0 ? ChoiceText(f.Value) : "";
        if (f.Open != null && text.Length > 0)
            return Ui.Link(text, f.Open);
        return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Ui.Brush("TextStrong") };
    }

    // ===== the job layout ====================================================

    // The settings column can be locked: a finished job keeps its settings on the screen for
    // reference, greyed and unsaveable until "Change and run again" unlocks them again.
    private bool SettingsLocked => _spec.Job is { Locked: true } && !_unlocked;

    private void DirtyChanged()
    {
        // Save becomes available once something changes, and the ribbon says so.
        if (_dirty != _ribbonDirty) RibbonActionsHub.Changed();
    }

    private void RenderDesktop()
    {
        FrameworkElement toolbar = Toolbar();
        DockPanel.SetDock(toolbar, Dock.Top);
        Children.Add(toolbar);
        // The page's bar: whether the input is any good and what happens to it, above both
        // columns because it describes the whole job rather than one side.
        if (_spec.InfoBar is { } info)
        {
            var bar = new Border
            {
                Background = Ui.Brush("BrandSoft"),
                BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 7, 14, 7),
            };
            bar.Child = Ui.Text(info, false, 13);
            DockPanel.SetDock(bar, Dock.Top);
            Children.Add(bar);
        }

        // No run and nothing beside the settings: the plain page, a card to read and fill in.
        JobSpec? job = _spec.Job;
        FrameworkElement? tabs = BottomTabs();
        // With no job and no tabs, the settings take a fixed 820 width and none of the grid below
        // is built. The live poll still starts, and it does nothing without a live job.
        if (job == null && tabs == null) { Children.Add(SettingsGrid(820)); StartLive(); return; }

        // A run page is tall: the settings and progress side by side, then Documents, Errors
        // and History as tabs with their own height, dragged with the divider between them.
        var outer = new Grid();
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 160 });
        // The splitter row and the tab row collapse to zero when there are no tabs, so the top row
        // takes the full height.
        outer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(tabs == null ? 0 : 5) });
        // The stored height of the tabs is kept between 90 and 600. A stored 1200 opens at 600,
        // and a stored 0 opens at 90.
        double bottomHeight = Math.Clamp(AppSettings.Current.JobBottomHeight, 90, 600);
        outer.RowDefinitions.Add(new RowDefinition
        {
            Height = tabs == null ? new GridLength(0) : new GridLength(bottomHeight),
            MinHeight = tabs == null ? 0 : 90,
        });

        var top = new Grid();
        // Settings get more of the width than the progress.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = job == null ? new GridLength(1, GridUnitType.Star) : new GridLength(1.25, GridUnitType.Star), MinWidth = 320 });
        // Without a job, the splitter and progress columns are zero wide and the settings fill the
        // row.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(job == null ? 0 : 5) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = job == null ? new GridLength(0) : new GridLength(1, GridUnitType.Star), MinWidth = job == null ? 0 : 260 });
        // Beside the progress the settings stretch to their column. Alone, they stop at 820.
        top.Children.Add(SettingsGrid(job == null ? 820 : double.PositiveInfinity));
        if (job != null)
        {
            var split = new GridSplitter { Width = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Background = Ui.Brush("Line"), ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            Grid.SetColumn(split, 1);
            top.Children.Add(split);
            FrameworkElement logSide = ProgressPane(job);
            Grid.SetColumn(logSide, 2);
            top.Children.Add(logSide);
            // Under 600 device-independent pixels both columns would be under their minimums.
            // One column is the responsive answer: settings first, then progress.
            top.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The second row is used only in the narrow layout, where progress moves under the
            // settings.
            top.RowDefinitions.Add(new RowDefinition { Height = new GridLength(0) });
            // The width is checked only when it crosses 600. The layout is reset on a crossing,
            // not on every resize.
            bool narrow = false;
            top.SizeChanged += (_, e) =>
            {
                bool now = e.NewSize.Width < 600;
                if (now == narrow) return;
                narrow = now;
                var cols = top.ColumnDefinitions;
                cols[0].Width = new GridLength(narrow ? 1 : 1.25, GridUnitType.Star);
                cols[0].MinWidth = narrow ? 0 : 320;
                cols[1].Width = new GridLength(narrow ? 0 : 5);
                cols[2].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
                cols[2].MinWidth = narrow ? 0 : 260;
                top.RowDefinitions[0].Height = new GridLength(narrow ? 2 : 1, GridUnitType.Star);
                top.RowDefinitions[0].MinHeight = narrow ? 230 : 0;
                top.RowDefinitions[1].Height = narrow ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
                // A taller minimum in the narrow layout leaves room for both settings and progress
                // stacked in the top row.
                outer.RowDefinitions[0].MinHeight = narrow ? 300 : 160;
                // Only a fixed-height tab row is shrunk. In narrow mode it is capped at 140, so a
                // stored 300 becomes 140 and returns to 300 when the window widens.
                if (tabs != null && outer.RowDefinitions[2].Height.IsAbsolute)
                    outer.RowDefinitions[2].Height = new GridLength(narrow ? Math.Min(140, bottomHeight) : bottomHeight);
                split.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
                Grid.SetColumn(logSide, narrow ? 0 : 2);
                Grid.SetRow(logSide, narrow ? 1 : 0);
            };
        }
        outer.Children.Add(top);
        if (tabs != null)
        {
            var vsplit = new GridSplitter { Height = 5, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Ui.Brush("Line"), ResizeBehavior = GridResizeBehavior.PreviousAndNext };
            Grid.SetRow(vsplit, 1);
            // The dragged height is saved when the drag ends, rounded, and becomes the next page's
            // starting height.
            vsplit.DragCompleted += (_, _) => { AppSettings.Current.JobBottomHeight = Math.Round(tabs.ActualHeight); AppSettings.Current.Save(); };
            outer.Children.Add(vsplit);
            Grid.SetRow(tabs, 2);
            outer.Children.Add(tabs);
        }
        Children.Add(outer);
        StartLive();
    }

    private void StartLive()
    {
        // Any earlier poll is stopped first, because StartLive runs on every Render.
        _live?.Stop();
        // The run's own live poll: a log and a state that change while the window is open.
        // It only repaints a page that isn't being edited, so nothing typed is lost.
        if (_spec.Job is not { Live: true }) return;
        // One timer per page, created the first time and reused after that.
        _live ??= new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, (_, _) =>
        {
            // A tick is skipped while the page is hidden, edited, unlocked or has unsaved changes,
            // so a repaint never throws away typing.
            if (!IsVisible || _dirty || _editing || _unlocked) return;
            _spec = _make();
            Render();
        }, Dispatcher);
        _live.Start();
        // Removing before adding keeps a single Unloaded handler however many times the page
        // renders.
        Unloaded -= StopLive;
        Unloaded += StopLive;
    }
    private void StopLive(object sender, RoutedEventArgs e) => _live?.Stop();
    // The title, what it is, and how far through a list; Save, Cancel and Close go on the ribbon.
    private FrameworkElement Toolbar()
    {
        var bar = new Border
        {
            Background = Ui.Brush("Surface"),
            BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 6, 10, 6),
        };
        var grid = new DockPanel { LastChildFill = false };

        // Navigation is shown only when the page is one of a list.
        if (_spec.Count > 0)
        {
            var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(nav, Dock.Right);
            Action<int>? move = _spec.Move;
            // Moves outside the list, or to the current item, are ignored, so Previous on the
            // first item does nothing.
            void go(int i) { if (move != null && i >= 0 && i < _spec.Count && i != _spec.Index) move(i); }
            nav.Children.Add(Ui.Icon("\uE76B", "Previous", () => go(_spec.Index - 1)));
            // Index is zero-based. Index 0 of 5 reads "1 of 5".
            nav.Children.Add(new TextBlock { Text = $"{_spec.Index + 1:N0} of {_spec.Count:N0}", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 4, 0), Foreground = Ui.Muted });
            nav.Children.Add(Ui.Icon("\uE76C", "Next", () => go(_spec.Index + 1)));
            grid.Children.Add(nav);
        }

        var text = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
        text.Children.Add(new TextBlock { Text = _spec.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center, MaxWidth = 320, TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(new TextBlock { Text = _spec.Kind, Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 1, 0, 0) });
        // The state chip appears only for a job with a non-empty state word.
        if (_spec.Job is { State.Length: > 0 } state) text.Children.Add(StateChip(state.State, state.StateKind));
        grid.Children.Add(text);

        bar.Child = grid;
        return bar;
    }

    // ===== ribbon actions ====================================================

    // What the ribbon shows for this page. Evaluated again when the hub repaints, so the
    // delegates it carries read the page's state at the moment the ribbon is drawn.
    IReadOnlyList<RibbonAction> IRibbonActions.RibbonActions()
    {
        var actions = new List<RibbonAction>();
        // Records the dirty state this ribbon was drawn with, which DirtyChanged compares against.
        _ribbonDirty = _dirty;

        if (_editing)
        {
            // The buttons follow the page: a job can be saved and run straight away.
            if (_spec.IsJob)
            {
                actions.Add(new RibbonAction("Save", "Run now", "\uE768", "Save it and run it straight away.",
                    () => { _runAfterSave = true; Save(null); }, Large: true));
                actions.Add(new RibbonAction("Save", "Save", "\uE74E", "Save it to run later.", () => Save(null), Large: true));
            }
            else
            {
                actions.Add(new RibbonAction("Save", "Save", "\uE74E", "Save and stay on this page.", () => Save(null), Large: true));
            }
            actions.Add(new RibbonAction("Save", "Save and new", "\uE710", "Save, then start another one.",
                _spec.New == null ? null : () => Save(_spec.New)));
            actions.Add(new RibbonAction("Save", "Save and back", "\uE72B", "Save, then go back to the list.",
                _spec.Back == null ? null : () => Save(_spec.Back)));
            actions.Add(new RibbonAction("Save", "Cancel", "\uE711", "Leave without saving.", Cancel));
            return actions;
        }

        var more = new List<ConsoleItem>();

        if (_spec.Job is { } job)
        {
            actions.Add(new RibbonAction("Run", job.RunLabel, "\uE768", job.RunTip, job.Run, Large: true));
            actions.Add(new RibbonAction("Run", "Stop", "\uE71A", "Stop it while it runs. What's done so far is kept.", job.Stop));
            actions.Add(new RibbonAction("Run", "Retry errors", "\uE72C", "Run again on just the documents that had problems.", job.RetryErrors));
            actions.Add(new RibbonAction("Run", "Check", "\uE73E", "Check the settings and the documents before running.", job.Check));
            actions.Add(new RibbonAction("Run", "Open output folder", "\uE838", "Open the folder the run wrote to.", job.OpenOutput));
            if (job.ViewOutputLabel is { } viewLabel)
                actions.Add(new RibbonAction("Output", viewLabel, "\uE890", job.ViewOutputTip, job.ViewOutput, Large: true));
            more.AddRange(job.More);
        }
        else
        {
            foreach (ConsoleGroup group in _spec.Console)
                foreach (ConsoleItem item in group.Items)
                    actions.Add(new RibbonAction(group.Heading.Length > 0 ? group.Heading : _spec.Kind,
                        item.Label, item.Primary ? "\uE768" : "", item.Tip ?? item.Label, item.Run, item.Primary));
        }

        if (_spec.Save is not null)
        {
            // A job that is locked for its last run is read-only: the way back in is an
            // explicit unlock, after which Save, Cancel and Run apply.
            if (SettingsLocked)
                actions.Add(new RibbonAction("Settings", "Change and run again", "\uE70F", "Open the settings to change them. Run again when you're done.",
                    () => { _unlocked = true; Render(); }, Large: true));
            else
            {
                if (_unlocked)
                    actions.Add(new RibbonAction("Settings", "Save and run again", "\uE768", "Keep the changes and run it again.",
                        () => { _runAfterSave = true; Save(null); }, Large: true));
                actions.Add(new RibbonAction("Settings", "Save", "\uE74E", _unlocked ? "Keep the changes without running." : "Keep the changes.",
                    _dirty ? (() => Save(null)) : null, Large: !_unlocked));
                actions.Add(new RibbonAction("Settings", "Cancel", "\uE711", "Put the settings back as they were.",
                    _dirty || _unlocked ? (() => { if (!ConfirmLeave()) return; _unlocked = false; Render(); }) : null));
            }
        }
        // History goes under More only when the job does not already show it as a bottom tab.
        if (_spec.History is { } history && _spec.Job?.History is null)
            more.Add(new ConsoleItem("History", history, false, "Everything done to it, newest first.", false));
        // Refresh re-reads and rebuilds even in the middle of edits. The rebuild clears the dirty
        // flag.
        more.Add(new ConsoleItem("Refresh", () => { _spec = _make(); Render(); }, false, "Read it again."));

        // A disabled item is given no action, which is what greys its button.
        var moreActions = more.Select(m => new RibbonAction("More", m.Label, "", m.Tip ?? m.Label, m.Enabled ? m.Run : null)).ToList();
        if (_spec.Delete is { } delete)
            moreActions.Add(new RibbonAction("More", "Delete", "\uE74D", "Delete this " + _spec.Kind.ToLowerInvariant() + ".", delete));
        actions.Add(new RibbonAction("More", "More", "\uE712", "More commands.", null, Large: true, Menu: moreActions));
        return actions;
    }

    // A one-line button for the ribbon's groups. Glyphs come from the icon font when given.
    internal static Button Tool(string glyph, string text, Action? run, string tip, bool primary = false)
    {
        // Whether the button is enabled depends only on whether it has an action.
        bool enabled = run != null;
        Brush fg = primary ? System.Windows.Media.Brushes.White : (enabled ? Ui.Brush("TextStrong") : Ui.Muted);
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (glyph.Length > 0)
            panel.Children.Add(new TextBlock { Text = glyph, FontFamily = Ui.Res<FontFamily>("IconFont"), FontSize = 13, Foreground = primary ? System.Windows.Media.Brushes.White : (enabled ? Ui.Brush("Brand") : Ui.Muted), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 1, 7, 0) });
        panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = fg, FontWeight = primary ? FontWeights.SemiBold : FontWeights.Normal });
        // Named parts so a trigger can restyle the whole button on hover or when disabled.
        var bd = new FrameworkElementFactory(typeof(Border), "Bg");
        bd.SetValue(Border.BackgroundProperty, primary ? Ui.Brush("Brand") : System.Windows.Media.Brushes.Transparent);
        bd.SetValue(Border.BorderBrushProperty, primary ? Ui.Brush("Brand") : System.Windows.Media.Brushes.Transparent);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        bd.SetValue(Border.PaddingProperty, new Thickness(10, 0, 12, 0));
        var pres = new FrameworkElementFactory(typeof(ContentPresenter));
        pres.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(pres);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = bd };
        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, primary ? Ui.Brush("TextStrong") : Ui.Brush("BrandSoft"), "Bg"));
        template.Triggers.Add(hover);
        var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        if (primary)
        {
            // Only primary buttons get a disabled colour. Others keep their transparent border and
            // use the muted text set above.
            dis.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0xC4, 0xD3)), "Bg"));
            dis.Setters.Add(new Setter(Border.BorderBrushProperty, new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB9, 0xC4, 0xD3)), "Bg"));
        }
        template.Triggers.Add(dis);
        var b = new Button { Template = template, Content = panel, Height = 30, Margin = new Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = tip, IsEnabled = enabled };
        // run is null exactly when the button is disabled, so the click handler never runs a
        // missing action.
        b.Click += (_, _) => run?.Invoke();
        // Shows the tip on a disabled button, so the user can still read what it would do.
        System.Windows.Controls.ToolTipService.SetShowOnDisabled(b, true);
        AutomationProperties.SetName(b, text);
        return b;
    }

    private static Border StateChip(string text, StepState kind)
    {
        (Brush bg, Brush fg) = kind switch
        {
            StepState.Done => (Ui.Brush("BrandSoft"), Ui.Brush("Brand")),
            StepState.Running => (Ui.Brush("Brand"), System.Windows.Media.Brushes.White),
            StepState.Failed => (Ui.Brush("DangerSoft"), Ui.Brush("Danger")),
            _ => (Ui.Brush("Pane"), Ui.Muted),
        };
        var chip = new Border
        {
            Background = bg, CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        chip.Child = new TextBlock { Text = text, Foreground = fg, FontSize = 11.5, FontWeight = FontWeights.SemiBold };
        return chip;
    }

    // The settings, on a two-column grid so each value can be read against its label.
    private FrameworkElement SettingsGrid(double maxWidth)
    {
        // Settings also show read-only when the page has no Save, because there would be nowhere
        // to keep edits.
        bool locked = SettingsLocked || _spec.Save == null;
        var body = new DockPanel { Background = System.Windows.Media.Brushes.White };
        var head = new Border
        {
            Background = Ui.Brush("Pane"),
            BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(12, 6, 8, 6),
        };
        DockPanel.SetDock(head, Dock.Top);
        var headText = new DockPanel();
        headText.Children.Add(new TextBlock { Text = "Settings", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center });
        // The note appears only for a job lock, not for a page that has no Save.
        if (SettingsLocked) headText.Children.Add(new TextBlock { Text = "  ·  locked: used for the last run", Foreground = Ui.Muted, VerticalAlignment = VerticalAlignment.Center });
        head.Child = headText;
        body.Children.Add(head);

        // An infinite width means fill the column. A finite one keeps the settings left-aligned at
        // that width.
        var stack = new StackPanel { MaxWidth = maxWidth, HorizontalAlignment = double.IsInfinity(maxWidth) ? System.Windows.HorizontalAlignment.Stretch : System.Windows.HorizontalAlignment.Left };
        foreach ((string title, IReadOnlyList<SetField> fields) in Categories())
        {
            if (fields.Count == 0) continue;
            stack.Children.Add(new Border
            {
                Background = Ui.Brush("Canvas"),
                BorderBrush = Ui.Brush("LineLight"), BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(12, 5, 12, 5),
                Child = new TextBlock { Text = title, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("Brand") },
            });
            foreach (SetField f in fields)
            {
                var row = new Grid { MinHeight = 32 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                var label = new TextBlock
                {
                    Text = f.Label.Trim() + (f.Required && !locked ? " *" : ""),
                    Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 9, 8, 5),
                    ToolTip = f.Help,
                };
                row.Children.Add(label);

                // Locked or read-only fields show as text and register no reader, so Save never
                // reads them.
                UIElement value = locked || f.Kind == SetFieldKind.ReadOnly ? Value(f) : Editor(f);
                if (value is FrameworkElement fe)
                {
                    fe.Margin = new Thickness(0, 4, 12, 4);
                    fe.VerticalAlignment = VerticalAlignment.Center;
                    // A field in a two-column row takes the column's width: the drop boxes
                    // ended at their content and left the panel's right side empty.
                    if (fe is System.Windows.Controls.TextBox or ComboBox)
                    {
                        fe.MinWidth = 0;
                        fe.MaxWidth = double.PositiveInfinity;
                        fe.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    }
                }
                Grid.SetColumn(value, 1);
                row.Children.Add(value);

                stack.Children.Add(new Border
                {
                    BorderBrush = Ui.Brush("LineLight"), BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = row,
                });
            }
        }
        // A card with more than fields: its extra content, under the fields.
        foreach (SetCard card in _spec.Cards.Where(c => c.Extra != null).ToList())
        {
            // Extra content is built again on every Render, so anything it holds lasts only until
            // the next repaint.
            UIElement extra = card.Extra!();
            if (extra is FrameworkElement fe) fe.Margin = new Thickness(12, 10, 12, 10);
            stack.Children.Add(extra);
        }
        body.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack });
        return body;
    }

    // The settings by heading: each card's own fields under its title (or the page's kind),
    // then each of its tabs under the tab's name.
    private IEnumerable<(string Title, IReadOnlyList<SetField> Fields)> Categories()
    {
        foreach (SetCard card in _spec.Cards)
        {
            if (card.Fields.Count > 0)
                yield return (card.Title.Length > 0 ? card.Title : _spec.Kind, card.Fields);
            foreach ((string title, IReadOnlyList<SetField> fields) in card.Tabs)
                yield return (title, fields);
        }
    }

    // ===== what happened: state, progress, log ===============================

    // The right half of a job's page: the passes, the figures that answer "did it work",
    // then the run's messages.
    private FrameworkElement ProgressPane(JobSpec job)
    {
        var stack = new StackPanel();
        var head = new StackPanel { Margin = new Thickness(16, 12, 16, 8) };
        DockPanel.SetDock(head, Dock.Top);
        head.Children.Add(new TextBlock { Text = "Progress", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), Margin = new Thickness(0, 0, 0, 8) });

        // The pass list, with its own counts on the right so the word next to it is the point.
        if (_spec.Steps.Count > 0)
            head.Children.Add(StepList(_spec.Steps));

        if (_spec.Summary.Count > 0)
        {
            var figures = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            foreach ((string label, string value) in _spec.Summary)
            {
                var cell = new StackPanel { Margin = new Thickness(0, 0, 26, 6), MinWidth = 90 };
                cell.Children.Add(new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong") });
                cell.Children.Add(new TextBlock { Text = label, Foreground = Ui.Muted, FontSize = 11.5 });
                figures.Children.Add(cell);
            }
            head.Children.Add(figures);
        }

        // Anything else the data has to say about itself, in the order the data said it.
        foreach ((_, IReadOnlyList<string> values) in _spec.Status)
            foreach (string v in values)
                head.Children.Add(new TextBlock { Text = v, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        stack.Children.Add(head);

        // The log, in a box of its own height under the progress.
        var logHead = new TextBlock { Text = "Log", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), Margin = new Thickness(16, 6, 16, 4) };
        DockPanel.SetDock(logHead, Dock.Top);
        stack.Children.Add(logHead);
        var log = new ListBox { Height = 200, BorderBrush = Ui.Brush("Line"), Margin = new Thickness(16, 0, 16, 12), Background = System.Windows.Media.Brushes.White, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11.5 };
        AutomationProperties.SetName(log, "Log");
        foreach (string l in job.Log) log.Items.Add(l);
        // The placeholder is disabled so it cannot be selected as if it were a log line.
        if (job.Log.Count == 0) log.Items.Add(new ListBoxItem { Content = "Nothing yet. Run it to start the log.", Foreground = Ui.Muted, IsEnabled = false });
        stack.Children.Add(log);

        return new ScrollViewer { Background = Ui.Brush("Canvas"), VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
    }

    private static string StateWord(StepState s) => s switch { StepState.Done => "Done", StepState.Running => "Running", StepState.Skipped => "Skipped", StepState.Failed => "Needs attention", _ => "Not started" };
    private static Brush StateBrush(StepState s) => s switch { StepState.Done => Ui.Brush("Brand"), StepState.Running => Ui.Brush("BrandSoft"), StepState.Failed => Ui.Brush("Danger"), _ => Ui.Brush("Line") };

    // A job's passes drawn as a trail and a list: the thin segments read where it is, the
    // circle's colour is what each pass is doing, and the number on the right is how much it did.
    public static FrameworkElement StepList(IReadOnlyList<SetStep> steps)
    {
        var stack = new StackPanel();
        var trail = new Grid { Height = 6, Margin = new Thickness(0, 0, 0, 10) };
        for (int i = 0; i < steps.Count; i++)
        {
            trail.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Every segment except the first gets a 3-pixel gap on its left, so segments meet
            // neither each other nor the trail's left edge.
            var seg = new Border { Background = StateBrush(steps[i].State), CornerRadius = new CornerRadius(3), Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0) };
            Grid.SetColumn(seg, i);
            trail.Children.Add(seg);
        }
        stack.Children.Add(trail);

        for (int i = 0; i < steps.Count; i++)
        {
            SetStep s = steps[i];
            string word = StateWord(s.State);
            // The tooltip gives name, state word and count, even where the count column is not
            // drawn.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6), ToolTip = s.Name + ": " + word + (s.Count.Length > 0 ? " · " + s.Count : "") };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Only Done and Failed fill the circle. Running gets a thicker brand border, and
            // everything else stays white.
            bool done = s.State == StepState.Done;
            // The pass's number in a circle, filled once the pass is done or has failed.
            var circle = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                Background = done || s.State == StepState.Failed ? StateBrush(s.State) : System.Windows.Media.Brushes.White,
                BorderBrush = s.State == StepState.Running ? Ui.Brush("Brand") : StateBrush(s.State),
                BorderThickness = new Thickness(s.State == StepState.Running ? 2 : 1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = (i + 1).ToString(), FontSize = 11.5, FontWeight = FontWeights.SemiBold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = done || s.State == StepState.Failed ? System.Windows.Media.Brushes.White : (s.State == StepState.Running ? Ui.Brush("Brand") : Ui.Muted),
                },
            };
            row.Children.Add(circle);
            var words = new StackPanel();
            words.Children.Add(new TextBlock { Text = s.Name, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), TextWrapping = TextWrapping.Wrap });
            words.Children.Add(new TextBlock { Text = word, FontSize = 11.5, Foreground = s.State == StepState.Failed ? Ui.Brush("Danger") : (s.State == StepState.Running ? Ui.Brush("Brand") : Ui.Muted) });
            Grid.SetColumn(words, 1);
            row.Children.Add(words);
            if (s.Count.Length > 0)
            {
                var count = new TextBlock { Text = s.Count, FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 0, 0, 0) };
                Grid.SetColumn(count, 2);
                row.Children.Add(count);
            }
            stack.Children.Add(row);
        }
        return stack;
    }

    // Documents, the page's own tabs, Errors and History, as tabs along the bottom of a job's
    // result area, each its own height against the settings and progress above it.
    private FrameworkElement? BottomTabs()
    {
        var tabs = new List<(string Title, Func<UIElement> Content)>();
        // The tab order is fixed: Documents, the page's own tabs, Errors, then History.
        if (_spec.Job is { Documents: { } documents }) tabs.Add(("Documents", documents));
        tabs.AddRange(_spec.ChildTabs);
        if (_spec.Job is { Errors: { } errors }) tabs.Add(("Errors", errors));
        if (_spec.Job is { History: { } history }) tabs.Add(("History", history));
        // No tabs at all returns null, which the layout uses to drop the splitter and the bottom
        // row.
        if (tabs.Count == 0) return null;
        var area = new Border { Background = System.Windows.Media.Brushes.White };
        area.Child = Ui.Tabs(tabs, 0);
        return area;
    }

}
