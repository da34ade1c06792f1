namespace Studio.App;

/// <summary>
/// One command a page offers on the ribbon: the group it sits in, its label, icon glyph and tip, and what it runs.
/// A null Run shows it disabled; Large draws it as a big button; a non-null Menu makes it a drop-down of its members.
/// </summary>
public sealed record RibbonAction(string Group, string Label, string Glyph, string Tip, Action? Run,
    bool Large = false, IReadOnlyList<RibbonAction>? Menu = null);
