using System;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Generic
{
    /// <summary>An item as the lists show it: raised for a user, known or not yet loaded.</summary>
    [Serializable]
    public class NewEventArgs : EventArgs
    {
        public NewEventArgs(ItemBase item, Guid userId, bool isKnown)
        {
            Item = item;
            UserId = userId;
            IsKnown = isKnown;
            ParentID = string.Empty;
        }

        public ItemBase Item { get; private set; }
        public Guid UserId { get; private set; }
        public bool IsKnown { get; private set; }
        public string ParentID { get; set; }
        public int ImageIndex { get; set; }
        /// <summary>The key of the item's row.</summary>
        public string UID { get { return Item.Id.ToString(); } }
    }

    [Serializable]
    public class NewEventArgs<T> : NewEventArgs where T : ItemBase
    {
        public NewEventArgs(T item, Guid userId, bool isKnown) : base(item, userId, isKnown) { }
        public new T Item { get { return (T)base.Item; } }
    }

    /// <summary>A message of the server, such as OpportunityMessageType.Updated, with its item.</summary>
    public class MessageReceivedArgs<T, TMessage> : EventArgs
    {
        public MessageReceivedArgs(T item, TMessage messageType) { Item = item; MessageType = messageType; }
        public T Item { get; private set; }
        public TMessage MessageType { get; private set; }
    }
}
