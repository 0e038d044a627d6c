/*
 * Access levels; Create and Delete are aliases with the same values as Add and Remove.
 */
namespace PELDEBEX.ServerCluster.Entity
{
    public enum AccessRight
    {
        Nothing = 0,
        Read = 1,
        Update = 2,
        Add = 3,
        Create = Add,
        Remove = 4,
        Delete = Remove
    }
}
