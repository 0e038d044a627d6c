/*
 * Event args for one e-mail; the user id and known flag go straight to the generic base.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Email.Action.EventArgs
{
    [System.Serializable]
    public class NewEmailEventArgs : NewEventArgs<ServerCluster.Email.Email>
    {
        public NewEmailEventArgs(ServerCluster.Email.Email item, Guid userId, bool isKnown) : base(item, userId, isKnown) { }
    }
}
