/*
 * Returns the RelativityOne loader for RelativityOne connections and the server load-file loader
 * for any other platform.
 */
using Studio.Relativity.Connections;

namespace Studio.Relativity.Load;

public static class RelativityLoaders
{
    public static IRelativityLoader For( RelativityClient client )
    {
        return client.Platform == RelativityPlatform.RelativityOne ? new RelativityOneLoader( client ) : new ServerLoadFileLoader( client );
    }
}
