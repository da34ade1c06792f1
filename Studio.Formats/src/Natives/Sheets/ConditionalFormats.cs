/*
 * Evaluates a sheet's conditional-formatting rules against its loaded cells and writes the outcome
 * onto each cell as a CF fill, font color, bold/italic/strike or a data-bar length and color.
 * Apply collects every cfRule with its target ranges, orders them by priority and then document
 * position, and dispatches each one. Color scales and data bars derive their output from the
 * numeric values in range, while the other types get a predicate from Matcher and copy the
 * matching differential style. A per-cell State shared across all rules records which properties
 * are already taken and whether stopIfTrue froze the cell, so earlier rules win. The cellIs
 * comparisons run on a small value model (Value, Compare, Constant) with private Blank and
 * ErrorValue sentinels.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// Conditional formatting. Only the display-relevant rules produce a cell flag: fills, font colors,
// bold/italic/strike, data bars and color scales; icon sets are dropped.

namespace Studio.Formats.Natives.Sheets;

internal static partial class ConditionalFormats
{
    /// <summary>Applies every conditional-formatting rule of the sheet's blocks to the loaded cells, setting
    /// their resolved CF format / data-bar flags. Runs only when a sheet actually has rules, so files
    /// without conditional formatting pay nothing for it.</summary>
    public static void Apply(SheetModel sheet, List<XElement> blocks, IReadOnlyList<DxfStyle> dxfs, SheetColors colors)
    {
        // Order counts rules across all blocks so that rules with equal priority keep document
        // order; a rule without a priority sorts after every numbered one.
        var rules = new List<Rule>();
        var order = 0;
        foreach (var block in blocks)
        {
            // sqref is a space-separated list such as "A1:B3 D5"; entries that fail to parse are
            // dropped rather than failing the block.
            var ranges = (OoXml.Attr(block, "sqref") ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(XlsxWorkbookReader.ParseRange).Where(r => r.HasValue).Select(r => r!.Value).ToList();
            // A block with no usable range contributes no rules at all.
            if (ranges.Count == 0) continue;
            foreach (var el in OoXml.Els(block, "cfRule"))
                rules.Add(new Rule(el, ranges, OoXml.Int(el, "priority") ?? int.MaxValue, order++));
        }
        if (rules.Count == 0) return;

        // Relative references in `cellIs` formulas look up other cells by position.
        var byPos = new Dictionary<(int Row, int Col), CellModel>(sheet.Cells.Count);
        // On duplicate positions the later cell in the list overwrites the earlier one.
        foreach (var cell in sheet.Cells) byPos[(cell.Row, cell.Col)] = cell;

        // The first rule (by priority) to set a flag wins; `stopIfTrue` freezes a cell's evaluation afterwards.
        var state = new Dictionary<CellModel, State>();
        // State is created lazily and shared by every rule, including the scale and bar helpers
        // that receive this function, so each later rule sees the flags of earlier ones.
        State Of(CellModel c) => state.TryGetValue(c, out var s) ? s : state[c] = new State();

        // A lower priority number is evaluated first.
        foreach (var rule in rules.OrderBy(r => r.Priority).ThenBy(r => r.Order))
        {
            // Only cells that exist in the model are considered; a cell covered by several of the
            // rule's ranges still appears once.
            var cells = sheet.Cells.Where(c => rule.Ranges.Any(r => Inside(r, c))).ToList();
            if (cells.Count == 0) continue;
            var el = rule.El;
            var type = OoXml.Attr(el, "type");
            var stop = OoXml.Bool(el, "stopIfTrue", false);
            var dxfId = OoXml.Int(el, "dxfId");
            // A missing or out-of-range dxfId leaves dxf null, so matching cells receive no style
            // but stopIfTrue still applies.
            var dxf = dxfId is { } d && d >= 0 && d < dxfs.Count ? dxfs[d] : null;

            switch (type)
            {
                case "colorScale": ColorScale(OoXml.El(el, "colorScale"), cells, colors, Of); break;
                case "dataBar": DataBar(OoXml.El(el, "dataBar"), cells, colors, Of); break;
                default:
                    // A null matcher (unsupported type or nothing to measure) skips the rule
                    // entirely, including its stopIfTrue.
                    if (Matcher(el, type, cells, rule.Ranges, byPos) is not { } match) break;
                    foreach (var c in cells)
                    {
                        var s = Of(c);
                        // A cell frozen by an earlier stopIfTrue rule is ignored even when it
                        // matches.
                        if (s.Stopped || !match(c)) continue;
                        if (dxf != null)
                        {
                            // Each property is claimed independently: a later rule can still add
                            // bold to a cell whose fill an earlier rule already set.
                            if (dxf.Fill != null && !s.Fill) { c.CfFill = dxf.Fill; s.Fill = true; }
                            if (dxf.Color != null && !s.Color) { c.CfColor = dxf.Color; s.Color = true; }
                            if (dxf.Bold != null && !s.Bold) { c.CfBold = dxf.Bold; s.Bold = true; }
                            if (dxf.Italic != null && !s.Italic) { c.CfItalic = dxf.Italic; s.Italic = true; }
                            if (dxf.Strike != null && !s.Strike) { c.CfStrike = dxf.Strike; s.Strike = true; }
                        }
                        // Stopping happens only for cells that matched this rule.
                        if (stop) s.Stopped = true;
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive on both ends.
    /// </summary>
    private static bool Inside(CellRange r, CellModel c) =>
        c.Row >= r.Row1 && c.Row <= r.Row2 && c.Col >= r.Col1 && c.Col <= r.Col2;

    /// <summary>
    /// One flag per resolvable property, plus Stopped for stopIfTrue; a set flag means that
    /// property is final for the cell.
    /// </summary>
    private sealed class State { public bool Stopped, Fill, Color, Bold, Italic, Strike, Bar; }

    /// <summary>A parsed <c>cfRule</c> together with the target ranges and its evaluation order.</summary>
    private sealed record Rule(XElement El, List<CellRange> Ranges, int Priority, int Order);

    // ---- conditions -------------------------------------------------------

    private static bool IsBlank(CellModel c) => c.Number is null && c.Text.Length == 0 && c.Kind == 's';

    /// <summary>
    /// Numbers are rendered with the General format; string cells prefer their raw value over the
    /// displayed text.
    /// </summary>
    private static string AsText(CellModel c) => c.Number is { } n ? SheetNumberFormat.General(n)
        : c.Raw is { } r && c.Kind == 's' ? r : c.Text;

    /// <summary>
    /// Aggregates (duplicate counts, the top/bottom limit, the mean) are computed once over the
    /// rule's cells, and the returned closure only tests a single cell against them.
    /// </summary>
    private static Func<CellModel, bool>? Matcher(XElement el, string? type, List<CellModel> cells,
        List<CellRange> ranges, Dictionary<(int Row, int Col), CellModel> byPos)
    {
        var text = OoXml.Attr(el, "text") ?? "";
        switch (type)
        {
            case "cellIs":
                var formulas = OoXml.Els(el, "formula").Select(f => f.Value).ToList();
                if (formulas.Count == 0) return null;
                // The top-left cell of the first range anchors relative references: for range
                // B2:B5 and formula A2, the cell B4 is compared with A4.
                var top = (ranges[0].Row1, ranges[0].Col1);
                var op = OoXml.Attr(el, "operator") ?? "equal";
                return c =>
                {
                    // Comparands are resolved per cell because relative references shift with the
                    // cell's position.
                    var left = Constant(formulas[0], c, top, byPos);
                    if (left is null) return false;
                    var right = formulas.Count > 1 ? Constant(formulas[1], c, top, byPos) : null;
                    var v = Value(c);
                    switch (op)
                    {
                        case "between" or "notBetween":
                            if (right is null) return false;
                            // Bounds may arrive in either order, so "between 10 and 5" behaves
                            // like "between 5 and 10".
                            var lo = Compare(left, right) <= 0 ? left : right;
                            var hi = lo == left ? right : left;
                            var between = Compare(v, lo) >= 0 && Compare(v, hi) <= 0;
                            return op == "between" ? between : !between;
                        case "equal": return Compare(v, left) == 0;
                        case "notEqual": return Compare(v, left) != 0;
                        case "greaterThan": return Compare(v, left) > 0;
                        case "greaterThanOrEqual": return Compare(v, left) >= 0;
                        case "lessThan": return Compare(v, left) < 0;
                        case "lessThanOrEqual": return Compare(v, left) <= 0;
                        // An unrecognized operator matches nothing.
                        default: return false;
                    }
                };
            // Text tests ignore case; an empty text attribute makes containsText match every cell.
            case "containsText": return c => AsText(c).Contains(text, StringComparison.OrdinalIgnoreCase);
            case "notContainsText": return c => !AsText(c).Contains(text, StringComparison.OrdinalIgnoreCase);
            case "beginsWith": return c => AsText(c).StartsWith(text, StringComparison.OrdinalIgnoreCase);
            case "endsWith": return c => AsText(c).EndsWith(text, StringComparison.OrdinalIgnoreCase);
            // A cell counts as blank only when it has no number, is of kind 's' and its text is
            // empty or whitespace.
            case "containsBlanks": return c => !c.Number.HasValue && c.Kind == 's' && AsText(c).Trim().Length == 0;
            case "notContainsBlanks": return c => c.Number.HasValue || c.Kind != 's' || AsText(c).Trim().Length != 0;
            case "containsErrors": return c => c.Kind == 'e';
            case "notContainsErrors": return c => c.Kind != 'e';
            case "uniqueValues":
            case "duplicateValues":
                // Keys ignore case, so "Apple" and "APPLE" count as duplicates; blank cells are
                // neither counted nor matched.
                var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var c in cells)
                {
                    if (IsBlank(c)) continue;
                    var key = Key(c);
                    counts[key] = counts.GetValueOrDefault(key) + 1;
                }
                var dup = type == "duplicateValues";
                return c => !IsBlank(c) && counts.TryGetValue(Key(c), out var n) && (dup ? n > 1 : n == 1);
            case "top10":
                var nums = cells.Where(IsNumeric).Select(c => c.Number!.Value).ToList();
                if (nums.Count == 0) return null;
                var rank = OoXml.Int(el, "rank") ?? 10;
                var bottom = OoXml.Bool(el, "bottom", false);
                // With percent set, the count is floored but kept at least 1: seven numbers at
                // rank 10 give floor(0.7) = 0, raised to 1.
                var count = OoXml.Bool(el, "percent", false)
                    ? Math.Max(1, (int)Math.Floor(nums.Count * rank / 100.0))
                    : rank;
                // A rank of zero or below becomes 1, and a rank above the number count selects all
                // numbers.
                count = Math.Clamp(count, 1, nums.Count);
                nums.Sort();
                if (!bottom) nums.Reverse();
                // Cells tied with the limit all match, so top 2 of [9, 7, 7, 3] gives limit 7 and
                // highlights three cells.
                var limit = nums[count - 1];
                return c => IsNumeric(c) && (bottom ? c.Number!.Value <= limit : c.Number!.Value >= limit);
            case "aboveAverage":
                var pool = cells.Where(IsNumeric).Select(c => c.Number!.Value).ToList();
                if (pool.Count == 0) return null;
                var mean = pool.Average();
                var above = OoXml.Bool(el, "aboveAverage", true);
                var equal = OoXml.Bool(el, "equalAverage", false);
                var deviations = OoXml.Int(el, "stdDev") ?? 0;
                var target = mean;
                if (deviations != 0)
                {
                    // This is the population standard deviation; for 2, 4, 4, 4, 5, 5, 7, 9 the
                    // mean is 5 and sd is 2, so stdDev 1 above the average sets the target to 7.
                    var sd = Math.Sqrt(pool.Sum(v => (v - mean) * (v - mean)) / pool.Count);
                    target = above ? mean + deviations * sd : mean - deviations * sd;
                }
                return c =>
                {
                    if (!IsNumeric(c)) return false;
                    var v = c.Number!.Value;
                    return above
                        ? (equal ? v >= target : v > target)
                        : (equal ? v <= target : v < target);
                };
            default: return null;
        }
    }

    /// <summary>
    /// Numbers use round-trip formatting and other values are prefixed with their kind, so the
    /// number 1 ("n:1") and the text "1" ("s:1") never collide.
    /// </summary>
    private static string Key(CellModel c)
    {
        if (c.Number is { } n) return "n:" + n.ToString("R", CultureInfo.InvariantCulture);
        return c.Kind + ":" + AsText(c);
    }

    // Cell-constant comparison re-implements just enough of the spreadsheet comparison rules to
    // evaluate `cellIs` rules without the full formula engine.
    private static object Value(CellModel c) => c.Kind switch
    {
        'b' => c.Text == "TRUE",
        'e' => new ErrorValue(c.Text),
        _ => c.Number is { } n ? n : (object?)c.Raw is { } r && c.Kind == 's' ? r
            : c.Text.Length != 0 ? c.Text : Blank.Instance,
    };

    /// <summary>
    /// Values of different types order numbers before strings before booleans. Unequal errors
    /// return -2, which the ordering operators read as less-than.
    /// </summary>
    private static int Compare(object a, object b)
    {
        int Rank(object o) => o is double ? 0 : o is string ? 1 : o is bool ? 2 : 3;
        if (a is ErrorValue || b is ErrorValue) return a.Equals(b) ? 0 : -2;
        // A blank takes the empty value of the other side's type: "" against text, false against a
        // boolean and 0 otherwise, so two blanks compare equal as 0.
        if (a is Blank) a = b is string ? "" : b is bool ? false : 0.0;
        if (b is Blank) b = a is string ? "" : a is bool ? false : 0.0;
        var ra = Rank(a);
        var rb = Rank(b);
        if (ra != rb) return ra.CompareTo(rb);
        return a switch
        {
            double da => da.CompareTo((double)b),
            string sa => string.Compare(sa, (string)b, StringComparison.OrdinalIgnoreCase),
            bool ba => ba.CompareTo((bool)b),
            _ => 0,
        };
    }

    /// <summary>The constant value of a <c>cfRule</c> comparand: a literal or a reference to another
    /// cell of the sheet. Sheet-qualified and range references don't resolve; such rules just don't match.</summary>
    private static object? Constant(string formula, CellModel cell,
        (int Row, int Col) top, Dictionary<(int Row, int Col), CellModel> byPos)
    {
        // A leading '=' is tolerated so that "=5" and "5" resolve alike.
        var f = formula.Trim();
        if (f.StartsWith('=')) f = f[1..].Trim();
        if (double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)) return n;
        // Quoted literals have doubled quotes unescaped: the formula "a""b" yields a"b.
        if (f.Length >= 2 && f[0] == '"' && f[^1] == '"') return f[1..^1].Replace("\"\"", "\"");
        if (f.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
        if (f.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
        // Sheet-qualified and range references resolve to null, which makes the cellIs matcher
        // return false.
        if (f.Contains('!') || f.Contains(':')) return null;

        // Group 1 is the column's '$' marker and group 3 the row's; an absent marker makes that
        // part relative.
        var m = Regex.Match(f, @"^(\$?)([A-Za-z]{1,3})(\$?)(\d+)$");
        if (!m.Success) return null;
        if (XlsxWorkbookReader.ParseCell(m.Groups[2].Value + m.Groups[4].Value) is not { } pos) return null;
        // A relative part moves by the cell's offset from the anchor; an absolute part stays
        // fixed.
        var row = pos.Row + (m.Groups[3].Value.Length == 0 ? cell.Row - top.Row : 0);
        var col = pos.Col + (m.Groups[1].Value.Length == 0 ? cell.Col - top.Col : 0);
        // A referenced position with no loaded cell compares as blank.
        return byPos.TryGetValue((row, col), out var refCell) ? Value(refCell) : Blank.Instance;
    }

    // Internal comparison sentinels for the semantic rules — these never reach cell content.
    private sealed class Blank { public static readonly Blank Instance = new(); }
    private sealed record ErrorValue(string Text);

    // ---- scales and bars --------------------------------------------------

    /// <summary>The value a <c>cfvo</c> threshold refers to within the rule's range (null when it
    /// can't be resolved).</summary>
    private static double? Threshold(XElement? cfvo, List<double> sorted)
    {
        // Thresholds need at least one number, since min, max and percentiles are read from the
        // sorted list.
        if (cfvo is null || sorted.Count == 0) return null;
        var type = OoXml.Attr(cfvo, "type");
        var raw = OoXml.Num(cfvo, "val");
        // A val written as a formula such as "=50" is accepted only if the rest parses as a plain
        // number.
        if (raw is null && OoXml.Attr(cfvo, "val") is { } s
            && double.TryParse(s.TrimStart('='), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            raw = parsed;
        var min = sorted[0];
        var max = sorted[^1];
        // For percent, min 10, max 30 and val 50 give 10 + 20 × 0.5 = 20.
        return type switch
        {
            "min" or "autoMin" => min,
            "max" or "autoMax" => max,
            "num" or "formula" => raw,
            "percent" => raw is { } p ? min + (max - min) * p / 100 : null,
            "percentile" => raw is { } p ? Percentile(sorted, p / 100) : null,
            _ => null,
        };
    }

    /// <summary>
    /// Linear interpolation between neighbours: [10, 20, 40] at 0.75 gives position 1.5, so 20 + 20
    /// × 0.5 = 30.
    /// </summary>
    private static double Percentile(List<double> sorted, double p)
    {
        p = Math.Clamp(p, 0, 1);
        var at = p * (sorted.Count - 1);
        var lo = (int)Math.Floor(at);
        var hi = Math.Min(lo + 1, sorted.Count - 1);
        return sorted[lo] + (sorted[hi] - sorted[lo]) * (at - lo);
    }

    /// <summary>Interpolates a <c>&lt;color&gt;</c>/<c>&lt;cfvo&gt;</c> pairing (two or three stops);
    /// values beyond the outer thresholds take the outer stop colors. Written as the cell's resolved
    /// <see cref="CellModel.CfFill"/> so it stacks and overrides like any other fill.</summary>
    private static void ColorScale(XElement? scale, List<CellModel> cells, SheetColors colors, Func<CellModel, State> s)
    {
        if (scale is null) return;
        var cfvos = OoXml.Els(scale, "cfvo").ToList();
        var stops = OoXml.Els(scale, "color").Select(c => colors.Sheet(c)).ToList();
        // The scale is dropped when it has fewer than two thresholds, fewer colors than thresholds
        // or any color that fails to resolve.
        if (cfvos.Count < 2 || stops.Count < cfvos.Count || stops.Any(c => c is null)) return;
        var nums = cells.Where(IsNumeric).Select(c => c.Number!.Value).OrderBy(v => v).ToList();
        if (nums.Count == 0) return;
        var thresholds = cfvos.Select(v => Threshold(v, nums)).ToList();
        if (thresholds.Any(v => v is null)) return;
        foreach (var cell in cells)
        {
            if (!IsNumeric(cell)) continue;
            var st = s(cell);
            // A fill already claimed by an earlier rule, or a frozen cell, keeps its current
            // color.
            if (st.Stopped || st.Fill) continue;
            var value = cell.Number!.Value;
            string color;
            if (value <= thresholds[0]!.Value) color = stops[0]!;
            else if (value >= thresholds[^1]!.Value) color = stops[^1]!;
            else
            {
                // The search moves to the segment that holds the value and never passes the last
                // one; with thresholds 0, 50 and 100, the value 75 lands in segment 1 at a blend
                // of 0.5.
                var i = 0;
                while (i < thresholds.Count - 2 && value > thresholds[i + 1]!.Value) i++;
                var lo = thresholds[i]!.Value;
                var hi = thresholds[i + 1]!.Value;
                // Equal adjacent thresholds would divide by zero, so the upper stop color is used
                // instead.
                color = hi > lo ? SheetColors.Blend(stops[i]!, stops[i + 1]!, (value - lo) / (hi - lo)) : stops[i + 1]!;
            }
            cell.CfFill = color;
            st.Fill = true;
        }
    }

    private static void DataBar(XElement? bar, List<CellModel> cells, SheetColors colors, Func<CellModel, State> s)
    {
        if (bar is null) return;
        var cfvos = OoXml.Els(bar, "cfvo").ToList();
        // A bar whose color is missing or fails to resolve uses a fixed default blue.
        var color = colors.Sheet(OoXml.El(bar, "color")) ?? "#638EC6";
        var nums = cells.Where(IsNumeric).Select(c => c.Number!.Value).OrderBy(v => v).ToList();
        if (nums.Count == 0 || cfvos.Count < 2) return;
        // Unresolvable thresholds fall back to the smallest and largest numbers in range.
        var min = Threshold(cfvos[0], nums) ?? nums[0];
        var max = Threshold(cfvos[1], nums) ?? nums[^1];
        // minLength and maxLength are percentages of the cell width, 10 and 90 by default.
        var minLen = (OoXml.Int(bar, "minLength") ?? 10) / 100.0;
        var maxLen = (OoXml.Int(bar, "maxLength") ?? 90) / 100.0;
        foreach (var cell in cells)
        {
            if (!IsNumeric(cell)) continue;
            var st = s(cell);
            if (st.Stopped || st.Bar) continue;
            var value = cell.Number!.Value;
            // With min 0 and max 100 the value 25 gives t = 0.25 and a bar of 0.1 + 0.8 × 0.25 =
            // 0.3; when max does not exceed min, the bar is full or minimal depending on whether
            // the value reaches max.
            var t = max > min ? Math.Clamp((value - min) / (max - min), 0, 1) : value >= max ? 1 : 0;
            cell.Bar = minLen + (maxLen - minLen) * t;
            cell.BarColor = color;
            st.Bar = true;
        }
    }
}
