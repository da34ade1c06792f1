namespace Studio.Scripting;

using Studio.Core.Chat;
using Studio.Core.Model;
using Studio.Core.Reporting;
using Studio.Core.Storage;

/// <summary>
/// Everything an automation script can touch: the project's documents and fields, its report,
/// progress and cancellation, and an output folder. It is the script's <c>ctx</c>. Methods throw
/// ordinary .NET exceptions on misuse.
/// </summary>
public sealed class ScriptContext
{
    private readonly IProgress<ScriptProgress>? _progress;

    internal ScriptContext(Project project, string scriptName,
        IReadOnlyCollection<long>? scope, IProgress<ScriptProgress>? progress = null, CancellationToken cancel = default,
        string? outputFolder = null)
    {
        Project = project;
        ScriptName = scriptName;
        _progress = progress;
        Cancel = cancel;
        foreach (var field in project.Fields.All)
        {
            _fields[field.Name] = new ScriptField(field.Name, field.Type, IsNew: false);
        }

        // A null scope means the whole project; duplicate row IDs in the scope collapse in the
        // set.
        var scoped = scope is null ? null : new HashSet<long>(scope);
        var scoping = new List<ScriptDocument>();
        // Statuses and child links are loaded up front because the wrappers read them;
        // cancellation is checked per document since large projects take a while to wrap.
        foreach (var document in project.Documents.All(DocumentParts.Statuses | DocumentParts.ChildLinks))
        {
            cancel.ThrowIfCancellationRequested();
            // Index is the position in _all and is what Kids uses to keep children in document
            // order.
            var wrapped = new ScriptDocument(this, document, isNew: false) { Index = _all.Count };
            _all.Add(wrapped);
            _byDocId[wrapped.DocId] = wrapped;
            if (scoped is null || scoped.Contains(document.RowId))
            {
                scoping.Add(wrapped);
            }
        }

        Documents = scoping;
        // Progress total starts at the scoped count, so a script stepping once per document needs
        // no SetTotal call.
        _total = scoping.Count;
        Report = new ScriptReport(scriptName)
        {
            Branding = WorkspaceBranding.Resolve(project),
            Context = ReportContext.For(scriptName, project),
        };
        // Safe replaces characters not allowed in file names with '_', so a script name like "a/b"
        // becomes folder "a_b".
        OutputFolder = outputFolder ?? Path.Combine(
            Path.GetDirectoryName(project.FilePath) ?? Environment.CurrentDirectory,
            "Script output", Safe(scriptName));
    }

    /// <summary>The project being worked on.</summary>
    public Project Project { get; }

    /// <summary>Name of the running script, for messages and so its reports say who built them.</summary>
    public string ScriptName { get; }

    // ---------------------------------------------------------------- conversation

    /// <summary>The conversation <paramref name="document"/> belongs to, with its events, or
    /// <c>null</c> when it isn't part of one.</summary>
    public (ChatConversation Conversation, IReadOnlyList<ChatEvent> Events)? ChatOf(ScriptDocument document)
    {
        var conversationId = Project.Chat.ConversationOf(document.DocId);
        if (conversationId is null)
        {
            return null;
        }

        // The ID lookup can name a conversation that the list no longer has; that case also
        // returns null.
        var conversation = Project.Chat.Conversations().FirstOrDefault(c => c.Id == conversationId);
        return conversation is null ? null : (conversation, Project.Chat.EventsOf(conversationId));
    }

    private Dictionary<string, ChatParticipant>? _chatPeople;

    /// <summary>The project's people — everyone seen in a message — keyed by PersonID, so a
    /// script resolves a conversation's participants without a query apiece.</summary>
    public IReadOnlyDictionary<string, ChatParticipant> ChatPeople =>
        _chatPeople ??= Project.Chat.People().ToDictionary(p => p.Id);

    /// <summary>The documents the script works on: every document, or just the rows the script
    /// was started with.</summary>
    public IReadOnlyList<ScriptDocument> Documents { get; }

    /// <summary>Every document in the project, whatever the script's scope.</summary>
    public IReadOnlyList<ScriptDocument> AllDocuments => _all;

    /// <summary>Whether the script was scoped to fewer documents than the project holds.</summary>
    public bool IsPartial => Documents.Count != _all.Count;

    /// <summary>The structured report the script builds.</summary>
    public ScriptReport Report { get; }

    /// <summary>Lines the script said about what it found (<see cref="Note(string)"/>).</summary>
    public IReadOnlyList<ScriptMessage> Messages => _messages;

    /// <summary>The run's cancellation. Long loops over documents should call
    /// <see cref="ThrowIfCancelled"/> (or pass this to the async APIs) so "Stop" works promptly.</summary>
    public CancellationToken Cancel { get; }

    /// <summary>Whether the script wrote any file. Files a script writes can't be taken back, so
    /// once this is set the cancellation checkpoints no longer stop the run.</summary>
    public bool FilesChanged { get; private set; }

    /// <summary>Records that the script wrote a file.</summary>
    public void MarkFilesChanged() => FilesChanged = true;

    /// <summary>A folder the script may write to: <c>Script output</c> beside the project, or
    /// whatever the host chose for this run.</summary>
    public string OutputFolder { get; }

    /// <summary>The folder the project file is in.</summary>
    public string ProjectFolder => Path.GetDirectoryName(Project.FilePath) ?? Environment.CurrentDirectory;

    /// <summary>Creates the output folder if it isn't there, and returns it.</summary>
    public string EnsureOutputFolder()
    {
        Directory.CreateDirectory(OutputFolder);
        return OutputFolder;
    }

    // ---------------------------------------------------------------- lookup

    /// <summary>The document with that DocID, or <c>null</c>. Reflects the script's own edits.</summary>
    public ScriptDocument? Find(string docId) =>
        _byDocId.TryGetValue(docId.Trim(), out var document) && !document.IsRemoved ? document : null;

    // ---------------------------------------------------------------- fields

    /// <summary>Every field the project has, plus any the script added.</summary>
    public IReadOnlyList<ScriptField> Fields => [.. _fields.Values];

    /// <summary>Whether a field with that name exists (the script's, too).</summary>
    public bool HasField(string name) => _fields.ContainsKey(name.Trim());

    /// <summary>The declared type of a field.</summary>
    /// <exception cref="ArgumentException">No such field.</exception>
    public FieldType FieldType(string name) => RequireField(name).Type;

    internal ScriptField RequireField(string name) =>
        _fields.TryGetValue(name.Trim(), out var field)
            ? field
            : throw new ArgumentException($"There's no field called {name} in this project.");

    /// <summary>
    /// Gives the project a field, or returns the one it has when that is of the same type, or is a
    /// text field; for an existing field of another kind the name is taken, so that's an error.
    /// </summary>
    /// <exception cref="ArgumentException">The name is taken by a field of another type, or is a built-in column.</exception>
    public string AddField(string name, FieldType type)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        name = name.Trim();
        if (_fields.TryGetValue(name, out var existing))
        {
            // Any two text types count as compatible, so asking for a text field where another
            // text kind exists returns the existing name.
            if (existing.Type == type || (existing.Type.IsText() && type.IsText()))
            {
                return existing.Name;
            }

            // An existing text field is kept as it is, under the name the user knows.
            if (existing.Type.IsText())
            {
                return existing.Name;
            }

            throw new ArgumentException(
                $"{name} already exists as a {existing.Type.DisplayName()} field, so it can't hold {type.DisplayName()} values.");
        }

        if (FieldStore.ReservedNames.Contains(name))
        {
            throw new ArgumentException($"{name} is a built-in column name; pick another name.");
        }

        _fields[name] = new ScriptField(name, type, IsNew: true);
        // Adding a field the script just removed puts it back.
        _removedFields.RemoveAll(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
        return name;
    }

    /// <summary>
    /// Removes a field from the project and from every document. The name is available again
    /// afterwards.
    /// </summary>
    /// <exception cref="ArgumentException">No such field.</exception>
    public void RemoveField(string name)
    {
        var field = RequireField(name);
        _fields.Remove(field.Name);
        // A field the script added itself never reached the project, so removing it needs no
        // record.
        if (!field.IsNew)
        {
            _removedFields.Add(field.Name);
        }

        foreach (var document in _all)
        {
            document.DropField(field.Name);
        }
    }

    // ---------------------------------------------------------------- edits the editor reflects

    internal IEnumerable<ScriptField> NewFields => _fields.Values.Where(f => f.IsNew);
    internal IReadOnlyList<string> RemovedFields => _removedFields;
    internal IReadOnlyList<ScriptDocument> Added => _added;

    /// <summary>Adds a document the project doesn't have yet.</summary>
    /// <exception cref="ArgumentException">A document with that ID already exists.</exception>
    public ScriptDocument AddDocument(string docId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(docId);
        docId = docId.Trim();
        // Find skips removed documents, so a DocID released by Remove can be reused here.
        if (Find(docId) is not null)
        {
            throw new ArgumentException($"Document {docId} is already in the project.");
        }

        // Index continues from _all, so new documents sort after every existing one among a
        // parent's children.
        var document = new ScriptDocument(this, new Document(docId), isNew: true) { Index = _all.Count };
        _all.Add(document);
        _added.Add(document);
        _byDocId[docId] = document;
        return document;
    }

    /// <summary>Takes a document out of the project entirely and releases its DocID. Its children
    /// stay, without a parent.</summary>
    public void Remove(ScriptDocument document)
    {
        if (document.IsRemoved)
        {
            return;
        }

        // Iterates a snapshot array, so clearing each child's parent (which unlinks it) doesn't
        // disturb the loop.
        foreach (var child in document.Children)
        {
            child.ParentDocId = null;
        }

        // While the child index hasn't been built there is nothing to keep current; the first
        // ChildrenOf call builds it from documents not yet removed.
        if (_children is not null)
        {
            var parentId = document.ParentDocId;
            if (parentId is not null)
            {
                Unlink(parentId, document);
            }
        }

        // Marked rather than deleted from _all, so the Index values of other documents stay valid
        // for ordering.
        document.IsRemoved = true;
        _byDocId.Remove(document.DocId);
    }

    /// <summary>A document's DocID changed. Its children are pointing at the old name and have to
    /// follow.</summary>
    internal void Rekey(ScriptDocument document, string oldId, string newId)
    {
        // A removed document still keyed under newId doesn't block the rename; its entry is simply
        // overwritten.
        if (_byDocId.TryGetValue(newId, out var other) && other != document && !other.IsRemoved)
        {
            throw new ArgumentException($"Can't change {oldId} to {newId}: another document already has that DocID.");
        }

        // Taken before the keys change, since ChildrenOf looks the parent up by its current DocId.
        IReadOnlyList<ScriptDocument> children = ChildrenOf(document);

        _byDocId.Remove(oldId);
        _byDocId[newId] = document;
        foreach (var child in children)
        {
            // Quiet set: the index entry is moved as a whole below, so going through ParentChanged
            // per child would unlink and relink each one needlessly.
            child.SetParentQuietly(newId);
        }

        // Children that pointed at newId before it existed (or at oldId under another case) are
        // keyed by name, not by document. Moving oldId's entry to newId keeps the lookup aligned
        // with the renamed parent; a case-only change needs no move because the dictionary ignores
        // case.
        if (_children is not null && !string.Equals(oldId, newId, StringComparison.OrdinalIgnoreCase)
            && _children.Remove(oldId, out var squatter))
        {
            if (_children.TryGetValue(newId, out var kids))
            {
                foreach (var claimed in squatter.Items)
                {
                    kids.Add(claimed);
                }
            }
            else
            {
                _children[newId] = squatter;
            }
        }
    }

    /// <summary>
    /// A document's <see cref="ScriptDocument.ParentDocId"/> changed: it moves from its old
    /// parent's children to its new parent's.
    /// </summary>
    internal void ParentChanged(ScriptDocument document, string? oldParent, string? newParent)
    {
        // Without an index there is nothing to update; removed documents are already out of it.
        if (_children is null || document.IsRemoved)
        {
            return;
        }

        if (oldParent is not null)
        {
            Unlink(oldParent, document);
        }

        if (newParent is not null)
        {
            Link(newParent, document);
        }
    }

    /// <summary>The direct children of a document, in document order. Built in one pass over
    /// the project the first time anything asks, then kept current by every edit through the context,
    /// so a script that walks the tree costs a lookup per node, not a scan of every document in the
    /// project per node.</summary>
    internal IReadOnlyList<ScriptDocument> ChildrenOf(ScriptDocument parent)
    {
        if (parent.IsRemoved)
        {
            return [];
        }

        if (_children is null)
        {
            // Keyed case-insensitively, matching _byDocId, so a ParentDocId differing only in case
            // still finds its parent.
            _children = new Dictionary<string, Kids>(StringComparer.OrdinalIgnoreCase);
            foreach (var document in _all)
            {
                if (!document.IsRemoved && document.ParentDocId is { } parentId)
                {
                    Link(parentId, document);
                }
            }
        }

        // Keyed by the parent's current DocId, so a parent whose ID was changed finds the children
        // moved there by Rekey.
        return _children.TryGetValue(parent.DocId, out var kids) ? kids.Snapshot : [];
    }

    private void Link(string parentId, ScriptDocument child)
    {
        if (!_children!.TryGetValue(parentId, out var kids))
        {
            _children[parentId] = kids = new Kids();
        }

        kids.Add(child);
    }

    private void Unlink(string parentId, ScriptDocument child)
    {
        if (!_children!.TryGetValue(parentId, out var kids))
        {
            return;
        }

        kids.Remove(child);
        // Empty entries are dropped so the dictionary holds only parents that actually have
        // children.
        if (kids.Items.Count == 0)
        {
            _children.Remove(parentId);
        }
    }

    // ---------------------------------------------------------------- progress & cancellation

    /// <summary>Declares how many rows there will be, so the host can show a bar.</summary>
    public void SetTotal(long total)
    {
        _total = Math.Max(0, total);
        Publish(status: null, force: true);
    }

    /// <summary>Marks one more row done. Call it once per document from a <c>foreach</c> and the
    /// host shows progress for free. Also a cancellation checkpoint: throws if "Stop" was used.</summary>
    public void Step(string? status = null)
    {
        ThrowIfCancelled();
        _done++;
        Publish(status, force: false);
    }

    /// <summary>What the run is doing right now, for a line under the bar.</summary>
    public void Status(string status) => Publish(status, force: true);

    /// <summary>A cancellation checkpoint, for long steps <see cref="Step"/> isn't tied to. Once the
    /// script has written a file it no longer stops the run.</summary>
    public void ThrowIfCancelled()
    {
        // After a file has been written, stopping would leave partial output, so cancellation is
        // ignored from then on.
        if (!FilesChanged)
        {
            Cancel.ThrowIfCancellationRequested();
        }
    }

    // ---------------------------------------------------------------- output

    /// <summary>Says something about what the script found — attached to a document, or to the
    /// whole run with <paramref name="document"/> left out.</summary>
    public void Note(ScriptDocument? document, string text) => _messages.Add(new ScriptMessage(document?.DocId, text));

    /// <summary>Says something about the run as a whole.</summary>
    public void Note(string text) => _messages.Add(new ScriptMessage(null, text));

    private readonly List<ScriptMessage> _messages = [];

    private void Publish(string? status, bool force)
    {
        if (_progress is null)
        {
            return;
        }

        // A script can call Step on every row of a large project; reporting all of them floods
        // the UI thread for no benefit.
        var now = DateTime.UtcNow;
        // Throttles to one report per 100 ms, but the final step (_done reaching _total) always
        // goes out so the bar ends full. Forced calls from SetTotal and Status bypass this.
        if (!force && (now - _lastReport).TotalMilliseconds < 100 && _done < _total)
        {
            return;
        }

        _lastReport = now;
        _progress.Report(new ScriptProgress(_done, _total, status));
    }

    private static string Safe(string name) =>
        new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();

    private readonly Dictionary<string, ScriptDocument> _byDocId = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ScriptDocument> _all = [];
    private readonly List<ScriptDocument> _added = [];
    private readonly Dictionary<string, ScriptField> _fields = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _removedFields = [];
    private Dictionary<string, Kids>? _children;
    private long _done;
    private long _total;
    private DateTime _lastReport;

    /// <summary>One document's children, kept in document order by their index.</summary>
    private sealed class Kids
    {
        public List<ScriptDocument> Items { get; } = [];

        private ScriptDocument[]? _snapshot;
        public ScriptDocument[] Snapshot => _snapshot ??= [.. Items];

        public void Add(ScriptDocument d)
        {
            // Documents are linked in ascending index during the first build and when appended, so
            // the common case is a plain append with no search.
            if (Items.Count == 0 || Items[^1].Index < d.Index)
            {
                Items.Add(d);
                // Any change drops the cached array; Snapshot rebuilds it on next read, so callers
                // holding an earlier array keep a stable copy.
                _snapshot = null;
                return;
            }

            var at = Position(d.Index);
            // A child already present is not added twice, so linking the same document again is
            // harmless.
            if (at >= 0)
            {
                return;
            }

            // ~at recovers the insertion point that keeps Items ordered by Index.
            Items.Insert(~at, d);
            _snapshot = null;
        }

        public void Remove(ScriptDocument d)
        {
            var at = Position(d.Index);
            if (at < 0)
            {
                return;
            }

            Items.RemoveAt(at);
            _snapshot = null;
        }

        /// <summary>
        /// Binary search over Items, which is sorted by Index. It returns the slot when found,
        /// otherwise the bitwise complement of the insertion point, so the result is always
        /// negative when missing: with indexes 2, 5, 9, looking for 7 gives low = 2, returned as ~2
        /// = -3.
        /// </summary>
        private int Position(int index)
        {
            int low = 0, high = Items.Count - 1;
            while (low <= high)
            {
                // Unsigned shift keeps the midpoint correct even if low + high overflowed int.
                int mid = (low + high) >>> 1;
                int cmp = Items[mid].Index.CompareTo(index);
                if (cmp == 0)
                {
                    return mid;
                }

                if (cmp < 0)
                {
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }

            return ~low;
        }
    }
}
