namespace Studio.Processing;

/// <summary>How duplicates are judged, in words for the processing report; it follows ProcessingJob's dedupe keys.</summary>
public static class DedupeRules
{
    public static string Scope(DedupeScope scope) => scope switch
    {
        DedupeScope.Global => "Global: one copy is kept across all custodians",
        DedupeScope.Custodian => "By custodian: one copy is kept for each custodian",
        _ => "Off: every copy is kept",
    };

    public static IEnumerable<string> For(ProcessingSettings settings)
    {
        yield return "Files are compared by their SHA-1 hash.";
        yield return $"Emails are compared by content (version {ProcessingJob.EmailHashVersion}): sender, recipients"
            + (settings.DedupeIncludeBcc ? " including BCC" : " not counting BCC")
            + ", subject, sent time, body text and attachments; inline pictures are left out.";
        yield return "Chats are compared by their content.";
        yield return "Whole families are compared by their top document; a duplicate family is left out together.";
        if (settings.DedupeAgainstWorkspace)
            yield return "Documents already in the workspace from earlier jobs count as the first copy.";
    }
}
