namespace Studio.Core.Chat;

/// <summary>
/// A chat as read from one source or loaded from a project: the people in it, its conversations and
/// their events, with notes for the person bringing it in.
/// </summary>
public sealed class ChatSet
{
    public List<ChatParticipant> Participants { get; set; } = [];
    public List<ChatConversation> Conversations { get; set; } = [];
    public List<ChatEvent> Events { get; set; } = [];
    public List<string> Notes { get; } = [];

    /// <summary>The person with this id, or null when there is none (or no id).</summary>
    public ChatParticipant? Person(string? id) => id is null ? null : Participants.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// The person with this id, added when new. A person already there keeps what they have and
    /// gains a name or e-mail they lacked.
    /// </summary>
    public ChatParticipant AddPerson(string id, string? name = null, string? email = null)
    {
        if (Person(id) is { } known)
        {
            if ((known.Name.Length == 0 || known.Name == id) && !string.IsNullOrEmpty(name)) known.Name = name;
            known.Email ??= email;
            return known;
        }
        var person = new ChatParticipant { Id = id, Name = string.IsNullOrEmpty(name) ? id : name, Email = email };
        Participants.Add(person);
        return person;
    }

    /// <summary>The events of one conversation, in the order they were added.</summary>
    public IReadOnlyList<ChatEvent> EventsOf(string conversationId) => Events.Where(e => e.Conversation == conversationId).ToList();

    /// <summary>Adds everyone who wrote in a conversation to its participants.</summary>
    public void FillParticipants()
    {
        var byId = Conversations.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());
        foreach (var e in Events)
            if (e.Participant is { Length: > 0 } who && byId.TryGetValue(e.Conversation, out var c) && !c.Participants.Contains(who))
                c.Participants.Add(who);
    }
}
