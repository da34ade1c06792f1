/*
 * Declares the app's fixed option sets, such as document scopes, severities, dialog kinds and
 * choices, image tools and update states, and an interface through which a type supplies its
 * ribbon actions. No member has an explicit value, so each one is numbered by its position from
 * zero.
 */
namespace Studio.App;

internal enum AnalyticsKind
{
    Threads,
    NearDupes,
}

public enum DocScope
{
    Picked,
    Checked,
    Shown,
    Selected,
    All,
}

public enum EventSeverity
{
    Note,
    Warning,
    Problem,
}

internal interface IRibbonActions
{
    IReadOnlyList<RibbonAction> RibbonActions();
}

public enum IdDialogChoice
{
    Primary,
    Secondary,
    Cancel,
}

public enum IdDialogKind
{
    Question,
    Warning,
    Problem,
    Information,
}

public enum ImageTool
{
    Brand,
    Trim,
    Rotate,
    Margins,
    Convert,
    Ocr,
    CleanUp,
}

public enum ProjectKind
{
    LoadFile,
    TextExtraction,
    Transcription,
    Translation,
    Chat,
    Workspace,
}

public enum RelativityPage
{
    Connections,
    Get,
    Load,
    Overlay,
    ProductionCheck,
}

public enum SavedSearchAction
{
    Show,
    Export,
    Image,
    BatchUpdate,
}

internal enum UpdateState
{
    None,
    Available,
    Downloading,
    Ready,
    Failed,
}
