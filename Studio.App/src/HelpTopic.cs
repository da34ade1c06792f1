namespace Studio.App;

/// <summary>A topic: a title and a body written as lines of text.</summary>
public sealed record HelpTopic(string Title, string Body);
