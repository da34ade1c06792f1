/*
 * Moves the relative references in a formula's text by a row and a column delta. Shift scans the
 * formula and copies string literals, quoted sheet names and bracketed names unchanged. It passes
 * each stretch between them to ShiftPlain, which rewrites column ranges, then row ranges, then
 * single cell references through Col and Row. A relative part pushed outside the sheet becomes
 * #REF!; shifting "A1+$B$2" by two rows gives "A3+$B$2".
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Studio.Formats.Natives.Sheets;

/// <summary>Shifts a cell formula by an offset for SpreadsheetML shared formulas; relative references move, absolute ($) parts stay put, ranges shift as a whole, quotes mean text.</summary>
internal static class SharedFormula
{
    /// <summary>
    /// The lookbehind blocks matches inside names or after '.', '$' or ']'; the lookahead rejects
    /// function names such as LOG10( and a following bracket. Only uppercase column letters match.
    /// </summary>
    static readonly Regex CellRef = new(
        @"(?<![A-Za-z0-9_.$\]])(\$?)([A-Z]{1,3})(\$?)([0-9]{1,7})(?![A-Za-z0-9_(\[])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-column ranges such as "A:C"; both ends move by the same column delta.
    /// </summary>
    static readonly Regex ColRange = new(
        @"(?<![A-Za-z0-9_.$\]])(\$?)([A-Z]{1,3}):(\$?)([A-Z]{1,3})(?![A-Za-z0-9_(\[])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole-row ranges such as "1:5"; a following dot also blocks the match.
    /// </summary>
    static readonly Regex RowRange = new(
        @"(?<![A-Za-z0-9_.$\]])(\$?)([0-9]{1,7}):(\$?)([0-9]{1,7})(?![A-Za-z0-9_.(\[])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string Shift(string formula, int dRow, int dCol)
    {
        // A zero shift returns the same string instance.
        if (dRow == 0 && dCol == 0) return formula;
        var sb = new StringBuilder(formula.Length + 8);
        var i = 0;
        while (i < formula.Length)
        {
            var c = formula[i];
            if (c == '"')
            {
                var j = i + 1;
                while (j < formula.Length)
                {
                    if (formula[j] == '"')
                    {
                        // A doubled quote is an escaped quote inside the literal, not its end.
                        if (j + 1 < formula.Length && formula[j + 1] == '"') { j += 2; continue; }
                        break;
                    }
                    j++;
                }
                // An unterminated literal is copied through to the end of the formula.
                j = Math.Min(j, formula.Length - 1);
                sb.Append(formula, i, j - i + 1);
                i = j + 1;
                continue;
            }
            if (c == '\'' || c == '[')
            {
                // Sheet or table name: '...' (quote doubles as ''), [...] (may nest). Their
                // letter-digit sequences are not cell references - copy them verbatim.
                var close = c == '\'' ? '\'' : ']';
                var j = i + 1;
                var depth = 1;
                while (j < formula.Length)
                {
                    // Brackets may nest, so only the matching close bracket ends the name.
                    if (c == '[' && formula[j] == '[') depth++;
                    else if (formula[j] == close)
                    {
                        // Inside a quoted sheet name, '' is an escaped quote.
                        if (c == '\'' && j + 1 < formula.Length && formula[j + 1] == '\'') { j += 2; continue; }
                        if (--depth == 0) break;
                    }
                    j++;
                }
                j = Math.Min(j, formula.Length - 1);
                sb.Append(formula, i, j - i + 1);
                i = j + 1;
                continue;
            }
            var k = i;
            while (k < formula.Length && formula[k] != '"' && formula[k] != '\'' && formula[k] != '[') k++;
            // Plain text between quoted or bracketed parts is the only text that is shifted.
            sb.Append(ShiftPlain(formula[i..k], dRow, dCol));
            i = k;
        }
        return sb.ToString();
    }

    static string ShiftPlain(string s, int dRow, int dCol)
    {
        s = ColRange.Replace(s, m => Col(m.Groups[1].Value, m.Groups[2].Value, dCol) + ":" +
                                     Col(m.Groups[3].Value, m.Groups[4].Value, dCol));
        s = RowRange.Replace(s, m => Row(m.Groups[1].Value, m.Groups[2].Value, dRow) + ":" +
                                     Row(m.Groups[3].Value, m.Groups[4].Value, dRow));
        return CellRef.Replace(s, m =>
        {
            var colPart = Col(m.Groups[1].Value, m.Groups[2].Value, dCol);
            var rowPart = Row(m.Groups[3].Value, m.Groups[4].Value, dRow);
            // If either half falls off the sheet, the whole reference becomes #REF!.
            return colPart == "#REF!" || rowPart == "#REF!" ? "#REF!" : colPart + rowPart;
        });
    }

    static string Col(string dollar, string letters, int d)
    {
        // Absolute parts and a zero delta are returned unchanged.
        if (dollar.Length > 0 || d == 0) return dollar + letters;
        var v = 0;
        // Base-26 with A = 1: "AB" gives 1 × 26 + 2 = 28.
        foreach (var ch in letters) v = v * 26 + (ch - 'A' + 1);
        v += d;
        // Valid columns are 1 to 16384; ColumnName is given a zero-based index.
        return v < 1 || v > 16384 ? "#REF!" : XlsxWorkbookReader.ColumnName(v - 1);
    }

    static string Row(string dollar, string digits, int d)
    {
        if (dollar.Length > 0 || d == 0) return dollar + digits;
        // Parsed as a long so that seven digits plus the delta cannot overflow.
        var v = long.Parse(digits, CultureInfo.InvariantCulture) + d;
        // Valid rows are 1 to 1048576.
        return v is < 1 or > 1048576 ? "#REF!" : v.ToString(CultureInfo.InvariantCulture);
    }
}
