namespace Studio.Processing.Unpack;

/// <summary>
/// One item field: the name the reader stored the value under, and the label it's shown
/// under. <c>MultiValued</c> marks fields that hold several values.
/// </summary>
public sealed record ItemField(string Name, string Label, bool MultiValued = false);
