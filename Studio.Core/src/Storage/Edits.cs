using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>What an edit wrote (or, as a dry run, would write): how many documents and how many values.</summary>
public sealed record EditResult(long Documents, long Values)
{
    /// <summary>A dry run's first changes.</summary>
    public IReadOnlyList<EditPreview> Preview { get; init; } = [];

    public string Describe() => $"{Values:N0} value{(Values == 1 ? "" : "s")} in {Documents:N0} document{(Documents == 1 ? "" : "s")}";
}

/// <summary>One value a dry run would change: in which document and field, from what to what.</summary>
public sealed record EditPreview(string DocId, string FieldName, object? Before, object? After);

/// <summary>What a batch update does to each document's value.</summary>
public enum BatchAction
{
    /// <summary>Puts the value in.</summary>
    Set,
    /// <summary>Adds the text after what's there (with the separator between).</summary>
    Append,
    /// <summary>Adds the text before what's there.</summary>
    Prepend,
    /// <summary>Adds the choices (';' between several).</summary>
    AppendChoice,
    /// <summary>Takes the choices away.</summary>
    RemoveChoice,
    /// <summary>Gives the choice <see cref="BatchUpdate.RenameTo"/> as its name.</summary>
    RenameChoice,
    /// <summary>Takes each document's value of <see cref="BatchUpdate.SourceField"/>.</summary>
    CopyField,
    /// <summary>Makes it blank.</summary>
    Clear,
    /// <summary>Replaces the text wherever it appears with <see cref="BatchUpdate.RenameTo"/>.</summary>
    FindReplace,
}

/// <summary>One value put into one field of many documents.</summary>
public sealed class BatchUpdate
{
    public string FieldName { get; set; } = "";
    public BatchAction Action { get; set; }
    public object? Value { get; set; }
    /// <summary>The field <see cref="BatchAction.CopyField"/> copies from.</summary>
    public string? SourceField { get; set; }
    /// <summary>What goes between old and added text.</summary>
    public string Separator { get; set; } = " ";
    /// <summary>The new name (RenameChoice) or the replacement (FindReplace).</summary>
    public string? RenameTo { get; set; }
}

/// <summary>Edits to field values across many documents.</summary>
public sealed partial class EditStore
{
    private readonly Project _project;

    internal EditStore(Project project) => _project = project;

    /// <summary>
    /// Puts one value in a field of the given rows, <paramref name="chunkSize"/> rows a transaction, and records
    /// it in the history. Without <paramref name="targetMatches"/> it is a dry run: nothing is written, and the
    /// result counts every change and shows the first <paramref name="chunkSize"/>.
    /// </summary>
    public EditResult Apply(BatchUpdate update, IReadOnlyCollection<long> rowIds, bool targetMatches = true, int chunkSize = 500, string? description = null)
    {
        var field = _project.Fields.Get(update.FieldName);
        var source = update.Action == BatchAction.CopyField ? _project.Fields.Get(update.SourceField ?? "") : null;
        var rows = rowIds.ToList();
        long documents = 0;
        var preview = new List<EditPreview>();
        foreach (var chunk in rows.Chunk(Math.Max(1, chunkSize)))
        {
            using var transaction = _project.Begin();
            foreach (var row in chunk)
            {
                if (_project.Scalar("SELECT 1 FROM documents WHERE id = $r", ("$r", row)) is null) continue;
                var held = Held(row, field);
                var value = update.Action == BatchAction.CopyField ? Held(row, source!) : NewValue(update, field, held);
                if (Equals(ValueCodec.Encode(field.Type, held), ValueCodec.Encode(field.Type, value))) continue;
                documents++;
                if (!targetMatches)
                {
                    if (preview.Count < chunkSize) preview.Add(new EditPreview(DocIdOf(row), field.Name, held, value));
                    continue;
                }
                DocumentWriter.StoreValue(_project, row, field, value);
            }
            transaction.Commit();
        }
        if (!targetMatches) return new EditResult(documents, documents) { Preview = preview };
        Done(_project.History.Add(description ?? $"Changed {field.Name}", $"{documents:N0} documents"), rows, [field.Name]);
        return new EditResult(documents, documents);
    }

    /// <summary>
    /// Writes single cells (row, field, value) in one transaction; a field the project lacks is added. With a
    /// <paramref name="preview"/> count it is a dry run: nothing is written, and the result counts the values that
    /// would change and shows the first ones.
    /// </summary>
    public EditResult SetCells(IReadOnlyList<(long Row, string Field, object? Value)> cells, string? action = null, bool derived = false, int preview = 0)
    {
        if (preview > 0) return Preview(cells, preview);
        var rows = new HashSet<long>();
        long values = 0, step = 0;
        using (var transaction = _project.Begin())
        {
            foreach (var (row, name, value) in cells)
            {
                var field = _project.Fields.Find(name) ?? _project.Fields.Add(name, DocumentWriter.TypeOf(value));
                if (!Store(row, field, value)) continue;
                rows.Add(row);
                values++;
            }
            if (values > 0) step = _project.History.Add(action ?? "Changed values", new EditResult(rows.Count, values).Describe());
            transaction.Commit();
        }
        // Values a formula worked out are a change of their own, but not the review's edit to undo.
        if (step > 0 && !derived) Done(step, rows, cells.Select(c => c.Field).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
        return new EditResult(rows.Count, values);
    }

    private EditResult Preview(IReadOnlyList<(long Row, string Field, object? Value)> cells, int limit)
    {
        var rows = new HashSet<long>();
        var shown = new List<EditPreview>();
        long values = 0;
        foreach (var (row, name, value) in cells)
        {
            if (_project.Scalar("SELECT 1 FROM documents WHERE id = $r", ("$r", row)) is null) continue;
            var field = _project.Fields.Find(name);
            var held = field is null ? null : Held(row, field);
            var type = field?.Type ?? DocumentWriter.TypeOf(value);
            if (Equals(ValueCodec.Encode(type, held), ValueCodec.Encode(type, value))) continue;
            values++;
            rows.Add(row);
            if (shown.Count < limit) shown.Add(new EditPreview(DocIdOf(row), field?.Name ?? name, held, value));
        }
        return new EditResult(rows.Count, values) { Preview = shown };
    }

    private string DocIdOf(long row) => (string?)_project.Scalar("SELECT doc_id FROM documents WHERE id = $r", ("$r", row)) ?? "";

    /// <summary>Writes values that formulas worked out from other values.</summary>
    public EditResult SetDerivedCells(IReadOnlyList<(long Row, string Field, object? Value)> cells) => SetCells(cells, derived: true);

    private object? Held(long row, Field field) => ValueCodec.Decode(field.Type,
        _project.Scalar("SELECT value FROM document_values WHERE document_id = $d AND field_id = $f", ("$d", row), ("$f", field.Id)));

    /// <summary>The value a batch update leaves in place of <paramref name="held"/>.</summary>
    private static object? NewValue(BatchUpdate update, Field field, object? held)
    {
        var text = ValueCodec.Text(update.Value);
        var listed = text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var values = held is string[] many ? many : held is null ? [] : [ValueCodec.Text(held)];
        bool Named(string v) => listed.Contains(v, StringComparer.OrdinalIgnoreCase);
        object? Choices(IEnumerable<string> kept) =>
            field.Type == FieldType.MultiValue ? kept.Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : kept.LastOrDefault();
        var old = ValueCodec.Text(held);
        return update.Action switch
        {
            BatchAction.Set => update.Value,
            BatchAction.Clear => null,
            BatchAction.Append => old.Length == 0 ? text : old + update.Separator + text,
            BatchAction.Prepend => old.Length == 0 ? text : text + update.Separator + old,
            BatchAction.AppendChoice => Choices(field.Type == FieldType.MultiValue ? values.Concat(listed) : listed),
            BatchAction.RemoveChoice => Choices(values.Where(v => !Named(v))),
            BatchAction.RenameChoice => Choices(values.Select(v => v.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase) ? update.RenameTo ?? v : v)),
            BatchAction.FindReplace when text.Length > 0 => held is string[]
                ? Choices(values.Select(v => v.Replace(text, update.RenameTo ?? "", StringComparison.OrdinalIgnoreCase)))
                : held is null ? null : old.Replace(text, update.RenameTo ?? "", StringComparison.OrdinalIgnoreCase),
            _ => held,
        };
    }

    /// <summary>Sets one value of one row; false when the row isn't in the project or already held it.</summary>
    private bool Store(long row, Field field, object? value)
    {
        if (_project.Scalar("SELECT 1 FROM documents WHERE id = $r", ("$r", row)) is null) return false;
        return DocumentWriter.StoreValue(_project, row, field, value);
    }
}

/// <summary>
/// Groups the changes that belong to one action, such as a script run: the changes made while a group is
/// open become one step of the change history, under the group's label, when the outermost group closes.
/// </summary>
public sealed partial class Journal
{
    private readonly Project _project;
    private readonly Stack<string> _open = new();

    internal Journal(Project project) => _project = project;

    /// <summary>The action the changes now being made belong to, if one is open.</summary>
    public string? Current => _open.Count > 0 ? _open.Peek() : null;

    public IDisposable Group(string label)
    {
        _open.Push(label);
        return new Closer(this);
    }

    private sealed class Closer(Journal journal) : IDisposable
    {
        private bool _closed;

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            if (journal._open.Count == 0) return;
            var label = journal._open.Pop();
            if (journal._open.Count == 0) journal.CloseGroup(label);
        }
    }
}
