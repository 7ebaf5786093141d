/*
 * End-to-end tests that drive the client, server, credential and access-request endpoints over
 * HTTP, as admin or as newly registered users, asserting on replies and sometimes on rows
 * directly. All of them share one database, so each test uses its own PANs, names and usernames
 * and filters results by them.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace test.Tests
{
    public class ClientControllerTests : ApiTest
    {
        public ClientControllerTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task CheckPanExists_TrueOnlyForAnotherClientsPan()
        {
            var id = await NewClient("100000001", "PanCo");
            // With a clientId other than the owner's, the PAN counts as taken; with the owner's
            // own id, below, it does not.
            Assert.True((bool)(await Get(Admin, "api/checkPanExists?pan=100000001&clientId=IMS-CLIENT-0"))["result"]);
            Assert.False((bool)(await Get(Admin, $"api/checkPanExists?pan=100000001&clientId={id}"))["result"]);
        }

        [Fact]
        public async Task RegisterDemoClient_DecryptsThePayload_AndRefusesTheSameCompanyAgain()
        {
            using var aes = Aes.Create();
            var json = JsonConvert.SerializeObject(new { Pan = "100000002", CName = "Demo Co", CAddress = "Road 2", Email = "d@x", Mobile = "98", Alias = "democo" });
            // The payload is built to match ImsCryptoService.DecryptData: the AES key is
            // RSA-OAEP-SHA256 encrypted with DemoKey, and the data is AES-CBC over UTF-8 JSON, all
            // in base64. It is posted without a token.
            var payload = new
            {
                key = Convert.ToBase64String(ApiFactory.DemoKey.Encrypt(aes.Key, RSAEncryptionPadding.OaepSHA256)),
                data = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(json), aes.IV)),
                iv = Convert.ToBase64String(aes.IV)
            };
            var id = (string)(await Post(As(null), "api/RegisterDemoClient", payload))["result"];
            var client = (await Get(Admin, "api/GetClient?currentPage=1&maxResultCount=10&filter=democo"))["result"].Single();
            // Whatever the payload says, a demo client is stored with one branch, one terminal and
            // one concurrent user.
            Assert.Equal((id, 1, 1, 1), ((string)client["ClientId"], (int)client["Branches"], (int)client["Terminals"], (int)client["ConcurrentUsers"]));
            Assert.True(Sql<bool>("SELECT isDemo FROM ClientMaster WHERE ClientId = @id", new { id }));
            Assert.Equal(DateTime.Today.AddDays(15), (DateTime)client["LicenseExpiryDate"]);
            // The identical payload, carrying the same company, is refused the second time with
            // this error text.
            Assert.Equal("Duplicate Company Data", (await Post(As(null), "api/RegisterDemoClient", payload))["error"]);
        }

        [Fact]
        public async Task SaveClient_InsertsThenUpdates_AndWritesTheDirectorAppFile()
        {
            // The body is a JObject so that the same body can be edited and saved a second time.
            var body = JObject.FromObject(new { Pan = "100000003", CName = "Dir Co", CAddress = "Road 3", Email = "e@x", Mobile = "98", Alias = "dirco", Branches = 1, Terminals = 1, ConcurrentUsers = 1, LicenseExpiryDate = DateTime.Today,
                directorAppDetail = new { enableDirApp = true, serverType = "sql", serverId = "S1", credId = "C1", defaultUser = "boss" } });
            var saved = await Post(Admin, "api/SaveClient", body);
            var id = (string)saved["result"];
            // dirApp is a serialized value tuple, so its fields arrive as Item2 (file name) and
            // Item3 (folder) rather than under their names.
            var file = Path.Combine((string)saved["dirApp"]["Item3"], (string)saved["dirApp"]["Item2"]);
            var settings = JObject.Parse(File.ReadAllText(file));
            Assert.Equal((id, "Dir Co", "boss"), ((string)settings["ClientId"], (string)settings["CName"], (string)settings["defaultUser"]));
            // Once ClientId is filled in, the second save is an update and must return the same
            // id.
            body["ClientId"] = id;
            body["CName"] = "Dir Co Renamed";
            Assert.Equal(id, (await Post(Admin, "api/SaveClient", body))["result"]);
            Assert.Equal("Dir Co Renamed", (await Get(Admin, "api/GetClient?currentPage=1&maxResultCount=10&filter=dirco"))["result"].Single()["CName"]);
        }

        /// <summary>
        /// Builds one chain of client, then server, then credential, and returns the three ids.
        /// </summary>
        async Task<(string clientId, string serverId, string credentialId)> NewServer(string pan, string name)
        {
            var clientId = await NewClient(pan, name);
            var serverId = (string)(await Post(Admin, "api/AddServer", new { ClientId = clientId, ServerName = name + "-db", ServerAddress = "db." + name, InitialCatalog = name + "Db" }))["result"];
            var credentialId = (string)(await Post(Admin, "api/AddUser", new { ServerId = serverId, UserName = name + "-user", Password = "pw-" + name }))["result"];
            return (clientId, serverId, credentialId);
        }

        [Fact]
        public async Task AddServerAndUser_NumberTheirSeries_AndAnUpdateKeepsTheId()
        {
            var first = await NewServer("100000004", "SrvA");
            var second = await NewServer("100000005", "SrvB");
            Assert.Matches("^IMS-SERVER-[0-9]+$", first.serverId);
            // The number is the third dash-separated part of the id. Because the collection runs
            // serially, the second server's number is exactly one more than the first's, e.g.
            // IMS-SERVER-4 then IMS-SERVER-5.
            Assert.Equal(int.Parse(first.serverId.Split('-')[2]) + 1, int.Parse(second.serverId.Split('-')[2]));
            Assert.Equal(int.Parse(first.credentialId.Split('-')[2]) + 1, int.Parse(second.credentialId.Split('-')[2]));
            // Posting with an existing ServerId or CredentialId updates that row and returns the
            // same id.
            Assert.Equal(first.serverId, (await Post(Admin, "api/AddServer", new { ServerId = first.serverId, ClientId = first.clientId, ServerName = "renamed", ServerAddress = "db.a", InitialCatalog = "A" }))["result"]);
            Assert.Equal(first.credentialId, (await Post(Admin, "api/AddUser", new { CredentialId = first.credentialId, ServerId = first.serverId, UserName = "u2", Password = "p2" }))["result"]);
            var server = (await Get(Admin, $"api/GetClientServer?currentPage=1&maxResultCount=10&ClientId={first.clientId}"))["result"].Single();
            Assert.Equal("renamed", server["ServerName"]);
        }

        [Fact]
        public async Task AccessFlow_RequestApproveRead_DenyTakesARequestOffTheList()
        {
            var (_, _, credentialId) = await NewServer("100000006", "Flow");
            var reader = await NewUser("reader1", "ServerReadApproved");
            // The role alone does not give credentials: before an approval, the request is
            // answered with 403.
            Assert.Equal(403, (int)(await reader.GetAsync($"api/GetClientServerCredentials/{credentialId}")).StatusCode);
            var id = (int)(await Get(reader, $"api/RequestServerAccess/{credentialId}"))["result"];
            var request = (await Get(Admin, "api/GetServerAccessRequests"))["result"].Single(x => (int)x["ID"] == id);
            Assert.Equal(("reader1", "db.Flow", "Flow-user"), ((string)request["RequestingUser"], (string)request["ServerAddress"], (string)request["UserName"]));
            await Get(Admin, $"api/ApproveServerAccess/{id}/2");
            Assert.NotEmpty((await Get(reader, $"api/GetClientServerCredentials/{credentialId}"))["result"]);

            var denied = (int)(await Get(reader, $"api/RequestServerAccess/{credentialId}"))["result"];
            await Get(Admin, $"api/DenyServerAccess/{denied}/not-needed");
            // A denied request no longer appears in the pending list.
            Assert.DoesNotContain((await Get(Admin, "api/GetServerAccessRequests"))["result"], x => (int)x["ID"] == denied);
        }

        [Fact]
        public async Task GetClient_FiltersAndPages()
        {
            // This creates PANs 100000007 to 100000009, named Paged 7, Paged 8 and Paged 9.
            foreach (var n in new[] { 7, 8, 9 }) await NewClient("10000000" + n, "Paged " + n);
            // Three rows match the filter. With 2 per page, page 2 skips two rows and holds one,
            // and rowsCount still reports all 3.
            var page = await Get(Admin, "api/GetClient?currentPage=2&maxResultCount=2&filter=Paged");
            Assert.Equal(3, (int)page["rowsCount"]);
            Assert.Equal("Paged 9", page["result"].Single()["CName"]);
        }

        [Fact]
        public async Task ServerLists_DecryptAndSearch_AndWriteTheAccessLog()
        {
            var (clientId, serverId, _) = await NewServer("100000010", "Listed");
            var server = (await Get(Admin, $"api/GetClientServer?currentPage=1&maxResultCount=10&ClientId={clientId}"))["result"].Single();
            Assert.Equal(serverId, server["ServerId"]);
            var listed = await Get(Admin, "api/GetServerList?currentPage=1&maxResultCount=10&filter=Listed-db");
            Assert.Equal(1, (int)listed["rowsCount"]);
            Assert.Equal(("db.Listed", "ListedDb"), ((string)listed["result"][0]["ServerAddress"], (string)listed["result"][0]["InitialCatalog"]));
            // Listing a client's servers as admin leaves exactly one log row referencing that
            // client.
            Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM ServerAccessLog WHERE UserName = 'admin' AND Reference = @clientId", new { clientId }));
        }

        [Fact]
        public async Task Credentials_PasswordBlankUntilApproved_AndLogCredentialAccessWrites()
        {
            var (_, serverId, credentialId) = await NewServer("100000011", "Creds");
            var reader = await NewUser("reader2", "ServerReadApproved");
            var row = (await Get(reader, $"api/GetClientServerCredentials?currentPage=1&maxResultCount=10&ServerId={serverId}"))["result"].Single();
            // A user with no approval for this credential sees its user name but an empty
            // password, while admin sees it filled.
            Assert.Equal(("Creds-user", ""), ((string)row["UName"], (string)row["Password"]));
            Assert.NotEqual("", (string)(await Get(Admin, $"api/GetClientServerCredentials?currentPage=1&maxResultCount=10&ServerId={serverId}"))["result"][0]["Password"]);
            await Get(reader, $"api/LogCredentialAccess?CredentialId={credentialId}");
            // Exactly one row is expected, because reader2 is registered only in this test.
            Assert.Equal(1, Sql<int>("SELECT COUNT(*) FROM ServerAccessLog WHERE UserName = 'reader2' AND [Action] = 'Credential Access'"));
        }
    }
}
