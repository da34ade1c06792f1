namespace Studio.Formats.Chat;

/// <summary>Numbering settings: the mode, the prefix and the number of digits.</summary>
public sealed record ChatNumberPlan(ChatNumbering Mode, string Prefix = "CHAT", int Digits = 6)
{
    /// <summary>
    /// The default is New mode with the CHAT prefix and 6 digits.
    /// </summary>
    public static ChatNumberPlan Default { get; } = new(ChatNumbering.New);
}
