namespace Studio.Qc.Received;

/// <summary>What a received letter was sent on, to whom, about what, and by whom.</summary>
public sealed record LetterDetails(string? Date, string? To, string? Matter, string? From);
