/*
 * Checks what the CtrlOpportunityLog and CtrlSalesLog panels list and how their rows are filled.
 * It covers which items the saved filter flags and the kind of stage let in, the cell text of a
 * row, and blanks for an unset date or an unknown currency. It also covers saving the filter
 * choice and reloading stages and currencies the cache lacks. Several tests build event args with
 * Args instead of using seed items, so IsArgsVisible can be asked about any mix of owner, stage
 * and assignees. One test counts loads through CountingServer.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PELDEBEX.Client.Access.Proxy;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Framework.Generic;
using PELDEBEX.Client.Opportunity.LogPanel;
using Xunit;

namespace PELDEBEX.Tests
{
    using Opportunity = PELDEBEX.ServerCluster.Opportunity.Opportunity;

    public class ProgramVersionListTests : Ui
    {
        /// <summary>
        /// Keys of the stages whose names rows show as Prospecting, Closed Won and Closed Lost.
        /// </summary>
        private static readonly Guid Prospecting = Id(0x21), ClosedWon = Id(0x24), ClosedLost = Id(0x25);

        /// <summary>
        /// Wraps a new opportunity with a fresh key and the given owner, stage and assignees as
        /// args seen by Alice; nothing is written to the server.
        /// </summary>
        private static NewEventArgs<Opportunity> Args(Guid owner, Guid stage, params Guid[] assigned)
        {
            return new NewEventArgs<Opportunity>(new Opportunity { Id = Guid.NewGuid(), OwnerId = owner, StageId = stage, AssignedTo = assigned.ToList() }, Alice, true);
        }

        [Fact]
        public void OpportunityPanelListsTheOpenOpportunitiesOfTheSavedFilterNewestCloseFirst()
        {
            // Only the opportunity assigned and created-by-me flags are set; the three items must
            // come in exactly this order.
            SetFilter(true, true, false, true, true, true);
            var panel = Show<CtrlOpportunityLog>();

            Assert.Equal(new[] { "Support renewal", "Warehouse scanners", "Office fit-out" }, Names(panel));
            // Eleven cells. Here the linked names are joined by a bare comma, with the contact
            // first.
            Assert.Equal(new[] { "", "Office fit-out", "09/01/2026 09:00", "01/15/2027 00:00", "New Business", "Prospecting", "12000", "EUR", "Alice Archer", "Bob Baker", "Dan Doyle,Northwind Traders" },
                Rows(panel).Single(x => x[1] == "Office fit-out"));
        }

        [Fact]
        public void SalesPanelListsTheWonAndLostOnesOfTheSalesFlags()
        {
            SetFilter(false, false, false, false, true, false);
            var panel = Show<CtrlSalesLog>();

            Assert.Equal(new[] { "Server upgrade", "Network audit" }, Names(panel));
            // Server upgrade is in Closed Won with nobody assigned, so its assignee cell is empty.
            Assert.Equal(new[] { "", "Server upgrade", "06/01/2026 08:00", "11/30/2026 00:00", "New Business", "Closed Won", "18000", "EUR", "Alice Archer", "", "Northwind Traders" },
                Rows(panel).First());
        }

        [Theory]
        [InlineData(typeof(CtrlSalesLog))]
        [InlineData(typeof(global::Opportunity.LogPanel.ctrlSalesLog))]
        public void SalesPanelsLoadTheItemsOfEveryWonStage(Type panelType)
        {
            // Adds a stage flagged IsCompletedWon and moves Server upgrade into it, then waits
            // until the server lists eight properties.
            EditData(json =>
            {
                ((JArray)json["OpportunityProperties"]).Add(new JObject { ["Id"] = Id(0x26), ["Name"] = "Won abroad", ["PropertyType"] = "Stage", ["IsCompletedWon"] = true });
                Opportunity(json, "Server upgrade")["StageId"] = Id(0x26);
            }, () => Server.OpportunityPropertyDB.LoadAll().Count == 8);
            var panel = (Control)typeof(Ui).GetMethod("Show", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(panelType).Invoke(this, null);

            // The panel must still list Server upgrade, so its read covers every stage flagged as
            // won, not one fixed stage key.
            Assert.Contains("Server upgrade", Names(panel));
        }

        [Theory]
        [InlineData(typeof(CtrlOpportunityLog))]
        [InlineData(typeof(CtrlSalesLog))]
        public void FilterShowsTheSavedChoiceAndAChangeIsSavedAndReloads(Type panelType)
        {
            bool sales = panelType == typeof(CtrlSalesLog);
            // For the panel under test, assigned and shared are on and created-by-me is off; the
            // other panel's three flags are all off.
            SetFilter(!sales, false, !sales, sales, false, sales);
            var panel = (Control)typeof(Ui).GetMethod("Show", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(panelType).Invoke(this, null);
            var filter = ((ToolStripDropDownButton)Button(panel, "Filter")).DropDownItems.Cast<ToolStripMenuItem>().ToList();
            Assert.Equal(new[] { "Created by me:False", "Assigned to me:True", "Shared with me:True" }, filter.Select(x => x.Text + ":" + x.Checked));
            Assert.Equal(sales ? new[] { "Printer lease", "Cloud backup" } : new[] { "Warehouse scanners", "Training days" }, Names(panel));

            // Checking Created by me saves the matching created-by-me flag, and the panel reloads
            // with it.
            filter[0].PerformClick();

            var saved = new OpportunityFilter();
            saved.LoadConfig();
            Assert.True(sales ? saved.SalesCreatedByMe : saved.OpportunityCreatedByMe);
            Assert.Equal(sales ? new[] { "Server upgrade", "Printer lease", "Cloud backup", "Network audit" } : new[] { "Support renewal", "Warehouse scanners", "Office fit-out", "Training days" }, Names(panel));
            // A newly shown panel reads the saved choice, so all three options start checked.
            var restarted = (Control)typeof(Ui).GetMethod("Show", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).MakeGenericMethod(panelType).Invoke(this, null);
            Assert.True(((ToolStripDropDownButton)Button(restarted, "Filter")).DropDownItems.Cast<ToolStripMenuItem>().All(x => x.Checked));
        }

        [Fact]
        public void OpportunityFilterFlagsAreOredAndNoneHidesAll()
        {
            var panel = Show<CtrlOpportunityLog>();
            // assignedToMe is Bob's item assigned to Alice, mine is Alice's item assigned to Bob,
            // and shared is Carol's item with nobody assigned.
            var assignedToMe = Args(Bob, Prospecting, Alice);
            var mine = Args(Alice, Prospecting, Bob);
            var shared = Args(Carol, Prospecting);

            SetFilter(true, false, false, true, true, true);
            Assert.Equal(new[] { true, false, false }, new[] { assignedToMe, mine, shared }.Select(panel.IsArgsVisible));
            SetFilter(false, true, true, true, true, true);
            // Created-by-me with shared passes mine and also Carol's item, which Alice neither
            // owns nor is assigned to; assignedToMe stays out.
            Assert.Equal(new[] { false, true, true }, new[] { assignedToMe, mine, shared }.Select(panel.IsArgsVisible));
            SetFilter(false, false, false, true, true, true);
            // The flags are combined by OR, so with none set nothing passes.
            Assert.Equal(new[] { false, false, false }, new[] { assignedToMe, mine, shared }.Select(panel.IsArgsVisible));
        }

        [Fact]
        public void ClosedStagesAreHiddenInTheOpportunityPanelAndOnlyWonOrLostShowInTheSalesPanel()
        {
            var opportunities = Show<CtrlOpportunityLog>();
            var sales = Show<CtrlSalesLog>();
            var stages = new[] { Prospecting, ClosedWon, ClosedLost }.Select(x => Args(Alice, x)).ToList();

            // Prospecting items show only in the opportunity panel, and Closed Won and Closed Lost
            // items only in sales.
            Assert.Equal(new[] { true, false, false }, stages.Select(opportunities.IsArgsVisible));
            Assert.Equal(new[] { false, true, true }, stages.Select(sales.IsArgsVisible));
        }

        [Fact]
        public void AnUnsetCloseDateAndAnUnknownCurrencyLeaveTheirCellsBlank()
        {
            // Points two items at currency key Id(0x49), which the seed data lacks. The file is
            // written back and a fresh InMemoryServer is loaded from it, so the panels read the
            // change.
            var json = JObject.Parse(File.ReadAllText(DataFile));
            Opportunity(json, "Training days")["CurrencyId"] = Opportunity(json, "Printer lease")["CurrencyId"] = Id(0x49);
            File.WriteAllText(DataFile, json.ToString());
            ServerProvider.Server = new Server.Stub.InMemoryServer(DataFile);
            var panel = Show<CtrlOpportunityLog>();
            var sales = Show<CtrlSalesLog>();

            var training = Rows(panel).Single(x => x[1] == "Training days");
            // Training days has no close date in the seed data, so cell 3 is blank; cell 7 is its
            // currency.
            Assert.Equal("", training[3]);
            Assert.Equal("", training[7]);
            Assert.Equal("", Rows(sales).Single(x => x[1] == "Printer lease")[7]);
        }
    
        [Fact]
        public void AStageOrCurrencyMissingFromTheCacheIsReloadedOnceForTheRow()
        {
            // Every later client call goes through the counting wrapper.
            var counting = new CountingServer(Server);
            ServerProvider.Server = counting;
            var panel = Show<CtrlOpportunityLog>();
            var table = panel.GetDataTable();
            var args = new NewEventArgs<Opportunity>(new Opportunity { Id = Guid.NewGuid(), Name = "New", OwnerId = Alice, StageId = Id(0x29), TypeId = Id(0x31), CurrencyId = Id(0x49) }, Alice, true);
            // Showing the panel loaded stages and currencies once each.
            Assert.Equal(new[] { 1, 1 }, new[] { counting.PropertyLoads, counting.CurrencyLoads });

            // A row with stage Id(0x29) and currency Id(0x49), both unknown, triggers one reload
            // of each, and the names stay missing.
            panel.GetDataRow(args, table.NewRow());
            Assert.Equal(new[] { 2, 2 }, new[] { counting.PropertyLoads, counting.CurrencyLoads });

            // Adds both entries to the data and waits until three currencies are read.
            EditData(json =>
            {
                ((JArray)json["Currencies"]).Add(new JObject { ["Id"] = Id(0x49), ["Name"] = "GBP" });
                ((JArray)json["OpportunityProperties"]).Add(new JObject { ["Id"] = Id(0x29), ["Name"] = "Demo", ["PropertyType"] = "Stage" });
            }, () => Server.CurrencyDB.LoadAll().Count == 3);
            var row = table.NewRow();
            // Filling another row reloads each once more and now finds GBP and Demo, while type
            // Id(0x31) comes from the cache as New Business.
            panel.GetDataRow(args, row);
            Assert.Equal(new object[] { "GBP", "Demo", "New Business" }, new[] { row["CurrencyFieldName"], row["CurrentStageFieldName"], row["ProbFieldName"] });
            Assert.Equal(new[] { 3, 3 }, new[] { counting.PropertyLoads, counting.CurrencyLoads });
        }
    }
}
