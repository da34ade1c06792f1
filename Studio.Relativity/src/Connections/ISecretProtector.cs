/*
 * Declares a pair of string methods, Protect and Unprotect, that implementations supply.
 */
namespace Studio.Relativity.Connections;

public interface ISecretProtector
{
    string Protect(string secret);
    string Unprotect(string protectedSecret);
}
