/*
 * Loads opportunities for a tree-list host from the opportunity database, filtered by stage and by
 * three user-config choices. Each LoadDB call runs GetItems, which first re-reads the filter
 * config through ResetFilter into three protected flags. It then runs only the enabled reads for
 * the logged-in user from the given timestamp, and maps each unique record through GetArgs.
 * Subclasses can override ResetFilter to take the flags from other config switches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Global;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;

namespace Opportunity.LogPanel {
	using Opportunity = PELDEBEX.ServerCluster.Opportunity.Opportunity;

	public class FilteredLoadWorker : LoadWorker<Opportunity> {
		private readonly IList<Guid> m_stages;

		public FilteredLoadWorker(ITreeListHost<NewEventArgs<Opportunity>> host, IList<Guid> stages)
			: base(host, ServerProvider.Server.OpportunityDB, ItemType.Opportunity) {
			KeepAllRecord = true;
			// A null list is stored as is; GetItems swaps it for an empty list on each call.
			m_stages = stages;
		}

		protected override IList<NewEventArgs<Opportunity>> LoadDB(DateTime fromTimestamp) {
			var opps = GetItems(fromTimestamp);
			return opps.Select(GetArgs).ToList();
		}

		protected bool ShowAssignedToMe { get; set;}
		protected bool ShowCreatedByMe { get; set;}
		protected bool ShowSharedWithMe { get; set;}
		
		protected virtual IEnumerable<Opportunity> GetItems(DateTime fromTimestamp) {
			// Runs before the reads so that every load follows the currently saved config rather
			// than values fixed at construction.
			ResetFilter();
			List<Opportunity> items = new List<Opportunity>();
			IList<Guid> stages = m_stages == null ? new List<Guid>() : m_stages;
			// Results of the three reads are appended in order; a record matching more than one
			// enabled choice is kept once, from its first read.
			if (ShowAssignedToMe)
				items.AddRange(ServerProvider.Server.OpportunityDB.ReadAssignedToMe(new List<Guid>(), stages, Global.LoginUserId, fromTimestamp));
			if (ShowCreatedByMe)
				items.AddRange(ServerProvider.Server.OpportunityDB.ReadCreatedByMe(new List<Guid>(), stages, Global.LoginUserId, fromTimestamp));
			if (ShowSharedWithMe)
				items.AddRange(ServerProvider.Server.OpportunityDB.ReadSharedToMe(new List<Guid>(), stages, Global.LoginUserId, fromTimestamp));
			// With none of the three choices enabled, no read runs and the result is empty.
			return items.GroupBy(x => x.Id).Select(x => x.First());
		}

		protected virtual void ResetFilter() {
			OpportunityFilter filter = OpportunityFilter.InstanceOf();
			filter.LoadConfig();
			ShowAssignedToMe = filter.OpportunityAssignedToMe;
			ShowCreatedByMe = filter.OpportunityCreatedByMe;
			ShowSharedWithMe = filter.OpportunitySharedWithMe;
		}
	}
}
