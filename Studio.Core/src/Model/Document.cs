namespace Studio.Core.Model;

/// <summary>A document of the project: its id, family, field values, pages and linked files.</summary>
public sealed class Document(string docId)
{
    public string DocId { get; set; } = docId;

    /// <summary>The row the project keeps it in; 0 until it is written.</summary>
    public long RowId { get; internal set; }

    /// <summary>Its place in the order documents were brought in.</summary>
    public long LoadOrder { get; internal set; }

    public string? ParentDocId { get; set; }

    /// <summary>Field values by field name (case ignored).</summary>
    public Dictionary<string, object?> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public object? this[string field]
    {
        get => Values.GetValueOrDefault(field);
        set => Values[field] = value;
    }

    public List<Page> Pages { get; } = [];

    public List<LinkedFile> Files { get; } = [];

    public IReadOnlyList<LinkedFile> TextFiles => Files.Where(f => f.Kind == FileKind.Text).ToList();

    public LinkedFile? Native => Files.FirstOrDefault(f => f.Kind == FileKind.Native);

    // Kept by the project, so they are there even when the pages weren't read.
    internal string? StoredBeg, StoredEnd;

    public string? BegBates => Pages.Count > 0 ? Pages[0].Identifier : StoredBeg;

    public string? EndBates => Pages.Count > 0 ? Pages[^1].Identifier : StoredEnd;

    public override string ToString() => DocId;
}
