/*
 * Shows a list of opportunities whose stage is completed as won or lost, with filter options for
 * the ones created by, assigned to or shared with the signed-in user. The constructor builds the
 * toolbar commands and loads the stage and currency lookups. GetLoadWorker hands those stage ids
 * to a reused load worker. Each opportunity then becomes a DataTable row through GetDataRow, which
 * resolves names from the cached lookups. Later server notifications pass through IsArgsVisible
 * and OnItemUpdated, which add, keep or drop rows as an item's stage moves into or out of a
 * completed state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraBars;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Attributes;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Global;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.BasePanels;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;
using PELDEBEX.ServerCluster.License;
using PELDEBEX.ServerCluster.Opportunity;

namespace PELDEBEX.Client.Opportunity.LogPanel
{
    [Module("Opportunity.Module.SalesLogPanel")]

    public sealed class CtrlSalesLog : CtrlOpportunityLog
    {
        /// <summary>
        /// Read by IsFilterArgsVisible and reloaded from its saved configuration on each
        /// GetLoadWorker call, so the visibility test uses whatever filter settings were last
        /// saved.
        /// </summary>
        private readonly OpportunityFilter _salesFilter = new OpportunityFilter();

        /// <summary>
        /// Opportunity properties keyed by id. The same dictionary resolves both an opportunity's
        /// stage and its type, and GetDataRow reloads it from the server when an id is missing.
        /// </summary>
        private IDictionary<Guid, OpportunityProperty> _stages;
        /// <summary>
        /// Currencies keyed by id, reloaded in GetDataRow when a row's currency id is not found.
        /// </summary>
        private IDictionary<Guid, Currency> _currencies;

        /// <summary>
        /// Created on the first GetLoadWorker call and reused afterwards; only its StageIds are
        /// replaced on later calls.
        /// </summary>
        private FilteredLoadWorker _worker;

        /// <summary>
        /// The filter submenu returned by AddCommandCheckItemList; OnFilterItemChanged walks its
        /// links to read each check state.
        /// </summary>
        private BarSubItem FilterMenuItem { get; set; }

        public CtrlSalesLog() : base(ServerProvider.Server.OpportunityDB, ControlIconList.Sales, "Opportunity.Editor.Modules.OpportunityEditor", "Opportunity.Module.SalePreview")
        {
            // InitializeCommands must run before any call to GetLoadWorker, IsArgsVisible or
            // GetDataRow, because it is where _stages and _currencies are first filled.
            InitializeComponent();
            InitializeCommands();
            SubscribeTreeEvents();
            InitDrop();
        }

        private void SubscribeTreeEvents()
        {
            m_lvwList.CompareNodeValues += OnCompareNodeValues;
        }

        private void OnCompareNodeValues(object sender, DevExpress.XtraTreeList.CompareNodeValuesEventArgs e)
        {

        }

        /// <summary>
        /// Rebuilds the stage id list on every call, so stages loaded later by GetDataRow are
        /// picked up on the next load. For example, with stages Won and Lost marked completed and
        /// Open not, StageIds holds the ids of Won and Lost only.
        /// </summary>
        protected override LoadWorker<PELDEBEX.ServerCluster.Opportunity.Opportunity> GetLoadWorker()
        {
            if (_worker == null)
            {
                _worker = new SalesFilteredLoadWorker(this);
            }

            // Every won stage and every lost stage is passed to the worker.
            var stageIds = new List<Guid>();
            foreach (var stage in _stages.Values.Where(x => x.IsCompletedWon))
                stageIds.Add(stage.Id);
            foreach (var stage in _stages.Values.Where(x => x.IsCompletedLost))
                stageIds.Add(stage.Id);
            _worker.StageIds = stageIds;

            // Reloads the saved filter flags so rows that arrive later are tested against the
            // current choices.
            _salesFilter.LoadConfig();

            return _worker;
        }

        /// <summary>
        /// A row is shown only when all three checks pass. Its stage must be a Status-type property
        /// that is completed as won or lost, and the item must pass the filter. Its args must also
        /// be flagged as known.
        /// </summary>
        public override bool IsArgsVisible(NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity> args)
        {
            var isStageVisible = _stages.Values.Where(x => (x.PropertyType == ServerCluster.Opportunity.OpportunityPropertyType.Status) && (x.IsCompletedLost || x.IsCompletedWon)).Any(stage => args.Item.StageId == stage.Id);

            var isFilterVisible = this.IsFilterArgsVisible(args.Item);

            return args.IsKnown && isStageVisible && isFilterVisible;
        }

        /// <summary>
        /// The checks are tried in order and the first match wins. An item owned by the user but
        /// not assigned to them passes only when the created-by-me flag is set. With all three
        /// flags cleared, every item fails and the list is empty.
        /// </summary>
        private bool IsFilterArgsVisible(PELDEBEX.ServerCluster.Opportunity.Opportunity e)
        {
            var assignedTo = e.AssignedTo;

            if (_salesFilter.SalesAssignedToMe && assignedTo != null && assignedTo.Contains(Global.Global.LoginUserId))
                return true;
            else if (_salesFilter.SalesCreatedByMe && e.OwnerId == Global.Global.LoginUserId)
                return true;
            else if (_salesFilter.SalesSharedWithMe && e.OwnerId != Global.Global.LoginUserId && (assignedTo == null || !assignedTo.Contains(Global.Global.LoginUserId)))
                return true;

            return false;
        }

        /// <summary>
        /// Reads every check item in the filter submenu, not only the one that changed, so all
        /// three flags are rewritten together. They are then saved and the list reloaded.
        /// </summary>
        private void OnFilterItemChanged(BarItem barItem, ServerCluster.Entity.AccessRight accessRight)
        {
            foreach (LinkPersistInfo info in FilterMenuItem.LinksPersistInfo)
            {
                var item = (BarCheckItem)info.Item;
                // Each menu item carries its CommandInfo in Tag; the caption id identifies which
                // flag it controls.
                var cmd = (CommandInfo)item.Tag;

                if (cmd.CaptionId == "IDS_SALES_CREATED_BY_ME")
                    m_opportunityFilter.SalesCreatedByMe = item.Checked;
                else if (cmd.CaptionId == "IDS_SALES_ASSIGNED_TO_ME")
                    m_opportunityFilter.SalesAssignedToMe = item.Checked;
                else if (cmd.CaptionId == "IDS_SALES_SHARED_WITH_ME")
                    m_opportunityFilter.SalesSharedWithMe = item.Checked;
            }
            m_opportunityFilter.SaveConfig();
            // The reload reaches GetLoadWorker, which reloads _salesFilter from the configuration
            // just saved.
            RefreshData();
        }

        private void InitializeCommands()
        {
            OpenButton = AddCommandButton("IDS_OPEN", "IDS_OPEN", ControlIconList.Open, true, false, Open, CanExecuteIfSelected, ServerCluster.Entity.AccessRight.Read);
            // The assign command is added only when the Filters client feature is enabled.
            if (Global.Global.IsEnabled(ClientFeatureType.Filters))
                AddCommandButton("IDS_ASSIGN", "IDS_ASSIGN_SALES", ControlIconList.Assign, true, true, AssignUsers, CanExecuteIfOneSelected, ServerCluster.Entity.AccessRight.Update);
            AddCommandButton("IDS_LINK", "IDS_ADD_LINK", ControlIconList.Find, false, false, OpenLinkedClient, CanExecuteIfSelected);

            // Loaded before the filter items are built so that each check item starts with its
            // saved checked state.
            m_opportunityFilter.LoadConfig();

            // The parent filter entry does nothing when clicked; it only hosts the three check
            // items.
            var filterItem = new CommandInfo("IDS_FILTER", "IDS_FILTER_MENU_SALES", ControlIconList.Filter, true, true, (item, right) => { }, (item, right) => item.Enabled = true, null);
            var filterItems = new List<CommandInfo>();
            filterItems.Add(new CommandInfo("IDS_SALES_CREATED_BY_ME", "IDS_SALES_CREATED_BY_ME", -1, true, false, OnFilterItemChanged, (item, right) => item.Enabled = true, m_opportunityFilter.SalesCreatedByMe));
            filterItems.Add(new CommandInfo("IDS_SALES_ASSIGNED_TO_ME", "IDS_SALES_ASSIGNED_TO_ME", -1, true, false, OnFilterItemChanged, (item, right) => item.Enabled = true, m_opportunityFilter.SalesAssignedToMe));
            filterItems.Add(new CommandInfo("IDS_SALES_SHARED_WITH_ME", "IDS_SALES_SHARED_WITH_ME", -1, true, false, OnFilterItemChanged, (item, right) => item.Enabled = true, m_opportunityFilter.SalesSharedWithMe));
            FilterMenuItem = AddCommandCheckItemList(filterItem, filterItems, true, ServerCluster.Entity.AccessRight.Read);

            AddCommandButton("IDS_COPY", "IDS_COPY", ControlIconList.Copy, false, true, Copy, CanExecuteIfSelected);

			AddCommandButton("IDS_PASTE", "IDS_PASTE", ControlIconList.Paste, false, false, OnPaste, CanExecuteIfOneSelected, ServerCluster.Entity.AccessRight.Create);

            m_cmdDelete = AddCommandButton("IDS_REMOVE", "IDS_TOOLTIP_DELETE_SALES", ControlIconList.Delete, false, false,
                Remove, CanExecuteIfSelected, ServerCluster.Entity.AccessRight.Delete);

            // Stage and currency lookups are loaded once here and refreshed later only on a lookup
            // miss in GetDataRow.
            _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            _currencies = ServerProvider.Server.CurrencyDB.LoadAll();
        }

        /// <summary>
        /// Returns false without removing anything when the user lacks delete rights on any
        /// selected item or declines the prompt. Otherwise each selected opportunity is marked as
        /// removed on the server and true is returned.
        /// </summary>
        protected override bool OnRemove()
        {
            if (!PermissionDB.IsAuthorized(base.Selection.ToArray(), PELDEBEX.ServerCluster.Entity.AccessRight.Delete))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("IDS_REMOVE_FILTERED"), LanguageService.GetString("IDS_ACCESS_DENIED_CAPTION"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                return false;
            }

            // The confirmation appears only at or above the configured count; with a threshold of
            // 5, removing 4 items asks nothing and removing 5 asks first.
            if (base.Selection.Count >= PELDEBEX.Client.Config.ClientPrompt.Prompt.LogItemsConfirmDelete)
            {
                if (PELDEBEXMessageBox.Show(this, string.Format(LanguageService.GetString("IDS_REMOVE_QUERY_2ARGS"), base.Selection.Count, this.ItemNamePlural.ToLower()), LanguageService.GetString("IDS_REMOVE_SALES"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return false;
            }

            foreach (var arg in base.Selection)
                ServerProvider.Server.OpportunityDB.MarkAsRemoved(arg.Item.Id);

            return true;
        }

        /// <summary>
        /// Refuses the whole action if any selected sale is owned by someone else. Because of that
        /// check, every selected sale gets the chosen assignee list.
        /// </summary>
        private void AssignUsers()
        {
            if (base.Selection.Any(s => s.Item.OwnerId != Global.Global.LoginUserId))
            {
                PELDEBEXMessageBox.Show(LanguageService.GetString("IDS_ASSIGN_PERMISSION_SALE_DENIED"), LanguageService.GetString("IDS_ASSIGN_SALES"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                return;
            }

            var users = UserDB.ReadAll().Select(x => new Tuple<string, Guid>(x.Name, x.Id)).ToArray();
            using (var frm = new FrmChooseUser(users))
            {
                // The dialog opens with the assignees of the first selected sale pre-selected,
                // even when several sales are selected.
                frm.SetSelectedUsers(ServerProvider.Server.OpportunityDB.GetAssignees(base.Selection.First().Item.Id));

                if (frm.ShowDialog(Global.Global.FrmMain) == DialogResult.OK)
                {
                    var selectedUsers = frm.GetSelectedUsers();
                    foreach (var item in base.Selection)
                    {
                        var sale = item.Item;

                        if (sale.OwnerId == Global.Global.LoginUserId)
                            base.Server.OpportunityDB.UpdateAssigneees(sale.Id, selectedUsers);
                    }
                    // Refreshes the selected rows so the ASSIGNED_TO column shows the new names.
                    m_lvwList.UpdateArgsRange(base.Selection, true, true);
                }
            }
        }

        /// <summary>
        /// Uses the first selected item only. Relations listed for the current user are tried
        /// first, then shared ones, and the left side of the first relation found is passed to
        /// LinkClient. With no relation at all nothing happens.
        /// </summary>
        private void OpenLinkedClient()
        {
            var item = base.Selection.First().Item;
            var links = ServerProvider.Server.ItemRelationDB.ListAll(Global.Global.LoginUserId, ServerCluster.Common.ItemType.Opportunity, item.Id);
            if (links.Count == 0)
            {
                links = ServerProvider.Server.ItemRelationDB.ListAllShared(Global.Global.LoginUserId, ServerCluster.Common.ItemType.Opportunity, item.Id);
            }
            var itemRelation = links.FirstOrDefault();
            if (itemRelation == null) return;
            EntityBase value = new EntityBase(itemRelation.LeftType, itemRelation.LeftId);
            LinkClient(value);
        }

        /// <summary>
        /// Column names here must match those written in GetDataRow and referenced in
        /// CustomizeColumns and SetColName; UID is the primary key.
        /// </summary>
        public override DataTable GetDataTable()
        {
            var dtblLogs = new DataTable("OPPORTUNITY_LOGS");
            dtblLogs.PrimaryKey = new DataColumn[]{ dtblLogs.Columns.Add("UID", typeof(string))};
            dtblLogs.Columns.Add("PARENT_ID");
            dtblLogs.Columns.Add("IMAGE_INDEX", typeof(int));
            dtblLogs.Columns.Add("IMAGE", typeof(Image));
            dtblLogs.Columns.Add("NAME", typeof(string));
            dtblLogs.Columns.Add("CREATED_ON", typeof(DateTime));
            dtblLogs.Columns.Add("EXPIRY", typeof(DateTime));
            dtblLogs.Columns.Add("TYPE", typeof(string));
            dtblLogs.Columns.Add("STAGE", typeof(string));
            dtblLogs.Columns.Add("SALES", typeof(float));
            dtblLogs.Columns.Add("CURRENCY", typeof(string));
            dtblLogs.Columns.Add("OWNER", typeof(string));
            dtblLogs.Columns.Add("ASSIGNED_TO", typeof(string));
            dtblLogs.Columns.Add("LINKED_TO", typeof(string));

            return dtblLogs;
        }

        /// <summary>
        /// Fills one row from an opportunity, resolving currency, stage, type, owner, assignees and
        /// linked entities to display names, and always returns true.
        /// </summary>
        public override bool GetDataRow(NewEventArgs<ServerCluster.Opportunity.Opportunity> log, DataRow row)
        {
            row["UID"] = log.UID;
            row["PARENT_ID"] = log.ParentID;
            row["IMAGE_INDEX"] = log.ImageIndex;
            row["IMAGE"] = ControlIconList.ImageList.Images[ControlIconList.Sales];
            row["NAME"] = log.Item.Name;
            row["CREATED_ON"] = log.Item.CreatedOn.ToLocalTime();
            // Dates at or below the SQL minimum are left unset, so the EXPIRY cell stays empty.
            if (log.Item.ExpiryDate > Constants.SqlMinimumDateTime)
                row["EXPIRY"] = log.Item.ExpiryDate.ToLocalTime();
            var currency = _currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            // On a miss the whole currency list is reloaded once. If the id is still unknown, the
            // currency name is an empty string.
            if (currency == null)
            {
                _currencies = ServerProvider.Server.CurrencyDB.LoadAll();
                currency = _currencies.Values.FirstOrDefault(x => x.Id == log.Item.CurrencyId);
            }
            var currencyName = currency == null ? string.Empty : currency.Name;
            row["SALES"] = log.Item.SaleAmount;
            row["CURRENCY"] = currencyName;
            var stage = _stages.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
            if (stage == null)
            {
                _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                stage = _stages.Values.FirstOrDefault(t => t.Id == log.Item.StageId);
            }
            if (stage != null)
            {
                row["STAGE"] = stage.Name;
            }
            // The type id is looked up in the same property dictionary as the stage, and a miss
            // reloads it the same way.
            var type = _stages.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
            if (type == null)
            {
                _stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
                type = _stages.Values.FirstOrDefault(t => t.Id == log.Item.TypeId);
            }
            if (type != null)
            {
                row["TYPE"] = type.Name;
            }
            var user = UserDB.UserFromUserId(log.Item.OwnerId);
            row["OWNER"] = user == null ? "" : user.Name;
            // A null assignee list gives an empty string. Ids that resolve to no entity are
            // skipped, and names keep their stored order, for example "Ann, Bob".
            var assignees = (log.Item.AssignedTo ?? Enumerable.Empty<Guid>())
                .Select(x => CommonDB.GetEntityItem(new EntityBase(EntityType.User, x)))
                .Where(x => x != null)
                .Select(x => x.Name)
                .ToArray();
            row["ASSIGNED_TO"] = string.Join(", ", assignees);
            // Linked entity names are sorted alphabetically before joining, unlike the assignee
            // names.
            var linkeds = log.Item.LinkedTo
                .Select(x => CommonDB.GetEntityItem(new EntityBase(x.EntityType, x.Id)))
                .Where(x => x != null)
                .Select(x => x.Name)
                .OrderBy(name => name)
                .ToArray();
            row["LINKED_TO"] = string.Join(", ", linkeds);

            return true;
        }

        /// <summary>
        /// The "g" format shows a general short date and time. Rows are sorted by expiry in
        /// descending order by default.
        /// </summary>
        public override void CustomizeColumns()
        {
            CustomizeImageColumn("IMAGE");
            m_lvwList.Columns["SALES"].Caption = LanguageService.GetString("IDS_SALES");
            m_lvwList.Columns["CURRENCY"].Caption = LanguageService.GetString("IDS_CURRENCY");
            m_lvwList.Columns["NAME"].Caption = LanguageService.GetString("IDS_NAME");
            m_lvwList.Columns["NAME"].Width = 240;
            m_lvwList.Columns["CREATED_ON"].Caption = LanguageService.GetString("IDS_CREATED_ON");
            m_lvwList.Columns["CREATED_ON"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["CREATED_ON"].Format.FormatString = "g";
            m_lvwList.Columns["EXPIRY"].Caption = LanguageService.GetString("IDS_EXPIRY");
            m_lvwList.Columns["EXPIRY"].Format.FormatType = FormatType.DateTime;
            m_lvwList.Columns["EXPIRY"].Format.FormatString = "g";
            m_lvwList.Columns["SALES"].Width = 60;
            m_lvwList.Columns["CURRENCY"].Width = 40;
            m_lvwList.Columns["EXPIRY"].SortOrder = SortOrder.Descending;
            m_lvwList.Columns["TYPE"].Width = 90;
            m_lvwList.Columns["STAGE"].Width = 90;
            m_lvwList.Columns["OWNER"].Caption = LanguageService.GetString("IDS_OWNER");
            m_lvwList.Columns["LINKED_TO"].Caption = LanguageService.GetString("IDS_LINKED_TO");
            m_lvwList.Columns["LINKED_TO"].OptionsColumn.AllowSize = true;
            m_lvwList.Columns["ASSIGNED_TO"].Caption = LanguageService.GetString("IDS_ASSIGNED_TO");
        }

        /// <summary>
        /// Sets captions for the listed columns, including STAGE, which CustomizeColumns leaves
        /// untouched; TYPE and OWNER are not set here.
        /// </summary>
        protected override void SetColName()
        {
            m_lvwList.Columns["NAME"].Caption = LanguageService.GetString("IDS_NAME");
            m_lvwList.Columns["CREATED_ON"].Caption = LanguageService.GetString("IDS_CREATED_ON");
            m_lvwList.Columns["EXPIRY"].Caption = LanguageService.GetString("IDS_EXPIRY");
            m_lvwList.Columns["SALES"].Caption = LanguageService.GetString("IDS_SALES");
            m_lvwList.Columns["CURRENCY"].Caption = LanguageService.GetString("IDS_CURRENCY");
            m_lvwList.Columns["STAGE"].Caption = LanguageService.GetString("IDS_STAGE");
            m_lvwList.Columns["LINKED_TO"].Caption = LanguageService.GetString("IDS_LINKED_TO");
            m_lvwList.Columns["ASSIGNED_TO"].Caption = LanguageService.GetString("IDS_ASSIGNED_TO");
        }

        /// <summary>
        /// Only the IMAGE column is drawn as an icon.
        /// </summary>
        protected override bool DrawIcon(DevExpress.XtraTreeList.Columns.TreeListColumn treeListColumn)
        {
            return treeListColumn.FieldName == "IMAGE";
        }

        /// <summary>
        /// Ignores updates made by other users by returning null. The stage list is read fresh from
        /// the server on each call rather than from _stages.
        /// </summary>
        protected override EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            var obj = (NewEventArgs<PELDEBEX.ServerCluster.Opportunity.Opportunity>)e;

            if (obj.UserId != Global.Global.LoginUserId) return null;

            var args = m_lvwList.FindArgs(obj.UID);
            var stages = ServerProvider.Server.OpportunityPropertyDB.LoadAll();
            // A stage id that the stages do not hold gives null.
            OpportunityProperty stage;
            stages.TryGetValue(obj.Item.StageId, out stage);
            if (args != null)
            {
                // An existing row whose stage is no longer completed is removed first, and the
                // update is still passed to the base afterwards.
                if (stage != null && !(stage.IsCompletedWon || stage.IsCompletedLost))
                    base.OnItemRemoved(key, sender, e);
                return base.ItemUpdated(key, sender, e);
            }
            else if (stage != null && (stage.IsCompletedWon || stage.IsCompletedLost))
            {
                return OnItemCreated(key, sender, e);
            }
            else
                return null;
        }

        /// <summary>
        /// Disposes the component container created in InitializeComponent before the base control
        /// is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components;

        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
