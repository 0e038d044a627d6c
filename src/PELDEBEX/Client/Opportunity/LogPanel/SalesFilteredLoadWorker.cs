/*
 * Loads opportunities exactly as the base worker does, but takes the three group flags from the
 * sales settings of the shared filter configuration.
 */
using PELDEBEX.Client.Config;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Opportunity.LogPanel {
    public  class SalesFilteredLoadWorker : FilteredLoadWorker {
        public SalesFilteredLoadWorker(ITreeListHost<NewEventArgs<ServerCluster.Opportunity.Opportunity>> host) : base(host) {
        }
        /// <summary>
        /// Only the source of the flags differs from the base; querying and ordering are unchanged.
        /// </summary>
        protected override void ResetFilter() {
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.LoadConfig();
            ShowAssignedToMe = filter.SalesAssignedToMe;
            ShowCreatedByMe = filter.SalesCreatedByMe;
            ShowSharedWithMe = filter.SalesSharedWithMe;
        }
    }
}
