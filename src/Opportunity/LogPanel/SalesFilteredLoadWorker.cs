/*
 * Works like FilteredLoadWorker but takes its three flags from the sales switches of the same
 * filter config instead of the opportunity ones. Only ResetFilter differs, so stage handling,
 * querying and de-duplication are inherited.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.BaseTreeList;

namespace Opportunity.LogPanel {
	using Opportunity = PELDEBEX.ServerCluster.Opportunity.Opportunity;

	public class SalesFilteredLoadWorker : FilteredLoadWorker {
		public SalesFilteredLoadWorker(ITreeListHost<NewEventArgs<Opportunity>> host, IList<Guid> stages) : base(host, stages) {}

		protected override void ResetFilter() {
			OpportunityFilter filter = OpportunityFilter.InstanceOf();
			filter.LoadConfig();
			ShowAssignedToMe = filter.SalesAssignedToMe;
			ShowCreatedByMe = filter.SalesCreatedByMe;
			ShowSharedWithMe = filter.SalesSharedWithMe;
		}
	}
}
