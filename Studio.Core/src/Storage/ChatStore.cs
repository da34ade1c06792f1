using System.Text.Json;
using Microsoft.Data.Sqlite;
using Studio.Core.Chat;

namespace Studio.Core.Storage;

/// <summary>
/// A project's chat: its people, conversations (each with the document it became), their events,
/// and the pieces cut from conversation documents. Each row keeps its item as JSON.
/// </summary>
public sealed partial class ChatStore
{
    private readonly Project _project;
    private bool _ready;

    internal ChatStore(Project project) => _project = project;

    private SqliteCommand Command(string sql, params (string Name, object? Value)[] values)
    {
        if (!_ready)
        {
            _ready = true;
            _project.Execute("""
                CREATE TABLE IF NOT EXISTS chat_people (id TEXT PRIMARY KEY, json TEXT NOT NULL);
                CREATE TABLE IF NOT EXISTS chat_conversations (id TEXT PRIMARY KEY, doc_id TEXT COLLATE NOCASE, json TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS chat_conversations_doc ON chat_conversations (doc_id);
                CREATE TABLE IF NOT EXISTS chat_events (seq INTEGER PRIMARY KEY AUTOINCREMENT, conversation TEXT NOT NULL, json TEXT NOT NULL);
                CREATE INDEX IF NOT EXISTS chat_events_conversation ON chat_events (conversation);
                CREATE TABLE IF NOT EXISTS chat_pieces (doc_id TEXT PRIMARY KEY COLLATE NOCASE, original TEXT NOT NULL, source TEXT NOT NULL, json TEXT NOT NULL);
                """);
        }
        return _project.Command(sql, values);
    }

    private IEnumerable<T> Read<T>(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        using var reader = command.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<T>(reader.GetString(0))!);
        return list;
    }

    private string? Text(string sql, params (string Name, object? Value)[] values)
    {
        using var command = Command(sql, values);
        return command.ExecuteScalar() as string;
    }

    /// <summary>Whether the project holds any conversation.</summary>
    public bool Any
    {
        get { using var command = Command("SELECT EXISTS (SELECT 1 FROM chat_conversations)"); return Convert.ToInt64(command.ExecuteScalar()) != 0; }
    }

    /// <summary>
    /// Store a set's conversations under the documents they became (conversation id to document id).
    /// A conversation stored before is replaced with its events; people already known keep their details.
    /// </summary>
    public void Add(ChatSet set, IReadOnlyDictionary<string, string> docIds)
    {
        using var transaction = _project.Begin();
        foreach (var p in set.Participants)
            using (var c = Command("INSERT OR IGNORE INTO chat_people (id, json) VALUES ($id, $json)", ("$id", p.Id), ("$json", JsonSerializer.Serialize(p))))
                c.ExecuteNonQuery();
        foreach (var conv in set.Conversations)
        {
            using (var c = Command("INSERT OR REPLACE INTO chat_conversations (id, doc_id, json) VALUES ($id, $doc, $json)",
                       ("$id", conv.Id), ("$doc", docIds.GetValueOrDefault(conv.Id)), ("$json", JsonSerializer.Serialize(conv))))
                c.ExecuteNonQuery();
            using (var c = Command("DELETE FROM chat_events WHERE conversation = $id", ("$id", conv.Id)))
                c.ExecuteNonQuery();
        }
        foreach (var e in set.Events)
            using (var c = Command("INSERT INTO chat_events (conversation, json) VALUES ($conv, $json)", ("$conv", e.Conversation), ("$json", JsonSerializer.Serialize(e))))
                c.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>Record that <paramref name="docId"/> was cut from <paramref name="source"/>, a piece of <paramref name="original"/>.</summary>
    public void AddPiece(string docId, string original, string source, ChatPieceRecord record)
    {
        using var c = Command("INSERT OR REPLACE INTO chat_pieces (doc_id, original, source, json) VALUES ($doc, $original, $source, $json)",
            ("$doc", docId), ("$original", original), ("$source", source), ("$json", JsonSerializer.Serialize(record)));
        c.ExecuteNonQuery();
    }

    /// <summary>The id of the conversation a document holds, or null.</summary>
    public string? ConversationOf(string docId) => Text("SELECT id FROM chat_conversations WHERE doc_id = $doc LIMIT 1", ("$doc", docId));

    /// <summary>The id of the document a conversation became, or null.</summary>
    public string? DocIdOf(string conversationId) => Text("SELECT doc_id FROM chat_conversations WHERE id = $id", ("$id", conversationId));

    /// <summary>The document a piece was first cut from, or null when the document isn't a piece.</summary>
    public string? OriginalOf(string docId) => Text("SELECT original FROM chat_pieces WHERE doc_id = $doc", ("$doc", docId));

    /// <summary>The documents that are pieces cut from conversations.</summary>
    public HashSet<string> PieceDocIds()
    {
        using var command = Command("SELECT doc_id FROM chat_pieces");
        using var reader = command.ExecuteReader();
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) ids.Add(reader.GetString(0));
        return ids;
    }

    public IReadOnlyList<ChatConversation> Conversations() => Read<ChatConversation>("SELECT json FROM chat_conversations ORDER BY rowid").ToList();

    public IReadOnlyList<ChatEvent> EventsOf(string conversationId)
        => Read<ChatEvent>("SELECT json FROM chat_events WHERE conversation = $id ORDER BY seq", ("$id", conversationId)).ToList();

    public IEnumerable<ChatParticipant> People() => Read<ChatParticipant>("SELECT json FROM chat_people ORDER BY rowid");

    /// <summary>The people and the named conversations (every one when null) with their events.</summary>
    public ChatSet Load(IEnumerable<string>? conversationIds)
    {
        var set = new ChatSet { Participants = [.. People()] };
        var wanted = conversationIds?.ToHashSet();
        foreach (var c in Conversations().Where(c => wanted is null || wanted.Contains(c.Id)))
        {
            set.Conversations.Add(c);
            set.Events.AddRange(EventsOf(c.Id));
        }
        return set;
    }

    /// <summary>Save edited people and conversations over the stored ones; documents stay as they are.</summary>
    public void SaveDetails(IReadOnlyCollection<ChatParticipant> people, IReadOnlyCollection<ChatConversation> conversations)
    {
        using var transaction = _project.Begin();
        foreach (var p in people)
            using (var c = Command("INSERT OR REPLACE INTO chat_people (id, json) VALUES ($id, $json)", ("$id", p.Id), ("$json", JsonSerializer.Serialize(p))))
                c.ExecuteNonQuery();
        foreach (var conv in conversations)
            using (var c = Command("UPDATE chat_conversations SET json = $json WHERE id = $id", ("$id", conv.Id), ("$json", JsonSerializer.Serialize(conv))))
                c.ExecuteNonQuery();
        transaction.Commit();
    }
}
