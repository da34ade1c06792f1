/*
 * Gives code-built buttons their visible face from one table keyed by the name of the click
 * handler each button runs. The caller wires a handler and passes it to Face, which looks up the
 * handler's method name in Faces. From the matching entry it sets the header, a large glyph icon,
 * the tooltip and the automation name. Fluent ribbon buttons and toggle buttons take a header and
 * an icon; any other control only has its content replaced when the entry has words. A handler
 * with no entry leaves the button exactly as it was built.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Studio.App;

// What the ribbon's, the status bar's and the top bar's code-built buttons say and show: their words, icon and
// tip, by the handler each one runs (BuildRibbon wires the handler; the face follows from it).
public partial class MainWindow
{
    /// <summary>
    /// Keyed by handler method name with ordinal, case-sensitive comparison, so a handler renamed
    /// without renaming its key gets no face. Each value is Header (the button's words), Glyph (one
    /// character drawn in the IconFont resource, or empty for no icon) and Tip (the tooltip). Two
    /// keys can carry the same face, as Viewer_Click and HomeViewer_Click do, so both toggles read
    /// alike. An empty Header keeps whatever content a non-ribbon control already has; an empty
    /// Glyph means no icon.
    /// </summary>
    private static readonly Dictionary<string, (string Header, string Glyph, string Tip)> Faces = new(StringComparer.Ordinal)
    {
        ["Open_Click"] = ("Open", "\uE8E5", "Open a workspace (Ctrl+O)."),
        ["Save_Click"] = ("Save", "\uE74E", "Save this workspace (Ctrl+S). An unsaved one gets a place first."),
        ["SaveAs_Click"] = ("Save as", "\uE792", "Save this project as a workspace in a storage location."),
        ["CloseProject_Click"] = ("Close", "\uE711", "Close this workspace."),
        ["BackUpWorkspace_Click"] = ("Back up", "\uE8F1", "Back the workspace up, every file included, into one file."),
        ["CheckStoredFiles_Click"] = ("Verify copies", "\uE9D5", "Hash every stored file again and compare it with the hash it was stored with."),
        ["MoveWorkspace_Click"] = ("Move", "\uE8DE", "Move the workspace and its files to another storage location."),
        ["LoadFile_Click"] = ("Load file", "\uE8B5", "Bring in a load file (DAT, CSV, TXT, XLSX or EDRM XML) with its image file."),
        ["Volume_Click"] = ("Load volume", "\uE8B7", "Pick a production volume folder: its data and image files are found for you."),
        ["ImportFolder_Click"] = ("Import folder", "\uE838", "Bring in a folder of images, natives or text files."),
        ["Process_Click"] = ("Process", "\uE9F5", "Process mail, archives and files into documents."),
        ["Search_Click"] = ("Search", "\uE721", "Search the documents' words and fields."),
        ["Filter_Click"] = ("Filter", "\uE71C", "Show only the documents that match (Ctrl+Shift+F)."),
        ["Pivot_Click"] = ("Pivot", "\uE9D2", "Count the documents by the values of chosen columns."),
        ["FilterRow_Click"] = ("Filter row", "\uE71C", "Type under each heading to filter by it."),
        ["ShowSelected_Click"] = ("Show selected", "\uE8A7", "Show only the selected rows."),
        ["ClearFilter_Click"] = ("Clear filters", "\uE894", "Show every document again."),
        ["Undo_Click"] = ("Undo", "\uE7A7", "Undo the last change (Ctrl+Z)."),
        ["ChangeHistory_Click"] = ("Change history", "\uE81C", "Everything done to the documents, newest first; undo any of it."),
        ["BrowserToggle_Click"] = ("Browser", "\uE8B7", "The folders, fields and saved searches beside the list."),
        ["FieldsPanel_Click"] = ("Fields", "\uE8EC", "Show, hide and order the columns."),
        ["FamilyPanel_Click"] = ("Family", "\uE902", "The selected document's family."),
        ["Viewer_Click"] = ("Viewer", "\uE7B3", "The selected document's pages, native and text (F8)."),
        ["RecordPanel_Click"] = ("Record", "\uE8A5", "Every field of the selected document."),
        ["HomeViewer_Click"] = ("Viewer", "\uE7B3", "The selected document's pages, native and text (F8)."),
        ["FloatViewer_Click"] = ("Float viewer", "\uE8A7", "The viewer in its own window, to put on another screen."),
        ["LoadOrder_Click"] = ("Load order", "\uE8CB", "Put the list back in the order it was loaded."),
        ["ResetLayout_Click"] = ("Reset layout", "\uE72C", "Put the panes, columns and viewer back as they were."),
        ["ConvertImages_Click"] = ("Convert", "\uE91B", "Convert page images to another format."),
        ["Placeholders_Click"] = ("Placeholders", "\uE7C3", "Make placeholder pages for documents without images."),
        ["SheetDesigner_Click"] = ("Sheet designer", "\uE70F", "Design the page a placeholder or slip sheet prints."),
        ["Redact_Click"] = ("Redact", "\uE7C9", "Draw redactions on the page images."),
        ["FindRedact_Click"] = ("Find and redact", "\uE8D6", "Find words and patterns and redact them."),
        ["BurnRedactions_Click"] = ("Burn redactions", "\uE7C9", "Burn the redactions into the images for good."),
        ["PiiScan_Click"] = ("PII scan", "\uE72E", "Find personal information: numbers, accounts, addresses."),
        ["FindInSheets_Click"] = ("Find in sheets", "\uE9F9", "Find and redact text in spreadsheets."),
        ["SheetRedactions_Click"] = ("Sheet redactions", "\uE9F9", "The redactions on native spreadsheets."),
        ["ExhibitStamps_Click"] = ("Exhibit stamps", "\uE723", "Stamp exhibit labels on the first page."),
        ["TrimImages_Click"] = ("Trim", "\uE7A8", "Trim the edges of page images."),
        ["RotateImages_Click"] = ("Rotate", "\uE7AD", "Turn page images."),
        ["AddMargins_Click"] = ("Add margins", "\uE740", "Add room around the page images."),
        ["CleanUpImages_Click"] = ("Clean up", "\uE771", "Straighten and clean up scanned pages."),
        ["Package_Click"] = ("Package", "\uE7B8", "Package a delivery for the other side."),
        ["RunQc_Click"] = ("QC", "\uE9D5", "Check the load file and its images before it goes out."),
        ["VolumeCheck_Click"] = ("Volume check", "\uE9D5", "Check a volume's files, pages and numbers."),
        ["BatesGaps_Click"] = ("Bates gaps", "\uE9D9", "Find gaps and repeats in the page numbers."),
        ["CheckFiles_Click"] = ("Check files", "\uE9D5", "Check every file and page is there and readable."),
        ["FamiliesFromField_Click"] = ("Families", "\uE902", "Link families from a field of the documents."),
        ["NumberDocuments_Click"] = ("Number", "\uE8EF", "Give the documents new numbers."),
        ["RenumberPages_Click"] = ("Renumber pages", "\uE8EF", "Give the pages new numbers."),
        ["FilePaths_Click"] = ("File paths", "\uE8DA", "Point the workspace at files that have moved."),
        ["LoadToRelativity_Click"] = ("Load to Relativity", "\uE898", "Send these documents to a Relativity workspace."),
        ["GetFromRelativity_Click"] = ("Get from Relativity", "\uE896", "Bring documents in from Relativity."),
        ["SendCodingBack_Click"] = ("Send coding back", "\uE898", "Overlay this workspace's coding onto Relativity."),
        ["ProductionCheck_Click"] = ("Production check", "\uE9D5", "Check a Relativity production against its documents."),
        ["RelativityConnections_Click"] = ("Connections", "\uE774", "The Relativity instances this computer connects to."),
        ["BringInChat_Click"] = ("Bring in chat", "\uE8BD", "Bring in chat, texts and phone extractions."),
        ["ExportChat_Click"] = ("Export chat", "\uE8BD", "Export conversations as RSMF."),
        ["ScriptLibrary_Click"] = ("Scripts", "\uE943", "The script library: run a script on the documents."),
        ["ScriptPacks_Click"] = ("Packs", "\uE7B8", "Script packs: several scripts run in order."),
        ["ScriptEditor_Click"] = ("Script editor", "\uE70F", "Write or change a script of your own."),
        ["PagesView_Click"] = ("All pages", "\uE8A9", "Every page of the workspace, to open one."),
        ["EventLog_Click"] = ("Event log", "\uE81C", "What happened, and what went wrong."),
        ["ColumnSortUp_Click"] = ("Sort A to Z", "\uE74A", "Sort by this column, smallest first."),
        ["ColumnSortDown_Click"] = ("Sort Z to A", "\uE74B", "Sort by this column, largest first."),
        ["ColumnHide_Click"] = ("Hide", "\uED1A", "Hide this column."),
        ["ColorRules_Click"] = ("Colour rules", "\uE790", "Colour rows by what a column holds."),
        ["Tally_Click"] = ("Tally", "\uE9D2", "Count the values of this column."),
        ["BatchUpdate_Click"] = ("Batch update", "\uE8EE", "Set this column for many documents at once."),
        ["ConvertDates_Click"] = ("Convert dates", "\uE787", "Turn date text into real dates."),
        ["First_Click"] = ("\u23EE", "", "The first document."),
        ["Previous_Click"] = ("\u25C0", "", "The document before."),
        ["Next_Click"] = ("\u25B6", "", "The document after."),
        ["Last_Click"] = ("\u23ED", "", "The last document."),
        ["UpdateBadge_Click"] = ("", "", "A newer version is out. Click to see it."),
        ["UserMenu_Click"] = ("Account", "", "Your license, seat, settings and help."),
        ["AllPagesClose_Click"] = ("Close", "", "Close the list of pages."),
        ["ExplorerClose_Click"] = ("\u00D7", "", "Close the explorer."),
        ["PropertiesClose_Click"] = ("\u00D7", "", "Close the properties."),
        ["RecentFilters_Click"] = ("Earlier filters", "", "Put back a filter used before."),
        ["CheckShown_Click"] = ("Check all shown", "", "Tick every document the filter shows."),
        ["BrowserAll_Click"] = ("All documents", "", "Every document, no filter."),
        ["BrowsePane_Click"] = ("", "", "Show or hide the browser."),
        ["FindClear_Click"] = ("\u00D7", "", "Clear the find box."),
        ["GroupShowAll_Click"] = ("Show all", "", "Show every group's documents."),
        ["GroupSort_Click"] = ("Sort", "", "Sort the groups."),
        ["StopGrouping_Click"] = ("Stop grouping", "", "Back to the plain list."),
    };

    /// <summary>Gives a code-built button the words, icon and tip of the handler it runs.</summary>
    private static void Face(Control button, RoutedEventHandler click)
    {
        // The lookup uses the delegate's method name, so the handler must be a named method whose
        // name is a key; a lambda's method name matches none. Without a match nothing is set, not
        // even the tooltip.
        if (!Faces.TryGetValue(click.Method.Name, out var face)) return;
        // No icon is built when Glyph is empty, and that null is still assigned to LargeIcon for
        // ribbon buttons, clearing any icon they had. The glyph is drawn in the IconFont
        // application resource at size 16; FindResource throws when the key is absent, so that
        // resource must exist before any face is applied.
        object? icon = face.Glyph.Length == 0 ? null : new TextBlock
        {
            Text = face.Glyph,
            FontFamily = (FontFamily)Application.Current.FindResource("IconFont"),
            FontSize = 16,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Ribbon buttons take a Header and a LargeIcon, while any other control can only show the
        // words as its content, so the control's type decides which properties are set.
        switch (button)
        {
            // A plain ribbon button takes both the words and the glyph icon.
            case Fluent.Button b:
                b.Header = face.Header;
                b.LargeIcon = icon;
                break;
            // A ribbon toggle button gets the same header and icon as a plain ribbon button, with
            // LargeIcon set even when it is null.
            case Fluent.ToggleButton t:
                t.Header = face.Header;
                t.LargeIcon = icon;
                break;
            default:
                // For any other control the glyph is unused and the header goes into
                // ContentProperty through SetValue, which is callable on any Control. An empty
                // header, as for UpdateBadge_Click or BrowsePane_Click, skips this so the control
                // keeps the content it was built with.
                if (face.Header.Length > 0) button.SetValue(ContentControl.ContentProperty, face.Header);
                break;
        }
        // Every control with an entry gets its tooltip, including one whose content was left
        // alone.
        button.ToolTip = face.Tip;
        // Screen readers get the header only when it is longer than one character; one-symbol
        // headers and empty ones fall back to the tip. For example Next_Click's header "▶" has
        // length 1, so its name becomes "The document after.", while Open_Click's "Open" is used
        // as it stands.
        AutomationProperties.SetName(button, face.Header.Length > 1 ? face.Header : face.Tip);
    }
}
