/*
 * Two choices; OwnDocuments is zero and so the default value.
 */
namespace Studio.Formats.Chat.Phone;

public enum PhoneCallMode
{
    OwnDocuments,
    InChat,
}
