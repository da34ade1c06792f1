namespace Studio.Formats.Natives;

/// <summary>
/// One entry of a compound file: a storage (a folder, holding other entries) or a stream
/// (a file, holding bytes).
/// </summary>
public sealed class CompoundEntry
{
    private readonly CompoundFile _file;
    /// <summary>
    /// Where the stream's chain begins; Read passes it on only for a stream, so a storage's value
    /// is never used.
    /// </summary>
    private readonly uint _start;

    internal CompoundEntry(CompoundFile file, string name, bool isStream, uint start, long size,
                           List<CompoundEntry> children)
    {
        _file = file;
        Name = name;
        IsStream = isStream;
        _start = start;
        Size = size;
        // The list is held as given, not copied, so later changes to it show through Children.
        Children = children;
    }

    public string Name { get; }
    public bool IsStream { get; }
    public long Size { get; }
    public IReadOnlyList<CompoundEntry> Children { get; }

    /// <summary>The child with this name, whatever its case -- storage names are not case-sensitive.</summary>
    public CompoundEntry? Child(string name) =>
        Children.FirstOrDefault(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A stream's bytes. A storage has none.</summary>
    public byte[] Read() => IsStream ? _file.ReadStream(_start, Size) : Array.Empty<byte>();
}
