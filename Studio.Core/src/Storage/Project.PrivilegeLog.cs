/*
 * Gives each project a privilege log store, made on first use and then kept for the project's
 * life.
 */
using Studio.Core.PrivilegeLogs;

namespace Studio.Core.Storage;

public sealed partial class Project
{
    private PrivilegeLogStore? _privilegeLog;

    /// <summary>The project's privilege log.</summary>
    public PrivilegeLogStore PrivilegeLog => _privilegeLog ??= new PrivilegeLogStore(this);
}
