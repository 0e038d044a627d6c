/*
 * Describes one request for the background manager: which list it concerns, whether to accept or
 * add an item, the item's type and id, and any extra data and event args. Every value is set once
 * by the constructor and only read afterwards.
 */
using System;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Framework.Background.Types
{
    public enum RequestType { Accept, AddItem }

    /// <summary>A request for the background manager about one item of a list.</summary>
    public class RequestInfo
    {
        public RequestInfo(object list, RequestType requestType, ItemType itemType, Guid itemId, object data, System.EventArgs args)
        {
            List = list;
            RequestType = requestType;
            ItemType = itemType;
            ItemId = itemId;
            Data = data;
            Args = args;
        }

        public object List { get; private set; }
        public RequestType RequestType { get; private set; }
        public ItemType ItemType { get; private set; }
        public Guid ItemId { get; private set; }
        public object Data { get; private set; }
        public System.EventArgs Args { get; private set; }
    }
}
