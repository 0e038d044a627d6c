using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Note
{
    public class Note : ItemBase { }
}
