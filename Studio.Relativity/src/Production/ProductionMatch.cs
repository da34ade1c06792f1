/*
 * Two production matching choices; Identifier is zero, so it is the default.
 */
namespace Studio.Relativity.Production;

public enum ProductionMatch
{
    Identifier,
    BeginBates,
}
