/*
 * Gives list panels their shared behaviour. The constructor binds a tree list to the derived
 * panel's data table and wires up selection and drop handling, and OnLoad fills the list from the
 * load worker. Toolbar commands are kept with their enable rules so every selection change
 * re-evaluates them. Open and Remove act on the current selection, Open going through the module
 * action system, and handlers registered for the panel are dropped when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraTreeList.Columns;
using log4net;
using PELDEBEX.Client.Access.Cache.Shared;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Icon;
using PELDEBEX.Client.Language;
using PELDEBEX.Library.BaseTreeList;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Client;
using PELDEBEX.ServerCluster.Common;
using PELDEBEX.ServerCluster.Entity;

namespace PELDEBEX.Library.BasePanels
{
    /// <summary>
    /// A module that lists items of one type: a toolbar of commands over a tree list that the panel's load worker
    /// fills when the panel is first shown.
    /// </summary>
    public abstract class BaseLogPanel<T> : UserControl, IModule, ITreeListHost<NewEventArgs<T>> where T : ItemBase
    {
        /// <summary>
        /// Each command's bar item, its info and the right it was added with, kept so
        /// UpdateCommands can ask every command again.
        /// </summary>
        private readonly List<Tuple<BarItem, CommandInfo, AccessRight>> m_commands = new List<Tuple<BarItem, CommandInfo, AccessRight>>();
        private readonly Bar m_bar = new Bar { Dock = DockStyle.Top, ImageList = ControlIconList.ImageList };
        protected readonly BaseTreeList<T> m_lvwList;
        protected readonly IBaseDB<T> m_database;
        protected readonly int m_iconIndex;
        protected readonly string m_viewModule;
        protected readonly string m_previewModule;
        protected BarButtonItem OpenButton;
        protected BarButtonItem RemoveButton;
        protected BarButtonItem m_cmdDelete;

        /// <summary>
        /// The constructor calls abstract members such as GetDataTable, CustomizeColumns,
        /// SetColName and DrawIcon, so their overrides run before the derived constructor's body
        /// and must not rely on fields that body sets.
        /// </summary>
        protected BaseLogPanel(IBaseDB<T> database, int iconIndex, string viewModule, string previewModule)
        {
            m_database = database;
            m_iconIndex = iconIndex;
            m_viewModule = viewModule;
            m_previewModule = previewModule;
            Logger = LogManager.GetLogger(GetType());
            m_lvwList = new BaseTreeList<T>(this) { Dock = DockStyle.Fill };
            Controls.Add(m_lvwList);
            Controls.Add(m_bar);
            // The first three columns of every panel's table are the key, the parent and the image index.
            var table = GetDataTable();
            m_lvwList.KeyFieldName = table.Columns[0].ColumnName;
            m_lvwList.ParentFieldName = table.Columns[1].ColumnName;
            m_lvwList.ImageIndexFieldName = table.Columns[2].ColumnName;
            m_lvwList.DataSource = table;
            CustomizeColumns();
            SetColName();
            // Image columns stay visible only where DrawIcon says so; each tree column's field
            // name is looked up in the table's columns.
            foreach (var column in m_lvwList.Columns.Where(x => table.Columns[x.FieldName].DataType == typeof(Image) && !DrawIcon(x)))
                column.Visible = false;
            m_lvwList.SelectionChanged += (s, e) => UpdateCommands();
            m_lvwList.AllowDrop = true;
            // The panel itself, not the tree list, is the key into the drop facade, so drop
            // registrations must be made on the panel.
            m_lvwList.DragOver += (s, e) => e.Effect = Facade.GetDropEffect(this, e.Data, DropParam(e));
            m_lvwList.DragDrop += (s, e) => Facade.Drop(this, e.Data, DropParam(e));
        }

        protected ILog Logger { get; private set; }
        protected IServer Server { get { return ServerProvider.Server; } }
        /// <summary>
        /// Null unless the concrete panel type itself carries a Module attribute, which
        /// AddSupportedAction, and so RegisterHandlers, needs.
        /// </summary>
        protected ModuleInfo ModuleInfo { get { return ModuleInfoCollection.InstanceOf().ForType(GetType()); } }
        /// <summary>
        /// A fresh list on each read, so callers may change the tree list while iterating over it.
        /// </summary>
        protected List<NewEventArgs<T>> Selection { get { return m_lvwList.SelectionArgs.ToList(); } }

        protected abstract ItemType ItemType { get; }
        protected abstract string ItemName { get; }
        protected abstract string ItemNamePlural { get; }
        protected abstract LoadWorker<T> GetLoadWorker();
        public abstract bool IsArgsVisible(NewEventArgs<T> args);
        public abstract bool IsFilteringAllowed();
        public abstract DataTable GetDataTable();
        public abstract bool GetDataRow(NewEventArgs<T> args, DataRow row);
        public abstract void CustomizeColumns();
        protected abstract void CustomizeImageColumn(string columnName);
        protected abstract void SetColName();
        protected abstract bool DrawIcon(TreeListColumn treeListColumn);
        protected abstract void Copy();
        protected abstract EventArgs OnItemCreated(string key, object sender, EventArgs e);

        private TreeListParam DropParam(DragEventArgs e)
        {
            // Drag coordinates are in screen space, so they are mapped to the tree list's client
            // area before the hit test picks the node under the cursor.
            return new TreeListParam(m_lvwList.CalcHitInfo(m_lvwList.PointToClient(new Point(e.X, e.Y))).Node);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            RefreshData();
        }

        /// <summary>Lists again what the load worker loads.</summary>
        protected void RefreshData()
        {
            // The list is cleared first so a refresh replaces rows rather than adding to them;
            // commands are updated last because the selection may have changed.
            m_lvwList.ClearArgs();
            foreach (var args in GetLoadWorker().Run())
                m_lvwList.AddArgs(args);
            UpdateCommands();
        }

        public virtual void RegisterHandlers()
        {
            // Removal and deletion are handled alike: the row leaves the list.
            AddSupportedAction(StandardKeys.RemoveItem.ToString(), OnItemRemoved);
            AddSupportedAction(StandardKeys.ItemDeleted.ToString(), OnItemRemoved);
        }

        protected void AddSupportedAction(string key, ActionHandler handler, bool background = false)
        {
            ModuleInfo.AddSupportedAction(this, key, handler);
        }

        /// <summary>Fills the row of a listed item again.</summary>
        protected EventArgs ItemUpdated(string key, object sender, EventArgs e)
        {
            // The cast needs NewEventArgs<T>; any other args throw InvalidCastException.
            m_lvwList.UpdateArgs((NewEventArgs<T>)e);
            return null;
        }

        protected virtual EventArgs OnItemUpdated(string key, object sender, EventArgs e)
        {
            return ItemUpdated(key, sender, e);
        }

        protected virtual EventArgs OnItemRemoved(string key, object sender, EventArgs e)
        {
            m_lvwList.RemoveArgs((NewEventArgs<T>)e);
            return null;
        }

        /// <summary>Whether the selection may go; the base asks nothing.</summary>
        protected virtual bool OnRemove()
        {
            return true;
        }

        /// <summary>Takes the selected rows out of the list when OnRemove agrees.</summary>
        protected void Remove()
        {
            if (!OnRemove())
                return;
            // Selection is a copy, so removing rows while looping over it is allowed.
            foreach (var args in Selection)
                m_lvwList.RemoveArgs(args);
            UpdateCommands();
        }

        /// <summary>Opens the selected items in the view module.</summary>
        protected void Open()
        {
            var viewer = ModuleInfoCollection.InstanceOf()[m_viewModule];
            // Makes sure the view module has an instance with its OpenItem handler before the
            // action is sent, since PerformAction with no handler does nothing.
            if (viewer.PrimaryModule == null)
                viewer.CreateModule(true);
            foreach (var args in Selection)
                Actions.PerformAction<T, StandardKeys>(m_viewModule, StandardKeys.OpenItem, this, args);
        }

        /// <summary>Shows the entity; an unknown one shows nothing.</summary>
        protected void LinkClient(EntityBase entity)
        {
            // A miss makes the entity cache reload once before giving up.
            var item = CommonDB.GetEntityItem(entity) as EntityItem;
            if (item != null)
                new FrmItemViewer(item.Name, item.Entity).Show(Client.Global.Global.FrmMain);
        }

        protected void CanExecuteIfSelected(BarItem item, AccessRight right)
        {
            item.Enabled = Selection.Count > 0;
        }

        protected void CanExecuteIfOneSelected(BarItem item, AccessRight right)
        {
            item.Enabled = Selection.Count == 1;
        }

        private void UpdateCommands()
        {
            foreach (var command in m_commands)
                command.Item2.Update(command.Item1, command.Item3);
        }

        private void AddCommand(LinksInfo links, BarItem item, CommandInfo info, AccessRight right)
        {
            item.Caption = LanguageService.GetString(info.CaptionId);
            item.Hint = LanguageService.GetString(info.HintId);
            item.Tag = info;
            // A negative icon index leaves the item without a glyph.
            if (info.IconIndex >= 0)
                item.Glyph = ControlIconList.ImageList.Images[info.IconIndex];
            links.Add(new LinkPersistInfo(item, info.BeginGroup));
            m_commands.Add(Tuple.Create(item, info, right));
            // Called once now so the item starts in the right enabled state before any selection
            // change.
            info.Update(item, right);
        }

        protected BarButtonItem AddCommandButton(string captionId, string hintId, int iconIndex, bool showCaption, bool beginGroup,
            Action execute, Action<BarItem, AccessRight> canExecute, AccessRight right = AccessRight.Nothing)
        {
            var button = new BarButtonItem();
            // A click runs execute directly; the same action is also given to CommandInfo as its
            // execute callback.
            button.ItemClick += (s, e) => execute();
            AddCommand(m_bar.LinksPersistInfo, button, new CommandInfo(captionId, hintId, iconIndex, showCaption, beginGroup, (item, r) => execute(), canExecute, null), right);
            return button;
        }

        protected BarButtonItem AddCommandButton(string captionId, string hintId, int iconIndex, bool showCaption, bool beginGroup,
            Action execute, Action<BarButtonItem> canExecute)
        {
            // Adapts a button-only enable rule to the general form; the right is ignored.
            return AddCommandButton(captionId, hintId, iconIndex, showCaption, beginGroup, execute, (item, right) => canExecute((BarButtonItem)item));
        }

        /// <summary>A drop-down of check items; checking one calls its Execute.</summary>
        protected BarSubItem AddCommandCheckItemList(CommandInfo info, List<CommandInfo> subItems, bool beginGroup, AccessRight right)
        {
            var subItem = new BarSubItem();
            AddCommand(m_bar.LinksPersistInfo, subItem, info, right);
            foreach (var subInfo in subItems)
            {
                // Anything other than true starts unchecked.
                var checkItem = new BarCheckItem { Checked = subInfo.Checked == true };
                // Every toggle, on or off, calls the sub item's Execute with that check item.
                checkItem.CheckedChanged += (s, e) => subInfo.Execute(checkItem, right);
                AddCommand(subItem.LinksPersistInfo, checkItem, subInfo, right);
            }
            return subItem;
        }

        /// <summary>A checked combo of the items, valued 1, 2, 4, ...; defaultSelect lists the checked values.</summary>
        protected BarEditItem AddCommandItem(string[] items, string captionId, string hintId, int iconIndex, bool showCaption, bool beginGroup,
            string defaultSelect, Action changed, Action<BarItem> update)
        {
            var edit = new RepositoryItemCheckedComboBoxEdit { Name = captionId };
            for (int i = 0; i < items.Length; i++)
                edit.Items.Add(new CheckedListBoxItem(1 << i, items[i], CheckState.Unchecked));
            var editItem = new BarEditItem { Edit = edit, EditValue = defaultSelect };
            editItem.EditValueChanged += (s, e) => changed();
            // Added with right Nothing; the update callback ignores the right.
            AddCommand(m_bar.LinksPersistInfo, editItem, new CommandInfo(captionId, hintId, iconIndex, showCaption, beginGroup, (item, right) => changed(), (item, right) => update(item), null), AccessRight.Nothing);
            return editItem;
        }

        protected override void Dispose(bool disposing)
        {
            // Handlers are removed only on explicit disposal, so module actions stop reaching a
            // disposed panel.
            if (disposing)
                ModuleInfoCollection.InstanceOf().RemoveHandlers(this);
            base.Dispose(disposing);
        }
    }
}
