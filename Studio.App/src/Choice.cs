namespace Studio.App;

/// <summary>One entry of a drop-down: the value it stands for and the text shown for it.</summary>
public sealed record Choice<T>(T Value, string Text)
{
    public override string ToString() => Text;
}
