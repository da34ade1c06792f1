namespace Studio.App.Pages;

/// <summary>What the form asks for: required, from a list, or optional info.</summary>
public sealed record SetFieldDef(string Key, string Label, string Card,
    SetFieldKind Kind = SetFieldKind.Text, string Default = "", string? Tab = null,
    bool Required = false, string? Help = null, ChoiceSource From = ChoiceSource.None,
    string[]? Choices = null);
