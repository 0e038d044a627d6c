/*
 * Serializable task item type that declares no members beyond ItemBase.
 */
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Task
{
    [System.Serializable]
    public class Task : ItemBase { }
}
