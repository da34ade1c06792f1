/*
 * Builds and shows a modal form that turns ticked chat messages, or several saved selections, into
 * the settings for new documents. Ask stacks sections into one panel: a summary or one checkbox
 * per saved selection, then people, coding and control-number choices. It then hands the panel to
 * IdDialog.Form along with a validate callback. The control-number previews come from
 * ChatPieces.NextDocIds and are recomputed whenever a saved-selection box changes, because the
 * number of documents to make changes the ids. On confirmation the choices are written to the
 * shared _last before one PieceSettings per document is returned.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.Chat;
using Studio.Core.Storage;
using Studio.Formats.Chat;

namespace Studio.App;

/// <summary>The window that makes a document out of chat selections.</summary>
internal static class ChatPieceDialog
{
    /// <summary>The last choices, shared between the single form and the batch, so the second one
    /// opens the way the first was left. People, coding and numbering are decisions about what kind
    /// of source this is and how it is being kept; none of them is about one document.</summary>
    private static (PiecePeople People, PieceCoding Coding, long LayoutId, PieceNumbering Numbering)
        _last = (PiecePeople.Everyone, PieceCoding.All, 0, PieceNumbering.Suffix);

    /// <summary>What there is to choose: this document's selection, or the saved selections when there
    /// are some. Gives one set of settings for each document to make, or null when the form is cancelled.</summary>
    public static IReadOnlyList<PieceSettings>? Ask(System.Windows.Window owner, Project project, string docId,
        IReadOnlyList<ChatEvent> events, IReadOnlyCollection<int> picks, IReadOnlyList<(string Name, IReadOnlyList<int> Picks)>? saved,
        string folder, Action<IdDialog>? loaded = null)
    {
        var people = project.Chat.People().ToDictionary(p => p.Id);
        // Null when the document has no known conversation, in which case the participant count is
        // left off the Everyone label.
        var conversation = project.Chat.Conversations().FirstOrDefault(c => c.Id == project.Chat.ConversationOf(docId));

        var body = new StackPanel();
        // Each saved selection's checkbox with its name and picks; savedSets, validate and the
        // result all read the ticks from here.
        var setBoxes = new List<(CheckBox Box, string Name, IReadOnlyList<int> Picks)>();

        if (saved != null)
        {
            Section(body, "Saved selections", true);
            foreach (var (name, savedPicks) in saved)
            {
                // WithParents gives the set widened with the messages replied to and how many were
                // added; the label shows that set's size and names the reply count only when it is
                // above zero.
                var (pieceSet, reply) = ChatPieces.WithParents(events, savedPicks);
                var box = new CheckBox { IsChecked = true, Margin = new Thickness(0, 2, 0, 4), Content = new TextBlock
                {
                    Text = name + " · " + Messages(pieceSet.Count) + (reply > 0 ? $" (with {reply:N0} they reply to)" : ""),
                    TextWrapping = TextWrapping.Wrap
                }};
                // The visible content carries counts, so screen readers get only the selection's
                // name.
                AutomationProperties.SetName(box, name);
                setBoxes.Add((box, name, savedPicks));
                body.Children.Add(box);
            }
        }
        else
        {
            // Only the reply count is used here; the message count shown is the ticked picks
            // themselves.
            var (pieceSet, reply) = ChatPieces.WithParents(events, picks);
            body.Children.Add(new TextBlock
            {
                Text = Messages(picks.Count) + " ticked" + (reply > 0 ? ", plus " + Messages(reply) + " they reply to, so every reply keeps the message it answers." : ".")
                     + " The new document is an RSMF file of its own, with only these messages and their attachments.",
                TextWrapping = TextWrapping.Wrap, Foreground = Muted
            });
        }

        Section(body, "People");
        var everyone = Radio(body, "People", "Everyone in the conversation" + (conversation == null ? "" : $" ({conversation.Participants.Count:N0})"),
            "Who took part stays as it was.");
        // The count is the distinct non-null participants of the ticked messages plus their
        // parents, shown only for a single selection.
        var onlyListed = Radio(body, "People", "Only the people who wrote these messages" + (saved == null ? $" ({ChatPieces.WithParents(events, picks).Item1.Select(i => events[i].Participant).OfType<string>().Distinct().Count():N0})" : ""),
            "Everyone else is left out of the new document's list of people.");
        (_last.People == PiecePeople.OnlyListed ? onlyListed : everyone).IsChecked = true;

        Section(body, "Coding to copy");
        var layouts = project.CodingLayouts.All();
        var all = Radio(body, "Coding", $"All of {docId}'s coding", "Every field filled in on it is copied.");
        var layoutCoding = Radio(body, "Coding", "The fields on a coding layout",
            layouts.Count == 0 ? "This workspace has no coding layouts yet." : "");
        var layoutPick = new ComboBox
        {
            ItemsSource = layouts, DisplayMemberPath = "Name", Height = 26,
            Margin = new Thickness(24, 0, 0, 8), VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = false
        };
        AutomationProperties.SetName(layoutPick, "Coding layout");
        // Restores the last layout if it still exists, else the first; null when the workspace has
        // none.
        layoutPick.SelectedItem = layouts.FirstOrDefault(l => l.Id == _last.LayoutId) ?? layouts.FirstOrDefault();
        // With no layouts the radio is disabled and the combo is never added, so it cannot be
        // picked.
        if (layouts.Count == 0) layoutCoding.IsEnabled = false;
        else body.Children.Add(layoutPick);
        // These handlers are attached before the last choice is restored, so restoring Layout
        // fires Checked and enables the combo.
        layoutCoding.Checked += (_, _) => layoutPick.IsEnabled = true;
        layoutCoding.Unchecked += (_, _) => layoutPick.IsEnabled = false;
        // When the last choice was Layout but no layouts exist any more, the restore falls back to
        // All.
        var none = Radio(body, "Coding", "None", "The new document starts with no coding.");
        (_last.Coding == PieceCoding.None ? none : _last.Coding == PieceCoding.Layout && layouts.Count > 0 ? layoutCoding : all).IsChecked = true;

        Section(body, "Control number");
        var numberings = new[]
        {
            (PieceNumbering.Suffix, "The original's number with a suffix"),
            (PieceNumbering.New, "A new number"),
            (PieceNumbering.Continue, "The next number in this workspace")
        };
        var numberRadios = new List<(RadioButton Radio, PieceNumbering Mode, TextBlock Note)>();
        foreach (var (mode, text) in numberings)
        {
            var radio = Radio(body, "Numbering", text, "");
            // Radio puts the note second in its StackPanel and collapses it when empty; it is
            // forced visible so refresh can fill it.
            var note = (TextBlock)((StackPanel)radio.Content!).Children[1];
            note.Visibility = Visibility.Visible;
            numberRadios.Add((radio, mode, note));
        }
        // Fills every numbering option's note, not just the checked one, using the current count
        // of documents to make.
        void refresh()
        {
            foreach (var (radio, mode, note) in numberRadios)
            {
                var (ids, problem) = ChatPieces.NextDocIds(project, docId, mode, savedSets(), "CHAT", 6);
                // A problem is shown in the Danger brush; otherwise one id, or the first and last,
                // as in two documents giving a range of two ids.
                note.Text = problem is not null ? problem : ids.Count == 1 ? "It will be " + ids[0] + "." : $"They will be {ids[0]} to {ids[^1]}.";
                note.Foreground = problem is null ? Muted : (Brush)Application.Current.FindResource("Danger");
            }
        }
        refresh();
        // Ticking or unticking a saved selection changes how many ids are needed, so every preview
        // is redone.
        foreach (var (box, _, _) in setBoxes) { box.Checked += (_, _) => refresh(); box.Unchecked += (_, _) => refresh(); }
        (numberRadios.FirstOrDefault(r => r.Mode == _last.Numbering).Radio ?? numberRadios[0].Radio).IsChecked = true;

        // Caps the form's body at 520 pixels and scrolls beyond that.
        var scroll = new ScrollViewer { Content = body, MaxHeight = 520, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Returns the first problem found, checked in order, or the NextDocIds problem, which is
        // null when the choices can go ahead.
        string? validate()
        {
            if (saved != null && setBoxes.All(b => b.Box.IsChecked != true)) return "Tick at least one saved selection.";
            if (layoutCoding.IsChecked == true && layoutPick.SelectedItem == null) return "Pick the coding layout whose fields are copied.";
            var (_, problem) = ChatPieces.NextDocIds(project, docId, chosenNumbering(), savedSets(), "CHAT", 6);
            return problem;
        }
        // Title, text and button wording follow the mode; TestLoaded is used when the caller gave
        // no loaded callback.
        bool go() => IdDialog.Form(owner, saved == null ? "New document from " + Messages(picks.Count) : "New documents from saved selections",
            saved == null
                ? $"Made from {docId}. It links back to it, and {docId} lists it among the pieces made from this chat."
                : "Each saved selection ticked becomes a document of its own, made from " + docId + ".",
            scroll, saved == null ? "Make it" : "Make them", validate, 520, loaded ?? TestLoaded);
        // Cancelling returns before _last is touched, so the last confirmed choices stay.
        if (!go()) return null;

        var people2 = onlyListed.IsChecked == true ? PiecePeople.OnlyListed : PiecePeople.Everyone;
        var coding = layoutCoding.IsChecked == true ? PieceCoding.Layout : none.IsChecked == true ? PieceCoding.None : PieceCoding.All;
        // Taken from the combo even when the coding isn't Layout; 0 when there are no layouts.
        var layoutId = (layoutPick.SelectedItem as CodingLayout)?.Id ?? 0;
        var numbering = chosenNumbering();
        _last = (people2, coding, layoutId, numbering);

        // One settings per ticked saved selection, labelled with its name; a single selection
        // gives one with no label.
        return saved != null
            ? setBoxes.Where(b => b.Box.IsChecked == true).Select(b => settingsFor(b.Picks.ToList(), b.Name)).ToList()
            : [settingsFor(picks, null)];

        // Never below one, so previews still show an id while no saved box is ticked; validate
        // blocks that case itself.
        int savedSets() => saved == null ? 1 : Math.Max(1, setBoxes.Count(b => b.Box.IsChecked == true));
        // The restore step always checks one numbering radio, so First finds one.
        PieceNumbering chosenNumbering() => numberRadios.First(r => r.Radio.IsChecked == true).Mode;
        // Every document shares the same choices and differs only in its picks and label.
        PieceSettings settingsFor(IReadOnlyCollection<int> p, string? label) => new()
        {
            DocId = docId, Picks = p, People = people2, Coding = coding, LayoutId = layoutId,
            Numbering = numbering, Folder = folder, Label = label
        };
    }

    /// <summary>
    /// Looked up from application resources on every use, so a changed theme brush is picked up.
    /// </summary>
    private static Brush Muted => (Brush)Application.Current.FindResource("TextMuted");
    /// <summary>
    /// The first header drops its top margin so the form doesn't open with a gap.
    /// </summary>
    private static void Section(Panel body, string text, bool first = false) => body.Children.Add(new TextBlock
    {
        Text = text, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("Brand"),
        Margin = new Thickness(0, first ? 0 : 14, 0, 6)
    });
    /// <summary>
    /// A radio whose content is a StackPanel of the label and a smaller muted note; the numbering
    /// section relies on this layout.
    /// </summary>
    private static RadioButton Radio(Panel body, string group, string text, string note)
    {
        var content = new StackPanel();
        content.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap, Foreground = Muted, FontSize = 12, Margin = new Thickness(0, 1, 0, 0), Visibility = note.Length > 0 ? Visibility.Visible : Visibility.Collapsed });
        var radio = new RadioButton { GroupName = group, Content = content, Margin = new Thickness(0, 0, 0, 6),
            VerticalContentAlignment = VerticalAlignment.Top };
        AutomationProperties.SetName(radio, text);
        body.Children.Add(radio);
        return radio;
    }
    /// <summary>
    /// For example 1 gives "1 message" and 1200 gives "1,200 messages" in the current culture's
    /// grouping.
    /// </summary>
    private static string Messages(int n) => n == 1 ? "1 message" : $"{n:N0} messages";

    /// <summary>Handed to the form when it has loaded, whenever Ask is given no callback of its own.</summary>
    internal static Action<IdDialog>? TestLoaded;
}
