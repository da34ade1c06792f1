namespace Studio.Qc.Received;

/// <summary>The kinds of problem a deficiency letter can ask for, in the order the letter
/// lists them.</summary>
public enum ReceivedProblemKind
{
    /// <summary>
    /// The letter lists these in declaration order, so moving a member moves its section in every
    /// letter drafted after.
    /// </summary>
    BatesGaps,
    BatesDuplicates,
    EarlierOverlap,
    MissingImages,
    MissingNatives,
    MissingText,
    LoadFile,
    Families,
    MissingFields,
    Unreadable,
}
