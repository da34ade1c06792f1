using System.Globalization;
using Studio.Core.Model;

namespace Studio.Formats.Metadata;

/// <summary>
/// The fields the extractor writes.
/// </summary>
public static class MetadataFields
{
    /// <summary>The date format every date field value is written in.</summary>
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    /// <summary>Formats a date the way every date field stores it.</summary>
    public static string FormatDate(DateTime value) => value.ToString(DateFormat, CultureInfo.InvariantCulture);

    // The File group - the fields written for every file.
    public const string FileName = nameof(FileName);
    /// <summary>
    /// Each column name equals its constant's name, through nameof, unless a string literal is
    /// given. Renaming one of these constants therefore renames the column it is written to.
    /// </summary>
    public const string FileExtension = nameof(FileExtension);
    public const string OriginalFolderPath = nameof(OriginalFolderPath);
    public const string FileSize = nameof(FileSize);
    /// <summary>
    /// Every date column is declared as a String and holds text in DateFormat. ValueFor converts
    /// that text when the target column is a Date, Time or DateTime.
    /// </summary>
    public const string DateCreated = nameof(DateCreated);
    public const string DateLastModified = nameof(DateLastModified);
    public const string DateLastAccessed = nameof(DateLastAccessed);
    public const string MD5Hash = nameof(MD5Hash);
    public const string SHA1Hash = nameof(SHA1Hash);
    public const string SHA256Hash = nameof(SHA256Hash);

    // Document - the descriptive fields an Office file and a PDF both carry.
    public const string Title = nameof(Title);
    public const string Subject = nameof(Subject);
    public const string Author = nameof(Author);

    // Office-only descriptive fields.
    public const string LastAuthor = nameof(LastAuthor);

    // Office's document properties keep their own name for the date they were created and saved, so they can never collide
    // with the file system's DateCreated, DateLastModified and DateLastAccessed above.
    public const string Company = nameof(Company);
    /// <summary>
    /// The Doc prefix keeps these columns distinct from the file-system date columns above, since
    /// Find compares names case-insensitively and the first match wins.
    /// </summary>
    public const string DocDateCreated = nameof(DocDateCreated);
    public const string DocDateLastSaved = nameof(DocDateLastSaved);
    public const string DocDateLastPrinted = nameof(DocDateLastPrinted);
    public const string Revision = nameof(Revision);
    /// <summary>
    /// The column name differs from the constant name. Code that looks the column up must use the
    /// value "DocPageCount", not the word PageCount.
    /// </summary>
    public const string PageCount = "DocPageCount";
    public const string WordCount = nameof(WordCount);
    public const string Comments = nameof(Comments);

    // PDF-only descriptive fields.
    public const string Creator = nameof(Creator);
    public const string Producer = nameof(Producer);

    // Photos - what a camera stored in the file's EXIF, rather than at its bytes.
    public const string DateTaken = nameof(DateTaken);
    public const string CameraMake = nameof(CameraMake);
    public const string CameraModel = nameof(CameraModel);
    public const string GpsLatitude = nameof(GpsLatitude);
    public const string GpsLongitude = nameof(GpsLongitude);

    // Office - the extended and custom document properties, beyond the descriptive and count fields above.
    public const string Keywords = nameof(Keywords);
    public const string Category = nameof(Category);
    public const string Manager = nameof(Manager);
    public const string Template = nameof(Template);
    /// <summary>
    /// The column is written as "TotalEditMinutes". Find matches only on this value.
    /// </summary>
    public const string EditMinutes = "TotalEditMinutes";
    public const string CustomProperties = nameof(CustomProperties);
    public const string HasComments = nameof(HasComments);
    public const string HasTrackedChanges = nameof(HasTrackedChanges);
    public const string HiddenContent = nameof(HiddenContent);
    public const string HasSpeakerNotes = nameof(HasSpeakerNotes);

    // Word, Excel and PowerPoint.
    public const string EmbeddedFiles = "EmbeddedFileCount";

    // PDF - the file's interior, set when the document was written.
    public const string PdfVersion = nameof(PdfVersion);
    public const string Encrypted = nameof(Encrypted);

    // Photos - the picture's dimensions, from EXIF.
    public const string ImageWidth = nameof(ImageWidth);
    public const string ImageHeight = nameof(ImageHeight);

    // Email - what the message holds, whatever its attachments carry.
    public const string EmailFrom = nameof(EmailFrom);
    public const string EmailTo = nameof(EmailTo);
    public const string EmailCC = nameof(EmailCC);
    public const string EmailBCC = nameof(EmailBCC);
    public const string EmailSubject = nameof(EmailSubject);
    public const string DateSent = nameof(DateSent);
    public const string DateReceived = nameof(DateReceived);
    public const string MessageID = nameof(MessageID);
    public const string ConversationIndex = nameof(ConversationIndex);
    public const string Conversation = nameof(Conversation);
    public const string AttachmentCount = nameof(AttachmentCount);
    public const string AttachmentNames = nameof(AttachmentNames);

    /// <summary>
    /// These one-letter aliases only keep the rows of All short. Photo and PDF fields are tagged D,
    /// so filtering by Document returns them too.
    /// </summary>
    private const MetadataGroups F = MetadataGroups.File;
    private const MetadataGroups D = MetadataGroups.Document;
    private const MetadataGroups E = MetadataGroups.Email;

    /// <summary>The fields the extractor writes, in order.</summary>
    public static readonly IReadOnlyList<MetadataField> All =
    [
        new(FileName, FieldType.String, F, "The file's name with its extension"),
        new(FileExtension, FieldType.String, F, "The file's extension, without the dot, in lower case"),
        new(OriginalFolderPath, FieldType.String, F, "The folder the file was in"),
        new(FileSize, FieldType.Int, F, "The file's size in bytes"),
        new(DateCreated, FieldType.String, F, "The file system's created date (UTC, as Windows stores it)"),
        new(DateLastModified, FieldType.String, F, "The file system's last modified date (UTC)"),
        new(DateLastAccessed, FieldType.String, F, "The file system's last accessed date (UTC), read before the file is opened"),
        new(MD5Hash, FieldType.String, F, "MD5 of the file's bytes, upper-case hex"),
        new(SHA1Hash, FieldType.String, F, "SHA-1 of the file's bytes, upper-case hex"),
        new(SHA256Hash, FieldType.String, F, "SHA-256 of the file's bytes, upper-case hex"),
        new(Title, FieldType.MultilineString, D, "Office: Title property. PDF: Title in the document information"),
        new(Subject, FieldType.MultilineString, D, "Office: Subject property. PDF: Subject"),
        new(Author, FieldType.String, D, "Office: Author (creator). PDF: Author"),
        new(LastAuthor, FieldType.String, D, "Office: Last saved by"),
        new(Company, FieldType.String, D, "Office: Company"),
        new(DocDateCreated, FieldType.String, D, "Office: Created (UTC). PDF: CreationDate, clock time as written"),
        new(DocDateLastSaved, FieldType.String, D, "Office: Last saved (UTC). PDF: ModDate, clock time as written"),
        new(DocDateLastPrinted, FieldType.String, D, "Office: Last printed (UTC)"),
        new(Revision, FieldType.String, D, "Office: Revision number"),
        new(PageCount, FieldType.Int, D, "Office: Pages (or slides) as last saved. PDF: number of pages"),
        new(WordCount, FieldType.Int, D, "Office: Words as last saved"),
        new(Comments, FieldType.MultilineString, D, "Office: Comments (description)"),
        new(Creator, FieldType.String, D, "PDF: Creator (the program that made the original). Office: the program that saved it"),
        new(Producer, FieldType.String, D, "PDF: Producer (the program that wrote the PDF)"),
        new(DateTaken, FieldType.String, D, "Photos: EXIF date taken (camera clock time; else the EXIF date/time)"),
        new(CameraMake, FieldType.String, D, "Photos: EXIF camera make"),
        new(CameraModel, FieldType.String, D, "Photos: EXIF camera model"),
        new(GpsLatitude, FieldType.String, D, "Photos: EXIF GPS latitude in decimal degrees (south is negative)"),
        new(GpsLongitude, FieldType.String, D, "Photos: EXIF GPS longitude in decimal degrees (west is negative)"),
        new(Keywords, FieldType.MultilineString, D, "Office: Keywords (tags). PDF: Keywords"),
        new(Category, FieldType.String, D, "Office: Category"),
        new(Manager, FieldType.String, D, "Office: Manager"),
        new(Template, FieldType.String, D, "Office: the template it was made from"),
        new(EditMinutes, FieldType.Int, D, "Office: total editing time in minutes, as Office counted it"),
        new(CustomProperties, FieldType.MultilineString, D, "Office: custom properties, as name: value pairs separated by semicolons"),
        new(HasComments, FieldType.String, D, "Word, Excel, PowerPoint: Yes when it holds reviewers' comments"),
        new(HasTrackedChanges, FieldType.String, D, "Word: Yes when it holds tracked insertions, deletions or moves. Excel: shared-workbook revisions"),
        new(HiddenContent, FieldType.String, D, "Word: hidden text. Excel: hidden sheets, rows or columns. PowerPoint: hidden slides"),
        new(HasSpeakerNotes, FieldType.String, D, "PowerPoint: Yes when slides have speaker notes"),
        new(EmbeddedFiles, FieldType.Int, D, "Word, Excel, PowerPoint: how many files are embedded in it"),
        new(PdfVersion, FieldType.String, D, "PDF: the PDF version it was written as"),
        new(Encrypted, FieldType.String, D, "PDF: Yes when it is encrypted (it may still open without a password)"),
        new(ImageWidth, FieldType.Int, D, "Photos: width in pixels, from EXIF"),
        new(ImageHeight, FieldType.Int, D, "Photos: height in pixels, from EXIF"),
        new(EmailFrom, FieldType.String, E, "From (name and address)"),
        new(EmailTo, FieldType.MultilineString, E, "To recipients, separated by semicolons"),
        new(EmailCC, FieldType.MultilineString, E, "CC recipients"),
        new(EmailBCC, FieldType.MultilineString, E, "BCC recipients (when the message kept them)"),
        new(EmailSubject, FieldType.MultilineString, E, "Subject"),
        new(DateSent, FieldType.String, E, ".eml: Date header, clock time as written. .msg: submit time (UTC)"),
        new(DateReceived, FieldType.String, E, ".eml: the last Received header, clock time as written. .msg: delivery time (UTC)"),
        new(MessageID, FieldType.String, E, "Message-ID"),
        new(ConversationIndex, FieldType.String, E, ".eml: Thread-Index header. .msg: conversation index, as base64 like Thread-Index"),
        new(Conversation, FieldType.MultilineString, E, ".eml: Thread-Topic header. .msg: conversation topic"),
        new(AttachmentCount, FieldType.Int, E, "Number of attachments (pictures shown inside the body aren't counted)"),
        new(AttachmentNames, FieldType.MultilineString, E, "Attachment file names, separated by semicolons"),
    ];

    /// <summary>The fields in the given groups, or an empty result.</summary>
    public static IEnumerable<MetadataField> In(MetadataGroups groups) => All.Where(f => (groups & f.Group) != 0);

    /// <summary>The field with this name, or null.</summary>
    public static MetadataField? Find(string name) => All.FirstOrDefault(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Converts an extracted value to the CLR type a column of this type holds, or null.</summary>
    /// <remarks>A value is read as its text, so a date or a number computed as text is converted rather than
    /// refused. A value that does not convert is null, never a zero or a guess.</remarks>
    public static object? ValueFor(FieldType type, object? value)
    {
        // Every value is reduced to invariant-culture text first, so a long 1234 becomes "1234"
        // and a DateTime becomes its text in DateFormat. A null value becomes
        // "", which a String column keeps as an empty string and every parsed type turns to null.
        string text = value switch
        {
            string s => s,
            long n => n.ToString(CultureInfo.InvariantCulture),
            DateTime dt => FormatDate(dt),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };

        switch (type)
        {
            case FieldType.String:
            case FieldType.MultilineString:
            case FieldType.Html:
                return text;

            // A StringList gets a one-element array holding the whole text, even when that text
            // has semicolons in it. The text is not split.
            case FieldType.StringList:
                return new[] { text };

            case FieldType.Int:
                // A long is returned as it is, so it never goes through text. Any other value must
                // parse as an invariant integer, so "1,234" or "12.0" gives null rather than a
                // truncated number.
                if (value is long n) return n;
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long i) ? i : null;

            case FieldType.Float:
                // NumberStyles.Number accepts a leading sign, a decimal point and thousands
                // separators, so "1,234.50" converts to 1234.50m. Parsing as decimal rather than
                // double keeps the digits as written.
                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal d) ? d : null;

            case FieldType.Date:
            case FieldType.Time:
            case FieldType.DateTime:
                // Only the exact DateFormat pattern is accepted, so "2024-01-05 09:30:00" converts
                // and "2024-01-05" or a value with a T separator gives null. This is the same
                // pattern FormatDate writes, so a date this class formatted always converts back.
                if (!DateTime.TryParseExact(text, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime t))
                    return null;
                // Date and Time each keep one half of the parsed value. For example, "2024-01-05
                // 09:30:00" becomes 2024-01-05 for Date and 09:30:00 for Time. DateTimeStyles.None
                // leaves the Kind unspecified, so no time zone conversion is applied.
                return type switch
                {
                    FieldType.Date => DateOnly.FromDateTime(t),
                    FieldType.Time => TimeOnly.FromDateTime(t),
                    _ => t,
                };

            // No text converts to a Bool column, so "Yes", "true" and "1" all give null here.
            case FieldType.Bool:
                return null;

            // A FieldType with no case above gives null rather than throwing.
            default:
                return null;
        }
    }
}
