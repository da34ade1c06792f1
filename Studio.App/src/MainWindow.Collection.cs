/*
 * Builds the link list for a document page's side rail from project data already loaded, and
 * supplies the actions those links run. RailLinks is an iterator, so each source is checked only
 * as the caller enumerates. The order is the privilege log entry, then up to four exhibits, then
 * productions whose number range holds the document, then one chat conversation. Each link carries
 * a glyph, a title, a tooltip line and a click action that opens the matching page.
 */
using System.Collections.Generic;
using System.Linq;
using Studio.Core.PrivilegeLogs;
using Studio.Core.Workspaces;
namespace Studio.App {
public partial class MainWindow {
    // The document page's rail: the rows the record sits on. All
    // local; a record that sits on none of them has none.
    IEnumerable<RailLink> RailLinks(long row, string docId) {
        var project = _project; var d = RailLinksData();
        // The entry is shown only while the privilege log is visible; its id is taken out first so
        // the click action needs nothing else from it.
        if (PrivilegeLogShown && d.Log.TryGetValue(row, out var entry)) {
            var id = entry.Id;
            yield return new RailLink("\uE72E",
                "On privilege log" + (entry.ControlNumber.Length > 0 ? " (" + entry.ControlNumber + ")" : ""),
                PrivilegeText.Name(entry.Status) + ", " + PrivilegeText.Name(entry.Privilege, entry.OtherPrivilege) + ". Click to open the entry.",
                () => OpenLogEntry(id));
        }
        // At most four exhibits, in the grid's own order.
        foreach (var r in ExhibitRows().Where(r => r.Link?.DocumentId == row && r.MarkedIn is not null).Take(4)) {
            string marked = r.MarkedIn.Deponent.Length > 0
                ? r.MarkedIn.Deponent + (r.MarkedIn.Volume.Length > 0 ? " (" + r.MarkedIn.Volume + ")" : "")
                : r.MarkedIn.Title;
            yield return new RailLink("\uE723", r.Name + " in " + marked,
                "Marked at " + r.Where + ". Click to open the transcript there.", () => OpenTranscriptAt(r));
        }
        // Each production pairs a set with the document column that holds its number; a link
        // appears only when ObjectLinks.InRange places that number between the set's first and
        // last numbers.
        if (d.Productions.Count > 0 && project.Documents.Find(docId) is { } doc) {
            foreach (var (set, column) in d.Productions) {
                string? number = doc[column]?.ToString();
                if (!ObjectLinks.InRange(number, set["first_number"], set["last_number"])) continue;
                string volume = set["volume"].Trim();
                yield return new RailLink("\uE7B8", "Produced in " + set.Name + (volume.Length > 0 ? " (" + volume + ")" : ""),
                    "Produced as " + number + ". Click to open the production.", () => OpenSet(set.Id));
            }
        }
        // Each chat step ends the iteration early, so a document with no known conversation gets
        // no chat link.
        if (!project.Chat.Any) yield break;
        var conv = project.Chat.ConversationOf(docId);
        if (conv == null) yield break;
        var chat = project.Chat.Conversations().FirstOrDefault(c => c.Id == conv);
        if (chat is null) yield break;
        var people = project.Chat.People().Where(p => chat.Participants.Contains(p.Id)).Select(p => p.Name).ToList();
        // More than two people collapse to the first two plus a count, so five people give "A, B
        // and 3 more"; with nobody matched, the conversation's own name is used.
        string with = people.Count == 0 ? chat.Name
            : people.Count > 2 ? $"{people[0]}, {people[1]} and {people.Count - 2} more"
            : string.Join(" and ", people);
        yield return new RailLink("\uE8F2", "In chat with " + with,
            chat.Platform + ": " + chat.Name + ". Click to read the conversation in the viewer.", ShowConversationInViewer);
    }

    /// <summary>Shows the privilege log with entry <paramref name="entryId"/> picked.</summary>
    void OpenLogEntry(long entryId) {
        // The page is shown first so that ActiveTab holds the privilege log view; if the tab holds
        // anything else, nothing is selected.
        ShowPage(PrivilegeLogKey, false);
        (ActiveTab?.Content as PrivilegeLogView)?.Select(entryId);
    }

    /// <summary>Opens the transcript the exhibit was marked in, at the line it was marked.</summary>
    void OpenTranscriptAt(ExhibitRow r) {
        if (r.MarkedIn is { } t) OpenTranscript(t.Id, r.At);
    }

    /// <summary>Opens the production set <paramref name="id"/> on its own page.</summary>
    void OpenSet(long id) {
        if (_project is null || new Studio.Core.Sets.ItemStore(_project).Get(id) is not { } item) return;
        OpenKindItem(Studio.App.Pages.SetKinds.ProductionSet, item);
    }
}
}
