using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;

namespace PELDEBEX.Client.Framework.Email.Action.DragItems
{
    public class EmailDragItem : DragItem
    {
        public EmailDragItem(NewEmailEventArgs[] items) : base(items) { }
    }
}
