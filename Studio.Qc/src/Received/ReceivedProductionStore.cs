using Studio.Core.Storage;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Qc.Received;

/// <summary>
/// Where received productions are kept — a list in the project's metadata, one for the whole
/// project however many cases are open in it. One for the project because a received
/// production describes what arrived, not what was validated: the same question in three
/// audits should be the same record in front of three people, and two divergent copies are
/// worse than none.
///
/// What is stored here is the record of what was received and found wrong; the received
/// volume itself is never here (see <see cref="ReceivedProduction"/>).
/// </summary>
public sealed class ReceivedProductionStore
{
    /// <summary>
    /// Every read goes back to the project's metadata, so nothing is cached between calls and each
    /// call sees the last saved list.
    /// </summary>
    private readonly Project _project;
    private const string MetaKey = "received_productions";

    /// <summary>The single-select category the finished record is filed under on the case, so it
    /// is recoverable from there as well.</summary>
    public const string Field = "Received production";

    public ReceivedProductionStore(Project project) => _project = project;

    /// <summary>Every production received, in the order it arrived.</summary>
    public IReadOnlyList<ReceivedProduction> All()
    {
        try
        {
            return LoadForWrite();
        }
        catch (JsonException)
        {
            // Unreadable metadata also reads as empty here; Save and Delete read it strictly and
            // throw rather than write over what was there.
            return Array.Empty<ReceivedProduction>();
        }
    }

    /// <summary>The stored list for rewriting; unreadable metadata throws instead of reading as empty.</summary>
    private List<ReceivedProduction> LoadForWrite()
    {
        // Nothing stored yet reads as an empty list rather than an error.
        var json = _project.GetMeta(MetaKey);
        if (string.IsNullOrWhiteSpace(json)) return new List<ReceivedProduction>();
        // A stored literal null deserialises to null and is turned into an empty list here.
        return JsonSerializer.Deserialize<List<ReceivedProduction>>(json, Json)
               ?? new List<ReceivedProduction>();
    }

    /// <summary>
    /// How many there are — for the tab heading, which says "Productions received 0" with
    /// none and "Productions received 1" with one.
    /// </summary>
    public int Count => All().Count;

    /// <summary>
    /// Reads and parses the whole list on each call; with ids unique the first match is the only
    /// one.
    /// </summary>
    public ReceivedProduction? Get(long id) => All().FirstOrDefault(p => p.Id == id);

    /// <summary>Saves a record — a new one if it has no id yet, replacing the one that has.</summary>
    public ReceivedProduction Save(ReceivedProduction production)
    {
        // Working from a fresh read, two stores open on one project still overwrite each other's
        // saves: the later Save writes the list it read.
        var all = LoadForWrite();
        // Ids follow the highest in use rather than the count: with records 1, 2 and 5 the next is
        // 6, so an id freed by a delete is never handed out again while a higher one exists.
        if (production.Id == 0)
            production.Id = all.Count == 0 ? 1 : all.Max(p => p.Id) + 1;

        // An id the list does not hold is appended, so a record copied from another project keeps
        // its id rather than being renumbered.
        var i = all.FindIndex(p => p.Id == production.Id);
        if (i >= 0) all[i] = production;
        else all.Add(production);

        // The whole list is rewritten on every save; there is no per-record write.
        _project.SetMeta(MetaKey, JsonSerializer.Serialize(all, Json));
        return production;
    }

    public void Delete(long id)
    {
        // Deleting an id that is not present still rewrites the list unchanged.
        var all = LoadForWrite().Where(p => p.Id != id).ToList();
        _project.SetMeta(MetaKey, JsonSerializer.Serialize(all, Json));
    }

    /// <summary>
    /// The productions from the same party that came in before this one — the ranges an
    /// overlap with which is the same pages sent twice rather than new ones. Only saved
    /// records are compared; a production still being entered is not in the list at all.
    /// </summary>
    public IReadOnlyList<ReceivedProduction> EarlierFromSameParty(ReceivedProduction production) =>
        All().Where(p => p.Id != production.Id &&
                         p.Id < (production.Id == 0 ? long.MaxValue : production.Id) &&
                         string.Equals(p.ProducedBy.Trim(), production.ProducedBy.Trim(),
                             StringComparison.OrdinalIgnoreCase))
             .ToList();

    /// <summary>
    /// The fields agreed to be produced by <paramref name="producedBy"/> the last time a
    /// production was entered for them — offered as the starting point for the next one, since
    /// what is agreed for a party rarely changes between volumes and the user is saved retyping
    /// it. Empty when none has been recorded, which is the normal case for a new one.
    /// </summary>
    public IReadOnlyList<string> LastAgreedFields(string producedBy) =>
        All().LastOrDefault(p =>
            string.Equals(p.ProducedBy.Trim(), producedBy.Trim(),
                StringComparison.OrdinalIgnoreCase) && p.AgreedFields.Count > 0)
            ?.AgreedFields ?? new List<string>();

    /// <summary>
    /// Shared with ReceivedProduction.Copy, so a copy round-trips through exactly the same shape
    /// that is stored. Enums go out as names, so reordering an enum does not change what a saved
    /// record means; property names match regardless of case on the way back in.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() },
    };
}
