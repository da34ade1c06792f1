using System.Text.Json;
using System.Text.Json.Serialization;

namespace Studio.Qc.Received;

/// <summary>
/// What is known of a production that came in from outside — who sent it, when it arrived,
/// the range it was agreed to cover, and how it is being processed.
///
/// The received volume itself is never the case it is checked against: the load is read in the
/// side window and discarded (<see cref="ReceivedProductionService"/>). Only the record of
/// what the sender said about it, and what was found wrong with it, is kept — because that is
/// what gets collected whenever a validation is run, and kept where it arrived from rather
/// than mixed into the active case.
/// </summary>
public sealed class ReceivedProduction
{
    /// <summary>
    /// Zero means not yet saved; the store assigns one above the highest existing id on first save.
    /// </summary>
    public long Id { get; set; }

    /// <summary>How many documents the received volume held.</summary>
    public long Documents { get; set; }

    /// <summary>How many pages the received volume held.</summary>
    public long Pages { get; set; }

    /// <summary>The import setup the received volume was loaded with.</summary>
    public ReceivedLoad? Load { get; set; }

    /// <summary>When the received volume was last checked, if it has been.</summary>
    public DateTime? CheckedAt { get; set; }

    /// <summary>Whose it is, as it was sent by — "Their production 004" to "Plaintiff". Used
    /// to decide whether a later range overlaps an earlier one from the same party, which an
    /// overlap from a different one is not.</summary>
    public string ProducedBy { get; set; } = "";

    /// <summary>When it arrived, as the user has it noted — free text, since a received
    /// production may come in more than one sitting.</summary>
    public string ReceivedOn { get; set; } = "";

    /// <summary>The volume name as the sender gave it — the label for every document the load
    /// catalogues, Bates numbers notwithstanding.</summary>
    public string Volume { get; set; } = "";

    /// <summary>The folder it was loaded from, for as long as it is being processed. Kept so a
    /// received production can be reloaded in a later session without being asked again; a
    /// production received as its own volume is one folder by its nature.</summary>
    public string Folder { get; set; } = "";

    /// <summary>The Bates numbers agreed to leave the producing party, as the first and last
    /// of the volume. Held as numbers where they were given as numbers — <see cref="Ranges"/>
    /// — and kept here as the printable ends of the whole, which is what the checks and the
    /// audit letter report.</summary>
    public string FirstBates { get; set; } = "";
    /// <summary>
    /// Empty when no range was given; BatesText then shows only FirstBates, or nothing when that is
    /// empty too.
    /// </summary>
    public string LastBates { get; set; } = "";

    /// <summary>
    /// Free text, kept only for the user; no check reads it.
    /// </summary>
    public string Notes { get; set; } = "";

    /// <summary>Where it is in being processed — see <see cref="ReceivedStatus"/>. Plain text
    /// rather than an enum, because a case keeps what it was given.</summary>
    public string Status { get; set; } = ReceivedStatus.Received;

    /// <summary>The column names that were agreed to be produced, so what is checked for
    /// afterwards is what was agreed rather than whatever the volume happens to carry.
    /// Empty when nothing was agreed, which the letter says plainly.</summary>
    public List<string> AgreedFields { get; set; } = new();

    /// <summary>The Bates ranges the production claims to cover, as agreed — never inferred
    /// from the volume, for the reasons on <see cref="ReceivedProductions.ProductionRanges"/>.
    /// One range where the productions ran on numerically; more where a later one did not, or
    /// where a later one is a supplement that deliberately starts lower.</summary>
    public List<BatesRange> Ranges { get; set; } = new();

    /// <summary>
    /// The problems found in it, written out rather than recomputed, so that the status of
    /// what went wrong can be advanced — "Reviewed internally" in the run, "Sent to
    /// producing party" in the letter — and kept. Recomputing on every open would put
    /// acknowledgements back to unacknowledged every time the panel was visited.
    ///
    /// These are never built into the active case: a problem found in received data must not
    /// be findable from the case being defended (see the class comment).
    /// </summary>
    public List<ReceivedProblem> Problems { get; set; } = new();

    /// <summary>The deficiency letter as it was sent, or as it is being drafted to be sent.
    /// Kept with the record it concerns rather than beside it, and not merged into any audit
    /// log the case might still have, because what went out must not be edited
    /// after the event into something it never said.</summary>
    public string Letter { get; set; } = "";

    /// <summary>
    /// Addressee, matter and sender of the letter, held apart from its text so a redraft can reuse
    /// them.
    /// </summary>
    public string LetterTo { get; set; } = "";
    public string LetterMatter { get; set; } = "";
    public string LetterFrom { get; set; } = "";

    /// <summary>For the list: "Their volume 004 from Plaintiff".</summary>
    [JsonIgnore]
    public string Tag => Label(Volume, ProducedBy);

    /// <summary>The label a volume and its producer are known by — "Their volume 004 from
    /// Plaintiff". Shared between the record and the upload screen, which need its name
    /// before there is a case and so cannot have it from one.</summary>
    public static string Label(string volume, string producedBy) =>
        (volume.Trim().Length > 0 ? volume.Trim() : "Unnamed volume") +
        (producedBy.Trim().Length > 0 ? " from " + producedBy.Trim() : "");

    /// <summary>For the list: the range as it reads — "BATES000001 - BATES000050", or just the
    /// one number when the range is a single document.</summary>
    public string BatesText => FirstBates.Length > 0
        ? FirstBates + (LastBates.Length > 0 && FirstBates != LastBates ? " - " + LastBates : "")
        : "";

    /// <summary>A copy of this record, field for field, including the ranges, the columns and
    /// the problems found. Editing works on a copy so a cancelled edit leaves the record it
    /// started from exactly as it was.</summary>
    public ReceivedProduction Copy() =>
        JsonSerializer.Deserialize<ReceivedProduction>(
            JsonSerializer.Serialize(this, ReceivedProductionStore.Json),
            ReceivedProductionStore.Json)!;
}
