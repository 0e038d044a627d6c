/*
 * Shows the logged-in user's opportunities as a log list and keeps that list in step with server
 * messages. It also provides toolbar commands and a three-way ownership filter, and links dropped
 * or pasted emails, calendar items, notes and tasks to an opportunity. The public constructor
 * builds the toolbar, loads the filter settings and the stage and currency caches, then registers
 * drop handlers. Server create, update and delete messages are wrapped as NewEventArgs for the
 * login user and sent to OnItemCreated, OnItemUpdated or OnItemRemoved. Those decide visibility
 * through IsArgsVisible, which combines the stage rules with the filter. GetDataTable defines the
 * grid columns, and GetDataRow fills each row from the cached _stages and currency dictionaries,
 * reloading a dictionary when an id is missing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.Reflection;
using System.Linq;
using log4net;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using DevExpress.XtraTreeList.Nodes;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Background.EventArgs;
using PELDEBEX.Client.Framework.Background.Types;
using PELDEBEX.Client.Framework.Business;
using PELDEBEX.Client.Framework.Default.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Client.Opportunity.LogPanel
{
    /// <summary>
    /// Log panel for opportunities. It is built on the generic base log panel, typed to the server
    /// Opportunity entity.
    /// </summary>
    [Module("Opportunity.Module.LogPanel")]
    public class CtrlOpportunityLog : BaseLogPanel<PELDEBEX.ServerCluster.Opportunity.Opportunity>
    {
        /// <summary>
        /// Logger bound to the declaring type. The link handlers below write their errors through
        /// base.Logger, not through this field.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #region Private variables
        /// <summary>
        /// Every opportunity property keyed by id, holding both sales stages and opportunity types,
        /// told apart by PropertyType. It is filled in AddToolBar and replaced whenever GetDataRow
        /// misses a stage or type id. GetLoadWorker and IsArgsVisible read it without a null check,
        /// so it must be loaded before they run.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> _stages;

        /// <summary>
        /// Currency cache keyed by id. It is filled in AddToolBar and reloaded from the server by
        /// GetDataRow when a row's currency id is not found.
        /// </summary>
        private IDictionary<Guid, Currency> currency;

        private System.ComponentModel.IContainer components = null;

        #endregion
        #region Protected variables
        /// <summary>
        /// Shared filter whose three flags decide FilterOpportunity. The filter menu writes the
        /// flags, LoadConfig and SaveConfig persist them, and AddToolBar reads them to set the
        /// initial check states.
        /// </summary>
        protected readonly OpportunityFilter m_opportunityFilter = OpportunityFilter.InstanceOf();
        #endregion

        #region CTOR
        /// <summary>
        /// Binds the panel to the opportunity database, the opportunity icon and the editor and
        /// preview module names. InitializeComponent runs first; AddToolBar then loads the filter
        /// config and both caches; InitDrop runs last.
        /// </summary>
        public CtrlOpportunityLog() : this(ServerProvider.Server.OpportunityDB, ControlIconList.Opportunity, "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.Preview")
        {
            InitializeComponent();
            AddToolBar();
            InitDrop();
        }

        /// <summary>
        /// Only forwards to the base class. It runs neither AddToolBar nor InitDrop, so on this
        /// path _stages and currency stay null until a subclass loads them.
        /// </summary>
        protected CtrlOpportunityLog(IBaseDB<PELDEBEX.ServerCluster.Opportunity.Opportunity> database,
                                     int iconIndex, string viewModule, string previewModule) : base(database, iconIndex, viewModule, previewModule)
        {
        }

        #endregion

        /// <summary>
        /// Fixed to Opportunity. It is passed into the RequestInfo built in OnItemCreated and into
        /// the ItemRelationDB lookups in GoToAccount.
        /// </summary>
        protected override ItemType ItemType
        {
            get { return ItemType.Opportunity; }
        }

        protected override string ItemName
        {
            get { return LanguageService.GetString("OPPORTUNITY"); }
        }

        protected override string ItemNamePlural
        {
            // Lower-cased and inserted into the multi-delete confirmation text in OnRemove.
            get { return LanguageService.GetString("OPPORTUNITIES"); }
        }
        /// <summary>
        /// Created on the first GetLoadWorker call and reused after that; only its StageIds are
        /// replaced on each call.
        /// </summary>
        private FilteredLoadWorker worker;
        /// <summary>
        /// Each call recomputes the open stage ids before returning the worker. These are entries
        /// with PropertyType Stage that are marked neither completed-won nor completed-lost, so
        /// type entries are never included. For example, with stages Lead, Won and Lost, only
        /// Lead's id is set on the worker.
        /// </summary>
        protected override LoadWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (worker == null)
                worker = new FilteredLoadWorker(this);
            IEnumerable<OpportunityProperty> stages = _stages.Values.Where(x => x.PropertyType == OpportunityPropertyType.Stage && !x.IsCompletedLost && !x.IsCompletedWon);
            IList<Guid> activeStageIds = stages.Select(x => x.Id).ToList();
            worker.StageIds = activeStageIds;
            return worker;
        }

        /// <summary>
        /// An item is visible only when args.IsKnown is set, its stage is not a completed won or
        /// lost stage, and the filter accepts it. A StageId absent from _stages matches no
        /// completed stage, so it passes the stage part of the test.
        /// </summary>
        public override bool IsArgsVisible(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args)
        {
            IEnumerable<OpportunityProperty> stages = _stages.Values.Where(x => x.PropertyType == OpportunityPropertyType.Stage && (x.IsCompletedLost || x.IsCompletedWon));
            bool deletedStage = stages.Any(stage => args.Item.StageId == stage.Id);

            bool filtered = FilterOpportunity(args.Item);

            return (args.IsKnown && !deletedStage) && filtered;
        }

        /// <summary>
        /// Accepts the opportunity if any enabled flag matches; with all three flags off nothing
        /// passes. A null AssignedTo counts as not assigned. Example: owner V, assignees [U], login
        /// user U. AssignedToMe alone gives true. SharedWithMe alone gives false, because that
        /// branch needs U to be neither the owner nor an assignee.
        /// </summary>
        private bool FilterOpportunity(PELDEBEX.ServerCluster.Opportunity.Opportunity e)
        {
            IList<Guid> assignTo = e.AssignedTo;

            if (m_opportunityFilter.OpportunityAssignedToMe && assignTo != null && assignTo.Contains(Global.Global.LoginUserId))
                return true;
            if (m_opportunityFilter.OpportunityCreatedByMe && e.OwnerId == Global.Global.LoginUserId)
                return true;
            if (m_opportunityFilter.OpportunitySharedWithMe && e.OwnerId != Global.Global.LoginUserId && (assignTo == null || !assignTo.Contains(Global.Global.LoginUserId)))
                return true;
            return false;

        }

        /// <summary>
        /// Filtering is always allowed for this panel.
        /// </summary>
        public override bool IsFilteringAllowed()
        {
            return true;
        }

        #region Control Events
        /// <summary>
        /// Ignores events from users other than the login user, and items that fail IsArgsVisible.
        /// Otherwise it adds the args to the list and sends an InitializeRequest action holding one
        /// Accept RequestInfo for the item. It returns null in every case.
        /// </summary>
        protected override EventArgs OnItemCreated(string key, object sender, EventArgs e)
        {
            var args = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;
            if (args.UserId != Global.Global.LoginUserId)
                return (null);
            if (!IsArgsVisible(args))
                return null;
            m_lvwList.AddArgs(args);
            List<RequestInfo> requestInfoList = new List<RequestInfo>();
            requestInfoList.Add(new RequestInfo(m_lvwList, RequestType.Accept, ItemType, args.Item.ItemId,
                null, args));

            // The third argument is built from the entity type name plus "s", giving
            // "Opportunitys".
            Actions.PerformAction(ActionMessageType.InitializeRequest.ToString(), "Opportunity", typeof(PELDEBEX.ServerCluster.Opportunity.Opportunity).Name + "s", new RequestEventArgs(requestInfoList));
            return null;
        }

        /// <summary>
        /// Picks one of three outcomes from the current stage. If the item is not listed and its
        /// stage is open, it is handled as a creation. If it is listed and its stage is completed
        /// won or lost, it is removed. Anything else, including an unknown stage id, goes to the
        /// base update. Example: a listed opportunity moved to a Won stage disappears from the
        /// list.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            var args = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;
            if (args.UserId != Global.Global.LoginUserId)
                return (null);

            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> opp = m_lvwList.FindArgs(args.UID);
            // Reads all properties fresh from the server on every update, so a stage added since
            // startup is still found. The _stages cache itself is not replaced here.
            IDictionary<Guid, OpportunityProperty> stageColl = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            // A stage id that the collection does not hold gives null.
            OpportunityProperty stage;
            stageColl.TryGetValue(args.Item.StageId, out stage);
            if (opp == null && (stage != null && !stage.IsCompletedWon && !stage.IsCompletedLost))
            {
                return OnItemCreated(key, sender, e);
            }
            else
            {
                if (ItemType == ItemType.Opportunity && opp != null && (stage != null && (stage.IsCompletedWon || stage.IsCompletedLost)))
                {
                    return OnItemRemoved(key, sender, e);
                }
                return base.OnItemUpdated(key, sender, e);
            }
        }

        #endregion
        #region Button Handler functions

        /// <summary>
        /// Filter drop-down created in AddToolBar. Its links are the three check items read back in
        /// OnFilterItemCheckedChanged.
        /// </summary>
        private DevExpress.XtraBars.BarSubItem BarSubItem_Filter;

        /// <summary>
        /// Reads the checked state of all three items, whichever one changed, and maps each to a
        /// filter flag by its CaptionId. The flags are saved before RefreshData, so the reload and
        /// FilterOpportunity both see the new settings.
        /// </summary>
        private void OnFilterItemCheckedChanged(BarItem barItem, AccessRight accessRight)
        {
            foreach (DevExpress.XtraBars.LinkPersistInfo _link in this.BarSubItem_Filter.LinksPersistInfo)
            {
                BarCheckItem _item = _link.Item as DevExpress.XtraBars.BarCheckItem;
                CommandInfo _data = _item.Tag as CommandInfo;

                if (_data.CaptionId == "OPPORTUNITY_CREATED_BY_ME")
                    m_opportunityFilter.OpportunityCreatedByMe = _item.Checked;
                else if (_data.CaptionId == "OPPORTUNITY_ASSIGNED_TO_ME")
                    m_opportunityFilter.OpportunityAssignedToMe = _item.Checked;
                else if (_data.CaptionId == "OPPORTUNITY_SHARED_WITH_ME")
                    m_opportunityFilter.OpportunitySharedWithMe = _item.Checked;
            }

            m_opportunityFilter.SaveConfig();

            RefreshData();
        }
        // ADDITIONAL 'TOOLBAR' BUTTONS OVER AND ABOVE BASE CLASS

        private void AddToolBar()
        {
            // The Open command is kept in OpenButton; it executes only when something is selected.
            OpenButton = AddCommandButton("OPEN", "OPEN_MSG", ControlIconList.Open, true, false, Open, CanExecuteIfSelected, AccessRight.Nothing);

            // Assign is offered only when this client feature is enabled, and it executes only
            // with exactly one item selected.
            if (Global.Global.IsEnabled(ClientFeatureType.Otp_FE_00011))
                AddCommandButton("ASSIGN_TO", "ASSIGN_TO_MSG", ControlIconList.Assign, true, true, ChangeAssignTo, CanExecuteIfOneSelected, AccessRight.Update);
            
            AddCommandButton("GO_TO_RELATED_ITEM", "GO_TO_RELATED_ITEM_MSG", ControlIconList.Find, false, false, GoToAccount, CanExecuteIfSelected, AccessRight.Nothing);

            // Must run before the check items below are built, because their initial checked
            // states are read from the filter flags.
            m_opportunityFilter.LoadConfig();

            // The parent Filter command does nothing when executed; the behaviour lives in the
            // check items beneath it.
            CommandInfo _data = new CommandInfo("FILTER",
                                                "FILTER_MSG",
                                                ControlIconList.Filter,
                                                true,
                                                true,
                                                (item, right) => { },
                                                (item, right) => item.Enabled = true,
                                                null);

            // Each item's CaptionId must equal the strings compared in OnFilterItemCheckedChanged,
            // or its checked state will not reach the filter.
            List<CommandInfo> _subitemlist = new List<CommandInfo>()
            {
                new CommandInfo("OPPORTUNITY_CREATED_BY_ME","OPPORTUNITY_CREATED_BY_ME",-1, true,false,this.OnFilterItemCheckedChanged,(item, right) => item.Enabled = true,m_opportunityFilter.OpportunityCreatedByMe)
                , new CommandInfo("OPPORTUNITY_ASSIGNED_TO_ME","OPPORTUNITY_ASSIGNED_TO_ME",-1, true,false,this.OnFilterItemCheckedChanged,(item, right) => item.Enabled = true,m_opportunityFilter.OpportunityAssignedToMe)
                , new CommandInfo("OPPORTUNITY_SHARED_WITH_ME","OPPORTUNITY_SHARED_WITH_ME",-1, true,false,this.OnFilterItemCheckedChanged,(item, right) => item.Enabled = true,m_opportunityFilter.OpportunitySharedWithMe)
            };

            // The returned drop-down is kept so the change handler can walk its links.
            this.BarSubItem_Filter = this.AddCommandCheckItemList(_data, _subitemlist, true, AccessRight.Nothing);

            AddCommandButton("COPY", "COPY_MSG", ControlIconList.Copy, false, true, Copy, CanExecuteIfSelected, AccessRight.Nothing);
            AddCommandButton("PASTE", "PASTE_MSG", ControlIconList.Paste, false, false, OnPaste, CanExecuteIfOneSelected, AccessRight.Add);

            // Remove requires the Remove right. Its handler is the base Remove, and this class
            // overrides OnRemove.
            m_cmdDelete = AddCommandButton("REMOVE", "REMOVE_MSG", ControlIconList.Delete, false, false, Remove, CanExecuteIfSelected, AccessRight.Remove);
            // Both caches are loaded at the end of AddToolBar, so on the public constructor path
            // they exist before any load or row fill.
            _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            currency = ServerProvider.Server.CurrencyDB.LoadAll();
        }
        #endregion
        #region Register Handlers

        /// <summary>
        /// Calls the base registration first. It then adds the four link actions (email, calendar,
        /// note, task), whose action names the drop handlers raise, and the three server
        /// opportunity messages.
        /// </summary>
        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
            AddSupportedAction(ActionMessageType.NewEmail.ToString(),
                                HandleNewEmail, false);
            // For Calendar
            AddSupportedAction(ActionMessageType.NewCalendar.ToString(),
                                HandleNewCalendar, false);
            // For note
            AddSupportedAction(ActionMessageType.NewNote.ToString(),
                                HandleNewNote, false);

            AddSupportedAction(ActionMessageType.NewTask.ToString(),
                                HandleNewTask, false);

            // Server-side opportunity messages are routed to the wrappers below, which adapt them
            // to this panel's item handlers.
            ModuleInfoCollection.DefaultModule.AddSupportedEvent<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Created,
                       OnCreated, false);

            ModuleInfoCollection.DefaultModule.AddSupportedEvent<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Updated,
                      OnUpdated, false);

            ModuleInfoCollection.DefaultModule.AddSupportedEvent<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>(OpportunityMessageType.Deleted,
                     OnDeleted, false);
        }
        /// <summary>
        /// Wraps the server item as NewEventArgs stamped with the login user id, so the user check
        /// in OnItemCreated passes. Visibility is tested here and again inside OnItemCreated.
        /// </summary>
        private EventArgs OnCreated(string key, object sender, EventArgs e)
        {
            var args = (MessageReceivedArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;

            var args1 = new NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>(args.Item, Global.Global.LoginUserId, true);

            if (IsArgsVisible(args1))
            {
                OnItemCreated(null, null, args1);
            }
            return null;
        }
        /// <summary>
        /// No visibility test here; OnItemUpdated decides between add, remove and plain update from
        /// the item's stage.
        /// </summary>
        private EventArgs OnUpdated(string key, object sender, EventArgs e)
        {
            var args = (MessageReceivedArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;
            OnItemUpdated(null, null, new NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>(args.Item, Global.Global.LoginUserId, true));
            return null;
        }
        /// <summary>
        /// Stamps the item with the login user id and hands it to OnItemRemoved.
        /// </summary>
        private EventArgs OnDeleted(string key, object sender, EventArgs e)
        {
            var args = (MessageReceivedArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, OpportunityMessageType>)e;
            OnItemRemoved(null, null, new NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>(args.Item, Global.Global.LoginUserId, true));
            return null;
        }
        /// <summary>
        /// Casts the link arguments and runs a LinkWorker on the list, owned by the main form. Any
        /// exception is logged and shown in a message box with the QFOR header rather than
        /// propagated. The calendar, note and task handlers below follow the same pattern.
        /// </summary>
        private EventArgs HandleNewEmail(string key, object sender, EventArgs e)
        {
            var linkArgs = (LinkEventArgs
                <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>)e;
            try
            {
                var linkWorker = new LinkWorker
                    <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(m_lvwList);
                linkWorker.Run(linkArgs, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                base.Logger.Error(ApplicationMessage.ApplicationSettingsError.ToString(), ex);
                var header = LanguageService.GetString("QFOR");
                PELDEBEXMessageBox.Show(this, ex.Message, header, MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
            return (null);
        }
        /// <summary>
        /// Same as HandleNewEmail, for calendar items dropped onto an opportunity.
        /// </summary>
        private EventArgs HandleNewCalendar(string key, object sender, EventArgs e)
        {
            var linkArgs = (LinkEventArgs
                <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>)e;
            try
            {
                var linkWorker = new LinkWorker
                   <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(m_lvwList);
                linkWorker.Run(linkArgs, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                base.Logger.Error(ApplicationMessage.ApplicationSettingsError.ToString(), ex);
                var header = LanguageService.GetString("QFOR");
                PELDEBEXMessageBox.Show(this, ex.Message, header, MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
            return (null);
        }
        /// <summary>
        /// Same as HandleNewEmail, for notes.
        /// </summary>
        private EventArgs HandleNewNote(string key, object sender, EventArgs e)
        {
            var linkArgs = (LinkEventArgs
                <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>)e;
            try
            {
                var linkWorker = new LinkWorker
                   <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(m_lvwList);
                linkWorker.Run(linkArgs, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                base.Logger.Error(ApplicationMessage.ApplicationSettingsError.ToString(), ex);
                var header = LanguageService.GetString("QFOR");
                PELDEBEXMessageBox.Show(this, ex.Message, header, MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
            return (null);
        }
        /// <summary>
        /// Same as HandleNewEmail, for tasks, whose link payload is NewEventArgs of Task.
        /// </summary>
        private EventArgs HandleNewTask(string key, object sender, EventArgs e)
        {

            var linkArgs = (LinkEventArgs
                <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEventArgs<PELDEBEX.ServerCluster.Task.Task>>)e;
            try
            {
                var linkWorker = new LinkWorker
                    <PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEventArgs<PELDEBEX.ServerCluster.Task.Task>>(m_lvwList);
                linkWorker.Run(linkArgs, true, false, Global.Global.FrmMain);
            }
            catch (Exception ex)
            {
                base.Logger.Error(ApplicationMessage.ApplicationSettingsError.ToString(), ex);
                var header = LanguageService.GetString("QFOR");
                PELDEBEXMessageBox.Show(this, ex.Message, header, MessageBoxButtons.OK,
                    MessageBoxIcon.Exclamation);
            }
            return null;
        }
        #endregion
        #region Public Method
        /// <summary>
        /// Puts every selected item into one OpportunityDragItem, tagged with the editor module
        /// name, stored under its own type as the data format. Passing true to SetDataObject keeps
        /// the data on the clipboard after the application exits.
        /// </summary>
        protected override void Copy()
        {
            DataObject data = new DataObject();
            OpportunityDragItem dragItem = new OpportunityDragItem(m_viewModule,
                        m_lvwList.SelectionArgs.ToArray());

            data.SetData(typeof(OpportunityDragItem), dragItem);

            Clipboard.SetDataObject(data, true);
        }

        /// <summary>
        /// Paste reuses the drag-and-drop path. It builds a drop parameter for the focused node, so
        /// the handlers registered in InitDrop decide what happens; with no focused node it does
        /// nothing.
        /// </summary>
        protected void OnPaste()
        {
            TreeListNode node = m_lvwList.FocusedNode;
            if (node == null) return;

            // Create drag and drop parameter object
            TreeListParam Param = new TreeListParam(node);
            // Perform the drop on the focused node.
            Client.DragDrop.Facade.DoDropAction(this, Param);
        }


        /// <summary>
        /// Aborts the whole removal if any selected item lacks the Remove right. The user is asked
        /// to confirm once the selection size reaches the configured threshold. For example, with a
        /// threshold of 5, removing 5 items prompts and removing 4 does not. Each item is then
        /// marked removed on the server, and the method returns true.
        /// </summary>
        protected override bool OnRemove()
        {
            if (!PermissionDB.IsAuthorized(Selection.ToArray(), AccessRight.Remove))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("NO_DELETING_OTHER_USER_COMPANY_ITEM_ALLOWED_MESSAGE"), LanguageService.GetString("OPTION"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }

            if (Selection.Count >= Config.ClientPrompt.Prompt.LogItemsConfirmDelete && PELDEBEXMessageBox.Show(this, string.Format(LanguageService.GetString("DELETE_X_ITEMS_MSG_SCOPED"), Selection.Count, ItemNamePlural.ToLower()), LanguageService.GetString("CONFIRM_DELETE_TITLE"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return false;

            foreach (var view in Selection)
                ServerProvider.Server.OpportunityDB.MarkAsRemoved(view.Item.Id);

            return true;
        }
        /// <summary>
        /// Refuses to run if any selected opportunity is owned by someone else. It shows a user
        /// picker preset to the first selection's current assignees. On OK it stores the chosen
        /// users on the server and on each local item, then refreshes those rows.
        /// </summary>
        private void ChangeAssignTo()
        {
            if (Selection.Any(e => e.Item.OwnerId != Global.Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("NO_CHANGING_OTHER_USER_COMPANY_ITEM_ALLOWED_MESSAGE"), LanguageService.GetString("OPTION"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            // Name and id pairs for every user, sorted by name for the picker.
            IList<Tuple<string, Guid>> userNameIdPairs = UserDB.ReadAll().Select(x => new Tuple<string, Guid>(x.Name, x.Id)).OrderBy(x => x.Item1).ToList();
            using (var dialog = new FrmChooseUser(userNameIdPairs))
            {
                // Only the first selected item's assignees are preset; the command is enabled only
                // when one item is selected.
                dialog.SetSelectedUsers(ServerProvider.Server.OpportunityDB.GetAssignees(Selection.First().Item.Id));
                if (dialog.ShowDialog(Global.Global.FrmMain) == DialogResult.OK)
                {
                    List<Guid> selectedUsers = dialog.GetSelectedUsers();
                    foreach (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args in Selection)
                    {
                        PELDEBEX.ServerCluster.Opportunity.Opportunity opportunity = args.Item;
                        if (opportunity.OwnerId == Global.Global.LoginUserId)
                            base.Server.OpportunityDB.UpdateAssigneees(opportunity.Id, selectedUsers);
                        opportunity.AssignedTo = selectedUsers;
                    }

                    // Redraws the changed rows so the AssignTo column shows the new names.
                    m_lvwList.UpdateArgsRange(Selection, true, true);
                }
            }
        }
        /// <summary>
        /// Function that shows a view of the corresponding organization wherein the selected item is associated
        /// </summary>
        private void GoToAccount()
        {
            // Take the event info of the selected item
            PELDEBEX.ServerCluster.Opportunity.Opportunity opp = Selection.First().Item;

            // Get possible link collection
            IList<ItemRelation> links = ServerProvider.Server.ItemRelationDB.ListAll(Global.Global.LoginUserId, ItemType, opp.Id);
            // if none, then take the shared link collection
            if (links.Count == 0)
                links = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.Global.LoginUserId, ItemType, opp.Id);

            // When several relations exist, the first one is used, and its left side is taken as
            // the related item to open.
            ItemRelation itemToUse = links.FirstOrDefault();

            // if still none, then is there erroneous data
            if (itemToUse == null)
                return;

            //get the corresponding organization where the Opportunity is associated
            //and show the opportunity in the organization panel
            var rec = new EntityBase(itemToUse.LeftType, itemToUse.LeftId);

            LinkClient(rec);
        }
        #endregion
        #region Create DataTable
        /// <summary>
        /// The key column is the primary key, so each item UID appears once. These column names are
        /// the keys used by GetDataRow, CustomizeColumns and SetColName, so they must stay in step.
        /// ImageFieldName1 holds an icon index and ImageFieldName the image itself.
        /// </summary>
        public override DataTable GetDataTable()
        {
            DataTable oppTable = new DataTable(ClientConstant.TableOpportunityName);
            DataColumn colKey = oppTable.Columns.Add("KeyFieldName", typeof(String));
            oppTable.PrimaryKey = new DataColumn[] { colKey };
            oppTable.Columns.Add("ParentFieldName", typeof(String));
            oppTable.Columns.Add("ImageFieldName1", typeof(int));
            oppTable.Columns.Add("ImageFieldName", typeof(Image));
            oppTable.Columns.Add("OpportunityNameFieldName", typeof(String));
            oppTable.Columns.Add("CreatedOnFieldName", typeof(DateTime));
            oppTable.Columns.Add("ExpectedCloseDateFieldName", typeof(DateTime));
            oppTable.Columns.Add("ProbFieldName", typeof(string));
            oppTable.Columns.Add("CurrentStageFieldName", typeof(string));
            // Sale amount is stored as float, not decimal.
            oppTable.Columns.Add("SaleAmountFieldName", typeof(float));
            oppTable.Columns.Add("CurrencyFieldName", typeof(string));
            oppTable.Columns.Add("OwnerFieldName", typeof(string));
            oppTable.Columns.Add("AssignToFieldName", typeof(string));
            oppTable.Columns.Add("AccountMappingFieldName", typeof(string));
            return oppTable;
        }

        /// <summary>
        /// Fills one row from the item. Currency, stage and type are looked up in the caches, and a
        /// miss triggers one server reload before giving up; an id still unknown leaves that cell
        /// empty or unset. It always returns true.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["KeyFieldName"] = log.UID;
            row["ParentFieldName"] = log.ParentID;
            row["ImageFieldName1"] = log.ImageIndex;
            row["ImageFieldName"] = ControlIconList.ImageList.Images[ControlIconList.Opportunity];
            row["OpportunityNameFieldName"] = log.Item.Name;
            row["CreatedOnFieldName"] = log.Item.CreatedOn.ToLocalTime();
            // Dates not later than the SQL minimum are treated as unset, so the expected-close
            // cell stays DBNull.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
                row["ExpectedCloseDateFieldName"] = log.Item.ExpiryDate.ToLocalTime();

            // Linear search of the cached currencies by id. A missing id leads to the reload just
            // below, and if it is still missing the name is empty.
            var cur = currency.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            if (cur == null)
            {
                currency = ServerProvider.Server.CurrencyDB.LoadAll();
                cur = currency.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            }
            var currencyName = cur == null ? string.Empty : cur.Name;

            row["SaleAmountFieldName"] = (log.Item.SaleAmount);
            row["CurrencyFieldName"] = currencyName;
            // Stage name lookup; a miss reloads _stages once before the cell is left unset.
            var stage = _stages.Values.FirstOrDefault(x => x.Id == log.Item.StageId);
            if (stage == null)
            {
                _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                stage = _stages.Values.FirstOrDefault(x => x.Id == log.Item.StageId);
            }

            if (stage != null)
            {
                row["CurrentStageFieldName"] = stage.Name;
            }

            //Opp Type
            var type = _stages.Values.FirstOrDefault(x => x.Id == log.Item.TypeId);
            // Type ids live in the same property dictionary as stages. The type's name is written
            // to the ProbFieldName column.
            if (type == null)
            {
                _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                type = _stages.Values.FirstOrDefault(x => x.Id == log.Item.TypeId);
            }
            if (type != null)
            {
                row["ProbFieldName"] = type.Name;
            }

            //Opp Owner
            IEntityItem owner = UserDB.UserFromUserId(log.Item.OwnerId);
            // An unknown owner gives an empty string rather than null.
            row["OwnerFieldName"] = owner == null ? "" : owner.Name;

            //Assign to
            IEntityItem[] assignees = (log.Item.AssignedTo ?? Enumerable.Empty<Guid>()).Select(x => CommonDB.GetEntityItem(new EntityBase(EntityType.User, x))).Where(x => x != null).ToArray();
            // Names are joined by a bare comma. A null AssignedTo yields an empty string, and ids
            // that resolve to no user are dropped.
            row["AssignToFieldName"] = (string.Join(",", assignees.Select(x => x.Name)));

            //AccountMapping
            IEntityItem[] entityItems = log.Item.LinkedTo.Select(x => CommonDB.GetEntityItem(new EntityBase(x.EntityType, x.Id))).Where(x => x != null).ToArray();
            // Linked item names are sorted alphabetically before being joined by commas;
            // unresolved links are skipped.
            var values = entityItems.OrderBy(x => x.Name).Select(x => x.Name);
            row["AccountMappingFieldName"] = (string.Join(",", values));
            return true;
        }
        #endregion
        #region CustomizeColumns
        /// <summary>
        /// Sets localized captions, widths and date formats. The grid opens sorted by expected
        /// close date, descending.
        /// </summary>
        public override void CustomizeColumns()
        {
            // Configures the icon column first; see CustomizeImageColumn.
            CustomizeImageColumn("ImageFieldName");
            m_lvwList.Columns["SaleAmountFieldName"].Caption = LanguageService.GetString("COLUMN_SALE_AMT");
            m_lvwList.Columns["CurrencyFieldName"].Caption = LanguageService.GetString("CURRENCY");
            m_lvwList.Columns["OpportunityNameFieldName"].Caption = LanguageService.GetString("COLUMN_NAME");
            m_lvwList.Columns["OpportunityNameFieldName"].Width = 200;
            m_lvwList.Columns["CreatedOnFieldName"].Caption = LanguageService.GetString("COLUMN_START");
            m_lvwList.Columns["CreatedOnFieldName"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["CreatedOnFieldName"].Format.FormatString = ClientConstant.DateTimePattern;
            m_lvwList.Columns["ExpectedCloseDateFieldName"].Caption = LanguageService.GetString("EXPECTED_CLOSE_DATE");
            m_lvwList.Columns["ExpectedCloseDateFieldName"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["ExpectedCloseDateFieldName"].Format.FormatString = ClientConstant.DateTimePattern;

            // Default sort of the grid, latest expected close date first.
            m_lvwList.Columns["ExpectedCloseDateFieldName"].SortOrder = SortOrder.Descending;
            m_lvwList.Columns["SaleAmountFieldName"].Width = 60;
            m_lvwList.Columns["CurrencyFieldName"].Width = 40;
            m_lvwList.Columns["CurrentStageFieldName"].Width = 90;
            m_lvwList.Columns["ProbFieldName"].Width = 90;

            m_lvwList.Columns["OwnerFieldName"].Caption = LanguageService.GetString("LOGPANEL_GRID_HYPERLINK_OWNER");
            m_lvwList.Columns["AccountMappingFieldName"].Caption = LanguageService.GetString("ACCOUNT_MAPPING");
            m_lvwList.Columns["AccountMappingFieldName"].OptionsColumn.AllowSize = true;
            m_lvwList.Columns["AssignToFieldName"].Caption = LanguageService.GetString("LOGPANEL_GRID_HYPERLINK_ASSIGNTO");
        }
        #endregion
        #region CustomizeImageColumn
        /// <summary>
        /// Shows the icon column as a clipped, borderless picture. It is 20 pixels wide and fixed,
        /// read-only and unfocusable, hidden from the column customization form, but still
        /// sortable.
        /// </summary>
        protected override void CustomizeImageColumn(String columnName)
        {
            var _image = new RepositoryItemPictureEdit
            {
                BorderStyle = BorderStyles.NoBorder,
                SizeMode = PictureSizeMode.Clip,
                Name = "pictureEdit_" + columnName
            };
            // Set column image
            m_lvwList.Columns[columnName].ColumnEdit = _image;
            // The caption is a literal letter, not a localized string.
            m_lvwList.Columns[columnName].Caption = "O";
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

        /// <summary>
        /// Resets the column captions. Unlike CustomizeColumns, it also captions the current stage
        /// column, using the CS string.
        /// </summary>
        protected override void SetColName()
        {
            m_lvwList.Columns["OpportunityNameFieldName"].Caption = LanguageService.GetString("COLUMN_NAME");
            m_lvwList.Columns["CreatedOnFieldName"].Caption = LanguageService.GetString("COLUMN_START");
            m_lvwList.Columns["ExpectedCloseDateFieldName"].Caption = LanguageService.GetString("EXPECTED_CLOSE_DATE");
            m_lvwList.Columns["SaleAmountFieldName"].Caption = LanguageService.GetString("COLUMN_SALE_AMT");
            m_lvwList.Columns["CurrencyFieldName"].Caption = LanguageService.GetString("CURRENCY");
            m_lvwList.Columns["CurrentStageFieldName"].Caption = LanguageService.GetString("CS");
            m_lvwList.Columns["AccountMappingFieldName"].Caption = LanguageService.GetString("ACCOUNT_MAPPING");
            m_lvwList.Columns["AssignToFieldName"].Caption = LanguageService.GetString("LOGPANEL_GRID_HYPERLINK_ASSIGNTO");

        }

        /// <summary>
        /// Only the image column is drawn as an icon.
        /// </summary>
        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            return treeListColumn.FieldName == "ImageFieldName";
        }
        #endregion
        #region Filling base class abstract methods
        /// <summary>
        /// Registers seven drop sources: email args and drag items go to DoDropRelateItem, calendar
        /// args and items to DoDropCalendarActivity, note args and items to DoDropNoteActivity, and
        /// task drag items to DoDropTaskActivity. All of them share DropOnActivity as their effect
        /// callback.
        /// </summary>
        protected virtual void InitDrop()
        {
            // Add allowed drop item types into drop event control
            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(NewEmailEventArgs),
                                                   10, "Email", ActionMessageType.Linked.ToString(),
                                                   DropOnActivity, DoDropRelateItem);
            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Email.Action.DragItems.EmailDragItem),
                                                   10, "Email", ActionMessageType.Linked.ToString(),
                                                   DropOnActivity, DoDropRelateItem);

            // Add calendar drag drop operation.
            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Calendar.Action.EventArgs.NewCalendarEventArgs),
                                                    10, "Calendar", "Calendar",
                                                   DropOnActivity, DoDropCalendarActivity);
            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Calendar.Action.DragItems.CalendarDragItem),
                                                    10, "Calendar", "Calendar",
                                                   DropOnActivity, DoDropCalendarActivity);

            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(NewNoteEventArgs),
                                                    10, "Note", ActionMessageType.Linked.ToString(),
                                                   DropOnActivity, DoDropNoteActivity);
            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Note.Action.DragItems.NoteDragItem),
                                                    10, "Note", ActionMessageType.Linked.ToString(),
                                                   DropOnActivity, DoDropNoteActivity);

            Client.DragDrop.Facade.AddSupportedDrop(this, typeof(PELDEBEX.Client.Framework.Tasks.TaskDragItem),
                                                    10, "Note", ActionMessageType.Linked.ToString(),
                                                   DropOnActivity, DoDropTaskActivity);
        }

        /// <summary>
        /// Returns None for every item and parameter.
        /// </summary>
        private DragDropEffects DropOnActivity(object DropItem, IDragParam Param)
        {
            return (DragDropEffects.None);
        }

        /// <summary>
        /// Function that implements the drop of e-mail items that relates them
        /// to an opportunity item
        /// </summary>
        /// <param name="DropItem">the dropped e-mail items</param>
        /// <param name="Param">the drag and drop parameters</param>
        private void DoDropRelateItem(object DropItem, IDragParam Param)
        {
            // Check the drag param type
            TreeListParam _param = (TreeListParam)Param;
            // A parameter that is not a TreeListParam makes the cast throw rather than yield null;
            // the check covers a null parameter or a drop with no target node.
            if (_param == null || _param.DestItem == null)
                return;

            // Find the destination opportunity
            var destOpp = m_lvwList.FindArgs(_param.DestItem);
            // Drops onto a node that maps to no listed opportunity are ignored.
            if (destOpp == null)
                return;
            // Take the dropped e-mails and relate them
            var dropEmail = (NewEmailEventArgs[])DropItem;
            // Raises the NewEmail action on this module; RegisterHandlers binds that action name
            // to HandleNewEmail, which performs the link.
            Actions.PerformAction(base.ModuleInfo.Name, ActionMessageType.NewEmail.ToString(), this,
                                              new LinkEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEmailEventArgs>(destOpp.Item,
                                                   LinkedItemType.Opportunity, dropEmail, LinkedItemType.Email));
        }

        /// <summary>
        /// Links dropped calendar items to the opportunity under the drop point, using the same
        /// checks as DoDropRelateItem.
        /// </summary>
        private void DoDropCalendarActivity(object DropItem, IDragParam Param)
        {
            // Check the drag param type
            TreeListParam _param = (TreeListParam)Param;
            if (_param == null || _param.DestItem == null)
                return;

            // Find the destination opportunity
            var destOpp = m_lvwList.FindArgs(_param.DestItem);
            if (destOpp == null)
                return;
            var dropCalendar = (NewCalendarEventArgs[])DropItem;
            // Raises NewCalendar, which RegisterHandlers binds to HandleNewCalendar.
            Actions.PerformAction(base.ModuleInfo.Name, ActionMessageType.NewCalendar.ToString(), this,
                                              new LinkEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, NewCalendarEventArgs>(destOpp.Item, LinkedItemType.Opportunity,
                                              dropCalendar, LinkedItemType.Calendar));
        }

        /// <summary>
        /// Function that implements the drop of note items that relates them
        /// to an opportunity item
        /// </summary>
        /// <param name="DropItem">the dropped note items</param>
        /// <param name="Param">the drag and drop parameters</param>
        private void DoDropNoteActivity(object DropItem, IDragParam Param)
        {
            // Check the drag param type
            TreeListParam _param = (TreeListParam)Param;
            if (_param == null || _param.DestItem == null)
                return;

            // Find the destination opportunity
            var destOpportunity = m_lvwList.FindArgs(_param.DestItem);
            if (destOpportunity == null)
                return;
            // The dropped data is expected to be an array of note args; any other type makes this
            // cast throw.
            var dropNote = (NewNoteEventArgs[])DropItem;
            // Raises NewNote, which RegisterHandlers binds to HandleNewNote.
            Actions.PerformAction(base.ModuleInfo.Name, ActionMessageType.NewNote.ToString(), this,
                                              new LinkEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, NewNoteEventArgs>(destOpportunity.Item, LinkedItemType.Opportunity,
                                              dropNote, LinkedItemType.Note));
        }

        /// <summary>
        /// Function that implements the drop of task items that relates them
        /// to an opportunity item
        /// </summary>
        /// <param name="DropItem">the dropped task items</param>
        /// <param name="Param">the drag and drop parameters</param>
        private void DoDropTaskActivity(object DropItem, IDragParam Param)
        {
            // Check the drag param type
            TreeListParam _param = (TreeListParam)Param;
            if (_param == null || _param.DestItem == null)
                return;

            // Find the destination opportunity
            var destOpp = m_lvwList.FindArgs(_param.DestItem);
            if (destOpp == null)
                return;
            // Task drops carry NewEventArgs of Task rather than a dedicated args type.
            var dropTask = (NewEventArgs<PELDEBEX.ServerCluster.Task.Task>[])DropItem;
            // Raises NewTask, which RegisterHandlers binds to HandleNewTask.
            Actions.PerformAction(base.ModuleInfo.Name, ActionMessageType.NewTask.ToString(), this,
                                              new LinkEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity, NewEventArgs<PELDEBEX.ServerCluster.Task.Task>>(destOpp.Item, LinkedItemType.Opportunity,
                                              dropTask, LinkedItemType.Task));
        }
        #endregion

        #region Dispose dependent object

        /// <summary>
        /// Disposes the designer container only when called with disposing true, then always lets
        /// the base release its resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the component container and sets font-based scaling; the public constructor
        /// calls this before building the toolbar.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion
    }

}
