/*
 * Builds and shows one modal dialog window in several shapes: a message with up to three buttons,
 * a problem report with an optional send step, a text prompt, a hidden-secret prompt, a list of
 * radio choices, and a form the caller supplies. Each static helper creates a fresh window, fills
 * the shared header, icon and message from the XAML, and inserts its own controls next to InputBox
 * or DetailsExpander. It then adds buttons through AddButton and blocks in ShowDialog. Buttons,
 * Escape and the close control write _choice before closing, and the helper reads it afterwards;
 * the primary button first runs _check, which can keep the window open with an error shown.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Studio.Core.ErrorReports;

namespace Studio.App;

// Inside the namespace, so Media means WPF's, not Studio.Media.
using Media = System.Windows.Media;

public partial class IdDialog : Window
{
    /// <summary>
    /// Starts as Cancel, so a window closed by any path that never sets it is reported as
    /// cancelled.
    /// </summary>
    private IdDialogChoice _choice = IdDialogChoice.Cancel;
    /// <summary>
    /// Validator for the primary button, set only by Ask and Form: it returns an error message to
    /// show, or null to let the dialog close. When it is null, the primary button closes the dialog
    /// without any check.
    /// </summary>
    private Func<string, string> _check;

    /// <summary>
    /// Private, so a dialog is only built and shown through the static helpers below.
    /// </summary>
    private IdDialog() { InitializeComponent(); }

    /// <summary>One to three buttons (primary, optional secondary, optional cancel). Returns the button that was pressed.</summary>
    public static IdDialogChoice Show(Window owner, IdDialogKind kind, string title,
        string message, string primary = "OK", string secondary = null,
        string cancel = null, string details = null)
    {
        // The buttons are added in the order cancel, secondary, primary, so the primary one always
        // sits last in the Buttons panel.
        var dialog = new IdDialog();
        // The owner is used only while it is visible; otherwise the dialog centres on the screen
        // instead of on a window.
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        // An empty or whitespace-only message collapses its block rather than leaving a blank gap
        // under the title.
        dialog.MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        // The details expander stays at its XAML visibility unless there is text to put in it.
        if (!string.IsNullOrWhiteSpace(details))
        {
            dialog.DetailsText.Text = details;
            dialog.DetailsExpander.Visibility = Visibility.Visible;
        }

        // Each kind has its own glyph, ink and pale round backing.
        var (glyph, foreground, background) = kind switch
        {
            IdDialogKind.Question => ("\uE9CE", "#0F5257", "#E2EFEF"),
            IdDialogKind.Warning => ("\uE7BA", "#B42318", "#FBEAE8"),
            IdDialogKind.Problem => ("\uEA39", "#B42318", "#FBEAE8"),
            _ => ("\uE946", "#0F5257", "#E2EFEF")
        };
        dialog.IconGlyph.Text = glyph;
        dialog.IconGlyph.Foreground = Brush(foreground);
        dialog.IconBox.Background = Brush(background);

        if (cancel != null) dialog.AddButton(cancel, IdDialogChoice.Cancel, false);
        if (secondary != null) dialog.AddButton(secondary, IdDialogChoice.Secondary, false);
        var main = dialog.AddButton(primary, IdDialogChoice.Primary, true);
        main.IsDefault = true;
        // Focus is moved once the window has loaded, so the first Enter or Space acts on the
        // primary button.
        dialog.Loaded += (_, _) => main.Focus();

        dialog.ShowDialog();
        // ShowDialog returns only after a button, Escape or the close control has set _choice and
        // closed the window.
        return dialog._choice;
    }

    /// <summary>
    /// A problem note (kind, where, the code behind it — never document text, file names, names,
    /// document numbers, or a location) and an offer to send it to Valvarex. Sent means it is
    /// queued on this computer and delivered when it can be. OK closes it. The user asking for it
    /// is the consent; the details text is the application information they'd copy into an email.
    /// </summary>
    public static void ShowProblem(Window owner, string title, string message, string details, ErrorReport report)
    {
        // Without a report there is nothing to send, so this falls back to a plain Problem dialog
        // with the same text and details.
        if (report == null) { Show(owner, IdDialogKind.Problem, title, message, details: details); return; }
        var dialog = new IdDialog();
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        // Unlike Show, the details are set and revealed even when they are empty.
        dialog.DetailsText.Text = details;
        dialog.DetailsExpander.Visibility = Visibility.Visible;
        dialog.IconGlyph.Text = "\uEA39";
        dialog.IconGlyph.Foreground = Brush("#B42318");
        dialog.IconBox.Background = Brush("#FBEAE8");

        // A small note to put with it: what they were doing — kind of thing, or a link — never their documents.
        var notePanel = new StackPanel { Margin = new Thickness(0, 14, 0, 0), Visibility = Visibility.Collapsed };
        notePanel.Children.Add(new TextBlock { Text = "What were you doing when it happened? (optional)", Foreground = Brush("#3A4656") });
        // AcceptsReturn keeps Enter a line break: New line reaches the text box instead of pressing the dialog's default button.
        var note = new TextBox { Style = (Style)dialog.FindResource("FormBox"), Margin = new Thickness(0, 6, 0, 0), Height = 72, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, VerticalContentAlignment = VerticalAlignment.Top, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        notePanel.Children.Add(note);
        notePanel.Children.Add(new TextBlock { Text = "Valvarex gets the kind of error and where in the program it happened. Document text, file and folder names, workspace names, document numbers and your Windows user name are taken out first, from your note too.", Foreground = Brush("#6B7685"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        var result = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
        // The note panel and the result line are placed in whatever panel holds the details
        // expander; if that parent is not a Panel, neither is added. Example: with the expander at
        // index 3, the note panel goes in at 3 and pushes the expander to 4, then the result goes
        // in at 4, giving note, result, expander.
        if (dialog.DetailsExpander.Parent is Panel parent)
        {
            var index = parent.Children.IndexOf(dialog.DetailsExpander);
            parent.Children.Insert(index, notePanel);
            parent.Children.Insert(parent.Children.IndexOf(dialog.DetailsExpander), result);
        }

        var send = new Button { Content = "Send this error to Valvarex", Style = (Style)dialog.FindResource("SecondaryButton") };
        send.Click += (_, _) =>
        {
            // Sending takes two presses: the first press only opens the note box, renames the
            // button to Send and focuses the box.
            if (notePanel.Visibility != Visibility.Visible) // first press reveals the optional note box, so it can be filled in before sending
            {
                notePanel.Visibility = Visibility.Visible;
                send.Content = "Send";
                note.Focus();
                return;
            }
            // SendByHand gets the note as typed; the notice below tells the user what is removed
            // from it before it leaves.
            var sent = ErrorReporting.SendByHand(report, note.Text);
            notePanel.Visibility = System.Windows.Visibility.Collapsed;
            // The button is disabled after the attempt, whether it worked or not, so the same
            // report cannot be queued twice from this window.
            send.IsEnabled = false;
            send.Content = sent ? "Sent" : "Not sent";
            result.Text = sent
                ? "Thank you. It's on its way to Valvarex (if this computer is offline, it goes the next time it can)."
                : "It couldn't be saved to send. Copy the technical details below and email them to support instead.";
            result.Foreground = Brush(sent ? "#0F5257" : "#B42318");
            result.Visibility = Visibility.Visible;
        };
        // Added before OK, so the send button sits to the left of the closing button.
        dialog.Buttons.Children.Add(send);

        // OK is a Primary button, but _check is never set here, so it always closes the dialog.
        var close = dialog.AddButton("OK", IdDialogChoice.Primary, true);
        close.Margin = new Thickness(8, 0, 0, 0);
        close.IsDefault = true;
        dialog.Loaded += (_, _) => close.Focus();
        dialog.ShowDialog();
    }

    /// <summary>A text box, one line unless multiLine is set. Returns null if the attorney cancels.</summary>
    public static string Ask(Window owner, string title, string message,
        string initial = "", string primary = "Save", Func<string, string> check = null, bool multiLine = false)
    {
        var dialog = new IdDialog();
        // A multi-line box takes Enter as a new line, grows to 120 high and scrolls when its text
        // overflows.
        if (multiLine)
        {
            dialog.InputBox.AcceptsReturn = true;
            dialog.InputBox.TextWrapping = TextWrapping.Wrap;
            dialog.InputBox.Height = 120;
            dialog.InputBox.VerticalContentAlignment = VerticalAlignment.Top;
            dialog.InputBox.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        dialog.IconGlyph.Text = "\uE70F";
        dialog.IconGlyph.Foreground = Brush("#0F5257");
        dialog.IconBox.Background = Brush("#E2EFEF");
        dialog.InputBox.Visibility = Visibility.Visible;
        dialog.InputBox.Text = initial;
        // The check always sees trimmed text. An empty single-line entry is refused before the
        // caller's check runs, while an empty multi-line entry is passed on to the caller's check,
        // which may be null.
        dialog._check = text =>
        {
            if (text.Trim().Length == 0 && !multiLine) return "Type a name.";
            return check?.Invoke(text.Trim());
        };
        dialog.AddButton("Cancel", IdDialogChoice.Cancel, false);
        var main = dialog.AddButton(primary, IdDialogChoice.Primary, true);
        // In multi-line mode the primary button is not the default, so Enter stays in the text box
        // as a line break.
        main.IsDefault = !multiLine;
        // Selecting all of the initial text lets the first keystroke replace it.
        dialog.Loaded += (_, _) => { dialog.InputBox.Focus(); dialog.InputBox.SelectAll(); };
        dialog.ShowDialog();
        // Only Primary returns text, and it is trimmed the same way the check saw it. Cancel,
        // Escape or the close control return null.
        return dialog._choice == IdDialogChoice.Primary ? dialog.InputBox.Text.Trim() : null;
    }

    /// <summary>A single secret, typed with the characters hidden. Returns null if the attorney cancels.</summary>
    public static string AskSecret(Window owner, string title, string message, string primary = "OK")
    {
        var dialog = new IdDialog();
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        dialog.IconGlyph.Text = "";
        dialog.IconGlyph.Foreground = Brush("#0F5257");
        dialog.IconBox.Background = Brush("#E2EFEF");

        // The PasswordBox goes straight after the hidden InputBox. _check stays null, so any
        // password, including an empty one, is accepted.
        var box = new PasswordBox { Height = 28, Margin = new Thickness(0, 12, 0, 0), VerticalContentAlignment = VerticalAlignment.Center };
        if (dialog.InputBox.Parent is Panel parent)
            parent.Children.Insert(parent.Children.IndexOf(dialog.InputBox) + 1, box);

        dialog.AddButton("Cancel", IdDialogChoice.Cancel, false);
        var main = dialog.AddButton(primary, IdDialogChoice.Primary, true);
        main.IsDefault = true;
        dialog.Loaded += (_, _) => box.Focus();
        dialog.ShowDialog();
        // The password is read only after the window has closed, and only when the primary button
        // was pressed.
        return dialog._choice == IdDialogChoice.Primary ? box.Password : null;
    }

    /// <summary>A choice between a few options, each with a note under it. Returns the index picked, or -1.</summary>
    public static int Choose(Window owner, string title, string message,
        IReadOnlyList<(string Label, string Note, bool Enabled)> choices, int selected = 0, string primary = "OK")
    {
        var dialog = new IdDialog();
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        dialog.IconGlyph.Text = "\uE897";
        dialog.IconGlyph.Foreground = Brush("#0F5257");
        dialog.IconBox.Background = Brush("#E2EFEF");

        var panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        var buttons = new List<RadioButton>();
        // Each choice becomes a radio button whose content is the bold label with its note under
        // it. The label is also set as the accessible name, since the content is a panel and has
        // no plain text of its own.
        for (var i = 0; i < choices.Count; i++)
        {
            var (label, note, enabled) = choices[i];
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = label, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (note.Length > 0)
                content.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#5B6673"), Margin = new Thickness(0, 2, 0, 0) });
            var button = new RadioButton { Content = content, GroupName = "IdDialogChoose", Margin = new Thickness(0, 0, 0, 10), IsEnabled = enabled, VerticalContentAlignment = VerticalAlignment.Top };
            System.Windows.Automation.AutomationProperties.SetName(button, label);
            buttons.Add(button);
            panel.Children.Add(button);
        }
        // Falls back to the first enabled option when selected is out of range or names a disabled
        // option. Example: with three choices, selected = 5 and choice 0 disabled, this gives 1.
        // It gives -1 when every option is disabled, and then nothing is checked.
        var selection = selected >= 0 && selected < buttons.Count && buttons[selected].IsEnabled ? selected : buttons.FindIndex(r => r.IsEnabled);
        if (selection >= 0) buttons[selection].IsChecked = true;
        if (dialog.InputBox.Parent is Panel parent)
            parent.Children.Insert(parent.Children.IndexOf(dialog.InputBox) + 1, panel);

        dialog.AddButton("Cancel", IdDialogChoice.Cancel, false);
        var main = dialog.AddButton(primary, IdDialogChoice.Primary, true);
        main.IsDefault = true;
        dialog.ShowDialog();
        // When nothing was checked, FindIndex yields -1 here too, so -1 can mean either a cancel
        // or no option picked.
        return dialog._choice == IdDialogChoice.Primary ? buttons.FindIndex(r => r.IsChecked == true) : -1;
    }

    /// <summary>A prepared block of fields with Cancel and a named button — never the system MessageBox.</summary>
    public static bool Form(Window owner, string title, string message, FrameworkElement content,
        string primary = "OK", Func<string> check = null, double width = 480, Action<IdDialog> loaded = null)
    {
        // The width comes from the caller, defaulting to 480, because the content is supplied from
        // outside.
        var dialog = new IdDialog { Width = width };
        if (owner != null && owner.IsVisible) dialog.Owner = owner; else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        dialog.Title = title;
        dialog.AppNameText.Text = "Valvarex";
        dialog.TitleText.Text = title;
        dialog.MessageText.Text = message;
        dialog.MessageText.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        dialog.IconGlyph.Text = "\uE8A5";
        dialog.IconGlyph.Foreground = Brush("#0F5257");
        dialog.IconBox.Background = Brush("#E2EFEF");
        content.Margin = new Thickness(0, 12, 0, 0);
        if (dialog.InputBox.Parent is Panel panel)
            panel.Children.Insert(panel.Children.IndexOf(dialog.InputBox) + 1, content);
        // The form's check ignores the text box and runs the caller's own check; a null check lets
        // the primary button close the dialog without any check.
        dialog._check = _ => check?.Invoke();
        dialog.AddButton("Cancel", IdDialogChoice.Cancel, false);
        var main = dialog.AddButton(primary, IdDialogChoice.Primary, true);
        main.IsDefault = true;
        // Runs the caller's callback after layout, with the dialog itself, for example so it can
        // focus a field or call PressPrimary.
        if (loaded != null) dialog.Loaded += (_, _) => loaded(dialog);
        dialog.ShowDialog();
        return dialog._choice == IdDialogChoice.Primary;
    }

    /// <summary>
    /// Adds one styled button to the Buttons panel and returns it so the caller can make it the
    /// default or add a margin.
    /// </summary>
    private Button AddButton(string text, IdDialogChoice choice, bool isPrimary)
    {
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource(isPrimary ? "PrimaryButton" : "SecondaryButton")
        };
        button.Click += (_, _) =>
        {
            // Only the primary button runs _check. Cancel and secondary close without any check,
            // even when the input is invalid.
            if (choice == IdDialogChoice.Primary)
            {
                // On an error, the message appears under the input, focus returns to InputBox and
                // the window stays open with _choice unchanged.
                var error = _check?.Invoke(InputBox.Text);
                if (error != null)
                {
                    InputProblem.Text = error;
                    InputProblem.Visibility = Visibility.Visible;
                    InputBox.Focus();
                    return;
                }
            }
            _choice = choice;
            Close();
        };
        Buttons.Children.Add(button);
        return button;
    }

    /// <summary>Presses the primary button through its own checks — called when Enter is struck in a form.</summary>
    internal string PressPrimary()
    {
        // Runs the same check as a primary click, but leaves focus where it is. It returns the
        // error, or null once the dialog is closing, so the form can act on the result.
        var error = _check?.Invoke(InputBox.Text);
        if (error != null)
        {
            InputProblem.Text = error;
            InputProblem.Visibility = Visibility.Visible;
            return error;
        }
        _choice = IdDialogChoice.Primary;
        Close();
        return null;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Escape is caught on the tunnelling preview before any child control sees it, so it
        // cancels even while a text box has focus.
        if (e.Key == Key.Escape) { _choice = IdDialogChoice.Cancel; Close(); e.Handled = true; }
        base.OnPreviewKeyDown(e);
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to still be down, so it is called only in that state.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // The header's close control counts as Cancel, matching Escape.
        _choice = IdDialogChoice.Cancel;
        Close();
    }

    /// <summary>
    /// Parses a hex colour string such as "#0F5257" into a new solid brush on each call.
    /// </summary>
    private static Media.SolidColorBrush Brush(string hex) =>
        new((Media.Color)Media.ColorConverter.ConvertFromString(hex));
}
