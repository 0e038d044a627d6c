using PELDEBEX.ServerCluster.Common;

namespace PELDEBEX.ServerCluster.Email
{
    public class Email : ItemBase { }
}
