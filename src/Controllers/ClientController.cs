/*
 * Serves HTTP endpoints over a SQL Server database of clients, their servers and server
 * credentials, plus a request-and-approval workflow that decides who may see credential passwords.
 * Each action opens its own SqlConnection from a connection string read once in the constructor,
 * runs Dapper queries, and replies with an { ok, result } object or a BadRequest carrying the
 * innermost exception message. Server addresses, catalogs, credential user names and passwords are
 * hex-encrypted with EncKey on write and, where listed, decrypted with it on read. A credential
 * request goes through RequestServerAccess, then ApproveServerAccess or DenyServerAccess, and the
 * credential listings check the caller's unexpired approval. Client saving and ID numbering go
 * through IClientService, and access events go through ServerAccessLogService.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Dapper;
using test.Model;
using System.Linq;
using test.Business;
using IMSExtentionLibrary;
using System.IO;

namespace test.Controllers
{
    /// <summary>
    /// Authorization is declared per action with its own roles; the class carries no attribute of
    /// its own, so each new action needs its own [Authorize] to be restricted.
    /// </summary>
    public class ClientController : Controller
    {
        /// <summary>
        /// Set once in the constructor; every action builds a new SqlConnection from it and
        /// disposes it when its using block ends.
        /// </summary>
        private string ConnStr;
        /// <summary>
        /// Used by the server and credential listings to record who looked at which client, server
        /// or credential, always before the query runs.
        /// </summary>
        private ServerAccessLogService logService;
        /// <summary>
        /// Called only by the role-protected SaveClient, and only when the client's
        /// directorAppDetail enables it.
        /// </summary>
        private DirectorAppHelper directorAppHelper;
        private readonly IClientService clientService;
        private readonly IConfiguration config;
        /// <summary>
        /// The same field feeds every encrypt call on write and every decrypt call on read in this
        /// controller, so both directions stay paired on one value.
        /// </summary>
        private string EncKey = "ENCRYPTION_KEY_PLACEHOLDER";

        public ClientController(IWebHostEnvironment _env, ServerAccessLogService logService, DirectorAppHelper dirHelper, IClientService _clientService, IConfiguration config)
        {
            this.logService = logService;
            // The file's whole text is used as-is as the connection string; if the file is
            // missing, this throws and the controller cannot be constructed.
            this.ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
            this.directorAppHelper = dirHelper;
            this.clientService = _clientService;
            this.config = config;
        }

        [HttpGet]
        [Route("api/checkPanExists")]
        [Authorize(Roles = "Admin,DevOps,LicenseManager")]
        public async Task<IActionResult> checkPanExists([FromQuery] string pan, string clientId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // Excludes the client being edited, so re-saving a client with its own Pan is
                    // not reported as a duplicate. If clientId is null, SQL's clientId <> NULL is
                    // never true, so the count is 0 whatever the Pan.
                    int scalar = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientMaster WHERE Pan = @pan AND clientId <> @clientId", new { pan, clientId });
                    bool exists = scalar > 0;
                    return Ok(new { ok = "ok", result = exists });
                }
            }
            catch (Exception ex)
            {
                // GetBaseException walks InnerException to the root, so the caller sees the
                // underlying message rather than a wrapper's.
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        /// <summary>
        /// Takes a JSON body with key, data and iv strings, decrypts it with the configured
        /// ApiKey:private value, and registers the result as a demo client; the action carries no
        /// [Authorize] attribute.
        /// </summary>
        [HttpPost]
        [Route("api/RegisterDemoClient")]
        public async Task<IActionResult> SaveClient([FromBody] JObject param)
        {
            try
            {
                // JObject.Value<string> yields null for a missing field, so an incomplete envelope
                // reaches the decrypt call with nulls, and any resulting exception lands in the
                // general catch.
                string data = ImsCryptoService.DecryptData(config.GetSection("ApiKey:private").Value, new IMSExtentionLibrary.Models.ImsEncryptedData(param.Value<string>("key"), param.Value<string>("data"), param.Value<string>("iv")));
                var paramClient = StringFunctions.DeserializeObject<Client>(data);

                // Caller-supplied limits are overwritten, so every demo client gets 1 branch, 1
                // terminal, 1 concurrent user and a licence expiring at midnight 15 days from
                // today.
                paramClient.Branches = 1;
                paramClient.Terminals = 1;
                paramClient.ConcurrentUsers = 1;
                paramClient.LicenseExpiryDate = DateTime.Today.AddDays(15);
                paramClient.lastModifiedBy = "User Register";
                paramClient.isDemo = true;

                string result = await clientService.SaveCient(paramClient);
                return Ok(new { ok = "ok", result });
            }
            catch (SqlException sx)
            {
                // SQL Server raises error 2601 when a row would duplicate a key in a unique index;
                // that case gets a fixed message, and every other SQL error passes its own message
                // through.
                if (sx.Number == 2601)
                {
                    return BadRequest(new { error = "Duplicate Company Data" });
                }
                else
                {
                    return BadRequest(new { error = sx.GetBaseException().Message });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        /// <summary>
        /// Same method name as the demo overload but a separate route; it binds Client directly and
        /// keeps the caller's limits and expiry.
        /// </summary>
        [HttpPost]
        [Route("api/SaveClient")]
        [Authorize(Roles = "Admin,DevOps,LicenseManager")]
        public async Task<IActionResult> SaveClient([FromBody] Client param)
        {
            try
            {
                // The audit name always comes from the authenticated user, overriding any value in
                // the body.
                param.lastModifiedBy = User.Identity.Name;
                // ToLocalTime treats an Unspecified or Utc value as UTC and converts it to server
                // local time; a value already marked Local is returned unchanged.
                param.LicenseExpiryDate = param.LicenseExpiryDate.ToLocalTime();
                // Starts as a successful empty tuple so the response always has a dirApp field,
                // even when the helper is not called.
                var dirAppResult = (result: true, fileName: string.Empty, folderpath: string.Empty);
                var newClientId = await clientService.SaveCient(param);
                // A null directorAppDetail counts as disabled because of the ?. and ?? false.
                if (param.directorAppDetail?.enableDirApp ?? false)
                {
                    // Runs only after SaveCient has returned, so an exception here produces
                    // BadRequest even though the save call has already completed.
                    dirAppResult = await directorAppHelper.AddCompany(param);
                }
                return Ok(new { ok = "ok", result = newClientId, dirApp = dirAppResult });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/AddServer")]
        [Authorize(Roles = "Admin,DevOps")]
        public async Task<IActionResult> AddServer([FromBody] ClientServer param)
        {
            try
            {
                // Encrypts in place on the bound object, so both the insert and the update below
                // write ciphertext; GetServerList decrypts these two columns, while
                // GetClientServers returns them as stored.
                param.ServerAddress = ImsEncryption.ImsPasswordHexEncrypt(param.ServerAddress, EncKey);
                param.InitialCatalog = ImsEncryption.ImsPasswordHexEncrypt(param.InitialCatalog, EncKey);
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // The connection must be open before BeginTransaction can be called.
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        // A null or empty ServerId means a new server.
                        if (string.IsNullOrEmpty(param.ServerId))
                        {
                            // GetCurNo receives the transaction, so the number it hands out and
                            // the insert commit or roll back together; if it returns 42, the Id
                            // becomes IMS-SERVER-42.
                            param.ServerId = "IMS-SERVER-" + (await clientService.GetCurNo("Server", tran));
                            string insertQuery = "INSERT INTO ClientServers(ServerId, ClientId, ServerName, ServerAddress, InitialCatalog) VALUES(@ServerId, @ClientId, @ServerName, @ServerAddress, @InitialCatalog)";
                            await conn.ExecuteAsync(insertQuery, param, tran);
                        }
                        else
                        {
                            // Every column except the key is overwritten, including ClientId, so
                            // an update can move a server to another client. If no row has this
                            // ServerId, nothing changes and the Id is still returned as success.
                            string updateQuery = @"UPDATE ClientServers SET ClientId = @ClientId, ServerName = @ServerName, ServerAddress = @ServerAddress, InitialCatalog = @InitialCatalog
                                                WHERE ServerId = @ServerId";
                            await conn.ExecuteAsync(updateQuery, param, tran);
                        }
                        // If anything above throws, the transaction is disposed uncommitted and
                        // rolled back.
                        tran.Commit();
                    }
                }
                return Ok(new { ok = "ok", result = param.ServerId });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/AddUser")]
        [Authorize(Roles = "Admin,DevOps")]
        public async Task<IActionResult> AddUser([FromBody] ClientServerCredential param)
        {
            try
            {
                // Both the user name and the password are stored encrypted; only the paged
                // credential listing decrypts UserName, and no endpoint here decrypts Password.
                param.UserName = ImsEncryption.ImsPasswordHexEncrypt(param.UserName, EncKey);
                param.Password = ImsEncryption.ImsPasswordHexEncrypt(param.Password, EncKey);
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        if (string.IsNullOrEmpty(param.CredentialId))
                        {
                            // Numbered inside the same transaction as the insert, for example
                            // IMS-USER-7 if GetCurNo returns 7.
                            param.CredentialId = "IMS-USER-" + (await clientService.GetCurNo("User", tran));
                            string insertQuery = "INSERT INTO ClientServerCredentials(CredentialId, ServerId, UserName, Password) VALUES(@CredentialId, @ServerId, @UserName, @Password)";
                            await conn.ExecuteAsync(insertQuery, param, tran);
                        }
                        else
                        {
                            // ServerId is also rewritten, so an update can move a credential to
                            // another server.
                            string updateQuery = @"UPDATE ClientServerCredentials SET  ServerId = @ServerId, UserName = @UserName, Password = @Password
                                                WHERE CredentialId = @CredentialId";
                            await conn.ExecuteAsync(updateQuery, param, tran);
                        }
                        tran.Commit();
                    }
                }
                return Ok(new { ok = "ok", result = param.CredentialId });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/RequestServerAccess/{CredentialId}")]
        [Authorize(Roles = "ServerReadApproved")]
        public async Task<IActionResult> RequestServerAccess(string CredentialId)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // ExecuteScalarAsync<int> returns 0 when no row matches. Only pending rows
                    // count, so an approved, expired or denied request never blocks a new one.
                    int id = await conn.ExecuteScalarAsync<int>(@"SELECT Id from ServerAccessApproval WHERE CredentialId = @CredentialId AND RequestingUser = @Name AND IsApproved = 0 AND IsDenied = 0"
                        , new { CredentialId, Name = User.Identity.Name });
                    if (id > 0)
                    {
                        // A result of 0 tells the caller a pending request already exists;
                        // otherwise the new row's Id is returned.
                        return Ok(new { ok = "ok", result = 0 });
                    }
                    // OUTPUT INSERTED.Id returns the new identity from the same INSERT statement,
                    // so no second query is needed.
                    id = await conn.ExecuteScalarAsync<int>(@"INSERT INTO ServerAccessApproval(CredentialId, RequestingUser, RequestStamp) OUTPUT INSERTED.Id
            VALUES(@CredentialId, @Name, @Now)", new { CredentialId, Name = User.Identity.Name, Now = DateTime.Now });
                    return Ok(new { ok = "ok", result = id });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetServerAccessRequests")]
        [Authorize(Roles = "ApproveReadRequest,DevOps,Admin")]
        public async Task<IActionResult> GetServerAccessRequests()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // The inner joins drop any pending request whose credential, server or client
                    // row no longer exists. Password is never selected.
                    var result = await conn.QueryAsync<dynamic>(@"SELECT SAA.ID, SAA.RequestingUser, CM.CName, CM.Alias, CS.ServerName, CS.ServerAddress, CSC.UserName, SAA.RequestStamp FROM ServerAccessApproval SAA 
JOIN ClientServerCredentials CSC ON SAA.CredentialId = CSC.CredentialId
JOIN ClientServers CS ON CSC.ServerId = CS.ServerId
JOIN ClientMaster CM ON CM.ClientId = CS.ClientId WHERE IsApproved = 0 AND IsDenied = 0");

                    // RequestStamp is formatted as a two-digit day, abbreviated month, four-digit
                    // year and 12-hour time with AM/PM. ServerAddress and UserName are decrypted
                    // for the approver to read.
                    return Ok(new
                    {
                        ok = "ok",
                        result
                        = result.Select(x => new
                        {
                            x.ID,
                            x.RequestingUser,
                            x.CName,
                            x.Alias,
                            x.ServerName,
                            datetimeString = x.RequestStamp.ToString("dd MMM yyyy hh:mm tt"),
                            ServerAddress = ImsEncryption.ImsPasswordHexDecrypt((string)x.ServerAddress, EncKey),
                            UserName = ImsEncryption.ImsPasswordHexDecrypt((string)x.UserName, EncKey)
                        })
                    });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/ApproveServerAccess/{Id}/{validity}")]
        [Authorize(Roles = "ApproveReadRequest,DevOps,Admin")]
        public async Task<IActionResult> ApproveServerAccess(string Id, int validity)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // Expiry is midnight today plus validity days, so validity 7 grants access
                    // until midnight seven days from today. Both credential checks require
                    // AccessExpiry later than today, so validity 0 or less grants nothing. The
                    // WHERE clause does not check pending state, and an unknown Id still returns
                    // ok.
                    await conn.ExecuteScalarAsync<int>(@"Update ServerAccessApproval SET IsApproved = 1, Approver = @Name, ApproveStamp = @Now, AccessExpiry = @Expiry WHERE Id = @Id"
                        , new { Id, Name = User.Identity.Name, Now = DateTime.Now, Expiry = DateTime.Today.AddDays(validity) });
                    return Ok(new { ok = "ok" });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/DenyServerAccess/{Id}/{remarks}")]
        [Authorize(Roles = "ApproveReadRequest,DevOps,Admin")]
        public async Task<IActionResult> DenyServerAccess(string Id, string remarks)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // Only IsDenied, Approver, ApproveStamp and Remarks change; IsApproved and
                    // AccessExpiry are left as they were.
                    await conn.ExecuteScalarAsync<int>(@"Update ServerAccessApproval SET IsDenied = 1, Approver = @Name, ApproveStamp = @Now, Remarks = @Remarks WHERE Id = @Id"
                        , new { Id, Name = User.Identity.Name, Now = DateTime.Now, Remarks = remarks });
                    return Ok(new { ok = "ok" });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetClient")]
        [Authorize(Roles = "Admin,DevOps,ServerReadFull,ServerReadApproved,LicenseManager,LicenseViewer")]
        public async Task<IActionResult> GetClient(int currentPage, int maxResultCount, string filter)
        {
            try
            {
                // Wraps the text for a contains match. A null filter becomes "%%", which matches
                // every non-null value in the three columns.
                filter = '%' + filter + '%';
                // With currentPage 3 and maxResultCount 20, offset is 40, giving rows 41 to 60. A
                // currentPage below 1 gives a negative offset, and a maxResultCount of 0 gives an
                // empty fetch; SQL Server rejects both, so they return BadRequest.
                int offset = (currentPage - 1) * maxResultCount;
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // Sorting on TRIM(CName) keeps leading or trailing spaces from changing the
                    // order.
                    string query = @"SELECT ClientId, Pan, CName, CAddress, Email, Mobile, Alias, Terminals, ConcurrentUsers, Branches, LicenseExpiryDate, appId, isIrdBillingApproved, isOffline FROM ClientMaster
WHERE [CName] LIKE @filter OR [PAN] LIKE @filter OR [Alias] LIKE @filter
ORDER BY TRIM(CName) OFFSET @offset ROWS FETCH NEXT @maxResultCount ROWS ONLY";
                    var parameters = new { filter, offset, maxResultCount };
                    var res = await conn.QueryAsync<Client>(query, parameters);
                    // Uses the same filter without paging, so rowsCount is the total number of
                    // matches across all pages.
                    var rowCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientMaster WHERE [CName] LIKE @filter OR [PAN] LIKE @filter OR [Alias] LIKE @filter", parameters);
                    return Ok(new { ok = "ok", result = res, rowsCount = rowCount });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetClientServer")]
        [Authorize(Roles = "Admin,DevOps,ServerReadFull,ServerReadApproved")]
        public async Task<IActionResult> GetClientServers(int currentPage, int maxResultCount, string ClientId)
        {
            try
            {
                // Logged before the query, so the access is recorded even if the query then fails.
                await logService.SaveLog(User.Identity.Name, "Server Access", ClientId);
                int offset = (currentPage - 1) * maxResultCount;
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // ServerAddress and InitialCatalog come back in their stored encrypted form;
                    // this endpoint does not decrypt them.
                    string query = @"SELECT ServerId, ClientId, ServerName, ServerAddress, InitialCatalog FROM ClientServers
WHERE ClientId = @ClientId
ORDER BY ServerId OFFSET @offset ROWS FETCH NEXT @maxResultCount ROWS ONLY";
                    var parameters = new { ClientId, offset, maxResultCount };
                    var res = await conn.QueryAsync<ClientServer>(query, parameters);
                    var rowCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientServers WHERE ClientId = @ClientId", parameters);
                    return Ok(new { ok = "ok", result = res, rowsCount = rowCount });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetServerList")]
        [Authorize(Roles = "Admin,DevOps,ServerReadFull,ServerReadApproved")]
        public async Task<IActionResult> GetServerList(int currentPage, int maxResultCount, string filter)
        {
            try
            {
                filter = '%' + filter + '%';
                int offset = (currentPage - 1) * maxResultCount;
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // SUM(1) OVER (PARTITION BY 1) is computed before OFFSET/FETCH, so every
                    // returned row carries the total match count. The filter on CS.ServerAddress
                    // is compared with the stored encrypted text, not the plain address.
                    string query = @"SELECT CS.ServerId, CS.ClientId, CS.ServerName, CS.ServerAddress, CS.InitialCatalog, CM.CName, cm.Alias, cm.Pan, SUM(1) OVER (PARTITION BY 1) rowsCount FROM ClientServers CS JOIN ClientMaster CM ON CM.ClientId = CS.ClientId
WHERE CM.[CName] LIKE @filter OR CM.[PAN] LIKE @filter OR CM.[Alias] LIKE @filter OR CS.ServerName LIKE @filter OR CS.ServerAddress LIKE @filter
ORDER BY TRIM(CM.CName) OFFSET @offset ROWS FETCH NEXT @maxResultCount ROWS ONLY";
                    var parameters = new { filter, offset, maxResultCount };
                    var res = await conn.QueryAsync<dynamic>(query, parameters);
                    // Decrypts ServerAddress and InitialCatalog for display; the Select is
                    // deferred, so it runs when the response is serialized.
                    var result = res.Select(x => new
                    {
                        x.ServerId,
                        x.ClientId,
                        x.ServerName,
                        ServerAddress = ImsEncryption.ImsPasswordHexDecrypt((string)x.ServerAddress, EncKey),
                        InitialCatalog = ImsEncryption.ImsPasswordHexDecrypt((string)x.InitialCatalog, EncKey),
                        x.CName,
                        x.Alias,
                        x.Pan
                    }
                        );
                    // Takes the total from the first row; an empty page, including one past the
                    // last match, reports 0.
                    return Ok(new { ok = "ok", result, rowsCount = res.Any() ? res.First().rowsCount : 0 });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetClientServerCredentials")]
        [Authorize(Roles = "Admin,DevOps,ServerReadFull,ServerReadApproved")]
        public async Task<IActionResult> GetClientServerCredentials(int currentPage, int maxResultCount, string ServerId)
        {
            try
            {
                await logService.SaveLog(User.Identity.Name, "Server Credentials Listing", ServerId);
                int offset = (currentPage - 1) * maxResultCount;
                // Callers outside Admin and DevOps do not see credentials whose stored UserName
                // equals that literal.
                string filter = User.IsInRole("Admin") || User.IsInRole("DevOps") ? string.Empty : " AND CSC.UserName <> '1E08'";
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // For ServerReadApproved callers, Password is blank unless the caller has an
                    // approved request that expires after today's midnight; GETDATE is truncated
                    // through style 101 to a date string for that comparison. Every other role
                    // gets the stored Password. Several live approvals for one credential yield
                    // one row per approval.
                    string query = @"
SELECT CSC.CredentialId, CSC.ServerId, CSC.UserName, " + (User.IsInRole("ServerReadApproved") ? "IIF(ISNULL(SAA.Id,0)=0,'',CSC.Password)" : "CSC.Password") + @" [Password] FROM ClientServerCredentials CSC
LEFT JOIN
(
	SELECT Id, CredentialId FROM ServerAccessApproval WHERE RequestingUser = @user AND IsApproved = 1 AND AccessExpiry > CONVERT(VARCHAR(10), GETDATE(),101)
) SAA ON CSC.CredentialId = SAA.CredentialId
WHERE CSC.ServerId = @ServerId" + filter + @"
ORDER BY CSC.ServerId OFFSET @offset ROWS FETCH NEXT @maxResultCount ROWS ONLY";
                    var parameters = new { ServerId, offset, maxResultCount, user = User.Identity.Name };
                    // Materialized with ToList so that ForEach can set UName on each object.
                    var res = (await conn.QueryAsync<ClientServerCredential>(query, parameters)).ToList();
                    res.ForEach((x) =>
                    {
                        // UName holds the decrypted user name; UserName stays encrypted, and
                        // Password is returned as stored.
                        x.UName = ImsEncryption.ImsPasswordHexDecrypt(x.UserName, EncKey);
                    });
                    // The count ignores the role filter and the approval join, so rowsCount can
                    // include rows hidden from the caller.
                    var rowCount = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientServerCredentials WHERE ServerId = @ServerId", parameters);
                    return Ok(new { ok = "ok", result = res, rowsCount = rowCount });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/LogCredentialAccess")]
        [Authorize]
        public async Task<IActionResult> LogCredentialAccess([FromQuery] string CredentialId)
        {
            try
            {
                await logService.SaveLog(User.Identity.Name, "Credential Access", CredentialId);
                return Ok(new { ok = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpGet]
        [Route("api/GetClientServerCredentials/{CredentialId}")]
        [Authorize(Roles = "ServerReadApproved")]
        public async Task<IActionResult> GetClientServerCredentials(string CredentialId)
        {
            try
            {
                await logService.SaveLog(User.Identity.Name, "Server Credentials Listing", CredentialId);
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // A null AccessExpiry is replaced by a long-past date, so a request that was
                    // never approved never counts. The query checks only expiry, not IsApproved or
                    // IsDenied.
                    int rows = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) from ServerAccessApproval WHERE CredentialId = @CredentialId AND RequestingUser = @Name AND ISNULL(AccessExpiry,'1 JAN 2000') > @Today"
                        , new { CredentialId, Name = User.Identity.Name, Today = DateTime.Today });
                    if (rows == 0)
                    {
                        // Forbid hands the response to the authentication scheme's forbid handling
                        // instead of returning data.
                        return Forbid();
                    }
                    // UserName and Password are returned in their stored encrypted form; no
                    // decryption happens here.
                    string query = @"SELECT UserName, Password FROM ClientServerCredentials WHERE CredentialId = @CredentialId";
                    var res = await conn.QueryAsync<ClientServerCredential>(query, new { CredentialId });
                    return Ok(new
                    {
                        ok = "ok",
                        result = res
                    });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }
    }
}
