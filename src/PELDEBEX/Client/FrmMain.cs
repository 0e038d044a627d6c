/*
 * Builds the main window's tabs. Every module class that is a Control is created with its handlers
 * registered and docked in its own tab, named after the module name and the type name.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Framework;

namespace PELDEBEX.Client
{
    /// <summary>The main window: one tab per log panel module.</summary>
    public class FrmMain : Form
    {
        public FrmMain()
        {
            Text = "PELDEBEX";
            Size = new Size(1200, 650);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            foreach (var module in ModuleInfoCollection.InstanceOf().Where(x => typeof(Control).IsAssignableFrom(x.Type)))
            {
                // Creating the panel here makes it its module's primary instance.
                var panel = (Control)module.CreateModule(true);
                panel.Dock = DockStyle.Fill;
                var page = new TabPage(module.Name + " - " + module.Type.Name);
                page.Controls.Add(panel);
                tabs.TabPages.Add(page);
            }
            Controls.Add(tabs);
        }
    }
}
