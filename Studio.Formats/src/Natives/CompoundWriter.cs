using System.Buffers.Binary;
using System.Text;

namespace Studio.Formats.Natives;

/// <summary>
/// Writes a storage of a compound file out as a compound file of its own.
/// </summary>
public static class CompoundWriter
{
    private const int SectorSize = 512;
    private const int MiniSize = 64;
    /// <summary>
    /// Shorter streams go into the mini stream in 64-byte units; longer ones get whole sectors.
    /// </summary>
    private const int Cutoff = 4096;
    private const int PerSector = SectorSize / 4;
    private const uint Free = 0xFFFFFFFF;
    private const uint EndOfChain = 0xFFFFFFFE;
    private const uint FatSector = 0xFFFFFFFD;
    private const uint NoEntry = 0xFFFFFFFF;

    /// <summary>
    /// The storage given back out as a compound file of its own: it becomes the root entry,
    /// and everything under it, at every depth, comes back out of it in place. The storage
    /// is not changed -- it is only read.
    /// </summary>
    public static byte[] Write(CompoundEntry storage)
    {
        if (storage.IsStream)
            throw new ArgumentException("Only a storage can be written as a file of its own.", nameof(storage));

        // A node's index in the list is its directory entry number, and the links between
        // entries refer to those numbers, so the list is only ever appended to.
        var nodes = new List<Node> { new Node { Name = "Root Entry", Type = 5 } };
        AddChildren(storage, 0, nodes);

        // Their bytes go into the mini stream, back to back, each padded to the next
        // 64-byte boundary -- as that boundary is what a chain in it counts in -- and the
        // mini FAT chains each run. A stream can be shorter than the 64 bytes one occupies;
        // it keeps its own length, and the padding does not change it.
        var mini = new MemoryStream();
        var miniFat = new List<uint>();
        // An empty stream lands in neither group, so it keeps Start at EndOfChain and Size at 0.
        foreach (var n in nodes.Where(n => n.Type == 2 && n.Data.Length is > 0 and < Cutoff))
        {
            var start = (uint)miniFat.Count;
            // Rounded up: a 100-byte stream takes 2 mini sectors and 28 bytes of padding.
            var count = (n.Data.Length + MiniSize - 1) / MiniSize;
            for (int i = 0; i < count; i++)
                miniFat.Add(i == count - 1 ? EndOfChain : (uint)(start + i + 1));
            mini.Write(n.Data);
            mini.Write(new byte[count * MiniSize - n.Data.Length]);
            n.Start = start;
            n.Size = n.Data.Length;
        }

        var big = nodes.Where(n => n.Type == 2 && n.Data.Length >= Cutoff).ToList();
        // Each directory entry is 128 bytes, four to a sector, so 6 nodes take 2 sectors.
        int dirSectors = Sectors(nodes.Count * 128L);
        int miniFatSectors = Sectors(miniFat.Count * 4L);
        int miniSectors = Sectors(mini.Length);
        int bigSectors = big.Sum(n => Sectors(n.Data.Length));

        // The FAT also maps its own sectors, so it grows until 128 entries per sector cover
        // everything, itself included: 200 other sectors need 2.
        int fatSectors = 1;
        while (fatSectors * PerSector < dirSectors + miniFatSectors + miniSectors + bigSectors + fatSectors)
            fatSectors++;

        // The header lists at most 109 FAT sectors, and no DIFAT is written to list more.
        if (fatSectors > 109)
            throw new NotSupportedException("The embedded file is too large to take out on its own.");

        var fat = Enumerable.Repeat(Free, fatSectors * PerSector).ToArray();
        int next = 0;
        // the file's own sectors come first, where no allocation of the streams' puts one.
        for (int i = 0; i < fatSectors; i++)
            fat[next++] = FatSector;

        // Hands out the next count sectors as one contiguous chain; a count of 0 takes none and
        // gives EndOfChain.
        uint Alloc(int count)
        {
            if (count == 0)
                return EndOfChain;
            uint start = (uint)next;
            for (int i = 0; i < count; i++)
            {
                fat[next] = i == count - 1 ? EndOfChain : (uint)next + 1;
                next++;
            }
            return start;
        }

        // The directory comes right after the FAT; the header records its first sector at offset
        // 48.
        uint miniStart = Alloc(dirSectors);
        uint miniFatStart = Alloc(miniFatSectors);
        nodes[0].Start = Alloc(miniSectors);
        nodes[0].Size = mini.Length;
        foreach (var n in big)
        {
            n.Start = Alloc(Sectors(n.Data.Length));
            n.Size = n.Data.Length;
        }

        // The header takes the first 512 bytes, so sector n starts at (n + 1) * 512.
        var file = new byte[SectorSize * (1 + next)];
        Span<byte> header = file;
        ReadOnlySpan<byte> signature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
        signature.CopyTo(header);
        BinaryPrimitives.WriteUInt16LittleEndian(header[24..], 0x3E);                    // minor version
        BinaryPrimitives.WriteUInt16LittleEndian(header[26..], 3);                       // version 3: 512-byte sectors
        BinaryPrimitives.WriteUInt16LittleEndian(header[28..], 0xFFFE);                  // little-endian
        BinaryPrimitives.WriteUInt16LittleEndian(header[30..], 9);                       // sector shift
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], 6);                       // mini sector shift
        BinaryPrimitives.WriteUInt32LittleEndian(header[44..], (uint)fatSectors);
        BinaryPrimitives.WriteUInt32LittleEndian(header[48..], miniStart);
        BinaryPrimitives.WriteUInt32LittleEndian(header[56..], Cutoff);
        BinaryPrimitives.WriteUInt32LittleEndian(header[60..], miniFatSectors == 0 ? EndOfChain : miniFatStart);
        BinaryPrimitives.WriteUInt32LittleEndian(header[64..], (uint)miniFatSectors);    // mini FAT sector count
        BinaryPrimitives.WriteUInt32LittleEndian(header[68..], EndOfChain);              // no DIFAT sectors
        // The FAT sectors are 0 to fatSectors - 1, as they were allocated first; unused slots are
        // free.
        for (int i = 0; i < 109; i++)
            BinaryPrimitives.WriteUInt32LittleEndian(header[(76 + i * 4)..], i < fatSectors ? (uint)i : 0xFFFFFFFF);

        // the FAT itself goes into the sectors kept for it at the start of the file.
        var fatBytes = new byte[fat.Length * 4];
        for (int i = 0; i < fat.Length; i++) BinaryPrimitives.WriteUInt32LittleEndian(fatBytes.AsSpan(i * 4), fat[i]);
        for (int i = 0; i < fatSectors; i++) fatBytes.AsSpan(i * SectorSize, SectorSize).CopyTo(Sector((uint)i));

        var directory = new byte[dirSectors * SectorSize];
        for (int i = 0; i < directory.Length / 128; i++)
        {
            var e = directory.AsSpan(i * 128, 128);
            if (i >= nodes.Count)
            {
                // the unused rest of the sector, named by no child and off the tree
                BinaryPrimitives.WriteUInt32LittleEndian(e[68..], NoEntry);
                BinaryPrimitives.WriteUInt32LittleEndian(e[72..], NoEntry);
                BinaryPrimitives.WriteUInt32LittleEndian(e[76..], NoEntry);
                continue;
            }
            var n = nodes[i];
            var name = n.Name.Length > 31 ? n.Name[..31] : n.Name; // 32 UTF-16 units, the terminator one of them
            Encoding.Unicode.GetBytes(name).CopyTo(e);
            // The length counts bytes with the terminator, so a 10-character name gives 22. The
            // terminator bytes are already zero.
            BinaryPrimitives.WriteUInt16LittleEndian(e[64..], (ushort)((name.Length + 1) * 2));
            e[66] = n.Type;
            e[67] = 1;                                  // black
            BinaryPrimitives.WriteUInt32LittleEndian(e[68..], n.Left);
            BinaryPrimitives.WriteUInt32LittleEndian(e[72..], n.Right);
            BinaryPrimitives.WriteUInt32LittleEndian(e[76..], n.Child);
            BinaryPrimitives.WriteUInt32LittleEndian(e[116..], n.Type == 1 ? 0u : n.Start);
            BinaryPrimitives.WriteUInt64LittleEndian(e[120..], (ulong)(n.Type == 1 ? 0 : n.Size));
        }

        // Copies data sector by sector along the chain from start; the last sector's tail stays
        // zero.
        void Chain(uint start, ReadOnlySpan<byte> data)
        {
            for (int i = 0; i < data.Length; i += SectorSize)
            {
                data.Slice(i, Math.Min(SectorSize, data.Length - i)).CopyTo(Sector(start));
                start = fat[start];
            }
        }

        Chain(miniStart, directory);
        // The mini FAT and mini stream are empty together, so both are skipped at once.
        if (miniFat.Count > 0)
        {
            var mf = Enumerable.Repeat((byte)0xFF, miniFatSectors * SectorSize).ToArray();
            for (int i = 0; i < miniFat.Count; i++) BinaryPrimitives.WriteUInt32LittleEndian(mf.AsSpan(i * 4), miniFat[i]);
            Chain(miniFatStart, mf);
            Chain(nodes[0].Start, mini.ToArray());
        }
        foreach (var n in big) Chain(n.Start, n.Data);
        return file;

        Span<byte> Sector(uint n) => file.AsSpan((int)(n + 1) * SectorSize, SectorSize);
    }

    /// <summary>
    /// Depth-first: a storage's subtree is appended before its next sibling. Left stays unset, so
    /// siblings chain by right links.
    /// </summary>
    private static void AddChildren(CompoundEntry storage, int parent, List<Node> nodes)
    {
        // Siblings go in the order the format compares names in: shorter names first, then
        // the upper-cased names code unit by code unit. Each one is linked as the right
        // sibling of the one before it.
        var kids = storage.Children.OrderBy(c => c.Name.Length)
                                   .ThenBy(c => c.Name.ToUpperInvariant(), StringComparer.Ordinal)
                                   .ToList();

        int previous = -1;
        foreach (var c in kids)
        {
            int i = nodes.Count;
            nodes.Add(new Node
            {
                Name = c.Name,
                Type = (byte)(c.IsStream ? 2 : 1),
                Data = c.IsStream ? c.Read() : Array.Empty<byte>()
            });
            if (previous < 0) nodes[parent].Child = (uint)i;
            else nodes[previous].Right = (uint)i;
            previous = i;
            if (!c.IsStream) AddChildren(c, i, nodes);
        }
    }

    private sealed class Node
    {
        public required string Name;
        public required byte Type;       // 1 = storage, 2 = stream, 5 = root
        public long Size;
        public byte[] Data = Array.Empty<byte>();
        public uint Left = 0xFFFFFFFF, Right = 0xFFFFFFFF, Child = 0xFFFFFFFF;
        public uint Start = 0xFFFFFFFE;
    }

    /// <summary>
    /// Rounds up: 0 bytes give 0 sectors, and 513 give 2.
    /// </summary>
    internal static int Sectors(long bytes) => (int)((bytes + SectorSize - 1) / SectorSize);
}
