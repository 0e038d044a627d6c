/*
 * Packs e-mail event args into a DragItem so e-mails can be dragged or copied as one object.
 */
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;

namespace PELDEBEX.Client.Framework.Email.Action.DragItems
{
    [System.Serializable]
    public class EmailDragItem : DragItem
    {
        public EmailDragItem(NewEmailEventArgs[] items) : base(items) { }
    }
}
