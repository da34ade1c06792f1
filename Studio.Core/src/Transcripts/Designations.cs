namespace Studio.Core.Transcripts;

/// <summary>What a designation type makes: testimony to play, a counter to it, or an objection.</summary>
public enum DesignationKind
{
    Designation,
    Counter,
    Objection,
}

/// <summary>The court's ruling on an objection.</summary>
public enum RulingOutcome
{
    Pending,
    Sustained,
    Overruled,
    SustainedInPart,
    Withdrawn,
}

/// <summary>A named, coloured kind of mark, such as "Plaintiff's designations".</summary>
public sealed record DesignationType(long Id, string Name, string Color, DesignationKind Kind, string Party);

/// <summary>Lines one side wants played.</summary>
public sealed record Designation(long Id, long TranscriptId, long TypeId, LineRange Range, string Note);

/// <summary>A counter or an objection answering a designation; an objection may have no range of its own.</summary>
public sealed record DesignationResponse(long Id, long DesignationId, long TypeId, DesignationKind Kind, LineRange? Range, string Basis, string Note);

/// <summary>The ruling on an objection, with the day it was made; a ruling sustained in part names the lines it cut out.</summary>
public sealed record DesignationRuling(long ResponseId, RulingOutcome Outcome, LineRange? Excluded, string Note, string RuledOn)
{
    public static string Describe(RulingOutcome outcome) => outcome switch
    {
        RulingOutcome.Sustained => "Sustained",
        RulingOutcome.Overruled => "Overruled",
        RulingOutcome.SustainedInPart => "Sustained in part",
        RulingOutcome.Withdrawn => "Withdrawn",
        _ => "Pending",
    };

    /// <summary>Reads a ruling by its first words ("Sustained in part (15:1-15:4 out)" is sustained in part); null when it isn't one.</summary>
    public static RulingOutcome? Parse(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.StartsWith("sustained in part") || t.StartsWith("in part")) return RulingOutcome.SustainedInPart;
        if (t.StartsWith("sustained")) return RulingOutcome.Sustained;
        if (t.StartsWith("overruled")) return RulingOutcome.Overruled;
        if (t.StartsWith("withdrawn")) return RulingOutcome.Withdrawn;
        if (t.StartsWith("pending")) return RulingOutcome.Pending;
        return null;
    }
}

/// <summary>A transcript's designations with everything that answers them, read at once.</summary>
public sealed class DesignationSet(
    IReadOnlyList<DesignationType> types,
    IReadOnlyList<Designation> designations,
    IReadOnlyList<DesignationResponse> responses,
    IReadOnlyDictionary<long, DesignationRuling> rulings)
{
    public IReadOnlyList<DesignationType> Types { get; } = types;
    public IReadOnlyList<Designation> Designations { get; } = designations;
    public IReadOnlyList<DesignationResponse> Responses { get; } = responses;
    public IReadOnlyDictionary<long, DesignationRuling> Rulings { get; } = rulings;

    /// <summary>The type by id; a type that is gone reads as an unnamed designation type.</summary>
    public DesignationType Type(long id)
        => Types.FirstOrDefault(t => t.Id == id) ?? new DesignationType(id, "", "", DesignationKind.Designation, "");

    public IReadOnlyList<DesignationResponse> ResponsesTo(long designationId)
        => Responses.Where(r => r.DesignationId == designationId).ToList();

    public DesignationRuling? RulingOn(long responseId) => Rulings.GetValueOrDefault(responseId);

    /// <summary>The lines a sustained objection takes out: the carved lines, or all the objection (or its designation) covers.</summary>
    public IEnumerable<LineRange> ExcludedRanges()
    {
        foreach (var r in Responses.Where(r => r.Kind == DesignationKind.Objection))
        {
            var ruling = RulingOn(r.Id);
            if (ruling?.Outcome == RulingOutcome.SustainedInPart && ruling.Excluded is { } part) yield return part;
            else if (ruling?.Outcome == RulingOutcome.Sustained
                     && (r.Range ?? Designations.FirstOrDefault(d => d.Id == r.DesignationId)?.Range) is { } whole)
                yield return whole;
        }
    }

    /// <summary>The designations and counters that are played, each under its type.</summary>
    public IEnumerable<(long TypeId, LineRange Range)> PlayedRanges()
        => Designations.Select(d => (d.TypeId, d.Range))
            .Concat(Responses.Where(r => r.Kind == DesignationKind.Counter && r.Range is not null).Select(r => (r.TypeId, r.Range!.Value)));

    /// <summary>
    /// Per type the items, lines and run time; then the lines designated (designations and counters)
    /// and the lines still played once sustained objections are taken out, with their run times
    /// when the transcript is synced.
    /// </summary>
    public (IReadOnlyList<(DesignationType Type, int Items, int Lines, long DurationMs)> By, int Designated, int Played, long? DesignatedMs, long? PlayedMs)
        Totals(IReadOnlyList<TranscriptLine> lines)
    {
        var timing = new LineTiming(lines);
        var by = new List<(DesignationType, int, int, long)>();
        foreach (var type in Types)
        {
            var ranges = Designations.Where(d => d.TypeId == type.Id).Select(d => (LineRange?)d.Range)
                .Concat(Responses.Where(r => r.TypeId == type.Id).Select(r => r.Range)).ToList();
            var covered = new HashSet<int>();
            foreach (var range in ranges) if (range is { } r) timing.AddRange(r, covered);
            by.Add((type, ranges.Count, covered.Count, timing.Duration(covered)));
        }
        var designated = new HashSet<int>();
        foreach (var (_, range) in PlayedRanges()) timing.AddRange(range, designated);
        var cut = new HashSet<int>();
        foreach (var range in ExcludedRanges()) timing.AddRange(range, cut);
        var played = designated.Where(i => !cut.Contains(i)).ToHashSet();
        return (by, designated.Count, played.Count,
            timing.Synced ? timing.Duration(designated) : null, timing.Synced ? timing.Duration(played) : null);
    }
}
