/*
 * Carries the counts from one threading run and turns them into the sentence a conversation answer
 * opens with.
 */
namespace Studio.Search.Analytics;

/// <summary>The numbers a conversation answer leads with.</summary>
public sealed record ThreadingSummary(long Documents, long Emails, long Threads,
    long Inclusive, long Attachments, long Changed, bool Stopped, TimeSpan Took)
{
    /// <summary>
    /// With Emails 1200, Threads 40 and Inclusive 1 under an English culture, this reads "1,200
    /// emails in 40 conversations. 1 is inclusive: read it…". A zero email count gives the fixed
    /// message instead.
    /// </summary>
    public string Describe() => Emails != 0
        ? $"{Plural(Emails, "email")} in {Plural(Threads, "conversation")}. " +
          $"{(Inclusive == 1 ? "1 is" : $"{Inclusive:N0} are")} inclusive: read {(Inclusive == 1 ? "it" : "those")} to read every conversation in full."
        : "No emails were found in these documents, so there was nothing to thread.";

    /// <summary>
    /// Only a count of exactly one keeps the singular word. Every other count, zero included, gets
    /// an "s" and N0 digit grouping.
    /// </summary>
    private static string Plural(long n, string word) => n == 1 ? "1 " + word : $"{n:N0} {word}s";
}
