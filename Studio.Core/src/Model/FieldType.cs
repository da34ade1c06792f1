namespace Studio.Core.Model;

/// <summary>
/// The kind of values a field holds. The parts name the same kind in several ways (String, ShortText
/// and Text are one kind); each such name is the same member.
/// </summary>
public enum FieldType
{
    /// <summary>One line of text.</summary>
    Text = 0,
    TextSingleLine = Text, SingleLineText = Text, ShortText = Text, String = Text, Varchar = Text,

    /// <summary>Text of any length, line breaks included.</summary>
    Memo = 1,
    LongText = Memo, Multiline = Memo, MultiLineText = Memo, TextMultiLine = Memo, MultilineString = Memo,
    LongString = Memo, Paragraph = Memo,

    /// <summary>One value out of the field's list of choices.</summary>
    Choice = 2,
    SingleChoice = Choice, OneChoice = Choice, SingleObject = Choice,

    /// <summary>Any number of values out of the field's list of choices.</summary>
    MultiValue = 3,
    MultiChoice = MultiValue, MultipleChoice = MultiValue, Multi = MultiValue, Multiple = MultiValue,
    MultiText = MultiValue, Collection = MultiValue, StringList = MultiValue,

    /// <summary>Yes or no.</summary>
    YesNo = 4,
    Boolean = YesNo, Bool = YesNo, Check = YesNo, Yes = YesNo,

    /// <summary>A whole number.</summary>
    Integer = 5,
    WholeNumber = Integer, Whole = Integer, Int = Integer,

    /// <summary>A number with decimals.</summary>
    Decimal = 6,
    Number = Decimal, Float = Decimal,

    Date = 7,
    DateTime = 8,
    Time = 9,

    /// <summary>Text kept as markup.</summary>
    Html = 10,
    /// <summary>Text that must never be cut short.</summary>
    Critical = 11,
    /// <summary>A file's size in bytes.</summary>
    FileSize = 12,
    /// <summary>A picture.</summary>
    Image = 13,

    // Kinds of grid column that aren't fields of their own.
    /// <summary>The words in the documents (the search column).</summary>
    WholeDocument = 14,
    /// <summary>A mark set on the row.</summary>
    Flag = 15,
    /// <summary>The members of a family or thread.</summary>
    Members = 16,
    /// <summary>The people a document names.</summary>
    People = 17,
    /// <summary>Whether the document answers the request.</summary>
    Responsiveness = 18,
    /// <summary>The folder path the document sits in.</summary>
    FolderPath = 19,
    /// <summary>A list of values.</summary>
    List = 20,
}

public static class FieldTypeExtensions
{
    /// <summary>Kinds whose values are plain text.</summary>
    public static bool IsText(this FieldType type) =>
        type is FieldType.Text or FieldType.Memo or FieldType.Html or FieldType.Critical;

    /// <summary>Kinds whose values come from a list of choices.</summary>
    public static bool IsChoice(this FieldType type) => type is FieldType.Choice or FieldType.MultiValue;

    /// <summary>The kind's name as people read it.</summary>
    public static string DisplayName(this FieldType type) => type switch
    {
        FieldType.Text => "Text",
        FieldType.Memo => "Long text",
        FieldType.Choice => "Choice",
        FieldType.MultiValue => "Multiple choice",
        FieldType.YesNo => "Yes / No",
        FieldType.Integer => "Whole number",
        FieldType.Decimal => "Number",
        FieldType.Date => "Date",
        FieldType.DateTime => "Date and time",
        FieldType.Time => "Time",
        FieldType.Html => "HTML",
        FieldType.Critical => "Text",
        FieldType.FileSize => "File size",
        FieldType.Image => "Image",
        FieldType.WholeDocument => "Words in the documents",
        FieldType.Flag => "Flag",
        FieldType.Members => "Members",
        FieldType.People => "People",
        FieldType.Responsiveness => "Responsiveness",
        FieldType.FolderPath => "Folder path",
        FieldType.List => "List",
        _ => type.ToString()
    };
}
