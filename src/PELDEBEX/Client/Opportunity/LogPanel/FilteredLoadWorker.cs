/*
 * Loads opportunities for a tree-list panel, limited to the configured stage ids and to the groups
 * the user's saved filter enables. On each load, LoadDB calls ReadFromDB, which first refreshes
 * the three group flags through ResetFilter. It then queries the server's opportunity store once
 * per enabled group, for records from the given timestamp. Each record is wrapped by the inherited
 * GetArgs. Subclasses change only which filter settings feed the flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Client.Opportunity.LogPanel {
    public class FilteredLoadWorker : LoadWorker<ServerCluster.Opportunity.Opportunity> {
        public FilteredLoadWorker(ITreeListHost<NewEventArgs<ServerCluster.Opportunity.Opportunity>> host) : base(host, ServerProvider.Server.OpportunityDB, ServerCluster.Common.ItemType.Opportunity) {
        }
        /// <summary>
        /// A null value is treated as an empty stage list when querying.
        /// </summary>
        public IList<Guid> StageIds { get; set; }
        protected override IList<NewEventArgs<ServerCluster.Opportunity.Opportunity>> LoadDB(DateTime fromTimestamp) {
            var result = ReadFromDB(fromTimestamp);
            return result.Select(GetArgs).ToList();
        }
        /// <summary>
        /// The getters are private, so subclasses can only write these flags, and every load
        /// overwrites them through ResetFilter.
        /// </summary>
        protected bool ShowAssignedToMe { private get; set; }
        protected bool ShowCreatedByMe { private get; set; }
        protected bool ShowSharedWithMe { private get; set; }

        private IEnumerable<ServerCluster.Opportunity.Opportunity> ReadFromDB(DateTime dateTime) {
            // This refresh must run before the flag checks so that saved filter changes take
            // effect on the next load.
            ResetFilter();
            // Results of the enabled groups are appended in order assigned, created, shared with no
            // de-duplication, so an opportunity in several groups appears once per group.
            List<ServerCluster.Opportunity.Opportunity> result = new List<ServerCluster.Opportunity.Opportunity>();
            var stageIds = StageIds ?? new List<Guid>();
            // If all three flags are false, no query runs and the load returns an empty list.
            if (ShowAssignedToMe)
                result.AddRange(ServerProvider.Server.OpportunityDB.ReadAssignedToMe(new List<Guid>(), stageIds, Global.Global.LoginUserId, dateTime));
            if (ShowCreatedByMe)
                result.AddRange(ServerProvider.Server.OpportunityDB.ReadCreatedByMe(new List<Guid>(), stageIds, Global.Global.LoginUserId, dateTime));
            if (ShowSharedWithMe)
                result.AddRange(ServerProvider.Server.OpportunityDB.ReadSharedToMe(new List<Guid>(), stageIds, Global.Global.LoginUserId, dateTime));
            return result;
        }

        /// <summary>
        /// Reloads the filter configuration on every call, so each load reflects the currently
        /// saved settings.
        /// </summary>
        protected virtual void ResetFilter() {
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.LoadConfig();
            ShowAssignedToMe = filter.OpportunityAssignedToMe;
            ShowCreatedByMe = filter.OpportunityCreatedByMe;
            ShowSharedWithMe = filter.OpportunitySharedWithMe;
        }
    }

}
