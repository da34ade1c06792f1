namespace Studio.Core.Storage;

/// <summary>One document of a family as it's drawn: the parent at depth 0, its attachments below it.</summary>
public sealed record FamilyMember(long RowId, string DocId, string BegBates, int Depth);

/// <summary>What linking families by a field does (or did): how many families, their documents, and whose parent changes.</summary>
public sealed record FamilyLinkResult(int Families, int Documents, int Changed);

public sealed partial class DocumentStore
{
    /// <summary>The family of a document, top to bottom: the top parent first, each document's attachments under it in load order.</summary>
    public IReadOnlyList<FamilyMember> Family(long rowId)
    {
        var top = rowId;
        var seen = new HashSet<long> { top };
        while (_project.Scalar("SELECT p.id FROM documents c JOIN documents p ON p.doc_id = c.parent_doc_id WHERE c.id = $r", ("$r", top)) is long up
               && seen.Add(up))
            top = up;
        var members = new List<FamilyMember>();
        var drawn = new HashSet<long>();
        void Add(long row, string docId, string? beg, int depth)
        {
            if (!drawn.Add(row)) return;
            members.Add(new FamilyMember(row, docId, beg ?? "", depth));
            var children = new List<(long Row, string DocId, string? Beg)>();
            using (var command = _project.Command("SELECT id, doc_id, beg_bates FROM documents WHERE parent_doc_id = $d ORDER BY load_order, id", ("$d", docId)))
            using (var reader = command.ExecuteReader())
                while (reader.Read()) children.Add((reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
            foreach (var child in children) Add(child.Row, child.DocId, child.Beg, depth + 1);
        }
        using (var command = _project.Command("SELECT doc_id, beg_bates FROM documents WHERE id = $r", ("$r", top)))
        using (var reader = command.ExecuteReader())
            if (reader.Read())
            {
                var (docId, beg) = (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1));
                reader.Close();
                Add(top, docId, beg, 0);
            }
        return members;
    }
}

public sealed partial class EditStore
{
    /// <summary>
    /// Makes families from a field: documents sharing a value in it are one family, whose parent is the document
    /// the value names (its DocID or first page) or else the first loaded; the others become its attachments.
    /// With <paramref name="commit"/> off it only counts; on, it's one edit, which can be undone.
    /// </summary>
    public FamilyLinkResult LinkFamilies(string fieldName, bool commit)
    {
        var field = _project.Fields.Get(fieldName);
        var groups = new Dictionary<string, List<(string DocId, string? Beg, string? Parent)>>(StringComparer.OrdinalIgnoreCase);
        using (var command = _project.Command("""
                   SELECT v.value, d.doc_id, d.beg_bates, d.parent_doc_id FROM document_values v JOIN documents d ON d.id = v.document_id
                   WHERE v.field_id = $f ORDER BY d.load_order, d.id
                   """, ("$f", field.Id)))
        using (var reader = command.ExecuteReader())
            while (reader.Read())
            {
                var key = ValueCodec.Text(ValueCodec.Decode(field.Type, reader.GetValue(0))).Trim();
                if (key.Length == 0) continue;
                if (!groups.TryGetValue(key, out var members)) groups[key] = members = [];
                members.Add((reader.GetString(1), reader.IsDBNull(2) ? null : reader.GetString(2), reader.IsDBNull(3) ? null : reader.GetString(3)));
            }
        var changes = new List<(string DocId, string? Parent)>();
        int families = 0, documents = 0;
        foreach (var (key, members) in groups)
        {
            if (members.Count < 2) continue;
            families++;
            documents += members.Count;
            var parent = members.FirstOrDefault(m => string.Equals(m.DocId, key, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(m.Beg, key, StringComparison.OrdinalIgnoreCase));
            if (parent.DocId is null) parent = members[0];
            foreach (var m in members)
            {
                var wanted = m.DocId == parent.DocId ? null : parent.DocId;
                if (!string.Equals(m.Parent ?? "", wanted ?? "", StringComparison.OrdinalIgnoreCase)) changes.Add((m.DocId, wanted));
            }
        }
        var result = new FamilyLinkResult(families, documents, changes.Count);
        if (!commit || changes.Count == 0) return result;
        using (var writer = _project.Documents.BeginWrite($"Linked families by {field.Name}"))
        {
            foreach (var (docId, parent) in changes) writer.SetParent(docId, parent);
            writer.Complete();
        }
        var step = (long)_project.Scalar("SELECT MAX(id) FROM history")!;
        var rows = changes.Select(c => (long)_project.Scalar("SELECT id FROM documents WHERE doc_id = $d", ("$d", c.DocId))!).ToList();
        Done(step, rows, []);
        return result;
    }
}
