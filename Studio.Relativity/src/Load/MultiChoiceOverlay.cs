/*
 * Three multiple-choice overlay choices; UseRelativityDefaults is zero, so it is the default.
 */
namespace Studio.Relativity.Load;

public enum MultiChoiceOverlay
{
    UseRelativityDefaults,
    MergeAll,
    ReplaceAll,
}
