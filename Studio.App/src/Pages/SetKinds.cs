/*
 * Declares, as static data, every kind of set the program keeps and the form each one shows, then
 * works out which picks a choice field offers. Each SetKind pairs a Key with display names, a
 * page, a glyph, its SetFieldDef list and its list Columns, given as (key, heading). Each
 * SetFieldDef carries a key, label, group, kind, default and tab, plus help, choices and a From
 * source. Kinds refer to each other only through From and Key. For example, a field with From
 * ImagingProfiles gets, in ChoicesFor, the names of the items an ItemStore keeps under
 * ImagingProfile.Key. Static fields start in text order, so All, written after the kinds, sees
 * each one already built.
 */
using Microsoft.Win32;
using Studio.Core.Model;
using Studio.Core.Storage;
using Studio.Core.Sets;
using ItemStore = Studio.Core.Sets.ItemStore;
using Studio.Formats;
using Studio.Media;
using Studio.Processing;
using Studio.Scripting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Studio.App.Pages;

// The kinds of set the program keeps. For each kind: its name, the fields a user
// fills in, the columns of its list, an icon and its page.
public static class SetKinds
{
    /// <summary>
    /// Shared through YesNoChoices. Every YesNo field in the kinds below defaults to "Yes" or "No",
    /// so each of those defaults matches one of these two entries exactly, case included. A default
    /// spelled any other way would match neither entry.
    /// </summary>
    static readonly string[] YesNo = { "Yes", "No" };

    /// <summary>
    /// The Documents default "All documents" is the first pick that ChoicesFor's Sources branch
    /// yields. The blank profile default matches the leading "" of the ImagingProfiles branch. So a
    /// new run opens with both choices on valid picks, even in a project with no saved searches and
    /// no imaging profiles. The column key "status" has no field here, so Columns can name keys
    /// that the form does not ask for. ImagingSet and ImagingProfile carry the same Glyph string.
    /// </summary>
    public static readonly SetKind ImagingSet = new()
    {
        Key = "imaging-set", One = "Image run", Many = "image runs", Page = "ImagingSets",
        Glyph = "\uE91B",
        Fields =
        [
            new SetFieldDef("source", "Documents", "Image run information", SetFieldKind.Choice, "All documents",
                Required: true, From: ChoiceSource.Sources,
                Help: "Which documents get images: every document, or a saved search."),
            new SetFieldDef("profile", "Imaging profile", "Image run information", SetFieldKind.Choice, "",
                From: ChoiceSource.ImagingProfiles,
                Help: "How the images are made. Blank: the standard settings."),
            new SetFieldDef("skip_imaged", "Skip documents that already have images", "Image run information", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("notify", "Email when done", "Image run information", SetFieldKind.Text, "",
                Help: "Addresses separated by semicolons."),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, ""),
        ],
        Columns = [("profile", "Imaging profile"), ("source", "Documents"), ("status", "Status")],
        EmptyText = "No image runs yet. An image run makes page images for a group of documents and keeps the counts.",
    };

    /// <summary>
    /// Follows the same pattern as ImagingSet: "All documents" leads the Sources picks, and the
    /// blank profile default leads the OcrProfiles picks. Destination names no From. ChoicesFor
    /// hands back a field's own Choices when From is None or Fixed, and the default "Text file" is
    /// the first of those Choices. Notify and notes pass "Other" as the sixth positional argument,
    /// which is the slot ProductionSet fills with tab names. Their third argument, the group, stays
    /// "OCR run information". Every column key here matches a field key except "status".
    /// </summary>
    public static readonly SetKind OcrSet = new()
    {
        Key = "ocr-set", One = "OCR run", Many = "OCR runs", Page = "OcrSets",
        Glyph = "\uE8D2",
        Fields =
        [
            new SetFieldDef("source", "Documents", "OCR run information", SetFieldKind.Choice, "All documents",
                Required: true, From: ChoiceSource.Sources),
            new SetFieldDef("profile", "OCR profile", "OCR settings", SetFieldKind.Choice, "",
                From: ChoiceSource.OcrProfiles),
            new SetFieldDef("destination", "Put the text in", "OCR settings", SetFieldKind.Choice, "Text file",
                Choices: new[] { "Text file", "Replace the text file", "A field" }),
            new SetFieldDef("only_redacted", "Only documents with redactions", "OCR settings", SetFieldKind.YesNo, "No",
                Help: "Read again only the pages that were redacted, so their text matches what's shown."),
            new SetFieldDef("notify", "Email when done", "OCR run information", SetFieldKind.Text, "", "Other"),
            new SetFieldDef("notes", "Notes", "OCR run information", SetFieldKind.LongText, "", "Other"),
        ],
        Columns = [("profile", "OCR profile"), ("source", "Documents"), ("destination", "Text goes to"), ("status", "Status")],
        EmptyText = "No OCR runs yet. An OCR run reads the words on page images and keeps the text.",
    };

    /// <summary>
    /// The production. DefaultAction is "Copy", as on the other kinds that declare it. Fields are
    /// split across the Basic, Numbering, Stamps, Sorting, After production and Other groups by
    /// their sixth argument or the Tab: name. The "digits" default "7" and the "font" default
    /// "Arial" are members of their own choice lists, so a new production starts on a valid pick.
    /// The sort labels after the first pair differ only in trailing spaces. Each pair reads the
    /// same on screen, yet no two labels in the list are equal. The four write-back field names are
    /// defaults, not links: they name fields by text.
    /// </summary>
    public static readonly SetKind ProductionSet = new()
    {
        Key = "production-set", One = "Production", Many = "productions", Page = "ProductionSets",
        Glyph = "\uE7B8",
        DefaultAction = "Copy",
        Fields =
        [
            new SetFieldDef("output_folder", "Save to folder", "Settings", SetFieldKind.Text, "", "Basic",
                Help: "Where the produced files and load files go. Blank: a Productions folder beside the workspace."),
            new SetFieldDef("volume", "Volume name", "Settings", SetFieldKind.Text, "VOL001", "Basic",
                Help: "The folder and load file names inside the save-to folder."),
            new SetFieldDef("date", "Date produced", "Settings", Tab: "Basic"),
            new SetFieldDef("notify", "Email when done", "Settings", Tab: "Basic"),
            new SetFieldDef("font", "Stamp font", "Settings", SetFieldKind.Choice, "Arial", "Basic",
                Choices: new[] { "Arial", "Times New Roman", "Courier New", "Calibri" }),
            new SetFieldDef("font_size", "Stamp font size", "Settings", SetFieldKind.Number, "10", "Basic"),
            new SetFieldDef("wrap", "Wrap stamp text", "Settings", SetFieldKind.YesNo, "No", "Basic"),

            new SetFieldDef("numbering", "Numbering", "Settings", SetFieldKind.Choice, "Page level", "Numbering",
                Choices: new[] { "Page level", "Document level", "Original page numbers",
                    "Existing production numbers", "From a field" }),
            new SetFieldDef("prefix", "Prefix", "Settings", SetFieldKind.Text, "PROD", "Numbering", Required: true),
            new SetFieldDef("suffix", "Suffix", "Settings", Tab: "Numbering"),
            new SetFieldDef("continue", "Continue numbering", "Settings", SetFieldKind.YesNo, "Yes", "Numbering",
                Help: "Start right after the highest number already produced with this prefix, so numbers never overlap. With no earlier production, the start number below is used."),
            new SetFieldDef("start", "Start number", "Settings", SetFieldKind.Number, "1", "Numbering", Required: true),
            new SetFieldDef("digits", "Digits", "Settings", SetFieldKind.Choice, "7", "Numbering",
                Choices: new[] { "4", "5", "6", "7", "8", "9", "10" }),
            new SetFieldDef("page_numbers", "Add page numbers to document numbers", "Settings", SetFieldKind.YesNo, "No", "Numbering",
                Help: "Document level numbering only: each page gets the document number plus its page number."),
            new SetFieldDef("separator", "Page number separator", "Settings", SetFieldKind.Text, ".", "Numbering"),
            new SetFieldDef("number_field", "Number from field", "Settings", SetFieldKind.Choice, "", "Numbering",
                From: ChoiceSource.TextFields),
            new SetFieldDef("family_field", "Family field", "Settings", SetFieldKind.Choice, "", "Numbering",
                Help: "Keeps families together and in order.", From: ChoiceSource.Fields),

            new SetFieldDef("brand_left_header", "Left header", "Settings", Tab: "Stamps"),
            new SetFieldDef("brand_center_header", "Center header", "Settings", Tab: "Stamps"),
            new SetFieldDef("brand_right_header", "Right header", "Settings", Tab: "Stamps"),
            new SetFieldDef("brand_left_footer", "Left footer", "Settings", Tab: "Stamps"),
            new SetFieldDef("brand_center_footer", "Center footer", "Settings", Default: "{Confidentiality}", Tab: "Stamps"),
            new SetFieldDef("brand_right_footer", "Right footer", "Settings", Default: "{Production number}", Tab: "Stamps"),

            new SetFieldDef("sort1", "Sort by", "Settings", SetFieldKind.Choice, "", "Sorting", From: ChoiceSource.Fields),
            new SetFieldDef("sort1_dir", "Order", "Settings", SetFieldKind.Choice, "Ascending", "Sorting", Choices: new[] { "Ascending", "Descending" }),
            new SetFieldDef("sort2", "Then by", "Settings", SetFieldKind.Choice, "", "Sorting", From: ChoiceSource.Fields),
            new SetFieldDef("sort2_dir", "Order ", "Settings", SetFieldKind.Choice, "Ascending", "Sorting", Choices: new[] { "Ascending", "Descending" }),
            new SetFieldDef("sort3", "Then by ", "Settings", SetFieldKind.Choice, "", "Sorting", From: ChoiceSource.Fields),
            new SetFieldDef("sort3_dir", "Order  ", "Settings", SetFieldKind.Choice, "Ascending", "Sorting", Choices: new[] { "Ascending", "Descending" }),
            new SetFieldDef("sort4", "Then by  ", "Settings", SetFieldKind.Choice, "", "Sorting", From: ChoiceSource.Fields),
            new SetFieldDef("sort4_dir", "Order   ", "Settings", SetFieldKind.Choice, "Ascending", "Sorting", Choices: new[] { "Ascending", "Descending" }),
            new SetFieldDef("sort5", "Then by   ", "Settings", SetFieldKind.Choice, "", "Sorting", From: ChoiceSource.Fields,
                Help: "Families always stay together, in the order of their first document. With no sort, documents go in load order."),
            new SetFieldDef("sort5_dir", "Order    ", "Settings", SetFieldKind.Choice, "Ascending", "Sorting", Choices: new[] { "Ascending", "Descending" }),

            new SetFieldDef("write_back", "Write numbers back to fields", "Settings", SetFieldKind.YesNo, "Yes", "After production",
                Help: "Each document gets its first and last production numbers, and its family's, in the fields below."),
            new SetFieldDef("beg_field", "First number field", "Settings", Default: "Production BegBates", Tab: "After production"),
            new SetFieldDef("end_field", "Last number field", "Settings", Default: "Production EndBates", Tab: "After production"),
            new SetFieldDef("begattach_field", "First family number field", "Settings", Default: "Production BegAttach", Tab: "After production"),
            new SetFieldDef("endattach_field", "Last family number field", "Settings", Default: "Production EndAttach", Tab: "After production"),

            new SetFieldDef("notes", "Notes", "Settings", SetFieldKind.LongText, "", "Other"),
        ],
        Columns = [("status", "Status"), ("produced_on", "Produced"), ("prefix", "Prefix"),
            ("first_number", "First number"), ("last_number", "Last number"),
            ("doc_count", "Documents"), ("image_count", "Pages"), ("size", "Size"),
            ("source_count", "Data sources")],
        EmptyText = "No productions yet. A production numbers, stamps and exports documents, and " +
            "remembers what went out. Its data sources say which documents go out, and for each: " +
            "images or natives, a placeholder, and whether redactions are burned in.",
    };

    // A report that counts how many documents each term in a list hits.
    public static readonly SetKind SearchTermReport = new()
    {
        Key = "term-report", One = "Term report", Many = "term reports", Page = "TermReports",
        Glyph = "\uE721", DefaultAction = "Copy",
        Fields =
        [
            new SetFieldDef("source", "Search in", "Report settings", SetFieldKind.Choice, "All documents",
                Required: true, From: ChoiceSource.Sources),
            new SetFieldDef("terms", "Terms", "Report settings", SetFieldKind.LongText, "", Required: true,
                Help: "One term or search per line. Each one is counted on its own."),
            new SetFieldDef("families", "Count families too", "Report settings", SetFieldKind.YesNo, "No"),
            new SetFieldDef("notes", "Notes", "Report settings", SetFieldKind.LongText, ""),
        ],
        Columns = [("source", "Search in"), ("term_count", "Terms"), ("hit_docs", "Documents with hits"), ("status", "Status")],
        EmptyText = "No term reports yet. A report counts how many documents each term hits.",
    };

    // Terms to highlight while reading: a quick way to mark a document's hits.
    public static readonly SetKind HighlightSet = new()
    {
        Key = "highlight-set", One = "Highlight set", Many = "highlight sets",
        Page = "HighlightSets", Glyph = "\uE7E6",
        Fields =
        [
            new SetFieldDef("terms", "Terms", "Highlight set information", SetFieldKind.LongText, "", Required: true,
                Help: "One term per line; each is highlighted in the viewer."),
            new SetFieldDef("color", "Color", "Highlight set information", SetFieldKind.Choice, "Yellow",
                Choices: new[] { "Yellow", "Green", "Blue", "Pink", "Orange" }),
            new SetFieldDef("from_report", "Or use a term report", "Highlight set information"),
            new SetFieldDef("notes", "Notes", "Highlight set information", SetFieldKind.LongText, ""),
        ],
        Columns = [("color", "Color"), ("term_count", "Terms")],
    };

    /// <summary>
    /// The defaults fill every Required field: at most 500 documents per batch, and batch names
    /// prefixed "Batch". "Keep families together" starts on "Yes". "Keep together by field" starts
    /// blank, and blank is the first entry ChoicesFor's Fields branch returns, ahead of the
    /// project's field names. So a new review batch can be saved without edits. The column key
    /// batch_count matches no field. BatchSet reuses the Glyph string of FieldGroup, just as
    /// HighlightSet and RedactionSet share one.
    /// </summary>
    public static readonly SetKind BatchSet = new()
    {
        Key = "batch-set", One = "Review batch", Many = "review batches",
        Page = "BatchSets", Glyph = "\uE8FD",
        Fields =
        [
            new SetFieldDef("source", "Documents", "Review batch information", SetFieldKind.Choice, "All documents",
                Required: true, From: ChoiceSource.Sources),
            new SetFieldDef("size", "Most documents in a batch", "Review batch information", SetFieldKind.Number, "500", Required: true),
            new SetFieldDef("prefix", "Batch name prefix", "Review batch information", SetFieldKind.Text, "Batch", Required: true),
            new SetFieldDef("families", "Keep families together", "Review batch information", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("unit_field", "Keep together by field", "Review batch information", SetFieldKind.Choice, "",
                From: ChoiceSource.Fields),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, ""),
        ],
        Columns = [("prefix", "Prefix"), ("size", "Batch size"), ("source", "Documents"), ("batch_count", "Batches")],
    };

    // Redaction layers: named sheets of boxes laid over the same pages. Drawing picks
    // one; each production data source burns in one layer.
    public static readonly SetKind RedactionSet = new()
    {
        Key = "redaction-set", One = "Redaction layer", Many = "redaction layers",
        Page = "RedactionSets", Glyph = "\uE7E6",
        EmptyText = "No redaction layers yet. A redaction layer is a separate sheet of redaction boxes " +
            "laid over the same pages. Pick a layer in the viewer before drawing, and each box goes on it. " +
            "Each production data source burns in one layer, so the same documents can go to different " +
            "parties with different redactions.",
        Fields =
        [
            new SetFieldDef("order", "Order", "Redaction layer information", SetFieldKind.Number, "10",
                Help: "Where it sits in the viewer's layer list: lowest first."),
            new SetFieldDef("text", "Redaction text", "Redaction layer information", SetFieldKind.Text, "Redacted",
                Help: "The word printed in each box drawn on this layer, such as Privileged or PII."),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, ""),
        ],
        Columns = [("order", "Order"), ("text", "Redaction text"), ("box_count", "Boxes")],
    };

    /// <summary>
    /// IsProfile is set here, as it is on OcrProfile, Placeholder and PasswordEntry, and on no
    /// other kind. ChoicesFor lists this kind's items, after a leading blank, for fields with From
    /// ImagingProfiles, such as ImagingSet's profile field. Each Choice default ("From natives",
    /// "300", "Black and white TIFF", "UTC", "Landscape") is in its own list. Four fields share the
    /// label "Comments"; their keys and groups (Spreadsheets, Word processing, Presentations, PDF)
    /// tell them apart. The skip_types default holds three extensions split by newlines, matching
    /// the one-per-line help.
    /// </summary>
    public static readonly SetKind ImagingProfile = new()
    {
        Key = "imaging-profile", One = "Imaging profile", Many = "imaging profiles",
        Page = "ImagingProfiles", Glyph = "\uE91B", DefaultAction = "Copy", IsProfile = true,
        Fields =
        [
            new SetFieldDef("method", "Kind", "Imaging profile", SetFieldKind.Choice, "From natives",
                Choices: new[] { "From natives", "Basic" }),
            new SetFieldDef("dpi", "Dots per inch", "Image options", SetFieldKind.Choice, "300", Choices: new[] { "150", "200", "300", "400", "600" }),
            new SetFieldDef("format", "Format", "Image options", SetFieldKind.Choice, "Black and white TIFF",
                Choices: new[] { "Black and white TIFF", "Color JPEG", "Color PDF" }),
            new SetFieldDef("auto_color", "Color pages as JPEG", "Image options", SetFieldKind.YesNo, "Yes",
                Help: "Pages with color are kept in color as JPEG; the rest are black and white TIFF."),
            new SetFieldDef("max_pages", "Most pages for one file", "Image options", SetFieldKind.Number, "500"),
            new SetFieldDef("time_zone", "Time zone for dates", "Image options", SetFieldKind.Choice, "UTC",
                Choices: new[] { "UTC", "Eastern", "Central", "Mountain", "Pacific" }),

            new SetFieldDef("sheet_gridlines", "Gridlines", "Spreadsheets", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("sheet_hidden", "Show hidden sheets, rows and columns", "Spreadsheets", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("sheet_comments", "Comments", "Spreadsheets", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("sheet_pages", "Most pages for one spreadsheet", "Spreadsheets", SetFieldKind.Number, "100"),
            new SetFieldDef("sheet_orientation", "Orientation", "Spreadsheets", SetFieldKind.Choice, "Landscape",
                Choices: new[] { "Portrait", "Landscape" }),

            new SetFieldDef("email_addresses", "Show full email addresses", "Email", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("email_images", "Download pictures from the internet", "Email", SetFieldKind.YesNo, "No"),

            new SetFieldDef("word_changes", "Show tracked changes", "Word processing", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("word_comments", "Comments", "Word processing", SetFieldKind.YesNo, "Yes"),

            new SetFieldDef("slide_notes", "Speaker notes", "Presentations", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("slide_comments", "Comments", "Presentations", SetFieldKind.YesNo, "No"),

            new SetFieldDef("pdf_comments", "Comments", "PDF", SetFieldKind.YesNo, "Yes"),

            new SetFieldDef("skip_types", "Skip these file types", "File types", SetFieldKind.LongText, ".exe\n.dll\n.zip",
                Help: "One extension per line. These get a placeholder instead of images."),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, ""),
        ],
        Columns = [("method", "Kind"), ("dpi", "Dots per inch"), ("format", "Format")],
    };

    /// <summary>
    /// Items stored under Key "ocr-profile" feed ChoicesFor's OcrProfiles branch, so OcrSet's
    /// profile field lists their names after a blank. The defaults "English" and "Medium" are both
    /// in their lists. The key "separator" here is a YesNo field, while ProductionSet uses the same
    /// key for a text field. Each one belongs to its own kind's Fields list.
    /// </summary>
    public static readonly SetKind OcrProfile = new()
    {
        Key = "ocr-profile", One = "OCR profile", Many = "OCR profiles",
        Page = "OcrProfiles", Glyph = "\uE8D2", DefaultAction = "Copy", IsProfile = true,
        Fields =
        [
            new SetFieldDef("language", "Language", "OCR profile", SetFieldKind.Choice, "English",
                Choices: new[] { "English", "Spanish", "French", "German", "Portuguese", "Italian",
                                   "Chinese", "Japanese" }),
            new SetFieldDef("accuracy", "Accuracy", "OCR profile", SetFieldKind.Choice, "Medium",
                Choices: new[] { "Low (fastest)", "Medium", "High (slowest)" }),
            new SetFieldDef("separator", "Mark where each page starts", "OCR profile", SetFieldKind.YesNo, "No"),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, ""),
        ],
        Columns = [("language", "Language"), ("accuracy", "Accuracy")],
    };

    /// <summary>
    /// ChoicesFor's Placeholders branch lists these items by name after a blank. The default words
    /// end with the [Production number] token named in the help, set off from the first line by an
    /// empty line ("\n\n"). Unlike most kinds here, this one has no notes field, and its column key
    /// "designed" matches no field. Header and footer pass no kind or default, so they take
    /// SetFieldDef's own. The font_size default of 24 sits inside the 6 to 96 range the help gives;
    /// this definition sets no bounds itself.
    /// </summary>
    public static readonly SetKind Placeholder = new()
    {
        Key = "placeholder", One = "Placeholder", Many = "placeholders",
        Page = "Placeholders", Glyph = "\uE8A5", DefaultAction = "Copy", IsProfile = true,
        EmptyText = "No placeholders yet. A placeholder is a page that goes out in place of a document's " +
            "images, such as \"Produced in native form\" or \"Withheld for privilege\", stamped with its " +
            "production number. A production data source picks one and says when it's used.",
        Fields =
        [
            new SetFieldDef("kind", "Kind", "Placeholder", SetFieldKind.Choice, "Native produced",
                Choices: new[] { "Native produced", "Withheld", "Could not be imaged", "Custom" }),
            new SetFieldDef("text", "Words on the page", "Placeholder", SetFieldKind.LongText,
                "Document produced in native form\n\n[Production number]",
                Help: "Put [Production number], [DocID], [File type] or any field in brackets, such as " +
                      "[Custodian]. A designed page (Design the page) is used instead, when there is one."),
            new SetFieldDef("header", "Header", "Placeholder", Help: "A line across the top. Can be empty."),
            new SetFieldDef("footer", "Footer", "Placeholder",
                Help: "A line at the bottom right. Usually empty: the production's own stamps, like the " +
                      "production number, go on placeholders too."),
            new SetFieldDef("page_size", "Page size", "Page", SetFieldKind.Choice, "Letter",
                Choices: new[] { "Letter", "A4", "Legal" }),
            new SetFieldDef("font_size", "Text size", "Page", SetFieldKind.Number, "24",
                Help: "Points, from 6 to 96."),
        ],
        Columns = [("kind", "Kind"), ("designed", "Designed page")],
    };

    /// <summary>
    /// This is one of the IsProfile kinds, but it has no DefaultAction, and no branch of ChoicesFor
    /// names PasswordEntry.Key. Its Columns name only "type", so the passwords field is not among
    /// them. The type default "Passwords" is the first of its two Choices.
    /// </summary>
    public static readonly SetKind PasswordEntry = new()
    {
        Key = "password", One = "Password entry", Many = "password entries",
        Page = "Passwords", Glyph = "\uE8D7", IsProfile = true,
        EmptyText = "No passwords yet. Passwords listed here are tried on protected files during processing.",
        Fields =
        [
            new SetFieldDef("type", "Kind", "Password entry", SetFieldKind.Choice, "Passwords",
                Choices: new[] { "Passwords", "Email certificate" }),
            new SetFieldDef("passwords", "Passwords", "Password entry", SetFieldKind.LongText, "",
                Help: "One per line. Tried on protected files during processing."),
        ],
        Columns = [("type", "Kind")],
    };

    /// <summary>
    /// Path is the one Required field, and it passes no default. Order defaults to "0", while
    /// RedactionSet's order defaults to "10"; both are Number fields that share a key in different
    /// kinds. The OCR language list offers four of the eight languages OcrProfile offers. The time
    /// zone list repeats ImagingProfile's five zones. No ChoicesFor branch reads items stored under
    /// "data-source".
    /// </summary>
    public static readonly SetKind DataSource = new()
    {
        Key = "data-source", One = "Data source", Many = "data sources",
        Page = "DataSources", Glyph = "\uE8B7",
        Fields =
        [
            new SetFieldDef("path", "Source folder", "Data", Required: true),
            new SetFieldDef("custodian", "Custodian", "Data"),
            new SetFieldDef("time_zone", "Time zone", "Custodian options", SetFieldKind.Choice, "UTC",
                Choices: new[] { "UTC", "Eastern", "Central", "Mountain", "Pacific" }),
            new SetFieldDef("ocr_language", "OCR language", "Custodian options", SetFieldKind.Choice, "English",
                Choices: new[] { "English", "Spanish", "French", "German" }),
            new SetFieldDef("prefix", "Document number prefix", "Custodian options"),
            new SetFieldDef("order", "Order", "More", SetFieldKind.Number, "0"),
        ],
        Columns = [("custodian", "Custodian"), ("path", "Source folder"), ("prefix", "Prefix")],
    };

    // A named group of fields, one field name per line, used in field pickers and the
    // coding layout editor.
    public static readonly SetKind FieldGroup = new()
    {
        Key = "field-group", One = "Field group", Many = "field groups",
        Page = "FieldGroups", Glyph = "\uE8FD",
        EmptyText = "No field groups yet. Groups sort fields in pickers and the coding layout editor.",
        Columns = [("notes", "Notes")],
        Fields =
        [
            new SetFieldDef("fields", "Fields in the group", "Field group", SetFieldKind.LongText, "",
                Help: "One field name per line, in order."),
            new SetFieldDef("notes", "Notes", "Field group", SetFieldKind.LongText, ""),
        ],
    };

    /// <summary>
    /// Each column key matches a field key, so the list columns are the trigger, the script and the
    /// on switch. Script is Required and passes no kind and no From, and ChoicesFor has no branch
    /// that lists scripts. The trigger default "After processing" is the first of the four fixed
    /// Choices, and "on" starts as "Yes".
    /// </summary>
    public static readonly SetKind Automation = new()
    {
        Key = "automation", One = "Automation", Many = "automations", Page = "Automations",
        Glyph = "\uE945",
        EmptyText = "No automations yet. An automation runs a script by itself when something happens.",
        Columns = [("when", "When"), ("script", "Script"), ("on", "Turned on")],
        Fields =
        [
            new SetFieldDef("when", "When", "Automation", SetFieldKind.Choice, "After processing", Choices:
                new[] { "After processing", "After a load file comes in", "After a production", "Every night" }),
            new SetFieldDef("script", "Run this script", "Automation", Required: true),
            new SetFieldDef("on", "Turned on", "Automation", SetFieldKind.YesNo, "Yes"),
            new SetFieldDef("notes", "Notes", "Automation", SetFieldKind.LongText, ""),
        ],
    };

    /// <summary>
    /// Every field names its tab through the Tab argument: Basic, Index or Files. Redaction_layer
    /// defaults to "Every layer", which ChoicesFor's BinderLayers branch always puts first, so the
    /// default stays a valid pick even when no layer exists. The columns default lists seven
    /// headings, one per line, all of them among the names the help allows. The three "comes from"
    /// fields start blank, matching the leading "" of the Fields branch. Of the column keys, only
    /// form matches a field; exported_on, tab_count and last_folder do not.
    /// </summary>
    public static readonly SetKind TrialBinder = new()
    {
        Key = "binder-set", One = "Trial binder", Many = "trial binders", Page = "TrialBinders",
        Glyph = "\uE8F1", DefaultAction = "Copy",
        EmptyText = "No trial binders yet. A trial binder is a folder of documents, in tabs, with " +
            "an index that links to each one. It works with no Begdocs and no internet, so it can go on a USB drive or out as a zip.",
        Columns = [("status", "Status"), ("exported_on", "Exported"), ("doc_count", "Documents"),
            ("tab_count", "Tabs"), ("form", "Documents go in as"), ("last_folder", "Folder")],
        Fields =
        [
            new SetFieldDef("output_folder", "Save to folder", "Binder settings", Tab: "Basic", Help:
                "Where the binder folder goes. Blank: a Trial binders folder beside the workspace."),
            new SetFieldDef("form", "Documents go in as", "Binder settings", SetFieldKind.Choice, "PDF",
                Choices: new[] { "PDF", "Native", "PDF and native" }, Tab: "Basic",
                Help: "A tab, or one document on the Documents tab, can change this. Redacted " +
                    "documents always go in as PDFs only."),
            new SetFieldDef("natives_for_media", "Spreadsheets, audio and video as natives", "Binder settings",
                SetFieldKind.YesNo, "Yes", Tab: "Basic",
                Help: "They don't read well as pages, so they go in as their own files unless a tab or " +
                    "the document says otherwise."),
            new SetFieldDef("redaction_layer", "Redactions burned in", "Binder settings", SetFieldKind.Choice, "Every layer",
                From: ChoiceSource.BinderLayers, Tab: "Basic",
                Help: "Documents with boxes on this layer go in as PDFs with the boxes burned in, never " +
                    "as natives. Boxes on any other layer stop the export."),
            new SetFieldDef("exhibits", "Burn in exhibit stamps", "Binder settings", SetFieldKind.YesNo, "Yes", Tab: "Basic"),
            new SetFieldDef("number_exhibits", "Number documents with no exhibit stamp", "Binder settings", SetFieldKind.YesNo, "No",
                Tab: "Basic",
                Help: "They get the next number in binder order, kept as a normal exhibit stamp."),
            new SetFieldDef("exhibit_prefix", "Exhibit number prefix", "Binder settings", Default: "PX-", Tab: "Basic"),
            new SetFieldDef("columns", "Index columns", "Index", SetFieldKind.LongText,
                "Exhibit\nBates\nDate\nDescription\nFrom\nPages\nForm", Tab: "Index",
                Help: "One per line: Exhibit, Bates, Date, Description, From, Pages, Form, DocID, " +
                    "Tab, or any field. Heading = Field shows a field under another heading."),
            new SetFieldDef("description_field", "Description comes from", "Index", SetFieldKind.Choice, "",
                From: ChoiceSource.Fields, Tab: "Index",
                Help: "Blank: Description, then Subject, then the file name."),
            new SetFieldDef("date_field", "Date comes from", "Index", SetFieldKind.Choice, "",
                From: ChoiceSource.Fields, Tab: "Index",
                Help: "Blank: Date, then Date Sent, then Date Created."),
            new SetFieldDef("from_field", "From comes from", "Index", SetFieldKind.Choice, "",
                From: ChoiceSource.Fields, Tab: "Index",
                Help: "Blank: From, then Author, then Custodian."),
            new SetFieldDef("file_name", "File names", "Index", Default: "[Exhibit] - [Date] - [Description]", Tab: "Index",
                Help: "[Exhibit], [Date], [Description], [Bates], [DocID] or any [Field]. Empty parts drop out."),
            new SetFieldDef("html_index", "Index page (opens in any web browser)", "What to make",
                SetFieldKind.YesNo, "Yes", Tab: "Files"),
            new SetFieldDef("pdf_index", "Index PDF (for printing)", "What to make", SetFieldKind.YesNo, "Yes",
                Tab: "Files"),
            new SetFieldDef("combined_pdf", "Whole binder in one PDF, with bookmarks", "What to make",
                SetFieldKind.YesNo, "No", Tab: "Files"),
            new SetFieldDef("searchable", "Make PDFs searchable (OCR)", "What to make", SetFieldKind.YesNo, "Yes",
                Tab: "Files"),
            new SetFieldDef("image_natives", "Image documents that have no pages", "What to make", SetFieldKind.YesNo, "Yes",
                Tab: "Files",
                Help: "So they can go in as PDFs. When a document can't be imaged, its native goes in instead."),
            new SetFieldDef("zip", "Also make a zip", "What to make", SetFieldKind.YesNo, "No", Tab: "Files"),
            new SetFieldDef("zip_password", "Password-protect the zip", "What to make", SetFieldKind.YesNo, "No",
                Tab: "Files", Help:
                "A strong password is made for you at export, to copy and send separately."),
            new SetFieldDef("notes", "Notes", "Other", SetFieldKind.LongText, "", Tab: "Basic"),
        ],
    };

    // All the kinds.
    public static readonly IReadOnlyList<SetKind> All =
    [
        ImagingSet, OcrSet, ProductionSet, TrialBinder, SearchTermReport, HighlightSet, BatchSet,
        RedactionSet,
        ImagingProfile, OcrProfile, Placeholder, PasswordEntry, DataSource, FieldGroup, Automation,
    ];

    /// <summary>
    /// Maps the field's From to a list of picks and returns it as a new list with duplicates
    /// dropped. Fixed lists come from the field itself, and become an empty array when Choices is
    /// null. The other branches read the project or the stored items at call time. The field,
    /// profile, placeholder, layer-set and production branches open with "", so a blank pick is
    /// offered. Example for Sources: saved searches "Hot" and "Privileged" give All documents,
    /// Saved search: Hot, Saved search: Privileged. Any From value with no branch gives an empty
    /// list.
    /// </summary>
    public static IReadOnlyList<string> ChoicesFor(SetFieldDef f, Project project)
    {
        // This store is built on every call, whatever the From. Only the branches that list stored
        // items read it: each of them passes a kind's Key to All and keeps the item names.
        // ProcessingProfiles is the exception among the profile branches, since it reads
        // ProcessingProfiles.All() and not the project.
        var items = new ItemStore(project);
        // Distinct runs after the chosen branch, so a repeated name becomes one pick. Worked case
        // for BinderLayers: defined layers Privileged and PII, plus boxes counted under "", PII
        // and Draft, give Every layer, Privileged, PII, Draft. The empty key is filtered out by
        // Length > 0, and the second PII is dropped. Two saved searches with the same name
        // likewise appear once. The TextFields branch keeps only fields typed Text or LongText.
        return (f.From switch
        {
            ChoiceSource.None or ChoiceSource.Fixed => f.Choices ?? Array.Empty<string>(),
            ChoiceSource.Sources =>
                new[] { "All documents" }.Concat(project.SavedSearches.All()
                    .Select(s => "Saved search: " + s.Name)),
            ChoiceSource.SavedSearches => project.SavedSearches.All().Select(s => s.Name),
            ChoiceSource.Fields => new[] { "" }.Concat(project.Fields.All.Select(x => x.Name)),
            ChoiceSource.TextFields => new[] { "" }.Concat(project.Fields.All
                .Where(x => x.Type is FieldType.Text or FieldType.LongText).Select(x => x.Name)),
            ChoiceSource.ImagingProfiles =>
                new[] { "" }.Concat(items.All(ImagingProfile.Key).Select(i => i.Name)),
            ChoiceSource.OcrProfiles =>
                new[] { "" }.Concat(items.All(OcrProfile.Key).Select(i => i.Name)),
            ChoiceSource.ProcessingProfiles =>
                new[] { "" }.Concat(ProcessingProfiles.All().Select(p => p.Name)),
            ChoiceSource.Placeholders =>
                new[] { "" }.Concat(items.All(Placeholder.Key).Select(i => i.Name)),
            ChoiceSource.RedactionSets =>
                new[] { "" }.Concat(items.All(RedactionSet.Key).Select(i => i.Name)),
            ChoiceSource.ProductionSets =>
                new[] { "" }.Concat(items.All(ProductionSet.Key).Select(i => i.Name)),
            // The defined layers, then any layer that only has boxes.
            ChoiceSource.BinderLayers => new[] { "Every layer" }
                .Concat(items.All(RedactionSet.Key).Select(i => i.Name))
                .Concat(project.Redactions.CountByLayer().Keys.Where(k => k.Length > 0)),
            _ => Array.Empty<string>(),
        }).Distinct().ToList();
    }

    /// <summary>
    /// Hands out the shared YesNo array as a read-only list. The same instance comes back on each
    /// call, with "Yes" before "No".
    /// </summary>
    public static IReadOnlyList<string> YesNoChoices => YesNo;
}
