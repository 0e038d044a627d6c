/*
 * Shows the signed-in user's open opportunities in a tree list on top of a generic log panel, and
 * keeps that list in step with server messages. The constructor builds the toolbar and loads the
 * opportunity properties (stages and types) and the currencies into two dictionaries. Later, the
 * load worker, IsArgsVisible and GetDataRow all read those dictionaries, so InitControls must run
 * before any of them. Every candidate row passes through IsArgsVisible, which drops opportunities
 * in won or lost stages and applies the saved show options. Emails, calendar items, notes and
 * tasks dropped on a row become link actions that RegisterHandlers routes back to this panel's
 * LinkWorker handlers.
 */
using System;
using System.Windows.Forms;

using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraTreeList;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using DevExpress.XtraEditors.Repository;

using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Task;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Email;
using PELDEBEX.ServerCluster.Calendar;
using PELDEBEX.ServerCluster.Note;
using PELDEBEX.Client.DragDrop;

using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Language;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Framework.Background.EventArgs;
using PELDEBEX.Client.Framework.Background.Types;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.DragItems;
using PELDEBEX.Client.Framework.Calendar.Action.DragItems;
using PELDEBEX.Client.Framework.Note.Action.DragItems;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;

using PELDEBEX.ServerCluster.Common;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms.VisualStyles;
using System.Linq;
using System.Drawing;

using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.ServerCluster.Opportunity;
using ServerCluster = PELDEBEX.ServerCluster;

namespace Opportunity.LogPanel
{
    [Module("Opportunity.Module.LogPanel")]
    public class ctrlOpportunityLog : BaseLogPanel<ServerCluster.Opportunity.Opportunity>
    {
        /// <summary>
        /// Opportunity properties keyed by id, loaded once at the end of InitControls. The
        /// dictionary holds stages, which carry won and lost flags, and also the types that
        /// GetDataRow names. Nothing in this class reloads it, so it keeps the values read at
        /// construction.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> m_properties;
        /// <summary>
        /// Currencies keyed by id, loaded once in InitControls. Only GetDataRow reads it, to turn
        /// an opportunity's CurrencyId into a display name.
        /// </summary>
        private IDictionary<Guid, Currency> m_currencies;
        /// <summary>
        /// Built on the first GetLoadWorker call and returned on every later call. Its list of
        /// stage ids is fixed at that moment.
        /// </summary>
        private FilteredLoadWorker m_loadWorker;
        /// <summary>
        /// The checked combo added in InitControls. OnShowChanged reads its items by position, so
        /// its item order must match showItems.
        /// </summary>
        private BarEditItem ShowOptions { get; set; }
        /// <summary>
        /// Returns the editor module's primary instance. When that instance is null, it creates one
        /// through CreateModule(true) instead.
        /// </summary>
        private IModule Viewer { get { return ModuleInfoCollection.InstanceOf()["Opportunity.Editor.Modules.OpportunityEditor"].PrimaryModule ?? ModuleInfoCollection.InstanceOf()["Opportunity.Editor.Modules.OpportunityEditor"].CreateModule(true); } }

        #region Default Constructors

        /// <summary>
        /// Passes the opportunity store, icon and editor and preview module names to the base
        /// panel, which owns m_lvwList. InitControls runs before InitEvents and InitDrop, so the
        /// property and currency dictionaries are filled before any handler that reads them is
        /// attached.
        /// </summary>
        public ctrlOpportunityLog()
            : base(ServerProvider.Server.OpportunityDB, ControlIconList.Opportunity, "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.Preview")
        {
            InitializeComponent();
            InitControls();
            InitEvents();
            InitDrop();
        }
        /// <summary>
        /// Disposes the designer container, if one was created, before the base panel releases its
        /// own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Forwards the database, icon and module names to the base panel but runs none of the init
        /// steps. A derived panel using it gets no toolbar, no sort handler and no drop targets,
        /// and m_properties and m_currencies stay null. GetLoadWorker, IsArgsVisible and GetDataRow
        /// all read those dictionaries.
        /// </summary>
        protected ctrlOpportunityLog(string logFileName, ItemType itemType, IBaseDB<ServerCluster.Opportunity.Opportunity> database,
            int iconIndex, string viewModule, string previewModule)
            : base(database, iconIndex, viewModule, previewModule)
        {
        }

        #endregion

        /// <summary>
        /// This value also goes into the RequestInfo that OnItemCreated sends to the background
        /// loader.
        /// </summary>
        protected override ItemType ItemType
        {
            get { return ItemType.Opportunity; }
        }

        protected override string ItemName
        {
            get { return LanguageService.GetString("Common.Entity.Opportunity"); }
        }

        protected override string ItemNamePlural
        {
            get { return LanguageService.GetString("Common.Entity.OpportunityPlural"); }
        }

        #region init
        
        /// <summary>
        /// Hooks the tree's value comparison so that sorting the "Opp" icon column orders rows by
        /// classification instead of by image.
        /// </summary>
        private void InitEvents()
        {
            m_lvwList.CompareNodeValues += m_lvwList_CompareNodeValues;
        }

        /// <summary>
        /// Every column other than "Opp" returns early and keeps the tree's own comparison. For
        /// "Opp", the sign of e.Result decides the order. For example, classifications whose int
        /// values are 2 and 5 give -3, which puts Node1 first when sorting ascending.
        /// </summary>
        private void m_lvwList_CompareNodeValues(object sender, CompareNodeValuesEventArgs e)
        {
            if (e.Column != m_lvwList.Columns["Opp"])
                return;

            //Trap error (when there is empty entry cell)
            try
            {
                // If either node has no args or no item, the dereference throws. The empty catch
                // then leaves e.Result as it came in.
                NewEventArgs<ServerCluster.Opportunity.Opportunity> args1 = m_lvwList.FindArgs(e.Node1),
                    args2 = m_lvwList.FindArgs(e.Node2);

                e.Result = (int)args1.Item.Classification -
                    (int)args2.Item.Classification;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lazily creates the worker that fills the list. Its stage filter is the set of stage ids
        /// flagged neither completed-won nor completed-lost, taken from m_properties. If
        /// m_properties is still null (InitControls not yet run), the Where call throws.
        /// </summary>
        protected override LoadWorker<ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (m_loadWorker == null)
            {
                IEnumerable<Guid> stageIds = new List<Guid>();
                // This query is deferred. It is evaluated only when new List<Guid> copies the ids
                // below.
                var activeStages = m_properties.Values.Where(x => x.PropertyType == OpportunityPropertyType.Stage && !x.IsCompletedLost && !x.IsCompletedWon);
                if (activeStages != null)
                    stageIds = activeStages.Select(x => x.Id);

                var filter = OpportunityFilter.InstanceOf();
                filter.LoadConfig();

                // Copying into a list fixes the stage ids. The worker is cached, so later calls
                // reuse this exact list.
                m_loadWorker = new FilteredLoadWorker(this, new List<Guid>(stageIds));
            }

            return m_loadWorker;
        }

        /// <summary>
        /// A row is visible only when all three checks hold: the args are known, the stage is not
        /// won or lost, and the show options accept the item. For example, an opportunity in a won
        /// stage is hidden whatever the filter says. DoesPassFilter runs for every item, and each
        /// run asks the server for assignees.
        /// </summary>
        public override bool IsArgsVisible(NewEventArgs<ServerCluster.Opportunity.Opportunity> args)
        {
            bool isClosedStage = false;
            // Closed stages are stage properties with either completion flag set, the complement
            // of the set GetLoadWorker uses.
            var closedStages = m_properties.Values.Where(x => x.PropertyType == OpportunityPropertyType.Stage && (x.IsCompletedLost || x.IsCompletedWon));
            if (closedStages != null)
            {
                // Linear scan over closed stages. The loop stops at the first stage whose id
                // equals the item's StageId.
                foreach (OpportunityProperty state in closedStages)
                {
                    if (args.Item.StageId == state.Id)
                    {
                        isClosedStage = true;
                        break;
                    }
                }
            }

            bool passFilter = DoesPassFilter(args.Item);
            return args.IsKnown && !isClosedStage && passFilter;
        }

        /// <summary>
        /// Decides whether an opportunity matches the saved show options. The flags are
        /// alternatives: an opportunity passes when any set flag's rule accepts it. With nothing
        /// checked, every opportunity is rejected.
        /// </summary>
        private bool DoesPassFilter(ServerCluster.Opportunity.Opportunity opportunity)
        {
            //1. Check user's filter setting
            var filter = OpportunityFilter.InstanceOf();
            // Re-reading the configuration on each call lets the flags saved by OnShowChanged take
            // effect on the next check.
            filter.LoadConfig();
            // Worked cases for the branches below, which are tried in order, with the first
            // matching flag returning. Only CreatedByMe set, owned by someone else with one
            // assignee: passes. Only SharedWithMe set, owned by someone else with no assignees:
            // passes. The same item owned by the user: rejected. AssignedToMe set but not matching
            // falls through to the later flags. A null assignee list counts as having no
            // assignees.
            IList<Guid> assignees = ServerProvider.Server.OpportunityDB.GetAssignees(opportunity.Id);

            //2. Filter 
            //FilterAssignedToMe = 1, FilterCreatedByMe = 2, FilterSharedToMe = 4 
            if (filter.OpportunityAssignedToMe && assignees != null && assignees.Contains(Global.LoginUserId))
                return true;
            else if (filter.OpportunityCreatedByMe && ((assignees != null && assignees.Count > 0) || opportunity.OwnerId == Global.LoginUserId))
                return true;
            else if (filter.OpportunitySharedWithMe)
                return opportunity.OwnerId != Global.LoginUserId && (assignees == null || assignees.Count == 0);
            else
                return false;
        }

        /// <summary>
        /// Returning true lets the base panel apply filtering for this list.
        /// </summary>
        public override bool IsFilteringAllowed()
        {
            return true;
        }
        /// <summary>
        /// Called for local creations and, through OnNewItemReceived, for server messages. The cast
        /// throws if e is not opportunity args. A visible item gets a tree entry right away, and a
        /// background request then loads it into that entry. The method returns null on every path.
        /// </summary>
        protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
        {
            NewEventArgs<ServerCluster.Opportunity.Opportunity> args = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;
            // OnNewItemReceived stamps args with the login user id, so server messages pass this
            // check. Creations by other users are ignored.
            if (args.UserId != Global.LoginUserId)
                return null;

            //Filter the new opportunitys based on the filtering settings
            if (!IsArgsVisible(args))
                return null;

            // The args go into the tree first, because the request below names m_lvwList and these
            // same args as its target.
            m_lvwList.AddArgs(args);

            //Loads the item in the background
            List<RequestInfo> requests = new List<RequestInfo>();
            requests.Add(new RequestInfo(m_lvwList, RequestType.AddItem,
                ItemType, args.Item.ItemId, null, args));
            // The loader key is the type name plus "Loader". The class name Opportunity gives
            // "OpportunityLoader".
            Actions.PerformAction("Background.Modules.BackgroundManager", "Background.SupportedKeys.AddRequests",
               typeof(ServerCluster.Opportunity.Opportunity).Name + "Loader", new RequestEventArgs(requests));

            return null;
        }

        /// <summary>
        /// Events from other users are ignored. An item already in the list whose new stage is
        /// completed-won or completed-lost is removed from the list. Every other case, including an
        /// item not yet in the list, takes the base update path. The show-option filter is not
        /// consulted here.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            NewEventArgs<ServerCluster.Opportunity.Opportunity> args = (NewEventArgs<ServerCluster.Opportunity.Opportunity>)e;

            if (args.UserId != Global.LoginUserId)
                return null;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> found = m_lvwList.FindArgs(args.UID);
            // The stage is read fresh from the server; a stage id missing from the property store
            // gives null.
            OpportunityProperty stage;
            ServerProvider.Server.OpportunityPropertyDB.LoadAll().TryGetValue(args.Item.StageId, out stage);
            // Both conditions are needed. For example, a listed opportunity moved to a lost stage
            // is removed, while an unlisted one in that stage is still passed to the base update.
            if (found != null &&  stage != null &&
                (stage.IsCompletedWon || stage.IsCompletedLost))
                return base.OnItemRemoved(key, sender, e);
            else
                return base.OnItemUpdated(key, sender, e);
        }
                     
        /// <summary>
        /// Builds the toolbar in display order: View, Assign (feature-gated), Find, show options,
        /// Copy, Paste and Delete (permission-gated). It then loads the two lookup dictionaries
        /// that the rest of the panel reads.
        /// </summary>
        private void InitControls()
        {
            //Add command buttons
            OpenButton = AddCommandButton("Common.Menu.View", "Common.Menu.View.Hint", ControlIconList.Open, true, false, Open, CanExecuteIfSelected);

            // Assign is added only when the task-assignment feature is enabled. No field keeps it.
            if (Global.IsEnabled(ClientFeatureType.TaskAssignment))
                AddCommandButton("Task.Button.Assign", "Task.Button.Assign.Hint", ControlIconList.Assign, true, true, OnAssign, CanExecuteIfOneSelected);

            // Find is enabled by any selection, but OnFind acts only on the first selected item.
            AddCommandButton("Task.Button.Find", "Task.Button.Find.Hint", ControlIconList.Find, false, false, OnFind, CanExecuteIfSelected);

            //Add show options
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.LoadConfig();
            // Builds the combo's initial checked values from the saved flags, using the same 1, 2
            // and 4 codes noted in DoesPassFilter. All three set gives "1,2,4". Created and Shared
            // only gives ",2,4" with a leading comma. None gives an empty string.
            string defaultSelect = (filter.OpportunityAssignedToMe ? "1" : string.Empty) +
                            (filter.OpportunityCreatedByMe ? ",2" : string.Empty) +
                            (filter.OpportunitySharedWithMe ? ",4" : string.Empty);

            // Item order fixes the indices OnShowChanged reads: 0 is assigned, 1 is created (mine)
            // and 2 is shared.
            string[] showItems = new string[]
            {
                LanguageService.GetString("Task.Button.ShowOptions.Assigned"),
                LanguageService.GetString("Task.Button.ShowOptions.Mine"),
                LanguageService.GetString("Task.Button.ShowOptions.Shared")
            };
            // No icon (-1). OnShowChanged runs when the checks change, and the enabler keeps the
            // combo enabled whatever the selection.
            ShowOptions = AddCommandItem(showItems, "Opportunity.Button.ShowOptions", "Opportunity.Button.ShowOptions.Hint",
                -1, true, true, defaultSelect, OnShowChanged, x => x.Enabled = true);

            AddCommandButton("Common.Menu.Copy", "Common.Menu.Copy.Hint", ControlIconList.Copy, false, true, Copy, CanExecuteIfSelected);
            // Paste needs exactly one selected row. OnPaste then uses the focused node as the drop
            // target.
            AddCommandButton("Common.Menu.Paste", "Common.Menu.Paste.Hint", ControlIconList.Paste, false, false, OnPaste, CanExecuteIfOneSelected);
            // Without the delete permission, no Delete button is created and RemoveButton is left
            // unassigned.
            if (Administration.IsAllowed(Permission.AllowDeleteItems)) RemoveButton = AddCommandButton("Common.Menu.Delete", "Common.Menu.Delete.Hint", ControlIconList.Delete, false, false, OnRemove, CanExecuteIfSelected);
            // These loads come last. GetLoadWorker, IsArgsVisible and GetDataRow read these
            // dictionaries.
            m_properties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            m_currencies = ServerProvider.Server.CurrencyDB.LoadAll();
        }

        /// <summary>
        /// Register action and event handlers for this panel
        /// </summary>
        public override void RegisterHandlers()
        {
            // Base registrations come first, then this panel's link actions and server message
            // hooks.
            base.RegisterHandlers();

            // The drop handlers invoke these four keys against ModuleInfo.Name, so each drop
            // reaches the matching OnLink handler here.
            AddSupportedAction("Opportunity.LogPanel.SupportedKeys.LinkEmailItem", OnLinkEmailItem);
            AddSupportedAction("Opportunity.LogPanel.SupportedKeys.LinkCalendarItem", OnLinkCalendarItem);
            AddSupportedAction("Opportunity.LogPanel.SupportedKeys.LinkNoteItem", OnLinkNoteItem);
            AddSupportedAction("Opportunity.LogPanel.SupportedKeys.LinkTaskItem", OnLinkTaskItem);

            
            // Server created, updated and deleted messages map to the three handlers below.
            ModuleInfoCollection.DefaultModule.AddSupportedEvent<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Created, OnNewItemReceived);
            ModuleInfoCollection.DefaultModule.AddSupportedEvent<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Updated, OnUpdate);
            ModuleInfoCollection.DefaultModule.AddSupportedEvent<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Deleted, OnDeleteOpportunity);
        }

        /// <summary>
        /// Wraps the received item with the login user id so OnItemCreated's user check passes.
        /// OnItemCreated runs the visibility check again before adding the row.
        /// </summary>
        private EventArgs OnNewItemReceived(string key, object sender, EventArgs e)
        {
            MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType> args =
                (MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> newArgs =
                new NewEventArgs<ServerCluster.Opportunity.Opportunity>(args.Item, Global.LoginUserId, true);

            // Check whether the opportunity sent fit the filter
            if (IsArgsVisible(newArgs))
            {
                OnItemCreated(null, null, newArgs);
            }

            return null;
        }

        /// <summary>
        /// Wraps the item with the login user id so OnItemUpdated accepts it. OnItemUpdated then
        /// chooses between removal and update by the item's stage.
        /// </summary>
        private EventArgs OnUpdate(string key, object sender, EventArgs e)
        {
            MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType> args =
                (MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;

            OnItemUpdated(null, null, new NewEventArgs<ServerCluster.Opportunity.Opportunity>(args.Item, Global.LoginUserId, true));
            return null;
        }

        /// <summary>
        /// Deletions skip the user and visibility checks and go straight to the base removal.
        /// </summary>
        private EventArgs OnDeleteOpportunity(string key, object sender, EventArgs e)
        {
            MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType> args =
                (MessageReceivedArgs<ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;

            base.OnItemRemoved(null, null, new NewEventArgs<ServerCluster.Opportunity.Opportunity>(args.Item, Global.LoginUserId, true));
            return null;
        }


        /// <summary>
        /// Links the dropped emails to the target opportunity through a LinkWorker bound to the
        /// list, with the main form as owner. Any exception is logged and shown in an error box, so
        /// a failed link never propagates. The method always returns null.
        /// </summary>
        private EventArgs OnLinkEmailItem(string key, object sender, EventArgs e)
        {
            LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs> obj = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>)e;

            try
            {
                LinkWorker<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs> worker =
                    new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(m_lvwList);
                worker.Run(obj, true, false, Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);

                string message = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the email handler, for calendar items: run a LinkWorker, and on failure
        /// log the error and show a message.
        /// </summary>
        private EventArgs OnLinkCalendarItem(string key, object sender, EventArgs e)
        {
            LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs> obj = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>)e;

            try
            {
                LinkWorker<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs> worker =
                    new LinkWorker<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(m_lvwList);
                worker.Run(obj, true, false, Global.FrmMain);

            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);

                string message = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, message, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the email handler, for notes.
        /// </summary>
        private EventArgs OnLinkNoteItem(string key, object sender, EventArgs e)
        {
            LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs> obj = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>)e;

            try
            {
                LinkWorker<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs> worker =
                    new LinkWorker<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(m_lvwList);
                worker.Run(obj, true, false, Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);

                string message = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, message, MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return null;
        }

        /// <summary>
        /// Same pattern as the email handler, for tasks carried as task event args.
        /// </summary>
        private EventArgs OnLinkTaskItem(string key, object sender, EventArgs e)
        {
            LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>> obj = (LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>)e;

            try
            {
                LinkWorker<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>> worker =
                    new LinkWorker<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(m_lvwList);
                worker.Run(obj, true, false, Global.FrmMain);
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to associate!", ex);

                string message = LanguageService.GetString("Common.Message.AssociateFailed.Caption");
                PELDEBEXMessageBox.Show(this, ex.Message, message, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return null;
        }

        #endregion

        #region Copy and Paste

        /// <summary>
        /// Copy
        /// </summary>
        protected override void Copy()
        {
            // The clipboard entry is keyed by the OpportunityDragItem type. It carries the view
            // module name and a copy of the selected args. Passing true to SetDataObject keeps the
            // data on the clipboard after the application exits.
            DataObject transferObject = new DataObject();
            OpportunityDragItem dragItem =
                new OpportunityDragItem(m_viewModule, m_lvwList.SelectionArgs.ToArray());
            transferObject.SetData(typeof(OpportunityDragItem), dragItem);
            Clipboard.SetDataObject(transferObject, true);
        }

        /// <summary>
        /// With no focused node, nothing happens. Otherwise the focused node is wrapped as the drop
        /// destination and handed to the drop facade, the same parameter type the drop handlers
        /// below read.
        /// </summary>
        protected virtual void OnPaste()
        {
            TreeListNode destItem = m_lvwList.FocusedNode;
            if (destItem == null)
                return;

            TreeListParam param = new TreeListParam(destItem);
            PELDEBEX.Client.DragDrop.Facade.DoDropAction(this, param);
        }
        #endregion 

        #region Update controls

        private void CanExecuteIfSelected(BarButtonItem button)
        {
            button.Enabled = Selection.Any();
        }

        private void CanExecuteIfOneSelected(BarButtonItem button)
        {
            button.Enabled = Selection.Count == 1;
        }

        #region Button Actions

        /// <summary>
        /// If any selected opportunity is owned by someone else, an information box is shown and
        /// nothing is deleted. Otherwise only an explicit Yes in the Yes/No/Cancel prompt, which
        /// defaults to No, deletes the selection.
        /// </summary>
        private void OnRemove()
        {
            if (Selection.Any(s => s.Item.OwnerId != Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opp.ConfirmDelete.Message3"),
                    LanguageService.GetString("Form.Opp.ConfirmDelete.Caption"), MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else if (PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opp.ConfirmDelete.Message2"),
                LanguageService.GetString("Form.Opp.ConfirmDelete.Caption"),
                MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
            {
                foreach (NewEventArgs<ServerCluster.Opportunity.Opportunity> args in Selection)
                {
                    // Deleted on the server one at a time. The list panel is told about each item
                    // before this panel's own rows are removed by Remove().
                    ServerProvider.Server.OpportunityDB.Delete(args.Item.Id);

                    var newArgs = new NewEventArgs<ServerCluster.Opportunity.Opportunity>(args.Item, args.Item.OwnerId, true);
                    // The notice carries the item's owner id as the user.
                    Actions.PerformAction<ServerCluster.Opportunity.Opportunity, StandardKeys>("Opportunity.Module.ListPanel", StandardKeys.RemoveItem, this, newArgs);
                }
                Remove();
            }
        }

        /// <summary>
        /// Action when Assign button is pressed
        /// </summary>
        private void OnAssign()
        {
            // Same ownership gate as OnRemove: assigning is refused if any selected item belongs
            // to another user.
            if (Selection.Any(s => s.Item.OwnerId != Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString(
                        "Form.Opportunity.Viewer.frmOpportunityViewer.ConfirmAssign.Message4"),
                    LanguageService.GetString(
                        "Form.Opportunity.Viewer.frmOpportunityViewer.ConfirmAssign.Caption"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                // Candidate users come from the shared user cache as name and id pairs.
                Tuple<string, Guid>[] users = PELDEBEX.Client.Access.Cache.Shared.UserDB.ReadAll().Select(x => new Tuple<string, Guid>(x.Name, x.Id)).ToArray();
                using (FrmChooseUser dialog = new FrmChooseUser(users))
                {
                    // Pre-selects the assignees of the first selected opportunity only. The chosen
                    // set is then applied to every selected item.
                    dialog.SetSelectedUsers(ServerProvider.Server.OpportunityDB.GetAssignees(Selection.First().Item.Id));
                    if (dialog.ShowDialog(Global.FrmMain) == DialogResult.OK)
                    {
                        IList<Guid> userIds = dialog.GetSelectedUsers();

                        foreach (NewEventArgs<ServerCluster.Opportunity.Opportunity> args in Selection)
                        {
                            ServerCluster.Opportunity.Opportunity opportunity = args.Item;
                            if (opportunity.OwnerId == Global.LoginUserId)
                                Server.OpportunityDB.UpdateAssigneees(opportunity.Id, userIds);
                        }

                        // Refreshes the selected rows so the AssignedTo column shows the new
                        // assignees.
                        m_lvwList.UpdateArgsRange(Selection, true, true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the three check states into the shared filter by index, saves them, then reloads
        /// the list. DoesPassFilter re-reads the saved values on each call.
        /// </summary>
        private void OnShowChanged()
        {
            RepositoryItemCheckedComboBoxEdit edit = (RepositoryItemCheckedComboBoxEdit)ShowOptions.Edit;
            var items = edit.GetItems();

            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.OpportunityAssignedToMe = (items[0].CheckState == System.Windows.Forms.CheckState.Checked);
            filter.OpportunityCreatedByMe = (items[1].CheckState == System.Windows.Forms.CheckState.Checked);
            filter.OpportunitySharedWithMe = (items[2].CheckState == System.Windows.Forms.CheckState.Checked);
            filter.SaveConfig();

            RefreshData();
        }

        /// <summary>
        /// Takes the first selected opportunity and looks for a relation owned by the user, then
        /// for a shared one. The left side of the first relation found becomes the entity passed to
        /// LinkClient. With no relation, nothing happens.
        /// </summary>
        private void OnFind()
        {
            //Get selected item
            ServerCluster.Opportunity.Opportunity opp = Selection.First().Item;

            //Finds relation
            IList<ItemRelation> relations = ServerProvider.Server.ItemRelationDB.ListAll(Global.LoginUserId, ItemType.Opportunity, opp.Id);    //Whether is owner
            if (relations.Count == 0)
                relations = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.LoginUserId, ItemType.Opportunity, opp.Id);   //Whether is shared

            ItemRelation relation = relations.FirstOrDefault();
            if (relation == null)
                return;

            //Build entity and pass to linkclient
            EntityBase entity = new EntityBase(relation.LeftType, relation.LeftId);
            base.LinkClient(entity);
        }
        #endregion

        #endregion

        #region Implementation Methods

        #region Get Data Methods
        /// <summary>
        /// These column names are used again in GetDataRow, CustomizeColumns, SetColName, DrawIcon
        /// and the "Opp" sort handler, so a rename must change all of them. UID is the primary key.
        /// </summary>
        public override DataTable GetDataTable()
        {
            //DataTable
            DataTable table = new DataTable("OpportunityLog");
            table.PrimaryKey = new DataColumn[] { table.Columns.Add("UID", typeof(string)) }; //key of data table

            table.Columns.Add("ParentID", typeof(string));
            table.Columns.Add("ImageIndex", typeof(int));
            table.Columns.Add("Opp", typeof(Image));
            table.Columns.Add("Name", typeof(string));
            // Left as DBNull by GetDataRow when the opportunity has no close date.
            table.Columns.Add("DueDate", typeof(DateTime));
            table.Columns.Add("Type", typeof(string));
            table.Columns.Add("Stage", typeof(string));
            table.Columns.Add("SalesAmount", typeof(float));
            table.Columns.Add("Currency", typeof(string));
            table.Columns.Add("AssignedTo", typeof(string));
            table.Columns.Add("LinkedTo", typeof(string));
            return table;
        }

        /// <summary>
        /// Fills one row from an opportunity's args and always returns true. Stage, type and
        /// currency names come from the cached dictionaries. Linked and assigned names cost server
        /// calls for every row.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["ParentID"] = log.ParentID;
            row["ImageIndex"] = log.ImageIndex;

            // Leads get the lead icon, and every other classification gets the opportunity icon.
            if (log.Item.Classification == OpportunityClassification.Lead)
                row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Lead];
            else
                row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Opportunity];

            row["Name"] = log.Item.Name;
            // A date not after the SQL minimum counts as unset and leaves DueDate empty. Other
            // dates are shown in local time.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
                row["DueDate"] = log.Item.ExpiryDate.ToLocalTime();

            // Linear search of the currency values. An unknown or missing CurrencyId gives an
            // empty name.
            Currency currency = m_currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            string currencyName = currency == null ? String.Empty : currency.Name;
            
            row["SalesAmount"] = log.Item.SaleAmount;
            row["Currency"] = currencyName;
            // A stage or type id that is not in m_properties gives an empty name.
            row["Stage"] = m_properties.Values.Where(t => t.Id == log.Item.StageId).Select(t => t.Name).FirstOrDefault() ?? String.Empty;
            row["Type"] = m_properties.Values.Where(t => t.Id == log.Item.TypeId).Select(t => t.Name).FirstOrDefault() ?? String.Empty;

            row["LinkedTo"] = PopulateLinkedTo(log.Item);
            row["AssignedTo"] = PopulateAssignedTo(log.Item);

            return true;
        }

        /// <summary>
        /// Names are sorted and joined with ", ". For example, users named Beta and Alpha give
        /// "Alpha, Beta". Any failure, such as a null assignee list or an id missing from the user
        /// cache, makes the whole result an empty string.
        /// </summary>
        public static string PopulateAssignedTo(ServerCluster.Opportunity.Opportunity opportunity)
        {
            try
            {
                IList<Guid> assignees = ServerProvider.Server.OpportunityDB.GetAssignees(opportunity.Id);
                IOrderedEnumerable<string> query = assignees.Select(id => PELDEBEX.Client.Access.Cache.Shared.UserDB.UserFromUserId(id).Name).OrderBy(name => name);

                return string.Join(", ", query.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns each relation's left side into an entity and collects the names the shared cache
        /// can resolve, in relation order. Unresolved entities are skipped. Any exception gives an
        /// empty string. Unlike OnFind, this lookup takes no user id.
        /// </summary>
        public static string PopulateLinkedTo(ServerCluster.Opportunity.Opportunity opp)
        {
            try
            {
                List<string> valueArray = new List<string>();
                IList<ItemRelation> relations = ServerProvider.Server.ItemRelationDB.ListAll(ItemType.Opportunity, opp.Id);
                List<EntityBase> entityList = new List<EntityBase>();
                foreach (ItemRelation rel in relations)
                    entityList.Add(new EntityBase(rel.LeftType, rel.LeftId));

                foreach (EntityBase entity in entityList)
                {
                    PELDEBEX.Client.Framework.Business.IEntityItem item = PELDEBEX.Client.Access.Cache.Shared.CommonDB.GetEntityItem(entity);
                    if (item != null)
                        valueArray.Add(item.Name);
                }
                return string.Join(", ", valueArray.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        #endregion

        #region Init Column
        /// <summary>
        /// Captions are fixed English text except LinkedTo and AssignedTo, which are localized.
        /// DueDate shows the short date pattern "d" and starts sorted newest first.
        /// </summary>
        public override void CustomizeColumns()
        {
            CustomizeImageColumn("Opp");

            m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";
            m_lvwList.Columns["Currency"].Caption = "Currency";

            m_lvwList.Columns["Name"].Caption = "Name";
            m_lvwList.Columns["Name"].Width = 200;

            m_lvwList.Columns["DueDate"].Caption = "Close Date";
            m_lvwList.Columns["DueDate"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["DueDate"].Format.FormatString = "d";
            m_lvwList.Columns["DueDate"].SortOrder = SortOrder.Descending;

            m_lvwList.Columns["SalesAmount"].Width = 60;
            m_lvwList.Columns["Currency"].Width = 40;
            m_lvwList.Columns["Stage"].Width = 90;
            m_lvwList.Columns["Type"].Width = 90;

            m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;

            m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Sets up the icon column as a borderless, clipped picture cell 20 pixels wide. It can't
        /// be edited, focused, moved or resized, but it stays sortable, and the CompareNodeValues
        /// handler takes over that sorting for "Opp".
        /// </summary>
        protected override void CustomizeImageColumn(string columnName)
        {
            RepositoryItemPictureEdit pictureEdit = new RepositoryItemPictureEdit()
            {
                BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder,
                SizeMode = DevExpress.XtraEditors.Controls.PictureSizeMode.Clip,
                Name = "picNote_" + columnName,
            };

            m_lvwList.Columns[columnName].ColumnEdit = pictureEdit;

            m_lvwList.Columns[columnName].Caption = " ";
            m_lvwList.Columns[columnName].Width = 20;

            m_lvwList.Columns[columnName].OptionsColumn.AllowEdit = false;
            m_lvwList.Columns[columnName].OptionsColumn.AllowFocus = false;
            m_lvwList.Columns[columnName].OptionsColumn.AllowMove = false;
            m_lvwList.Columns[columnName].OptionsColumn.AllowMoveToCustomizationForm = false;
            m_lvwList.Columns[columnName].OptionsColumn.AllowSize = false;
            m_lvwList.Columns[columnName].OptionsColumn.AllowSort = true;
            m_lvwList.Columns[columnName].OptionsColumn.FixedWidth = true;
            m_lvwList.Columns[columnName].OptionsColumn.ReadOnly = true;
            m_lvwList.Columns[columnName].OptionsColumn.ShowInCustomizationForm = false;
        }
        protected override void SetColName()
        {
            m_lvwList.Columns["Name"].Caption = "Name";
            m_lvwList.Columns["DueDate"].Caption = "Close Date";
            m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";
            m_lvwList.Columns["Currency"].Caption = "Currency";

            m_lvwList.Columns["Stage"].Caption = "Stage";
            m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Only the "Opp" column is drawn as an icon.
        /// </summary>
        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            return (treeListColumn.FieldName == "Opp");
        }
        #endregion

        #region Drag and Drop

        /// <summary>
        /// Initializes the drag and drop handlers
        /// </summary>
        protected virtual void InitDrop()
        {
            //Add supported drops
            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(NewEmailEventArgs), 10, "email", "emails",
                DropEffect, DropEmail);
            // Each payload is registered twice, as event args and as its drag item form, with both
            // forms sent to one handler and all registrations using the same value 10. Tasks are
            // registered only in the TaskDragItem form.
            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(EmailDragItem), 10, "email", "emails",
                DropEffect, DropEmail);

            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(NewCalendarEventArgs), 10, "calendar", "calendar",
                DropEffect, DropCalendar);
            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(CalendarDragItem), 10, "calendar", "calendar",
                DropEffect, DropCalendar);

            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(NewNoteEventArgs), 10, "note", "notes",
                DropEffect, DropNote);
            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(NoteDragItem), 10, "note", "notes",
                DropEffect, DropNote);
            PELDEBEX.Client.DragDrop.Facade.AddSupportedDrop(
                this, typeof(TaskDragItem), 10, "note", "notes",
                DropEffect, DropTask);
        }

        /// <summary>
        /// Returns DragDropEffects.None for every registered type and parameter.
        /// </summary>
        private DragDropEffects DropEffect(object obj, IBaseParam param)
        {
            return DragDropEffects.None;
        }

        /// <summary>
        /// A null param or a drop outside any node does nothing, and so does a node with no args.
        /// The hard casts throw if param is not a TreeListParam or data is not a NewEmailEventArgs
        /// array. The link runs through this module's own action, which RegisterHandlers maps to
        /// OnLinkEmailItem.
        /// </summary>
        private void DropEmail(object data, IBaseParam param)
        {
            TreeListParam treeListParam = (TreeListParam)param;
            if (treeListParam == null || treeListParam.DestItem == null)
                return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> opportunityArgs = m_lvwList.FindArgs(treeListParam.DestItem);
            if (opportunityArgs == null)
                return;

            //Get email to drop and perform action
            NewEmailEventArgs[] emails = (NewEmailEventArgs[])data;

            Actions.PerformAction(ModuleInfo.Name, "Opportunity.LogPanel.SupportedKeys.LinkEmailItem", this,
                new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(opportunityArgs.Item, LinkedItemType.Opportunity, emails, LinkedItemType.Email));
        }

        /// <summary>
        /// Same steps as DropEmail. Here data must be a NewCalendarEventArgs array, and the action
        /// reaches OnLinkCalendarItem.
        /// </summary>
        private void DropCalendar(object data, IBaseParam param)
        {
            TreeListParam treeListParam = (TreeListParam)param;
            if (treeListParam == null || treeListParam.DestItem == null)
                return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> opportunityArgs = m_lvwList.FindArgs(treeListParam.DestItem);
            if (opportunityArgs == null)
                return;

            //Get calendar items to drop and perform action
            NewCalendarEventArgs[] calendars = (NewCalendarEventArgs[])data;

            Actions.PerformAction(ModuleInfo.Name, "Opportunity.LogPanel.SupportedKeys.LinkCalendarItem", this,
                new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(opportunityArgs.Item, LinkedItemType.Opportunity, calendars, LinkedItemType.Calendar));
        }

        /// <summary>
        /// Same steps as DropEmail. Here data must be a NewNoteEventArgs array, and the action
        /// reaches OnLinkNoteItem.
        /// </summary>
        private void DropNote(object data, IBaseParam param)
        {
            TreeListParam treeListParam = (TreeListParam)param;
            if (treeListParam == null || treeListParam.DestItem == null)
                return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> opportunityArgs = m_lvwList.FindArgs(treeListParam.DestItem);
            if (opportunityArgs == null)
                return;

            //Get notes to drop and perform action
            NewNoteEventArgs[] notes = (NewNoteEventArgs[])data;

            Actions.PerformAction(ModuleInfo.Name, "Opportunity.LogPanel.SupportedKeys.LinkNoteItem", this,
                new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(opportunityArgs.Item, LinkedItemType.Opportunity, notes, LinkedItemType.Note));
        }

        /// <summary>
        /// Same steps as DropEmail. Here data must be an array of task args, and the action reaches
        /// OnLinkTaskItem.
        /// </summary>
        private void DropTask(object data, IBaseParam param)
        {
            TreeListParam treeListParam = (TreeListParam)param;
            if (treeListParam == null || treeListParam.DestItem == null)
                return;

            NewEventArgs<ServerCluster.Opportunity.Opportunity> opportunityArgs = m_lvwList.FindArgs(treeListParam.DestItem);
            if (opportunityArgs == null)
                return;

            //Get tasks to drop and perform action
            NewEventArgs<ServerCluster.Task.Task>[] tasks = (NewEventArgs<ServerCluster.Task.Task>[])data;

            Actions.PerformAction(ModuleInfo.Name, "Opportunity.LogPanel.SupportedKeys.LinkTaskItem", this,
                new LinkEventArgs<ServerCluster.Opportunity.Opportunity, NewEventArgs<ServerCluster.Task.Task>>(opportunityArgs.Item, LinkedItemType.Opportunity, tasks, LinkedItemType.Task));
        }

        #endregion
        #endregion
    }
}
