/*
 * Declares three page-level option sets: choice sources, set-field kinds and step states. Each
 * member is numbered by its position from zero.
 */
namespace Studio.App.Pages;

public enum ChoiceSource
{
    None,
    Fixed,
    Sources,
    SavedSearches,
    Fields,
    TextFields,
    ImagingProfiles,
    OcrProfiles,
    ProcessingProfiles,
    Placeholders,
    RedactionSets,
    ProductionSets,
    BinderLayers,
}

public enum SetFieldKind
{
    Text,
    LongText,
    YesNo,
    Choice,
    Number,
    ReadOnly,
}

public enum StepState
{
    NotStarted,
    Running,
    Done,
    Skipped,
    Failed,
}
