/*
 * Drives the CtrlOpportunityLog and CtrlSalesLog panels through their commands and checks the
 * results on the server. The commands cover opening a read-only viewer, assigning users, removing
 * with its confirmation threshold, going to a related item, copy and paste through the clipboard,
 * and linking dropped items. Other tests follow server messages that add, update, move or remove
 * rows. Commands missing from the toolbar are reached by calling the panel's member by name, and
 * dialogs are answered through the Ui helpers. Links are read back with LinkedTo.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.DragDrop;
using PELDEBEX.Client.Framework.Calendar.Action.DragItems;
using PELDEBEX.Client.Framework.Calendar.Action.EventArgs;
using PELDEBEX.Client.Framework.DragDrop;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Note.Action.DragItems;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Client.Opportunity.LogPanel;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.Tests
{
    public class ProgramVersionCommandTests : Ui
    {
        /// <summary>
        /// Keys of the seed items Office fit-out and Warehouse scanners.
        /// </summary>
        private static readonly Guid OfficeFitOut = Id(0x101), Warehouse = Id(0x103);

        /// <summary>
        /// True when some relation of the given item has this opportunity on its left side, typed
        /// as an opportunity. A relation to another entity type with the same key does not count.
        /// </summary>
        private bool LinkedTo(Guid opportunity, ItemType type, Guid item)
        {
            return Server.ItemRelationDB.ListAll(type, item).Any(x => x.LeftType == EntityType.Opportunity && x.LeftId == opportunity);
        }

        /// <summary>
        /// Pumps messages so a viewer opened by a click exists, then returns the only open viewer,
        /// or null. SingleOrDefault throws if two are open, which is why tests dispose each viewer
        /// before the next.
        /// </summary>
        private static FrmItemViewer Viewer()
        {
            Pump();
            return Application.OpenForms.OfType<FrmItemViewer>().SingleOrDefault();
        }

        [Fact]
        public void OpenShowsTheSelectedOpportunityReadOnlyInAWindowOfTheMainWindow()
        {
            var panel = Show<CtrlOpportunityLog>();
            // The viewer is expected to be owned by the form that Global.FrmMain names, so it is
            // pointed at the panel's own form.
            Client.Global.Global.FrmMain = panel.FindForm();
            Select(panel, "Office fit-out");

            Button(panel, "Open").PerformClick();

            var viewer = Viewer();
            Assert.Equal("Office fit-out", viewer.Text);
            Assert.Same(panel.FindForm(), viewer.Owner);
            // The viewer shows the fields in one read-only text box, with lines such as
            // SaleAmount: 12000.
            var fields = All(viewer).OfType<TextBox>().Single();
            Assert.True(fields.ReadOnly);
            Assert.Contains("SaleAmount: 12000", fields.Text);
        }

        [Fact]
        public void AssignIsOffTheToolbarAndReplacesTheAssigneesChosenFromTheSortedUsers()
        {
            var panel = Show<CtrlOpportunityLog>();
            // The toolbar has no Assign to item, so ChangeAssignTo is called by name.
            Assert.DoesNotContain(All(panel).OfType<ToolStrip>().SelectMany(x => x.Items.Cast<ToolStripItem>()), x => x.Text == "Assign to");
            Select(panel, "Office fit-out");
            string[] users = null, preselected = null;

            // Inside the dialog, the test records the offered and the pre-checked users, then
            // checks index 2, Carol Cole, and confirms.
            Answer(() => Call(panel, "ChangeAssignTo"), dialog =>
            {
                var list = All(dialog).OfType<CheckedListBox>().Single();
                users = list.Items.Cast<string>().ToArray();
                preselected = list.CheckedItems.Cast<string>().ToArray();
                list.SetItemChecked(2, true);
                dialog.DialogResult = DialogResult.OK;
            });

            // Users are offered sorted by name, with the current assignee Bob Baker pre-checked.
            // The server then holds Bob and Carol, and cell 9 joins them with a bare comma.
            Assert.Equal(new[] { "Alice Archer", "Bob Baker", "Carol Cole" }, users);
            Assert.Equal(new[] { "Bob Baker" }, preselected);
            Assert.Equal(new[] { Bob, Carol }, Server.OpportunityDB.GetAssignees(OfficeFitOut));
            Assert.Equal("Bob Baker,Carol Cole", Rows(panel).Single(x => x[1] == "Office fit-out")[9]);
        }

        [Fact]
        public void SalesAssignUpdatesTheServerAndTheRowFollowsItsMessage()
        {
            var panel = Show<CtrlSalesLog>();
            Select(panel, "Server upgrade");

            // Server upgrade has nobody assigned; AssignUsers, called by name, gets Bob Baker
            // checked at index 1.
            Answer(() => Call(panel, "AssignUsers"), dialog =>
            {
                All(dialog).OfType<CheckedListBox>().Single().SetItemChecked(1, true);
                dialog.DialogResult = DialogResult.OK;
            });

            Assert.Equal(new[] { Bob }, Server.OpportunityDB.GetAssignees(Id(0x105)));
            // The server holds Bob at once, but the row only changes when the server's message
            // reaches the panel, so the test pumps until it does.
            PumpUntil(() => Rows(panel).Single(x => x[1] == "Server upgrade")[9] == "Bob Baker");
        }

        [Fact]
        public void AssignAndRemoveRefuseASelectionWithAnotherUsersItem()
        {
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out", "Warehouse scanners");

            // With Warehouse scanners in the selection, both assign and Remove answer with a
            // dialog starting Options|.
            Assert.StartsWith("Options|", Answer(() => Call(panel, "ChangeAssignTo"), Reply(DialogResult.OK)));
            Assert.StartsWith("Options|", Answer(() => Button(panel, "Remove").PerformClick(), Reply(DialogResult.OK)));

            // Office fit-out keeps its one assignee, all four rows stay, and Alice still has two
            // created items in the first two stage keys, so neither command acted.
            Assert.Equal(new[] { Bob }, Server.OpportunityDB.GetAssignees(OfficeFitOut));
            Assert.Equal(4, Rows(panel).Count);
            Assert.Equal(2, Server.OpportunityDB.ReadCreatedByMe(new Guid[0], new[] { Id(0x21), Id(0x22) }, Alice, DateTime.MinValue).Count);
        }

        [Fact]
        public void GoToRelatedItemShowsTheFirstOwnRelationElseTheFirstSharedOneElseNothing()
        {
            var panel = Show<CtrlOpportunityLog>();
            // The button is looked up once and reused for three selections.
            var go = Button(panel, "Go to related item");

            Select(panel, "Office fit-out");
            go.PerformClick();
            // Office fit-out's own relation leads to Northwind Traders.
            Assert.Equal("Northwind Traders", Viewer().Text);
            // Closing the viewer keeps the next Viewer call from finding two open.
            Viewer().Dispose();

            Select(panel, "Warehouse scanners");
            go.PerformClick();
            // Warehouse scanners falls back to its shared relation, Contoso Ltd.
            Assert.Equal("Contoso Ltd", Viewer().Text);
            Viewer().Dispose();

            Select(panel, "Support renewal");
            go.PerformClick();
            // Support renewal has neither kind of relation, so no viewer opens.
            Assert.Null(Viewer());
        }

        [Fact]
        public void CopyPutsTheSelectionOnTheClipboardAsOneOpportunityDragItem()
        {
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out", "Warehouse scanners");

            Button(panel, "Copy").PerformClick();

            // A single OpportunityDragItem carries both selected items and names the editor module
            // that opens them.
            var copied = (OpportunityDragItem)Clipboard.GetDataObject().GetData(typeof(OpportunityDragItem));
            Assert.Equal("Opportunity.Editor.Modules.OpportunityEditor", copied.ViewModule);
            // The names are sorted because the order of the carried items is not checked.
            Assert.Equal(new[] { "Office fit-out", "Warehouse scanners" }, copied.Items.Cast<NewEventArgs<ServerCluster.Opportunity.Opportunity>>().Select(x => x.Item.Name).OrderBy(x => x));
        }

        [Fact]
        public void PasteLinksTheClipboardsItemsToTheFocusedRowAndNothingWithoutOne()
        {
            // No opportunity flag is set, so this panel lists nothing and has no focused row.
            SetFilter(false, false, false, true, true, true);
            var empty = Show<CtrlOpportunityLog>();
            var note = new ServerCluster.Note.Note { Id = Guid.NewGuid(), Name = "Call notes" };
            Clipboard.SetDataObject(Data(typeof(NoteDragItem), new NoteDragItem(new[] { new NewNoteEventArgs(note, Alice, true) })), true);

            // OnPaste, called by name with no focused row, must link nothing.
            Call(empty, "OnPaste");
            Assert.Empty(Server.ItemRelationDB.ListAll(ItemType.Note, note.Id));

            // All flags are on for the second panel, so Office fit-out is listed and can be
            // focused.
            SetFilter(true, true, true, true, true, true);
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out");
            Button(panel, "Paste").PerformClick();
            Assert.True(LinkedTo(OfficeFitOut, ItemType.Note, note.Id));
        }

        [Fact]
        public void DroppedEmailsCalendarItemsNotesAndTasksAreLinkedToTheRow()
        {
            var panel = Show<CtrlOpportunityLog>();
            var email = new ServerCluster.Email.Email { Id = Guid.NewGuid() };
            var calendar = new ServerCluster.Calendar.Calendar { Id = Guid.NewGuid() };
            var note = new ServerCluster.Note.Note { Id = Guid.NewGuid() };
            var task = new ServerCluster.Task.Task { Id = Guid.NewGuid() };

            // Each drop uses a different payload: a bare NewEmailEventArgs, a CalendarDragItem, an
            // array of NewNoteEventArgs stored under the NewNoteEventArgs type, and a
            // TaskDragItem.
            DropOn(panel, "Office fit-out", Data(typeof(NewEmailEventArgs), new NewEmailEventArgs(email, Alice, true)));
            DropOn(panel, "Office fit-out", Data(typeof(CalendarDragItem), new CalendarDragItem(new[] { new NewCalendarEventArgs(calendar, Alice, true) })));
            DropOn(panel, "Warehouse scanners", Data(typeof(NewNoteEventArgs), new[] { new NewNoteEventArgs(note, Alice, true) }));
            DropOn(panel, "Warehouse scanners", Data(typeof(TaskDragItem), new TaskDragItem(new[] { new NewEventArgs<ServerCluster.Task.Task>(task, Alice, true) })));

            // All four payloads must become relations to the row they were dropped on.
            Assert.True(LinkedTo(OfficeFitOut, ItemType.Email, email.Id));
            Assert.True(LinkedTo(OfficeFitOut, ItemType.Calendar, calendar.Id));
            Assert.True(LinkedTo(Warehouse, ItemType.Note, note.Id));
            Assert.True(LinkedTo(Warehouse, ItemType.Task, task.Id));
        }

        [Fact]
        public void ADropOnARowWithoutArgsDoesNothingAndALinkFailureIsShown()
        {
            var panel = Show<CtrlOpportunityLog>();
            // Keeps the node of Warehouse scanners, found by its key's string form in the
            // DevExpress TreeList that holds the list, before the item is marked removed.
            var stale = ((DevExpress.XtraTreeList.TreeList)List(panel).Parent).FindNodeByKeyID(Warehouse.ToString());
            Server.OpportunityDB.MarkAsRemoved(Warehouse);
            // Waits for the removal message to take the row away, so the kept node no longer
            // belongs to a listed item.
            PumpUntil(() => !Names(panel).Contains("Warehouse scanners"));
            var email = new ServerCluster.Email.Email { Id = Guid.NewGuid() };
            var data = Data(typeof(NewEmailEventArgs), new NewEmailEventArgs(email, Alice, true));

            // Dropping straight onto that stale node through Facade.Drop links nothing.
            Facade.Drop(panel, data, new TreeListParam(stale));
            Assert.Empty(Server.ItemRelationDB.ListAll(ItemType.Email, email.Id));

            // With Office fit-out gone from the server data, a drop on its row shows a dialog
            // starting Link failed| and still adds no relation.
            RemoveInData("Office fit-out");
            Assert.StartsWith("Link failed|", Answer(() => DropOn(panel, "Office fit-out", data), Reply(DialogResult.OK)));
            Assert.Empty(Server.ItemRelationDB.ListAll(ItemType.Email, email.Id));
        }

        [Fact]
        public void RemoveAsksThenMarksTheItemRemovedAndTheRowLeaves()
        {
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out");

            // Remove asks first with a dialog starting Confirm remove|, and Yes removes the row.
            Assert.StartsWith("Confirm remove|", Answer(() => Button(panel, "Remove").PerformClick(), Reply(DialogResult.Yes)));

            Assert.DoesNotContain("Office fit-out", Names(panel));
            // A marked-removed item is left out of the server's created-by-me read for its stage.
            Assert.DoesNotContain(Server.OpportunityDB.ReadCreatedByMe(new Guid[0], new[] { Id(0x21) }, Alice, DateTime.MinValue), x => x.Id == OfficeFitOut);
        }

        [Fact]
        public void RemoveAsksOnlyFromTheConfiguredCountAndAnythingButYesCancels()
        {
            // From two selected items on, Remove asks first.
            ClientPrompt.Prompt.LogItemsConfirmDelete = 2;
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out", "Support renewal");
            // Any answer but Yes, here No, cancels, and all four rows stay.
            Assert.NotNull(Answer(() => Button(panel, "Remove").PerformClick(), Reply(DialogResult.No)));
            Assert.Equal(4, Names(panel).Count);

            Select(panel, "Office fit-out");
            // One item is under the threshold, so no dialog appears, Answer gives null and the row
            // goes.
            Assert.Null(Answer(() => Button(panel, "Remove").PerformClick(), Reply(DialogResult.No)));
            Assert.DoesNotContain("Office fit-out", Names(panel));
        }

        [Fact]
        public void ServerMessagesAddUpdateAndRemoveRowsAndTheClientsOwnRemoveIsKept()
        {
            var panel = Show<CtrlOpportunityLog>();
            Select(panel, "Office fit-out");
            // Office fit-out is removed before the data is edited, so the reload that follows the
            // edit must not bring it back.
            Answer(() => Button(panel, "Remove").PerformClick(), Reply(DialogResult.Yes));

            EditData(json =>
            {
                var added = (JObject)Opportunity(json, "Support renewal").DeepClone();
                added["Id"] = Id(0x1ff);
                added["Name"] = "New deal";
                ((JArray)json["Opportunities"]).Add(added);
                Opportunity(json, "Warehouse scanners")["SaleAmount"] = 31000;
            }, () => Names(panel).Contains("New deal") && Rows(panel).Any(x => x[6] == "31000"));
            Pump();
            Assert.DoesNotContain("Office fit-out", Names(panel));
            // The data file keeps Office fit-out with IsRemoved true, so the client's remove
            // reached the server's data.
            Assert.True((bool)Opportunity(JObject.Parse(File.ReadAllText(DataFile)), "Office fit-out")["IsRemoved"]);

            // Deleting the added item on the server must take its row out again.
            Server.OpportunityDB.Delete(Id(0x1ff));
            PumpUntil(() => !Names(panel).Contains("New deal"));
        }

        [Theory]
        [InlineData(typeof(CtrlOpportunityLog), "Office fit-out", "Server upgrade")]
        [InlineData(typeof(CtrlSalesLog), "Server upgrade", "Office fit-out")]
        [InlineData(typeof(global::Opportunity.LogPanel.ctrlOpportunityLog), "Office fit-out", "Server upgrade")]
        [InlineData(typeof(global::Opportunity.LogPanel.ctrlSalesLog), "Server upgrade", "Office fit-out")]
        public void AnUpdateInAStageThatIsNotLoadedRefillsAListedRowAndAddsNone(Type panelType, string listed, string unlisted)
        {
            // Ui.Show is a non-public generic instance method, so reflection calls it with the
            // panel type taken from the test data.
            var panel = (Control)typeof(Ui).GetMethod("Show", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(panelType).Invoke(this, null);

            EditData(json =>
            {
                // Both items move to stage Id(0x29), which the panel has not loaded. The listed
                // item is also renamed, so the wait can see its row refilled.
                Opportunity(json, listed)["StageId"] = Opportunity(json, unlisted)["StageId"] = Id(0x29);
                Opportunity(json, listed)["Name"] = listed + " 2";
            }, () => Names(panel).Contains(listed + " 2"));
            Pump();

            // The unlisted item is not added just because an update named it.
            Assert.DoesNotContain(unlisted, Names(panel));
        }

        [Fact]
        public void UpdatesMoveRowsByStageTheOtherWayRoundInTheSalesPanel()
        {
            var opportunities = Show<CtrlOpportunityLog>();
            var sales = Show<CtrlSalesLog>();
            // Here the stage keys are written into the data as strings.
            var open = Id(0x21).ToString();
            var won = Id(0x24).ToString();

            EditData(json =>
            {
                // Office fit-out moves to a won stage and Server upgrade to an open one; the other
                // edits touch items that stay where they are.
                Opportunity(json, "Office fit-out")["StageId"] = won;
                Opportunity(json, "Server upgrade")["StageId"] = open;
                Opportunity(json, "Warehouse scanners")["Name"] = "Warehouse scanners 2";
                Opportunity(json, "Cloud backup")["SaleAmount"] = 1;
                Opportunity(json, "Training days")["SaleAmount"] = 1;
                Opportunity(json, "Network audit")["Name"] = "Network audit 2";
            }, () => Names(opportunities).Contains("Server upgrade") && Names(sales).Contains("Office fit-out"));
            Pump();

            // Each panel gains the item that moved into its stages and loses the one that moved
            // out, and the renames show in both.
            Assert.Equal(new[] { "Support renewal", "Warehouse scanners 2", "Server upgrade", "Training days" }, Names(opportunities));
            Assert.Equal(new[] { "Office fit-out", "Printer lease", "Cloud backup", "Network audit 2" }, Names(sales));
        }
    }
}
