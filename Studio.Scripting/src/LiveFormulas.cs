using System.Text.Json;
using Studio.Core.Storage;
using Studio.Scripting.Library;

namespace Studio.Scripting;

/// <summary>One column that a script computes from other columns.</summary>
/// <param name="Field">The column to fill. It is created if the project has no such column.</param>
/// <param name="Formula">What to put in it (the same language as Filter Records, but every column name is in quotes: "shipping" / 100).</param>
/// <param name="Result">How to store the result.</param>
public sealed record LiveFormula(string Field, string Formula, ResultKind Result = ResultKind.Text);

/// <summary>
/// The per-project store of <i>live formulas</i>: the columns that are recomputed automatically
/// when their inputs change. They live in project metadata and are edited from the right-click
/// menu (Edit Formula Fields) or the File ▸ Manage ▸ Live Formula Fields dialog, and from scripts.
/// </summary>
public static class LiveFormulas
{
    /// <summary>
    /// The key under which the formula list is stored as JSON in project metadata. Changing it
    /// leaves existing projects' formulas unread.
    /// </summary>
    const string MetaKey = "live_formulas";
    static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = false };

    public static IReadOnlyList<LiveFormula> Load(Project project)
    {
        var text = project.GetMeta(MetaKey);
        if (string.IsNullOrWhiteSpace(text))
            return [];
        // Metadata that isn't valid JSON reads as no formulas, and the next Save overwrites it.
        try { return JsonSerializer.Deserialize<List<LiveFormula>>(text, Json) ?? []; }
        catch (JsonException) { return []; }
    }

    public static void Save(Project project, IEnumerable<LiveFormula> formulas)
        => project.SetMeta(MetaKey, JsonSerializer.Serialize(formulas.ToList(), Json));

    /// <summary>Add a formula, or update it if it fills the same field.</summary>
    public static void Set(Project project, LiveFormula formula)
    {
        // The match ignores case, so "Total" replaces "total". The replacement is appended, which
        // moves an edited formula to the end of the stored order.
        var formulas = Load(project).Where(f => !string.Equals(f.Field, formula.Field, StringComparison.OrdinalIgnoreCase)).ToList();
        formulas.Add(formula);
        Save(project, formulas);
    }

    /// <summary>Remove the formula that fills <paramref name="field"/>. False if there wasn't one.</summary>
    public static bool Remove(Project project, string field)
    {
        var formulas = Load(project).ToList();
        var removed = formulas.RemoveAll(f => string.Equals(f.Field, field, StringComparison.OrdinalIgnoreCase)) > 0;
        if (removed)
            Save(project, formulas);
        return removed;
    }

    /// <summary>
    /// A rebuild of what the formulas compute: which columns are new and which cells they fill.
    /// The rebuild does the evaluating, so this works on records that aren't in the view — and it
    /// can run without the project's lock (the worker does), then <see cref="Apply"/> writes the result.
    /// </summary>
    public sealed record Work(
        int Formulas,
        IReadOnlyList<(string Field, Studio.Core.Model.FieldType Type)> NewFields,
        IReadOnlyList<(long Row, string Field, object? Value)> Cells);

    /// <summary>
    /// Recompute the formulas and change nothing. A single formula that won't compute — a misspelt
    /// column, a rule it breaks — is skipped rather than failing the rest.
    /// </summary>
    public static Work Compute(Project project, IReadOnlyCollection<long>? rows = null, CancellationToken cancel = default)
    {
        var formulas = Load(project);
        if (formulas.Count == 0)
            return new Work(0, [], []);

        var context = new ScriptContext(project, "Calculated fields", rows, cancel: cancel);
        var done = 0;
        var filled = new List<string>();
        foreach (var formula in Ordered(formulas))
        {
            cancel.ThrowIfCancellationRequested();
            var calc = new Library.CalculatedField { OnlyCompute = true };
            calc.Settings.Formula = formula.Formula;
            calc.Settings.ResultType = formula.Result;
            calc.Settings.TargetField = formula.Field;
            calc.Settings.KeepUpdated = true;
            // A formula that fails its checks is skipped and not counted in the total.
            if (calc.Check(context).Any())
                continue;
            try
            {
                calc.Run(context);
                // Records the column's name as the project spells it, matched on the trimmed
                // field, so later comparisons use that spelling.
                filled.Add(context.Fields.First(f => string.Equals(f.Name, formula.Field.Trim(), StringComparison.OrdinalIgnoreCase)).Name);
                done++;
            }
            catch (Exception ex) when (ex is ScriptFailedException or FormulaException or ArgumentException
                or InvalidOperationException or FormatException)
            {
                // This formula can't compute here; the others still do.
            }
        }

        // Only the formula columns that were filled, and only on records the rebuild actually opened.
        var newFields = context.NewFields.Select(f => (f.Name, f.Type)).ToList();
        var cells = new List<(long, string, object?)>();
        // New records are left out. Only changes to columns a formula filled are kept, so other
        // edits made in the context are never written.
        foreach (var document in context.Documents.Where(d => d.Changed && !d.IsNew))
            foreach (var (field, value) in document.ChangedValues)
                if (filled.Contains(field, StringComparer.OrdinalIgnoreCase))
                    cells.Add((document.RowId, field, value));
        return new Work(done, newFields, cells);
    }

    /// <summary>Write a <see cref="Compute"/> result into the project.</summary>
    public static void Apply(Project project, Work work)
    {
        // Columns are added before any cells are written, so every cell has its column.
        foreach (var (name, type) in work.NewFields)
            project.Fields.GetOrAdd(name, type);
        if (work.Cells.Count > 0)
            project.Edits.SetDerivedCells(work.Cells);
    }

    /// <summary>
    /// Compute them and write the results back: the new columns, and the cells that changed.
    /// </summary>
    /// <returns>How many formulas computed.</returns>
    public static int Refresh(Project project, IReadOnlyCollection<long>? rows = null, CancellationToken cancel = default)
    {
        var work = Compute(project, rows, cancel);
        Apply(project, work);
        return work.Formulas;
    }

    /// <summary>Some formulas fill a column another one reads. Evaluate them in that order, as far as it goes.</summary>
    static IEnumerable<LiveFormula> Ordered(IReadOnlyList<LiveFormula> formulas)
    {
        // Keys ignore case, so two stored formulas whose fields differ only in case would make
        // ToDictionary throw here.
        var uses = formulas.ToDictionary(
            f => f.Field,
            f =>
            {
                // A formula that won't parse counts as reading nothing, so it is ready at once.
                // Check then skips it in Compute.
                try { return Formula.Parse(f.Formula).Fields.ToHashSet(StringComparer.OrdinalIgnoreCase); }
                catch (FormulaException) { return new HashSet<string>(StringComparer.OrdinalIgnoreCase); }
            },
            StringComparer.OrdinalIgnoreCase);
        var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var left = formulas.ToList();
        while (left.Count > 0)
        {
            // Takes the first formula whose inputs are all computed already, aren't formula
            // columns, or are its own column. If none qualifies, as in a cycle, the first
            // remaining one goes next, so every formula is still yielded exactly once.
            var ready = left.FirstOrDefault(f => uses[f.Field].All(u => done.Contains(u) || !uses.ContainsKey(u) || string.Equals(u, f.Field, StringComparison.OrdinalIgnoreCase))) ?? left[0];
            yield return ready;
            done.Add(ready.Field);
            left.Remove(ready);
        }
    }

    /// <summary>Whether <paramref name="field"/> is one of the input columns of a formula —
    /// the reason not to let it be renamed or deleted.</summary>
    public static bool Uses(IReadOnlyList<LiveFormula> formulas, string field) =>
        formulas.Any(f =>
        {
            try { return Formula.Parse(f.Formula).Fields.Contains(field, StringComparer.OrdinalIgnoreCase); }
            catch (FormulaException) { return false; }
        });
}
