/*
 * Registers clients, branches and terminals through the license endpoints and checks the counts
 * and flags that GetClientLicense reports. Clients are created by NewClient, and most results are
 * confirmed by counting rows with raw SQL.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace test.Tests
{
    public class LicenseControllerTests : ApiTest
    {
        public LicenseControllerTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task GetClientId_FindsTheClientByPanAndName()
        {
            var id = await NewClient("300000001", "Lic One");
            Assert.Equal(id, (await Post(As(null), "api/GetClientId", new { pan = "300000001", companyName = "Lic One" }))["res"]);
        }

        /// <summary>
        /// Builds a terminal for PAN 300000002 only. The fingerprint doubles as the terminal code
        /// and name, and the host name is "PC-" followed by the fingerprint.
        /// </summary>
        object Terminal(string clientId, string fingerPrint) => new { clientId, deviceFingerPrint = fingerPrint, pan = "300000002", branchCode = "B1", terminalCode = fingerPrint, terminalName = fingerPrint, hostName = "PC-" + fingerPrint };

        [Fact]
        public async Task RegisterBranchAndTerminals_NoDuplicates_AndADisabledTerminalIsNotCounted()
        {
            var id = await NewClient("300000002", "Lic Two");
            var branch = new { clientId = id, pan = "300000002", branchCode = "B1", branchName = "Main" };
            await Post(As(null), "api/RegisterClientBranch", branch);
            // Registering the same branch twice leaves a single row.
            await Post(As(null), "api/RegisterClientBranch", branch);
            Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM ClientBranches WHERE CompanyPan = '300000002'"));
            // FP1 is posted twice and FP2 once, which must leave two terminal rows.
            foreach (var fp in new[] { "FP1", "FP1", "FP2" }) await Post(As(null), "api/RegisterClientTerminal", Terminal(id, fp));
            Assert.Equal(2, Sql<int>("SELECT COUNT(*) FROM ClientTerminal WHERE CompanyPan = '300000002'"));
            // A disabled terminal is left out of UsedTerminals, so only FP1 counts, and FP2
            // reports itself as not registered.
            await Post(As(null), "api/disableClientTerminal", Terminal(id, "FP2"));
            var license = (await Post(As(null), "api/GetClientLicense", new { clientId = id, deviceFingerPrint = "FP2", pan = "300000002", branchCode = "B1" }))["res"];
            Assert.Equal((1, false), ((int)license["UsedTerminals"], (bool)license["isTerminalRegistered"]));
        }

        [Fact]
        public async Task GetClientLicense_CountsAndWritesTheTerminalsBuildBack()
        {
            var id = await NewClient("300000003", "Lic Three");
            await Post(As(null), "api/RegisterClientBranch", new { clientId = id, pan = "300000003", branchCode = "B1", branchName = "Main" });
            await Post(As(null), "api/RegisterClientTerminal", new { clientId = id, deviceFingerPrint = "FP1", pan = "300000003", branchCode = "B1", terminalCode = "T1", terminalName = "T1", hostName = "PC1" });
            // The billingPatch sent with the request is stored as the terminal's
            // BillingAppBuildNo, and the last billing login is set at the same time. The branch
            // expiry is expected one year from today.
            var license = (await Post(As(null), "api/GetClientLicense", new { clientId = id, deviceFingerPrint = "FP1", pan = "300000003", branchCode = "B1", billingPatch = 77 }))["res"];
            Assert.Equal((1, 1, true, true), ((int)license["UsedBranches"], (int)license["UsedTerminals"], (bool)license["isBranchRegistered"], (bool)license["isTerminalRegistered"]));
            Assert.Equal(DateTime.Today.AddYears(1), (DateTime)license["branchLicenseExpiryDate"]);
            Assert.Equal(77, Sql<int>("SELECT BillingAppBuildNo FROM ClientTerminal WHERE ClientId = @id AND BillingAppLastLogin IS NOT NULL", new { id }));
        }
    }
}
