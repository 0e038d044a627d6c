// Stand-in for the DevExpress tree list on a details ListView: it shows the rows of its DataTable in its visible
// columns, sorts by a column's SortOrder (a header click sorts by that column) through CompareNodeValues, and keeps
// a focused node and a multiple selection.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;

namespace DevExpress.XtraTreeList.Nodes
{
    public class TreeListNode
    {
        internal TreeListNode(DataRow row) { Row = row; }
        internal DataRow Row { get; private set; }

        public object GetValue(string fieldName)
        {
            return Row.RowState == DataRowState.Detached || Row.RowState == DataRowState.Deleted ? null : Row[fieldName];
        }
    }
}

namespace DevExpress.XtraTreeList.Columns
{
    public class OptionsColumn
    {
        public bool AllowEdit { get; set; }
        public bool AllowFocus { get; set; }
        public bool AllowMove { get; set; }
        public bool AllowMoveToCustomizationForm { get; set; }
        public bool AllowSize { get; set; } = true;
        public bool AllowSort { get; set; } = true;
        public bool FixedWidth { get; set; }
        public bool ReadOnly { get; set; }
        public bool ShowInCustomizationForm { get; set; }
    }

    public class TreeListColumn
    {
        private readonly Action m_changed;
        private string m_caption;
        private int m_width = 100;
        private bool m_visible = true;
        private SortOrder m_sortOrder;

        internal TreeListColumn(string fieldName, Action changed)
        {
            FieldName = fieldName;
            m_caption = fieldName;
            m_changed = changed;
        }

        public string FieldName { get; private set; }
        public FormatInfo Format { get; } = new FormatInfo();
        public OptionsColumn OptionsColumn { get; } = new OptionsColumn();
        /// <summary>
        /// ColumnEdit is stored but never used by the view, so no in-place editors appear, and of
        /// the column options only AllowSort has an effect here, unlike DevExpress.
        /// </summary>
        public RepositoryItem ColumnEdit { get; set; }
        public string Caption { get { return m_caption; } set { m_caption = value; m_changed(); } }
        public int Width { get { return m_width; } set { m_width = value; m_changed(); } }
        public bool Visible { get { return m_visible; } set { m_visible = value; m_changed(); } }
        public SortOrder SortOrder { get { return m_sortOrder; } set { m_sortOrder = value; m_changed(); } }
    }

    public class TreeListColumnCollection : Collection<TreeListColumn>
    {
        public TreeListColumn this[string fieldName] { get { return this.FirstOrDefault(x => x.FieldName == fieldName); } }
    }
}

namespace DevExpress.XtraTreeList
{
    public class CompareNodeValuesEventArgs : EventArgs
    {
        public CompareNodeValuesEventArgs(TreeListNode node1, TreeListNode node2, TreeListColumn column, int result)
        {
            Node1 = node1; Node2 = node2; Column = column; Result = result;
        }
        public TreeListNode Node1 { get; private set; }
        public TreeListNode Node2 { get; private set; }
        public TreeListColumn Column { get; private set; }
        public int Result { get; set; }
    }

    public delegate void CompareNodeValuesEventHandler(object sender, CompareNodeValuesEventArgs e);

    public class TreeListHitInfo
    {
        public TreeListNode Node { get; internal set; }
    }

    public class TreeList : UserControl
    {
        private readonly ListView m_view = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false, Dock = DockStyle.Fill };
        private readonly Dictionary<DataRow, TreeListNode> m_nodes = new Dictionary<DataRow, TreeListNode>();
        private DataTable m_table;
        private bool m_building;

        public TreeList()
        {
            m_view.SmallImageList = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
            Controls.Add(m_view);
            m_view.ColumnClick += OnColumnClick;
            m_view.SelectedIndexChanged += (s, e) => { if (!m_building && SelectionChanged != null) SelectionChanged(this, EventArgs.Empty); };
            m_view.DoubleClick += (s, e) => OnDoubleClick(e);
            m_view.DragEnter += (s, e) => OnDragEnter(e);
            m_view.DragOver += (s, e) => OnDragOver(e);
            m_view.DragDrop += (s, e) => OnDragDrop(e);
        }

        public TreeListColumnCollection Columns { get; } = new TreeListColumnCollection();
        public string KeyFieldName { get; set; }
        public string ParentFieldName { get; set; }
        public string ImageIndexFieldName { get; set; }

        public event CompareNodeValuesEventHandler CompareNodeValues;
        public event EventHandler SelectionChanged;

        public override bool AllowDrop { get { return m_view.AllowDrop; } set { m_view.AllowDrop = value; } }

        /// <summary>A DataTable; its columns but the key, parent and image index fields become the tree list's columns.</summary>
        public object DataSource
        {
            get { return m_table; }
            set
            {
                // Only a DataTable is accepted, and the cast throws for anything else; DevExpress
                // also binds lists and other data sources.
                m_table = (DataTable)value;
                Columns.Clear();
                // ParentFieldName builds no hierarchy here: every row becomes a top-level item,
                // and the field only keeps its column hidden, whereas DevExpress nests nodes by
                // it.
                foreach (DataColumn column in m_table.Columns)
                    if (column.ColumnName != KeyFieldName && column.ColumnName != ParentFieldName && column.ColumnName != ImageIndexFieldName)
                        Columns.Add(new TreeListColumn(column.ColumnName, RefreshDataSource));
                m_table.RowChanged += (s, e) => RefreshDataSource();
                m_table.RowDeleted += (s, e) => RefreshDataSource();
                m_table.TableCleared += (s, e) => RefreshDataSource();
                RefreshDataSource();
            }
        }

        /// <summary>The nodes in the order they are shown.</summary>
        public IList<TreeListNode> Nodes { get { return m_view.Items.Cast<ListViewItem>().Select(x => (TreeListNode)x.Tag).ToList(); } }

        public IList<TreeListNode> Selection { get { return m_view.SelectedItems.Cast<ListViewItem>().Select(x => (TreeListNode)x.Tag).ToList(); } }

        /// <summary>
        /// This property is read-only here, and with no focused item it falls back to the first
        /// selected one; DevExpress also lets FocusedNode be set.
        /// </summary>
        public TreeListNode FocusedNode
        {
            get
            {
                var item = m_view.FocusedItem ?? m_view.SelectedItems.Cast<ListViewItem>().FirstOrDefault();
                return item == null ? null : (TreeListNode)item.Tag;
            }
        }

        /// <summary>
        /// The key is looked up with DataRowCollection.Find, so the table needs a primary key,
        /// because Find throws without one, and KeyFieldName plays no part; DevExpress searches by
        /// KeyFieldName.
        /// </summary>
        public TreeListNode FindNodeByKeyID(object key)
        {
            var row = m_table == null ? null : m_table.Rows.Find(key);
            return row == null ? null : Node(row);
        }

        /// <summary>The node at a point in the tree list's client coordinates.</summary>
        public TreeListHitInfo CalcHitInfo(Point point)
        {
            var item = m_view.GetItemAt(point.X, point.Y);
            return new TreeListHitInfo { Node = item == null ? null : (TreeListNode)item.Tag };
        }

        private TreeListNode Node(DataRow row)
        {
            TreeListNode node;
            if (!m_nodes.TryGetValue(row, out node))
                m_nodes[row] = node = new TreeListNode(row);
            return node;
        }

        private void OnColumnClick(object sender, ColumnClickEventArgs e)
        {
            var column = (TreeListColumn)m_view.Columns[e.Column].Tag;
            if (!column.OptionsColumn.AllowSort)
                return;
            var order = column.SortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending;
            foreach (var other in Columns)
                other.SortOrder = SortOrder.None;
            column.SortOrder = order;
        }

        private static int CompareValues(object x, object y)
        {
            if (x == null || x is DBNull) return y == null || y is DBNull ? 0 : -1;
            if (y == null || y is DBNull) return 1;
            var comparable = x as IComparable;
            return comparable != null && x.GetType() == y.GetType() ? comparable.CompareTo(y) : 0;
        }

        private int Compare(TreeListNode node1, TreeListNode node2, TreeListColumn column)
        {
            var e = new CompareNodeValuesEventArgs(node1, node2, column, CompareValues(node1.GetValue(column.FieldName), node2.GetValue(column.FieldName)));
            if (CompareNodeValues != null)
                CompareNodeValues(this, e);
            return column.SortOrder == SortOrder.Descending ? -e.Result : e.Result;
        }

        /// <summary>Shows the table's rows again, sorted, keeping the selection and the focus.</summary>
        public void RefreshDataSource()
        {
            if (m_table == null || m_building)
                return;
            m_building = true;
            var selected = new HashSet<TreeListNode>(Selection);
            var focused = m_view.FocusedItem == null ? null : m_view.FocusedItem.Tag;
            m_view.BeginUpdate();
            m_view.Items.Clear();
            m_view.Columns.Clear();
            var columns = Columns.Where(x => x.Visible).ToList();
            foreach (var column in columns)
                m_view.Columns.Add(new ColumnHeader { Text = column.Caption, Width = column.Width, Tag = column });
            var nodes = m_table.Rows.Cast<DataRow>().Where(x => x.RowState != DataRowState.Deleted).Select(Node).ToList();
            // Only the first column with a SortOrder is used; DevExpress can sort by several
            // columns at once.
            var sortColumn = Columns.FirstOrDefault(x => x.SortOrder != SortOrder.None);
            if (sortColumn != null)
                nodes = nodes.OrderBy(x => x, Comparer<TreeListNode>.Create((a, b) => Compare(a, b, sortColumn))).ToList();
            foreach (var node in nodes)
            {
                var item = new ListViewItem { Tag = node };
                for (int i = 0; i < columns.Count; i++)
                {
                    var value = node.GetValue(columns[i].FieldName);
                    var image = value as Image;
                    var text = image != null || value is DBNull ? string.Empty : columns[i].Format.Format(value);
                    if (i == 0)
                        item.Text = text;
                    else
                        item.SubItems.Add(text);
                    // Icons come only from Image values in the first visible column;
                    // ImageIndexFieldName is just hidden, unlike DevExpress, which reads image
                    // indexes from that field.
                    if (i == 0 && image != null)
                    {
                        if (!m_view.SmallImageList.Images.ContainsKey(image.GetHashCode().ToString()))
                            m_view.SmallImageList.Images.Add(image.GetHashCode().ToString(), image);
                        item.ImageKey = image.GetHashCode().ToString();
                    }
                }
                m_view.Items.Add(item);
                item.Selected = selected.Contains(node);
                if (node == focused)
                    item.Focused = true;
            }
            m_view.EndUpdate();
            m_building = false;
        }
    }
}
