using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Task
{
    public class Task : ItemBase { }
}
