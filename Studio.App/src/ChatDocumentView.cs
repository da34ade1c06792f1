using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Studio.Core.Chat;
using Studio.Core.Storage;

namespace Studio.App;

/// <summary>What the chat view may do with the document's messages: make new documents from the ticked ones or from
/// the saved selections (<see cref="Make"/>: the picks, and whether the saved selections are meant), and open another
/// document by its id.</summary>
public sealed record ChatPieceHooks(string DocId, Func<IReadOnlyCollection<int>, bool, bool> Make, Action<string> Open);

/// <summary>
/// The viewer's Chat tab: a conversation brought in as chat, message by message with who and when. With hooks the
/// messages can be ticked and made into documents of their own; with an edit action the conversation's details can be
/// changed.
/// </summary>
internal sealed class ChatDocumentView : DockPanel
{
    private readonly List<(CheckBox Box, int Index)> _boxes = [];

    public ChatDocumentView(ChatStore chat, string conversationId, Action? edit, ChatPieceHooks? hooks)
    {
        var conversation = chat.Conversations().FirstOrDefault(c => c.Id == conversationId);
        var people = chat.People().GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First().Name);
        var events = chat.EventsOf(conversationId);

        // The header: the conversation, and what can be done with it.
        var bar = new WrapPanel { Margin = new Thickness(10, 8, 10, 6) };
        bar.Children.Add(new TextBlock
        {
            Text = (conversation?.Name is { Length: > 0 } name ? name : "Conversation") + (conversation is null ? "" : "  ·  " + conversation.Platform),
            FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0),
        });
        bar.Children.Add(new TextBlock { Text = $"{events.Count(e => e.Type == ChatEventType.Message):N0} messages", Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) });
        if (edit is not null)
            bar.Children.Add(Button("Details…", "Change the conversation's name and details", edit));
        if (hooks is not null)
        {
            bar.Children.Add(Button("New document from ticked", "Make a document of the ticked messages (with the ones they reply to)",
                () =>
                {
                    var picks = _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Index).ToList();
                    if (picks.Count > 0)
                        hooks.Make(picks, false);
                }));
            bar.Children.Add(Button("Keep selection…", "Save the ticked messages by name, to make documents of later", () =>
                {
                    var picks = _boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Index).ToList();
                    if (picks.Count == 0)
                        return;
                    var name = IdDialog.Ask(Window.GetWindow(this), "Keep the selection", $"A name for the {picks.Count:N0} ticked messages.", "", "Keep")?.Trim();
                    if (!string.IsNullOrEmpty(name))
                        chat.KeepSelection(conversationId, name, picks);
                }));
            bar.Children.Add(Button("From saved selections…", "Make a document of each saved selection", () => hooks.Make([], true)));
            if (chat.OriginalOf(hooks.DocId) is { } original)
                bar.Children.Add(Button("Made from " + original, "Open the document this one was made from", () => hooks.Open(original)));
        }
        SetDock(bar, Dock.Top);
        Children.Add(bar);

        // The messages, in order; a message's place in the conversation is what a pick names.
        var list = new ListBox { BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch };
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
        for (int i = 0; i < events.Count; i++)
        {
            var e = events[i];
            var row = new DockPanel { Margin = new Thickness(4, 3, 4, 3) };
            if (hooks is not null && e.Type == ChatEventType.Message)
            {
                var box = new CheckBox { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 8, 0) };
                _boxes.Add((box, i));
                SetDock(box, Dock.Left);
                row.Children.Add(box);
            }
            string who = e.Participant is { } id ? people.GetValueOrDefault(id, id) : "";
            var head = new TextBlock
            {
                Text = (who.Length > 0 ? who + "   " : "") + (e.Timestamp is { } at ? at.ToString("d MMM yyyy HH:mm") : "")
                    + (e.Type == ChatEventType.Message ? "" : "   (" + e.Type.ToString().ToLowerInvariant() + ")"),
                FontWeight = FontWeights.SemiBold,
                Foreground = e.Type == ChatEventType.Message ? Brushes.Black : Brushes.Gray,
            };
            SetDock(head, Dock.Top);
            row.Children.Add(head);
            var text = e.Deleted ? "(deleted)" : e.Body;
            if (e.Attachments.Count > 0)
                text += (text.Length > 0 ? "\n" : "") + $"[{e.Attachments.Count:N0} attachment{(e.Attachments.Count == 1 ? "" : "s")}]";
            row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap });
            list.Items.Add(row);
        }
        if (events.Count == 0)
            list.Items.Add(new TextBlock { Text = "This conversation has no messages.", Margin = new Thickness(8) });
        Children.Add(list);
    }

    private static Button Button(string text, string tip, Action run)
    {
        var button = new Button { Content = text, ToolTip = tip, Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
        button.Click += (_, _) => run();
        return button;
    }
}
