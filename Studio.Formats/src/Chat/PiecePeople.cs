/*
 * Two choices; Everyone is zero and so the default value.
 */
namespace Studio.Formats.Chat;

public enum PiecePeople
{
    Everyone,
    OnlyListed,
}
