/*
 * Keeps named selections of message positions per conversation in a chat_selections table, each as
 * a JSON list of positions. Both the reader and the writer call SelectionsReady first, so the
 * table exists before either uses it.
 */
using System.Text.Json;

namespace Studio.Core.Storage;

public sealed partial class ChatStore
{
    /// <summary>The conversation's saved selections: each name with the positions of its messages.</summary>
    public IReadOnlyList<(string Name, IReadOnlyList<int> Picks)> Selections(string conversationId)
    {
        SelectionsReady();
        using var command = Command("SELECT name, picks FROM chat_selections WHERE conversation = $c ORDER BY name", ("$c", conversationId));
        using var reader = command.ExecuteReader();
        var selections = new List<(string, IReadOnlyList<int>)>();
        // A JSON null in picks reads back as an empty list.
        while (reader.Read())
            selections.Add((reader.GetString(0), JsonSerializer.Deserialize<List<int>>(reader.GetString(1)) ?? []));
        return selections;
    }

    /// <summary>Keeps the picked messages under a name, replacing a selection of that name.</summary>
    public void KeepSelection(string conversationId, string name, IReadOnlyCollection<int> picks)
    {
        SelectionsReady();
        // The key is conversation plus a case-blind name, so saving "Key" replaces "key"; picks
        // are stored sorted, so {5, 2} becomes [2,5].
        _project.Execute("INSERT OR REPLACE INTO chat_selections (conversation, name, picks) VALUES ($c, $n, $p)",
            ("$c", conversationId), ("$n", name), ("$p", JsonSerializer.Serialize(picks.Order().ToList())));
    }

    private void SelectionsReady() =>
        _project.Execute("CREATE TABLE IF NOT EXISTS chat_selections (conversation TEXT NOT NULL, name TEXT NOT NULL COLLATE NOCASE, picks TEXT NOT NULL, PRIMARY KEY (conversation, name))");
}
