/*
 * Packs calendar event args into a DragItem so calendars can be dragged or copied as one object.
 */
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;

namespace PELDEBEX.Client.Framework.Calendar.Action.DragItems
{
    [System.Serializable]
    public class CalendarDragItem : DragItem
    {
        public CalendarDragItem(NewCalendarEventArgs[] items) : base(items) { }
    }
}
