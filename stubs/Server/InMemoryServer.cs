// Stand-in for the CRM server: keeps the data of a JSON file in memory, answers the client's DB calls from it,
// applies the client's changes, writes them back to the file, and pushes Created/Updated/Deleted opportunity
// messages, also when the file is edited on disk while the program runs (that stands for other users' changes).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Server.Stub
{
    public class ServerData
    {
        public List<Entity> Users { get; set; } = new List<Entity>();
        public List<Entity> Entities { get; set; } = new List<Entity>();
        public List<OpportunityProperty> OpportunityProperties { get; set; } = new List<OpportunityProperty>();
        public List<Currency> Currencies { get; set; } = new List<Currency>();
        public List<Opportunity> Opportunities { get; set; } = new List<Opportunity>();
        public List<ItemRelation> ItemRelations { get; set; } = new List<ItemRelation>();
    }

    public class InMemoryServer : IServer, IOpportunityDB, IOpportunityPropertyDB, ICurrencyDB, IItemRelationDB, IEntityDB
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        private readonly object m_lock = new object();
        private readonly string m_path;
        private ServerData m_data;
        private FileSystemWatcher m_watcher;

        public event EventHandler<ServerMessageEventArgs> MessageReceived;

        public InMemoryServer(string path)
        {
            m_path = Path.GetFullPath(path);
            m_data = Read();
            m_watcher = new FileSystemWatcher(Path.GetDirectoryName(m_path), Path.GetFileName(m_path));
            m_watcher.Changed += (s, e) => Reload();
            m_watcher.EnableRaisingEvents = true;
        }

        public IList<Entity> Users { get { lock (m_lock) return Clone(m_data.Users); } }

        public IOpportunityDB OpportunityDB { get { return this; } }
        public IOpportunityPropertyDB OpportunityPropertyDB { get { return this; } }
        public ICurrencyDB CurrencyDB { get { return this; } }
        public IItemRelationDB ItemRelationDB { get { return this; } }
        public IEntityDB EntityDB { get { return this; } }

        private ServerData Read()
        {
            string text;
            // Read without locking out whoever is editing the file.
            using (var reader = new StreamReader(new FileStream(m_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                text = reader.ReadToEnd();
            var data = JsonConvert.DeserializeObject<ServerData>(text, JsonSettings);
            data.Users.ForEach(u => u.EntityType = EntityType.User);
            return data;
        }

        /// <summary>Takes the file's data and tells the client what changed in it, as other users' changes.</summary>
        private void Reload()
        {
            var messages = new List<ServerMessageEventArgs>();
            lock (m_lock) // not while the server writes the file itself
            {
                ServerData data = null;
                for (int i = 0; data == null && i < 10; i++)
                {
                    try { data = Read(); }
                    catch (Exception) { Thread.Sleep(100); } // the file may still be being written
                }
                if (data == null)
                    return;
                var old = m_data.Opportunities.ToDictionary(x => x.Id);
                m_data = data;
                foreach (var opp in data.Opportunities)
                {
                    Opportunity before;
                    old.TryGetValue(opp.Id, out before);
                    if (opp.IsRemoved)
                    {
                        if (before != null && !before.IsRemoved)
                            messages.Add(Message(OpportunityMessageType.Deleted, opp));
                    }
                    else if (before == null || before.IsRemoved)
                        messages.Add(Message(OpportunityMessageType.Created, opp));
                    else if (JsonConvert.SerializeObject(before, JsonSettings) != JsonConvert.SerializeObject(opp, JsonSettings))
                        messages.Add(Message(OpportunityMessageType.Updated, opp));
                    old.Remove(opp.Id);
                }
                messages.AddRange(old.Values.Where(x => !x.IsRemoved).Select(x => Message(OpportunityMessageType.Deleted, x)));
            }
            messages.ForEach(Send);
        }

        /// <summary>Writes the data back to the file, in the form that Read reads, so that the file stays the server's store.</summary>
        private void Save()
        {
            File.WriteAllText(m_path, JsonConvert.SerializeObject(m_data, Formatting.Indented, JsonSettings));
        }

        private static T Clone<T>(T value)
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value, JsonSettings), JsonSettings);
        }

        private Opportunity ForClient(Opportunity opp)
        {
            var copy = Clone(opp);
            copy.LinkedTo = m_data.ItemRelations.Where(r => r.RightType == ItemType.Opportunity && r.RightId == opp.Id)
                .Select(r => new EntityBase(r.LeftType, r.LeftId)).ToList();
            return copy;
        }

        private ServerMessageEventArgs Message(OpportunityMessageType type, Opportunity opp)
        {
            return new ServerMessageEventArgs(type, ForClient(opp));
        }

        private void Send(ServerMessageEventArgs message)
        {
            var handler = MessageReceived;
            if (handler != null)
                handler(this, message);
        }

        private Opportunity Find(Guid id)
        {
            var opp = m_data.Opportunities.FirstOrDefault(x => x.Id == id);
            if (opp == null)
                throw new ArgumentException("No opportunity " + id);
            return opp;
        }

        /// <summary>Applies a change to one opportunity, writes it to the file and sends the message about it.</summary>
        private void Change(Guid id, OpportunityMessageType type, Action<Opportunity> change)
        {
            ServerMessageEventArgs message;
            lock (m_lock)
            {
                var opp = Find(id);
                change(opp);
                Save();
                message = Message(type, opp);
            }
            Send(message);
        }

        private IList<Opportunity> ReadOpportunities(IList<Guid> typeIds, IList<Guid> stageIds, DateTime fromTimestamp, Func<Opportunity, bool> userRule)
        {
            lock (m_lock)
                return m_data.Opportunities.Where(x => !x.IsRemoved && stageIds.Contains(x.StageId) && x.CreatedOn >= fromTimestamp
                        && (typeIds.Count == 0 || typeIds.Contains(x.TypeId)) && userRule(x))
                    .Select(ForClient).ToList();
        }

        public IList<Opportunity> ReadAssignedToMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp)
        {
            return ReadOpportunities(typeIds, stageIds, fromTimestamp, x => x.AssignedTo.Contains(userId));
        }

        public IList<Opportunity> ReadCreatedByMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp)
        {
            return ReadOpportunities(typeIds, stageIds, fromTimestamp, x => x.OwnerId == userId);
        }

        public IList<Opportunity> ReadSharedToMe(IList<Guid> typeIds, IList<Guid> stageIds, Guid userId, DateTime fromTimestamp)
        {
            return ReadOpportunities(typeIds, stageIds, fromTimestamp, x => x.OwnerId != userId && !x.AssignedTo.Contains(userId));
        }

        public IList<Guid> GetAssignees(Guid id)
        {
            lock (m_lock)
                return Find(id).AssignedTo.ToList();
        }

        public void UpdateAssigneees(Guid id, IList<Guid> userIds)
        {
            Change(id, OpportunityMessageType.Updated, x => x.AssignedTo = userIds.ToList());
        }

        public void MarkAsRemoved(Guid id)
        {
            Change(id, OpportunityMessageType.Deleted, x => x.IsRemoved = true);
        }

        public void Delete(Guid id)
        {
            Change(id, OpportunityMessageType.Deleted, x => m_data.Opportunities.Remove(x));
        }

        IDictionary<Guid, OpportunityProperty> IOpportunityPropertyDB.LoadAll()
        {
            lock (m_lock)
                return Clone(m_data.OpportunityProperties).ToDictionary(x => x.Id);
        }

        IDictionary<Guid, Currency> ICurrencyDB.LoadAll()
        {
            lock (m_lock)
                return Clone(m_data.Currencies).ToDictionary(x => x.Id);
        }

        IList<Entity> IEntityDB.LoadAll()
        {
            lock (m_lock)
                return Clone(m_data.Users.Concat(m_data.Entities).ToList());
        }

        public IList<ItemRelation> ListAll(Guid userId, ItemType itemType, Guid id)
        {
            return ListAll(itemType, id).Where(x => x.OwnerId == userId).ToList();
        }

        public IList<ItemRelation> ListAllShared(Guid userId, ItemType itemType, Guid id)
        {
            return ListAll(itemType, id).Where(x => x.OwnerId != userId).ToList();
        }

        public IList<ItemRelation> ListAll(ItemType itemType, Guid id)
        {
            lock (m_lock)
                return Clone(m_data.ItemRelations.Where(x => x.RightType == itemType && x.RightId == id).ToList());
        }

        /// <summary>Records a link; an opportunity on the left must still exist.</summary>
        public void Add(ItemRelation relation)
        {
            lock (m_lock)
            {
                if (relation.LeftType == EntityType.Opportunity && Find(relation.LeftId).IsRemoved)
                    throw new ArgumentException("The opportunity " + relation.LeftId + " has been removed");
                m_data.ItemRelations.Add(Clone(relation));
                Save();
            }
        }
    }
}
