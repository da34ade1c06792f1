/*
 * Exercises the workspace lock's hand-over exchange and its read-only mark on a workspace file in
 * a temp folder. One test plays both windows: it holds the lock, posts requests with Ask, answers
 * them through the held lock and reads the replies. The other marks a workspace read-only, checks
 * that writes are refused, then clears the mark and reopens it writable.
 */
using Studio.Core.Storage;

namespace Studio.Tests;

/// <summary>Handing a workspace over between two windows (the lock's requests and replies), and the read-only mark.</summary>
public sealed class HandOverTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "handover-tests-" + Guid.NewGuid().ToString("N"));

    public HandOverTests() => Directory.CreateDirectory(_folder);

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public void AHandedOverWorkspaceIsTakenAndARefusalKeepsIt()
    {
        var path = Path.Combine(_folder, "case.begwb");
        Project.Create(path).Dispose();
        // The null-forgiving operator expects the first acquire on a new workspace to succeed.
        var held = WorkspaceLock.TryAcquire(path, out _)!;
        Assert.Same(held, WorkspaceLock.HeldFor(path));

        var first = WorkspaceLock.Ask(path);
        // Before the holder answers, a request has no reply yet.
        Assert.Null(WorkspaceLock.ReadReply(path, first));
        held.Answer(first, handOver: false);
        Assert.False(WorkspaceLock.ReadReply(path, first)!.HandedOver);
        // A refusal leaves the same lock instance held for the path.
        Assert.Same(held, WorkspaceLock.HeldFor(path));
        // Withdrawing the request removes its reply as well.
        WorkspaceLock.Withdraw(path, first);
        Assert.Null(WorkspaceLock.ReadReply(path, first));

        var second = WorkspaceLock.Ask(path);
        held.Answer(second, handOver: true);
        Assert.True(WorkspaceLock.ReadReply(path, second)!.HandedOver);
        // Once handed over, nothing is registered as holding the path, so the asking side can take
        // it within the two seconds allowed.
        Assert.Null(WorkspaceLock.HeldFor(path));
        // Wrapping the new lock in Taken releases it when the test ends, even if the NotNull
        // assert fails.
        using var taken = new Taken(WorkspaceLock.AcquireAfterHandOver(path, TimeSpan.FromSeconds(2)));
        Assert.NotNull(taken.Lock);
    }

    [Fact]
    public void AWorkspaceMarkedReadOnlyOpensReadOnlyAndRefusesWrites()
    {
        var path = Path.Combine(_folder, "look.begwb");
        Project.Create(path).Dispose();
        WorkspaceLock.MarkReadOnly(path);
        // The finally clears the mark even when an assert fails, so the reopen afterwards and the
        // folder cleanup are not left facing a read-only workspace.
        try
        {
            using var project = Project.Open(path);
            Assert.True(project.IsReadOnly);
            Assert.Equal(Path.GetFileNameWithoutExtension(path), project.Name);
            // The refusal's exception type is not pinned; IsReadOnlyError must recognise it as a
            // read-only refusal.
            var refused = Assert.ThrowsAny<Exception>(() => project.SetMeta("name", "Changed"));
            Assert.True(WorkspaceLock.IsReadOnlyError(refused));
        }
        finally { WorkspaceLock.ClearReadOnly(path); }
        using var again = Project.Open(path);
        Assert.False(again.IsReadOnly);
    }

    /// <summary>
    /// Taken accepts a null lock, in which case Dispose does nothing.
    /// </summary>
    private sealed class Taken(WorkspaceLock? taken) : IDisposable
    {
        public WorkspaceLock? Lock { get; } = taken;
        public void Dispose() => Lock?.Release();
    }
}
