using System;
using System.Windows.Forms;
using PELDEBEX.Server.Stub;
using PELDEBEX.ServerCluster.License;

namespace PELDEBEX.Client.Global
{
    public static class Global
    {
        public static Guid LoginUserId { get; set; }
        public static Form FrmMain { get; set; }

        /// <summary>Asks the licence server whether the feature is enabled for the login user.</summary>
        public static bool IsEnabled(ClientFeatureType feature)
        {
            return LicenseServer.IsEnabled(LoginUserId, feature);
        }
    }

    public static class ClientConstant
    {
        public const string TableOpportunityName = "OPPORTUNITY";
        public const string DateTimePattern = "g";
    }
}
