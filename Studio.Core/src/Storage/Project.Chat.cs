namespace Studio.Core.Storage;

public sealed partial class Project
{
    private ChatStore? _chat;

    /// <summary>The chat brought in: people, conversations, their events, and the pieces cut from them.</summary>
    public ChatStore Chat => _chat ??= new ChatStore(this);
}
