namespace PELDEBEX.ServerCluster.License
{
    /// <summary>Client features that the licence server enables.</summary>
    public enum ClientFeatureType { Otp_FE_00011, Filters, TaskAssignment, OpportunityAssignment }
}
