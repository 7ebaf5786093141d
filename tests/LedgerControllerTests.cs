/*
 * Checks that the ledger endpoint returns one account's rows within a date range, with a running
 * balance.
 */
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace test.Tests
{
    public class LedgerControllerTests : ApiTest
    {
        public LedgerControllerTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task Ledger_AnswersThatAccountsRowsInRange_WithTheRunningBalance()
        {
            // Account L1 has rows on 1 Jan, 31 Jan and 1 Feb, and account L2 has a row in the
            // range. Only L1's January rows should come back, which shows that ToDate is
            // inclusive.
            Sql<int>(@"INSERT INTO PartyLedger (ACID, TrnDate, VchrNo, Particulars, Dr, Cr) VALUES
('L1', '2026-01-01', 'V1', 'Opening', 100, 0), ('L1', '2026-01-31', 'V2', 'Receipt', 0, 40), ('L1', '2026-02-01', 'V3', 'Later', 5, 0), ('L2', '2026-01-10', 'V4', 'Other', 7, 0)");
            var rows = (await Post(Admin, "api/Ledger", new { FromDate = "2026-01-01", ToDate = "2026-01-31", ACID = "L1" }))["data"];
            Assert.Equal(new[] { "V1", "V2" }, rows.Select(x => (string)x["VchrNo"]));
            // The running balance is debits minus credits: 100 − 40 = 60 after V2.
            Assert.Equal(60m, (decimal)rows.Last()["Balance"]);
        }
    }
}
