/*
 * Wraps a server so tests can count stage and currency loads. Every DB and the message event pass
 * straight to the wrapped server. The property and currency DBs are the exception: they return
 * this object, so their LoadAll calls go through the counting methods below.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Tests
{
    /// <summary>Counts the client's loads of stages and currencies from the server it wraps.</summary>
    public class CountingServer : IServer, IOpportunityPropertyDB, ICurrencyDB
    {
        private readonly IServer m_server;
        public CountingServer(IServer server) { m_server = server; }
        /// <summary>
        /// Running totals of LoadAll calls made through this wrapper; nothing here resets them.
        /// </summary>
        public int PropertyLoads, CurrencyLoads;
        public IOpportunityDB OpportunityDB { get { return m_server.OpportunityDB; } }
        public IOpportunityPropertyDB OpportunityPropertyDB { get { return this; } }
        public ICurrencyDB CurrencyDB { get { return this; } }
        public IItemRelationDB ItemRelationDB { get { return m_server.ItemRelationDB; } }
        public IEntityDB EntityDB { get { return m_server.EntityDB; } }
        public event EventHandler<ServerMessageEventArgs> MessageReceived { add { m_server.MessageReceived += value; } remove { m_server.MessageReceived -= value; } }
        /// <summary>
        /// The count is taken before forwarding, so a load that throws still counts.
        /// </summary>
        IDictionary<Guid, OpportunityProperty> IOpportunityPropertyDB.LoadAll() { PropertyLoads++; return m_server.OpportunityPropertyDB.LoadAll(); }
        IDictionary<Guid, Currency> ICurrencyDB.LoadAll() { CurrencyLoads++; return m_server.CurrencyDB.LoadAll(); }
    }
}
