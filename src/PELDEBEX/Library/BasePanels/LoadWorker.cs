using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BasePanels
{
    /// <summary>Loads the items of a log panel's list.</summary>
    public abstract class LoadWorker<T> where T : ItemBase
    {
        protected LoadWorker(ITreeListHost<NewEventArgs<T>> host, IBaseDB<T> database, ItemType itemType)
        {
            Host = host;
            Database = database;
            ItemType = itemType;
        }

        protected ITreeListHost<NewEventArgs<T>> Host { get; private set; }
        protected IBaseDB<T> Database { get; private set; }
        protected ItemType ItemType { get; private set; }

        /// <summary>Keeps every record the DB read returns; otherwise an item read twice is listed from its first record.</summary>
        public bool KeepAllRecord { get; set; }

        protected abstract IList<NewEventArgs<T>> LoadDB(DateTime fromTimestamp);

        protected NewEventArgs<T> GetArgs(T item)
        {
            return new NewEventArgs<T>(item, Client.Global.Global.LoginUserId, true);
        }

        /// <summary>Every item since the earliest date the DB keeps, through the host's filter when it allows one.</summary>
        public IList<NewEventArgs<T>> Run()
        {
            IEnumerable<NewEventArgs<T>> records = LoadDB(Constants.SqlMinimumDateTime);
            if (!KeepAllRecord)
                records = records.GroupBy(x => x.UID).Select(x => x.First());
            if (Host.IsFilteringAllowed())
                records = records.Where(Host.IsArgsVisible);
            return records.ToList();
        }
    }

    /// <summary>Records on the server the links of items to an item of a list.</summary>
    public class LinkWorker<T, TLinked> where T : ItemBase where TLinked : NewEventArgs
    {
        private readonly BaseTreeList<T> m_list;

        public LinkWorker(BaseTreeList<T> list)
        {
            m_list = list;
        }

        /// <summary>Links each item; then, with refreshRow, fills the item's row again.</summary>
        public void Run(LinkEventArgs<T, TLinked> args, bool refreshRow, bool background, Form owner)
        {
            foreach (var linked in args.LinkedItems)
                ServerProvider.Server.ItemRelationDB.Add(new ItemRelation
                {
                    LeftType = (EntityType)Enum.Parse(typeof(EntityType), args.ItemType.ToString()),
                    LeftId = args.Item.Id,
                    RightType = (ItemType)Enum.Parse(typeof(ItemType), args.LinkedType.ToString()),
                    RightId = linked.Item.Id,
                    OwnerId = Client.Global.Global.LoginUserId
                });
            var row = m_list.FindArgs(args.Item.Id.ToString());
            if (refreshRow && row != null)
                m_list.UpdateArgs(row);
        }
    }
}
