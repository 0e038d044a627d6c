/*
 * Carries a link request: the target item and its kind, plus the event args of the items to link
 * and their kind. The kinds come from LinkedItemType, and all values are fixed by the constructor.
 */
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Default.EventArgs
{
    public enum LinkedItemType { Opportunity, Email, Calendar, Note, Task }

    /// <summary>Items to link to an item, such as e-mails dropped on an opportunity.</summary>
    public class LinkEventArgs<T, TLinked> : System.EventArgs where T : ItemBase where TLinked : NewEventArgs
    {
        public LinkEventArgs(T item, LinkedItemType itemType, TLinked[] linkedItems, LinkedItemType linkedType)
        {
            Item = item;
            ItemType = itemType;
            LinkedItems = linkedItems;
            LinkedType = linkedType;
        }

        public T Item { get; private set; }
        public LinkedItemType ItemType { get; private set; }
        public TLinked[] LinkedItems { get; private set; }
        public LinkedItemType LinkedType { get; private set; }
    }
}
