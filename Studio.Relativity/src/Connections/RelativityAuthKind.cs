/*
 * Lists four ways of signing in, numbered from one, so zero names none.
 */
namespace Studio.Relativity.Connections;

public enum RelativityAuthKind
{
    ClientCredentials = 1,
    Password = 2,
    Browser = 3,
    WebLogin = 4,
}
