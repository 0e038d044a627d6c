/*
 * Shows each public property of an item, found by reflection on its runtime type, as a "Name:
 * value" line in a read-only text box.
 */
using System.Collections;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PELDEBEX.Library.FormLibrary
{
    /// <summary>Shows the fields of an item, read only.</summary>
    public class FrmItemViewer : Form
    {
        public FrmItemViewer(string title, object item)
        {
            Text = title;
            Size = new Size(420, 320);
            var fields = item.GetType().GetProperties().Select(p =>
            {
                var value = p.GetValue(item);
                var list = value as IEnumerable;
                // Enumerables other than strings are joined with commas; for example, values 1 and
                // 2 give "P: 1, 2", and null gives "P: ".
                return p.Name + ": " + (list != null && !(value is string) ? string.Join(", ", list.Cast<object>()) : value);
            });
            Controls.Add(new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = string.Join("\r\n", fields) });
        }
    }
}
