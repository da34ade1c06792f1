using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>The control a field is coded with (the editor and the coding panel name them differently).</summary>
public enum CodingControl
{
    Text,
    Choice, RadioButton = Choice,
    Check, CheckBox = Check,
    TrueFalse, YesNoRequiredChoice = TrueFalse,
    Notes, MultiLineText = Notes,
    Date, Calendar = Date,
    DateTime, MultiChoiceTime = DateTime,
    Value, Number = Value,
    Time,
}

/// <summary>The coding layout's rules about values.</summary>
public static class CodingLayoutStore
{
    /// <summary>The control a field of this type is coded with.</summary>
    public static CodingControl ControlFor(FieldType type) => type switch
    {
        FieldType.Choice => CodingControl.Choice,
        FieldType.MultiValue => CodingControl.Check,
        FieldType.YesNo => CodingControl.TrueFalse,
        FieldType.Memo => CodingControl.Notes,
        FieldType.Date => CodingControl.Date,
        FieldType.DateTime => CodingControl.DateTime,
        FieldType.Integer or FieldType.Decimal => CodingControl.Value,
        FieldType.Time => CodingControl.Time,
        _ => CodingControl.Text,
    };

    /// <summary>Whether a coded value counts as not filled in: nothing, blank text or an empty list.</summary>
    public static bool IsBlank(object? value) => value switch
    {
        null => true,
        string s => string.IsNullOrWhiteSpace(s),
        string[] list => list.Length == 0,
        _ => false,
    };
}
