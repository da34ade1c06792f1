using System.Buffers.Binary;

namespace Studio.Formats.Natives;

/// <summary>Reads the old-format (OLE2 / "compound") files Word, Excel and PowerPoint use through 2003.</summary>
/// <remarks>
/// The file is a small file system of its own: 512-byte sectors, a FAT to chain them, and (for streams under 4 KB)
/// a mini-FAT that packs them into 64-byte sectors inside one of the directory's own streams. This reads the parts
/// Office puts things in.
/// </remarks>
public sealed class CompoundFile
{
    private static readonly byte[] Signature = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1];

    private const uint EndOfChain = 0xFFFFFFFE;

    private readonly byte[] _data;
    private readonly int _sectorSize;
    private readonly int _miniSectorSize;
    private readonly uint _miniCutoff;
    private readonly uint[] _fat;
    private readonly uint[] _miniFat;
    private readonly byte[] _miniStream;
    private readonly List<(string Name, int Type, uint Start, long Size)> _entries;
    private readonly List<int> _top;
    private readonly List<(int Index, uint Left, uint Right, uint Child)> _parsed;
    private readonly Dictionary<uint, int> _index;

    /// <summary>True when the bytes open as a compound file at all.</summary>
    public static bool Looks(ReadOnlySpan<byte> head) => head.Length >= 8 && head[..8].SequenceEqual(Signature);

    public CompoundFile(byte[] data)
    {
        _data = data;
        _entries = [];
        _top = [];
        if (data.Length < 512 || !Looks(data)) throw new InvalidDataException("This isn't a compound file.");
        var header = data.AsSpan();
        // The header stores sector sizes as powers of two, so a shift of 9 gives 512 and 12 gives
        // 4096.
        _sectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(header[30..]);
        _miniSectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(header[32..]);
        // Only these sizes are accepted, so later code can rely on a 512 or 4096 byte sector and
        // 64 byte mini-sectors.
        if (_sectorSize != 512 && _sectorSize != 4096 || _miniSectorSize != 64) throw new InvalidDataException("The file's layout isn't one Office uses.");
        uint fatCount = BinaryPrimitives.ReadUInt32LittleEndian(header[44..]), firstDir = BinaryPrimitives.ReadUInt32LittleEndian(header[48..]);
        _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(header[56..]);
        uint firstMiniFat = BinaryPrimitives.ReadUInt32LittleEndian(header[60..]), firstDifat = BinaryPrimitives.ReadUInt32LittleEndian(header[68..]);

        // The FAT: 109 sectors to start with, then more when the file is too big for those.
        var fatSectors = new List<uint>();
        for (int i = 0; i < 109 && fatSectors.Count < fatCount; i++) fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(header[(76 + i * 4)..]));
        int perSector = _sectorSize / 4;
        // Each DIFAT sector lists FAT sectors in all but its last slot, which holds the next DIFAT
        // sector; the guard stops a looping chain.
        for (int guard = 0; fatSectors.Count < fatCount && firstDifat < 0xFFFFFFFB && guard++ < 100_000; )
        {
            var sector = Sector(firstDifat);
            for (int i = 0; i < perSector - 1 && fatSectors.Count < fatCount; i++) fatSectors.Add(BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]));
            firstDifat = BinaryPrimitives.ReadUInt32LittleEndian(sector[((perSector - 1) * 4)..]);
        }
        // With 512-byte sectors each FAT sector holds 128 entries, so 3 FAT sectors describe 384
        // sectors.
        _fat = new uint[fatSectors.Count * perSector];
        for (int i = 0; i < fatSectors.Count; i++)
        {
            var sector = Sector(fatSectors[i]);
            for (int j = 0; j < perSector; j++) _fat[i * perSector + j] = BinaryPrimitives.ReadUInt32LittleEndian(sector[(j * 4)..]);
        }

        // The directory: a chain of 128-byte entries, each naming a stream, a folder, or the whole file's mini-stream.
        byte[] directory = Chain(firstDir, long.MaxValue);
        var parsed = _parsed = [];
        for (int i = 0; i + 128 <= directory.Length; i += 128)
        {
            var entry = directory.AsSpan(i, 128);
            byte type = entry[66];
            // Only storages (1), streams (2) and the root (5) are kept; empty or unknown slots are
            // dropped, so list positions no longer match directory indexes.
            if (type is not (1 or 2 or 5)) continue;
            // The stored length counts bytes including the two-byte terminator, so 10 means four
            // UTF-16 characters; the clamp keeps it inside the 64-byte name field.
            int nameLength = Math.Clamp(BinaryPrimitives.ReadUInt16LittleEndian(entry[64..]) - 2, 0, 62);
            string name = System.Text.Encoding.Unicode.GetString(entry[..nameLength]);
            long size = (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[120..]);
            // In 512-byte files the high half of the size may hold junk, so only the low 32 bits
            // count.
            if (_sectorSize == 512) size &= 0xFFFFFFFF;
            _entries.Add((name, type, BinaryPrimitives.ReadUInt32LittleEndian(entry[116..]), size));
            parsed.Add((i / 128, BinaryPrimitives.ReadUInt32LittleEndian(entry[68..]), BinaryPrimitives.ReadUInt32LittleEndian(entry[72..]), BinaryPrimitives.ReadUInt32LittleEndian(entry[76..])));
        }

        // The root's direct children, found by walking their sibling tree.
        var index = _index = parsed.Select((x, i) => (x, i)).ToDictionary(k => (uint)k.x.Index, k => k.i);
        // The sibling walk only runs when the first kept entry is the root; otherwise _top stays
        // empty and the top-level lookups fall back to searching every entry.
        if (parsed.Count > 0 && _entries[0].Type == 5)
        {
            var stack = new Stack<uint>([parsed[0].Child]);
            var seen = new HashSet<uint>();
            while (stack.Count > 0)
            {
                uint at = stack.Pop();
                // Values from 0xFFFFFFFA up mark no entry; the seen set stops a damaged tree from
                // looping.
                if (at >= 0xFFFFFFFA || !seen.Add(at) || !index.TryGetValue(at, out int i)) continue;
                _top.Add(i);
                // Children of storages are never pushed, so only the root's own level ends up in
                // _top.
                stack.Push(parsed[i].Left);
                stack.Push(parsed[i].Right);
            }
        }

        // The mini-FAT, and the whole file's mini-stream that many small streams share.
        var root = _entries.FirstOrDefault(e => e.Type == 5);
        // The root entry's start and size describe the mini-stream that holds every small stream.
        _miniStream = root.Name is null ? [] : Chain(root.Start, root.Size);
        byte[] miniFatBytes = firstMiniFat < 0xFFFFFFFB ? Chain(firstMiniFat, long.MaxValue) : [];
        _miniFat = new uint[miniFatBytes.Length / 4];
        for (int i = 0; i < _miniFat.Length; i++) _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFatBytes.AsSpan()[(i * 4)..]);
    }

    public static CompoundFile Open(byte[] data) => new(data);

    /// <summary>The root storage, with every storage and stream under it as a tree.</summary>
    public CompoundEntry Root => _root ??= _entries.Count > 0 && _entries[0].Type == 5
        ? Entry(0, [])
        : new CompoundEntry(this, "Root Entry", false, 0, 0, []);

    private CompoundEntry? _root;

    /// <summary>An entry and, for a storage, its children: the sibling tree under its child pointer.</summary>
    private CompoundEntry Entry(int i, HashSet<uint> seen)
    {
        var children = new List<CompoundEntry>();
        var stack = new Stack<uint>([_parsed[i].Child]);
        while (stack.Count > 0)
        {
            uint at = stack.Pop();
            // The seen set stops a damaged tree from looping.
            if (at >= 0xFFFFFFFA || !seen.Add(at) || !_index.TryGetValue(at, out int j)) continue;
            children.Add(Entry(j, seen));
            stack.Push(_parsed[j].Left);
            stack.Push(_parsed[j].Right);
        }
        var (name, type, start, size) = _entries[i];
        return new CompoundEntry(this, name, type == 2, start, size, children);
    }

    /// <summary>A stream's bytes from its first sector and size.</summary>
    internal byte[] ReadStream(uint start, long size) => Read((string.Empty, 2, start, size));

    /// <summary>The names of every stream stored anywhere in the file.</summary>
    public IEnumerable<string> Names => _entries.Where(e => e.Type == 2).Select(e => e.Name);

    public bool Has(string name) => _entries.Any(e => e.Type == 2 && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>True only for a stream at the file's top level, not one inside an embedded storage.</summary>
    public bool HasTop(string name) => _top.Count > 0 ? _top.Any(i => _entries[i].Type == 2 && string.Equals(_entries[i].Name, name, StringComparison.OrdinalIgnoreCase)) : Has(name);

    public byte[]? Stream(string name) => _entries.FirstOrDefault(x => x.Type == 2 && string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)) is { Name: not null } e ? Read(e) : null;

    public byte[]? TopStream(string name)
    {
        if (_top.Count == 0) return Stream(name);
        foreach (int i in _top) if (_entries[i] is { Type: 2 } e && string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) return Read(e);
        return null;
    }

    /// <summary>
    /// Streams below the cutoff (normally 4096 bytes) live in the mini-stream; larger ones use full
    /// sectors.
    /// </summary>
    private byte[] Read((string Name, int Type, uint Start, long Size) e) =>
        e.Size == 0 ? [] : e.Size >= _miniCutoff ? Chain(e.Start, e.Size) : MiniChain(e.Start, e.Size);

    private ReadOnlySpan<byte> Sector(uint n)
    {
        // Sector 0 starts right after the header, which takes up one sector's length.
        long at = (n + 1L) * _sectorSize;
        if (at + _sectorSize > _data.Length)
        {   // A file that's been cut short - use what's there rather than refusing.
            if (at >= _data.Length) throw new InvalidDataException("The file is cut short or damaged.");
            var part = new byte[_sectorSize];
            _data.AsSpan((int)at).CopyTo(part);
            return part;
        }
        return _data.AsSpan((int)at, _sectorSize);
    }

    private byte[] Chain(uint start, long size)
    {
        using var ms = new MemoryStream();
        uint sector = start;
        int guard = 0;
        while (sector < 0xFFFFFFFB && ms.Length < size)
        {
            // A chain with more links than the FAT has entries must loop, so it is treated as
            // damage.
            if (sector >= _fat.Length || guard++ > _fat.Length) throw new InvalidDataException("The file is damaged (a broken sector chain).");
            ms.Write(Sector(sector));
            sector = _fat[(int)sector];
        }
        byte[] all = ms.ToArray();
        // Whole sectors overshoot the stream's size, so the tail is cut back to it.
        return size < all.Length ? all[..(int)size] : all;
    }

    private byte[] MiniChain(uint start, long size)
    {
        var result = new byte[size];
        uint sector = start;
        long written = 0;
        int guard = 0;
        while (sector < 0xFFFFFFFB && written < size)
        {
            if (sector >= _miniFat.Length || guard++ > _miniFat.Length) throw new InvalidDataException("The file is damaged (a broken sector chain).");
            long at = sector * _miniSectorSize;
            // The last mini-sector may be partly used; only the bytes the size still needs are
            // copied.
            int take = (int)Math.Min(_miniSectorSize, size - written);
            if (at + take > _miniStream.Length) throw new InvalidDataException("The file is cut short or damaged.");
            Array.Copy(_miniStream, at, result, written, take);
            written += take;
            sector = _miniFat[(int)sector];
        }
        return result;
    }
}
