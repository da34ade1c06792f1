namespace Studio.Core.Chat;

/// <summary>A person seen in a chat, known by the id events and conversations use.</summary>
public sealed class ChatParticipant
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Email { get; set; }
    public string? AccountId { get; set; }
    public string? AvatarPath { get; set; }
    public List<ChatCustom> Custom { get; set; } = [];
}
