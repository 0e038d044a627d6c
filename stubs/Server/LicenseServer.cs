// Stand-in for the licence server: it enables no client feature, for any user.
using System;
using PELDEBEX.ServerCluster.License;

namespace PELDEBEX.Server.Stub
{
    public static class LicenseServer
    {
        public static bool IsEnabled(Guid userId, ClientFeatureType feature)
        {
            return false;
        }
    }
}
