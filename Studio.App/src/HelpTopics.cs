/*
 * Holds the fixed help wording for each feature area as static readonly HelpTopic values, each
 * built from a short heading and a longer body. Show takes an owner window and any topic, and
 * passes the topic's Title and Body to IdDialog.Show with the Information kind and the button
 * label Got it. Callers pick a field and hand it to Show. No other state is read or changed, so
 * topics can be shown in any order and any number of times. In the bodies, "\n\n" marks a
 * paragraph break and a leading bullet character with a single "\n" marks each list item.
 */
using System.Windows;

namespace Studio.App;

/// <summary>
/// The wording for the help messages. Shown through <see cref="Show"/>.
/// </summary>
public static class HelpTopics
{
    /// <summary>Show a topic as a message window with one button to close it.</summary>
    public static void Show(Window owner, HelpTopic topic) =>
        IdDialog.Show(owner, IdDialogKind.Information, topic.Title, topic.Body, "Got it");

    /// <summary>
    /// Help for picking files in a load-file import. The body forms three blocks split by "\n\n":
    /// an opening line, two bullets, and a closing paragraph. The first bullet ends in one "\n" and
    /// the second in two. The closing paragraph names an on-screen section in curly quotes. That
    /// name is plain text here, so renaming the section means editing this string by hand.
    /// </summary>
    public static readonly HelpTopic ImportFiles = new(
        "Picking the files",
        "A load file usually comes in two parts.\n\n"
        + "• The data file (.dat, .csv or .txt) has one row per document: its ID, page range and fields such as Custodian or Date Sent.\n"
        + "• The image file (.opt, .lfp or .dii) lists every page and where its image is on disk.\n\n"
        + "Choose one or both. The app works out the separator, quote and text encoding for you; open “Layout of the data file” if the preview looks wrong, for example if everything is in one column.");

    /// <summary>
    /// Help for mapping import columns. Tracing the breaks: "special jobs:" plus "\n\n" ends the
    /// first paragraph. The four bullets run on single "\n" breaks, and the last one adds a second
    /// "\n". "Check the type" then starts the third paragraph, so the window shows three blocks.
    /// The text says dates stay as text and unfit numbers and Yes/No values are left blank and
    /// listed, which is a promise about import handling.
    /// </summary>
    public static readonly HelpTopic ImportColumns = new(
        "Saying what each column is",
        "Most columns are ordinary fields and are brought in as they are. A few have special jobs:\n\n"
        + "• DocID: the document's unique ID. If there isn't one, the first page number (BegBates) is used.\n"
        + "• First and last page (BegBates, EndBates): the document's page range.\n"
        + "• Parent DocID or Family start (BegAttach): link attachments to their email.\n"
        + "• Native and text file paths: where the original file and its text are on disk.\n\n"
        + "Check the type of each new field. Dates come in as text, exactly as they are in the file, so nothing about them is changed. Numbers and Yes/No are checked as they come in; anything that doesn't fit is left blank and listed afterwards.");

    /// <summary>
    /// Help for the add or update choice. Three mode bullets come first. "When updating:" then acts
    /// as a lead-in for three more bullets, so it ends with one "\n" and not two, keeping it
    /// attached to its list. The last sentence says stopping part-way leaves the workspace as it
    /// was. That is a claim about how the import saves.
    /// </summary>
    public static readonly HelpTopic ImportOptions = new(
        "Adding or updating",
        "• Add new documents only: the usual choice for a new production or volume.\n"
        + "• Update existing documents only (an overlay): for a file of corrected or extra fields. Only the columns in the file change.\n"
        + "• Update existing and add new: both at once.\n\n"
        + "When updating:\n"
        + "• Find documents by: DocID, the first page number (BegBates) or any field, such as a hash or a Relativity link.\n"
        + "• Add to these fields: the new value goes after the old one (with the separator) instead of replacing it. Choices are merged; numbers and dates are replaced. A blank value keeps the old one.\n"
        + "• The last row wins: when a DocID is in the file twice, the later row updates the earlier one instead of being left out.\n\n"
        + "Nothing is saved until the whole file has been read, so stopping part-way leaves the workspace as it was.");

    /// <summary>
    /// Help for the import result list. It names the two row markers by their look, a red cross and
    /// an i, so changing those icons needs a matching edit here. The button label sits in curly
    /// quotes inside an ordinary C# string, which needs no escaping, unlike the straight quotes in
    /// the folder-import topic.
    /// </summary>
    public static readonly HelpTopic ImportResult = new(
        "Reading the result",
        "Rows with a red cross weren't brought in, for example because the DocID was already in the workspace or the row had the wrong number of values. Use “Save records not brought in” to get just those rows as a file you can fix and bring in again.\n\n"
        + "Rows with an i were brought in, with a note: usually a value that didn't fit its field and was left blank.");

    /// <summary>
    /// Export help. It has an intro and a three-bullet block, then two plain paragraphs for text
    /// and image options. Each of those paragraphs runs its choices together in one sentence rather
    /// than as bullets. The folder names IMAGES, NATIVES and TEXT are spelled out here. The closing
    /// sentence states the originals are never changed.
    /// </summary>
    public static readonly HelpTopic Export = new(
        "Writing a load file",
        "Export writes the documents back out as load files that other tools, such as Relativity, can read.\n\n"
        + "• Data file: pick the layout. Concordance .dat is the most common; CSV opens in Excel.\n"
        + "• Image files: tick one or more. Opticon .opt is used by Relativity, IPRO .lfp and Summation .dii by older tools.\n"
        + "• Copy files into a volume puts every image, native and text file into IMAGES, NATIVES and TEXT folders, a set number per subfolder, and points the load files at the copies. Leave it off to point at the files where they are now.\n\n"
        + "Text options: write empty text files for documents with none, save the text in another encoding, join a document's text files (one per page) into one, wrap long lines, and write a list of the text files (DocID and path) beside the load files.\n\n"
        + "Change the copied images: clean them up, add stamps, or save them in another format (single-page TIFFs or JPEGs, one TIFF per document, or PDFs per page or per document). PDFs can be PDF/A for long-term keeping, fast web view (the first page shows before the whole file arrives), and can carry the stamps as notes on top of the page instead of drawn into it. The originals are never changed.");

    /// <summary>
    /// Viewer help, the longest body. It has six paragraphs split by "\n\n": overview, redacting,
    /// spreadsheets, images, text and layout. Each paragraph after the first opens with a section
    /// word and a colon, so a new section should follow that pattern. Shortcuts, tab names and
    /// button captions are written out literally, so renaming any of them on screen leaves this
    /// text stale. The ® in the text paragraph is a literal character, so keep the file's encoding
    /// when editing.
    /// </summary>
    public static readonly HelpTopic Viewer = new(
        "The viewer",
        "The viewer shows the selected document. Images shows its pages; use the arrows or Page Up and Page Down to move between them. Text shows its extracted text. Native shows the original file inside the app using the same previews as Outlook and File Explorer, so Word, Excel, PowerPoint, emails and PDFs appear as they would on this PC. If a file type has no preview, open it in its own program with the button at the top.\n\n"
        + "Redacting: click Redact above the page, then drag across the page to mark a box to black out. Right-click a box to remove it. Boxes are kept with the workspace but don't change the images yet. Find and Redact (Images tab) finds Social Security, card and bank account numbers, phone numbers, emails, dates of birth, your own saved patterns and words you list, on the checked documents, a saved search or a folder. You check every hit in a list (untick any that should stay), then the boxes are placed for you, and the same words are blacked out in the text that goes out with a production. The whole run is one step in Change History, so it can be undone. The bar over the page: click Redact to start drawing boxes (it stays lit until you click Stop redacting); its little square shows the box type. The small arrow beside it picks Black box (a plain black box) or Text box (a white box with your own words in black, such as Privileged). Then Whole page, Undo the last box, and Remove the boxes on this page. Type words in Find and redact (right of the bar) and press Enter to box every place they appear on this document. Productions and exports burn in every box when Burn in the redactions is ticked. PII Scan (Images tab) looks through the text, natives and page images for personal and health details such as social security, card and bank numbers, tags each document with what it found (filter or tally the PII Found field) and can box the hits on the page images. When the boxes are right, Burn Redactions (Images tab) paints them into copies of the pages and points the documents at the copies; Undo takes it back.\n\n"
        + "Spreadsheets: Excel files show on the Native tab as Excel shows them, with a tab for each sheet (hidden sheets too, marked hidden), column letters and row numbers, frozen panes, merged cells, colors, borders, number formats, comments (hover over the red corner), pictures and charts. Click a cell to see its formula above the grid; the status bar adds up the selected numbers. Show hidden brings back hidden rows and columns, striped. To black out cells, select them (or click a column letter or row number) and click Redact cells, or right-click for whole rows, whole columns or the whole sheet. Find in Spreadsheets marks words you list wherever they appear, and PII Scan can mark the details it finds. See through shows what's under the blackouts; Preview redacted copy shows the file exactly as it will be exported. Spreadsheet Redactions lists every mark. The original file never changes: the export writes a redacted copy, with formulas that used blacked-out cells kept as values only.\n\n"
        + "Images: drag to move around the page, Ctrl+drag a box to zoom into it, or use the slider. Fit width, the whole page or actual size are under the buttons and the … menu, with Invert, Save page as, Save document as PDF or TIFF, and Print (Ctrl+P). Alt+Left and Alt+Right turn the page on screen only. The strip along the bottom shows every page; click one to go to it.\n\n"
        + "Text: pick a text file, every text file together, or any long-text field. Type words to find to see how many times each appears; Enter and Shift+Enter move between them. The … menu wraps long lines, shows ® as a line break and reads the file in another encoding.\n\n"
        + "Layout (View tab): Float Viewer moves the viewer into its own window for a second screen. Right-click a row and choose Open in its own window to compare documents side by side. Reset Layout puts everything back.");

    /// <summary>
    /// Sheet designer help. Bracketed names such as [DocID], [Pages] and [Production number] are
    /// shown to users as placeholder syntax. For the help to hold, they must stay in step with the
    /// placeholders the designer fills in. The straight double quotes around a menu option are
    /// escaped as \" because this is a regular string, not a verbatim one. The size guidance gives
    /// 11 points for body text and 24 for a heading.
    /// </summary>
    public static readonly HelpTopic SheetDesigner = new(
        "Sheet Designer",
        "Design a page once and have it filled in for every document: placeholder (slip) sheets, cover sheets and folder sheets.\n\n"
        + "• Wording: add as many pieces as you like. For each one, click a square on the little page to say where it goes (or click that part of the preview), and pick a text size in points: 11 is normal letter text, 24 a big heading. Pieces in the same place are stacked in list order.\n"
        + "• Click Insert beside the words to pick a document detail or a field instead of typing it. Names in brackets are filled in for each document: [DocID], [BegBates], [EndBates], [Page ID], [Pages] or any field, such as [Custodian].\n"
        + "• A picture, such as your logo, can go at any position.\n\n"
        + "The preview uses the document selected in the grid. With a workspace open, Save keeps the sheet with the workspace (in its Sheets folder); choose it in Make Placeholder Pages (\"Or use a sheet template\") or when printing. For productions, open a placeholder (Workspace settings, Placeholders) and click Design the page: the page is kept with the placeholder, and [Production number] is filled in when it goes out.");

    /// <summary>
    /// Filter help: an intro, a paragraph on the column-heading button, four bullets, and a
    /// paragraph on the filter row. That last paragraph gives typed syntax: "=" for an exact match,
    /// "!" to leave a value out, comparison signs, ".." for a range, and the word blank. For
    /// example, 10..20 asks for a range from 10 to 20. These symbols are user-facing syntax, so
    /// this text and the filter-row handling change together.
    /// </summary>
    public static readonly HelpTopic Filter = new(
        "Filtering",
        "A filter shows only the documents that match, for example Custodian is Smith and Date Sent is after 01/01/2024.\n\n"
        + "The quickest way: click the filter button on a column heading. For choice and Yes/No fields, untick the values you don't want (or search for the ones you do); for other columns, pick how to compare (contains, is, more than, between…) and type the value. Then click Filter. The button fills in while that column is filtered; Clear filter there, or Clear Filter on Home, shows everything again.\n\n"
        + "• All of these: every condition must match. Any of these: one is enough.\n"
        + "• Add group puts a set of conditions inside another, for example Custodian is Smith and (Issues has Pricing or Issues has HR).\n"
        + "• Not flips a group: show everything that doesn't match it.\n"
        + "• Include whole families also shows the parent and attachments of every match, so families stay together.\n\n"
        + "The filter row (Home, Filter Row) is quicker for one column: type in the box under a heading. Plain text finds values that contain it; =Smith is exactly Smith; !Smith leaves Smith out; >100, <=01/31/2024 and 10..20 compare; blank finds empty values.");

    /// <summary>
    /// Processing help with an intro, six bullets and two closing paragraphs. The balance line
    /// states a count rule: files found = documents + containers + duplicates + system files +
    /// filtered + errors. For example, 100 files found could split as 80 documents, 5 containers,
    /// 10 duplicates, 3 system files, 1 filtered and 1 error. Because the text says the counts
    /// always balance, any new outcome for a file has to be added to this sum as well.
    /// </summary>
    public static readonly HelpTopic Processing = new(
        "Process",
        "Process turns folders, mailboxes and archives into documents you can review, with a report that shows how.\n\n"
        + "• Sources: folders, PST and OST mailboxes, MBOX files, emails (EML, MSG) and ZIP, 7z or RAR archives. They're only read; each file's MD5 and SHA-1 is taken on the way in and checked again at the end.\n"
        + "• Families: emails keep their attachments, and files inside an attached archive stay in the family.\n"
        + "• Duplicates: found by hash, across everyone or for each custodian. The kept copy lists the other custodians and paths.\n"
        + "• System files: files on the NIST list are left out. Get the NIST list once (we build it from each NIST release); it's kept on this computer for every workspace.\n"
        + "• Dates are shown in the time zone you pick. Passwords are tried on locked files and archives, and never saved.\n"
        + "• Text is read from each file, with OCR for pictures and scanned PDFs.\n\n"
        + "The counts always balance: files found = documents + containers + duplicates + system files + filtered + errors. Every file that isn't a document is listed with the reason. Errors are kept in the Errors folder and can be tried again with more passwords.\n\n"
        + "Each job runs in the background: keep working, close the workspace, pause it or stop it, and follow it on its page under Jobs. Its files and the report (PDF) go in the workspace's folder. The report lists every setting, count and file, and is kept in the workspace too. The same sources and settings always give the same documents and the same run fingerprint.");

    /// <summary>
    /// Folder-import help. The name-joining example shows "Keep only the part before" folding
    /// ABC0001_0001 and ABC0001_0002 into one document, ABC0001. The pattern paragraph says the
    /// bracketed group of a regular expression gives the DocID. By that rule, ([A-Z]+\d+)_ on
    /// ABC0001_0002 picks out ABC0001. The option names in straight quotes are escaped as \".
    /// </summary>
    public static readonly HelpTopic FolderImport = new(
        "Bring in a folder",
        "Bring in a folder of files that has no load file.\n\n"
        + "• Page images: every image file with the same name is a page of one document. Multi-page TIFF and PDF files give one page for each of their pages. \"Keep only the part before\" joins pages named like ABC0001_0001, ABC0001_0002 into ABC0001. A text file with the document's name next to its images can be linked too.\n"
        + "• Text files: each .txt file is linked to the document with the same DocID, or added as a new document.\n"
        + "• Natives: each file is linked to the document with the same DocID, or added as a new document.\n\n"
        + "For natives, \"Fill in fields from each file's metadata\" reads details saved in each file: its name, folder, size, dates and fingerprints (MD5 and SHA-1); the title, author and dates saved in Word, Excel, PowerPoint and PDF files; the camera, date taken and location of photos; and who an email is from and to, when it was sent and received, and its attachments' names. Fields that aren't in the workspace yet are added. Dates go in as text, exactly as the file holds them. Many files are read at once (File > Options > Performance sets how many). Stop leaves the workspace as it was.\n\n"
        + "The DocID can come from the file name, the folder name (each folder is one document) or a new number counting up. A pattern (a regular expression) can pick the DocID out of the name: the part in brackets is used.\n\n"
        + "The list shows what will happen before anything is added. Undo takes it all back out. Dropping a folder with no load file on the window opens this too.");

    /// <summary>
    /// Tally help in two short paragraphs. It states that the list runs most common first and that
    /// blanks are counted too. By that wording, a field with one value on 5 documents, another on 2
    /// and blanks on 3 would list the first value, then blank, then the second.
    /// </summary>
    public static readonly HelpTopic Tally = new(
        "Tally",
        "Tally counts how many documents have each value in a field, most common first. Blank values are counted too.\n\n"
        + "Pick values in the list, then Show only these to filter the grid to them, or Check these to tick those documents. Copy puts the list on the clipboard, ready to paste into Excel or an email.");

    /// <summary>
    /// Pivot help with seven option bullets. It caps the split at three fields and names day, month
    /// and year as the date steps. These limits appear only as text here, so changing them in the
    /// pivot screen means changing this wording too.
    /// </summary>
    public static readonly HelpTopic Pivot = new(
        "Pivot",
        "Pivot counts documents by up to three fields at once, like a spreadsheet pivot table. For example, custodians down the side and the year sent across the top.\n\n"
        + "• Then rows by: split each row by a second field, such as custodian then file type.\n"
        + "• Count: documents, or the pages in them.\n"
        + "• Group dates by: day, month or year, when a field is a date.\n"
        + "• Documents: count everything, or only checked, filtered or selected documents.\n"
        + "• Only where: count only documents with one value in another field.\n"
        + "• Sort rows: the usual order, biggest or smallest first, or by name.\n"
        + "• Chart: bars, a pie of the row totals, or a line across the rows.\n\n"
        + "Pick one or more cells (Ctrl or Shift to pick several), then Show only these to filter the grid to those documents, or Check these to tick them. Double-click a cell to filter straight away. Copy and Save to Excel take the whole table. Save chart writes a PNG picture or a PDF; Print chart prints it.");

    /// <summary>
    /// Batch-update help. Six bullets cover the actions the text names, followed by notes on adding
    /// a new field, including family members, and the change preview. Semicolons are given as the
    /// separator for several choices, the same separator the grid-editing topic names.
    /// </summary>
    public static readonly HelpTopic BatchUpdate = new(
        "Batch update",
        "Batch update changes one field on many documents at once.\n\n"
        + "• Set: put the same value in every document.\n"
        + "• Clear: empty the field.\n"
        + "• Add text after or before: keep what's there and add to it, with a space or other separator.\n"
        + "• Copy from another field: take each document's own value from a different field.\n"
        + "• Add or remove choices: for choice fields, separate several with semicolons.\n"
        + "• Rename a choice: every document with that choice gets the new name instead.\n\n"
        + "New field… adds a text field to fill straight away. Tick Also update their family members to include the parents and attachments of the chosen documents.\n\n"
        + "You see how many values will change before anything happens. Undo (Ctrl+Z) puts them back.");

    /// <summary>
    /// Date-conversion help. The pattern bullet lists yyyy, MM, MMM, dd, HH, mm, ss and tt, the
    /// letters of .NET custom date and time format strings. In those, MM is the month and mm is
    /// minutes, so the case must stay exact when editing. For example, yyyy-MM-dd writes a
    /// four-digit year, a two-digit month and a two-digit day.
    /// </summary>
    public static readonly HelpTopic ConvertDates = new(
        "Convert dates",
        "Dates come in as text, exactly as they're written in the load file. Convert dates rewrites them all one way.\n\n"
        + "• Pick the field and which documents.\n"
        + "• Say whether dates like 03/04/2024 are month first or day first. The app guesses from the values when it can.\n"
        + "• Pick how to write them, or type your own pattern (yyyy year, MM month, MMM month name, dd day, HH hour, mm minutes, ss seconds, tt AM/PM).\n"
        + "• Keep the time adds the time after the date when a value has one.\n"
        + "• Numbers like 45382 are Excel dates reads Excel day numbers. Leave it off when plain numbers are IDs.\n\n"
        + "Put the result in a new field to keep the original, or replace the values in place. Anything that can't be read as a date is left as it is, and you can check those documents afterwards. Undo (Ctrl+Z) puts it back.");

    /// <summary>
    /// Find-and-replace help with three option bullets. The pattern bullet uses $1 and $2, the
    /// group substitution form of .NET regular expressions. For example, with Find (\w+), (\w+) and
    /// Replace $2 $1, "red, blue" becomes "blue red". The example words are wrapped in curly
    /// quotes.
    /// </summary>
    public static readonly HelpTopic FindReplace = new(
        "Find and replace",
        "Find and replace changes text inside text and choice fields.\n\n"
        + "• Whole value only: replace only when the entire value matches, so “Smith” doesn't change “Smithson”. Leave Find empty with this ticked to fill in blank values.\n"
        + "• Match case: “smith” won't match “Smith”.\n"
        + "• Use a pattern: Find is a regular expression and Replace can use $1, $2 for the parts in brackets.\n\n"
        + "Preview first to see exactly what will change. Undo (Ctrl+Z) puts it all back.");

    /// <summary>
    /// Change-history help: an intro, four bullets, then paragraphs on undo being recorded and on
    /// old entries being dropped. It separates two actions. Going back to before a change undoes
    /// that change and every later one. Undoing just one change is, by the text, only offered when
    /// nothing since depends on it. Both descriptions must stay in step with what the history
    /// buttons do.
    /// </summary>
    public static readonly HelpTopic ChangeHistory = new(
        "Change History",
        "Change History (Home tab, next to Undo) lists everything done to the workspace, newest first: imports, edits, scripts, redaction boxes, fields added or removed.\n\n"
        + "• Narrow the list by words, by one document's DocID, by a field, or by dates. Entries that changed nothing, such as saving, are hidden unless you ask for them.\n"
        + "• Pick a change to see what it did: how many documents, pages or boxes were added, changed or removed, and each value before and after.\n"
        + "• Go back to before this change puts the whole workspace back to exactly how it was just before it. That change and every change after it are undone.\n"
        + "• Undo just this change undoes that one change and leaves later changes alone. It's only offered when nothing done since depends on it; otherwise the reason is shown under the buttons.\n\n"
        + "Going back and undoing are added to the history themselves, so they can be undone too. Undo (Ctrl+Z) also uses the history: when there's no edit left to undo, it undoes the newest change in the list.\n\n"
        + "The oldest changes are let go once the history gets very large. Those stay in the list for reference, but the workspace can't go back past them.");

    /// <summary>
    /// Fields-panel help. The third paragraph names ten computed fields, HasNative through Volume,
    /// as a plain comma list, so adding or removing one means editing this list by hand. The
    /// field-tools paragraph names the .begfields extension, so it must agree with the extension
    /// used when a field template is saved.
    /// </summary>
    public static readonly HelpTopic Fields = new(
        "The Fields panel",
        "Every field in the workspace, with how many documents have a value in it (empty means none do).\n\n"
        + "• Untick a field to hide it in the grid; it's still in the workspace and still exported.\n"
        + "• Use the arrows to change the order of the columns in the grid and in exports.\n"
        + "• Lock a field to stop it being changed by editing the grid, batch update or find and replace.\n"
        + "• Double-click to rename. Deleting a field deletes its values too.\n\n"
        + "Worked out from the documents: HasNative, HasText, HasImages, IsParent, IsAttach, NumAttach, AttachIDs, GroupID, FileExt and Volume. Tick one to show it. They can't be edited, but can be filtered, sorted, tallied and pivoted like any field.\n\n"
        + "Field tools (buttons under the list): change a field's type with a preview of any values that won't fit; manage a choice field's choices (rename, merge, delete, reorder); set how a field's dates or Yes/No values are written on export; and save or use a field template (.begfields) so new workspaces start with the same fields. The Record panel (View tab) shows the selected document's fields as a form you can edit.");

    /// <summary>
    /// Family help in two paragraphs. It describes the grid's family markers by shape: a thin line,
    /// a dot for the parent and a tick for each attachment. It advises sorting by DocID or load
    /// order to keep families together.
    /// </summary>
    public static readonly HelpTopic Family = new(
        "Families",
        "A family is an email and its attachments (and anything attached to those). The Family panel shows the selected document's family as a tree; click any member to go to it.\n\n"
        + "In the grid, the thin line next to the icons joins family members that sit next to each other: a dot marks the parent, a tick each attachment. Sort by DocID or load order to keep families together.");

    /// <summary>
    /// Grid-editing help. A "More grid tools:" lead-in with a single "\n" is followed by bullets,
    /// and the body ends on the last bullet with no closing paragraph. The Find bullet documents
    /// search syntax: column:value, a quoted phrase, and a leading minus to leave rows out. The
    /// sort bullet gives DOC2 before DOC10 as its natural-sort example. A plain character
    /// comparison would put DOC10 first, because '1' sorts before '2'.
    /// </summary>
    public static readonly HelpTopic Editing = new(
        "Editing in the grid",
        "Double-click a cell, or select it and start typing, to change the value. Press Enter to keep it or Esc to cancel.\n\n"
        + "Dates, numbers and Yes/No are checked as you type them in. For multiple-choice fields separate choices with semicolons. DocID, the page range and file paths can't be edited here, and nor can locked fields. Undo (Ctrl+Z) puts the old value back.\n\n"
        + "Right-click a cell to filter by its value (or leave it out), go back to an earlier filter, copy rows (as a table, CSV or DAT), paste a column of values (Ctrl+V), clear (Delete), check or uncheck documents, or remove the checked ones. Right-click a heading to sort, filter, tally, batch update, find and replace, or hide the column.\n\n"
        + "More grid tools:\n"
        + "• Find (Ctrl+F) searches every column and highlights what it finds. Custodian:Smith looks in one column, \"two words\" finds a phrase and -word leaves rows out.\n"
        + "• Shift+click a heading to sort by a second column too. Text sorts naturally, so DOC2 comes before DOC10.\n"
        + "• Group by (right-click a heading) lists each value with how many documents have it; tick groups to show only those.\n"
        + "• Color rules color cells that match, such as values repeated in other documents.\n"
        + "• Click a cell to see totals for its column at the bottom.\n"
        + "• Save column set keeps which columns show, their order and widths, to use again in any workspace.\n"
        + "• Keep edited rows stops a row you just changed from disappearing when it no longer matches the filter.\n"
        + "• Pages View (View tab) shows every page as a picture.");

    /// <summary>
    /// Help for setting up a sign-in to the external review service. Five bullets cover the site
    /// address, the kind of deployment, client credentials or a user name and password, and two
    /// browser sign-in choices. The quoted names of those choices must match the options on the
    /// connection screen. The closing paragraph says secrets are stored tied to the Windows account
    /// and that a blank secret keeps the saved one when editing.
    /// </summary>
    public static readonly HelpTopic RelativityConnections = new(
        "Connections to Relativity",
        "A connection is how the app signs in to one Relativity site. You need:\n\n"
        + "• The address you open Relativity at, for example https://yourfirm.relativity.one.\n"
        + "• Whether it's RelativityOne or Relativity Server (your own servers).\n"
        + "• A client ID and secret that your Relativity administrator sets up for the app, or just a Relativity user name and password.\n"
        + "• If your account asks for a code from an authenticator app or an email, pick “Relativity's login page”. Nothing needs setting up: Relativity's normal login opens in a window, you sign in with your password and code as you do in your browser, and the window closes by itself. If Relativity's session times out, the login opens again.\n"
        + "• “OAuth2 sign-in page” also works with codes and stays signed in for 10 hours, but needs a client ID: your administrator sets one up once (flow Implicit, redirect address http://relativityimplicit/).\n\n"
        + "Test connection signs in and counts the workspaces you can see. Secrets are saved locked to your Windows account; if a connection says “Enter the secret again”, it was saved on another computer or account. When changing a connection, leave the secret blank to keep the saved one.");

    /// <summary>
    /// Help for bringing documents in from the external service: an intro and three bullets. It
    /// says downloads go into NATIVES and IMAGES folders, the same names the export topic gives for
    /// a copied volume, so renaming either folder touches both texts.
    /// </summary>
    public static readonly HelpTopic RelativityGet = new(
        "Getting documents from Relativity",
        "Brings the documents in a saved search (or a whole Relativity workspace) into this workspace, with the fields you tick.\n\n"
        + "• DocID comes from the workspace's identifier, usually Control Number.\n"
        + "• Pick the parent document field to rebuild families, and a text field to save each document's text as a file.\n"
        + "• Natives and images are downloaded into the folder you choose, in NATIVES and IMAGES folders.\n\n"
        + "Documents already in the workspace are updated or left alone, as you choose. New fields are added to the workspace for you.");

    /// <summary>
    /// Help for sending documents out to the external service. It has four bullets, the last two
    /// giving one bullet per deployment kind. The field-pairing bullet quotes the "(don't send)"
    /// choice in curly quotes, which must match that choice's on-screen label. The body ends on a
    /// bullet, with no closing paragraph.
    /// </summary>
    public static readonly HelpTopic RelativityLoad = new(
        "Loading into Relativity",
        "Sends the workspace's documents, fields, natives, images and text to a Relativity workspace.\n\n"
        + "• Pick which Relativity field each workspace field goes into. Fields with the same name are paired for you; anything left on “(don't send)” stays out.\n"
        + "• Check the load first: it reads the workspace and lists anything that would stop it, such as a value that won't fit a field.\n"
        + "• RelativityOne loads straight in. The load files are written to the workspace's file share first, so enter the folder as Relativity sees it.\n"
        + "• Relativity Server loads through the Relativity Desktop Client. The app writes a ready-to-load DAT and OPT and shows the settings to use; Copy steps puts them on the clipboard.");

    /// <summary>
    /// Help for writing coding back to matching documents on the external service. It states three
    /// rules: documents are matched by a shared field or a stored link, only ticked fields change,
    /// and blanks leave the remote value alone unless clearing is chosen.
    /// </summary>
    public static readonly HelpTopic RelativityOverlay = new(
        "Sending coding back",
        "Writes values from the workspace, such as coding fixed here, into the same documents in Relativity.\n\n"
        + "• Documents are found by a field both sides share, usually Control Number in Relativity and the DocID here. Documents that came from Relativity remember their link, which is quicker and exact.\n"
        + "• Only the ticked fields change. Blank values leave Relativity alone unless you choose to clear them.\n"
        + "• Check first: it shows how many documents will change and which couldn't be found. Nothing changes until you send.");

    /// <summary>
    /// Help for comparing a production on the external service with the workspace. It lists three
    /// kinds of finding as bullets, then a paragraph on saving the report and ticking documents in
    /// the grid. Adding a new kind of check means adding a bullet here.
    /// </summary>
    public static readonly HelpTopic RelativityProductionCheck = new(
        "Checking a production",
        "Compares a production in Relativity with this workspace, before or after it goes out.\n\n"
        + "• Produced documents that aren't in the workspace, and workspace documents that weren't produced.\n"
        + "• Documents whose Bates numbers differ between Relativity and the workspace.\n"
        + "• Documents coded privileged that were produced anyway. Pick the privilege field and the values that mean “don't produce”; documents produced with redactions can be left out.\n\n"
        + "Save report writes the findings to Excel or CSV. Check in the grid ticks the workspace documents with findings.");
}
