/*
 * Checks whether the logged-in user, found in the entity cache, holds a given permission; a user
 * not found holds none.
 */
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.Client.Access.Cache
{
    /// <summary>The login user's administration rights.</summary>
    public static class Administration
    {
        public static bool IsAllowed(Permission permission)
        {
            var user = UserDB.UserFromUserId(Global.Global.LoginUserId) as EntityItem;
            return user != null && user.Entity.Permissions.Contains(permission);
        }
    }
}
