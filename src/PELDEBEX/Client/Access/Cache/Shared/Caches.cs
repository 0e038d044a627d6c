/*
 * Caches the server's entities as EntityItem wrappers and answers lookups from that cache.
 * CommonDB loads the whole list from the current server, loads it again when the server changes,
 * and loads it once more when a lookup misses. UserDB filters that list down to users, and
 * PermissionDB grants rights above Read only by ownership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Client.Access.Cache.Shared
{
    /// <summary>
    /// Wraps a server entity so it can be used as an IEntityItem; Id and Name read straight through
    /// to the wrapped entity.
    /// </summary>
    public class EntityItem : IEntityItem
    {
        public EntityItem(ServerCluster.Common.Entity entity) { Entity = entity; }
        public ServerCluster.Common.Entity Entity { get; private set; }
        public Guid Id { get { return Entity.Id; } }
        public string Name { get { return Entity.Name; } }
    }

    /// <summary>The server's entities, users included, loaded once and again on a miss.</summary>
    public static class CommonDB
    {
        private static IServer s_loadedFrom;
        private static List<EntityItem> s_items = new List<EntityItem>();

        internal static IList<EntityItem> Items
        {
            get
            {
                // The servers are compared by reference, so setting another server on
                // ServerProvider makes the next read reload. Before any server is set, both are
                // null, so nothing loads and the list stays empty.
                if (s_loadedFrom != ServerProvider.Server)
                    Load();
                return s_items;
            }
        }

        private static void Load()
        {
            s_items = ServerProvider.Server.EntityDB.LoadAll().Select(x => new EntityItem(x)).ToList();
            s_loadedFrom = ServerProvider.Server;
        }

        private static EntityItem Find(EntityBase entity)
        {
            // An entity matches only on both type and id, so equal ids of different entity types
            // stay apart.
            return Items.FirstOrDefault(x => x.Entity.EntityType == entity.EntityType && x.Id == entity.Id);
        }

        public static IEntityItem GetEntityItem(EntityBase entity)
        {
            var item = Find(entity);
            if (item == null)
            {
                // A miss may be an entity added since the last load, so the whole list is fetched
                // again once; if the entity is still absent, the result is null.
                Load();
                item = Find(entity);
            }
            return item;
        }
    }

    public static class UserDB
    {
        public static IList<IEntityItem> ReadAll()
        {
            // Users are picked from the shared cache, so reading them can trigger a load.
            return CommonDB.Items.Where(x => x.Entity.EntityType == EntityType.User).Cast<IEntityItem>().ToList();
        }

        public static IEntityItem UserFromUserId(Guid id)
        {
            return CommonDB.GetEntityItem(new EntityBase(EntityType.User, id));
        }
    }

    public static class PermissionDB
    {
        /// <summary>The login user holds every right on what they own, and only Read on the rest.</summary>
        public static bool IsAuthorized<T>(NewEventArgs<T>[] items, AccessRight right) where T : ItemBase
        {
            // All over an empty array is true. Any right other than Nothing or Read fails if even
            // one item is owned by someone else; with two items, one owned by another user, the
            // result is false.
            return items.All(x => right == AccessRight.Nothing || right == AccessRight.Read || x.Item.OwnerId == Global.Global.LoginUserId);
        }
    }
}
