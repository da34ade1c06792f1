/*
 * Edits one coding layout in memory and writes it to the workspace's layout store on Save. The
 * layout is held as a list of categories, each with an ordered list of field entries, and is drawn
 * as cards on a scrolling canvas. Beside it are a tabbed right column (the workspace's field list,
 * or the selected item's properties) and an optional live preview. Every edit goes through Change,
 * which pushes a snapshot onto a capped undo stack, clears redo, marks the editor dirty and
 * redraws all three areas from the list. Drags carry a Payload written as text under a private
 * data format, and targets apply the move after the drop event finishes. Save checks the name and
 * fields before storing and then updates which layout the review page opens with; Close and
 * Duplicate first commit the focused text box and ask about unsaved changes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Studio.App.Pages;
using Studio.Core.Model;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>
/// Where a coding layout is made: a canvas of named categories, each laid out in one, two or three
/// columns with the fields placed into them. Fields are added from the workspace's own catalogue
/// (drag one from the right into a category, or click one to put it in the current category); a
/// category can be titled, made to start folded, and given its own column count; a field can be
/// given a label, marked required, made read only, given a help note and a starting value, and moved.
/// The field and its values are always the workspace's; taking a field off a layout removes nothing
/// else. Nothing here writes to the open document, so Close has nothing of its own to undo.
/// </summary>
internal sealed class CodingLayoutEditor : UserControl
{
    /// <summary>
    /// Raised by RequestClose: straight away when it's asked not to ask, or after the
    /// unsaved-changes question is answered with Don't save, or with Save and the save succeeded.
    /// </summary>
    public event EventHandler? CloseRequested;

    /// <summary>Fires with the layout as it was saved.</summary>
    public event EventHandler<CodingLayout>? Saved;

    /// <summary>Fires when a field is made here.</summary>
    public event EventHandler? FieldAdded;

    /// <summary>
    /// Built fresh from the category list on each read, so it includes unsaved edits; the name is
    /// trimmed and Id stays 0 until the first successful save.
    /// </summary>
    internal CodingLayout Current => ToLayout();

    /// <summary>
    /// Set by every Change, Undo, Redo and Duplicate and cleared only by a successful Save, so
    /// undoing back to the saved state still counts as dirty.
    /// </summary>
    internal bool IsDirty => _dirty;

    /// <summary>
    /// Data format name for drag data; drop targets read their payload only under this name, so
    /// drags carrying other data are refused.
    /// </summary>
    private const string DragFormat = "valvarex-coding-layout";
    /// <summary>
    /// The workspace whose field catalogue and layout store the editor reads and writes.
    /// </summary>
    private readonly Project _project;
    /// <summary>
    /// Handed unchanged to the preview panel with the document below; a non-null document also
    /// changes the preview note's wording.
    /// </summary>
    private readonly long? _previewRow;
    private readonly string? _previewDoc;
    /// <summary>
    /// Zero means the layout isn't kept yet: Save stores it as new and takes the id it gets back,
    /// and Duplicate resets it to 0 so the next Save makes another layout.
    /// </summary>
    private long _id;
    /// <summary>
    /// The working layout. Selection, drag payloads and the card callbacks all refer to positions
    /// in this list, so an edit that reorders it goes through Change, whose Refresh rebuilds the
    /// cards with fresh indices.
    /// </summary>
    private List<Cat> _cats = [];
    /// <summary>
    /// Category and field indices; a field index of -1 means the category itself is selected, and
    /// null means nothing is.
    /// </summary>
    private (int Cat, int Field)? _selected;
    /// <summary>
    /// Whether the review page should open with this layout; applied to the store's InUse only when
    /// Save succeeds.
    /// </summary>
    private bool _useOnReview;
    private bool _dirty;
    /// <summary>
    /// Snapshots taken before each change, newest last; Change drops the oldest once there are more
    /// than 200.
    /// </summary>
    private readonly List<Snapshot> _undo = [];
    /// <summary>
    /// Filled by Undo and emptied by any new Change.
    /// </summary>
    private readonly List<Snapshot> _redo = [];
    /// <summary>
    /// Which right-column tab shows: true for the selection's properties, false for the field list.
    /// </summary>
    private bool _showSelectedTab;
    /// <summary>
    /// When set, fields already on the layout are left out of the field list.
    /// </summary>
    private bool _hideUsed;
    /// <summary>
    /// The one drop target currently drawn as highlighted; the next field holds its own brushes so
    /// Unhighlight can put them back.
    /// </summary>
    private Border? _highlighted;
    private (Brush Border, Brush Background) _highlightWas;

    // Controls are built once, in the constructor, and moved in and out of their panels.
    private readonly TextBox _name = new() { FontSize = 16, FontWeight = FontWeights.SemiBold, Height = 32, Width = 320, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Cleared and refilled by FillCanvas on every Refresh.
    /// </summary>
    private readonly StackPanel _canvas = new() { Margin = new Thickness(24, 18, 24, 30) };
    /// <summary>
    /// Host for the right column; FillRight replaces its Content on each call.
    /// </summary>
    private readonly ContentControl _right = new() { Focusable = false };
    private readonly CodingPanel _preview = new() { Background = Brushes.White };
    /// <summary>
    /// Shown or collapsed by SetPreview; FillPreview does nothing while it's collapsed.
    /// </summary>
    private readonly Border _previewColumn;
    private readonly TextBlock _previewNote = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11.5 };
    private readonly TextBlock _status = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0), MaxWidth = 360, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly Button _undoButton;
    private readonly Button _redoButton;
    private readonly Button _previewButton;
    private readonly ToggleButton _useSwitch;
    /// <summary>
    /// Reused across FillRight rebuilds, so the search text survives tab switches; FieldsTab
    /// detaches it from its old parent before adding it again, since a WPF element can have only
    /// one parent.
    /// </summary>
    private readonly TextBox _search = new() { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly StackPanel _fieldList = new();
    /// <summary>
    /// Reused like the search box and refilled by FillFieldList with the count of fields on the
    /// layout.
    /// </summary>
    private readonly TextBlock _fieldCount = new() { FontSize = 11.5, Margin = new Thickness(0, 6, 0, 4) };

    // The name's value when it got focus, so a rename is one step to undo.
    private string _nameBefore = "";

    /// <summary>Writes out what the focused property box still holds.</summary>
    private Action? _commitPending;

    /// <summary>
    /// Loads the layout into the category list and works out whether it is the review page's
    /// layout. It then builds the header, canvas, preview and right column once, and Refresh at the
    /// end draws their contents.
    /// </summary>
    public CodingLayoutEditor(Project project, CodingLayout? layout, long? previewRow, string? previewDoc)
    {
        _project = project;
        _previewRow = previewRow;
        _previewDoc = previewDoc;
        // A missing layout becomes a blank one with one section; Load itself also falls back to
        // one Coding category when the layout yields no categories.
        Load(layout ?? new CodingLayout { Name = "", Sections = new[] { new CodingSection("Coding", 1, false) } });
        _id = layout?.Id ?? 0;
        // An existing layout is in use when the store's InUse id matches it; a new layout starts
        // switched on only when no layout is in use yet.
        _useOnReview = layout is not null ? project.CodingLayouts.InUse == layout.Id : project.CodingLayouts.InUse is null;
        Background = Ui.Brush("Canvas");
        _previewNote.Foreground = Ui.Muted;
        _status.Foreground = Ui.Muted;
        _fieldCount.Foreground = Ui.Muted;

        var bar = new DockPanel { LastChildFill = false };
        var naming = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        naming.Children.Add(Ui.Text("Coding layout", true, 11.5));
        _name.Text = layout?.Name ?? "";
        _name.ToolTip = "The layout's name, as reviewers pick it on the review page";
        AutomationProperties.SetName(_name, "Coding layout name");
        // The name is recorded on focus and committed on focus loss or Enter, so a whole rename is
        // one undo step rather than one per keystroke.
        _name.GotKeyboardFocus += (_, _) => _nameBefore = _name.Text;
        _name.LostKeyboardFocus += (_, _) => CommitName();
        _name.KeyDown += (_, e) => { if (e.Key == Key.Return) CommitName(); };
        naming.Children.Add(_name);
        bar.Children.Add(naming);
        var history = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(18, 0, 0, 2) };
        _undoButton = Ui.Icon("\xE7A7", "Undo (Ctrl+Z)", Undo);
        _redoButton = Ui.Icon("\xE7A6", "Redo (Ctrl+Y)", Redo);
        history.Children.Add(_undoButton);
        history.Children.Add(_redoButton);
        history.Children.Add(new Border { Width = 1, Background = Ui.Brush("Line"), Margin = new Thickness(10, 4, 10, 4) });
        history.Children.Add(Ui.Secondary("Duplicate", Duplicate, "Make a copy of this layout to change, leaving this one as it is"));
        // The lambda reads _previewColumn only when clicked, and by then the constructor has
        // assigned it below.
        _previewButton = Ui.Secondary("Hide preview", () => SetPreview(_previewColumn.Visibility != Visibility.Visible), "Show or hide how reviewers will see this layout");
        _previewButton.Margin = new Thickness(6, 0, 0, 0);
        history.Children.Add(_previewButton);
        _useSwitch = Ui.Switch(_useOnReview, "Reviewers use this layout");
        _useSwitch.Margin = new Thickness(16, 0, 6, 0);
        _useSwitch.VerticalAlignment = VerticalAlignment.Center;
        _useSwitch.ToolTip = "The review page opens with this layout. Each reviewer can still pick another one there.";
        // The switch has already flipped when Click fires, so the snapshot Change takes still
        // holds the old _useOnReview and the new state is copied in afterwards.
        _useSwitch.Click += (_, _) => Change(() => _useOnReview = _useSwitch.IsChecked == true);
        history.Children.Add(_useSwitch);
        history.Children.Add(new TextBlock { Text = "Reviewers use this layout", VerticalAlignment = VerticalAlignment.Center, Foreground = Ui.Brush("TextStrong") });
        bar.Children.Add(history);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(_status);
        // Close asks about unsaved changes; Save and close passes false because Save has just
        // succeeded, so there is nothing left to ask.
        var close = Ui.Secondary("Close", () => RequestClose(true), "Close the editor (Esc)");
        var save = Ui.Secondary("Save", () => Save(), "Keep the changes and stay here (Ctrl+S)");
        close.Margin = save.Margin = new Thickness(0, 0, 6, 0);
        var saveClose = Ui.Primary("Save and close", () => { if (Save()) RequestClose(false); }, "Keep the changes and close the editor");
        actions.Children.Add(close);
        actions.Children.Add(save);
        actions.Children.Add(saveClose);
        bar.Children.Add(actions);
        var header = new Border { Background = Brushes.White, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(18, 8, 18, 10), Child = bar };

        var right = new Border { Width = 350, Background = Brushes.White, BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0), Child = _right };

        var previewHead = new DockPanel();
        var titles = new StackPanel { Margin = new Thickness(14, 12, 14, 8) };
        titles.Children.Add(new TextBlock { Text = "Preview", FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong") });
        titles.Children.Add(_previewNote);
        DockPanel.SetDock(titles, Dock.Top);
        previewHead.Children.Add(titles);
        previewHead.Children.Add(new Border { BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Child = _preview });
        _previewColumn = new Border { Width = 360, Background = Ui.Brush("Pane"), BorderBrush = Ui.Brush("Line"), BorderThickness = new Thickness(1, 0, 0, 0), Child = previewHead };

        var middle = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        middle.Children.Add(right);
        DockPanel.SetDock(_previewColumn, Dock.Right);
        middle.Children.Add(_previewColumn);
        // Added last so it fills what the two right-docked columns leave; DockPanel docks in
        // order, so the properties column sits outermost and the preview lies between it and the
        // canvas.
        middle.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _canvas });

        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        body.Children.Add(middle);
        Content = body;

        // Each keystroke rebuilds only the field list, not the whole right column, so the search
        // box keeps its focus.
        _search.TextChanged += (_, _) => FillFieldList();
        AutomationProperties.SetName(_search, "Find a field");
        // PreviewKeyDown lets the shortcuts run before the focused child control handles the keys.
        PreviewKeyDown += OnKey;
        Refresh();
    }

    // --- names and structure ----------------------------------------------------------------

    private void CommitName()
    {
        // Nothing changed since the box took focus, so nothing is recorded.
        if (_name.Text == _nameBefore) return;
        var now = _name.Text;
        // The old text is put back before Change so its snapshot holds the name from before the
        // rename; the new text is set inside the change. Example: focused on "Intake", typed
        // "Intake 2" and tabbed away; the undo entry holds "Intake" and the box shows "Intake 2".
        _name.Text = _nameBefore;
        Change(() => _name.Text = now);
        // Moves the baseline forward, so a second commit without refocusing records nothing.
        _nameBefore = now;
    }

    /// <summary>
    /// Rebuilds the category list from a layout, copying each category's field entries into a new
    /// list owned by this editor.
    /// </summary>
    private void Load(CodingLayout layout)
    {
        _cats = layout.Categories().Select(c =>
        {
            var cat = new Cat { Name = c.Section.Name, Columns = c.Section.Columns, Collapsed = c.Section.Collapsed };
            cat.Fields.AddRange(c.Fields);
            return cat;
        }).ToList();
        // At least one category is kept so there is always somewhere to put a field;
        // RemoveCategory keeps the same rule.
        if (_cats.Count == 0) _cats.Add(new Cat { Name = "Coding" });
    }

    /// <summary>
    /// Flattens the categories back into a layout. Each field is tagged with its category's name as
    /// Section, or null for the untitled category, and Sections lists every category in order with
    /// its columns and fold state.
    /// </summary>
    private CodingLayout ToLayout() => new()
    {
        Id = _id,
        Name = _name.Text.Trim(),
        Fields = _cats.SelectMany(c => c.Fields.Select(f => f with { Section = c.Name.Length == 0 ? null : c.Name })).ToList(),
        Sections = _cats.Select(c => new CodingSection(c.Name, c.Columns, c.Collapsed)).ToList(),
    };

    /// <summary>
    /// Records the name text untrimmed, the layout, the review-page flag and the selection; the
    /// dirty flag and the showing tab aren't part of it.
    /// </summary>
    private Snapshot Take() => new(_name.Text, ToLayout(), _useOnReview, _selected);

    private void Restore(Snapshot s)
    {
        // Setting _nameBefore as well keeps a later focus loss from recording the restored name as
        // a fresh rename.
        _name.Text = _nameBefore = s.Name;
        Load(s.Layout);
        _useOnReview = s.UseOnReview;
        _useSwitch.IsChecked = s.UseOnReview;
        // The selection survives only if its indices fit the restored layout; a category selection
        // passes the field check because -1 is below any count.
        _selected = s.Selected is var (a, b) && a < _cats.Count && b < _cats[a].Fields.Count ? (a, b) : null;
    }

    /// <summary>
    /// The single path for an undoable edit: snapshot first, then apply the action, then mark dirty
    /// and redraw everything.
    /// </summary>
    private void Change(Action change)
    {
        _undo.Add(Take());
        if (_undo.Count > 200) _undo.RemoveAt(0);
        // A new edit drops anything that was undone.
        _redo.Clear();
        change();
        _dirty = true;
        Refresh();
    }

    internal void Undo()
    {
        // With nothing to undo, the status and the drawing stay as they are.
        if (_undo.Count == 0) return;
        // The present state goes to redo before the newest undo snapshot replaces it; Redo below
        // mirrors this in the other direction.
        _redo.Add(Take());
        Restore(_undo[^1]);
        _undo.RemoveAt(_undo.Count - 1);
        _dirty = true;
        SetStatus("Undone");
        Refresh();
    }

    internal void Redo()
    {
        if (_redo.Count == 0) return;
        _undo.Add(Take());
        Restore(_redo[^1]);
        _redo.RemoveAt(_redo.Count - 1);
        _dirty = true;
        SetStatus("Redone");
        Refresh();
    }

    private void SetStatus(string text) => _status.Text = text;

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a text box has focus, Ctrl+Z, Ctrl+Y, Delete and Esc are left to the box; Ctrl+S
        // works everywhere.
        var typing = Keyboard.FocusedElement is TextBox;
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z && !typing) { Undo(); e.Handled = true; return; }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Y && !typing) { Redo(); e.Handled = true; return; }
        // The focused box is committed first, so text typed but not yet committed is in the layout
        // Save builds.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S) { CommitFocused(); Save(); e.Handled = true; return; }
        if (e.Key == Key.Delete && !typing && _selected is not null) { RemoveSelected(); e.Handled = true; return; }
        if (e.Key == Key.Escape && !typing) { RequestClose(true); e.Handled = true; }
    }

    /// <summary>
    /// Flushes pending text edits: a data-bound box's source, the layout name and whatever property
    /// box last took focus. Save, Duplicate and Close call it first so none of them miss text still
    /// sitting in a box.
    /// </summary>
    private void CommitFocused()
    {
        // Boxes built in this editor aren't bound, and GetBindingExpression gives null for those,
        // so this only matters for a bound box.
        if (Keyboard.FocusedElement is TextBox box) box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        CommitName();
        _commitPending?.Invoke();
    }

    /// <summary>
    /// Checks name, then fields, then name uniqueness, showing one message and returning false at
    /// the first failure. On success it stores the layout, reloads it by the returned id, updates
    /// the review page's in-use id and raises Saved with the stored copy.
    /// </summary>
    internal bool Save()
    {
        // Only the property box's pending text is flushed here; the name is read straight from the
        // box by ToLayout.
        _commitPending?.Invoke();
        var layout = ToLayout();
        var owner = Window.GetWindow(this);
        if (layout.Name.Length == 0)
        {
            IdDialog.Show(owner, IdDialogKind.Information, "A name is needed", "Type a name for the coding layout at the top, then save.");
            _name.Focus();
            return false;
        }
        if (layout.Fields.Count == 0)
        {
            IdDialog.Show(owner, IdDialogKind.Information, "No fields yet", "Drag at least one field from the list on the right onto the layout.");
            return false;
        }
        // A match with this editor's own id is the layout itself being saved again, which is
        // allowed.
        var taken = _project.CodingLayouts.Find(layout.Name);
        if (taken is not null && taken.Id != _id)
        {
            IdDialog.Show(owner, IdDialogKind.Information, "That name is taken", $"There's already a coding layout called \"{taken.Name}\". Pick another name.");
            return false;
        }
        try
        {
            // Save returns the id, and Get fetches the stored copy that Saved carries.
            var saved = _project.CodingLayouts.Get(_project.CodingLayouts.Save(layout))!;
            _id = saved.Id;
            // Turning the switch off clears InUse only when it points at this layout, so another
            // layout's setting is left alone.
            if (_useOnReview) _project.CodingLayouts.InUse = saved.Id;
            else if (_project.CodingLayouts.InUse == saved.Id) _project.CodingLayouts.InUse = null;
            _dirty = false;
            SetStatus($"Saved at {DateTime.Now:t}");
            Saved?.Invoke(this, saved);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or KeyNotFoundException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // The listed exception types are shown as a message and the editor stays dirty; other
            // exception types propagate.
            IdDialog.Show(owner, IdDialogKind.Problem, "The coding layout wasn't saved", ex.Message);
            return false;
        }
    }

    /// <summary>The arrangement as it stands, as a fresh copy to change: a new name, no place on the
    /// review page. Nothing already kept is touched, so it can't surprise a reviewer.</summary>
    private void Duplicate()
    {
        // Committed first, so both the copy and the dirty check include text still in a box.
        CommitFocused();
        var owner = Window.GetWindow(this);
        // A layout never saved (id 0) has no stored original, so the question is skipped.
        if (_dirty && _id != 0)
        {
            // The copy starts from what's on screen; the changes made to the original are offered
            // to be kept first.
            var keep = IdDialog.Show(owner, IdDialogKind.Question, "Save this layout first?",
                "The copy starts from what's on screen. Save the changes to this layout too?",
                "Save, then copy", "Copy without saving", "Cancel");
            if (keep == IdDialogChoice.Cancel) return;
            // A failed Save leaves the editor as it was, without making the copy.
            if (keep == IdDialogChoice.Primary && !Save()) return;
        }
        // A blank name uses "layout" as the base.
        var basis = _name.Text.Trim(); if (basis.Length == 0) basis = "layout";
        var copy = $"Copy of {basis}";
        // Picks the first name the store doesn't have. Example: if "Copy of Intake" already
        // exists, n=2 gives "Copy 2 of Intake", and the loop keeps counting while that is taken
        // too.
        for (var n = 2; _project.CodingLayouts.Find(copy) is not null; n++) copy = $"Copy {n} of {basis}";
        // Id 0 makes the next Save insert a new layout; the categories on screen stay as they are.
        _id = 0;
        // History is dropped, so Undo can't step back past the point where the copy was made.
        _undo.Clear(); _redo.Clear();
        _name.Text = _nameBefore = copy;
        // The copy starts off the review page until the switch is turned on.
        _useOnReview = false;
        _useSwitch.IsChecked = false;
        _dirty = true;
        SetStatus("This is a copy. Save keeps it as a new layout.");
        Refresh();
        _name.Focus();
        _name.SelectAll();
    }

    internal void RequestClose(bool ask)
    {
        // With ask false the close goes ahead at once, with no commit of pending text and no
        // question.
        if (ask)
        {
            CommitFocused();
            if (_dirty)
            {
                var save = IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question, "Save the coding layout?",
                    "You changed it and haven't saved.", "Save", "Don't save", "Keep editing");
                if (save == IdDialogChoice.Cancel) return;
                if (save == IdDialogChoice.Primary && !Save()) return;
            }
        }
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // --- canvas -------------------------------------------------------------------------------


    private void SetPreview(bool show)
    {
        // Refresh draws the preview only while it is visible, so showing it again draws it from
        // the current state.
        _previewColumn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _previewButton.Content = show ? "Hide preview" : "Show preview";
        if (show) FillPreview();
    }

    /// <summary>
    /// Redraws the buttons, canvas, right column and preview from the category list and selection;
    /// because every card and the right column are rebuilt, their callbacks can capture plain
    /// indices.
    /// </summary>
    private void Refresh()
    {
        _undoButton.IsEnabled = _undo.Count > 0;
        _redoButton.IsEnabled = _redo.Count > 0;
        FillCanvas();
        FillRight();
        FillPreview();
    }

    private void FillPreview()
    {
        if (_previewColumn.Visibility != Visibility.Visible) return;
        // A blank name shows as "New layout" in the preview only; the layout's own name stays
        // empty.
        _preview.ShowPreview(_project, ToLayout() with { Name = _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "New layout" }, _previewRow, _previewDoc);
        _previewNote.Text = _previewDoc is null
            ? "How reviewers will see it on the review page."
            : $"How reviewers will see it on the review page, filled in from {_previewDoc}. Nothing here is saved on the document.";
    }

    /// <summary>
    /// Null when the layout names a field the workspace no longer has; tiles and properties show
    /// that case in place of a type.
    /// </summary>
    private Field? FieldOf(string name) => _project.Fields.Find(name);

    private void FillCanvas()
    {
        _canvas.Children.Clear();
        // The highlighted border was among the cleared cards, so the reference is dropped without
        // restoring its brushes.
        _highlighted = null;
        _canvas.Children.Add(Ui.Text("Drag fields from the list on the right into a category, and drag fields and categories to put them in order. Click one to change it.", true, 13));
        for (int i = 0; i < _cats.Count; i++) _canvas.Children.Add(CategoryCard(i));
        _canvas.Children.Add(AddCategoryCard());
    }

    /// <summary>
    /// Builds one category card: a header with drag grip, column buttons, fold check box, remove
    /// button and editable title, then a grid of field tiles, then a strip that appends dropped
    /// fields. Its callbacks capture ci, which holds until the next Refresh rebuilds the cards.
    /// </summary>
    private Border CategoryCard(int ci)
    {
        var cat = _cats[ci];
        var selected = _selected is var (sc, sf) && sc == ci && sf == -1;

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        var grip = Ui.Glyph("\xE76F", 13, Ui.Muted);
        grip.Margin = new Thickness(0, 0, 8, 0);
        grip.Cursor = Cursors.SizeAll;
        grip.ToolTip = "Drag to move this category";
        header.Children.Add(grip);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(controls, Dock.Right);
        controls.Children.Add(Ui.Text("Columns", true, 12).With(t => { t.VerticalAlignment = VerticalAlignment.Center; t.Margin = new Thickness(0, 0, 6, 0); }));
        for (int cols = 1; cols <= 3; cols++)
        {
            // Copied on each pass so each button's lambda keeps its own count, rather than sharing
            // the loop variable.
            var count = cols;
            var active = cat.Columns == cols;
            var button = new Button
            {
                Content = cols.ToString(System.Globalization.CultureInfo.CurrentCulture),
                Width = 26,
                Height = 24,
                Margin = new Thickness(0, 0, 2, 0),
                Padding = new Thickness(0),
                Background = active ? Ui.Brush("Brand") : Brushes.White,
                Foreground = active ? Brushes.White : Ui.Brush("TextStrong"),
                BorderBrush = active ? Ui.Brush("Brand") : Ui.Brush("Line"),
                ToolTip = $"Lay this category's fields out in {cols} column{(cols == 1 ? "" : "s")}",
            };
            AutomationProperties.SetName(button, $"{cat.Name} in {cols} columns");
            // Clicking the count already in use records no undo step.
            button.Click += (_, _) => { if (cat.Columns != count) Change(() => cat.Columns = count); };
            controls.Children.Add(button);
        }
        var folded = new CheckBox { Content = "Starts folded", IsChecked = cat.Collapsed, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0), ToolTip = "On the review page this category starts folded up; reviewers click its title to open it" };
        // The check box has already toggled when Click fires, so IsChecked holds the new value
        // inside the change.
        folded.Click += (_, _) => Change(() => cat.Collapsed = folded.IsChecked == true);
        controls.Children.Add(folded);
        var trash = Ui.Icon("\xE711", $"Remove the category {cat.Name}", () => RemoveCategory(ci));
        // The last remaining category can't be removed.
        trash.IsEnabled = _cats.Count > 1;
        controls.Children.Add(trash);
        header.Children.Add(controls);
        var title = new TextBox
        {
            Text = cat.Name,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            BorderThickness = new Thickness(0, 0, 0, 1),
            BorderBrush = Brushes.Transparent,
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Foreground = Ui.Brush("Brand"),
            MinWidth = 120,
            ToolTip = "The category's title on the review page. Leave it blank for no title.",
        };
        AutomationProperties.SetName(title, "Category name");
        // Focusing the title selects the category and redraws only the right column, not the
        // canvas, so this text box survives and keeps focus.
        title.GotKeyboardFocus += (_, _) => { title.BorderBrush = Ui.Brush("BrandLight"); _selected = (ci, -1); FillRight(); };
        title.LostKeyboardFocus += (_, _) => { title.BorderBrush = Brushes.Transparent; RenameCategory(ci, title.Text); };
        title.KeyDown += (_, e) => { if (e.Key == Key.Return) RenameCategory(ci, title.Text); };
        // Not hit-testable, so clicks pass through to the title box sharing its grid cell.
        var hint = new TextBlock { Text = "No title (click to add one)", FontSize = 13, FontStyle = FontStyles.Italic, Foreground = Ui.Brush("TextMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0), IsHitTestVisible = false, Visibility = cat.Name.Length == 0 ? Visibility.Visible : Visibility.Collapsed };
        title.TextChanged += (_, _) => hint.Visibility = title.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var titleRow = new Grid();
        titleRow.Children.Add(title);
        titleRow.Children.Add(hint);
        header.Children.Add(titleRow);

        var body = new Grid();
        // One star column per column, so the columns share the width equally.
        for (int i = 0; i < cat.Columns; i++) body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // rows is the last row index added and col the next free column in it; col 0 or a full row
        // starts a new row.
        int row = 0, col = 0;
        var rows = -1;
        for (int i = 0; i < cat.Fields.Count; i++)
        {
            var f = FieldOf(cat.Fields[i].FieldName);
            var area = f is not null && CodingLayoutStore.ControlFor(f.Type) == CodingControl.Notes;
            // Long text goes on a row of its own, across the whole category, and any short field in
            // flight is finished off first; a notes box among three columns of short text would have
            // nothing like enough room.
            if (area || col == 0 || col >= cat.Columns) { body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); rows++; row = rows; col = 0; }
            var tile = FieldTile(ci, i);
            Grid.SetRow(tile, row);
            Grid.SetColumn(tile, col);
            if (area) { Grid.SetColumnSpan(tile, cat.Columns); col = cat.Columns; }
            else col++;
            body.Children.Add(tile);
        }
        var drop = new Border { BorderBrush = Ui.Brush("BrandLight"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(4), Padding = new Thickness(10, cat.Fields.Count == 0 ? 18 : 8, 10, cat.Fields.Count == 0 ? 18 : 8), Margin = new Thickness(0, 6, 0, 0), Background = Brushes.Transparent, Child = new TextBlock { Text = cat.Fields.Count == 0 ? "Drop fields here, or click a field on the right" : "Drop a field here", Foreground = Ui.Brush("BrandLight"), HorizontalAlignment = HorizontalAlignment.Center } };
        LayoutEditorUi.BorderDashArray(drop);
        AutomationProperties.SetName(drop, $"Drop a field into {cat.Name}");
        // The strip takes new and existing fields but not categories, and appends them; the
        // category's length is read at drop time.
        DropTarget(drop, p => p.Kind != "cat", p => MoveFieldTo(p, ci, _cats[ci].Fields.Count));

        var card = new StackPanel();
        card.Children.Add(header);
        card.Children.Add(body);
        card.Children.Add(drop);
        var wrap = new Border { Background = Brushes.White, BorderBrush = selected ? Ui.Brush("Brand") : Ui.Brush("Line"), BorderThickness = new Thickness(selected ? 2 : 1), CornerRadius = new CornerRadius(6), Padding = new Thickness(selected ? 13 : 14, selected ? 9 : 10, selected ? 13 : 14, selected ? 11 : 12), Margin = new Thickness(0, 14, 0, 0), Child = card };
        AutomationProperties.SetName(wrap, "Category " + (cat.Name.Length > 0 ? cat.Name : "without a title"));

        // The whole card also takes categories: a dropped category moves to just before this one
        // and a field is appended. Tiles and the strip mark their own accepted drops handled, so a
        // drop reaches the card only when they reject it or it lands elsewhere on the card.
        DropTarget(wrap, _ => true, p =>
        {
            if (p.Kind == "cat") MoveCategory(p.Cat, ci);
            else MoveFieldTo(p, ci, _cats[ci].Fields.Count);
        });
        // A click on the grip without dragging selects the category and opens its properties tab.
        Draggable(grip, () => new Payload("cat", ci, -1, null), () => { _selected = (ci, -1); _showSelectedTab = true; Refresh(); });
        header.MouseLeftButtonUp += (s, e) =>
        {
            // A click on a text box, a button or a check box stands on its own; only a click on
            // the title strip itself opens the category's properties.
            for (var from = e.OriginalSource as DependencyObject; from is not null && from != header; from = from is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(from) : LogicalTreeHelper.GetParent(from))
                if (from is TextBox or ButtonBase) return;
            _selected = (ci, -1);
            _showSelectedTab = true;
            Refresh();
        };
        return wrap;
    }

    /// <summary>
    /// Builds one field tile showing its grip, type icon, shown name, a description of its control
    /// and badges for its settings, plus read-only and remove buttons.
    /// </summary>
    private Border FieldTile(int ci, int fi)
    {
        var cf = _cats[ci].Fields[fi];
        var field = FieldOf(cf.FieldName);
        var selected = _selected is var (c, f) && c == ci && f == fi;
        var row = new DockPanel();
        var grip = Ui.Glyph("\xE76F", 12, Ui.Muted);
        grip.Margin = new Thickness(0, 2, 8, 0);
        grip.VerticalAlignment = VerticalAlignment.Top;
        row.Children.Add(grip);

        var marks = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        DockPanel.SetDock(marks, Dock.Right);
        // cf is the entry as it was when the tile was drawn; the change writes a copy with
        // ReadOnly flipped at the same index.
        var readOnly = Ui.Icon(cf.ReadOnly ? "\xE72E" : "\xE785", cf.ReadOnly ? $"{cf.Shown} is read only on the review page. Click to let reviewers change it." : $"Make {cf.Shown} read only on the review page", () => Change(() => _cats[ci].Fields[fi] = cf with { ReadOnly = !cf.ReadOnly }));
        readOnly.Width = 24; readOnly.Height = 22; readOnly.FontSize = 11;
        // The lock is coloured while the field is read only.
        if (cf.ReadOnly) readOnly.Foreground = Ui.Brush("Amber");
        marks.Children.Add(readOnly);
        var remove = Ui.Icon("\xE711", $"Take {cf.Shown} off the layout", () => RemoveField(ci, fi));
        remove.Width = 24; remove.Height = 22; remove.FontSize = 10;
        marks.Children.Add(remove);
        row.Children.Add(marks);

        var text = new StackPanel();
        var name = new StackPanel { Orientation = Orientation.Horizontal };
        name.Children.Add(Ui.Glyph(TypeGlyph(field?.Type), 12, Ui.Brush("Brand")).With(g => { g.Margin = new Thickness(0, 1, 6, 0); g.ToolTip = field?.Type.DisplayName(); }));
        // An asterisk after the name marks a required field.
        name.Children.Add(new TextBlock { Text = cf.Shown + (cf.Required ? " *" : ""), FontWeight = FontWeights.SemiBold, Foreground = Ui.Brush("TextStrong"), TextTrimming = TextTrimming.CharacterEllipsis });
        text.Children.Add(name);
        text.Children.Add(new TextBlock { Text = field is null ? "This field isn't in the workspace any more" : Mock(field), Foreground = Ui.Muted, FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(18, 2, 0, 0) });
        var notes = new WrapPanel { Margin = new Thickness(18, 2, 0, 0) };
        if (cf.Required) notes.Children.Add(Badge("Required"));
        if (cf.ReadOnly) notes.Children.Add(Badge("Read only"));
        if (!string.IsNullOrWhiteSpace(cf.Default)) notes.Children.Add(Badge($"Starts as {cf.Default.Trim()}"));
        if (!string.IsNullOrWhiteSpace(cf.Help)) notes.Children.Add(Badge("Help note"));
        // When a label is set and differs from the field name, a badge gives the field's own name.
        if (cf.Label is { Length: > 0 } && cf.Label != cf.FieldName) notes.Children.Add(Badge("Field: " + cf.FieldName));
        if (notes.Children.Count > 0) text.Children.Add(notes);
        row.Children.Add(text);

        var tile = new Border { Child = row, Background = selected ? Ui.Brush("BrandSoft") : Brushes.White, BorderBrush = selected ? Ui.Brush("Brand") : Ui.Brush("LineLight"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(4), Padding = new Thickness(8, 7, 4, 7), Margin = new Thickness(0, 3, 8, 3), Cursor = Cursors.Hand, ToolTip = "Click to change it; drag to move it" };
        AutomationProperties.SetName(tile, "Field " + cf.Shown);
        // Clicking the tile without dragging selects it and opens its properties.
        Draggable(tile, () => new Payload("field", ci, fi, cf.FieldName), () => { _selected = (ci, fi); _showSelectedTab = true; Refresh(); });
        // A tile takes new fields and fields from anywhere except itself; the dropped field goes
        // in just before this tile.
        DropTarget(tile, p => p.Kind != "cat" && !(p.Kind == "field" && p.Cat == ci && p.Field == fi), p => MoveFieldTo(p, ci, fi));
        return tile;
    }

    private Border AddCategoryCard()
    {
        var inner = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(Ui.Glyph("\xE710", 12, Ui.Brush("Brand")).With(g => g.Margin = new Thickness(0, 1, 8, 0)));
        inner.Children.Add(new TextBlock { Text = "Add a category (or drop a field here to start one)", Foreground = Ui.Brush("Brand"), FontWeight = FontWeights.SemiBold });
        var card = new Border { BorderBrush = Ui.Brush("BrandLight"), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6), Padding = new Thickness(14), Margin = new Thickness(0, 14, 0, 0), Cursor = Cursors.Hand, Background = Brushes.Transparent, Child = inner };
        LayoutEditorUi.BorderDashArray(card);
        AutomationProperties.SetName(card, "Add a category");
        // A click adds an empty category.
        card.MouseLeftButtonUp += (_, _) => AddCategory(null);
        // A dropped category moves to the end; a dropped field starts a new category holding only
        // that field.
        DropTarget(card, _ => true, p =>
        {
            if (p.Kind == "cat") MoveCategory(p.Cat, _cats.Count);
            else AddCategory(p);
        });
        return card;
    }

    private static Border Badge(string text)
    {
        return new Border
        {
            Background = Ui.Brush("Pane"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 2, 4, 0),
            Child = new TextBlock { Text = text, FontSize = 11, Foreground = Ui.Brush("TextStrong"), MaxWidth = 200, TextTrimming = TextTrimming.CharacterEllipsis }
        };
    }

    /// <summary>The little icon a field's kind shows with, on the layout and in the field's properties.</summary>
    internal static string TypeGlyph(FieldType? type) => type switch
    {
        not null => CodingLayoutStore.ControlFor(type.Value) switch
        {
            CodingControl.Choice => "\xECCB",
            CodingControl.Check => "\xE73A",
            CodingControl.TrueFalse => "\xE8FB",
            CodingControl.Notes => "\xE8BD",
            CodingControl.Date or CodingControl.DateTime => "\xE787",
            CodingControl.Value => "\xE8EF",
            CodingControl.Time => "\xE823",
            _ => "\xE8D2",
        },
        _ => "\xE783",
    };

    /// <summary>How the field will look, described in words.</summary>
    private string Mock(Field field)
    {
        switch (CodingLayoutStore.ControlFor(field.Type))
        {
            case CodingControl.Choice:
            case CodingControl.Check:
                var choices = _project.Fields.OrderedChoices(field.Name);
                // Choice and Check share a branch; the wording depends on whether the type is
                // MultiChoice.
                var kind = field.Type == FieldType.MultiChoice ? "Check boxes" : "Pick one";
                // Lists at most four choices, then a count. Example: six choices A to F give "Pick
                // one: A, B, C, D and 2 more".
                return choices.Count == 0 ? kind + ": no choices yet" : kind + ": " + string.Join(", ", choices.Take(4)) + (choices.Count > 4 ? $" and {choices.Count - 4:N0} more" : "");
            case CodingControl.TrueFalse:
                return "Yes or No";
            case CodingControl.Notes:
                return "Long text box";
            case CodingControl.Date:
                return "Date";
            case CodingControl.DateTime:
                return "Date and time";
            case CodingControl.Value:
                return "Number";
            case CodingControl.Time:
                return "Time";
            default:
                return "Text box";
        }
    }

    /// <summary>
    /// Called with the raw text from the title box or the properties box; ci may no longer exist
    /// when a focus-loss commit runs, so it is checked first.
    /// </summary>
    private void RenameCategory(int ci, string text)
    {
        if (ci >= _cats.Count) return;
        var name = text.Trim();
        var cat = _cats[ci];
        if (name == cat.Name) return;
        // Category names are unique ignoring case, and this includes the blank name, so at most
        // one category is untitled. A refused name is put back by redrawing the canvas from the
        // unchanged list.
        if (_cats.Where((c, i) => i != ci).Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            SetStatus(name.Length == 0 ? "Only one category can be without a title." : $"There's already a category called {name}.");
            FillCanvas();
            return;
        }
        Change(() => cat.Name = name);
    }

    private void AddCategory(Payload? with)
    {
        int n = 1;
        while (_cats.Any(c => c.Name == $"Category {n}")) n++;
        var name = $"Category {n}";
        if (with is null)
        {
            // The new category is selected and its properties tab opened.
            Change(() => { _cats.Add(new Cat { Name = name }); _selected = (_cats.Count - 1, -1); _showSelectedTab = true; });
            return;
        }
        Change(() =>
        {
            // A field from the canvas is taken out of its old category inside the same change, so
            // one Undo restores both places.
            var f = TakeField(with);
            // A new field already on the layout gives null, and then no category is added.
            if (f is null) return;
            var cat = new Cat { Name = name };
            cat.Fields.Add(f);
            _cats.Add(cat);
            _selected = (_cats.Count - 1, 0);
        });
    }

    private void RemoveCategory(int ci)
    {
        // Out of range, or the only category: nothing to remove.
        if (_cats.Count <= 1 || ci >= _cats.Count) return;
        var cat = _cats[ci];
        Change(() => { _cats.RemoveAt(ci); _selected = null; });
        // The status is written after Change, which doesn't touch it; Undo restores the category
        // with its fields.
        SetStatus("Removed " + (cat.Name.Length > 0 ? cat.Name : "the category") + (cat.Fields.Count > 0 ? $" and its {cat.Fields.Count:N0} field{(cat.Fields.Count == 1 ? "" : "s")}" : "") + ". Undo brings it back.");
    }

    private void RemoveField(int ci, int fi)
    {
        var cf = _cats[ci].Fields[fi];
        // The field's category stays selected, so its properties show next.
        Change(() => { _cats[ci].Fields.RemoveAt(fi); _selected = (ci, -1); });
        SetStatus($"Took {cf.Shown} off the layout. The field and its values stay in the workspace.");
    }

    private void RemoveSelected()
    {
        // Delete with a field selected removes the field; with a category selected it removes the
        // category.
        if (_selected is not var (ci, fi)) return;
        if (fi >= 0) RemoveField(ci, fi);
        else RemoveCategory(ci);
    }

    /// <summary>
    /// before is the index to land in front of, counted before removal, and the list length means
    /// last. Moving just before itself or just after itself (from + 1) changes nothing.
    /// </summary>
    private void MoveCategory(int from, int before)
    {
        if (from == before || from + 1 == before || from >= _cats.Count) return;
        Change(() =>
        {
            var cat = _cats[from];
            _cats.RemoveAt(from);
            // Removal shifts later indices down by one. Example: with A, B, C, D, moving 0 before
            // 3 gives at 2 after removal, so the order becomes B, C, A, D.
            var at = before > from ? before - 1 : before;
            _cats.Insert(Math.Clamp(at, 0, _cats.Count), cat);
            _selected = (_cats.IndexOf(cat), -1);
        });
    }

    /// <summary>Takes a dragged field from where it was; a field already on the canvas
    /// keeps its label, default and settings.</summary>
    private CodingField? TakeField(Payload p)
    {
        // A new field is refused when any category already holds it, ignoring case; otherwise it
        // becomes a fresh entry carrying only its name.
        if (p.Kind == "new")
        {
            if (_cats.Any(c => c.Fields.Any(f => f.FieldName.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))) return null;
            return new CodingField(p.Name!, null, false, null, false, null, null);
        }
        // A field from the canvas is removed from its place here, and the caller inserts it again.
        var f = _cats[p.Cat].Fields[p.Field];
        _cats[p.Cat].Fields.RemoveAt(p.Field);
        return f;
    }

    /// <summary>
    /// at is the index to insert before, counted before removal; the category's length appends.
    /// </summary>
    internal void MoveFieldTo(Payload p, int ci, int at)
    {
        // Dropping a field just before or just after itself leaves the order as it is.
        if (p.Kind == "field" && p.Cat == ci && (p.Field == at || p.Field + 1 == at)) return;
        // Checked before Change, so a duplicate only reports itself and adds no undo step.
        if (p.Kind == "new" && _cats.Any(c => c.Fields.Any(f => f.FieldName.Equals(p.Name, StringComparison.OrdinalIgnoreCase))))
        {
            SetStatus($"{p.Name} is on the layout already.");
            return;
        }
        Change(() =>
        {
            var target = _cats[ci];
            // Moving down within one category: removing the field first shifts the target left.
            // Example: A, B, C, D with A moved to 3 gives at 2, and the result is B, C, A, D.
            if (p.Kind == "field" && p.Cat == ci && p.Field < at) at--;
            var f = TakeField(p);
            if (f is null) return;
            // Clamped into the range of the list as it stands after the removal.
            at = Math.Clamp(at, 0, target.Fields.Count);
            target.Fields.Insert(at, f);
            _selected = (ci, at);
        });
    }

    internal void AddField(string name)
    {
        // Goes to the selected category, or the selected field's category, otherwise to the last
        // category, always at its end.
        var target = _selected is var (c, _) && c < _cats.Count ? c : _cats.Count - 1;
        MoveFieldTo(new Payload("new", -1, -1, name), target, _cats[target].Fields.Count);
    }

    /// <summary>
    /// Makes an element a drag source that also tells clicks apart. A press records the point, a
    /// move past the system drag distance starts a drag with the payload, and a release with no
    /// drag in between counts as a click.
    /// </summary>
    private void Draggable(FrameworkElement element, Func<Payload> payload, Action click)
    {
        Point? down = null;
        element.PreviewMouseLeftButtonDown += (_, e) =>
        {
            // A press on a button or text box inside the element is left to that control and
            // starts neither a drag nor a click.
            for (DependencyObject? from = e.OriginalSource as DependencyObject; from is not null && from != element; from = VisualTreeHelper.GetParent(from))
                if (from is ButtonBase or TextBox) return;
            down = e.GetPosition(this);
        };
        element.PreviewMouseMove += (_, e) =>
        {
            if (down is not Point start || e.LeftButton != MouseButtonState.Pressed) return;
            var p = e.GetPosition(this) - start;
            // Under the threshold on both axes, it's still a click.
            if (Math.Abs(p.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(p.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            // Cleared before the drag starts, so the release that ends it isn't taken for a click.
            down = null;
            // DoDragDrop returns only when the drag ends; the payload is built now, from indices
            // captured when the element was drawn.
            DragDrop.DoDragDrop(element, new DataObject(DragFormat, payload().ToString()), DragDropEffects.Move);
            // Clears any highlight left behind, for example when the drag ends outside a target.
            Unhighlight();
        };
        element.PreviewMouseLeftButtonUp += (_, e) =>
        {
            if (down is null) return;
            down = null;
            click();
            e.Handled = true;
        };
    }

    private void DropTarget(Border target, Func<Payload, bool> accepts, Action<Payload> drop)
    {
        target.AllowDrop = true;
        target.DragOver += (_, e) =>
        {
            // Marked handled even on refusal, so the innermost target under the mouse decides the
            // cursor and highlight.
            e.Handled = true;
            if (Payload.Parse(e.Data.GetData(DragFormat) as string) is not { } p || !accepts(p)) { e.Effects = DragDropEffects.None; return; }
            e.Effects = DragDropEffects.Move;
            Highlight(target);
        };
        target.DragLeave += (_, _) => { if (_highlighted == target) Unhighlight(); };
        target.Drop += (_, e) =>
        {
            // A refused drop stays unhandled and bubbles up to the enclosing card.
            if (Payload.Parse(e.Data.GetData(DragFormat) as string) is not { } p || !accepts(p)) return;
            e.Handled = true;
            Unhighlight();
            // The move runs after the drop event has finished; it redraws the canvas, which
            // removes this very border.
            Dispatcher.BeginInvoke(() => drop(p));
        };
    }

    private void Highlight(Border target)
    {
        // Only one target is lit at a time; its own brushes are saved so Unhighlight can restore
        // them.
        if (_highlighted == target) return;
        Unhighlight();
        _highlighted = target;
        _highlightWas = (target.BorderBrush, target.Background);
        target.BorderBrush = Ui.Brush("Amber");
        target.Background = Ui.Brush("BrandSoft");
    }

    private void Unhighlight()
    {
        if (_highlighted is null) return;
        _highlighted.BorderBrush = _highlightWas.Border;
        _highlighted.Background = _highlightWas.Background;
        _highlighted = null;
    }

    // --- the right column ----------------------------------------------------------------------

    private void FillRight()
    {
        // Any property box that set this is about to be discarded with the old column.
        _commitPending = null;
        var bar = new DockPanel();
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 10, 14, 0) };
        tabs.Children.Add(Tab("Fields", !_showSelectedTab, () => { _showSelectedTab = false; FillRight(); }));
        // The second tab's title follows the selection: a field, a category, or nothing selected.
        tabs.Children.Add(Tab(_selected is var (_, f) && f >= 0 ? "Field properties" : _selected is not null ? "Category properties" : "Properties", _showSelectedTab, () => { _showSelectedTab = true; FillRight(); }));
        DockPanel.SetDock(tabs, Dock.Top);
        bar.Children.Add(tabs);
        bar.Children.Add(new Border { Height = 1, Background = Ui.Brush("LineLight") }.With(b => DockPanel.SetDock(b, Dock.Top)));
        // The right column is rebuilt whole, showing either the properties of the selection or the
        // field list.
        bar.Children.Add(_showSelectedTab ? Properties() : FieldsTab());
        _right.Content = bar;
    }


    /// <summary>A tab heading, drawn underlined when it's the one showing.</summary>
    private static Button Tab(string text, bool on, Action click)
    {
        // The showing tab gets a bold, brand-coloured label and a brand-coloured bottom border;
        // the other tab's border is transparent.
        var label = new TextBlock { Text = text, FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal, Foreground = on ? Ui.Brush("Brand") : Ui.Brush("TextStrong") };
        var button = Ui.Plain(new Border { Child = label, Padding = new Thickness(2, 4, 2, 6), Margin = new Thickness(0, 0, 16, 0), BorderThickness = new Thickness(0, 0, 0, 2), BorderBrush = on ? Ui.Brush("Brand") : Brushes.Transparent }, click);
        AutomationProperties.SetName(button, text);
        return button;
    }

    private FrameworkElement FieldsTab()
    {
        var bar = new DockPanel { Margin = new Thickness(14, 10, 14, 10) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        top.Children.Add(Ui.Text("Find a field", true, 12));
        if (_search.Parent is Panel holder0) holder0.Children.Remove(_search);
        top.Children.Add(_search);
        var buttons = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var newField = Ui.Link("New field…", NewField, "Make a field in the workspace and add it to the layout");
        DockPanel.SetDock(newField, Dock.Right);
        buttons.Children.Add(newField);
        var hide = new CheckBox { Content = "Hide fields on the layout", IsChecked = _hideUsed };
        hide.Click += (_, _) => { _hideUsed = hide.IsChecked == true; FillFieldList(); };
        buttons.Children.Add(hide);
        top.Children.Add(buttons);
        if (_fieldCount.Parent is Panel holder1) holder1.Children.Remove(_fieldCount);
        top.Children.Add(_fieldCount);
        bar.Children.Add(top);
        // The list sits in a ScrollViewer rather than a Panel, so it's detached by clearing that
        // viewer's Content.
        if (_fieldList.Parent is ScrollViewer holder) holder.Content = null;
        bar.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _fieldList });
        FillFieldList();
        return bar;
    }

    private void FillFieldList()
    {
        _fieldList.Children.Clear();
        var q = _search.Text.Trim();
        // Names on the layout, ignoring case as TakeField's duplicate check does.
        var used = _cats.SelectMany(c => c.Fields).Select(f => f.FieldName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The search matches a field's name or its type's display name; fields not yet on the
        // layout sort first (false before true), then by name.
        var fields = _project.Fields.All
            .Where(f => q.Length == 0 || f.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || f.Type.DisplayName().Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .Where(f => !_hideUsed || !used.Contains(f.Name))
            .OrderBy(f => used.Contains(f.Name))
            .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
        foreach (var field in fields)
        {
            var onLayout = used.Contains(field.Name);
            var row = new DockPanel();
            var kind = new TextBlock { Text = onLayout ? "On the layout" : field.Type.DisplayName(), Foreground = onLayout ? Ui.Brush("Brand") : Ui.Muted, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(kind, Dock.Right);
            row.Children.Add(kind);
            row.Children.Add(Ui.Glyph(onLayout ? "\xE73E" : TypeGlyph(field.Type), 12, onLayout ? Ui.Brush("Brand") : Ui.Muted).With(g => g.Margin = new Thickness(0, 1, 8, 0)));
            row.Children.Add(new TextBlock { Text = field.Name, Foreground = onLayout ? Ui.Muted : Ui.Brush("TextStrong"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            var item = new Border { Child = row, Padding = new Thickness(6, 5, 6, 5), CornerRadius = new CornerRadius(3), Background = Brushes.Transparent, Cursor = onLayout ? Cursors.Arrow : Cursors.Hand, ToolTip = onLayout ? "Already on the layout. Click to find it there." : "Drag it onto the layout, or click to add it to the category picked" };
            item.MouseEnter += (_, _) => item.Background = Ui.Brush("PaneHover");
            item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
            AutomationProperties.SetName(item, (onLayout ? "On the layout: " : "Add ") + field.Name);
            // A field already on the layout isn't draggable; clicking it selects its tile.
            if (onLayout) item.MouseLeftButtonUp += (_, _) => SelectField(field.Name);
            else
            {
                // Dragging drops it where released; a plain click adds it to the selected
                // category.
                Draggable(item, () => new Payload("new", -1, -1, field.Name), () => AddField(field.Name));
            }
            _fieldList.Children.Add(item);
        }
        if (fields.Count == 0) _fieldList.Children.Add(Ui.Text(q.Length > 0 ? "No fields match." : "Every field is on the layout.", true, 13));
        var total = _project.Fields.All.Count;
        // Counts the distinct names on the layout, including any that are no longer in the
        // workspace.
        _fieldCount.Text = $"{used.Count:N0} of {total:N0} fields on the layout";
    }

    private void SelectField(string name)
    {
        // Finds the first tile with this name, ignoring case, then selects it and opens its
        // properties.
        for (int c = 0; c < _cats.Count; c++)
        {
            var f = _cats[c].Fields.FindIndex(x => x.FieldName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (f >= 0) { _selected = (c, f); _showSelectedTab = true; Refresh(); return; }
        }
    }

    /// <summary>Make a field without leaving the layout, and put it on it: the same sheet that makes a
    /// field on the Fields page.</summary>
    private void NewField()
    {
        var dialog = new FieldDialog(_project, null) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog adds nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            // An ArgumentException from Add is shown below, and then nothing goes onto the layout.
            var field = _project.Fields.Add(dialog.FieldName, dialog.FieldType);
            // FieldAdded is raised before the field is put on the layout.
            FieldAdded?.Invoke(this, EventArgs.Empty);
            // Placed like a click in the field list: in the selected category, or the last one.
            AddField(field.Name);
            // A new choice field has no choices yet; say where they are added.
            if (field.Type.IsChoice()) SetStatus($"Added {field.Name}. Add its choices on the review page (Add a choice), or in Fields.");
        }
        catch (ArgumentException ex)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Problem, "The field wasn't added", ex.Message);
        }
    }

    /// <summary>The selected category's or field's properties, applied at once and undo-able.</summary>
    private FrameworkElement Properties()
    {
        var panel = new StackPanel { Margin = new Thickness(14, 12, 14, 14) };
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = panel };
        // Also covers a category index the last change left out of range.
        if (_selected is not var (ci, fi) || ci >= _cats.Count)
        {
            panel.Children.Add(Ui.Text("Click a field or a category on the layout to change it.", true, 13));
            return scroll;
        }
        var cat = _cats[ci];
        var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
        if (fi < 0)
        {
            panel.Children.Add(Ui.Text(cat.Name.Length > 0 ? cat.Name : "Category without a title", false, 15, true));
            panel.Children.Add(Ui.Text($"{cat.Fields.Count:N0} field{(cat.Fields.Count == 1 ? "" : "s")}", true, 12));
            var title = Box(cat.Name, "Category name", v => RenameCategory(ci, v));
            // List positions 0 to 2 map to 1 to 3 columns.
            var cols = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = new[] { "1 column", "2 columns", "3 columns" }, SelectedIndex = cat.Columns - 1 };
            AutomationProperties.SetName(cols, "Columns");
            // Only a different count records a change.
            cols.SelectionChanged += (_, _) => { if (cols.SelectedIndex + 1 != cat.Columns) Change(() => cat.Columns = cols.SelectedIndex + 1); };
            var folded = Ui.Switch(cat.Collapsed, "Starts folded");
            folded.Click += (_, _) => Change(() => cat.Collapsed = folded.IsChecked == true);
            panel.Children.Add(Label("Title"));
            panel.Children.Add(title);
            panel.Children.Add(Ui.Text("Leave it blank for no title on the review page.", true, 11.5));
            panel.Children.Add(Label("Columns"));
            panel.Children.Add(cols);
            panel.Children.Add(Label("Starts folded on the review page"));
            panel.Children.Add(folded);
            // MoveCategory takes the index to land before: ci - 1 moves it above the category
            // above it, and ci + 2 moves it below the one below it. Example: moving category 1
            // down passes 3, which becomes 2 after removal.
            actions.Children.Add(Ui.Secondary("Move up", () => MoveCategory(ci, ci - 1), "Show this category higher").With(b => b.IsEnabled = ci > 0));
            actions.Children.Add(Gap(Ui.Secondary("Move down", () => MoveCategory(ci, ci + 2), "Show this category lower").With(b => b.IsEnabled = ci < _cats.Count - 1)));
            actions.Children.Add(Gap(Ui.Secondary("Remove", () => RemoveCategory(ci), "Take this category and its fields off the layout").With(b => b.IsEnabled = _cats.Count > 1)));
            panel.Children.Add(actions);
            return scroll;
        }
        var cf = cat.Fields[fi];
        var field = FieldOf(cf.FieldName);
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(Ui.Glyph(TypeGlyph(field?.Type), 14, Ui.Brush("Brand")).With(g => g.Margin = new Thickness(0, 2, 8, 0)));
        header.Children.Add(Ui.Text(cf.Shown, false, 15, true));
        panel.Children.Add(header);
        panel.Children.Add(Ui.Text(cf.FieldName + ", " + (field?.Type.DisplayName() ?? "not in the workspace"), true, 12));
        panel.Children.Add(Label("Label on the review page"));
        // A blank label is stored as null, so the field's own name shows; an unchanged value
        // records nothing.
        panel.Children.Add(Box(cf.Label ?? "", "Label", v => { var s = v.Trim(); if ((s.Length == 0 ? null : s) != cf.Label) Mutate(f => f with { Label = s.Length == 0 ? null : s }); }, "Blank: the field's own name"));
        var required = Ui.Switch(cf.Required, "Required");
        required.Click += (_, _) => Mutate(f => f with { Required = required.IsChecked == true });
        panel.Children.Add(Label("Required (it must be filled in to save)"));
        panel.Children.Add(required);
        var readOnly = Ui.Switch(cf.ReadOnly, "Read only");
        readOnly.Click += (_, _) => Mutate(f => f with { ReadOnly = readOnly.IsChecked == true });
        panel.Children.Add(Label("Read only (reviewers see it but can't change it)"));
        panel.Children.Add(readOnly);
        panel.Children.Add(Label("Help note"));
        var tip = Box(cf.Help ?? "", "Help note", v => { var s = v.Trim(); if ((s.Length == 0 ? null : s) != cf.Help) Mutate(f => f with { Help = s.Length == 0 ? null : s }); }, "A short note under the field, such as when to pick each choice");
        tip.Height = 60;
        tip.AcceptsReturn = false;
        tip.TextWrapping = TextWrapping.Wrap;
        tip.VerticalContentAlignment = VerticalAlignment.Top;
        panel.Children.Add(tip);
        panel.Children.Add(Label("Starts as (on documents where it's blank)"));
        // Blank is stored as null; an unchanged value records nothing.
        panel.Children.Add(DefaultEditor(cf, field, v => { if ((v.Length == 0 ? null : v) != cf.Default) Mutate(f => f with { Default = v.Length == 0 ? null : v }); }));
        var moveTo = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(moveTo, "Category");
        // Untitled categories are listed as "(no title)"; the list order matches the categories,
        // so the selected index is the category index.
        foreach (var c in _cats) moveTo.Items.Add(c.Name.Length > 0 ? c.Name : "(no title)");
        moveTo.SelectedIndex = ci;
        moveTo.SelectionChanged += (_, _) =>
        {
            if (moveTo.SelectedIndex < 0 || moveTo.SelectedIndex == ci) return;
            // The field goes to the end of the chosen category.
            MoveFieldTo(new Payload("field", ci, fi, cf.FieldName), moveTo.SelectedIndex, _cats[moveTo.SelectedIndex].Fields.Count);
        };
        panel.Children.Add(Label("Category"));
        panel.Children.Add(moveTo);
        // fi - 1 inserts before the previous field; fi + 2 lands after the next one once
        // MoveFieldTo adjusts for the removal.
        actions.Children.Add(Ui.Secondary("Move up", () => MoveFieldTo(new Payload("field", ci, fi, cf.FieldName), ci, fi - 1), "Show this field earlier").With(b => b.IsEnabled = fi > 0));
        actions.Children.Add(Gap(Ui.Secondary("Move down", () => MoveFieldTo(new Payload("field", ci, fi, cf.FieldName), ci, fi + 2), "Show this field later").With(b => b.IsEnabled = fi < cat.Fields.Count - 1)));
        actions.Children.Add(Gap(Ui.Secondary("Remove", () => RemoveField(ci, fi), "Take this field off the layout. The field and its values stay in the workspace.")));
        panel.Children.Add(actions);
        return scroll;

        // Replaces the entry at fi with a changed copy, reading the current entry inside the
        // change so successive edits build on each other rather than on the cf this panel was
        // drawn with.
        void Mutate(Func<CodingField, CodingField> change) => Change(() => cat.Fields[fi] = change(cat.Fields[fi]));
    }

    /// <summary>How to type the field's starting value: Yes or No for a yes or no field, the
    /// workspace's choices in a list for a one-choice field, otherwise as text. Blank means start empty.</summary>
    private FrameworkElement DefaultEditor(CodingField cf, Field? field, Action<string> set)
    {
        // Yes/No and single-choice fields get a list; every other type gets a text box.
        if (field is not null && (field.Type == FieldType.YesNo || field.Type == FieldType.SingleChoice))
        {
            var options = new List<string> { "(blank)" };
            options.AddRange(field.Type == FieldType.YesNo ? new[] { "Yes", "No" } : _project.Fields.OrderedChoices(field.Name));
            var combo = new ComboBox { Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ItemsSource = options };
            AutomationProperties.SetName(combo, "Starts as");
            // The stored default is matched to a list item ignoring case; no match shows
            // "(blank)".
            combo.SelectedItem = options.FirstOrDefault(o => string.Equals(o, cf.Default, StringComparison.OrdinalIgnoreCase)) ?? "(blank)";
            // Index 0 is "(blank)", passed as an empty string, which the caller stores as null.
            combo.SelectionChanged += (_, _) => set(combo.SelectedIndex <= 0 ? "" : (string)combo.SelectedItem!);
            return combo;
        }
        // Other types get a free text box with a format hint; the text isn't checked here.
        var hint = field?.Type switch
        {
            FieldType.MultiChoice => "Choices separated by ;",
            FieldType.Date => "A date, such as 03/14/2024",
            FieldType.DateTime => "A date and time, such as 03/14/2024 09:30",
            FieldType.Integer or FieldType.Decimal => "A number",
            FieldType.Time => "A time, such as 09:30",
            _ => "Text it starts with",
        };
        var box = Box(cf.Default ?? "", "Starts as", v => set(v.Trim()), hint);
        var host = new StackPanel();
        host.Children.Add(box);
        host.Children.Add(Ui.Text(hint, true, 11.5));
        return host;
    }

    /// <summary>
    /// A text box that commits on focus loss or Enter, and only when its text differs from the last
    /// committed value, held in last.
    /// </summary>
    private TextBox Box(string text, string name, Action<string> commit, string? tip = null)
    {
        var box = new TextBox { Text = text, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = tip };
        AutomationProperties.SetName(box, name);
        var last = text;
        // last is updated at once and the commit is queued, so a second event before it runs
        // doesn't commit the same text twice.
        async void CommitLater()
        {
            if (box.Text == last) return;
            last = box.Text;
            // Not during the event's own dispatch: taking the text out of the layout re-draws this
            // column, which swaps the control away while its own commit is still running.
            await Dispatcher.BeginInvoke(() => commit(last));
        }
        // Focus loss and Enter both go through the queued path; the pending action set on focus
        // commits synchronously, for Save and Close, which read the layout straight after.
        box.LostKeyboardFocus += (_, _) => CommitLater();
        box.KeyDown += (_, e) => { if (e.Key == Key.Return) CommitLater(); };
        // While the box has focus, saving or closing writes out what it holds.
        box.GotKeyboardFocus += (_, _) => _commitPending = () => { if (box.Text != last) { last = box.Text; commit(last); } };
        return box;
    }

    private static TextBlock Label(string text) => new() { Text = text, Foreground = Ui.Muted, FontSize = 12, Margin = new Thickness(0, 12, 0, 4), TextWrapping = TextWrapping.Wrap };

    private static Button Gap(Button b) => b.With(x => x.Margin = new Thickness(6, 0, 0, 6));

    /// <summary>
    /// Mutable working copy of one category; the editor offers 1 to 3 columns.
    /// </summary>
    private sealed class Cat
    {
        public bool Collapsed { get; set; }
        public string Name { get; set; } = "";
        public int Columns { get; set; } = 1;
        public List<CodingField> Fields { get; } = [];
    }

    /// <summary>
    /// Selected is kept as plain indices and checked by Restore against the restored layout.
    /// </summary>
    private sealed record Snapshot(string Name, CodingLayout Layout, bool UseOnReview, (int, int)? Selected);

    /// <summary>
    /// Kind is "cat", "field" (a tile, with its category and field indices) or "new" (a workspace
    /// field by Name, with indices of -1).
    /// </summary>
    internal sealed record Payload(string Kind, int Cat, int Field, string? Name)
    {
        /// <summary>
        /// Invariant formatting, so the numbers parse back the same in any culture; Name goes last.
        /// </summary>
        public override string ToString() => FormattableString.Invariant($"{Kind}|{Cat}|{Field}|{Name}");

        public static Payload? Parse(string? text)
        {
            // Splitting into at most four parts keeps any "|" in the name inside the last part; a
            // null name travels as empty and comes back as null.
            var parts = text?.Split('|', 4);
            // Text with fewer than four parts isn't a payload, and Parse returns null.
            if (parts is null || parts.Length != 4) return null;
            return new Payload(parts[0], int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture), int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture), parts[3].Length > 0 ? parts[3] : null);
        }
    }
}
