/*
 * Holds one transcript's loaded pages and annotations together with the reader's position,
 * selection, search hits and display choices, all as settable properties. Replacing Pages drops
 * the cached clock flag, so HasClocks is recomputed on its next read.
 */
using Studio.Core.Transcripts;

namespace Studio.App;

/// <summary>
/// One transcript's view state, shared by every page showing it.
/// </summary>
internal sealed class TranscriptViewState
{
  public required Transcript Transcript { get; set; }

  /// <summary>
  /// The outer key is the page number and the inner key is the line number.
  /// </summary>
  private Dictionary<int, Dictionary<int, TranscriptLine>> _pages = new();
  public Dictionary<int, Dictionary<int, TranscriptLine>> Pages
  {
    get => _pages;
    // Edits made inside the existing dictionaries do not clear the cached flag.
    set { _pages = value; _hasClocks = null; }
  }
  public List<int> PageNumbers { get; set; } = [];
  public int LinesPerPage { get; set; } = 25;
  public IReadOnlyList<TranscriptNote> Notes { get; set; } = [];
  public DesignationSet Set { get; set; } = new DesignationSet(
    Array.Empty<DesignationType>(),
    Array.Empty<Designation>(),
    Array.Empty<DesignationResponse>(),
    new Dictionary<long, DesignationRuling>());
  public IReadOnlyList<ExhibitLink> Links { get; set; } = [];
  public IReadOnlyList<ExhibitMention> Mentions { get; set; } = [];
  public IReadOnlyList<BatesMention> Bates { get; set; } = [];
  /// <summary>
  /// By default, no Bates number counts as present in the workspace.
  /// </summary>
  public Func<string, bool> BatesInWorkspace { get; set; } = _ => false;
  public IReadOnlyList<LineRange> Excluded { get; set; } = [];

  public PageLine? Current { get; set; }
  public LineRange? Selection { get; set; }

  /// <summary>Whether any line carries a clock; computed once per page map.</summary>
  private bool? _hasClocks;
  /// <summary>
  /// A line counts only when its Clock is non-null and non-empty, so an empty map gives false.
  /// </summary>
  public bool HasClocks => _hasClocks ??= Pages.Values.Any(p => p.Values.Any(l => l.Clock is { Length: > 0 }));
  public string HitText { get; set; } = "";
  public HashSet<PageLine> Hits { get; set; } = [];
  public bool ShowClock { get; set; } = true;

  /// <summary>One line's record, if that page is in the map.</summary>
  public TranscriptLine? Line(PageLine at) =>
    Pages.TryGetValue(at.Page, out var p) && p.TryGetValue(at.Line, out var line) ? line : null;
}
