using System.ComponentModel;
using Studio.Core;
using Studio.Formats;
using Studio.Scripting;

namespace Studio.Imaging.Scripts;

/// <summary>
/// Stamps Bates numbers, page numbers and handling text onto every page, in any of nine places.
/// </summary>
[Script("Brand Images", Category = "Image Tools", Version = "1.0", Tool = true,
    Id = "Studio.Imaging.BrandImages",
    Description = "Stamps Bates numbers, page numbers, field values or your own words (such as CONFIDENTIAL) "
        + "on every page, in any of nine places. The branded pages are saved in a new folder, "
        + "or replace the originals if you choose.")]
public sealed class BrandImages : ImageScript<BrandImages.Options>
{
    /// <summary>The field holding each document's level, or null when no legends are stamped.</summary>
    private string? _legendField;

    /// <summary>
    /// What the text in "Room for the stamps" adds to the borders: under "Add white space" every
    /// page gains room so no stamp can cover it; under "Shrink the contents" the pages are smaller
    /// on the page, which works out the same once the result is read back at the same size.
    /// </summary>
    private Edges _space;

    /// <summary>The word the report uses for what was done to the pages.</summary>
    protected override string Verb => "branded";

    /// <summary>
    /// Whether any of the places being stamped has text in a colour other than black. Writing those
    /// pages out as color JPEGs is only worth it when their stamps will be there; otherwise they'd be
    /// JPEG copies carrying black text, which is no use as a record of the page.
    /// </summary>
    private bool AnyColour => Settings.Places().Any(p =>
        !string.IsNullOrWhiteSpace(p.Text) && Settings.StyleFor(p.Spot).Colour != Rgb.Black)
        || (Settings.HasLegends && Settings.LegendMap(out _).Count > 0
            && Settings.StyleFor(Settings.LegendStampSpot).Colour != Rgb.Black);

    /// <summary>Only when a colour stamp is being made; black-and-white text stays in bilevel pages.</summary>
    protected override bool BilevelAsJpeg => Settings.ColourAsJpeg && AnyColour;

    /// <summary>A black-and-white page stamped in colour is produced as a JPEG, not as a TIFF.</summary>
    public bool PreviewInColour => BilevelAsJpeg;

    /// <summary>Works out, once per run, what every page needs.</summary>
    protected override void Prepare()
    {
        // The places with something to stamp, each compiled once into pieces and a style.
        _places = Settings.Places()
            .Where(p => !string.IsNullOrWhiteSpace(p.Text))
            .Select(p => (p.Spot, p.Text, Style: Settings.StyleFor(p.Spot)))
            .ToList();
        // The shared style is taken once per run. Each place's own style was already resolved over
        // it above.
        _style = Settings.Style;

        // The room left for the stamps, from their sizes and where they sit.
        _space = Settings.MakeRoom != Room.OnPage
            ? PageEdit.SpaceFor(_places.Select(p => new Stamp(p.Spot, p.Text, p.Style)), _style, (double)Settings.EdgeGap)
            : Edges.None;

        _legendField = string.IsNullOrWhiteSpace(Settings.LegendField) ? null : Settings.LegendField.Trim();
        // With no level field the map stays empty, so WithLegend stamps nothing. Problems in the
        // legend box are ignored here because Check has already reported them before a run.
        _legends = _legendField == null ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : Settings.LegendMap(out _);
        // The report sets belong to the script instance, so they are emptied at the start of each
        // run. Otherwise a second run would add its documents to the first run's counts.
        _legendDocs.Clear();
        _unlisted.Clear();
        _noLevel.Clear();

        // The legend goes under everything else in its place, so leave that many lines free for it.
        if (_legends.Count > 0 && Settings.MakeRoom != Room.OnPage)
        {
            // The legend is stacked as one extra line under whatever this place already holds, so
            // the room is measured on that combined text and not on the text alone.
            var spot = Settings.LegendStampSpot;
            // The longest legend by character count stands in for every level, so each page gets
            // the same room whatever its level. The map has at least one entry here, so MaxBy
            // never returns null.
            var longest = _legends.Values.MaxBy(v => v.Length)!;
            // Only the legend's own place gets the extra line. The other places are measured as
            // they are.
            var stamps = _places.Select(p => new Stamp(p.Spot,
                    p.Spot == spot ? p.Text.TrimEnd() + "\n" + longest : p.Text, p.Style)).ToList();
            // If the legend's place has no text of its own, the legend still needs room there, in
            // that place's own look.
            if (stamps.All(st => st.Spot != spot)) stamps.Add(new Stamp(spot, longest, Settings.StyleFor(spot)));
            // This replaces the room worked out above, so the sizes now include the legend line.
            _space = PageEdit.SpaceFor(stamps, _style, (double)Settings.EdgeGap);
        }
    }

    /// <summary>
    /// These hold state for a single run. Prepare fills or empties them before any page is edited.
    /// </summary>
    private List<(StampSpot Spot, string Text, StampStyle Style)> _places = new();
    private Dictionary<string, string> _legends = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _legendDocs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, HashSet<string>> _unlisted = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _noLevel = new(StringComparer.OrdinalIgnoreCase);
    private StampStyle _style = new();

    /// <summary>A page gets one editor carrying every stamp for it.</summary>
    protected override PageEdit EditFor(Func<string, string> value) => new()
    {
        Stamps = WithLegend(_places.Select(p => new Stamp(p.Spot, StampText.Fill(p.Text, value), p.Style)).ToList(), value),
        Style = _style,
        EdgeGap = (double)Settings.EdgeGap,
        ClearBehindText = Settings.ClearBehind,
        AddSpace = _space,
        KeepSize = Settings.MakeRoom == Room.Shrink
    };

    /// <summary>Adds the page's legend to the place it's set to appear, under anything already stamped there.</summary>
    private List<Stamp> WithLegend(List<Stamp> stamps, Func<string, string> value)
    {
        // Both checks are needed. A level field with a box that has no valid lines leaves the map
        // empty, and then no document is recorded in any report set.
        if (_legendField == null || _legends.Count == 0) return stamps;
        // A missing DocID becomes "". Every page of a document calls this, but the sets are keyed
        // by DocID, so each document is counted once however many pages it has.
        var document = value("DocID") ?? "";
        // Levels are trimmed and, through the map's comparer, matched without regard to case. A
        // value of " confidential " finds "Confidential".
        var level = value(_legendField)?.Trim() ?? "";
        // A blank level is reported as "no level", which is separate from a level that isn't
        // listed.
        if (level.Length == 0) { _noLevel.Add(document); return stamps; }
        if (!_legends.TryGetValue(level, out var legend))
        {
            // Unlisted levels are grouped by the value as found, so the report can say which
            // values to add to the box.
            if (!_unlisted.TryGetValue(level, out var docs)) _unlisted[level] = docs = new(StringComparer.OrdinalIgnoreCase);
            docs.Add(document);
            return stamps;
        }

        // The report is grouped by legend text, not by level. Two levels given the same legend are
        // counted together.
        if (!_legendDocs.TryGetValue(legend, out var got)) _legendDocs[legend] = got = new(StringComparer.OrdinalIgnoreCase);
        got.Add(document);

        var spot = Settings.LegendStampSpot;
        // Each place appears at most once in the list, because Prepare draws the places from
        // Places(), so the first match is the only one.
        var i = stamps.FindIndex(st => st.Spot == spot);
        // With nothing stamped in that place, the legend stands alone in that place's look.
        if (i < 0) stamps.Add(new Stamp(spot, legend, Settings.StyleFor(spot)));
        else stamps[i] = stamps[i] with { Text = stamps[i].Text.TrimEnd() + "\n" + legend };
        return stamps;
    }

    /// <summary>Reports which legends went where, and which documents got none.</summary>
    protected override void Finish(ScriptContext context)
    {
        // Without a level field nothing was recorded, so the report adds no legend lines.
        if (_legendField == null) return;
        // The most used legend is listed first.
        foreach (var (legend, docs) in _legendDocs.OrderByDescending(d => d.Value.Count))
            context.Report.Line(Count(docs.Count, "document") + " got the legend “" + legend + "”.");
        // One total counts every document with an unlisted level. The values follow, each with its
        // own count, most common first.
        if (_unlisted.Count > 0)
            context.Report.Line(Count(_unlisted.Sum(u => u.Value.Count), "document")
                + " got no legend because their " + _legendField + " isn't in the list: "
                + string.Join(", ", _unlisted.OrderByDescending(u => u.Value.Count)
                    .Select(u => $"“{u.Key}” ({u.Value.Count:N0})"))
                + ". Add those levels to the list and brand them again.");
        if (_noLevel.Count > 0)
            context.Report.Line($"{Count(_noLevel.Count, "document")} {(_noLevel.Count == 1 ? "has" : "have")} "
                + $"no {_legendField}, so no legend was stamped on {(_noLevel.Count == 1 ? "it" : "them")}.");
    }

    /// <summary>The settings the tool shows for it.</summary>
    public sealed class Options : ImageScriptOptions
    {
        private const string Top = "Top of the page", Middle = "Middle of the page",
            Bottom = "Bottom of the page", Look = "How the text looks",
            Legends = "Confidentiality legends";
        /// <summary>The pair offered when the box is first opened.</summary>
        public const string DefaultLegends = "Confidential = CONFIDENTIAL\n"
            + "Highly Confidential = HIGHLY CONFIDENTIAL - ATTORNEYS' EYES ONLY";
        private const string Own = "Each place's own look";
        private const string LookHelp = "Blank uses the look above. Otherwise: font; size; style; "
            + "color, e.g. “Arial; 10; bold italic underline; red”. Parts left blank keep the look above.";

        [Option("Top left", Order = 1, Group = Top)][MultiLine] public string TopLeft { get; set; } = "";
        [Option("Top center", Order = 2, Group = Top)][MultiLine] public string TopCentre { get; set; } = "";
        [Option("Top right", Order = 3, Group = Top)][MultiLine] public string TopRight { get; set; } = "";
        [Option("Middle left", Order = 4, Group = Middle)][MultiLine] public string MiddleLeft { get; set; } = "";
        [Option("Center", Order = 5, Group = Middle)][MultiLine] public string Centre { get; set; } = "";
        [Option("Middle right", Order = 6, Group = Middle)][MultiLine] public string MiddleRight { get; set; } = "";
        [Option("Bottom left", Order = 7, Group = Bottom)][MultiLine] public string BottomLeft { get; set; } = "";
        [Option("Bottom center", Order = 8, Group = Bottom)][MultiLine] public string BottomCentre { get; set; } = "";
        [Option("Bottom right", Order = 9, Group = Bottom,
            Help = "Up to 4 lines in each place. Use [Page ID], [DocID], [Page], [Pages], [BegBates], "
                + "[EndBates] or any [field name], e.g. “[Page ID]” or “Page [Page] of [Pages]”.")]
        [MultiLine] public string BottomRight { get; set; } = "[Page ID]";

        [Option("Font", Order = 20, Group = Look)] public string Font { get; set; } = "Arial";
        [Option("Size (points)", Order = 21, Group = Look)] public decimal Size { get; set; } = 10;
        [Option("Italic", Order = 22, Group = Look)] public bool Italic { get; set; }
        /// <summary>
        /// Bold, Italic and Underline share order 22.
        /// </summary>
        [Option("Underline", Order = 22, Group = Look)] public bool Underline { get; set; }

        [Option("Color", Order = 23, Group = Look,
            Help = "Black-and-white pages show it only when they're saved as color JPEGs (below); "
                + "otherwise their text is black.")]
        public StampColour Colour { get; set; }

        /// <summary>
        /// Bold is on unless it is turned off.
        /// </summary>
        [Option("Bold", Order = 22, Group = Look)] public bool Bold { get; set; } = true;

        /// <summary>
        /// This only matters when some place's text has a colour. BilevelAsJpeg also needs
        /// AnyColour.
        /// </summary>
        [Option("Save black-and-white pages as color JPEGs", Order = 23, Group = Look,
            Help = "So a colored stamp shows on them: each page becomes its own JPEG named after "
                + "its page ID, as Relativity expects for color pages. JPEGs are bigger than "
                + "black-and-white TIFFs. Off: those pages stay black and white, with black text.")]
        public bool ColourAsJpeg { get; set; } = true;

        [Option("Distance from the edge (inches)", Order = 24, Group = Look)]
        public decimal EdgeGap { get; set; } = 0.25m;

        [Option("White behind the text", Order = 25, Group = Look,
            Help = "Clears a white strip behind each line so it can be read over anything on the page.")]
        public bool ClearBehind { get; set; } = true;

        /// <summary>
        /// The default shrinks the contents, so the pages keep their size.
        /// </summary>
        [Option("Room for the stamps", Order = 26, Group = Look)]
        public Room MakeRoom { get; set; } = Room.Shrink;

        [Option("Field with each document's level", Order = 30, Group = Legends,
            Help = "The field that says how confidential each document is, e.g. Confidentiality. "
                + "Leave empty for no legends.")]
        public string LegendField { get; set; } = "";

        [Option("Legend for each level", Order = 31, Group = Legends,
            Help = "One line per level: the value in the field, then =, then the legend to stamp, "
                + "e.g. “Highly Confidential = HIGHLY CONFIDENTIAL - ATTORNEYS' EYES ONLY”. "
                + "Documents with no level get no legend. Levels not listed get none either, and "
                + "are listed in the results.")]
        [MultiLine] public string LegendText { get; set; } = DefaultLegends;

        [Option("Where the legend goes", Order = 32, Group = Legends,
            Help = "Under any other text stamped in the same place.")]
        public LegendSpot LegendPlace { get; set; }

        [Option("Top left look", Order = 40, Group = Own, Help = LookHelp)] public string TopLeftLook { get; set; } = "";
        [Option("Top center look", Order = 41, Group = Own, Help = LookHelp)] public string TopCentreLook { get; set; } = "";
        [Option("Top right look", Order = 42, Group = Own, Help = LookHelp)] public string TopRightLook { get; set; } = "";
        [Option("Middle left look", Order = 43, Group = Own, Help = LookHelp)] public string MiddleLeftLook { get; set; } = "";
        [Option("Center look", Order = 44, Group = Own, Help = LookHelp)] public string CentreLook { get; set; } = "";
        [Option("Middle right look", Order = 45, Group = Own, Help = LookHelp)] public string MiddleRightLook { get; set; } = "";
        [Option("Bottom left look", Order = 46, Group = Own, Help = LookHelp)] public string BottomLeftLook { get; set; } = "";
        [Option("Bottom center look", Order = 47, Group = Own, Help = LookHelp)] public string BottomCentreLook { get; set; } = "";
        [Option("Bottom right look", Order = 48, Group = Own, Help = LookHelp)] public string BottomRightLook { get; set; } = "";

        /// <summary>Reads the legend box's lines as value = legend pairs, in the order given.</summary>
        public Dictionary<string, string> LegendMap(out List<string> problems)
        {
            problems = new();
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Carriage returns are removed first, so lines typed with Windows line endings split
            // the same way as plain "\n" lines.
            foreach (var line in (LegendText ?? "").Replace("\r", "").Split('\n'))
            {
                var pair = line.Trim();
                if (pair.Length == 0) continue;
                // The split is at the first '=' only, so a legend may itself contain '='. For
                // example, "A = B = C" gives the level "A" and the legend "B = C".
                var at = pair.IndexOf('=');
                var value = at < 0 ? "" : pair[..at].Trim();
                var legend = at < 0 ? "" : pair[(at + 1)..].Trim();
                // A line with no '=' or an empty side is reported and skipped. It never reaches
                // the map.
                if (value.Length == 0 || legend.Length == 0) problems.Add("“" + pair + "” needs a level, then =, then the legend.");
                else if (!map.TryAdd(value, legend)) problems.Add("“" + value + "” is listed twice.");
            }
            return map;
        }

        /// <summary>Which of the nine places the legend goes in.</summary>
        public StampSpot LegendStampSpot => LegendPlace switch
        {
            LegendSpot.BottomCentre => StampSpot.BottomCentre,
            LegendSpot.BottomRight => StampSpot.BottomRight,
            LegendSpot.TopLeft => StampSpot.TopLeft,
            LegendSpot.TopCentre => StampSpot.TopCentre,
            LegendSpot.TopRight => StampSpot.TopRight,
            _ => StampSpot.BottomLeft,
        };

        /// <summary>Whether to stamp a legend at all.</summary>
        internal bool HasLegends => !string.IsNullOrWhiteSpace(LegendField);

        /// <summary>One place's own look: what's in them, or empty to use the look above.</summary>
        public string LookText(StampSpot spot) => spot switch
        {
            StampSpot.TopLeft => TopLeftLook, StampSpot.TopCentre => TopCentreLook, StampSpot.TopRight => TopRightLook,
            StampSpot.MiddleLeft => MiddleLeftLook, StampSpot.Centre => CentreLook, StampSpot.MiddleRight => MiddleRightLook,
            StampSpot.BottomLeft => BottomLeftLook, StampSpot.BottomCentre => BottomCentreLook, _ => BottomRightLook,
        } ?? "";

        /// <summary>The toolbar has put a place's own look in here. Saved with the rest.</summary>
        public void SetLook(StampSpot spot, StampStyle style)
        {
            // The look is saved as text in the same form the look boxes accept, so it can be read
            // back through StampLook.Parse.
            var look = StampLook.Format(style);
            switch (spot)
            {
                case StampSpot.TopLeft: TopLeftLook = look; break;
                case StampSpot.TopCentre: TopCentreLook = look; break;
                case StampSpot.TopRight: TopRightLook = look; break;
                case StampSpot.MiddleLeft: MiddleLeftLook = look; break;
                case StampSpot.Centre: CentreLook = look; break;
                case StampSpot.MiddleRight: MiddleRightLook = look; break;
                case StampSpot.BottomLeft: BottomLeftLook = look; break;
                case StampSpot.BottomCentre: BottomCentreLook = look; break;
                default: BottomRightLook = look; break;
            }
        }

        /// <summary>The look of one place: its own where given, otherwise the look above over it.</summary>
        public StampStyle StyleFor(StampSpot spot) => StampLook.Parse(LookText(spot), Style, out _);

        /// <summary>The stamp boxes in reading order, with their headings.</summary>
        public IEnumerable<(StampSpot Spot, string Label, string Text)> Places()
        {
            // This order is the reading order the tool shows. Prepare keeps it when it compiles
            // the places.
            yield return (StampSpot.TopLeft, "Top left", TopLeft);
            yield return (StampSpot.TopCentre, "Top center", TopCentre);
            yield return (StampSpot.TopRight, "Top right", TopRight);
            yield return (StampSpot.MiddleLeft, "Middle left", MiddleLeft);
            yield return (StampSpot.Centre, "Center", Centre);
            yield return (StampSpot.MiddleRight, "Middle right", MiddleRight);
            yield return (StampSpot.BottomLeft, "Bottom left", BottomLeft);
            yield return (StampSpot.BottomCentre, "Bottom center", BottomCentre);
            yield return (StampSpot.BottomRight, "Bottom right", BottomRight);
        }

        public override IEnumerable<string> Check(ScriptContext context)
        {
            foreach (var problem in base.Check(context)) yield return problem;
            // A legend alone is enough to run, even when all nine places are empty.
            if (Places().All(p => string.IsNullOrWhiteSpace(p.Text)) && !HasLegends)
                yield return "Type what to stamp in at least one place.";

            if (HasLegends)
            {
                // The field is checked in its bracketed form, the same way as a field named in
                // stamp text.
                foreach (var problem in CheckNames(context, "Field with each document's level", "[" + LegendField.Trim() + "]"))
                    yield return problem;
                var legends = LegendMap(out var problems);
                foreach (var problem in problems)
                    yield return "“Legend for each level”: " + problem;
                // An empty map is only reported here when no line had a problem, so a box made
                // only of bad lines is not reported twice.
                if (legends.Count == 0 && problems.Count == 0)
                    yield return "Type a legend for at least one level, e.g. “Confidential = CONFIDENTIAL”.";
                // The legend adds one line under this place, and each place allows 4 lines. So the
                // place can hold at most 3 lines of its own.
                if ((Places().FirstOrDefault(p => p.Spot == LegendStampSpot).Text ?? "")
                    .Replace("\r", "").Split('\n').Count(l => l.Trim().Length > 0) >= 4)
                    yield return "The legend's place already has 4 lines. Pick another place for the legend.";
            }

            foreach (var (_, label, text) in Places())
            {
                foreach (var problem in CheckNames(context, label, text)) yield return problem;

                // Trailing blank lines are dropped before counting, so an Enter pressed after the
                // last line doesn't push a place over 4.
                var lines = (text ?? "").Replace("\r", "").Split('\n').ToList();
                while (lines.Count > 0 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
                if (lines.Count > 4) yield return $"“{label}” has more than 4 lines.";
            }
            // Both ends count as valid: 4 and 72 points pass.
            if (Size < 4 || Size > 72) yield return "The text size must be between 4 and 72 points.";
            // The distance is also limited to 2 inches.
            foreach (var problem in CheckInches("Distance from the edge", EdgeGap, 2m)) yield return problem;

            if (string.IsNullOrWhiteSpace(Font)) yield return "Fill in “Font”.";
            foreach (var (spot, label, _) in Places())
            {
                // The whole look is parsed against the shared style only to get its reason. Blank
                // parts of a look fall back to the look above, so they are never an error.
                StampLook.Parse(LookText(spot), Style, out var reason);
                if (reason != null) yield return "“" + label + " look”: " + reason;
            }
        }

        /// <summary>The style the stamps are drawn in.</summary>
        internal StampStyle Style => new()
        {
            Font = string.IsNullOrWhiteSpace(Font) ? "Arial" : Font.Trim(),
            Size = (double)Size,
            Bold = Bold,
            Italic = Italic,
            Underline = Underline,
            Colour = StampLook.ColourOf(Colour),
        };
    }

    /// <summary>How room is made for the stamps.</summary>
    public enum Room
    {
        /// <summary>Stamp straight over the page; the pages keep their size.</summary>
        [Description("Stamp over the page (pages keep their size)")]
        OnPage,

        /// <summary>Add white space so the white-out strip leaves the page's own text alone; the pages get bigger.</summary>
        [Description("Add white space so the stamps don't cover the page (pages get bigger)")]
        AddSpace,

        /// <summary>Shrink the page's own contents a little to make room for the stamps; the pages keep their size.</summary>
        [Description("Shrink the page's contents a little to make room for the stamps (pages keep their size)")]
        Shrink,
    }
}
