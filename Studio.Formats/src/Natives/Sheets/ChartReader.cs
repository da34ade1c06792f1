using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Studio.Formats.Natives.Sheets;

// Reads an embedded chart part (xl/charts/chartN.xml) into a ChartSpec.
internal static class ChartReader
{

    private static readonly System.Collections.Generic.HashSet<string> GroupNames = new()
    { "barChart", "bar3DChart", "lineChart", "line3DChart", "areaChart", "area3DChart",
      "pieChart", "pie3DChart", "ofPieChart", "doughnutChart", "scatterChart", "radarChart",
      "bubbleChart", "stockChart", "surfaceChart", "surface3DChart" };

    // The whole chart part. plotArea may hold several chart groups (bar + line over one set of
    // axes); the first becomes the chart, the rest become overlays in document order.
    public static ChartSpec Read(XDocument doc, SheetColors colors)
    {
        XElement root = doc.Root ?? throw new InvalidDataException("Empty chart.");
        XElement chart = OoXml.El(root, "chart") ?? throw new InvalidDataException("No chart.");
        XElement? plot = OoXml.El(chart, "plotArea");
        // Only known chart group elements count. Overlays are every later group, in document
        // order.
        var kinds = plot?.Elements().Where(e => GroupNames.Contains(e.Name.LocalName)).ToList() ?? [];
        if (kinds.Count == 0) throw new InvalidDataException("No chart kind.");
        var axes = plot!.Elements()
            .Where(a => a.Name.LocalName is "catAx" or "valAx" or "dateAx" or "serAx").ToList();

        // The title, legend and fills below are set on the first group's spec only; overlays never
        // carry them.
        ChartSpec spec = Group(kinds[0], axes, colors);
        foreach (var g in kinds.Skip(1)) spec.Overlays.Add(Group(g, axes, colors));

        // An explicit title with no text falls back to the single series name, else "Chart Title".
        // With no title element and autoTitleDeleted not set, a single-series chart titles itself
        // from the series name.
        var autoDeleted = OoXml.Bool(OoXml.El(chart, "autoTitleDeleted"), "val", false);
        if (OoXml.El(chart, "title") is { } title)
        {
            var (t, size) = Text(title, colors);
            // A title with no readable text falls back to the series name only when there is
            // exactly one series and no overlays.
            spec.Title = t ?? (spec.Series.Count == 1 && spec.Overlays.Count == 0
                ? spec.Series[0].Name : "Chart Title");
            if (size is { } ts) spec.TitleSize = ts;
        }
        else if (!autoDeleted && spec.Series.Count == 1 && spec.Overlays.Count == 0)
            spec.Title = spec.Series[0].Name;
        // A legend element with no legendPos is placed at the right ("r").
        if (OoXml.El(chart, "legend") is { } legend) spec.Legend = OoXml.Val(legend, "legendPos") ?? "r";
        spec.ChartFill = Fill(OoXml.El(root, "spPr"), colors);
        spec.PlotFill = Fill(OoXml.El(plot, "spPr"), colors);
        return spec;
    }

    // One chart group → a ChartSpec carrying its type options and series.
    private static ChartSpec Group(XElement g, System.Collections.Generic.List<XElement> axes,
                                   SheetColors colors)
    {
        string kind = g.Name.LocalName switch
        {
            "barChart" or "bar3DChart" => OoXml.Val(g, "barDir") == "bar" ? "bar" : "column",
            "lineChart" or "line3DChart" or "stockChart" => "line",
            "areaChart" or "area3DChart" => "area",
            "pieChart" or "pie3DChart" or "ofPieChart" => "pie",
            "doughnutChart" => "doughnut",
            "scatterChart" => "scatter",
            "radarChart" => "radar",
            "bubbleChart" => "bubble",
            _ => "column",
        };
        var spec = new ChartSpec
        {
            Kind = kind,
            Grouping = OoXml.Val(g, "grouping") ?? (kind is "bar" or "column" ? "clustered" : "standard"),
            Vary = OoXml.Bool(OoXml.El(g, "varyColors"), "val", kind is "pie" or "doughnut"),
        };
        // A line or area cannot be clustered, so "clustered" here is a composition default.
        if (kind is "line" or "area" && spec.Grouping == "clustered") spec.Grouping = "standard";
        if (OoXml.Int(OoXml.El(g, "gapWidth"), "val") is { } gap) spec.GapWidth = gap;
        if (OoXml.Int(OoXml.El(g, "overlap"), "val") is { } ov) spec.Overlap = ov;
        else if (spec.Grouping is "stacked" or "percentStacked" && spec.Kind is "bar" or "column")
            spec.Overlap = 100;
        if (OoXml.Int(OoXml.El(g, "holeSize"), "val") is { } hole) spec.HoleSize = hole;
        if (spec.Kind == "scatter")
            spec.Smooth = OoXml.Val(g, "scatterStyle") is "smooth" or "smoothMarker";

        // The group marker flag defaults to true when it is absent.
        bool defMarker = OoXml.Bool(OoXml.El(g, "marker"), "val", true);
        var gLabels = OoXml.El(g, "dLbls");
        // Label flags start from the group dLbls. Any single series that turns them on sets them
        // for the whole group.
        spec.ShowValues = OoXml.Bool(OoXml.El(gLabels, "showVal"), "val", false);
        spec.ShowPercent = OoXml.Bool(OoXml.El(gLabels, "showPercent"), "val", false);
        // Markers and smoothing are collected over the series and applied to the group once.
        bool anyMarker = false, explicitSmooth = false;

        // Series are drawn by their order value, falling back to idx, then 0. OrderBy is stable,
        // so ties keep document order.
        foreach (XElement ser in OoXml.Els(g, "ser").OrderBy(
            s => OoXml.Int(OoXml.El(s, "order"), "val") ?? OoXml.Int(OoXml.El(s, "idx"), "val") ?? 0))
        {
            var series = new ChartSeries();
            XElement? tx = OoXml.El(ser, "tx");
            XElement? nameRef = tx != null ? OoXml.El(tx, "strRef") : null;
            if (nameRef != null)
            {
                series.NameRef = OoXml.El(nameRef, "f")?.Value;
                series.Name = Cache(OoXml.El(nameRef, "strCache")).FirstOrDefault(v => v != null);
            }
            else if (tx != null && OoXml.El(tx, "v") is { } v)
                series.Name = v.Value;
            // The default name is one-based: idx 0 gives "Series1". Without an idx, the number of
            // series already read is used instead.
            series.Name ??= $"Series{(OoXml.Int(OoXml.El(ser, "idx"), "val") ?? spec.Series.Count) + 1}";

            // c:cat for a category chart, c:xVal for a scatter/bubble. Same cache, different element.
            XElement? cat = OoXml.El(ser, "cat") ?? OoXml.El(ser, "xVal");
            if (cat != null)
            {
                var (catRef, keys) = Categories(cat);
                series.CategoryRef = catRef;
                // On a scatter/bubble the category cache is numeric and IS the X coordinate. The
                // strings are kept too — they label the X axis either way.
                if (OoXml.El(ser, "xVal") != null && spec.Kind is "scatter" or "bubble")
                {
                    foreach (string? k in keys)
                        series.XValues.Add(double.TryParse(k, System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null);
                    series.Categories.AddRange(keys.Select(v => v ?? ""));
                }
                else series.Categories.AddRange(keys.Select(v => v ?? ""));
            }
            // c:val for a category chart, c:yVal on a scatter.
            XElement? val = OoXml.El(ser, "val") ?? OoXml.El(ser, "yVal");
            XElement? numRef = val != null ? OoXml.El(val, "numRef") : null;
            if (numRef != null)
            {
                series.ValueRef = OoXml.El(numRef, "f")?.Value;
                XElement? cache = OoXml.El(numRef, "numCache");
                foreach (string? v in Cache(cache))
                    series.Values.Add(double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null);
                // Only the first non-General cache format in the group is taken. A value axis
                // numFmt read further down can still replace or clear it.
                if (spec.ValueFormat == null && OoXml.El(cache, "formatCode")?.Value is { } fc
                    && !SheetNumberFormat.IsGeneral(fc))
                    spec.ValueFormat = fc;
            }
            else if (val != null && OoXml.El(val, "numLit") is { } lit)
                foreach (string? v in Cache(lit))
                    series.Values.Add(double.TryParse(v, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double d) ? d : null);

            // Fill: a solid swatch for a bar/column/area/pie; for line/scatter/radar the line
            // colour wins, since Excel colours a line's markers by the series line.
            XElement? spPr = OoXml.El(ser, "spPr");
            string? fillCol = OoXml.El(spPr, "solidFill") is { } sf ? colors.Drawing(sf)
                : OoXml.El(spPr, "gradFill") is { } gf
                    ? colors.Drawing(OoXml.El(gf, "gsLst")?.Elements().FirstOrDefault()) : null;
            XElement? ln = OoXml.El(spPr, "ln");
            string? lineCol = ln != null && OoXml.El(ln, "solidFill") is { } lsf
                ? colors.Drawing(lsf) : null;
            series.LineColor = lineCol;
            // Line, scatter and radar take the line colour first and fall back to the fill colour.
            // Other kinds use only the fill colour.
            series.Color = kind is "line" or "scatter" or "radar" ? lineCol ?? fillCol : fillCol;
            foreach (XElement dPt in OoXml.Els(ser, "dPt"))
            {
                var idx = OoXml.Int(OoXml.El(dPt, "idx"), "val");
                var f = OoXml.El(OoXml.El(dPt, "spPr"), "solidFill") is { } dsf ? colors.Drawing(dsf)
                    : OoXml.El(OoXml.El(dPt, "spPr"), "gradFill") is { } dgf
                        ? colors.Drawing(OoXml.El(dgf, "gsLst")?.Elements().FirstOrDefault()) : null;
                // Per-point colours are kept only when the point has both an idx and a colour it
                // can resolve.
                if (idx.HasValue && f != null) series.PointColors[idx.Value] = f;
            }
            string? lineSym = OoXml.Attr(OoXml.Path(ser, "marker", "symbol"), "val");
            if (kind is "line" or "scatter" or "radar")
            {
                // An explicit symbol decides the markers. Otherwise the group marker flag decides
                // them for line and scatter, but not for radar, and a marker scatterStyle also
                // turns them on.
                bool markers = lineSym != null
                    ? lineSym != "none"
                    : (defMarker && kind != "radar") || OoXml.Val(g, "scatterStyle") is
                        "lineMarker" or "marker" or "smoothMarker";
                if (markers) anyMarker = true;
                if (OoXml.Bool(OoXml.El(ser, "smooth"), "val", false)) explicitSmooth = true;
            }
            var sLabels = OoXml.El(ser, "dLbls");
            if (OoXml.Bool(OoXml.El(sLabels, "showVal"), "val", false)) spec.ShowValues = true;
            if (OoXml.Bool(OoXml.El(sLabels, "showPercent"), "val", false)) spec.ShowPercent = true;
            spec.Series.Add(series);
        }
        if (kind is "line" or "scatter" or "radar")
        {
            // Markers are set for the whole group once, if any single series shows them.
            spec.Markers = anyMarker;
            if (explicitSmooth) spec.Smooth = true;
        }
        // A radar with the marker style shows markers even when every series symbol is "none".
        if (kind == "radar" && OoXml.Val(g, "radarStyle") == "marker") spec.Markers = true;

        // Axes, scoped to THIS group: a group opts into an axis by listing its id.
        var ids = g.Elements().Where(e => e.Name.LocalName == "axId")
            .Select(a => OoXml.Attr(a, "val")).Where(v => v != null).ToHashSet();
        // Only axes whose axId matches one listed by this group are used, so an overlay on
        // secondary axes gets its own scaling.
        var mine = axes.Where(a => ids.Contains(OoXml.Attr(OoXml.El(a, "axId"), "val"))).ToList();
        XElement? valAx;
        XElement? catAx;
        if (kind is "scatter" or "bubble")
        {
            // Both scatter axes are c:valAx. The vertical one (left or right) is the value axis,
            // the other value axis serves as the X axis.
            var vals = mine.Where(a => a.Name.LocalName == "valAx").ToList();
            // The value axis is the first valAx placed left or right. If none has that position,
            // the last valAx is used, and the X axis is whichever other valAx comes first.
            valAx = vals.FirstOrDefault(a => OoXml.Val(a, "axPos") is "l" or "r") ?? vals.LastOrDefault();
            catAx = vals.FirstOrDefault(a => a != valAx);
        }
        else
        {
            valAx = mine.FirstOrDefault(a => a.Name.LocalName == "valAx");
            catAx = mine.FirstOrDefault(a => a.Name.LocalName is "catAx" or "dateAx");
        }
        if (valAx is not null)
        {
            spec.ValueGridLines = OoXml.El(valAx, "majorGridlines") != null;
            spec.ValueMin = OoXml.Num(OoXml.Path(valAx, "scaling", "min"), "val");
            spec.ValueMax = OoXml.Num(OoXml.Path(valAx, "scaling", "max"), "val");
            // A source-linked numFmt is the workbook default, which a chart does not opt into.
            // A NON-linked formatCode is an explicit choice, but one that equals "General"
            // restates the default and clears any format taken from the series cache.
            var axFmt = OoXml.El(valAx, "numFmt");
            string? code = axFmt != null ? OoXml.Attr(axFmt, "formatCode") : null;
            // The order of these two branches matters. A non-linked General format clears the
            // cache format, while a source-linked format leaves it untouched.
            if (code != null && !OoXml.Bool(axFmt, "sourceLinked", false)
                && !SheetNumberFormat.IsGeneral(code)) spec.ValueFormat = code;
            else if (axFmt != null && !OoXml.Bool(axFmt, "sourceLinked", false)) spec.ValueFormat = null;
            if (OoXml.El(valAx, "title") is { } axTitle)
                spec.ValueTitle = Text(axTitle, colors).Item1 ?? "Axis Title";
        }
        else spec.ValueGridLines = false;
        if (catAx is not null)
        {
            spec.CategoryGridLines = OoXml.El(catAx, "majorGridlines") != null;
            if (OoXml.El(catAx, "title") is { } axTitle)
                spec.CategoryTitle = Text(axTitle, colors).Item1 ?? "Axis Title";
        }
        return spec;
    }

    // Category cache points, together with the reference they live under. A numeric category
    // cache is formatted with its own format code, so dates and times read as Excel shows them.
    private static (string? Ref, System.Collections.Generic.List<string?> Keys) Categories(XElement cat)
    {
        if (OoXml.El(cat, "strRef") is { } sRef)
            return (OoXml.El(sRef, "f")?.Value, Cache(OoXml.El(sRef, "strCache")));
        if (OoXml.El(cat, "numRef") is { } nRef)
        {
            var cache = OoXml.El(nRef, "numCache");
            string? code = OoXml.El(cache, "formatCode")?.Value;
            // Each numeric category is formatted with the cache's own format code. A value that is
            // not a number is kept as the raw text.
            var keys = Cache(cache).Select(v => v != null
                && double.TryParse(v, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double d)
                    ? SheetNumberFormat.Number(d, code, false).Text : v).ToList<string?>();
            return (OoXml.El(nRef, "f")?.Value, keys);
        }
        if (OoXml.El(cat, "multiLvlStrRef") is { } mRef)
        {
            var cache = OoXml.El(mRef, "multiLvlStrCache");
            // lvl0 is the innermost (leaf) label, which is the one drawn.
            var lvl = OoXml.Els(cache, "lvl").FirstOrDefault();
            // A multi-level cache holds ptCount at the cache level, not per lvl, so the count is
            // passed in explicitly.
            int count = OoXml.Int(OoXml.El(cache, "ptCount"), "val") ?? 0;
            return (OoXml.El(mRef, "f")?.Value, Points(lvl, count));
        }
        if (OoXml.El(cat, "strLit") is { } sLit) return (null, Cache(sLit));
        if (OoXml.El(cat, "numLit") is { } nLit) return (null, Cache(nLit));
        return (null, []);
    }

    // A cache's points, one slot per ptCount.
    private static System.Collections.Generic.List<string?> Cache(XElement? cache)
        => Points(cache, OoXml.Int(OoXml.El(cache, "ptCount"), "val") ?? 0);

    // Points placed by their idx; the list grows to the highest idx if ptCount is short, and is
    // capped at 100000 slots. Missing points stay null.
    private static System.Collections.Generic.List<string?> Points(XElement? holder, int count)
    {
        var pts = OoXml.Els(holder, "pt").ToList();
        // With no pt elements, -1 makes highest + 1 zero, so ptCount alone sets the size.
        int highest = pts.Select(p => OoXml.Int(p, "idx") ?? 0).DefaultIfEmpty(-1).Max();
        // The slot count is ptCount, raised to cover the highest idx seen and then capped at
        // 100000. For example, ptCount 3 with a point at idx 5 gives 6 slots, and slots 3 and 4
        // stay null.
        count = System.Math.Min(System.Math.Max(count, highest + 1), 100000);
        var keys = new System.Collections.Generic.List<string?>(new string[count]);
        foreach (var p in pts)
        {
            int i = OoXml.Int(p, "idx") ?? 0;
            // Points whose idx falls outside the slot range are dropped. A point with no idx lands
            // in slot 0, and a later point with the same idx overwrites an earlier one.
            if (i >= 0 && i < count) keys[i] = OoXml.El(p, "v")?.Value;
        }
        return keys;
    }

    // A title's text: paragraph runs first, then the strRef's cached string. The first run size
    // found stands for the whole title.
    private static (string? Text, double? Size) Text(XElement title, SheetColors colors)
    {
        var tx = OoXml.El(title, "tx");
        var rich = tx != null ? OoXml.El(tx, "rich") : null;
        if (rich != null)
        {
            var sb = new StringBuilder();
            bool first = true;
            double? size = null;
            foreach (var p in OoXml.Els(rich, "p"))
            {
                if (!first) sb.Append('\n');
                first = false;
                // a:fld is a field run (a computed caption) — same t, same size fold.
                foreach (var r in p.Elements())
                    if (r.Name.LocalName is "r" or "fld")
                    {
                        sb.Append(OoXml.El(r, "t")?.Value);
                        // The size is in hundredths of a point, so sz 1400 gives 14. Only the
                        // first run that has a size counts.
                        size ??= OoXml.Num(OoXml.El(r, "rPr"), "sz") / 100;
                    }
                    else if (r.Name.LocalName == "br") sb.Append('\n');
                // Without a run size, the paragraph's default run properties give it.
                size ??= OoXml.Num(OoXml.Path(p, "pPr", "defRPr"), "sz") / 100;
            }
            // Trimming removes the line breaks left by empty leading or trailing paragraphs and
            // breaks.
            string text = sb.ToString().Trim('\n');
            // Rich text that comes out empty returns null, so the caller's fallback titles apply.
            return (text.Length == 0 ? null : text, size);
        }
        var strRef = tx != null ? OoXml.El(tx, "strRef") : null;
        if (strRef != null)
            return (string.Concat(Cache(OoXml.El(strRef, "strCache")).Where(v => v != null)),
                TitleSize(title));
        return (null, TitleSize(title));
    }

    private static double? TitleSize(XElement title)
        => OoXml.Num(OoXml.Path(title, "txPr", "p", "pPr", "defRPr"), "sz") / 100;

    private static string? Fill(XElement? spPr, SheetColors colors)
    {
        if (spPr == null) return null;
        if (OoXml.El(spPr, "solidFill") is { } s) return colors.Drawing(s);
        if (OoXml.El(spPr, "gradFill") is { } gf)
            return colors.Drawing(OoXml.El(gf, "gsLst")?.Elements().FirstOrDefault());
        return null;
    }
}
