// Stand-in for DevExpress.XtraBars on a plain ToolStrip: a button item is a toolbar button, a sub item a drop-down
// of check items, an edit item with a checked combo a drop-down of checkable entries.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraBars
{
    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item) { Item = item; }
        public BarItem Item { get; private set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    public abstract class BarItem
    {
        protected BarItem(ToolStripItem item)
        {
            ToolStripItem = item;
            item.Click += (s, e) => { if (ItemClick != null) ItemClick(this, new ItemClickEventArgs(this)); };
        }

        public ToolStripItem ToolStripItem { get; private set; }
        public object Tag { get; set; }
        public string Caption { get { return ToolStripItem.Text; } set { ToolStripItem.Text = value; } }
        public string Hint { get { return ToolStripItem.ToolTipText; } set { ToolStripItem.ToolTipText = value; } }
        public bool Enabled { get { return ToolStripItem.Enabled; } set { ToolStripItem.Enabled = value; } }
        public Image Glyph { get { return ToolStripItem.Image; } set { ToolStripItem.Image = value; } }

        public event ItemClickEventHandler ItemClick;

        public void PerformClick()
        {
            ToolStripItem.PerformClick();
        }
    }

    public class BarButtonItem : BarItem
    {
        public BarButtonItem() : base(new ToolStripButton()) { }
    }

    public class BarCheckItem : BarItem
    {
        public BarCheckItem() : base(new ToolStripMenuItem { CheckOnClick = true })
        {
            MenuItem.CheckedChanged += (s, e) => { if (CheckedChanged != null) CheckedChanged(this, new ItemClickEventArgs(this)); };
        }

        private ToolStripMenuItem MenuItem { get { return (ToolStripMenuItem)ToolStripItem; } }
        public bool Checked { get { return MenuItem.Checked; } set { MenuItem.Checked = value; } }
        public event ItemClickEventHandler CheckedChanged;
    }

    public class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item, bool beginGroup) { Item = item; BeginGroup = beginGroup; }
        public BarItem Item { get; private set; }
        public bool BeginGroup { get; private set; }
    }

    /// <summary>The links of a bar or a sub item; each link added shows its item in the given strip.</summary>
    public class LinksInfo : Collection<LinkPersistInfo>
    {
        private readonly ToolStripItemCollection m_strip;

        public LinksInfo(ToolStripItemCollection strip) { m_strip = strip; }

        protected override void InsertItem(int index, LinkPersistInfo item)
        {
            base.InsertItem(index, item);
            if (item.BeginGroup && m_strip.Count > 0)
                m_strip.Add(new ToolStripSeparator());
            m_strip.Add(item.Item.ToolStripItem);
        }
    }

    public class Bar : ToolStrip
    {
        public Bar() { LinksPersistInfo = new LinksInfo(Items); }
        public LinksInfo LinksPersistInfo { get; private set; }
    }

    public class BarLinkContainerItem : BarItem
    {
        public BarLinkContainerItem() : base(new ToolStripDropDownButton())
        {
            LinksPersistInfo = new LinksInfo(((ToolStripDropDownButton)ToolStripItem).DropDownItems);
        }

        public LinksInfo LinksPersistInfo { get; private set; }
    }

    public class BarSubItem : BarLinkContainerItem { }

    /// <summary>An edit item: with a checked combo it drops down one checkable entry per combo item.</summary>
    public class BarEditItem : BarItem
    {
        private RepositoryItem m_edit;
        private bool m_settingValue;

        public BarEditItem() : base(new ToolStripDropDownButton())
        {
            // The drop-down stays open while entries are checked.
            DropDown.DropDown.Closing += (s, e) => e.Cancel = e.CloseReason == ToolStripDropDownCloseReason.ItemClicked;
        }

        private ToolStripDropDownButton DropDown { get { return (ToolStripDropDownButton)ToolStripItem; } }
        private RepositoryItemCheckedComboBoxEdit CheckedCombo { get { return m_edit as RepositoryItemCheckedComboBoxEdit; } }

        public event EventHandler EditValueChanged;

        public RepositoryItem Edit
        {
            get { return m_edit; }
            set
            {
                m_edit = value;
                DropDown.DropDownItems.Clear();
                if (CheckedCombo == null)
                    return;
                foreach (CheckedListBoxItem item in CheckedCombo.Items)
                {
                    var entry = item;
                    var menuItem = new ToolStripMenuItem(entry.Description) { CheckOnClick = true, Tag = entry, Checked = entry.CheckState == CheckState.Checked };
                    menuItem.CheckedChanged += (s, e) =>
                    {
                        entry.CheckState = menuItem.Checked ? CheckState.Checked : CheckState.Unchecked;
                        if (EditValueChanged != null && !m_settingValue) EditValueChanged(this, EventArgs.Empty);
                    };
                    DropDown.DropDownItems.Add(menuItem);
                }
            }
        }

        /// <summary>For a checked combo, checks the entries whose values it lists.</summary>
        public object EditValue
        {
            // There is only a setter here, and it does nothing unless Edit is a checked combo; in
            // DevExpress, EditValue can also be read and holds any value.
            set
            {
                if (CheckedCombo == null)
                    return;
                CheckedCombo.SetCheckedItems(value);
                m_settingValue = true;
                foreach (var menuItem in DropDown.DropDownItems.OfType<ToolStripMenuItem>())
                    menuItem.Checked = ((CheckedListBoxItem)menuItem.Tag).CheckState == CheckState.Checked;
                m_settingValue = false;
            }
        }
    }
}
