/*
 * Turns a Slack workspace export or a set of Teams message JSON files into one ChatSet. Each
 * reader pairs a Looks test on a ChatSource with a Read that builds people, conversations and
 * events, extracts attachment files it can find into a platform subfolder of the attachment
 * folder, and ends with FillParticipants. Slack's Read keeps an id-to-name map that grows as
 * unknown senders appear and hands it to Plain so mentions in bodies show names. Teams' Read
 * merges files that share a chat or channel id into one conversation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Studio.Core.Chat;

namespace Studio.Formats.Chat;

/// <summary>
/// Slack's workspace export: one JSON file per conversation per day (channels, DMs, group DMs) plus
/// users.json and channels.json. Users are referenced by id and resolved through the directory;
/// mentions in text ("&lt;@U123&gt;") resolve the same way
/// </summary>
internal static partial class SlackReader
{
  /// <summary>
  /// users.json plus at least one of the four conversation lists must be present.
  /// </summary>
  public static bool Looks(ChatSource s) => s.Find("users.json") != null
    && (s.Find("channels.json") != null || s.Find("dms.json") != null || s.Find("groups.json") != null || s.Find("mpims.json") != null);

  public static ChatSet Read(ChatSource s, string attachmentFolder)
  {
    var c = new ChatSet();
    var usersPath = s.Find("users.json")!;
    // root is users.json's folder with its trailing slash, e.g. "export/users.json" gives
    // "export/". Every later lookup is prefixed with it, so a nested export is read from there.
    var root = usersPath.Contains('/') ? usersPath[..(usersPath.LastIndexOf('/') + 1)] : "";
    foreach (var u in ChatText.Items(s.ReadJson(usersPath)))
    {
      var id = ChatText.Str(u["id"]);
      if (id == null) continue;
      var profile = u["profile"];
      var display = ChatText.Str(u["real_name"]) ?? ChatText.Str(profile?["real_name"]) ?? ChatText.Str(profile?["display_name"]) ?? ChatText.Str(u["name"]);
      c.AddPerson(id, display!, ChatText.Str(profile?["email"])).AccountId = ChatText.Str(u["name"]);
    }
    // Senders missing from users.json are added to this map while messages are read, so a mention
    // of such a sender resolves to a name only from that sender's first message on.
    var names = c.Participants.ToDictionary(p => p.Id, p => p.Name);

    // byId is for DMs, which have no name. Their folder is the id, and their display name lists
    // the members by name, e.g. members U1 and U2 with only U1 known gives "Ann, U2".
    void Conversations(string file, ChatConversationType type, bool byId)
    {
      var path = s.Find(root + file);
      if (path == null) return;
      foreach (var d in ChatText.Items(s.ReadJson(path)))
      {
        var id = ChatText.Str(d["id"]);
        if (id == null) continue;
        var members = ChatText.Items(d["members"]).Select(ChatText.Str).OfType<string>().ToList();
        var dir = !byId ? ChatText.Str(d["name"]) ?? id : id;
        // Public and private channels both come in as Group and get a "#" prefix. Named group DMs
        // come in as Direct and keep the bare name.
        var display = !byId && ChatText.Str(d["name"]) is { } n ? (type == ChatConversationType.Group ? "#" + n : n)
          : string.Join(", ", members.Select(m => names.GetValueOrDefault(m, m)));
        var conv = new ChatConversation { Id = id, Name = display, Platform = "Slack", Type = type };
        conv.Participants.AddRange(members);
        // The message pass below reads the folder back from this field to find the day files.
        conv.Custom.Add(new("folder", dir));
        c.Conversations.Add(conv);
      }
    }
    Conversations("channels.json", ChatConversationType.Group, false);
    Conversations("groups.json", ChatConversationType.Group, false);
    Conversations("mpims.json", ChatConversationType.Direct, false);
    Conversations("dms.json", ChatConversationType.Direct, true);

    var media = attachmentFolder == null ? null : Path.Combine(attachmentFolder, "slack");
    var missing = 0;
    foreach (var conv in c.Conversations)
    {
      var folder = root + conv.Custom.First(x => x.Name == "folder").Value + "/";
      // Only .json files directly inside the folder match, not files in subfolders. Ordinal order
      // reads the day files by name.
      foreach (var path in s.Entries.Where(e => e.StartsWith(folder, StringComparison.OrdinalIgnoreCase) && e.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
        && e.IndexOf('/', folder.Length) < 0).Order(StringComparer.Ordinal))
      foreach (var m in ChatText.Items(s.ReadJson(path)))
      {
        var ts = ChatText.Str(m["ts"]);
        var subtype = ChatText.Str(m["subtype"]) ?? "";
        var user = ChatText.Str(m["user"]) ?? ChatText.Str(m["bot_id"]);
        // A sender or bot not in the directory is added with its user_profile real_name or
        // username. It also goes into names so later mentions resolve.
        if (user != null && !names.ContainsKey(user))
        {
          c.AddPerson(user, ChatText.Str(m["user_profile"]?["real_name"]) ?? ChatText.Str(m["username"])!, null);
          names[user] = c.Person(user)!.Name;
        }
        var ev = new ChatEvent { Id = ts, Conversation = conv.Id, Participant = user, Timestamp = ChatText.UnixTime(ts), Body = Plain(ChatText.Str(m["text"]) ?? "", names),
          Type = subtype switch { "channel_join" or "group_join" => ChatEventType.Join, "channel_leave" or "group_leave" => ChatEventType.Leave, _ => ChatEventType.Message } };
        // A thread root has thread_ts equal to its own ts, so only replies get a Parent.
        if (ChatText.Str(m["thread_ts"]) is { } thread && thread != ts) ev.Parent = thread;
        // Only the last edit is known. The editor defaults to the author.
        if (m["edited"] is JsonObject edited) ev.Edits.Add(new(ChatText.Str(edited["user"]) ?? user ?? "", ChatText.UnixTime(ChatText.Str(edited["ts"])), null, null));
        foreach (var r in ChatText.Items(m["reactions"]))
        {
          var who = ChatText.Items(r["users"]).Select(ChatText.Str).OfType<string>().ToList();
          // The count is the larger of the reported count and the listed users. A count of 5 with
          // three users gives 5, and a count of 1 with two users gives 2.
          ev.Reactions.Add(new(":" + ChatText.Str(r["name"]) + ":", (int)Math.Max(ChatText.Long(r["count"]), who.Count), who));
        }
        foreach (var f in ChatText.Items(m["files"]))
        {
          var name = ChatText.Str(f["name"]) ?? ChatText.Str(f["title"]) ?? ChatText.Str(f["id"]) ?? "file";
          // The file is looked up in the conversation folder, then in its files subfolder. If it
          // is not found or not extracted, it is counted as missing but still recorded by name,
          // with id_name as its key.
          var path2 = s.Find(folder + name) ?? s.Find(folder + "files/" + name);
          var saved = path2 == null ? null : s.Extract(path2, media);
          if (saved == null) missing++;
          ev.Attachments.Add(new(ChatText.Str(f["id"]) is { } fid ? fid + "_" + name : name, name, ChatText.Long(f["size"])) { Path = saved });
        }
        c.Events.Add(ev);
      }
    }
    if (missing > 0) c.Notes.Add($"{missing:N0} Slack file{(missing == 1 ? " isn't" : "s aren't")} in the export (Slack exports link to files rather than include them), so only the file names come in.");
    c.FillParticipants();
    return c;
  }

  /// <summary>Slack markup stripped to its text, with mentions and links turned into something readable</summary>
  internal static string Plain(string text, IReadOnlyDictionary<string, string> names)
  {
    // Mentions must be replaced before links, because the Link pattern also matches "<@U1>" and
    // would leave the bare id. "<@U1|ann>" becomes "@Ann", with the name taken from the map.
    text = Mention().Replace(text, m => "@" + names.GetValueOrDefault(m.Groups[1].Value, m.Groups[1].Value));
    text = Link().Replace(text, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[1].Value);
    return System.Net.WebUtility.HtmlDecode(text);
  }

  [GeneratedRegex(@"<@([A-Z0-9]+)(?:\|[^>]*)?>")] private static partial Regex Mention();
  [GeneratedRegex(@"<([^>|]+)(?:\|([^>]*))?>")] private static partial Regex Link();
}

/// <summary>
/// Teams messages in the Graph chatMessage shape: one file per chat or channel, messages in a
/// "value"/"messages" array or bare at the top level
/// </summary>
internal static class TeamsReader
{
  /// <summary>The message array, whichever of the shapes the JSON takes</summary>
  private static IEnumerable<JsonNode> Messages(JsonNode node) => node switch
  {
    JsonArray a => a.OfType<JsonNode>(),
    JsonObject o when o["value"] is JsonArray v => v.OfType<JsonNode>(),
    JsonObject o when o["messages"] is JsonArray m => m.OfType<JsonNode>(),
    _ => Array.Empty<JsonNode>()
  };

  /// <summary>
  /// Only the first five JSON entries are sampled, and only the first message of each.
  /// </summary>
  public static bool Looks(ChatSource s) => s.Entries.Where(e => e.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).Take(5)
    .Any(e => Messages(s.ReadJson(e)).Take(1).Any(m => m["createdDateTime"] != null && (m["body"] != null || m["from"] != null)));

  public static ChatSet Read(ChatSource s, string attachmentFolder)
  {
    var c = new ChatSet();
    var media = attachmentFolder == null ? null : Path.Combine(attachmentFolder, "teams");
    foreach (var path in s.Entries.Where(e => e.EndsWith(".json", StringComparison.OrdinalIgnoreCase)).Order(StringComparer.OrdinalIgnoreCase))
    {
      var doc = s.ReadJson(path);
      var messages = Messages(doc).ToList();
      if (messages.Count == 0) continue;
      var first = messages[0];
      // one conversation per chat or channel; the file itself when neither id is there
      var channel = first["channelIdentity"] as JsonObject;
      // Files with the same chatId or channelId merge into one conversation. Without either id,
      // the path makes each file its own.
      var id = ChatText.Str(first["chatId"]) ?? ChatText.Str(channel?["channelId"]) ?? path;
      var conv = c.Conversations.FirstOrDefault(x => x.Id == id);
      if (conv == null)
      {
        conv = new ChatConversation
        {
          Id = id, Name = ChatText.Str((doc as JsonObject)?["topic"]) ?? ChatText.Str((doc as JsonObject)?["displayName"]) ?? Path.GetFileNameWithoutExtension(path),
          Platform = "Microsoft Teams", Type = channel != null ? ChatConversationType.Group : ChatConversationType.Direct
        };
        c.Conversations.Add(conv);
      }
      // Attachments are looked up beside the message file.
      var folder = path.Contains('/') ? path[..(path.LastIndexOf('/') + 1)] : "";

      foreach (var m in messages)
      {
        // The sender is a user or an application. With neither, who is null and no person is
        // added.
        var from = m["from"]?["user"] ?? m["from"]?["application"];
        var who = ChatText.Str(from?["id"]) ?? ChatText.Str(from?["displayName"]);
        if (who != null) c.AddPerson(who, ChatText.Str(from?["displayName"])!, ChatText.Str(from?["email"]) ?? ChatText.Str(from?["userPrincipalName"]));
        var body = m["body"];
        var text = ChatText.Str(body?["content"]) ?? "";
        var ev = new ChatEvent
        {
          Id = ChatText.Str(m["id"]), Conversation = conv.Id, Participant = who, Timestamp = ChatText.Time(ChatText.Str(m["createdDateTime"])),
          Body = string.Equals(ChatText.Str(body?["contentType"]), "html", StringComparison.OrdinalIgnoreCase) ? ChatText.FromHtml(text) : text,
          Parent = ChatText.Str(m["replyToId"]),
          Deleted = ChatText.Str(m["deletedDateTime"]) is { Length: > 0 },
          HighImportance = string.Equals(ChatText.Str(m["importance"]), "high", StringComparison.OrdinalIgnoreCase) || string.Equals(ChatText.Str(m["importance"]), "urgent", StringComparison.OrdinalIgnoreCase),
          Type = string.Equals(ChatText.Str(m["messageType"]), "systemEventMessage", StringComparison.OrdinalIgnoreCase) ? ChatEventType.System : ChatEventType.Message
        };
        // an empty system message gets the type named in its eventDetail
        if (ev.Type == ChatEventType.System && ev.Body.Length == 0) ev.Body = ChatText.Str(m["eventDetail"]?["@odata.type"])?.Split('.').Last() ?? "System message";
        // lastEditedDateTime yields a single edit credited to the author.
        if (ChatText.Time(ChatText.Str(m["lastEditedDateTime"])) is { } edited) ev.Edits.Add(new(who ?? "", edited, null, null));
        // Reactions are grouped by displayName or reactionType. The count is the number of entries
        // in a group, while reactors lists only entries carrying a user id.
        foreach (var reaction in ChatText.Items(m["reactions"]).GroupBy(r => ChatText.Str(r["displayName"]) ?? ChatText.Str(r["reactionType"]) ?? ""))
        {
          var reactors = reaction.Select(r => ChatText.Str(r["user"]?["user"]?["id"])).OfType<string>().ToList();
          ev.Reactions.Add(new(reaction.Key, reaction.Count(), reactors));
        }
        foreach (var a in ChatText.Items(m["attachments"]))
        {
          var name = ChatText.Str(a["name"]) ?? ChatText.Str(a["id"]) ?? "attachment";
          // Forwarded-message references are not files, so they add no attachment.
          if (string.Equals(ChatText.Str(a["contentType"]), "messageReference", StringComparison.OrdinalIgnoreCase)) continue;  // forwarded message
          var file = s.Find(folder + name);
          // A file not found is still listed, with size 0 and no path.
          ev.Attachments.Add(new(name, name, file == null ? 0 : s.Size(file)) { Path = file == null ? null : s.Extract(file, media) });
        }
        c.Events.Add(ev);
      }
    }
    c.FillParticipants();
    return c;
  }
}
