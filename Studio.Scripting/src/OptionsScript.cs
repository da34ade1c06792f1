namespace Studio.Scripting;

/// <summary>
/// The kind of control an option is edited with.
/// </summary>
public enum OptionKind
{
    Text,
    LongText,
    TextList,
    WholeNumber,
    Decimal,
    YesNo,
    Date,
    DateTime,
    Choice,
    /// <summary>Existing field names.</summary>
    Field,
    /// <summary>Existing field names, several.</summary>
    Fields,
    Folder,
    File,
    NumberMap,
}

/// <summary>
/// How a script is shown and run, picked by whether it has settings, is a calculated field or is a
/// report.
/// </summary>
public enum ScriptKind
{
    WithSettings,
    NoSettings,
    CalculatedField,
    Report,
}

/// <summary>
/// Where a script was loaded from.
/// </summary>
public enum ScriptSource
{
    BuiltIn,
    User,
    Shared,
    Computer,
}
