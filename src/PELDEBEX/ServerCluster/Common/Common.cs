using System;
using System.Collections.Generic;

namespace PELDEBEX.ServerCluster.Common
{
    /// <summary>Kinds of entities that items are linked to and that the entity cache resolves.</summary>
    public enum EntityType { User, Account, Contact, Opportunity, Email, Calendar, Note, Task }

    /// <summary>Kinds of items the server keeps.</summary>
    public enum ItemType { Opportunity, Sales, Email, Calendar, Note, Task }

    /// <summary>Rights of the client's administration settings.</summary>
    public enum Permission { AllowDeleteItems }

    public static class Constants
    {
        /// <summary>The smallest date the database stores; a date at or below it counts as not set.</summary>
        public static readonly DateTime SqlMinimumDateTime = new DateTime(1753, 1, 1);
    }

    /// <summary>An item of the server: an opportunity, a task, an e-mail, ...</summary>
    [Serializable]
    public abstract class ItemBase
    {
        public Guid Id { get; set; }
        public Guid OwnerId { get; set; }
        public string Name { get; set; }
        public Guid ItemId { get { return Id; } }
    }

    /// <summary>The reference to an entity: its type and id.</summary>
    [Serializable]
    public class EntityBase
    {
        public EntityBase() { }
        public EntityBase(EntityType entityType, Guid id) { EntityType = entityType; Id = id; }
        public EntityType EntityType { get; set; }
        public Guid Id { get; set; }
    }

    /// <summary>An entity with its name, as the server lists them.</summary>
    public class Entity : EntityBase
    {
        public string Name { get; set; }
        /// <summary>The administration rights of a user entity.</summary>
        public List<Permission> Permissions { get; set; } = new List<Permission>();
    }

    /// <summary>Links an item (right) to an entity (left); the owner is the user who made the link.</summary>
    public class ItemRelation
    {
        public EntityType LeftType { get; set; }
        public Guid LeftId { get; set; }
        public ItemType RightType { get; set; }
        public Guid RightId { get; set; }
        public Guid OwnerId { get; set; }
    }

    public interface IBaseDB<T> where T : ItemBase
    {
        void MarkAsRemoved(Guid id);
        void Delete(Guid id);
    }

    public interface IEntityDB
    {
        /// <summary>Every entity, the users included.</summary>
        IList<Entity> LoadAll();
    }

    public interface IItemRelationDB
    {
        /// <summary>The relations of the item that the user owns.</summary>
        IList<ItemRelation> ListAll(Guid userId, ItemType itemType, Guid id);
        /// <summary>The relations of the item that other users own.</summary>
        IList<ItemRelation> ListAllShared(Guid userId, ItemType itemType, Guid id);
        /// <summary>All relations of the item.</summary>
        IList<ItemRelation> ListAll(ItemType itemType, Guid id);
        void Add(ItemRelation relation);
    }
}
