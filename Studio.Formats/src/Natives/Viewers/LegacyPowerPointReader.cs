using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Studio.Formats.Natives.Viewers;

/// <summary>
/// The text of an old (.ppt) presentation. The slides are stored as "records" -- a little
/// header with a type, a length and, for some of them, still more records inside. The text
/// of a slide sits in its `TextCharsAtom` records (UTF-16) or `TextBytesAtom` (one byte per
/// character). Which slide a record belongs to isn't always decidable, so the reader tries
/// the presentation's own directory of records first (`PersistDirectoryAtom`, reached from
/// `Current User` through its `UserEditAtom`s) and, failing that, goes through every slide
/// container in order.
/// </summary>
internal static class LegacyPowerPointReader
{
    private const int Document = 0x3E8, Slide = 0x3EE, SlideListWithText = 0xFD0;
    private const int SlidePersistAtom = 0x3EB, TextCharsAtom = 0xFA0, TextBytesAtom = 0xFA8;
    private const int UserEditAtom = 0xFF5, PersistDirectoryAtom = 0x176A;

    /// <summary>
    /// Code page 1252 is used for `TextBytesAtom` text and is not built into .NET, so the provider
    /// has to be registered before the first `GetEncoding(1252)`.
    /// </summary>
    static LegacyPowerPointReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public static List<List<string>> Read(byte[] data)
    {
        var file = new CompoundFile(data);
        var document = file.Root.Child("PowerPoint Document")?.Read()
                       ?? throw new InvalidDataException("The file has no PowerPoint presentation inside.");

        if (file.Root.Child("EncryptedSummary") != null)
            throw new InvalidDataException("The presentation has a password.");

        // The directory route can fail in many ways on a damaged file; only these exceptions fall
        // through to the plain walk, and any other still propagates.
        try
        {
            var byDirectory = ByPersistDirectory(document, file.Root.Child("Current User")?.Read());
            // A directory that yields slides but no text at all is treated as a miss too, so the
            // in-order walk gets its chance.
            if (byDirectory is { } slides && slides.Any(s => s.Count > 0)) return slides;
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or InvalidDataException) { }

        return InOrder(document);
    }

    /// <summary>Every record is a 8-byte header: its version and instance, its type (two bytes)
    /// and its length, and after it the bytes that belong to it.</summary>
    private readonly record struct Record(int Type, int Instance, bool Container, int BodyAt, int Length);

    private static Record? At(byte[] s, int at)
    {
        if (at < 0 || at + 8 > s.Length) return null;
        var marker = BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(at));
        // The stated length is clamped to the bytes left in the stream, so a record's body never
        // reaches past the end; a length of 4 GB on a 100-byte stream becomes 92.
        var length = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(at + 4)), (uint)(s.Length - at - 8));
        return new Record(BinaryPrimitives.ReadUInt16LittleEndian(s.AsSpan(at + 2)), marker >> 4, (marker & 0xF) == 0xF, at + 8, length);
    }

    private static IEnumerable<Record> Children(byte[] s, Record parent)
    {
        var at = parent.BodyAt;
        var end = parent.BodyAt + parent.Length;
        // Children stop at the parent's end and at the first header that no longer fits, so a
        // truncated container yields only its whole children.
        while (at + 8 <= end && At(s, at) is { } child)
        {
            yield return child;
            at = child.BodyAt + child.Length;
        }
    }

    private static string? TextOf(byte[] s, Record r) => r.Type switch
    {
        TextCharsAtom => Encoding.Unicode.GetString(s, r.BodyAt, r.Length & ~1),
        TextBytesAtom => Encoding.GetEncoding(1252).GetString(s, r.BodyAt, r.Length),
        _ => null,
    };

    /// <summary>The records with which the presentation's own table assigns places in the file:
    /// `UserEditAtom`s lead to `PersistDirectoryAtom`s, which map record numbers to offsets, and a
    /// `SlidePersistAtom` in the slides' `SlideListWithText` names the slide's own container. The text
    /// listed after that atom comes first, the text inside the slide's container after it.</summary>
    private static List<List<string>>? ByPersistDirectory(byte[] s, byte[]? currentUser)
    {
        if (currentUser == null || currentUser.Length < 20) return null;
        // The offset of the newest `UserEditAtom` sits at byte 16 of the `Current User` stream,
        // hence the 20-byte minimum.
        var userEdit = (int)BinaryPrimitives.ReadUInt32LittleEndian(currentUser.AsSpan(16));

        var pos = new Dictionary<uint, int>();
        var location = 0u;
        // Each edit points to the one before it; `seen` stops a chain that loops back on itself.
        var seen = new HashSet<int>();
        while (userEdit > 0 && seen.Add(userEdit) && At(s, userEdit) is { Type: UserEditAtom } edit)
        {
            // Only the first (newest) edit gives the document's record number.
            if (location == 0) location = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(edit.BodyAt + 16));
            var directoryAt = (int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(edit.BodyAt + 12));
            if (At(s, directoryAt) is { Type: PersistDirectoryAtom } directory)
            {
                var at = directory.BodyAt;
                while (at + 4 <= directory.BodyAt + directory.Length)
                {
                    var word = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(at));
                    // Each entry starts with a word holding the first record number in its low 20
                    // bits and a count in its top 12; 0x00300005 means three offsets for records
                    // 5, 6 and 7.
                    var first = word & 0xFFFFF;
                    var count = (int)(word >> 20);
                    at += 4;
                    for (var i = 0; i < count && at + 4 <= directory.BodyAt + directory.Length; i++, at += 4)
                        pos.TryAdd(first + (uint)i, (int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(at)));
                }
            }
            userEdit = (int)BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(edit.BodyAt + 8));
        }

        if (!pos.TryGetValue(location, out var docAt) || At(s, docAt) is not { Type: Document } document)
            return null;

        var slides = new List<(List<string> Own, List<string> Notes)>();
        foreach (var list in Children(s, document).Where(r => r.Type == SlideListWithText))
        {
            // Only instance 0 lists the slides themselves; other instances are skipped.
            if (list.Instance != 0) continue;
            foreach (var child in Children(s, list))
            {
                if (child.Type == SlidePersistAtom)
                {
                    var notes = new List<string>();
                    var slidePosition = BinaryPrimitives.ReadUInt32LittleEndian(s.AsSpan(child.BodyAt));
                    if (pos.TryGetValue(slidePosition, out var slideAt) && At(s, slideAt) is { Type: Slide } slideRecord)
                        notes.AddRange(DeepText(s, slideRecord));
                    // Text that follows a `SlidePersistAtom` in the list belongs to that slide,
                    // and comes ahead of the text found inside its container.
                    slides.Add(([], notes));
                }
                else if (slides.Count > 0 && TextOf(s, child) is { } text)
                    slides[^1].Own.Add(text);
            }
        }

        return slides.Select(x => x.Own.Concat(x.Notes).ToList()).ToList();
    }

    private static IEnumerable<string> DeepText(byte[] s, Record r, int depth = 0)
    {
        // The depth cap keeps a maliciously nested or self-referring container from recursing
        // without end.
        if (depth > 30) yield break;
        foreach (var child in Children(s, r))
        {
            if (child.Container)
            {
                foreach (var t in DeepText(s, child, depth + 1)) yield return t;
                continue;
            }
            if (TextOf(s, child) is { } text) yield return text;
        }
    }

    /// <summary>Through the document's slide lists, in the order they follow one another.</summary>
    private static List<List<string>> InOrder(byte[] s)
    {
        var slides = new List<List<string>>();
        var at = 0;
        while (At(s, at) is { } record)
        {
            /// <summary>
            /// Slide lists in the document and slide containers elsewhere are both taken, so the
            /// same text may show up twice in this fallback.
            /// </summary>
            if (record.Type == Document && record.Container)
            {
                foreach (var list in Children(s, record).Where(r => r.Type == SlideListWithText && r.Instance == 0))
                    foreach (var child in Children(s, list))
                        if (child.Type == SlidePersistAtom) slides.Add([]);
                        else if (slides.Count > 0 && TextOf(s, child) is { } text) slides[^1].Add(text);
            }
            else if (record.Type == Slide && record.Container)
            {
                var all = DeepText(s, record).ToList();
                // Slide containers with no text add no empty slide.
                if (all.Count > 0) slides.Add(all);
            }
            /// <summary>
            /// Top-level records are walked one after another, so only records not nested in
            /// another are seen here.
            /// </summary>
            at = record.BodyAt + record.Length;
        }
        return slides;
    }
}
