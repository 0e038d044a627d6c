/*
 * Immutable record of one toolbar command. The constructor takes every value once, and the private
 * setters mean nothing outside the class can change them later.
 */
using System;
using DevExpress.XtraBars;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Library.BasePanels
{
    /// <summary>A command of a panel's toolbar: its texts, icon, what it does and when it is enabled.</summary>
    public class CommandInfo
    {
        public CommandInfo(string captionId, string hintId, int iconIndex, bool showCaption, bool beginGroup,
            Action<BarItem, AccessRight> execute, Action<BarItem, AccessRight> update, bool? isChecked)
        {
            CaptionId = captionId;
            HintId = hintId;
            IconIndex = iconIndex;
            ShowCaption = showCaption;
            BeginGroup = beginGroup;
            Execute = execute;
            // Execute and Update both receive a BarItem and an AccessRight; null delegates are
            // stored as given.
            Update = update;
            // A null isChecked is kept as null, separate from false.
            Checked = isChecked;
        }

        public string CaptionId { get; private set; }
        public string HintId { get; private set; }
        public int IconIndex { get; private set; }
        public bool ShowCaption { get; private set; }
        public bool BeginGroup { get; private set; }
        public Action<BarItem, AccessRight> Execute { get; private set; }
        public Action<BarItem, AccessRight> Update { get; private set; }
        public bool? Checked { get; private set; }
    }
}
