/*
 * Opens opportunities for viewing when asked through the OpenItem action. Registering binds the
 * handler on the module's own entry, and each request casts the args to opportunity args and shows
 * a new viewer window owned by the main window.
 */
using System;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Library.FormLibrary;

namespace PELDEBEX.Client.Opportunity.Editor
{
    /// <summary>Views an opportunity: one window of its fields, read only, owned by the main window.</summary>
    [Module("Opportunity.Editor.Modules.OpportunityEditor")]
    public class OpportunityEditor : IModule
    {
        public void RegisterHandlers()
        {
            ModuleInfoCollection.InstanceOf().ForType(GetType()).AddSupportedAction(this, StandardKeys.OpenItem.ToString(), OnOpenItem);
        }

        private EventArgs OnOpenItem(string key, object sender, EventArgs e)
        {
            var args = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;
            // Every call opens another window, even for an opportunity already shown.
            new FrmItemViewer(args.Item.Name, args.Item).Show(Global.Global.FrmMain);
            return null;
        }
    }
}
