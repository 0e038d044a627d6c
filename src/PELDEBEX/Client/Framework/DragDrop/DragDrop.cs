using System;
using DevExpress.XtraTreeList.Nodes;

namespace PELDEBEX.Client.Framework.DragDrop
{
    public interface IBaseParam { }

    /// <summary>Where a drop lands.</summary>
    public interface IDragParam : IBaseParam { }

    /// <summary>A drop on a tree list node (null: no node).</summary>
    public class TreeListParam : IDragParam
    {
        public TreeListParam(TreeListNode destItem) { DestItem = destItem; }
        public TreeListNode DestItem { get; private set; }
    }

    /// <summary>Dragged items: a drop hands on their array.</summary>
    [Serializable]
    public abstract class DragItem
    {
        protected DragItem(Array items) { Items = items; }
        public Array Items { get; private set; }
    }
}
