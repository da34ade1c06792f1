namespace Studio.Relativity;

using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using Studio.Core.Storage;
using Studio.Relativity.Http;
using Studio.Relativity.Json;
using Studio.Formats;

/// <summary>The result of reading a workspace — a template plus what was left out of it.</summary>
/// <param name="Template">The template.</param>
/// <param name="Notes">What was glossed over or left out; worth telling the user.</param>
public sealed record WorkspaceTemplateResult(ProjectTemplate Template, IReadOnlyList<string> Notes);

/// <summary>Reads a workspace's structure into a project template.</summary>
public static class WorkspaceTemplate
{
    // Relativity's object type for layouts.

    internal const int LayoutType = 16;

    // The document's own fields are the useful ones: text, multiple-choice, yesno, date.

    // Single-object and file fields relate to other objects or to files, which don't survive the round trip.

    private static bool Usable(RelativityField f)
        => f.Type is not (RelativityFieldType.File or RelativityFieldType.User
                        or RelativityFieldType.SingleObject or RelativityFieldType.MultipleObject);

    /// <summary>Reads a workspace's fields, their choices and its coding layouts into a project template.</summary>
    /// <param name="client">The REST client.</param>
    /// <param name="workspace">The workspace.</param>
    /// <param name="layouts">Whether to read the coding layouts — each one is a few more round trips.</param>
    public static async Task<WorkspaceTemplateResult> ReadAsync(RelativityClient client, RelativityWorkspace workspace,
        bool layouts = true, IProgress<string>? progress = null, CancellationToken cancel = default)
    {
        var notes = new List<string>();
        progress?.Report("Reading the fields");
        var all = await client.ListDocumentFieldsAsync(workspace.ArtifactId, cancel);
        var template = new ProjectTemplate { Name = workspace.Name, Source = $"Workspace “{workspace.Name}” on " + client.Http.Host };

        // Counted over every field, identifiers included, so the note matches what the workspace
        // holds rather than what the loop visits.
        if (all.Count(f => !Usable(f)) is var skipped and > 0)
            notes.Add($"{skipped:N0} file, user or single-object fields were left out");

        // The identifier field is skipped because every template already carries one of its own.
        foreach (var field in all.Where(Usable).Where(f => !f.IsIdentifier))
        {
            // Reserved names are dropped even when the workspace field is usable, so the template
            // never duplicates a built-in column.
            if (FieldStore.ReservedNames.Contains(field.Name))
                continue;                                    // Control's own columns, not the matter's

            IReadOnlyList<string>? values = null;
            if (field.Type is RelativityFieldType.SingleChoice or RelativityFieldType.MultipleChoice)
            {
                progress?.Report("Reading the choices of " + field.Name);
                var choices = await client.ListChoicesAsync(workspace.ArtifactId, field, cancel);
                values = choices?.Select(c => c.Name).ToList();
                // Left null, a choice field becomes free text — worth saying so, rather than silently.
                if (values is null) notes.Add($"The choices of “{field.Name}” couldn't be read");
            }

            // The third argument is false for every field read from the workspace.
            template.Fields.Add(new TemplateField(field.Name, field.ProjectType, false, values));
        }

        // A coding layout arranges a subset of the document fields.

        if (layouts)
        {
            progress?.Report("Reading the coding layouts");
            // The template's own fields by artifact id, to map a layout's coding fields onto them,
            // dropping any that the template doesn't have.
            var byId = all.Where(Usable).Where(f => !f.IsIdentifier).ToDictionary(f => f.ArtifactId);

            foreach (var (id, name) in await ListLayoutsAsync(client, workspace.ArtifactId, cancel))
            {
                var fieldIds = await ReadLayoutFieldIdsAsync(client, workspace.ArtifactId, id, cancel);
                // Distinct drops a field placed twice on one layout; ids absent from byId, such as
                // unusable or identifier fields, fall out as nulls through OfType.
                var coding = fieldIds.Distinct().Select(i => byId.TryGetValue(i, out var f) ? f : null)
                              .OfType<RelativityField>().Select(f => new CodingField(f.Name)).ToList();
                // An empty list means nothing on the layout mapped onto the template, whether it
                // failed to read or holds only left-out fields; either way the layout is dropped
                // rather than added empty.
                if (coding.Count == 0) { notes.Add($"The fields on the layout “{name}” couldn't be read, so it was left out"); continue; }
                template.Layouts.Add(new TemplateLayout(name, coding));
            }
        }

        return new WorkspaceTemplateResult(template, notes);
    }

    /// <summary>The workspace's document layouts, by artifact id and name, sorted by name.</summary>
    internal static async Task<IReadOnlyList<(int ArtifactId, string Name)>> ListLayoutsAsync(
        RelativityClient client, int workspaceId, CancellationToken cancel)
    {
        var (noun, fields) = ObjectTypes.Of(LayoutType);
        // Only the first 200 layouts are read; any beyond that are not listed.
        var result = await client.QueryAsync(workspaceId, new QueryRequest
        {
            ObjectType = new Json.ObjectType { ArtifactId = LayoutType, Name = noun },
            // Type names the object type a layout is for; only document layouts are wanted.
            Condition = "'Type' StartsWith 'Document'",
            Fields = [new ColumnRef { Name = Naming.QueryFieldName(fields.First(f => f.Name.Equals("Name", StringComparison.OrdinalIgnoreCase))!) },
                      new ColumnRef { Name = Naming.QueryFieldName(fields.First(f => f.Name.Equals("Type", StringComparison.OrdinalIgnoreCase))!) }],
            Sorts = [new SortRef { Field = Naming.QueryFieldName(fields.First(f => f.Name.Equals("ArtifactID", StringComparison.OrdinalIgnoreCase))!) }],
            Start = 1, Length = 200,
        }, cancel: cancel);
        // A row whose type column is missing is kept rather than dropped; only a type that names
        // something other than Document excludes the layout.
        return result.Where(r => r.Value(1) is not JsonNode t || IsDocumentType(t))
                    .Select(r => { var n = ObjectValues.String(r.Value(0)) ?? r.ArtifactId.ToString(CultureInfo.InvariantCulture); return (r.ArtifactId, n); })
                    .OrderBy(l => l.n, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// A type that is neither a plain string nor an object with a Name falls back to "Document", so
    /// an unreadable type keeps the layout.
    /// </summary>
    private static bool IsDocumentType(JsonNode type)
        => (ObjectValues.String(type) ?? ObjectValues.String(type["Name"]) ?? "Document")
           .Equals("Document", StringComparison.OrdinalIgnoreCase);

    /// <summary>A coding layout's field ids — from the layout object type's fields view, else the layout page's markup.</summary>
    internal static async Task<IReadOnlyList<int>> ReadLayoutFieldIdsAsync(RelativityClient client, int workspaceId, int layoutId, CancellationToken cancel)
    {
        var ids = new List<int>();
        // Any RelativityException, from either call, ends the read with whatever ids were
        // collected so far, possibly none.
        try
        {
            // The layout object type's fields view, queried for the fields in the layout's sections.
            var view = await client.CallAsync(workspaceId, "HPLGService", "GetObjectTypeFieldView", new JsonObject
            {
                ["objectTypeArtifactID"] = LayoutType, ["fieldViewID"] = 0, ["viewContext"] = "SQL",
            }, cancel);
            // A response without TableName throws here, outside the RelativityException handler,
            // and so fails the whole read.
            var table = view["TableName"]!.GetValue<string>();

            // The section id is compared with the layout's artifact id, passed as a string
            // parameter.
            Collect(await client.CallAsync(workspaceId, "HPLGService", "ExecuteQuery", new JsonObject
            {
                ["selectItems"] = new JsonObject
                {
                    ["items"] = new JsonArray(new JsonObject { ["itemType"] = "fieldName", ["value"] = "FieldArtifactID" }),
                },
                ["fromItems"] = new JsonObject { ["items"] = new JsonArray(new JsonObject { ["itemType"] = "table", ["value"] = table }) },
                ["whereClause"] = new JsonObject
                {
                    ["condition"] = "SectionID equals i1",
                    ["parameters"] = new JsonArray(new JsonObject { ["name"] = "i1", ["value"] = layoutId.ToString() }),
                },
            }, cancel), ids);

            // Where the fields view names none, the layout's markup covers the same fields.
            if (ids.Count == 0)
            {
                var fieldArea = ObjectValues.String(await client.CallAsync(workspaceId, "HPLGService", "GetLayoutFieldHtml", new JsonObject
                {
                    ["layoutArtifactID"] = layoutId, ["sectionHierarchy"] = true, ["preview"] = true,
                }, cancel));
                // The markup arrives as a JSON string, so it is parsed before being walked; an
                // empty or null string adds nothing and the layout ends up noted as unreadable.
                if (fieldArea is { Length: > 0 }) Collect(JsonNode.Parse(fieldArea)!, ids);
            }
        }
        catch (RelativityException) { }   // A locked or unusable layout — left empty and noted, not fatal.

        return ids;
    }

    /// <summary>Every field id a layout's markup names, from any tree shape the markup uses.</summary>
    internal static void Collect(JsonNode node, List<int> ids)
    {
        switch (node)
        {
            case JsonArray a: foreach (var c in a) Collect(c, ids); break;
            // Ids are collected wherever they sit in the tree, so a layout nested in sections or
            // tabs still yields its fields; order and duplicates are kept here and removed by the
            // caller.
            case JsonObject o:
                foreach (var (name, child) in o)
                    if (name.Equals("FieldArtifactID", StringComparison.OrdinalIgnoreCase) || name.Equals("FieldID", StringComparison.OrdinalIgnoreCase))
                    { if (ObjectValues.Long(child) is > 0 and <= int.MaxValue) ids.Add((int)ObjectValues.Long(child)!.Value); }
                    else if (name.Equals("Field", StringComparison.OrdinalIgnoreCase) && child is JsonObject f)
                    { if (ObjectValues.ArtifactId(f) is { } fid) ids.Add(fid); }
                    else Collect(child, ids);
                break;
        }
    }
}
