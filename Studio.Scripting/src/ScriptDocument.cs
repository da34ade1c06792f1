using System.Globalization;
using Studio.Core.Model;
using Studio.Formats;

namespace Studio.Scripting;

/// <summary>
/// A document in the set a script is working on.
///
/// <para>Read and edit its fields through <see cref="Get"/> and <see cref="Set"/>, or the
/// indexer: `d["Custodian"]`. A value that won't fit the field's type is an error, so a bad
/// value isn't kept.</para>
///
/// <para>The pages and text files are copies taken when the document was handed to the script;
/// what changed is compared against the originals.</para>
/// </summary>
public sealed class ScriptDocument
{
    private readonly ScriptContext _context;
    private readonly Dictionary<string, object?> _values;
    private readonly IReadOnlyList<Page> _originalPages;
    private readonly IReadOnlyList<string> _originalText;
    private readonly string? _originalNative;
    private readonly string? _originalParent;
    private string _docId;
    private string? _native;
    private string? _parent;
    private readonly HashSet<string> _changedValues =
        new(StringComparer.OrdinalIgnoreCase);

    internal ScriptDocument(ScriptContext context, Document document, bool isNew)
    {
        _context = context;
        Source = document;
        OriginalDocId = document.DocId;
        _docId = document.DocId;
        // The copy is case-insensitive like the field names, so "custodian" and "Custodian" are
        // one field, and edits never touch document.Values.
        _values = new Dictionary<string, object?>(document.Values, StringComparer.OrdinalIgnoreCase);
        Pages = document.Pages.ToList();
        // A new document starts with no original pages, so PagesChanged is true as soon as it has
        // any; the same holds for text files and the native file.
        _originalPages = isNew ? [] : [.. document.Pages];
        TextFiles = document.TextFiles.Select(f => f.Path).ToList();
        _originalText = isNew ? [] : [.. TextFiles];
        _native = _originalNative = document.Native?.Path;
        if (isNew) _originalNative = null;
        _parent = _originalParent = document.ParentDocId;
        IsNew = isNew;
    }

    internal Document Source { get; }

    internal int Index { get; init; }

    /// <summary>The Doc Id the document had when it was handed to the script.</summary>
    public string OriginalDocId { get; }

    /// <summary>
    /// The Doc Id the document goes in the database under. Changing it is a rename.
    /// </summary>
    public string DocId
    {
        get => _docId;
        set
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value);
            var id = value.Trim();
            // Ids are compared ordinally, so changing only the case is still a rename.
            if (id == _docId) return;
            // The context is told before _docId moves, so it can still find the document under its
            // old key; if Rekey throws, the Doc Id stays as it was.
            _context.Rekey(this, _docId, id);
            _docId = id;
        }
    }

    /// <summary>When the document was brought in. This is the order the set is in, and it can't be changed.</summary>
    public long LoadOrder => Source.LoadOrder;

    /// <summary>The row in Studio's database.</summary>
    public long RowId => Source.RowId;

    /// <summary>True for a document the script added to the set.</summary>
    public bool IsNew { get; }

    /// <summary>True once the script has removed the document from the set.</summary>
    public bool IsRemoved { get; internal set; }

    #region Fields

    /// <summary>A field's value, the same as <see cref="Get"/>, by its name.</summary>
    public object? this[string field]
    {
        get => Get(field);
        set => Set(field, value);
    }

    /// <summary>The field's value, or null when it's empty.</summary>
    public object? Get(string field)
    {
        _context.RequireField(field);
        return _values.GetValueOrDefault(field);
    }

    /// <summary>The field's value as text, the way <see cref="Format"/> writes it. "" when the
    /// field is empty, never null.</summary>
    public string Text(string field) => Format(Get(field));

    /// <summary>The value as a list of names. A list is returned as it is, a text value is split
    /// on <paramref name="separator"/>, and any other value is one name.</summary>
    public IReadOnlyList<string> Values(string field, string separator = ";")
    {
        var value = Get(field);
        return value switch
        {
            null => [],
            string[] array => array,
            string text => text.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            _ => [Format(value)],
        };
    }

    /// <summary>True when the field is empty: no value, blank text or an empty list.</summary>
    public bool IsEmpty(string field)
    {
        var value = Get(field);
        return value switch
        {
            null => true,
            string text => string.IsNullOrWhiteSpace(text),
            string[] array => array.Length == 0,
            _ => false,
        };
    }

    /// <summary>
    /// Sets the field. null, an empty string or an empty list clears it. A plain string for a
    /// multiple choice is split on `;`, and a value that won't fit the type is an error instead
    /// of a value in the wrong place.
    /// </summary>
    public void Set(string field, object? value)
    {
        // Convert runs before anything is stored, so a value it refuses leaves both the field and
        // the change list untouched.
        var converted = Convert(_context.FieldType(field), value, field);
        // Setting a value equal to the current one records no change, so Changed stays false for a
        // no-op edit.
        if (Same(_values.GetValueOrDefault(field), converted)) return;
        _values[field] = converted;
        _changedValues.Add(field);
    }

    /// <summary>Empties the field.</summary>
    public void Clear(string field) => Set(field, null);

    /// <summary>Whether the value will go into the field, without saying anything, for a script
    /// that lists what it had to skip. <paramref name="problem"/> is why it won't.</summary>
    public bool Fits(string field, object? value, out string? problem)
    {
        try
        {
            // The converted value is thrown away; only whether Convert throws matters here.
            Convert(_context.FieldType(field), value, field);
            problem = null;
            return true;
        }
        catch (ArgumentException e)
        {
            problem = e.Message;
            return false;
        }
    }

    /// <summary>
    /// A field set back to its first value stays in this list, since only Set's own comparison with
    /// the current value skips it.
    /// </summary>
    internal IReadOnlyDictionary<string, object?> ChangedValues =>
        _changedValues.ToDictionary(f => f, f => _values.GetValueOrDefault(f), StringComparer.OrdinalIgnoreCase);

    internal IReadOnlyDictionary<string, object?> AllValues => _values;

    internal void DropField(string field)
    {
        // Removing the field from both the values and the change list keeps it out of what is
        // written back.
        _values.Remove(field);
        _changedValues.Remove(field);
    }

    #endregion

    #region The unit

    /// <summary>The pages of the document in order.</summary>
    public List<Page> Pages { get; }

    /// <summary>How many pages the document currently has.</summary>
    public int PageCount => Pages.Count;

    /// <summary>The Bates of the first page.</summary>
    public string? BegBates => Pages.Count > 0 ? Pages[0].Identifier : null;

    /// <summary>The Bates of the last page.</summary>
    public string? EndBates => Pages.Count > 0 ? Pages[^1].Identifier : null;

    /// <summary>The native file, or null. Set it to a path to attach one, to null to leave the
    /// document without one.</summary>
    public string? Native
    {
        get => _native;
        set => _native = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>The document's text files.</summary>
    public List<string> TextFiles { get; }

    /// <summary>The first text file, or null.
    /// Where the document keeps more than one, <see cref="ReadText"/> is the whole of it.</summary>
    public string? TextFile => TextFiles.Count > 0 ? TextFiles[0] : null;

    /// <summary>Everything the document's text files hold, one after the other. The files that are
    /// missing or can't be read are skipped, so a script on another computer doesn't fall over on
    /// a path that isn't there.</summary>
    public string ReadText()
    {
        var parts = new List<string>();
        foreach (var path in TextFiles)
        {
            // A missing file is skipped before reading, and a read that fails later is swallowed,
            // so the result can be shorter than TextFiles suggests.
            if (!File.Exists(path)) continue;
            try { parts.Add(File.ReadAllText(path, TextEncodings.Detect(path))); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // Files are joined with the platform's newline, so two files "a" and "b" read as "a" then
        // a line break then "b".
        return string.Join(Environment.NewLine, parts);
    }

    /// <summary>
    /// Pages are compared in order with their own Equals, so reordering pages counts as a change.
    /// </summary>
    internal bool PagesChanged => !Pages.SequenceEqual(_originalPages);
    internal bool NativeChanged => !string.Equals(_native, _originalNative, StringComparison.Ordinal);
    internal bool TextChanged => !TextFiles.SequenceEqual(_originalText, StringComparer.Ordinal);

    #endregion

    #region Family

    /// <summary>
    /// The DocId of the parent in the set, or null for a document that isn't attached to one.
    /// A document can't be its own parent.
    /// </summary>
    public string? ParentDocId
    {
        get => _parent;
        set
        {
            var parent = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // This comparison is ordinal, while the self-parent check below ignores case.
            if (parent == _parent) return;
            if (parent is not null && string.Equals(parent, DocId, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException($"{DocId} can't be its own parent.");
            var previous = _parent;
            // _parent is set before the context is told, so the context sees the new parent when
            // it handles the change.
            _parent = parent;
            _context.ParentChanged(this, previous, parent);
        }
    }

    /// <summary>Sets the parent without telling the context.</summary>
    internal void SetParentQuietly(string? parentDocId) => _parent = parentDocId;

    internal bool ParentChanged => !string.Equals(_parent, _originalParent, StringComparison.Ordinal);

    /// <summary>The document this one is attached to, or null when it's not.</summary>
    public ScriptDocument? Parent => _parent is null ? null : _context.Find(_parent);

    /// <summary>The documents attached below this one.</summary>
    public IReadOnlyList<ScriptDocument> Children => _context.ChildrenOf(this);

    /// <summary>True for a parent with at least one child.</summary>
    public bool IsParent => Children.Count > 0;

    /// <summary>True for any document attached to something.</summary>
    public bool IsChild => _parent is not null;

    /// <summary>True for a parent or a child. False for a document on its own.</summary>
    public bool HasFamily => IsParent || IsChild;

    /// <summary>
    /// The document at the top of this document's family: this one when it's a parent or on its
    /// own, otherwise the topmost parent above it.
    /// </summary>
    public ScriptDocument Root
    {
        get
        {
            var document = this;
            var seen = new HashSet<ScriptDocument>();
            // The seen set stops the walk if parents form a loop; the result is then the last
            // document reached before a repeat, not a true top.
            while (document.Parent is { } parent && seen.Add(document))
                document = parent;
            return document;
        }
    }

    /// <summary>
    /// This document and everything in its family under the same top document, the top first and
    /// each document followed by its children.
    /// </summary>
    public IReadOnlyList<ScriptDocument> Family
    {
        get
        {
            var members = new List<ScriptDocument>();
            var seen = new HashSet<ScriptDocument>();

            void Walk(ScriptDocument document)
            {
                // A document reached twice, as in a loop, is listed only once and its children are
                // not walked again.
                if (!seen.Add(document)) return;
                members.Add(document);
                foreach (var child in document.Children) Walk(child);
            }

            Walk(Root);
            return members;
        }
    }

    /// <summary>Every document under this one, at any depth, each followed by its own children.</summary>
    public IReadOnlyList<ScriptDocument> Descendants
    {
        get
        {
            var found = new List<ScriptDocument>();
            // This document starts as seen, so a loop back to it never puts it in its own
            // descendants.
            var seen = new HashSet<ScriptDocument> { this };
            // Children are pushed reversed so they pop in their original order, giving a
            // depth-first list with each document followed by its children.
            var pending = new Stack<ScriptDocument>(Children.Reverse());
            while (pending.Count > 0)
            {
                var document = pending.Pop();
                if (!seen.Add(document)) continue;
                found.Add(document);
                foreach (var child in document.Children.Reverse()) pending.Push(child);
            }
            return found;
        }
    }

    /// <summary>How many steps the document is from the top of its family. 0 for a parent or a
    /// document on its own, 1 for a child.</summary>
    public int Level
    {
        get
        {
            var level = 0;
            var seen = new HashSet<ScriptDocument>();
            // Stops at the first repeated parent, so a loop gives a finite level rather than
            // running forever.
            for (var parent = Parent; parent is not null && seen.Add(parent); parent = parent.Parent)
                level++;
            return level;
        }
    }

    #endregion

    /// <summary>
    /// A rename alone counts as a change even when nothing else moved.
    /// </summary>
    internal bool Changed =>
        IsNew || _changedValues.Count > 0 || PagesChanged || NativeChanged || TextChanged ||
        ParentChanged || DocId != OriginalDocId;

    public override string ToString() => DocId;

    #region The conversion

    /// <summary>
    /// Puts a value into a field, or refuses. A string for a multiple choice is split on `;`,
    /// a string for any other non-text field has to parse as that type, and a value of the
    /// wrong kind is an error.
    /// </summary>
    internal static object? Convert(FieldType type, object? value, string field) => value switch
    {
        null => null,
        string text => type switch
        {
            FieldType.MultipleChoice =>
                text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } items
                    ? items
                    : null,
            // A text field keeps the words, so what was typed is what a report or a filter sees.
            _ when type.IsText() => text.Length == 0 ? null : text,
            _ => ValueParser.TryParse(type, text, DateOrder.MonthFirst, ';', out var parsed, out var reason)
                    ? parsed
                    : throw new ArgumentException($"“{Shorten(text)}” can't go in {field} ({type.DisplayName()}): {reason}"),
        },
        IEnumerable<string> list when value is not string => ConvertList(type, list, field),
        _ => type switch
        {
            FieldType.YesNo => value is bool b ? b
                : throw Refuse(value, type, field),
            FieldType.Integer => value switch
            {
                long n => n,
                int n => n,
                decimal n when n == decimal.Truncate(n) => (long)n,
                double n when n == Math.Truncate(n) => (long)n,
                _ => throw Refuse(value, type, field),
            },
            FieldType.Number => value switch
            {
                decimal n => n,
                double n => (decimal)n,
                long n => n,
                int n => n,
                _ => throw Refuse(value, type, field),
            },
            FieldType.Date => value switch
            {
                DateOnly d => d,
                DateTime d => d.TimeOfDay == TimeSpan.Zero ? DateOnly.FromDateTime(d) : d,
                _ => throw Refuse(value, type, field),
            },
            FieldType.DateTime => value switch
            {
                DateTime d => d,
                DateOnly d => d.ToDateTime(TimeOnly.MinValue),
                _ => throw Refuse(value, type, field),
            },
            FieldType.Time => value switch
            {
                TimeOnly t => t,
                TimeSpan t => TimeOnly.FromTimeSpan(t),
                DateTime t => TimeOnly.FromDateTime(t),
                _ => throw Refuse(value, type, field),
            },
            FieldType.Text or FieldType.LongText or FieldType.SingleChoice => Format(value) switch
            {
                { Length: > 0 } text => text,
                _ => null,
            },
            FieldType.MultipleChoice => new[] { Format(value) },
            _ => throw Refuse(value, type, field),
        },
    };

    private static object? ConvertList(FieldType type, IEnumerable<string> values, string field)
    {
        // Names are trimmed and deduplicated ignoring case; the first spelling seen is kept, so
        // ["A", "a", " b "] becomes ["A", "b"].
        var cleaned = values.Where(i => !string.IsNullOrWhiteSpace(i))
                            .Select(i => i.Trim())
                            .Distinct(StringComparer.OrdinalIgnoreCase)
                            .ToArray();
        if (cleaned.Length == 0) return null;
        if (type == FieldType.MultipleChoice) return cleaned;
        // A single-choice or text field takes the names as one line, which Values splits back up.
        if (type.IsText() || type == FieldType.SingleChoice) return string.Join("; ", cleaned);
        throw new ArgumentException($"A list of values can't go in {field} ({type.DisplayName()}).");
    }

    private static ArgumentException Refuse(object value, FieldType type, string field) =>
        new($"A {value.GetType().Name} value can't go in {field} ({type.DisplayName()}).");

    /// <summary>The value as text: a date MM/dd/yyyy, a number in the invariant culture, a
    /// yes/no as Yes/No, a list joined with "; ", empty as nothing. The one a script that builds
    /// its own line should use.</summary>
    public static string Format(object? value) => value switch
    {
        null => "",
        string text => text,
        string[] values => string.Join("; ", values),
        bool choice => choice ? "Yes" : "No",
        DateOnly date => date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
        DateTime time when time.TimeOfDay == TimeSpan.Zero => time.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
        DateTime time => time.ToString("MM/dd/yyyy HH:mm:ss", CultureInfo.InvariantCulture),
        decimal number => number.ToString(CultureInfo.InvariantCulture),
        IFormattable formatted => formatted.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    private static bool Same(object? a, object? b) => a switch
    {
        null => b is null,
        string[] x when b is string[] y => x.SequenceEqual(y, StringComparer.Ordinal),
        _ => Equals(a, b),
    };

    /// <summary>
    /// For example, a 50-character value shows its first 40 characters and an ellipsis in the error
    /// message.
    /// </summary>
    private static string Shorten(string s) => s.Length <= 40 ? s : s[..40] + "…";

    #endregion
}
