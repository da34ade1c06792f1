/*
 * Lists field types; Unknown is zero, so an unset value reads as Unknown.
 */
namespace Studio.Relativity;

public enum RelativityFieldType
{
    Unknown,
    FixedLengthText,
    LongText,
    WholeNumber,
    Decimal,
    Currency,
    Date,
    YesNo,
    SingleChoice,
    MultipleChoice,
    User,
    File,
    SingleObject,
    MultipleObject,
}
