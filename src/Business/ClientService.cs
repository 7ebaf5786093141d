/*
 * Saves client records to the ClientMaster table with Dapper, over one SQL connection and one
 * transaction per save. A client without an id first takes the next number from the SeriesCounter
 * table inside that same transaction, so the counter increment and the insert commit or roll back
 * together. The connection string is read once, in the constructor, from the file SqlDbCon.dll
 * under the content root.
 */
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Hosting;
using test.Model;

namespace test.Business
{
    public interface IClientService
    {
        Task<string> SaveCient(Client client);
        Task<int> GetCurNo(string series, IDbTransaction tran);
    }

    public class ClientService : IClientService
    {
        private string ConnStr;

        public ClientService(IWebHostEnvironment _env)
        {
            // The whole text of the file, as read, becomes the connection string. A missing file
            // makes the constructor throw, so the service cannot be created at all.
            ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
        }

        /// <summary>
        /// A client without ClientId is inserted under the next IMS-CLIENT number, otherwise updated.
        /// A duplicate Pan's SqlException goes up to the caller.
        /// </summary>
        public async Task<string> SaveCient(Client client)
        {
            using (SqlConnection conn = new SqlConnection(ConnStr))
            {
                // The connection is opened before BeginTransaction, which needs an open
                // connection. The insert and GetCurNo both run on this transaction.
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    if (string.IsNullOrEmpty(client.ClientId))
                    {
                        // Worked example: a Client counter at 41 is raised to 42, and the new id
                        // is "IMS-CLIENT-42". The id is written onto the passed object before the
                        // insert, so Dapper binds it as @ClientId.
                        client.ClientId = "IMS-CLIENT-" + (await GetCurNo("Client", tran));
                        await conn.ExecuteAsync(@"INSERT INTO ClientMaster (ClientId, Pan, CName, CAddress, Email, Mobile, Alias, Branches, Terminals, ConcurrentUsers, LicenseExpiryDate, lastModifiedBy, appId, isIrdBillingApproved, isOffline, BillingPatch, BackendPatch, WinKotPatch, isDemo)
VALUES (@ClientId, @Pan, @CName, @CAddress, @Email, @Mobile, @Alias, @Branches, @Terminals, @ConcurrentUsers, @LicenseExpiryDate, @lastModifiedBy, @appId, @isIrdBillingApproved, @isOffline, @BillingPatch, @BackendPatch, @WinKotPatch, @isDemo)", client, tran);
                    }
                    else
                    {
                        // An id that matches no row updates nothing and raises no error; the same
                        // id is still returned.
                        await conn.ExecuteAsync(@"UPDATE ClientMaster SET Pan = @Pan, CName = @CName, CAddress = @CAddress, Email = @Email, Mobile = @Mobile, Alias = @Alias, Branches = @Branches, Terminals = @Terminals,
ConcurrentUsers = @ConcurrentUsers, LicenseExpiryDate = @LicenseExpiryDate, lastModifiedBy = @lastModifiedBy, appId = @appId, isIrdBillingApproved = @isIrdBillingApproved, isOffline = @isOffline,
BillingPatch = @BillingPatch, BackendPatch = @BackendPatch, WinKotPatch = @WinKotPatch, isDemo = @isDemo WHERE ClientId = @ClientId", client, tran);
                    }
                    // Without this commit, disposing the transaction rolls back both the row and
                    // the counter increment.
                    tran.Commit();
                }
            }
            // This is the id stored on the caller's own Client object, whether it was newly
            // generated or passed in.
            return client.ClientId;
        }

        /// <summary>
        /// The next number of the series, counted inside the caller's transaction.
        /// </summary>
        public async Task<int> GetCurNo(string series, IDbTransaction tran)
        {
            // The counter is raised first and read afterwards, so the value returned is the new
            // one. If no row exists for the series, nothing is updated, the read finds no row, and
            // Dapper's scalar gives default(int), which is 0.
            await tran.Connection.ExecuteAsync("UPDATE SeriesCounter SET CurNo = CurNo + 1 WHERE Series = @series", new { series }, tran);
            return await tran.Connection.ExecuteScalarAsync<int>("SELECT CurNo FROM SeriesCounter WHERE Series = @series", new { series }, tran);
        }
    }
}
