using Studio.Core.Model;

namespace Studio.Relativity;

/// <summary>
/// The bridge between Relativity's field types and Studio's.
/// </summary>
public static class RelativityFieldTypes
{
    /// <summary>The Studio field type a Relativity field of this type becomes.</summary>
    public static FieldType ToProjectType(RelativityFieldType type) => type switch
    {
        RelativityFieldType.FixedLengthText => FieldType.ShortText,
        RelativityFieldType.LongText => FieldType.LongText,
        RelativityFieldType.WholeNumber => FieldType.WholeNumber,
        RelativityFieldType.Decimal or RelativityFieldType.Currency => FieldType.Decimal,
        RelativityFieldType.Date => FieldType.Date,
        RelativityFieldType.YesNo => FieldType.YesNo,
        RelativityFieldType.SingleChoice => FieldType.SingleChoice,
        RelativityFieldType.MultipleChoice or RelativityFieldType.MultipleObject => FieldType.MultiChoice,
        // Users, files, and single objects are references to other Relativity artifacts. Studio has nothing
        // for them, so they arrive as text.
        RelativityFieldType.User or RelativityFieldType.File or RelativityFieldType.SingleObject => FieldType.ShortText,
        _ => FieldType.LongText
    };

    /// <summary>
    /// Recognises a field type from the text Relativity returns for it, however spelled.
    ///
    /// <para>Everything that isn't a letter is dropped first, so quotes, spaces and punctuation around or inside
    /// the name don't matter; the comparison ignores case.</para>
    /// </summary>
    public static RelativityFieldType Parse(string? text)
    {
        // Null, empty and all-whitespace text give Unknown rather than throwing, so a missing type
        // from Relativity is handled like an unrecognised one.
        if (string.IsNullOrWhiteSpace(text))
        {
            return RelativityFieldType.Unknown;
        }
        // Only letters survive, so "Fixed-Length Text", "\"fixedLengthText\"" and "fixed length
        // text" all become the same key; digits are dropped too, so they can't distinguish types.
        string key = new(text.Where(char.IsLetter).ToArray());
        // Lowercasing happens after the letter filter, and the cases below list the short
        // spellings ("text", "multichoice", "multiobject") next to the full ones so either form
        // resolves to the same type.
        return key.ToLowerInvariant() switch
        {
            "fixedlengthtext" or "text" => RelativityFieldType.FixedLengthText,
            "longtext" => RelativityFieldType.LongText,
            "wholenumber" => RelativityFieldType.WholeNumber,
            "decimal" => RelativityFieldType.Decimal,
            "currency" => RelativityFieldType.Currency,
            "date" => RelativityFieldType.Date,
            "yesno" => RelativityFieldType.YesNo,
            "singlechoice" => RelativityFieldType.SingleChoice,
            "multichoice" or "multiplechoice" => RelativityFieldType.MultipleChoice,
            "user" => RelativityFieldType.User,
            "file" => RelativityFieldType.File,
            "singleobject" => RelativityFieldType.SingleObject,
            "multiobject" or "multipleobject" => RelativityFieldType.MultipleObject,
            _ => RelativityFieldType.Unknown
        };
    }

    /// <summary>A readable name for each type.</summary>
    public static string DisplayName(RelativityFieldType type) => type switch
    {
        RelativityFieldType.FixedLengthText => "Fixed-length text",
        RelativityFieldType.LongText => "Long text",
        RelativityFieldType.WholeNumber => "Whole number",
        RelativityFieldType.Decimal => "Decimal",
        RelativityFieldType.Currency => "Currency",
        RelativityFieldType.Date => "Date",
        RelativityFieldType.YesNo => "Yes/No",
        RelativityFieldType.SingleChoice => "Single choice",
        RelativityFieldType.MultipleChoice => "Multiple choice",
        RelativityFieldType.User => "User",
        RelativityFieldType.File => "File",
        RelativityFieldType.SingleObject => "Single object",
        RelativityFieldType.MultipleObject => "Multiple object",
        _ => "Unknown type"
    };

    /// <summary>
    /// Whether a value can be written to a field of this type.
    /// </summary>
    public static bool IsWritable(RelativityFieldType type) => type is
        RelativityFieldType.FixedLengthText
        or RelativityFieldType.LongText
        or RelativityFieldType.WholeNumber
        or RelativityFieldType.Decimal
        or RelativityFieldType.Currency
        or RelativityFieldType.Date
        or RelativityFieldType.YesNo
        or RelativityFieldType.SingleChoice
        or RelativityFieldType.MultipleChoice;

    /// <summary>
    /// Why a Studio field of this type can't be sent to this Relativity field, or null when it can.
    /// The workspace's identifier field can never be changed, whatever the types say.
    /// </summary>
    public static string? Incompatibility(string sourceName, FieldType source, RelativityField target)
    {
        // The writability check comes before the identifier check, so a read-only identifier of an
        // unwritable type is reported by its type, not as the identifier.
        if (!IsWritable(target.Type))
        {
            return $"“{target.Name}” is a {DisplayName(target.Type).ToLowerInvariant()} field in Relativity; "
                + "the app can't fill those in.";
        }
        if (target.IsIdentifier)
        {
            return $"“{target.Name}” is the workspace's identifier field, so it can't be changed.";
        }
        // Text targets accept any Studio type. Numbers only widen: a whole number may go into a
        // decimal or currency field, never a decimal into a whole-number field. Choices accept
        // short text, matched by name.
        bool ok = target.Type switch
        {
            RelativityFieldType.FixedLengthText or RelativityFieldType.LongText => true,
            RelativityFieldType.WholeNumber => source == FieldType.WholeNumber,
            RelativityFieldType.Decimal or RelativityFieldType.Currency
                => source is FieldType.Decimal or FieldType.WholeNumber,
            RelativityFieldType.Date => source is FieldType.Date or FieldType.DateTime,
            RelativityFieldType.YesNo => source == FieldType.YesNo,
            RelativityFieldType.SingleChoice => source is FieldType.ShortText or FieldType.SingleChoice,
            RelativityFieldType.MultipleChoice
                => source is FieldType.ShortText or FieldType.SingleChoice or FieldType.MultiChoice,
            _ => false
        };
        // The message names both sides, e.g. "“Amount” holds date values, which can't go into
        // “Total” (decimal in Relativity)."
        return ok
            ? null
            : $"“{sourceName}” holds {source.DisplayName().ToLowerInvariant()} values, which can't go into “{target.Name}” "
              + $"({DisplayName(target.Type).ToLowerInvariant()} in Relativity).";
    }
}
