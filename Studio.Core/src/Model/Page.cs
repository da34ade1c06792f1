namespace Studio.Core.Model;

/// <summary>One page of a document: its identifier (Bates number) and the image that shows it.</summary>
public sealed record Page
{
    public string Identifier { get; init; } = "";
    public string? ImagePath { get; init; }
    /// <summary>The volume the image load file named for the page.</summary>
    public string? Volume { get; init; }

    /// <summary>The identifier read as a page number.</summary>
    public PageNumber Number => PageNumber.Parse(Identifier);
}
