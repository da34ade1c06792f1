/*
 * Nine members; Unknown is zero, so an unset value reads as Unknown.
 */
namespace Studio.Formats.Chat;

public enum ChatSourceKind
{
    Unknown,
    Rsmf,
    Slack,
    Teams,
    GoogleChat,
    Csv,
    TeamsPst,
    IMazing,
    Phone,
}
