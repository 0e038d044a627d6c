/*
 * Event args for one calendar; the user id and known flag go straight to the generic base.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Calendar.Action.EventArgs
{
    [System.Serializable]
    public class NewCalendarEventArgs : NewEventArgs<ServerCluster.Calendar.Calendar>
    {
        public NewCalendarEventArgs(ServerCluster.Calendar.Calendar item, Guid userId, bool isKnown) : base(item, userId, isKnown) { }
    }
}
