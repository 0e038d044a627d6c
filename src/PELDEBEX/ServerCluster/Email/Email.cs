/*
 * Email item type: serializable, adding nothing to ItemBase.
 */
using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Email
{
    [System.Serializable]
    public class Email : ItemBase { }
}
