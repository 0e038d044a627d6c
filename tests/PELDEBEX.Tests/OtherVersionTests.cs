/*
 * Exercises the ctrlOpportunityLog and ctrlSalesLog panels against the test server and its seed
 * data. It checks which opportunities each panel lists under the saved filter flags, the cells and
 * icons of their rows, and the toolbar commands: show options, view, find, assign, copy, paste and
 * delete. It also covers links made by drops and how server messages change the lists. A test
 * shows a panel through the Ui base, drives it by button clicks or by calling its members by name,
 * and answers any dialog it raises. It then checks both the rows and the server's data.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Opportunity.LogPanel;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Email.Action.EventArgs;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Framework.Note.Action.EventArgs;
using PELDEBEX.Client.Framework.Opportunity.Action.EventArgs;
using PELDEBEX.Client.Framework.Tasks;
using PELDEBEX.Client.Icon;
using PELDEBEX.Library.FormLibrary;
using PELDEBEX.ServerCluster.Common;
using Xunit;

namespace PELDEBEX.Tests
{
    using Opp = PELDEBEX.ServerCluster.Opportunity.Opportunity;

    public class OtherVersionTests : Ui
    {
        /// <summary>
        /// Key of the seed item named Office fit-out, used where a test talks to the server
        /// directly.
        /// </summary>
        private static readonly Guid OfficeFitOut = Id(0x101);

        /// <summary>
        /// Finds a seed item by name among the items Alice created, shares or is assigned, over the
        /// stage keys Id(0x21) through Id(0x25). An item in several lists is taken at its first
        /// match, and First throws when no item of that name is read.
        /// </summary>
        private Opp Item(string name)
        {
            var stages = Enumerable.Range(0x21, 5).Select(Id).ToList();
            return Server.OpportunityDB.ReadCreatedByMe(new Guid[0], stages, Alice, DateTime.MinValue)
                .Concat(Server.OpportunityDB.ReadSharedToMe(new Guid[0], stages, Alice, DateTime.MinValue))
                .Concat(Server.OpportunityDB.ReadAssignedToMe(new Guid[0], stages, Alice, DateTime.MinValue)).First(x => x.Name == name);
        }

        /// <summary>
        /// Gives, in the order of the names, whether the panel's IsArgsVisible accepts fresh args
        /// for each item as seen by Alice; the items are read from the server again on every call.
        /// </summary>
        private bool[] Visible(ctrlOpportunityLog panel, params string[] names)
        {
            return names.Select(x => panel.IsArgsVisible(new NewEventArgs<Opp>(Item(x), Alice, true))).ToArray();
        }

        /// <summary>
        /// Samples pixel (8, 8) of the icon of the single row whose second cell is the name.
        /// Comparing such samples stands in for comparing the images, and Single throws if no row
        /// or several rows carry the name.
        /// </summary>
        private static Color Icon(Control panel, string name)
        {
            var item = List(panel).Items.Cast<ListViewItem>().Single(x => x.SubItems[1].Text == name);
            return ((Bitmap)List(panel).SmallImageList.Images[item.ImageKey]).GetPixel(8, 8);
        }

        /// <summary>
        /// Takes the same pixel from the shared icon list, so it can be compared with a row's
        /// sample.
        /// </summary>
        private static Color Icon(int index)
        {
            return ((Bitmap)ControlIconList.ImageList.Images[index]).GetPixel(8, 8);
        }

        [Fact]
        public void ListsTheOpenOnesThatASetFlagPassesWithTheirColumns()
        {
            var panel = Show<ctrlOpportunityLog>();

            // Without a SetFilter call, all four of these items appear, in this order.
            Assert.Equal(new[] { "Support renewal", "Warehouse scanners", "Office fit-out", "Training days" }, Names(panel));
            // Nine cells: a blank first cell, then name, date, type, stage, amount, currency,
            // assignees and linked items, the company before the contact.
            Assert.Equal(new[] { "", "Office fit-out", "01/15/2027", "New Business", "Prospecting", "12000", "EUR", "Bob Baker", "Northwind Traders, Dan Doyle" },
                Rows(panel).Single(x => x[1] == "Office fit-out"));
            Assert.Equal(Icon(ControlIconList.Opportunity), Icon(panel, "Office fit-out"));
        }

        [Fact]
        public void SalesListsTheWonAndLostOnesThatASetSalesFlagPasses()
        {
            // The six flags are, in order, the opportunity panel's assigned, mine and shared
            // choices, then the sales panel's, as the options test reads them back. Here only the
            // sales mine flag is on, besides flags this panel ignores.
            SetFilter(true, true, true, false, true, false);
            var panel = Show<ctrlSalesLog>();

            Assert.Equal(new[] { "Server upgrade", "Network audit" }, Names(panel));
            // The last row is Network audit in Closed Lost, with Carol Cole assigned and nothing
            // linked.
            Assert.Equal(new[] { "", "Network audit", "08/31/2026", "New Business", "Closed Lost", "5100", "USD", "Carol Cole", "" }, Rows(panel).Last());
            Assert.Equal(Icon(ControlIconList.Sales), Icon(panel, "Network audit"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ShowOptionsShowTheSavedStateAndAChangeIsSavedAndReloads(bool sales)
        {
            // sales=false sets the opportunity mine and shared flags, and sales=true sets the
            // sales mine and shared flags, so either panel starts with Assigned off.
            SetFilter(false, !sales, true, false, sales, true);
            Control panel = sales ? (Control)Show<ctrlSalesLog>() : Show<ctrlOpportunityLog>();
            // The Show drop-down lists its options in the order Assigned, Mine, Shared.
            var options = ((ToolStripDropDownButton)Button(panel, "Show")).DropDownItems.Cast<ToolStripMenuItem>().ToList();
            Assert.Equal(new[] { "Assigned:False", "Mine:True", "Shared:True" }, options.Select(x => x.Text + ":" + x.Checked));
            Assert.Equal(sales ? new[] { "Server upgrade", "Network audit" } : new[] { "Support renewal", "Office fit-out", "Training days" }, Names(panel));

            // Turns Assigned on. A fresh OpportunityFilter then reads the config back, so the
            // choice must have been saved, and the panel must have reloaded to list the extra
            // items.
            options[0].PerformClick();

            var saved = new OpportunityFilter();
            saved.LoadConfig();
            Assert.True(sales ? saved.SalesAssignedToMe : saved.OpportunityAssignedToMe);
            Assert.Equal(sales ? new[] { "Server upgrade", "Printer lease", "Network audit" } : new[] { "Support renewal", "Warehouse scanners", "Office fit-out", "Training days" }, Names(panel));
        }

        [Fact]
        public void AnItemThatTwoChoicesReadIsLoadedOnce()
        {
            // Office fit-out passes the mine flag and is now also assigned to Alice, so both the
            // mine read and the assigned read return it.
            Server.OpportunityDB.UpdateAssigneees(OfficeFitOut, new[] { Alice, Bob });
            var panel = Show<ctrlOpportunityLog>();

            // GetLoadWorker is called by name, and its result must hold Office fit-out exactly
            // once, so the merged reads drop the duplicate.
            Assert.Single(((PELDEBEX.Library.BasePanels.LoadWorker<Opp>)Call(panel, "GetLoadWorker")).Run(), x => x.Item.Id == OfficeFitOut);
        }

        [Fact]
        public void LeadRowsShowTheLeadIconAndSortingTheIconColumnOrdersByClassification()
        {
            // Only the opportunity mine flag is set, which leaves two items.
            SetFilter(false, true, false, true, true, true);
            var panel = Show<ctrlOpportunityLog>();
            Assert.Equal(new[] { "Support renewal", "Office fit-out" }, Names(panel));
            Assert.Equal(Icon(ControlIconList.Lead), Icon(panel, "Support renewal"));

            // OnColumnClick is invoked by name on the list. A first click on the icon column puts
            // Office fit-out first, and a second click reverses the order.
            Call(List(panel), "OnColumnClick", new ColumnClickEventArgs(0));
            Assert.Equal(new[] { "Office fit-out", "Support renewal" }, Names(panel));
            Call(List(panel), "OnColumnClick", new ColumnClickEventArgs(0));
            Assert.Equal(new[] { "Support renewal", "Office fit-out" }, Names(panel));
        }

        [Fact]
        public void ViewOpensAndFindShowsTheRelatedItem()
        {
            var panel = Show<ctrlOpportunityLog>();
            Select(panel, "Warehouse scanners");

            Button(panel, "View").PerformClick();
            Button(panel, "Find").PerformClick();
            // Processes pending messages so the windows opened by the two clicks exist before the
            // open forms are read.
            Pump();

            Assert.Equal(new[] { "Contoso Ltd", "Warehouse scanners" }, Application.OpenForms.OfType<FrmItemViewer>().Select(x => x.Text).OrderBy(x => x));
        }

        [Fact]
        public void AssignStaysOffTheToolbarAndReplacesTheAssigneesOfOwnItemsOnly()
        {
            var panel = Show<ctrlSalesLog>();
            // Assign is not a toolbar item, so the test reaches OnAssign by name.
            Assert.DoesNotContain(All(panel).OfType<ToolStrip>().SelectMany(x => x.Items.Cast<ToolStripItem>()), x => x.Text == "Assign");
            Select(panel, "Network audit", "Printer lease");
            // With Printer lease also selected, OnAssign only raises a dialog whose answer starts
            // with Assign|.
            Assert.StartsWith("Assign|", Answer(() => Call(panel, "OnAssign"), Reply(DialogResult.OK)));

            Select(panel, "Network audit");
            Answer(() => Call(panel, "OnAssign"), dialog =>
            {
                // Carol Cole is already checked. Checking index 1 adds Bob Baker, and OK replaces
                // the server's assignees with both.
                All(dialog).OfType<CheckedListBox>().Single().SetItemChecked(1, true);
                dialog.DialogResult = DialogResult.OK;
            });

            Assert.Equal(new[] { Bob, Carol }, Server.OpportunityDB.GetAssignees(Id(0x108)).OrderBy(x => x));
            // The assignee cell follows, with the names joined by a comma and a space.
            Assert.Equal("Bob Baker, Carol Cole", Rows(panel).Single(x => x[1] == "Network audit")[7]);
        }

        [Fact]
        public void CopyAndPasteGoThroughTheClipboard()
        {
            var panel = Show<ctrlOpportunityLog>();
            Select(panel, "Office fit-out");
            Button(panel, "Copy").PerformClick();
            // The clipboard holds an OpportunityDragItem whose first args wrap Office fit-out.
            Assert.Equal(OfficeFitOut, ((NewEventArgs<Opp>)((OpportunityDragItem)Clipboard.GetDataObject().GetData(typeof(OpportunityDragItem))).Items.GetValue(0)).Item.Id);

            var note = new ServerCluster.Note.Note { Id = Guid.NewGuid() };
            // A single NewNoteEventArgs goes on the clipboard; pasting with Office fit-out
            // selected links the note with the opportunity on the left side.
            Clipboard.SetDataObject(Data(typeof(NewNoteEventArgs), new NewNoteEventArgs(note, Alice, true)), true);
            Button(panel, "Paste").PerformClick();

            Assert.Equal(OfficeFitOut, Server.ItemRelationDB.ListAll(ItemType.Note, note.Id).Single().LeftId);
        }

        [Fact]
        public void DeleteIsOfferedToUsersWhoMayDeleteAndDeletesOwnItemsAfterYes()
        {
            var panel = Show<ctrlOpportunityLog>();
            Select(panel, "Office fit-out", "Warehouse scanners");
            // With Warehouse scanners also selected, Delete only raises a dialog starting
            // Delete|OK. Neither this nor the No answer below deletes anything, as the count of
            // four shows.
            Assert.StartsWith("Delete|OK", Answer(() => Button(panel, "Delete").PerformClick(), Reply(DialogResult.OK)));

            Select(panel, "Office fit-out");
            Answer(() => Button(panel, "Delete").PerformClick(), Reply(DialogResult.No));
            Assert.Equal(4, Names(panel).Count);
            Answer(() => Button(panel, "Delete").PerformClick(), Reply(DialogResult.Yes));

            Assert.Equal(new[] { "Support renewal", "Warehouse scanners", "Training days" }, Names(panel));
            // The server no longer knows the item, so asking for its assignees throws
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => Server.OpportunityDB.GetAssignees(OfficeFitOut));
            // Logged in as Bob, a freshly shown sales panel has no Delete item on any toolbar.
            Client.Global.Global.LoginUserId = Bob;
            Assert.DoesNotContain(All(Show<ctrlSalesLog>()).OfType<ToolStrip>().SelectMany(x => x.Items.Cast<ToolStripItem>()), x => x.Text == "Delete");
        }

        [Fact]
        public void DropsAreLinkedThroughThePanelsOwnKeysAndAFailureIsShown()
        {
            var panel = Show<ctrlOpportunityLog>();
            var email = new ServerCluster.Email.Email { Id = Guid.NewGuid() };
            var task = new ServerCluster.Task.Task { Id = Guid.NewGuid() };

            // A bare NewEmailEventArgs and a task wrapped in a TaskDragItem both end up as
            // relations whose left side is Office fit-out.
            DropOn(panel, "Office fit-out", Data(typeof(NewEmailEventArgs), new NewEmailEventArgs(email, Alice, true)));
            DropOn(panel, "Office fit-out", Data(typeof(TaskDragItem), new TaskDragItem(new[] { new NewEventArgs<ServerCluster.Task.Task>(task, Alice, true) })));
            Assert.Equal(OfficeFitOut, Server.ItemRelationDB.ListAll(ItemType.Email, email.Id).Single().LeftId);
            Assert.Equal(OfficeFitOut, Server.ItemRelationDB.ListAll(ItemType.Task, task.Id).Single().LeftId);

            // Once Warehouse scanners is taken out of the server data, a drop on its row fails,
            // and the failure is shown in a dialog starting Link failed|.
            RemoveInData("Warehouse scanners");
            Assert.StartsWith("Link failed|", Answer(() => DropOn(panel, "Warehouse scanners", Data(typeof(NewEmailEventArgs), new NewEmailEventArgs(email, Alice, true))), Reply(DialogResult.OK)));
        }

        [Fact]
        public void ServerMessagesReachTheseListsByTheirOwnRules()
        {
            var opportunities = Show<ctrlOpportunityLog>();
            var sales = Show<ctrlSalesLog>();

            // The data gains a copy of Office fit-out under a new key and name. Office fit-out
            // moves to stage Id(0x24), Printer lease is renamed and Network audit moves to stage
            // Id(0x21). The second delegate names the state both panels must reach.
            EditData(json =>
            {
                var added = (JObject)Opportunity(json, "Office fit-out").DeepClone();
                added["Id"] = Id(0x1ff);
                added["Name"] = "New deal";
                ((JArray)json["Opportunities"]).Add(added);
                Opportunity(json, "Office fit-out")["StageId"] = Id(0x24);
                Opportunity(json, "Printer lease")["Name"] = "Printer lease 2";
                Opportunity(json, "Network audit")["StageId"] = Id(0x21);
            }, () => Names(opportunities).Contains("New deal") && Names(sales).Contains("Office fit-out"));
            // Drains messages still pending after that state was reached, so the remaining updates
            // have reached both lists too.
            Pump();

            // Office fit-out leaves the opportunity list and joins the sales list, while Network
            // audit stays in sales despite its move to Id(0x21).
            Assert.Equal(new[] { "Support renewal", "Warehouse scanners", "New deal", "Training days" }, Names(opportunities));
            Assert.Equal(new[] { "Office fit-out", "Server upgrade", "Printer lease 2", "Network audit" }, Names(sales));

            // Deleting the added item on the server must take its row out again.
            Server.OpportunityDB.Delete(Id(0x1ff));
            PumpUntil(() => !Names(opportunities).Contains("New deal"));
        }

        [Fact]
        public void EachSetFlagPassesTheItemsItMatches()
        {
            var panel = Show<ctrlOpportunityLog>();
            var names = new[] { "Office fit-out", "Support renewal", "Warehouse scanners", "Training days" };

            // Assigned alone passes only Warehouse scanners, and adding mine brings in Office
            // fit-out and Support renewal. Mine with shared passes all four, shared alone passes
            // only Training days, and no flag passes nothing.
            SetFilter(true, false, false, false, false, false);
            Assert.Equal(new[] { false, false, true, false }, Visible(panel, names));
            SetFilter(true, true, false, false, false, false);
            Assert.Equal(new[] { true, true, true, false }, Visible(panel, names));
            SetFilter(false, true, true, false, false, false);
            Assert.Equal(new[] { true, true, true, true }, Visible(panel, names));
            SetFilter(false, false, true, false, false, false);
            Assert.Equal(new[] { false, false, false, true }, Visible(panel, names));
            SetFilter(false, false, false, false, false, false);
            Assert.Equal(new[] { false, false, false, false }, Visible(panel, names));
            Assert.Equal(new[] { false }, Visible(panel, "Server upgrade"));
        }

        [Fact]
        public void SalesShowOnlyClosedItemsAndEachSetSalesFlagPassesTheItemsItMatches()
        {
            var panel = Show<ctrlSalesLog>();
            var names = new[] { "Server upgrade", "Printer lease", "Cloud backup", "Network audit" };

            // Sales assigned plus mine passes all but Cloud backup. Mine plus shared drops Printer
            // lease as well, and Office fit-out does not pass this panel.
            SetFilter(false, false, false, true, true, false);
            Assert.Equal(new[] { true, true, false, true }, Visible(panel, names));
            SetFilter(false, false, false, false, true, true);
            Assert.Equal(new[] { true, false, false, true }, Visible(panel, names));
            Assert.Equal(new[] { false }, Visible(panel, "Office fit-out"));
        }

        [Fact]
        public void PopulateAssignedToAndLinkedToGiveAnEmptyStringOnFailure()
        {
            var office = Item("Office fit-out");
            // Assignees set with Carol first still read back as Bob Baker, Carol Cole, and linked
            // items list the company before the contact.
            Server.OpportunityDB.UpdateAssigneees(OfficeFitOut, new[] { Carol, Bob });
            Assert.Equal("Bob Baker, Carol Cole", ctrlOpportunityLog.PopulateAssignedTo(office));
            Assert.Equal("Northwind Traders, Dan Doyle", ctrlOpportunityLog.PopulateLinkedTo(office));

            // With no server, both static helpers return an empty string instead of throwing.
            ServerProvider.Server = null;
            Assert.Equal("", ctrlOpportunityLog.PopulateAssignedTo(office));
            Assert.Equal("", ctrlOpportunityLog.PopulateLinkedTo(office));
        }
    }
}
