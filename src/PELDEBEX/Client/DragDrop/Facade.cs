/*
 * Routes drag-and-drop and paste onto controls. Each control registers data types with a priority
 * and callbacks. GetDropEffect, Drop and DoDropAction all share Find, which picks the registration
 * and turns the data into the object handed to the callbacks. Registrations live in a static map
 * keyed by control and are removed when that control is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework.DragDrop;

namespace PELDEBEX.Client.DragDrop
{
    /// <summary>
    /// Returns the effect to show while dragging; dropItem is the object Find built from the
    /// dragged data.
    /// </summary>
    public delegate DragDropEffects DropEffectHandler(object dropItem, IDragParam param);

    public delegate void DropHandler(object dropItem, IDragParam param);

    /// <summary>Keeps, per control, the data types that may be dropped on it and their callbacks.</summary>
    public static class Facade
    {
        private class SupportedDrop
        {
            public Type DataType;
            public int Priority;
            public DropEffectHandler Effect;
            public DropHandler Drop;
        }

        private static readonly Dictionary<Control, List<SupportedDrop>> s_drops = new Dictionary<Control, List<SupportedDrop>>();

        public static void AddSupportedDrop(Control control, Type dataType, int priority, string name, string action, DropEffectHandler effect, DropHandler drop)
        {
            List<SupportedDrop> drops;
            if (!s_drops.TryGetValue(control, out drops))
            {
                s_drops[control] = drops = new List<SupportedDrop>();
                // Hooked only when the control's first registration is made, so the map entry is
                // removed once, together with the control.
                control.Disposed += (s, e) => s_drops.Remove(control);
            }
            drops.Add(new SupportedDrop { DataType = dataType, Priority = priority, Effect = effect, Drop = drop });
        }

        /// <summary>Drops the clipboard's data, as a drag would.</summary>
        public static void DoDropAction(Control control, IDragParam param)
        {
            Drop(control, Clipboard.GetDataObject(), param);
        }

        /// <summary>The effect of dropping the data; a callback that answers None leaves it at Link.</summary>
        public static DragDropEffects GetDropEffect(Control control, IDataObject data, IDragParam param)
        {
            object items;
            var drop = Find(control, data, out items);
            if (drop == null)
                return DragDropEffects.None;
            var effect = drop.Effect(items, param);
            return effect == DragDropEffects.None ? DragDropEffects.Link : effect;
        }

        /// <summary>Hands the dropped items, as an array of the registered type, to the drop callback.</summary>
        public static void Drop(Control control, IDataObject data, IDragParam param)
        {
            object items;
            var drop = Find(control, data, out items);
            if (drop != null)
                drop.Drop(items, param);
        }

        private static SupportedDrop Find(Control control, IDataObject data, out object items)
        {
            items = null;
            List<SupportedDrop> drops;
            if (data == null || !s_drops.TryGetValue(control, out drops))
                return null;
            // Registrations are tried highest priority first. OrderByDescending is stable, so
            // among equal priorities the earliest registration wins. Example: with type A at
            // priority 1 and type B at priority 5 both present in the data, B is picked.
            var drop = drops.OrderByDescending(x => x.Priority).FirstOrDefault(x => data.GetDataPresent(x.DataType));
            if (drop == null)
                return null;
            var value = data.GetData(drop.DataType);
            var dragItem = value as DragItem;
            // A DragItem is unwrapped to its Items, and an array is passed on as it is. Any other
            // single value is put into a one-element array of the registered type, so a lone value
            // still reaches the callbacks as an array.
            if (dragItem != null)
                items = dragItem.Items;
            else if (value is Array)
                items = value;
            else
            {
                var array = Array.CreateInstance(drop.DataType, 1);
                array.SetValue(value, 0);
                items = array;
            }
            return drop;
        }
    }
}
