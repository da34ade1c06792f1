namespace Studio.Core.Storage;

public sealed partial class Project
{
    /// <summary>Opened read-only (the workspace was marked so by <see cref="WorkspaceLock.MarkReadOnly"/>):
    /// reads work, and any write fails with the error <see cref="WorkspaceLock.IsReadOnlyError"/> knows.</summary>
    public bool IsReadOnly { get; private set; }

    private void ApplyReadOnlyMark()
    {
        if (!WorkspaceLock.IsMarkedReadOnly(FilePath)) return;
        using var command = Command("PRAGMA query_only = ON");
        command.ExecuteNonQuery();
        IsReadOnly = true;
    }
}
