/*
 * Drives the home endpoints over HTTP and checks the results both in the JSON answers and directly
 * in the database through raw SQL. The endpoints covered are license checks, license lookup,
 * client lists and details, renewal, backup logs, the auth code, encryption and the CSV terminal
 * export. Most tests start a company by calling CheckLicense with a PAN of their own, so the tests
 * do not share rows.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace test.Tests
{
    public class HomeControllerTests : ApiTest
    {
        public HomeControllerTests(ApiFactory factory) : base(factory) { }

        /// <summary>
        /// The exact message that GetLicense is expected to answer for a PAN with no ClientList
        /// row.
        /// </summary>
        const string Expired = "The license for this software has expired. Please contact Software Vendor for re-activation.";

        /// <summary>
        /// Posts one license check for a company named "Co " plus the PAN, on branch B1, with the
        /// host used as both terminal and host name. The tests cast the answer to an int, such as a
        /// minimum build number or 99999.
        /// </summary>
        Task<Newtonsoft.Json.Linq.JToken> CheckLicense(string pan, string host, int buildNo = 1, string app = "POS")
            => Post(As(null), "api/CheckLicense", new { CompanyName = "Co " + pan, CompanyPan = pan, Branch = "B1", Terminal = host, HostName = host, AppName = app, BuildNo = buildNo });

        [Fact]
        public async Task CheckLicense_RecordsTheHost_UpdatesItAfter_AndADisabledTerminalGets99999()
        {
            // With a minimum build of 150 stored for CheckApp, a client reporting build 7 is
            // answered 150.
            Sql<int>("INSERT INTO AppMinVersion (AppName, MinBuildNo) VALUES ('CheckApp', 150)");
            Assert.Equal(150, (int)await CheckLicense("200000001", "H1", 7, "CheckApp"));
            // A second check from the same PAN and host updates the existing row instead of adding
            // one, so the row holds build 8 and the count stays at 1.
            await CheckLicense("200000001", "H1", 8, "CheckApp");
            Assert.Equal(8, Sql<int>("SELECT BuildNo FROM ClientList WHERE CompanyPan = '200000001' AND LastLoginDate IS NOT NULL"));
            Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM ClientList WHERE CompanyPan = '200000001'"));
            // The terminal's host is H1, the same host used in the license checks. Once that
            // terminal is registered and then disabled, the next check from H1 is answered 99999
            // whatever build it reports.
            var terminal = new { clientId = "C-200000001", deviceFingerPrint = "FP", pan = "200000001", branchCode = "B1", terminalCode = "T1", terminalName = "T1", hostName = "H1" };
            await Post(As(null), "api/RegisterClientTerminal", terminal);
            await Post(As(null), "api/disableClientTerminal", terminal);
            Assert.Equal(99999, (int)await CheckLicense("200000001", "H1", 9, "CheckApp"));
        }

        [Fact]
        public async Task GetLicense_AnswersTheCompanysExpiry_AndTodayForAnUnknownOne()
        {
            await CheckLicense("200000002", "H1");
            Sql<int>("UPDATE ClientList SET LicenseExpiryDate = '2027-03-01', LicenseMessage = 'Renew soon' WHERE CompanyPan = '200000002'");
            // A known PAN returns the expiry date and message stored on its ClientList row.
            var known = await Get(As(null), "api/GetLicense?ClientId=200000002");
            Assert.Equal((new DateTime(2027, 3, 1), "Renew soon"), ((DateTime)known["LicenseExpiryDate"], (string)known["LicenseMessage"]));
            var unknown = await Get(As(null), "api/GetLicense?ClientId=299999999");
            // Only the date part is compared, because the server's timestamp for an unknown PAN
            // may carry a time of day.
            Assert.Equal((DateTime.Today, Expired), (((DateTime)unknown["LicenseExpiryDate"]).Date, (string)unknown["LicenseMessage"]));
        }

        [Fact]
        public async Task ClientListAndDetails_SummariseCompanies_HostsAndRenewals()
        {
            // Company 200000003 checks in from two hosts and company 200000004 from one, which
            // gives the HostCount and Hosts values asserted below.
            await CheckLicense("200000003", "H1");
            await CheckLicense("200000003", "H2");
            await CheckLicense("200000004", "H1");
            // A renewal to a date in 2020 is already past, so Flag=1 lists this company as
            // expired. The other company keeps the expiry it got from its license check and stays
            // off that list.
            await Post(Admin, "api/RenewLicense", new { CompanyPan = "200000004", NewExpDate = new DateTime(2020, 1, 1), Remarks = "lapsed" });
            var all = (await Get(Admin, "api/GetClientList?Flag=0"))["data"];
            Assert.Equal(2, (int)all.Single(x => (string)x["CompanyPan"] == "200000003")["HostCount"]);
            var expired = (await Get(Admin, "api/GetClientList?Flag=1"))["data"].Select(x => (string)x["CompanyPan"]).ToArray();
            Assert.Contains("200000004", expired);
            Assert.DoesNotContain("200000003", expired);
            // Single() asserts there is exactly one host and exactly one renewal history entry for
            // the company.
            var details = (await Get(Admin, "api/GetClientDetails?CompanyName=Co 200000004&CompanyPan=200000004"))["data"];
            Assert.Equal("H1", details["Hosts"].Single()["HostName"]);
            Assert.Equal("lapsed", details["History"].Single()["Remarks"]);
        }

        [Fact]
        public async Task RenewLicense_MovesASaturdayAndAHolidayOn_AndLogs()
        {
            await CheckLicense("200000005", "H1");
            // Finds the first Saturday at least 30 days ahead. For example, if that day is a
            // Wednesday, the loop adds three days.
            var saturday = DateTime.Today.AddDays(30);
            while (saturday.DayOfWeek != DayOfWeek.Saturday) saturday = saturday.AddDays(1);
            // The Sunday after that Saturday is stored as a holiday, so the renewal must skip both
            // the weekend day and the holiday.
            Sql<int>("INSERT INTO Holidays ([DATE]) VALUES (@sunday)", new { sunday = saturday.AddDays(1) });
            await Post(Admin, "api/RenewLicense", new { CompanyPan = "200000005", NewExpDate = saturday, Remarks = "paid" });
            // The expected date is the Monday, two days on. The log row is matched by UpdateBy =
            // 'admin', the user behind the Admin client.
            Assert.Equal(saturday.AddDays(2), Sql<DateTime>("SELECT NewExpDate FROM LicenseUpdateLog WHERE CompanyPan = '200000005' AND UpdateBy = 'admin'"));
            Assert.Equal(saturday.AddDays(2), Sql<DateTime>("SELECT LicenseExpiryDate FROM ClientList WHERE CompanyPan = '200000005'"));
        }

        [Fact]
        public async Task BackupLogs_AreWritten_AndTheLastDateRead()
        {
            await Post(As(null), "api/S3BackupLog", new { BucketName = "bucket", FileName = "200000006.bak", FileSize = 1.5 });
            Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM S3BackupLog WHERE FileName = '200000006.bak'"));
            // The last backup date is read with the same PAN, branch and fiscal id that were
            // logged, and it must fall on today.
            await Post(As(null), "api/ClientBackupLog", new { CompanyPan = "200000006", Branch = "B1", PhiscalId = "81" });
            Assert.Equal(DateTime.Today, ((DateTime)await Get(As(null), "api/lastBackupDate?CompanyPan=200000006&Branch=B1&PhiscalId=81")).Date);
        }

        [Fact]
        public async Task AuthCode_SameCodeWithin180Seconds_OtherAgentsNeedAToken()
        {
            // The second argument is sent as the caller's agent. The "POS" and "IMS POS" agents
            // get a code without a token, and calls made within 180 seconds share one six-digit
            // code.
            var code = (string)await Get(As(null, "POS"), "api/AuthCode");
            Assert.Matches("^[0-9]{6}$", code);
            Assert.Equal(code, (string)await Get(As(null, "IMS POS"), "api/AuthCode"));
            // The refusal for an unknown agent comes back as body text containing "401:
            // Unauthorized", which is why the body is read as a string.
            Assert.Contains("401: Unauthorized", (string)await Get(As(null, "Mozilla/5.0"), "api/AuthCode"));
            var token = (await Login("admin", "admin")).Value<string>("access_token");
            // With a login token, the same browser agent receives the same code as the POS
            // callers.
            Assert.Equal(code, (string)await Get(As(token, "Mozilla/5.0"), "api/AuthCode"));
        }

        [Fact]
        public async Task EncryptDecrypt_RoundTripInBothEncodings()
        {
            var hex = (string)await Get(Admin, "api/Encrypt/s3cret");
            Assert.Equal("s3cret", (string)await Get(Admin, $"api/Decrypt/{hex}"));
            // The "u" route uses another encoding, so it yields a different string for the same
            // input, and it must be decrypted through the matching "u" route.
            var unicode = (string)await Get(Admin, "api/Encrypt/u/s3cret");
            Assert.NotEqual(hex, unicode);
            Assert.Equal("s3cret", (string)await Get(Admin, $"api/Decrypt/u/{unicode}"));
        }

        [Fact]
        public async Task GetLicenseDetails_WritesACsvLineATerminal()
        {
            foreach (var fp in new[] { "FP1", "FP2" })
                await Post(As(null), "api/RegisterClientTerminal", new { clientId = "C-200000007", deviceFingerPrint = fp, pan = "200000007", branchCode = "B1", terminalCode = fp, terminalName = fp, hostName = "PC-" + fp });
            // TrimEnd drops the trailing newline so that Split does not add an empty last element.
            // The three lines are a header plus one line for each of the two terminals, and each
            // terminal line starts with its row number and host name.
            var lines = (await Admin.GetStringAsync("api/GetLicenseDetails?CompanyName=Co&CompanyPan=200000007")).TrimEnd().Split('\n');
            Assert.Equal(3, lines.Length);
            Assert.StartsWith("1,PC-FP1,", lines[1]);
        }
    }
}
