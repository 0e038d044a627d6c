/*
 * Shows a list of sales opportunities whose stage is completed-won or completed-lost, narrowed by
 * the user's saved show options (assigned to me, created by me, shared with me). The constructor
 * hands the sales item type, the opportunity database and the editor and preview module names to
 * the base log panel. InitControls builds the toolbar and loads the property and currency
 * dictionaries that GetLoadWorker, IsArgsVisible and GetDataRow all read, so it must run before
 * any of them. GetDataTable defines the columns and GetDataRow fills one row per opportunity.
 * Toggling a show option saves the shared filter config and reloads the list, and OnItemUpdated
 * inserts rows for items that reach a closed stage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraTreeList.Columns;
using PELDEBEX.Client.Access.Cache;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Opportunity;

namespace Opportunity.LogPanel
{
    [ModuleAttribute("Opportunity.Module.SalesLogPanel")]
    public class ctrlSalesLog : ctrlOpportunityLog
    {
        /// <summary>
        /// Opportunity properties keyed by id, loaded once in InitControls and never reloaded;
        /// entries include stages (IsArgsVisible checks PropertyType.Stage) and are used to resolve
        /// both type and stage names.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> m_properties;
        /// <summary>
        /// Currencies loaded once in InitControls; GetDataRow searches their values by id to show a
        /// currency name.
        /// </summary>
        private IDictionary<Guid, Currency> m_currencies;
        /// <summary>
        /// Created on the first GetLoadWorker call and reused, so the closed-stage ids it receives
        /// are those known at that moment.
        /// </summary>
        private FilteredLoadWorker m_loadWorker;
        /// <summary>
        /// Checked combo holding the three show options; OnShowChanged reads its items by position,
        /// so the order of the labels passed in InitControls fixes which index means which option.
        /// </summary>
        private BarEditItem ShowOptions { get; set; }

        /// <summary>
        /// Returns the opportunity editor's primary module, creating one when none exists yet.
        /// </summary>
        private IModule Viewer
        {
            get
            {
                IModule module = ModuleInfoCollection.InstanceOf()["Opportunity.Editor.Modules.OpportunityEditor"].PrimaryModule;
                if (module == null)
                    module = ModuleInfoCollection.InstanceOf()["Opportunity.Editor.Modules.OpportunityEditor"].CreateModule(true);
                return module;
            }
        }

        /// <summary>
        /// InitControls runs before InitEvents and InitDrop and fills m_properties and
        /// m_currencies, which later loading depends on.
        /// </summary>
        public ctrlSalesLog()
            : base(null, ItemType.Sales, ServerProvider.Server.OpportunityDB, ControlIconList.Sales, "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.SalePreview")
        {
            InitializeComponent();
            InitControls();
            InitEvents();
            InitDrop();
        }

        private void InitEvents()
        {
            m_lvwList.CompareNodeValues += m_lvwList_CompareNodeValues;
        }

        private void m_lvwList_CompareNodeValues(object sender, DevExpress.XtraTreeList.CompareNodeValuesEventArgs e)
        {
        }

        /// <summary>
        /// Builds the load worker lazily; m_properties must already be loaded or the Where calls
        /// throw.
        /// </summary>
        protected override LoadWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (m_loadWorker == null)
            {
                IList<Guid> closedStageIds = new List<Guid>();

                // Every stage flagged completed-won and every one flagged completed-lost is passed
                // to the worker. With none flagged the list is empty.
                foreach (OpportunityProperty closedStage in m_properties.Values.Where(x => x.IsCompletedWon))
                    closedStageIds.Add(closedStage.Id);

                foreach (OpportunityProperty closedStage in m_properties.Values.Where(x => x.IsCompletedLost))
                    closedStageIds.Add(closedStage.Id);

                OpportunityFilter filter = OpportunityFilter.InstanceOf();
                filter.LoadConfig();

                // The worker gets its own copy of the id list; a property flagged both won and
                // lost appears in it twice.
                m_loadWorker = new SalesFilteredLoadWorker(this, new List<Guid>(closedStageIds));
            }

            return m_loadWorker;
        }

        /// <summary>
        /// An item is visible only when all three hold: the event is known, its stage id matches a
        /// Stage-type property flagged completed-won or completed-lost, and DoesPassFilter accepts
        /// it.
        /// </summary>
        public override bool IsArgsVisible(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args)
        {
            bool isClosedStage = false;
            IEnumerable<OpportunityProperty> closedStages = m_properties.Values.Where(x=>x.PropertyType==OpportunityPropertyType.Stage&&(x.IsCompletedLost||x.IsCompletedWon));
            if (closedStages!=null)
            {
                foreach (OpportunityProperty stage in closedStages)
                {
                    if (args.Item.StageId == stage.Id)
                    {
                        isClosedStage = true;
                        break;
                    }
                }
            }
            // DoesPassFilter runs even when the stage check already failed, so each call still
            // reloads the filter config and asks the server for assignees.
            bool passFilter = DoesPassFilter(args.Item);
            return args.IsKnown && isClosedStage && passFilter;
        }

        /// <summary>
        /// Reloads the filter config on every call so options saved by OnShowChanged take effect on
        /// the next visibility check.
        /// </summary>
        private bool DoesPassFilter(PELDEBEX.ServerCluster.Opportunity.Opportunity opportunity)
        {
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.LoadConfig();

            IList<Guid> assignees = ServerProvider.Server.OpportunityDB.GetAssignees(opportunity.Id);

            // The options are alternatives: an item assigned to the user passes the assigned
            // option; any other item is left to the other two options.
            if (filter.SalesAssignedToMe && (assignees != null) && assignees.Contains(Global.LoginUserId))
                return true;

            // For an item owned by the login user this returns true whatever the assignees are;
            // for example, owner is the user, no assignees, created-by-me on → true.
            if (filter.SalesCreatedByMe && opportunity.OwnerId == Global.LoginUserId)
                return ((assignees != null) && assignees.Count > 0) || (opportunity.OwnerId == Global.LoginUserId);

            // Trace: the item is owned by another user; with no assignees it passes, while with
            // any assignee (including the user when the assigned option is off) it fails.
            if (filter.SalesSharedWithMe && opportunity.OwnerId != Global.LoginUserId)
                return assignees == null || assignees.Count == 0;

            // Reached when no checked option applies; with all three options unchecked every item
            // is hidden.
            return false;
        }

        /// <summary>
        /// The Assign button exists only when the assignment feature is licensed, and the Delete
        /// button (and RemoveButton) only with delete permission.
        /// </summary>
        private void InitControls()
        {
            OpenButton = AddCommandButton("Common.Menu.View", "Common.Menu.View.Hint", ControlIconList.Open, true, false, Open, CanExecuteIfSelected);

            if (Global.IsEnabled(PELDEBEX.ServerCluster.License.ClientFeatureType.OpportunityAssignment))
                AddCommandButton("Task.Button.Assign", "Task.Button.Assign.Hint", ControlIconList.Assign, true, true, OnAssign, CanExecuteIfOneSelected);
            
            AddCommandButton("Task.Button.Find", "Task.Button.Find.Hint", ControlIconList.Find, false, false, OnFind, CanExecuteIfSelected);
            
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.LoadConfig();

            // Builds the initial check value from the saved options; for example, assigned and
            // shared on gives "1,4", while created-by-me alone gives ",2" with a leading comma.
            string checkedDefaultValue = string.Concat(
                                    filter.SalesAssignedToMe ? "1" : string.Empty,
                                    filter.SalesCreatedByMe ? ",2" : string.Empty,
                                    filter.SalesSharedWithMe ? ",4" : string.Empty);

            ShowOptions = AddCommandItem(new string[] { LanguageService.GetString("Task.Button.ShowOptions.Assigned"), LanguageService.GetString("Task.Button.ShowOptions.Mine"), LanguageService.GetString("Task.Button.ShowOptions.Shared") }, "Sale.Button.ShowOptions", "Sale.Button.ShowOptions.Hint", -1, true, true, checkedDefaultValue, OnShowChanged, x => { x.Enabled = true; });

            AddCommandButton("Common.Menu.Copy", "Common.Menu.Copy.Hint", ControlIconList.Copy, false, true, Copy, CanExecuteIfSelected);
            AddCommandButton("Common.Menu.Paste", "Common.Menu.Paste.Hint", ControlIconList.Paste, false, false, OnPaste, CanExecuteIfOneSelected);

            if (Administration.IsAllowed(Permission.AllowDeleteItems))
                RemoveButton = AddCommandButton("Common.Menu.Delete", "Common.Menu.Delete.Hint", ControlIconList.Delete, false, false, OnRemove, CanExecuteIfSelected);

            // Loaded after the toolbar is built but still inside the constructor, before any row
            // or visibility check needs them.
            m_properties = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            m_currencies = ServerProvider.Server.CurrencyDB.LoadAll();
        }

        public override void RegisterHandlers()
        {
            base.RegisterHandlers();
        }

        /// <summary>
        /// Enables the button when at least one row is selected.
        /// </summary>
        private void CanExecuteIfSelected(BarButtonItem button)
        {
            button.Enabled = Selection.Any();
        }

        /// <summary>
        /// Enables the button for exactly one selected row; zero or several disable it.
        /// </summary>
        private void CanExecuteIfOneSelected(BarButtonItem button)
        {
            button.Enabled = (Selection.Count == 1);
        }

        /// <summary>
        /// Deletion is refused outright if any selected item is owned by someone else, so a mixed
        /// selection deletes nothing.
        /// </summary>
        private void OnRemove()
        {
            if (Selection.Any(s => s.Item.OwnerId != Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opp.ConfirmDelete.Message3"), LanguageService.GetString("Form.Opp.ConfirmDelete.Caption"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;

            }
            // Only an explicit Yes continues; No, Cancel or closing the box leaves everything
            // unchanged, and the default button is the second one.
            if (PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opp.ConfirmDelete.Message2"), LanguageService.GetString("Form.Opp.ConfirmDelete.Caption"), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;

            // Each item is deleted on the server and then announced to the lead list panel as
            // ItemDeleted, carrying the owner's id.
            foreach (var log in Selection)
            {
                ServerProvider.Server.OpportunityDB.Delete(log.Item.Id);
                NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args = new NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>(log.Item, log.Item.OwnerId, true);

                Actions.PerformAction<PELDEBEX.ServerCluster.Opportunity.Opportunity, StandardKeys>("Lead.Module.ListPanel", StandardKeys.ItemDeleted, this, args);
            }

            // The selected rows are taken off this list only after every server delete and
            // notification has run.
            Remove();
        }

        /// <summary>
        /// Same all-or-nothing ownership rule as OnRemove before the user picker opens.
        /// </summary>
        private void OnAssign()
        {
            if (Selection.Any(s => s.Item.OwnerId != Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("Form.Opportunity.Viewer.frmOpportunityViewer.ConfirmAssign.Message4"), LanguageService.GetString("Form.Opportunity.Viewer.frmOpportunityViewer.ConfirmAssign.Caption"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;

            }
            Tuple<string, Guid>[] users = PELDEBEX.Client.Access.Cache.Shared.UserDB.ReadAll().Select(x => new Tuple<string, Guid>(x.Name, x.Id)).ToArray();
            using (FrmChooseUser dialog = new FrmChooseUser(users))
            {
                // The dialog is pre-checked with the assignees of the first selected item only.
                dialog.SetSelectedUsers(ServerProvider.Server.OpportunityDB.GetAssignees(Selection.First().Item.Id));

                if (dialog.ShowDialog(Global.FrmMain) == DialogResult.OK)
                {
                    // The chosen list replaces the assignees of every selected item the user owns,
                    // not just the first one.
                    IList<Guid> selectedUsers = dialog.GetSelectedUsers();

                    foreach (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log in Selection)
                    {
                        PELDEBEX.ServerCluster.Opportunity.Opportunity item = log.Item;

                        if (item.OwnerId == Global.LoginUserId) // only allow owner to change assignees
                            Server.OpportunityDB.UpdateAssigneees(item.Id, selectedUsers);
                    }

                    // Refreshes the selected rows so the AssignedTo column shows the new
                    // assignees.
                    m_lvwList.UpdateArgsRange(Selection, true, true);
                }
            }
        }
        
        /// <summary>
        /// Copies the three check states by index into the shared filter, saves it, then reloads
        /// the list so IsArgsVisible filters with the new settings.
        /// </summary>
        private void OnShowChanged()
        {
            var edit = ShowOptions.Edit as DevExpress.XtraEditors.Repository.RepositoryItemCheckedComboBoxEdit;
            var items = edit.GetItems();
            OpportunityFilter filter = OpportunityFilter.InstanceOf();
            filter.SalesAssignedToMe = items[0].CheckState == CheckState.Checked;
            filter.SalesCreatedByMe = items[1].CheckState == CheckState.Checked;
            filter.SalesSharedWithMe = items[2].CheckState == CheckState.Checked;
            filter.SaveConfig();
            RefreshData();
        }

        /// <summary>
        /// Finds the first item related to the first selected opportunity, looking first in the
        /// user's own relations and then in shared ones.
        /// </summary>
        private void OnFind()
        {
            PELDEBEX.ServerCluster.Opportunity.Opportunity opp = Selection.First().Item;
            IList<ItemRelation> relations = ServerProvider.Server.ItemRelationDB.ListAll(Global.LoginUserId, ItemType.Opportunity, opp.Id);

            if (relations.Count == 0)
                relations = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.LoginUserId, ItemType.Opportunity, opp.Id);

            ItemRelation relation = relations.FirstOrDefault();

            // No relation in either list means nothing is linked and the method returns silently.
            if (relation == null)
                return;

            // The left side of the relation is the linked entity.
            EntityBase entity = new EntityBase(relation.LeftType, relation.LeftId);

            LinkClient(entity);
        }


        /// <summary>
        /// UID is the primary key; the column names here must match those written by GetDataRow and
        /// addressed in CustomizeColumns and SetColName.
        /// </summary>
        public override System.Data.DataTable GetDataTable()
        {
            DataTable newSales = new DataTable("OpportunityLog");
            newSales.PrimaryKey = new DataColumn[] { newSales.Columns.Add("UID", typeof(string)) };
            newSales.Columns.Add("ParentID", typeof(string));
            newSales.Columns.Add("ImageIndex", typeof(int));
            newSales.Columns.Add("Opp", typeof(System.Drawing.Image));
            newSales.Columns.Add("Name", typeof(string));
            newSales.Columns.Add("DueDate", typeof(DateTime));
            newSales.Columns.Add("Type", typeof(string));
            newSales.Columns.Add("Stage", typeof(string));
            newSales.Columns.Add("SalesAmount", typeof(float));
            newSales.Columns.Add("Currency", typeof(string));
            newSales.Columns.Add("AssignedTo", typeof(string));
            newSales.Columns.Add("LinkedTo", typeof(string));
            return newSales;
        }

        /// <summary>
        /// Always returns true, so every opportunity passed in gets a row.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["ParentID"] = log.ParentID;
            row["ImageIndex"] = log.ImageIndex;
            row["Opp"] = ControlIconList.ImageList.Images[ControlIconList.Sales];
            row["Name"] = log.Item.Name;
            // Expiry dates at or below the SQL minimum leave DueDate as DBNull instead of showing
            // that minimum date.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
                row["DueDate"] = log.Item.ExpiryDate.ToLocalTime();

            Currency currency = m_currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            // An unknown currency id gives an empty name, while the amount is still shown.
            string currencyName = (currency == null) ? string.Empty : currency.Name;
            row["SalesAmount"] = log.Item.SaleAmount;
            row["Currency"] = currencyName;

            // A type or stage id that is not among the loaded properties shows an empty name.
            string lookupType = m_properties.Values.Where(t =>t.Id==log.Item.TypeId).Select(t => t.Name).FirstOrDefault() ?? string.Empty;
            row["Type"] = lookupType;

            string lookupStage = m_properties.Values.Where(t => t.Id == log.Item.StageId).Select(t => t.Name).FirstOrDefault() ?? string.Empty;
            row["Stage"] = lookupStage;

            row["LinkedTo"] = PopulateLinkedTo(log.Item);
            row["AssignedTo"] =PopulateAssignedTo( log.Item);
            return true;
        }

        /// <summary>
        /// Sets captions, widths and formats; "d" shows DueDate as a short date, and sorting it
        /// descending puts the latest close dates first.
        /// </summary>
        public override void CustomizeColumns()
        {
            CustomizeImageColumn("Opp");
            m_lvwList.Columns["SalesAmount"].Caption = "Sales Amount";
            m_lvwList.Columns["Currency"].Caption = "Currency";
            m_lvwList.Columns["Name"].Caption = "Name";
            m_lvwList.Columns["Name"].Width = 240;
            m_lvwList.Columns["DueDate"].Caption = "Close Date";
            m_lvwList.Columns["DueDate"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["DueDate"].Format.FormatString = "d";
            m_lvwList.Columns["SalesAmount"].Width = 60;
            m_lvwList.Columns["Currency"].Width = 40;
            m_lvwList.Columns["DueDate"].SortOrder = SortOrder.Descending;
            m_lvwList.Columns["Type"].Width = 90;
            m_lvwList.Columns["Stage"].Width = 90;
            m_lvwList.Columns["LinkedTo"].Caption = LanguageService.GetString("Task.Column.LinkedTo");
            m_lvwList.Columns["LinkedTo"].OptionsColumn.AllowSize = true;
            m_lvwList.Columns["AssignedTo"].Caption = LanguageService.GetString("Task.Column.AssignedTo");
        }

        /// <summary>
        /// Resets the fixed captions; Type gets no caption here and keeps whatever it already has.
        /// </summary>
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

        protected override bool DrawIcon(TreeListColumn treeListColumn)
        {
            // Only the Opp image column is drawn as an icon.
            return treeListColumn.FieldName == "Opp";
        }

        /// <summary>
        /// Updates made by other users are ignored by returning null; for the login user an
        /// existing row is updated in place.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> eventArgs = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;
            if (eventArgs.UserId != Global.LoginUserId)
            {
                return null;
            }

            NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> log = m_lvwList.FindArgs(eventArgs.UID);
            if (log != null)
            {
                return base.ItemUpdated(key, sender, e);
            }
            else
            {
                // Only items absent from the list are considered here; they are added as new rows
                // only when their stage is a completed-won or completed-lost stage, so other stage
                // changes never insert a row. A stage id missing from the loaded dictionary gives
                // null.
                OpportunityProperty stage;
                // Loads the stage from the server instead of using m_properties.
                ServerProvider.Server.OpportunityPropertyDB.LoadAll().TryGetValue(eventArgs.Item.StageId, out stage);
                if(stage != null && 
                    (stage.IsCompletedWon ||
                    stage.IsCompletedLost))
                {
                    return base.OnItemCreated(key, sender, e);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Disposes the designer container before the base panel is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }

        #endregion
    }
}
