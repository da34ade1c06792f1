/*
 * Holds three integer counts in one record that compares by value.
 */
namespace Studio.Formats.Chat;
public sealed record ChatSplitResult(int Conversations, int Documents, int CrossReplies);
