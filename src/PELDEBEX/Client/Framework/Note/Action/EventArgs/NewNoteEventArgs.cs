/*
 * Event args for one note; the user id and known flag go straight to the generic base.
 */
using System;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Note.Action.EventArgs
{
    [System.Serializable]
    public class NewNoteEventArgs : NewEventArgs<ServerCluster.Note.Note>
    {
        public NewNoteEventArgs(ServerCluster.Note.Note item, Guid userId, bool isKnown) : base(item, userId, isKnown) { }
    }
}
