using Studio.Core.Storage;
using Studio.Formats;
using System.Text.Json;

namespace Studio.Qc.Received;

/// <summary>One load file brought into the project: which rows it added, and the received production it was logged as.</summary>
public sealed class LoadRecord
{
    public long Id { get; set; }
    /// <summary>The load file's name (the image cross-reference's when there was no data file).</summary>
    public string FileName { get; set; } = "";
    /// <summary>The folder of the volume the load came from.</summary>
    public string VolumeFolder { get; set; } = "";
    /// <summary>The volume's name as its folder gives it, offered when the load is logged.</summary>
    public string VolumeGuess { get; set; } = "";
    public string LoadedOn { get; set; } = "";
    public long Documents { get; set; }
    /// <summary>The last row before the load; the load's rows are above it, up to <see cref="LastRow"/>.</summary>
    public long AfterRow { get; set; }
    public long LastRow { get; set; }
    /// <summary>The setup the load used, for the received production it is logged as.</summary>
    public ReceivedLoad? Load { get; set; }
    /// <summary>The received production the load was logged as; null while it isn't.</summary>
    public long? ReceivedId { get; set; }
}

/// <summary>The loads brought into the project, kept in its metadata like the received productions.</summary>
public sealed class LoadHistory
{
    private readonly Project _project;
    private const string MetaKey = "load_history";

    public LoadHistory(Project project) => _project = project;

    public IReadOnlyList<LoadRecord> All()
    {
        var json = _project.GetMeta(MetaKey);
        if (string.IsNullOrWhiteSpace(json)) return [];
        try { return JsonSerializer.Deserialize<List<LoadRecord>>(json, ReceivedProductionStore.Json) ?? []; }
        catch (JsonException) { return []; }
    }

    /// <summary>The loads not yet logged as a received production, newest first.</summary>
    public IReadOnlyList<LoadRecord> NotLogged() => [.. All().Where(l => l.ReceivedId is null).Reverse()];

    /// <summary>Remembers a load that added the rows after <paramref name="afterRow"/> up to <paramref name="lastRow"/>.</summary>
    public LoadRecord Add(ImportSettings used, long afterRow, long lastRow, long documents, string loadedOn)
    {
        var file = used.DataFile ?? used.ImageFile ?? "";
        var folder = file.Length == 0 ? used.ImagesFolder ?? "" : Path.GetDirectoryName(file) ?? "";
        // A volume keeps its load files in a DATA folder; the volume is the folder above it.
        if (Path.GetFileName(folder).Equals("DATA", StringComparison.OrdinalIgnoreCase))
            folder = Path.GetDirectoryName(folder) ?? folder;
        var record = new LoadRecord
        {
            FileName = Path.GetFileName(file),
            VolumeFolder = folder,
            VolumeGuess = Path.GetFileName(folder.TrimEnd('\\', '/')),
            LoadedOn = loadedOn,
            Documents = documents,
            AfterRow = afterRow,
            LastRow = lastRow,
            Load = ReceivedLoad.From(used),
        };
        return Save(record);
    }

    /// <summary>Saves a record: a new one if it has no id yet, replacing the one that has.</summary>
    public LoadRecord Save(LoadRecord record)
    {
        var all = All().ToList();
        if (record.Id == 0) record.Id = all.Count == 0 ? 1 : all.Max(l => l.Id) + 1;
        var i = all.FindIndex(l => l.Id == record.Id);
        if (i >= 0) all[i] = record;
        else all.Add(record);
        _project.SetMeta(MetaKey, JsonSerializer.Serialize(all, ReceivedProductionStore.Json));
        return record;
    }
}
