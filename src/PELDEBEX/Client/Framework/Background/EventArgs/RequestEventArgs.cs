/*
 * Carries a list of background requests to event handlers; the list is kept as given, not copied.
 */
using System.Collections.Generic;
using PELDEBEX.Client.Framework.Background.Types;

namespace PELDEBEX.Client.Framework.Background.EventArgs
{
    public class RequestEventArgs : System.EventArgs
    {
        public RequestEventArgs(IList<RequestInfo> requests) { Requests = requests; }
        public IList<RequestInfo> Requests { get; private set; }
    }
}
