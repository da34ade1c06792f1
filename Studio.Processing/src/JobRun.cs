using Studio.Core.Storage;

namespace Studio.Processing;

/// <summary>
/// A processing job being worked on in the background: where it is, what it has already saved
/// (so a resume skips that), and whether it has been asked to pause or stop.
/// </summary>
internal sealed class JobRun
{
    private readonly ProcessingJobStore _store;
    private readonly IProgress<ProcessingProgress>? _progress;
    private string _stage = "";

    public JobRun(ProcessingJobStore store, ProcessingJobRecord job, string outputFolder, IProgress<ProcessingProgress>? progress)
    {
        _store = store;
        _progress = progress;
        Id = job.Id;
        Started = job.Started.Length > 0 ? job.Started : ProcessingJobStore.Now();
        Published = store.Checkpoints(job.Id);
        OcrFolder = Path.Combine(outputFolder, "_ocr");
        ResumeNotes = job.Resumes.Select(r => $"Resumed {r}.").ToList();
    }

    public long Id { get; }
    public string Started { get; }
    /// <summary>Top-level item numbers already saved, with the DocIDs they were saved under.</summary>
    public Dictionary<int, List<string>> Published { get; }
    /// <summary>Where OCR text is kept between runs, so a resume doesn't read a picture twice.</summary>
    public string OcrFolder { get; }
    public List<string> ResumeNotes { get; }

    /// <summary>Moves to the next stage, first looking whether the job was asked to pause or stop.</summary>
    public void Enter(string stage)
    {
        CheckRequest();
        _stage = stage;
        _store.Progress(Id, stage, stage, 0, 0);
    }

    public void Report(ProcessingProgress progress)
    {
        _store.Progress(Id, _stage, progress.Step, progress.Done, progress.Total);
        _progress?.Report(progress);
    }

    /// <summary>Throws <see cref="Interrupted"/> when the job was asked to pause or stop.</summary>
    public void CheckRequest()
    {
        var request = _store.Get(Id)?.Request ?? "";
        if (request is "pause" or "stop") throw new Interrupted(request);
    }

    /// <summary>The job stopped at a safe place because it was asked to.</summary>
    public sealed class Interrupted(string request) : Exception(request)
    {
        public string Request { get; } = request;
    }
}
