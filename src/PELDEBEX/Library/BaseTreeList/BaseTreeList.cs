using System.Collections.Generic;
using System.Data;
using System.Linq;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Nodes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Library.BaseTreeList
{
    /// <summary>What a list asks of the panel that shows it.</summary>
    public interface ITreeListHost<TArgs>
    {
        DataTable GetDataTable();
        bool GetDataRow(TArgs args, DataRow row);
        void CustomizeColumns();
        bool IsArgsVisible(TArgs args);
        /// <summary>Whether loaded items pass IsArgsVisible before they are listed.</summary>
        bool IsFilteringAllowed();
    }

    /// <summary>A tree list of items: one row per item, filled by the host, found back by its UID.</summary>
    public class BaseTreeList<T> : TreeList where T : ItemBase
    {
        private readonly ITreeListHost<NewEventArgs<T>> m_host;
        private readonly Dictionary<string, NewEventArgs<T>> m_args = new Dictionary<string, NewEventArgs<T>>();

        public BaseTreeList(ITreeListHost<NewEventArgs<T>> host)
        {
            m_host = host;
        }

        private DataTable Table { get { return (DataTable)DataSource; } }

        public IEnumerable<NewEventArgs<T>> SelectionArgs { get { return Selection.Select(FindArgs).Where(x => x != null).ToList(); } }

        /// <summary>Adds the item's row, or fills it again when the item is listed already.</summary>
        public void AddArgs(NewEventArgs<T> args)
        {
            m_args[args.UID] = args;
            var row = Table.Rows.Find(args.UID);
            if (row == null)
            {
                row = Table.NewRow();
                m_host.GetDataRow(args, row);
                Table.Rows.Add(row);
                return;
            }
            row.BeginEdit();
            foreach (DataColumn column in Table.Columns)
                if (!Table.PrimaryKey.Contains(column))
                    row[column] = System.DBNull.Value;
            m_host.GetDataRow(args, row);
            row.EndEdit();
        }

        /// <summary>Fills the item's row again; an item that is not listed stays out.</summary>
        public void UpdateArgs(NewEventArgs<T> args)
        {
            if (FindArgs(args.UID) != null)
                AddArgs(args);
        }

        public void UpdateArgsRange(IEnumerable<NewEventArgs<T>> range, bool refreshRows, bool keepSelection)
        {
            foreach (var args in range.ToList())
                UpdateArgs(args);
        }

        public void RemoveArgs(NewEventArgs<T> args)
        {
            m_args.Remove(args.UID);
            var row = Table.Rows.Find(args.UID);
            if (row != null)
                Table.Rows.Remove(row);
        }

        public void ClearArgs()
        {
            m_args.Clear();
            Table.Clear();
        }

        public NewEventArgs<T> FindArgs(string uid)
        {
            NewEventArgs<T> args;
            return uid != null && m_args.TryGetValue(uid, out args) ? args : null;
        }

        public NewEventArgs<T> FindArgs(TreeListNode node)
        {
            return node == null ? null : FindArgs(node.GetValue(KeyFieldName) as string);
        }
    }
}
