/*
 * Packs task event args into a DragItem so tasks can be dragged or copied as one object.
 */
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Tasks
{
    [System.Serializable]
    public class TaskDragItem : DragItem
    {
        public TaskDragItem(NewEventArgs<ServerCluster.Task.Task>[] items) : base(items) { }
    }
}
