/*
 * Covers login, profile, logout, registration, user updates, password changes and resets, and
 * role-filtered listings of users and roles. Tokens come from the Login helper and are attached to
 * later requests. New accounts are created through NewUser, and their first password is obtained
 * from FirstPassword. The logout test also reaches into the AppState service directly to exercise
 * its token store under concurrent access.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using test.Options;
using Xunit;

namespace test.Tests
{
    public class JwtControllerTests : ApiTest
    {
        public JwtControllerTests(ApiFactory factory) : base(factory) { }

        [Fact]
        public async Task Login_TokenOpensAuthorizeEndpoint_WrongPasswordAndOldDbConfigClientRefused()
        {
            var token = (await Login("admin", "admin")).Value<string>("access_token");
            Assert.True((await As(token).GetAsync("api/profile")).IsSuccessStatusCode);
            Assert.Equal("Username/Password is not valid", (await Login("admin", "wrong"))["message"]);
            // The third Login argument is the client agent: version 1.0 of the DbConfig Client is
            // refused and version 2.0 is accepted.
            Assert.StartsWith("This version of DbConfig Client is no longer supported", (string)(await Login("admin", "admin", "DbConfig Client/1.0"))["message"]);
            Assert.NotNull((await Login("admin", "admin", "DbConfig Client/2.0"))["access_token"]);
            // A user inserted with a NULL email gets no token and an "error" status, even though
            // the password is correct.
            Sql<int>("INSERT INTO UserProfiles (UNAME, [PASSWORD], EMAIL) VALUES ('noemail', 'pw', NULL)");
            var failed = await Login("noemail", "pw");
            Assert.Null(failed["access_token"]);
            Assert.Equal("error", failed["status"]);
        }

        [Fact]
        public async Task Profile_NamesTheCaller()
        {
            var profile = (await Get(Admin, "api/profile"))["result"];
            Assert.Equal("admin", profile["username"]);
            Assert.Equal("admin@localhost", profile["email"]);
            Assert.Equal(new[] { "Admin" }, profile["roles"].ToObject<string[]>());
        }

        [Fact]
        public async Task Logout_RemovesTheToken_ThenItIsNotFound()
        {
            var client = As((await Login("admin", "admin")).Value<string>("access_token"));
            Assert.True((await client.GetAsync("api/checkUser")).IsSuccessStatusCode);
            // Once logged out, the same token is no longer in the store, so a second logout
            // answers 400. The body is the JSON-encoded string, with its quotes.
            Assert.Equal("Logged out", (await Get(client, "api/logout"))["result"]);
            var again = await client.GetAsync("api/logout");
            Assert.Equal(400, (int)again.StatusCode);
            Assert.Equal("\"token not found\"", await again.Content.ReadAsStringAsync());
            // Adds 200000 distinct tokens in parallel and then removes them in parallel. The test
            // passes only if every removeUser call returns true, that is, no entry was lost while
            // the parallel writes ran.
            var store = (AppState)Factory.Services.GetService(typeof(AppState));
            var tokens = Enumerable.Range(0, 200000).Select(i => "concurrent" + i).ToArray();
            Parallel.ForEach(tokens, token => store.setUser(token, "admin", "admin", 2, DateTime.UtcNow, null));
            Assert.Equal(tokens.Length, tokens.AsParallel().Count(store.removeUser));
        }

        [Fact]
        public async Task Register_AnswersTheFirstPasswordThatLogsIn_AndListsFieldErrors()
        {
            // The first password comes back in "result". It must differ from the username followed
            // by today's month and day, and it must work for a login.
            var first = (string)(await Post(Admin, "api/register", new { username = "reg1", email = "reg1@x", roles = new[] { new { Role = "LicenseViewer" } } }))["result"];
            Assert.NotEqual("reg1" + DateTime.Today.ToString("MMdd"), first);
            Assert.NotNull((await Login("reg1", first))["access_token"]);
            // A registration without an email yields a list of field errors, and Single() requires
            // that email be its only entry.
            var error = (await Post(Admin, "api/register", new { username = "reg2", roles = new object[0] }))["error"].Single();
            Assert.Equal("email", error["FieldName"]);
        }

        [Fact]
        public async Task UpdateUser_StoresEmailRolesAndDisabled()
        {
            await NewUser("upd1", "LicenseViewer");
            // The update replaces the email and the role set, so the profile afterwards shows
            // DevOps alone.
            await Post(Admin, "api/updateUser", new { username = "upd1", email = "new@x", roles = new[] { new { Role = "DevOps" } } });
            var client = As((await Login("upd1", FirstPassword("upd1"))).Value<string>("access_token"));
            var profile = (await Get(client, "api/profile"))["result"];
            Assert.Equal("new@x", profile["email"]);
            Assert.Equal(new[] { "DevOps" }, profile["roles"].ToObject<string[]>());
            // Setting Disabled makes a correct login fail with the same message as a wrong
            // password.
            await Post(Admin, "api/updateUser", new { username = "upd1", email = "new@x", roles = new[] { new { Role = "DevOps" } }, Disabled = true });
            Assert.Equal("Username/Password is not valid", (await Login("upd1", FirstPassword("upd1")))["message"]);
        }

        [Fact]
        public async Task ChangePassword_ChecksTheOldOne()
        {
            var client = await NewUser("chg1", "LicenseViewer");
            // A wrong old password is refused with a message. The right one returns status "ok",
            // and the new password then works for a login.
            Assert.Equal("Old password does not match", (await Post(client, "api/changePassword", new { OldPassword = "nope", NewPassword = "s3cret" }))["message"]);
            Assert.Equal("ok", (await Post(client, "api/changePassword", new { OldPassword = FirstPassword("chg1"), NewPassword = "s3cret" }))["status"]);
            Assert.NotNull((await Login("chg1", "s3cret"))["access_token"]);
        }

        [Fact]
        public async Task ResetPassword_AnswersATemporaryPasswordThatLogsIn()
        {
            var client = await NewUser("rst1", "LicenseViewer");
            // The password is changed first, so the reset has to issue a new temporary password,
            // and that password must log in.
            await Post(client, "api/changePassword", new { OldPassword = FirstPassword("rst1"), NewPassword = "forgotten" });
            var temp = (string)(await Get(Admin, "api/resetPassword/rst1"))["result"];
            Assert.NotEqual("rst1" + DateTime.Today.ToString("MMdd"), temp);
            Assert.NotNull((await Login("rst1", temp))["access_token"]);
        }

        [Fact]
        public async Task GetUsersAndRoles_ShowOnlyWhatTheCallersRolesMaySee()
        {
            // A DevOps caller sees its own role and its own user but not Admin or the admin user,
            // while the Admin caller does see the Admin role.
            var devOps = await NewUser("dev1", "DevOps");
            var roles = (await Get(devOps, "api/getRoles"))["result"].Select(x => (string)x["Role"]).ToArray();
            Assert.Contains("DevOps", roles);
            Assert.DoesNotContain("Admin", roles);
            Assert.Contains("Admin", (await Get(Admin, "api/getRoles"))["result"].Select(x => (string)x["Role"]));
            var users = (await Get(devOps, "api/getUsers"))["result"].Select(x => (string)x["username"]).ToArray();
            Assert.Contains("dev1", users);
            Assert.DoesNotContain("admin", users);
        }
    }
}
