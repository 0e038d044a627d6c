using System;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.ServerCluster.Client
{
    /// <summary>A message the server pushes to the client, such as OpportunityMessageType.Updated with the opportunity.</summary>
    public class ServerMessageEventArgs : EventArgs
    {
        public ServerMessageEventArgs(object messageType, object item) { MessageType = messageType; Item = item; }
        public object MessageType { get; private set; }
        public object Item { get; private set; }
    }

    /// <summary>The server as the client sees it: its DBs and its messages.</summary>
    public interface IServer
    {
        IOpportunityDB OpportunityDB { get; }
        IOpportunityPropertyDB OpportunityPropertyDB { get; }
        ICurrencyDB CurrencyDB { get; }
        IItemRelationDB ItemRelationDB { get; }
        IEntityDB EntityDB { get; }
        event EventHandler<ServerMessageEventArgs> MessageReceived;
    }
}
