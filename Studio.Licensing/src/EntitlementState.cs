/*
 * Lists four entitlement outcomes; None, being zero, is the default value.
 */
namespace Studio.Licensing;

public enum EntitlementState
{
    None,
    Licensed,
    Expired,
    WrongMachine,
}
