namespace Studio.Core.Storage;

/// <summary>The edit an undo would take back (or took back): when it was made, what it was, how many values it changed.</summary>
public sealed record UndoInfo(DateTime At, string Description, long Values)
{
    /// <summary>The history entry of the edit.</summary>
    public long Step { get; init; }
}

public sealed partial class EditStore
{
    /// <summary>Raised after an edit (or its undo) with the rows and the fields it changed.</summary>
    public event Action<IReadOnlyCollection<long>, IReadOnlyCollection<string>>? Changed;

    /// <summary>The edit kept as history entry <paramref name="step"/> is the review's own, for <see cref="Undo"/>.</summary>
    private void Done(long step, IReadOnlyCollection<long> rows, IReadOnlyCollection<string> fields)
    {
        _project.Execute("INSERT OR REPLACE INTO change_steps (id, kind) VALUES ($s, 'edit')", ("$s", step));
        Changed?.Invoke(rows, fields);
    }

    /// <summary>The newest edit not yet undone, when it can be undone on its own; else null.</summary>
    public UndoInfo? LastUndoable()
    {
        if (_project.Scalar("""
                SELECT MAX(s.id) FROM change_steps s WHERE s.kind = 'edit' AND s.undone_by IS NULL
                AND EXISTS (SELECT 1 FROM change_lines c WHERE c.step = s.id)
                """) is not long id) return null;
        var step = _project.Journal.Step(id);
        if (!step.CanGoBack || _project.Journal.WhyNotAlone(id) is not null) return null;
        return new UndoInfo(step.At, step.Action, step.Records) { Step = id };
    }

    /// <summary>Undoes the newest edit (see <see cref="LastUndoable"/>); null when there's none.</summary>
    public UndoInfo? Undo()
    {
        if (LastUndoable() is not { } last) return null;
        var rows = new HashSet<long>();
        var fieldIds = new HashSet<long>();
        using (var command = _project.Command("SELECT document_id, field_id FROM change_lines WHERE step = $s", ("$s", last.Step)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                rows.Add(reader.GetInt64(0));
                if (!reader.IsDBNull(1)) fieldIds.Add(reader.GetInt64(1));
            }
        _project.Journal.UndoAlone(last.Step);
        Changed?.Invoke(rows, _project.Fields.All.Where(f => fieldIds.Contains(f.Id)).Select(f => f.Name).ToList());
        return last;
    }

    /// <summary>Puts one value in one document's field (the field must exist), as an edit of its own.</summary>
    public void SetCell(long row, string fieldName, object? value)
    {
        var field = _project.Fields.Get(fieldName);
        long step;
        using (var transaction = _project.Begin())
        {
            if (!Store(row, field, value)) return;
            step = _project.History.Add($"Changed {field.Name}", DocIdOf(row));
            transaction.Commit();
        }
        Done(step, [row], [field.Name]);
    }
}
