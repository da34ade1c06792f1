/*
 * Names two platforms, numbered from one, so the default zero names neither.
 */
namespace Studio.Relativity.Connections;

public enum RelativityPlatform
{
    Server = 1,
    RelativityOne = 2,
}
