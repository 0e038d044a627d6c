/*
 * Serializable calendar item type with no members beyond those of ItemBase.
 */
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Calendar
{
    [System.Serializable]
    public class Calendar : ItemBase { }
}
