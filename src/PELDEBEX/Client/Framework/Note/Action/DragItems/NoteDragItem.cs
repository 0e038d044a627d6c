/*
 * Packs note event args into a DragItem so notes can be dragged or copied as one object.
 */
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;

namespace PELDEBEX.Client.Framework.Note.Action.DragItems
{
    [System.Serializable]
    public class NoteDragItem : DragItem
    {
        public NoteDragItem(NewNoteEventArgs[] items) : base(items) { }
    }
}
