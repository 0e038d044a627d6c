/*
 * Packs opportunity event args into a DragItem together with the name of a view module, which is
 * set once by the constructor.
 */
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Generic;

namespace PELDEBEX.Client.Framework.Opportunity.Action.EventArgs
{
    /// <summary>Copied or dragged opportunities, with the module that views them.</summary>
    [System.Serializable]
    public class OpportunityDragItem : DragItem
    {
        public OpportunityDragItem(string viewModule, NewEventArgs<ServerCluster.Opportunity.Opportunity>[] items) : base(items)
        {
            ViewModule = viewModule;
        }

        public string ViewModule { get; private set; }
    }
}
