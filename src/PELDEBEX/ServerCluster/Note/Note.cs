/*
 * Note item type; serializable and declaring no members of its own.
 */
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Note
{
    [System.Serializable]
    public class Note : ItemBase { }
}
