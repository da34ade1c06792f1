using System.Collections.Generic;
using System.Linq;

namespace Studio.Formats.Delivery;

/// <summary>
/// One shipped part of a delivery: its path, its size, how many files it holds, and its hash.
/// </summary>
public sealed record DeliveryPart(string Path, long Bytes, int Files, string Sha256);

/// <summary>
/// What a delivery produced: its parts and files, where the manifest and the receipt were
/// written, whether the output was checked, and the problems found along the way.
/// </summary>
public sealed record DeliveryResult(
    IReadOnlyList<DeliveryPart> Parts,
    IReadOnlyList<DeliveryFile> Files,
    string ManifestPath,
    string ReceiptPath,
    bool Checked,
    IReadOnlyList<string> Problems)
{
    /// <summary>The total size of all delivered files.</summary>
    public long Bytes => Files.Sum(f => f.Bytes);
}

/// <summary>
/// A progress report for a running delivery: the current stage, files and bytes done
/// against their totals, and the item being worked on.
/// </summary>
public sealed record DeliveryProgress(
    string Stage,
    int FilesDone,
    int FilesTotal,
    long BytesDone,
    long BytesTotal,
    string Current);
