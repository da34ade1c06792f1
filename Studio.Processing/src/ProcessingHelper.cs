using System.Security.Cryptography;
using System.Text.Json;
using Studio.Core.Chat;
using Studio.Core.Storage;
using Studio.Imaging;
using Studio.Natives;
using Studio.Processing.Helpers;
using Studio.Processing.Unpack;

namespace Studio.Processing;

/// <summary>
/// Runs a processing job's chunks in <i>another copy of this program</i>, so more than one
/// computer can work on one job at once. The job is laid out as HELP files in a folder the helper
/// reads too (a shared drive, for instance); each chunk of work is claimed before it is done. A
/// helper leaves a job whose settings it can't meet to other computers.
/// </summary>
public static class ProcessingHelper
{
  /// <summary>
  /// Does the chunks of work in <paramref name="folder"/>. Keeps going until it's cancelled, or —
  /// when <paramref name="untilIdle"/> is set — until there's nothing for it to do now. Answers
  /// how many chunks it finished and sent back.
  /// </summary>
  public static int Run(string folder, IProgress<string>? log = null,
                        CancellationToken cancel = default, bool untilIdle = false)
  {
    string machine = Environment.MachineName;
    int finished = 0;

    // One pool per HELP file, kept across passes so a stopped pool stays skipped; file names match
    // without regard to case.
    Dictionary<string, HelperPool> pools = new(StringComparer.OrdinalIgnoreCase);

    HashSet<string> passed = new(StringComparer.OrdinalIgnoreCase);   // only report a job once

    while (!cancel.IsCancellationRequested)
    {
      bool worked = false;

      foreach ((string helpFile, string what) in HelperPool.Jobs(folder))
      {
        if (cancel.IsCancellationRequested) break;

        if (pools.TryGetValue(helpFile, out HelperPool? pool) is false)
          pools[helpFile] = pool = new HelperPool(folder, helpFile);

        if (pool.Stopped) continue;

        PoolJob? job = pool.ReadJob();
        // A job that can't be read, or has any version other than 1, is skipped quietly and read
        // again on the next pass.
        if (job is not { Version: 1 }) continue;

        ProcessingSettings settings = ProcessingSettings.FromJson(job.Settings);

        if (CanDo(settings, job, out string why) is false)
        {
          // The whole job the coordinator wants done — not just a piece of it — so someone with
          // the right setup can take it. Say so, once.
          if (passed.Add(helpFile) && log is not null)
            log.Report($"Leaving a job from {job.Coordinator} to other computers: {why}");
          // The job is checked again on every pass, so it is taken up once this computer gains
          // what it lacked; the message still appears only once.
          continue;
        }

        for (int part = 0; part < job.Units && !cancel.IsCancellationRequested; part++)
        {
          using Claim? claim = pool.TryClaim(part, machine);
          if (claim is null) continue;               // another computer got there first

          WorkUnit? unit = pool.ReadUnit(part);
          // Without its unit there is nothing to do; giving the claim back frees the part for
          // another computer.
          if (unit is null) { claim.GiveUp(); continue; }

          log?.Report($"Opening {unit.Files.Count:N0} file{(unit.Files.Count == 1 ? "" : "s")} for {job.Coordinator} ({settings.JobName})");

          try
          {
            // The claim token in the folder name keeps two claims of the same job from sharing a
            // scratch folder.
            string workFolder = Path.Combine(Path.GetTempPath(), "Begdocs helper", $"{helpFile}-{claim.Token}");
            ProcessingJob.DoUnit(settings, unit, claim.ResultFolder, workFolder, cancel);
            // Only units the pool accepts are counted, but any unit done here counts as work, so
            // the loop goes straight to the next pass.
            if (pool.Finish(claim)) finished++;
            worked = true;
          }
          catch (OperationCanceledException)
          {
            // The part is handed back before cancelling goes on up, so it isn't left claimed by a
            // computer that has stopped.
            claim.GiveUp();
            throw;
          }
          catch (Exception exe) when (exe is not OutOfMemoryException)
          {
            // Getting a unit done here failed: give it back to the pool, and the job's computer —
            // or another helper that can do it — will take it.
            log?.Report($"That unit couldn't be done here: {exe.Message}");
            claim.GiveUp();
          }
        }
      }

      // A pass that did nothing (every part claimed elsewhere, failed or left) ends the run when
      // untilIdle is set; otherwise it waits two seconds, less if cancelled, and looks again.
      if (worked is false)
      {
        if (untilIdle) break;
        cancel.WaitHandle.WaitOne(2000);
      }
    }
    return finished;
  }

  /// <summary>
  /// Whether this program can do everything the job needs. It checks the job's computer's list
  /// of Office text readers against its own (so a Word file is never read one way here and
  /// another way there), and that it knows the time zone and the reading language the job is
  /// done in.
  /// </summary>
  private static bool CanDo(ProcessingSettings s, PoolJob job, out string why)
  {
    why = "";

    // Null or empty means every reader the job's computer listed is here too.
    List<string>? missing = ReaderCheck.Missing(job.Filters);
    if (missing is { Count: > 0 })
    {
      why = $"this computer can't read the text of {string.Join(", ", missing)} files the way the job's computer can (install the same Office text readers here)";
      return false;
    }

    try { TimeZoneInfo.FindSystemTimeZoneById(s.TimeZone); }
    catch (Exception exc) when (exc is TimeZoneNotFoundException or InvalidTimeZoneException)
    { why = $"the time zone {s.TimeZone} isn't on this computer"; return false; }

    // The job reads pictures in its own reading language — this computer can only do that
    // if the language is available here too
    if (s.Ocr is false) return true;
    // An empty language asks for the reader's default; the reader made here only tests whether one
    // can be made.
    try { PageOcr.Create(s.OcrLanguage.Length > 0 ? s.OcrLanguage : null); }
    catch (Exception exc) when (exc is InvalidOperationException or TypeInitializationException
                                     or System.Runtime.InteropServices.COMException)
    { why = "the job reads pictures (OCR) in a language this computer doesn't have"; return false; }
    return true;
  }
}

/// <summary>
/// Writes a stream's bytes and its three hashes — the document copies.  Disposing it closes
/// the file.
/// </summary>
internal sealed class HashingFile : Stream
{
  private readonly FileStream _file;
  private readonly IncrementalHash _md5, _sha1, _sha256;

  public HashingFile(string path)
  {
    // CreateNew throws if the file already exists, so a copy is never written over; no other
    // process may open it while it is written.
    _file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536);
    _md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
    _sha1 = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
    _sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  }

  /// <summary>
  /// Call once, after the last write: each hash is reset as it is read, so a second call gives
  /// hashes of only what was written since.
  /// </summary>
  public (string Md5, string Sha1, string Sha256) Hashes()
    => (Convert.ToHexString(_md5.GetHashAndReset()), Convert.ToHexString(_sha1.GetHashAndReset()), Convert.ToHexString(_sha256.GetHashAndReset()));

  public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

  public override void Write(ReadOnlySpan<byte> buffer)
  {
    _md5.AppendData(buffer);
    _sha1.AppendData(buffer);
    _sha256.AppendData(buffer);

    _file.Write(buffer);
  }

  public override bool CanRead => false;
  public override bool CanSeek => false;
  public override bool CanWrite => true;

  public override long Length => _file.Length;
  /// <summary>
  /// Bytes only go forward, so the hashes take them in the order the file holds them.
  /// </summary>
  public override long Position { get => _file.Position; set => throw new NotSupportedException(); }

  public override void Flush() => _file.Flush();

  public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
  public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
  public override void SetLength(long value) => throw new NotSupportedException();

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      _file.Dispose();
      _md5.Dispose(); _sha1.Dispose(); _sha256.Dispose();
    }

    base.Dispose(disposing);
  }
}

internal sealed class Item
{
  public List<Item> Children { get; } = [];

  public int No { get; set; }
  public Item? Parent { get; set; }
  public Item? DocParent { get; set; }          // the whole-file document this document is part of

  public bool InFamily => DocParent is not null;
  public bool StagedIsSource { get; set; }      // the staged copy is the original bytes of a single file

  public string Custodian { get; set; } = "";
  public string SourcePath { get; set; } = "";
  public string VirtualPath { get; set; } = "";

  public string FileName { get; set; } = "";
  /// <summary>
  /// Lowercase, without the dot, 1 to 10 characters; otherwise the type's extension. "Report.DOCX"
  /// gives "docx"; no extension, or one of 11 characters or more, falls back.
  /// </summary>
  public string Extension => Path.GetExtension(FileName).TrimStart('.').ToLowerInvariant() is { Length: > 0 and <= 10 } extension ? extension : Type.Extension;
  public string Staged { get; set; } = "";
  public long Size { get; set; }
  public string Md5 { get; set; } = "";
  public string Sha1 { get; set; } = "";
  public string Sha256 { get; set; } = "";
  public FileType Type { get; set; } = new("Unknown", "", FileRole.File);

  public EmailData? Email { get; set; }
  public ChatSet? Chat { get; set; }
  public DateTime? CreatedUtc { get; set; }
  public DateTime? ModifiedUtc { get; set; }
  public DateTime? AccessedUtc { get; set; }
  public FileAttributes? Attributes { get; set; }

  public string ContainerName { get; set; } = "";
  public DateTime? ArchiveDate { get; set; }

  public Outcome Outcome { get; set; }
  public string Reason { get; set; } = "";
  public Item? DuplicateOf { get; set; }

  public int PasswordNumber { get; set; }

  public List<Item> Duplicates { get; } = [];
  public string DocId { get; set; } = "";
  public string DedupeHash { get; set; } = "";
  public string? Text { get; set; }
  public string TextMethod { get; set; } = "";
  public List<string> Issues { get; } = [];

  public string KeptFile { get; set; } = "";

  public Dictionary<string, object?> Properties { get; set; } =
    new(StringComparer.OrdinalIgnoreCase);

  public ProcessingItemRecord? Original { get; set; }
  public bool Touched { get; set; }

  public bool Read { get; set; }
  public ProcessingFailure? TextFailure { get; set; }

  public IEnumerable<Item> SelfAndDescendants()
  {
    yield return this;
    // Depth first, each item before its children: a parent, then its first child's whole branch,
    // then the next child's.
    foreach (Item c in Children) foreach (Item d in c.SelfAndDescendants()) yield return d;
  }

  public override string ToString() => $"{No} {VirtualPath} {Outcome}";
}

/// <summary>What processing did, per custodian.</summary>
public sealed record CustodianCounts(
  string Custodian, long Items, long Documents, long Containers,
  long Duplicates, long Nist, long Filtered, long Errors);

/// <summary>
/// One file the job read — measured when it was read, and measured again when the job ended.
/// If one <b>did</b> change, the job is flagged (<see cref="ProcessingSummary.SourcesUnchanged"/>).
/// </summary>
public sealed record SourceFile(
  string Path,
  string Custodian,
  long Size,
  string Md5,
  string Sha1,
  bool UnchangedAtEnd);

/// <summary>
/// What came out of a processing job — for the log, the report and the record.
/// </summary>
public sealed class ProcessingSummary
{
  public string JobName { get; set; } = "";
  public int Revision { get; set; } = 1;       // 1 = the first time

  public long ItemsFound { get; set; }
  public long Documents { get; set; }
  public long Containers { get; set; }
  public long Duplicates { get; set; }
  public long Nist { get; set; }
  public long Filtered { get; set; }            // wrong file type, or excluded
  public long Errors { get; set; }

  public long DocumentsInProject { get; set; }  // = Documents
  public long Families { get; set; }
  public long OcrDocuments { get; set; }
  public long NoTextDocuments { get; set; }
  /// <summary>
  /// Every item found falls under exactly one outcome: 100 found = 60 documents + 10 containers +
  /// 20 duplicates + 5 NIST + 3 filtered + 2 errors.
  /// </summary>
  public bool Balanced => ItemsFound == Documents + Containers + Duplicates + Nist + Filtered + Errors
                       && DocumentsInProject == Documents;

  public long NextDocNumber { get; set; }       // where a next project continues the numbering
  public string Started { get; set; } = "";
  public string Finished { get; set; } = "";
  public string FirstDocId { get; set; } = "";
  public string LastDocId { get; set; } = "";

  public NistListInfo? NistList { get; set; }
  public string Fingerprint { get; set; } = ""; // ties the copied files to their database rows

  public int PasswordCount { get; set; }
  /// <summary>
  /// True when the list is empty.
  /// </summary>
  public bool SourcesUnchanged => SourceFiles.All(s => s.UnchangedAtEnd);

  public List<CustodianCounts> ByCustodian { get; set; } = [];
  public List<SourceFile> SourceFiles { get; set; } = [];
  public List<string> Notes { get; set; } = [];
  public List<string> Chats { get; set; } = [];
  public List<string> Resumes { get; set; } = [];

  /// <summary>
  /// JSON null gives a new summary with its defaults rather than null.
  /// </summary>
  public static ProcessingSummary FromJson(string json)
    => JsonSerializer.Deserialize<ProcessingSummary>(json, ProcessingSettings.Json) ?? new();
}
