/*
 * Test base: a WebApplicationFactory runs the program against licence.db, which is deleted when
 * the factory is built, and passes a new RSA private key in as the configuration value
 * ApiKey:private. Every test class in the "api" collection shares one factory, and so one
 * database, its counters and its users. Each test instance logs in as admin and keeps a bearer
 * client. Helpers post JSON, parse any reply into a JToken, and query the database directly
 * through SqlConnection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace test.Tests
{
    /// <summary>The program as Startup joins it, on a database made fresh for the run.</summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        public const string ConnStr = "Data Source=licence.db";
        /// <summary>
        /// Static, so tests encrypt with the public half of the same key whose private half the app
        /// was given.
        /// </summary>
        public static readonly RSA DemoKey = RSA.Create(2048);

        /// <summary>
        /// File.Delete raises no error when the file does not exist, so the first run also starts
        /// clean.
        /// </summary>
        public ApiFactory() => File.Delete("licence.db");

        protected override void ConfigureWebHost(IWebHostBuilder builder)
            => builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(new Dictionary<string, string> { ["ApiKey:private"] = DemoKey.ExportPkcs8PrivateKeyPem() }));
    }

    /// <summary>
    /// With ICollectionFixture, xUnit builds one ApiFactory for all classes in this collection and
    /// runs their tests one after another, not in parallel.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiFactory> { }

    [Collection("api")]
    public abstract class ApiTest
    {
        protected readonly ApiFactory Factory;
        protected readonly HttpClient Admin;

        protected ApiTest(ApiFactory factory)
        {
            Factory = factory;
            // A constructor cannot await, so this blocks on .Result.
            Admin = As(Login("admin", "admin").Result.Value<string>("access_token"));
        }

        protected HttpClient As(string token, string userAgent = null)
        {
            var client = Factory.CreateClient();
            if (token != null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            if (userAgent != null) client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
            return client;
        }

        protected async Task<JObject> Login(string username, string password, string userAgent = null)
            => (JObject)await Post(As(null, userAgent), "api/login", new { username, Password = password, email = "x" });

        /// <summary>Registers a user with one role through api/register and logs in with the first password.</summary>
        protected async Task<HttpClient> NewUser(string username, string role)
        {
            // The "result" of api/register is kept as the user's first password. The dictionary is
            // static because users outlive a single test instance; registering the same name again
            // replaces the stored password.
            FirstPasswords[username] = (string)(await Post(Admin, "api/register", new { username, email = username + "@x", roles = new[] { new { Role = role } } }))["result"];
            return As((await Login(username, FirstPassword(username))).Value<string>("access_token"));
        }

        static readonly ConcurrentDictionary<string, string> FirstPasswords = new();
        protected static string FirstPassword(string username) => FirstPasswords[username];

        protected async Task<string> NewClient(string pan, string name)
            => (await Post(Admin, "api/SaveClient", new { Pan = pan, CName = name, CAddress = "Road 1", Email = "c@x", Mobile = "9800000000", Alias = name.ToLower(), Branches = 2, Terminals = 3, ConcurrentUsers = 1, LicenseExpiryDate = DateTime.Today.AddYears(1) })).Value<string>("result");

        protected static async Task<JToken> Get(HttpClient client, string url) => Parse(await client.GetAsync(url));

        protected static async Task<JToken> Post(HttpClient client, string url, object body)
            => Parse(await client.PostAsync(url, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")));

        /// <summary>
        /// The status code is not checked. A body that is not JSON, such as plain text, comes back
        /// as a JValue holding the raw text, so failures show up as values rather than exceptions.
        /// </summary>
        static JToken Parse(HttpResponseMessage response)
        {
            var text = response.Content.ReadAsStringAsync().Result;
            try { return JToken.Parse(text); }
            catch (JsonReaderException) { return new JValue(text); }
        }

        /// <summary>
        /// This opens its own connection on licence.db and bypasses the API, to check rows that no
        /// endpoint returns.
        /// </summary>
        protected static T Sql<T>(string sql, object param = null)
        {
            using var conn = new SqlConnection(ApiFactory.ConnStr);
            return conn.ExecuteScalar<T>(sql, param);
        }
    }
}
