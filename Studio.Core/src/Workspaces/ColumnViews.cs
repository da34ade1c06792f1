using System.Text.Json;
using Studio.Core.Storage;

namespace Studio.Core.Workspaces;

/// <summary>One column of a saved view: the field it shows and its width.</summary>
public sealed record ColumnViewColumn(string Name, double Width);

/// <summary>A saved arrangement of the document list: its columns, in order, and the filter
/// (<see cref="Storage.FilterJson"/>) and sort that come with it.</summary>
public sealed record ColumnView(string Name, List<ColumnViewColumn> Columns)
{
    public string? Conditions { get; init; }
    public string? SortField { get; init; }
    public bool SortDescending { get; init; }
}

/// <summary>The project's saved column views, kept in its column_views table.</summary>
public static class ColumnViews
{
    public static IReadOnlyList<ColumnView> All(Project project)
    {
        Ready(project);
        using var command = project.Command("SELECT name, columns, settings FROM column_views ORDER BY name");
        using var reader = command.ExecuteReader();
        var views = new List<ColumnView>();
        while (reader.Read())
        {
            var settings = reader.IsDBNull(2) ? null : JsonSerializer.Deserialize<Settings>(reader.GetString(2));
            views.Add(new ColumnView(reader.GetString(0), JsonSerializer.Deserialize<List<ColumnViewColumn>>(reader.GetString(1)) ?? [])
            {
                Conditions = settings?.Conditions,
                SortField = settings?.SortField,
                SortDescending = settings?.SortDescending ?? false,
            });
        }
        return views;
    }

    /// <summary>Saves the view, replacing one of the same name.</summary>
    public static void Save(Project project, ColumnView view)
    {
        Ready(project);
        project.Execute("INSERT INTO column_views (name, columns, settings) VALUES ($name, $columns, $settings) ON CONFLICT(name) DO UPDATE SET columns = excluded.columns, settings = excluded.settings",
            ("$name", view.Name), ("$columns", JsonSerializer.Serialize(view.Columns)),
            ("$settings", JsonSerializer.Serialize(new Settings(view.Conditions, view.SortField, view.SortDescending))));
    }

    public static void Delete(Project project, string name)
    {
        Ready(project);
        project.Execute("DELETE FROM column_views WHERE name = $name", ("$name", name));
    }

    private sealed record Settings(string? Conditions, string? SortField, bool SortDescending);

    private static void Ready(Project project)
    {
        project.Execute("CREATE TABLE IF NOT EXISTS column_views (name TEXT PRIMARY KEY COLLATE NOCASE, columns TEXT NOT NULL, settings TEXT)");
        // Tables made before views kept their filter and sort get the column now.
        using var look = project.Command("SELECT COUNT(*) FROM pragma_table_info('column_views') WHERE name = 'settings'");
        if (Convert.ToInt64(look.ExecuteScalar()) == 0) project.Execute("ALTER TABLE column_views ADD COLUMN settings TEXT");
    }
}
