/*
 * Builds the License page of the backstage view from three cards: a status card that Refresh
 * rebuilds from LicenseCheck.Current and Seats.Current, a card for pasting or opening a key, and a
 * card showing this computer's code. Refresh keeps the status card's first child, which it casts
 * to a TextBlock and uses as the heading, and replaces everything after it, so every Add appends
 * below that heading. Keys reach Use either from the text box or through OpenFile; Use saves
 * through LicenseCheck.Save, restarts Seats and rebuilds the card. The seat actions await the
 * Seats calls and only open a dialog when the outcome isn't what was asked for; they never call
 * Refresh, which is left to the Seats.Changed handler held while the page is loaded.
 */
namespace Studio.App;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using Studio.Licensing;

/// <summary>Backstage › License: what's licensed and where, the seat and floating seats, and entering a key.</summary>
internal sealed class LicensePage : FilePage
{
    /// <summary>
    /// Status card: child 0 is its heading and stays put, while every child after it belongs to the
    /// last Refresh.
    /// </summary>
    private readonly StackPanel _status;
    private readonly TextBox _keyBox;
    /// <summary>
    /// Inline error under the key box. It is hidden until ShowProblem runs, and Use hides it again
    /// before each new attempt.
    /// </summary>
    private readonly TextBlock _keyProblem;
    public LicensePage() : base("License")
    {
        // The empty title is filled in later: Refresh writes the heading into this card's first
        // child on every rebuild.
        _status = Card("", null);

        var keyCard = Card("Enter a license key",
            "Paste the key from your email or your account page at valvarex.example, or open the key file you were sent. A key you can use on any computer is the same for everyone at your firm. An offline key works on one computer only.");

        _keyBox = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 110,
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 620,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 0),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        AutomationProperties.SetName(_keyBox, "License key");
        keyCard.Children.Add(_keyBox);
        _keyProblem = new TextBlock
        {
            Foreground = (Brush)Application.Current.FindResource("Danger"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 620,
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 6, 0, 0),
        };
        keyCard.Children.Add(_keyProblem);

        var keyActions = new WrapPanel();
        // The lambda reads _keyBox.Text at click time, so whatever is in the box when the button
        // is pressed is what gets checked.
        keyActions.Children.Add(Action("Use this key", () => Use(_keyBox.Text), primary: true));
        keyActions.Children.Add(Action("Open a key file…", OpenFile));
        keyCard.Children.Add(keyActions);

        var codeCard = Card("This computer's code", "For a computer that can't reach the internet: send this code to whoever manages your Valvarex license. They'll send back an offline key that works on this computer only.");
        var code = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        // A read-only TextBox rather than a TextBlock, so the code can still be selected and
        // copied by hand; the Copy handler falls back on exactly that.
        var codeText = new TextBox
        {
            Text = MachineCode.Current,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Strong,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 16, 0),
        };
        AutomationProperties.SetName(codeText, "This computer's code");
        code.Children.Add(codeText);
        // The real handler is attached below because it has to change this button's own Content,
        // and the variable can't be used inside its own initializer.
        var copy = Action("Copy", () => { });
        copy.Margin = new Thickness(0);
        copy.VerticalAlignment = VerticalAlignment.Center;
        copy.Click += (_, _) =>
        {
            // Clipboard.SetText throws ExternalException when another process holds the clipboard.
            // In that case the code is focused and selected so the user can press Ctrl+C instead.
            // "Copied" stays on the button, because Refresh never rebuilds this card.
            try { Clipboard.SetText(MachineCode.Current); copy.Content = "Copied"; }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                codeText.Focus();
                codeText.SelectAll();
            }
        };
        code.Children.Add(copy);
        codeCard.Children.Add(code);

        // Subscribing on Loaded and dropping the subscription on Unloaded means seat changes only
        // redraw a page that is on screen. Refreshing on Loaded picks up anything that changed
        // while the page was away.
        Loaded += (_, _) => { Seats.Changed += OnSeatChanged; Refresh(); };
        Unloaded += (_, _) => Seats.Changed -= OnSeatChanged;
        // Fills the status card straight away, so it already has content before the first Loaded.
        Refresh();
    }

    private void Refresh()
    {
        var status = LicenseCheck.Current();
        var lead = (TextBlock)_status.Children[0];
        // Removes everything after the heading. With only the heading present the count is 0, and
        // nothing is removed.
        _status.Children.RemoveRange(1, _status.Children.Count - 1);

        var license = status.License;
        // No license at all: the trial or no-key text plus a buy link, and an early return, so no
        // facts, seat section or Remove button.
        if (license is null)
        {
            var seats = Seats.Current;
            // Heading priority: trial ended first, then days left, then no key. For example,
            // TrialDaysLeft 3 gives "Free trial: 3 days left" and 1 gives the singular form.
            lead.Text = seats.State == SeatState.TrialEnded
                ? "Your free trial has ended"
                : seats.TrialDaysLeft is { } d
                    ? d == 1 ? "Free trial: 1 day left" : $"Free trial: {d} days left"
                    : "No license key yet";
            // Only the trial-ended notice is drawn in the strong colour (muted is false), so the
            // read-only warning stands out from the usual hint text.
            Add(Text(seats.State == SeatState.TrialEnded
                ? "You can still open workspaces and look at them, but not change anything. Enter your license key below, or buy seats at valvarex.example."
                : seats.TrialDaysLeft is { }
                    ? "Valvarex works fully for 7 days on this computer. After that it's read-only until you enter a license key below."
                    : "Enter the key you were sent below. If you don't have one, start a free trial or buy seats at valvarex.example.",
                muted: seats.State != SeatState.TrialEnded));
            var go = new WrapPanel();
            go.Children.Add(Action("Go to valvarex.example", () => Browse("https://valvarex.example/buy")));
            _status.Children.Add(go);
            return;
        }

        // Any state not listed falls back to the plain heading "License".
        lead.Text = status.State switch
        {
            EntitlementState.Licensed => status.IsOffline ? "Licensed on this computer" : "Licensed",
            EntitlementState.Expired => "This license has ended",
            EntitlementState.WrongMachine => "This key is for a different computer",
            _ => "License",
        };
        Add(Text(status.Summary));
        // The Problem note appears only when the license isn't in the Licensed state, and it is
        // drawn in the strong colour.
        if (status.Problem is { Length: > 0 } note && status.State != EntitlementState.Licensed)
            Add(Text(note, muted: false));

        var facts = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Appends one label/value row. The row index is read before the RowDefinition is added, so
        // the first call lands on row 0, the second on row 1, and so on.
        void Fact(string label, string value)
        {
            var row = facts.RowDefinitions.Count;
            facts.RowDefinitions.Add(new RowDefinition());
            var name = new TextBlock
            {
                Text = label,
                Foreground = Muted,
                Margin = new Thickness(0, 3, 0, 0),
            };
            var v = new TextBlock
            {
                Text = value,
                Foreground = Strong,
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            };
            Grid.SetRow(name, row);
            Grid.SetRow(v, row);
            Grid.SetColumn(v, 1);
            facts.Children.Add(name);
            facts.Children.Add(v);
        }
        // The label column is fixed at 150 so the values line up, and the value column sizes to
        // its text.
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Fact("Licensed to", license.Licensee);
        // An evaluation license reads as a free trial whatever its key type. Otherwise an offline
        // key and a subscription are told apart by IsOffline.
        Fact("Kind", license.Kind == LicenseKind.Evaluation ? "Free trial" : status.IsOffline ? "Offline key for this computer" : "Subscription");
        // Offline keys belong to one computer, so no seat count is shown for them.
        if (!status.IsOffline)
            Fact("Seats", license.Seats == 1 ? "1 person at a time" : $"{license.Seats} people at a time");
        if (license.Expires is { } expires)
            Fact(status.State == EntitlementState.Expired ? "Ended" : "Works through", expires.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture));
        if (status.IsOffline)
            Fact("Internet", "Not needed. This key never checks in.");
        Fact("Key", license.Id);
        _status.Children.Add(facts);

        // Offline keys never get the seat section. AddSeat itself also returns early unless the
        // seat is floating.
        if (!status.IsOffline)
            AddSeat();

        if (status.IsOffline && status.State == EntitlementState.Licensed)
        {
            // Days left is the expiry's DayNumber minus today's local DayNumber. For example, 20
            // days out gives 20, which is at most 30, so the renewal warning shows.
            if (license.Expires is { } soon && soon.DayNumber - DateOnly.FromDateTime(DateTime.Now).DayNumber <= 30)
                Add(Text("An offline key can't renew itself. Ask whoever manages your Valvarex license for a new key before then.", muted: false));
        }

        var actions = new WrapPanel();
        actions.Children.Add(Action("Remove this key from this computer", Remove));
        _status.Children.Add(actions);
    }

    /// <summary>
    /// The snapshot argument is ignored; Refresh reads Seats.Current afresh.
    /// </summary>
    private void OnSeatChanged(SeatSnapshot _) => Refresh();

    /// <summary>The seat section, shown only for a floating license.</summary>
    private void AddSeat()
    {
        var seat = Seats.Current;
        if (!seat.IsFloating) return;

        Add(new TextBlock
        {
            Text = "Your seat",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = Strong,
            Margin = new Thickness(0, 18, 0, 0),
        });
        // Borrowed uses the lease text only when a Lease is present. Otherwise, like every other
        // state, it falls through to BarText, then Headline, then an empty line.
        var line = seat.State switch
        {
            SeatState.Starting => "Asking valvarex.example for a seat…",
            SeatState.Held => "You have a seat. It renews on its own while Valvarex is open and goes back when you close it.",
            SeatState.Borrowed when seat.Lease is { } b
                => "Your seat is kept for working offline until " + b.Expires.ToLocalTime().ToString("dddd, MMMM d 'at' h:mm tt", CultureInfo.InvariantCulture) + ". Nobody else can use it until then, unless you give it back.",
            _ => seat.BarText() ?? seat.Headline ?? "",
        };
        // Muted only while the user can edit and the server is reachable. Any other case is drawn
        // in the strong colour.
        Add(Text(line, muted: seat.CanEdit && seat.State != SeatState.Unreachable));
        // The holder list is left out while a seat is still being requested, and when there are no
        // seats to count.
        if (seat.Seats > 0 && seat.State != SeatState.Starting)
        {
            Add(Text($"{seat.Holders.Count} of {seat.Seats} {(seat.Seats == 1 ? "seat" : "seats")} in use:"));
            var now = DateTimeOffset.UtcNow;
            // The same now is passed here and to CanBeTaken, so the lines and the take buttons are
            // judged at one instant. users[i] is paired with Holders[i] by position.
            var users = seat.HolderLines(now: now).ToList();
            for (var i = 0; i < seat.Holders.Count; i++)
            {
                var holder = seat.Holders[i];
                // A "Use this seat" button is offered only to a user who can't edit, and only
                // beside holders that CanBeTaken at this moment.
                if (!seat.CanEdit && holder.CanBeTaken(now))
                {
                    var row = new WrapPanel();
                    row.Children.Add(Text("•  " + users[i]));
                    var take = Action("Use this seat", () => TakeSeat(holder));
                    take.Margin = new Thickness(12, 4, 0, 0);
                    row.Children.Add(take);
                    _status.Children.Add(row);
                }
                else Add(Text("•  " + users[i]));
            }
        }

        var actions = new WrapPanel();
        // Try again is shown whenever editing is blocked or the server can't be reached.
        if (!seat.CanEdit || seat.State == SeatState.Unreachable)
            actions.Children.Add(Action("Try again", async () => await Seats.TryAgainAsync(), primary: true));
        if (seat.State == SeatState.Held)
        {
            var days = new ComboBox { Width = 90, Margin = new Thickness(0, 12, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // Choices run from 1 to 7 days. Index 6 preselects 7 days, and Borrow receives
            // SelectedIndex + 1, so index 0 means 1 day.
            for (var d = 1; d <= 7; d++)
                days.Items.Add(d == 1 ? "1 day" : $"{d} days");
            days.SelectedIndex = 6;
            AutomationProperties.SetName(days, "How long to keep the seat");
            actions.Children.Add(Action("Keep my seat while I'm offline", () => Borrow(days.SelectedIndex + 1)));
            actions.Children.Add(new TextBlock { Text = "for", Foreground = Muted, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 8, 0) });
            actions.Children.Add(days);
        }
        if (seat.State == SeatState.Borrowed)
            actions.Children.Add(Action("Give the seat back now", ReturnSeat));
        if (actions.Children.Count > 0)
            _status.Children.Add(actions);

        if (seat.State == SeatState.Held)
            Add(Text("Going somewhere with no internet? Keep your seat for up to 7 days before you go, and Valvarex works offline until the time is up."));
    }

    /// <summary>Takes another holder's seat, after asking.</summary>
    private async void TakeSeat(SeatHolder holder)
    {
        var owner = Window.GetWindow(this);
        var away = SeatSnapshot.Away(holder.IdleMinutes(DateTimeOffset.UtcNow));
        // The dialog returns the index of the pressed button. Only 0, "Take the seat", goes on;
        // Cancel or closing the dialog returns here.
        if (IdDialog.Show(owner, IdDialogKind.Question,
                $"Take {holder.User}'s seat?",
                $"{holder.User} hasn't used Valvarex for {away}. Their copy switches to read-only and tells them you have the seat. Anything they've already done is saved.",
                "Take the seat", null, "Cancel") != 0) return;
        var outcome = await Seats.TakeSeatAsync(holder);
        // A dialog appears only when the seat still can't be used and the outcome carries a
        // non-empty reason.
        if (!outcome.CanEdit && outcome.Message is { Length: > 0 } reason)
            IdDialog.Show(owner, IdDialogKind.Information, "The seat couldn't be taken.", reason, "OK");
    }

    /// <summary>Keeps the seat for a few days of work with no internet.</summary>
    private async void Borrow(int days)
    {
        // Success means the state is now Borrowed, and that case shows nothing.
        var outcome = await Seats.BorrowAsync(days);
        if (outcome.State == SeatState.Borrowed) return;

        // Both Unreachable and NoConnection get the connection advice. Any other failure shows the
        // outcome's Headline, or a generic retry line if there is none.
        var unreachable = outcome.State is SeatState.Unreachable or SeatState.NoConnection;
        IdDialog.Show(Window.GetWindow(this), IdDialogKind.Warning,
            "Your seat couldn't be kept for offline work.",
            unreachable
                ? "Valvarex couldn't reach valvarex.example. Check your internet connection and try again before you go offline."
                : outcome.Headline ?? "Try again in a minute.",
            "OK");
    }

    private async void ReturnSeat()
    {
        if (IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question,
                "Give the seat back now?",
                "Someone else at your firm can then use it. Valvarex takes an ordinary seat again, which needs the internet.",
                "Give it back", null, "Cancel") != 0) return;
        var outcome = await Seats.ReturnBorrowedAsync();
        // Still Borrowed after the call means the return didn't go through, so the seat stays
        // borrowed until its lease runs out.
        if (outcome.State == SeatState.Borrowed)
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Warning,
                "The seat couldn't be given back yet.",
                "Valvarex couldn't reach valvarex.example. It's still yours until the time is up. Try again when you're online.",
                "OK");
    }

    private void Use(string text)
    {
        _keyProblem.Visibility = Visibility.Collapsed;
        if (string.IsNullOrWhiteSpace(text)) { ShowProblem("Paste the license key first."); return; }
        LicenseStatus status;
        // Only IOException and UnauthorizedAccessException are caught here, for failures to store
        // the key; any other exception propagates.
        try { status = LicenseCheck.Save(text); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Warning, "Couldn't keep the key",
                "The key is fine, but it couldn't be saved on this computer. Try again, or ask your IT team whether your settings folder can be written to.", "OK", details: e.Message);
            return;
        }
        // No license or a key bound to another computer is shown inline, and the key box is left
        // as it is so the text can be fixed. An expired key still goes on to the success path, but
        // with a warning dialog.
        if (status.License is null || status.State == EntitlementState.WrongMachine)
        {
            ShowProblem(status.Problem ?? "That key can't be used.");
            return;
        }
        _keyBox.Clear();
        // Seats is restarted so it works from the newly saved license before the card is rebuilt.
        Seats.Restart();
        Refresh();
        if (status.State == EntitlementState.Expired)
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Warning, "This license has ended", status.Problem ?? "", "OK");
        else
            IdDialog.Show(Window.GetWindow(this), IdDialogKind.Information, "Thanks, you're licensed", status.Summary, "OK");
    }

    private void OpenFile()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Open a license key file",
            Filter = "License key files (*.txt;*.key)|*.txt;*.key|All files|*.*",
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string text;
        try
        {
            // Files over 64 × 1024 = 65,536 bytes are refused before anything is read.
            if (new FileInfo(dialog.FileName).Length > 64 * 1024)
            {
                ShowProblem("That file is too big to be a license key file.");
                return;
            }
            text = File.ReadAllText(dialog.FileName);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            ShowProblem("That file couldn't be opened. " + e.Message);
            return;
        }
        // File contents go through the same Use path as pasted text, so problems appear under the
        // key box either way.
        Use(text);
    }

    private void Remove()
    {
        if (IdDialog.Show(Window.GetWindow(this), IdDialogKind.Question,
                "Remove the license key?",
                "The key comes off this computer. You can enter it again at any time.",
                "Remove", null, "Cancel") != 0) return;
        // After the key is removed, Seats restarts and Refresh falls into the no-license branch if
        // LicenseCheck.Current no longer has a license.
        LicenseCheck.Remove();
        Seats.Restart();
        Refresh();
    }

    private void ShowProblem(string text)
    {
        _keyProblem.Text = text;
        _keyProblem.Visibility = Visibility.Visible;
    }

    private void Add(UIElement e) => _status.Children.Add(e);

    /// <summary>
    /// Muted by default. Callers pass muted: false for text that must stand out.
    /// </summary>
    private static TextBlock Text(string text, bool muted = true) => new()
    {
        Text = text,
        Foreground = muted ? Muted : Strong,
        TextWrapping = TextWrapping.Wrap,
        MaxWidth = 620,
        HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new Thickness(0, 6, 0, 0),
    };

    private static void Browse(string url)
    {
        // UseShellExecute lets the shell open the URL in the default browser. If that fails, the
        // exception is swallowed and nothing happens.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}
