using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>One column of a saved view: the field it shows and its width.</summary>
public sealed record ColumnViewColumn(string Name, double Width);

/// <summary>A saved arrangement of the document list: its columns, in order.</summary>
public sealed record ColumnView(string Name, List<ColumnViewColumn> Columns);

/// <summary>The project's saved column views, kept in its column_views table.</summary>
public static class ColumnViews
{
    public static IReadOnlyList<ColumnView> All(Project project)
    {
        Ready(project);
        using var command = project.Command("SELECT name, columns FROM column_views ORDER BY name");
        using var reader = command.ExecuteReader();
        var views = new List<ColumnView>();
        while (reader.Read())
            views.Add(new ColumnView(reader.GetString(0), JsonSerializer.Deserialize<List<ColumnViewColumn>>(reader.GetString(1)) ?? []));
        return views;
    }

    /// <summary>Saves the view, replacing one of the same name.</summary>
    public static void Save(Project project, ColumnView view)
    {
        Ready(project);
        project.Execute("INSERT INTO column_views (name, columns) VALUES ($name, $columns) ON CONFLICT(name) DO UPDATE SET columns = excluded.columns",
            ("$name", view.Name), ("$columns", JsonSerializer.Serialize(view.Columns)));
    }

    public static void Delete(Project project, string name)
    {
        Ready(project);
        project.Execute("DELETE FROM column_views WHERE name = $name", ("$name", name));
    }

    private static void Ready(Project project) =>
        project.Execute("CREATE TABLE IF NOT EXISTS column_views (name TEXT PRIMARY KEY COLLATE NOCASE, columns TEXT NOT NULL)");
}
