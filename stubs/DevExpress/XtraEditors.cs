// Stand-in for the DevExpress editors that the tree list and the bar items use: the picture edit of an icon column
// and the checked combo of a bar edit item, whose entries are CheckedListBoxItems.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default, NoBorder }

    public enum PictureSizeMode { Clip, Stretch, Zoom }

    public class CheckedListBoxItem
    {
        public CheckedListBoxItem(object value, string description, CheckState checkState)
        {
            Value = value;
            Description = description;
            CheckState = checkState;
        }

        public object Value { get; set; }
        public string Description { get; set; }
        public CheckState CheckState { get; set; }
    }
}

namespace DevExpress.XtraEditors.Repository
{
    using DevExpress.XtraEditors.Controls;

    public abstract class RepositoryItem
    {
        public string Name { get; set; }
    }

    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public BorderStyles BorderStyle { get; set; }
        public PictureSizeMode SizeMode { get; set; }
    }

    public class RepositoryItemCheckedComboBoxEdit : RepositoryItem
    {
        private readonly List<CheckedListBoxItem> m_items = new List<CheckedListBoxItem>();

        public List<CheckedListBoxItem> Items { get { return m_items; } }

        public IList<CheckedListBoxItem> GetItems()
        {
            return m_items;
        }

        /// <summary>Checks the entries whose values stand in a comma list such as "1,4", and unchecks the others.</summary>
        public void SetCheckedItems(object value)
        {
            var values = Convert.ToString(value).Split(',').Select(x => x.Trim()).ToList();
            foreach (var item in m_items)
                item.CheckState = values.Contains(Convert.ToString(item.Value)) ? CheckState.Checked : CheckState.Unchecked;
        }
    }
}
