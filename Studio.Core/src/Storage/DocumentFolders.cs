using Studio.Core.Model;

namespace Studio.Core.Storage;

/// <summary>A folder the documents' files came from, with how many documents came from it and the folders under it.</summary>
public sealed class DocumentFolder
{
    public string Name { get; init; } = "";
    /// <summary>The whole path, parts joined with '\'.</summary>
    public string Path { get; init; } = "";
    /// <summary>The documents from this folder and the folders under it.</summary>
    public long Count { get; internal set; }
    public List<DocumentFolder> Children { get; } = [];
}

/// <summary>The folders the documents' own files came from, as a tree.</summary>
public static class DocumentFolders
{
    /// <summary>
    /// The folder tree of the documents' files, starting at the last folder every file shares (so a
    /// collection from one place has one root).
    /// </summary>
    public static IReadOnlyList<DocumentFolder> Build(Project project)
    {
        var paths = Paths(project);
        int skip = Math.Max(0, Common(paths.Values) - 1);
        var roots = new List<DocumentFolder>();
        foreach (var parts in paths.Values)
        {
            var level = roots;
            for (int i = skip; i < parts.Length; i++)
            {
                var node = level.FirstOrDefault(f => f.Name.Equals(parts[i], StringComparison.OrdinalIgnoreCase));
                if (node is null) level.Add(node = new DocumentFolder { Name = parts[i], Path = string.Join('\\', parts.Take(i + 1)) });
                node.Count++;
                level = node.Children;
            }
        }
        return roots;
    }

    /// <summary>The documents whose files came from the folder or a folder under it.</summary>
    public static FilterNode FilterFor(Project project, DocumentFolder folder)
    {
        var top = folder.Path.Split('\\');
        var rows = Paths(project).Where(p => p.Value.Length >= top.Length &&
            top.Select((part, i) => part.Equals(p.Value[i], StringComparison.OrdinalIgnoreCase)).All(same => same)).Select(p => p.Key).ToList();
        return new RowSetFilter(rows, $"from the folder “{folder.Path}”");
    }

    /// <summary>Each document's own file's folder, split into its parts ('\' or '/').</summary>
    internal static Dictionary<long, string[]> Paths(Project project)
    {
        var paths = new Dictionary<long, string[]>();
        using var command = project.Command("SELECT document_id, path FROM files WHERE kind = $k ORDER BY document_id, seq", ("$k", (int)FileKind.Native));
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var parts = reader.GetString(1).Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1) paths.TryAdd(reader.GetInt64(0), parts[..^1]);
        }
        return paths;
    }

    /// <summary>How many leading parts all the paths share.</summary>
    internal static int Common(IEnumerable<string[]> paths)
    {
        string[]? first = null;
        int common = 0;
        foreach (var parts in paths)
        {
            if (first is null) { first = parts; common = parts.Length; continue; }
            int i = 0;
            while (i < common && i < parts.Length && parts[i].Equals(first[i], StringComparison.OrdinalIgnoreCase)) i++;
            common = i;
        }
        return common;
    }
}
