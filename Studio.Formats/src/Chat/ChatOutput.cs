/*
 * Power-of-two bits combine with bitwise OR; None, zero, means no bit is set.
 */
namespace Studio.Formats.Chat;

[Flags]
public enum ChatOutput
{
    None = 0,
    Rsmf = 1,
    Html = 2,
    EmlBatched = 4,
    EmlEach = 8,
    Text = 16,
}
