using System.Linq;
using System.Windows.Forms;
using PELDEBEX.Client.Config;
using PELDEBEX.Client.Opportunity.LogPanel;
using Xunit;

namespace PELDEBEX.Tests
{
    public class ProgramVersionListTests : Ui
    {
        [Fact]
        public void OpportunityPanelListsTheOpenOpportunitiesOfTheSavedFilterNewestCloseFirst()
        {
            SetFilter(true, true, false, true, true, true);
            var panel = Show<CtrlOpportunityLog>();

            Assert.Equal(new[] { "Support renewal", "Warehouse scanners", "Office fit-out" }, Names(panel));
            var row = Rows(panel).Single(x => x[1] == "Office fit-out");
            Assert.Equal(new[] { "", "Office fit-out", "09/01/2026 09:00", "01/15/2027 00:00", "New Business", "Prospecting", "12000", "EUR", "Alice Archer", "Bob Baker", "Dan Doyle,Northwind Traders" },
                row.Select(x => x.Trim()).ToArray());
        }
    }
}
