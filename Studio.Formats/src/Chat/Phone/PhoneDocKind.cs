/*
 * Six kinds, numbered 0 to 5; Messages is zero and so the default.
 */
namespace Studio.Formats.Chat.Phone;

public enum PhoneDocKind
{
    Messages,
    Call,
    Voicemail,
    Email,
    Records,
    Attachment,
}
