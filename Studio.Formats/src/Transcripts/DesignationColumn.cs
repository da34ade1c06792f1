/*
 * Fifteen members in declared order, so Ref is 0 and Exhibits is 14.
 */
namespace Studio.Formats.Transcripts;

public enum DesignationColumn
{
    Ref,
    Type,
    Party,
    Kind,
    Range,
    From,
    To,
    Lines,
    Duration,
    Testimony,
    RespondsTo,
    Basis,
    Ruling,
    Note,
    Exhibits,
}
