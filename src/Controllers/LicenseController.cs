/*
 * Exposes JSON POST endpoints for checking and recording client licenses: looking up a client id,
 * reading license limits and usage, and registering or disabling branches and terminals. Every
 * action opens its own SQL Server connection from the string loaded in the constructor and runs
 * Dapper queries bound to the request record's properties by name. Branches and terminals are
 * never deleted; a Status flag of 1 or 0 marks them active or disabled, and the license read
 * counts only active rows. Any exception becomes a 400 response carrying the innermost exception
 * message.
 */
using Dapper;
using System;
using IMS.Library.DbModels;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Text.Json;
using Newtonsoft.Json;
using Microsoft.Extensions.Hosting;
using System.IO;
using Microsoft.AspNetCore.Hosting;
using test.Model;

namespace test.Controllers
{
    public class LicenseController : Controller
    {
        /// <summary>
        /// Filled by the constructor, so it is read again each time ASP.NET Core creates the
        /// controller, which it does per request.
        /// </summary>
        string ConnStr = "";
        public LicenseController(IWebHostEnvironment _env)
        {
            // The whole file text under the content root is used unchanged as the connection
            // string.
            ConnStr = System.IO.File.ReadAllText(System.IO.Path.Combine(_env.ContentRootPath, @"SqlDbCon.dll"));
        }

        [HttpPost]
        [Route("api/GetClientId")]
        public async Task<IActionResult> GetClientId([FromBody] GetClientIdRequestModel param)
        {
            try
            {
                using SqlConnection conn = new(ConnStr);
                var q = @"SELECT ClientId FROM ClientMaster
WHERE [PAN] = @pan AND [CName] = @companyName";

                // Returns the first column of the first matching row, or null when PAN and company
                // name match nothing; the null is still sent back with ok.
                var clientId = await conn.ExecuteScalarAsync<string>(q, param);
                return Ok(new { ok = "ok", res = clientId });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/GetClientLicense")]
        public async Task<IActionResult> GetClientLicense([FromBody] GetClientLicenseRequestModel param)
        {
            try
            {
                using SqlConnection conn = new(ConnStr);
        
                var queryClient = @"SELECT CM.ClientId, CM.Pan, CM.CName, CM.CAddress, CM.Branches, CM.Terminals, CM.ConcurrentUsers, CM.LicenseExpiryDate, CM.BillingPatch, CM.BackendPatch, CM.WinKotPatch, Coalesce(CM.appId,'') appId, isIrdBillingApproved, isOffline FROM ClientMaster CM
WHERE ClientId = @ClientId AND [PAN] = @pan";

                // When no client row matches, res is null and the next assignment throws, which
                // the catch turns into a 400 response.
                var res = await conn.QueryFirstOrDefaultAsync<Client>(queryClient, param);

                res.updaterPatch = await conn.ExecuteScalarAsync<int>("SELECT MinBuildNo FROM AppMinVersion WHERE AppName = 'Updater'", param);
                // Counts only active branches (Status 1), so disabled ones free up a slot against
                // the Branches limit.
                res.UsedBranches = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientBranches WHERE ClientId = @ClientId AND [CompanyPan] = @pan AND [STATUS] = 1", param);
                DateTime? branchLicenseExpire = await conn.ExecuteScalarAsync<DateTime?>("SELECT LicenseExpiryDate FROM ClientBranches WHERE ClientId = @ClientId AND [CompanyPan] = @pan AND BranchCode = @branchCode AND [STATUS] = 1", param);
                // A null result means this branch code has no active row, leaving
                // isBranchRegistered at its default.
                if (branchLicenseExpire != null) 
                {
                    res.branchLicenseExpiryDate = (DateTime)branchLicenseExpire;
                    res.isBranchRegistered = true;
                }
                res.UsedTerminals = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientTerminal WHERE ClientId = @ClientId AND [CompanyPan] = @pan AND [STATUS] = 1", param);
                // True only when exactly one active row has this fingerprint; zero or two or more
                // rows both give false.
                res.isTerminalRegistered = await conn.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM ClientTerminal WHERE ClientId = @ClientId AND [CompanyPan] = @pan AND DeviceFingerPrint = @deviceFingerPrint AND [STATUS] = 1", param) == 1;
                // The build number and last login are written only when branch and terminal are
                // both registered and neither the branch nor the client license has expired; today
                // still counts as valid.
                if(res.isBranchRegistered && res.isTerminalRegistered && res.branchLicenseExpiryDate >= DateTime.Today && res.LicenseExpiryDate >= DateTime.Today)
                {
                    //update terminal version
                    string queryPatch = param.billingPatch != null
                    ? "BillingAppBuildNo = @billingPatch, BillingAppLastLogin = GETDATE()"
                    : "BackentAppBuildNo = @backendPatch, BackendAppLastLogin = GETDATE()";
                    // A non-null billingPatch selects the billing columns; any other request
                    // updates the backend columns, even when backendPatch is null.
                    await conn.ExecuteAsync(
                        "UPDATE ClientTerminal SET " + queryPatch + " WHERE ClientId = @clientId AND DeviceFingerPrint = @deviceFingerPrint"
                    , param);
                }

                return Ok(new { ok = "ok", res });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/RegisterClientBranch")]
        public async Task<IActionResult> RegisterClientBranch([FromBody] RegisterClientBranchModel param)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    // The client's own expiry date becomes the new branch's expiry date.
                    DateTime clientExpiryDate = await conn.ExecuteScalarAsync<DateTime>(
                        "SELECT LicenseExpiryDate FROM ClientMaster WHERE ClientId = @clientId AND Pan = @pan"
                    , param);
                    var expiryDateStr = clientExpiryDate.ToString("dd MMM yyyy");
                    // A matching branch is only set back to active; its name and expiry date stay
                    // as they were. New branches are inserted as active with the current time as
                    // registeredOn.
                    var q = @"
MERGE ClientBranches T USING
(
    SELECT @clientId ClientId, @pan Pan, @branchCode BranchCode, @branchName BranchName, @licenseExpiryDate LicenseExpiryDate
) S ON T.ClientId = S.ClientId AND T.CompanyPan = S.Pan AND T.BranchCode = S.BranchCode
WHEN MATCHED THEN
    UPDATE SET T.[Status] = 1
WHEN NOT MATCHED BY TARGET THEN
    INSERT (ClientId, CompanyPan, BranchCode, BranchName, [Status], LicenseExpiryDate, registeredOn)
    VALUES (S.ClientId, S.Pan, S.BranchCode, S.BranchName, 1, ISNULL(S.LicenseExpiryDate, GETDATE()), GETDATE());
";
                    // DynamicParameters takes the record's properties and adds licenseExpiryDate,
                    // which the record lacks but the MERGE needs.
                    var parameters = new DynamicParameters(param);
                    parameters.Add("licenseExpiryDate", expiryDateStr);

                    await conn.ExecuteAsync(q, parameters);

                    return Ok(new { ok = "ok" });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/RegisterClientTerminal")]
        public async Task<IActionResult> RegisterClientTerminal([FromBody] RegisterClientTerminalModel param)
        {
            try
            {
                using SqlConnection conn = new(ConnStr);
                // The match uses client id, PAN and fingerprint only, so registering a known
                // device from another branch just reactivates it and keeps its stored branch and
                // terminal codes.
                var q = @"
MERGE ClientTerminal T USING
(
    SELECT @clientId ClientId, @deviceFingerPrint DeviceFingerPrint, @pan Pan, @branchCode BranchCode, @terminalCode TerminalCode, @terminalName TerminalName, @hostName Hostname
) S ON T.ClientId = S.ClientId AND T.CompanyPan = S.Pan AND T.DeviceFingerPrint = S.DeviceFingerPrint
WHEN MATCHED THEN
    UPDATE SET T.[Status] = 1
WHEN NOT MATCHED BY TARGET THEN
    INSERT (ClientId, DeviceFingerPrint, CompanyPan, BranchCode, TerminalCode, TerminalName, Hostname, [Status])
    VALUES (S.ClientId, S.DeviceFingerPrint, S.Pan, S.BranchCode, S.TerminalCode, S.TerminalName, S.Hostname, 1);
";

                await conn.ExecuteAsync(q, param);

                return Ok(new { ok = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        [HttpPost]
        [Route("api/disableClientTerminal")]
        public async Task<IActionResult> disableClientTerminal([FromBody] RegisterClientTerminalModel param)
        {
            try
            {
                // With no client id the device is matched by company PAN instead. Only clientId,
                // pan and deviceFingerPrint of the shared record are used here.
                var whereCond = string.IsNullOrEmpty(param.clientId) ? "CompanyPan = @pan" : "ClientId = @clientId";
                using SqlConnection conn = new(ConnStr);
                // Sets Status to 0 rather than deleting, so the terminal drops out of the license
                // counts and RegisterClientTerminal can reactivate it.
                var q = @"UPDATE ClientTerminal SET [Status] = 0 WHERE " + whereCond + " AND DeviceFingerPrint = @deviceFingerPrint";

                await conn.ExecuteAsync(q, param);

                return Ok(new { ok = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(new { error = ex.GetBaseException().Message });
            }
        }

        /// <summary>
        /// The records are bound from the JSON body, and their property names supply the @
        /// parameters in the queries above.
        /// </summary>
        public record GetClientLicenseRequestModel(string clientId, string deviceFingerPrint, string pan, string branchCode, int? billingPatch, int? backendPatch);
        public record GetClientIdRequestModel(string pan, string companyName);
        public record RegisterClientTerminalModel(string clientId, string deviceFingerPrint, string pan, string branchCode, string terminalCode, string terminalName, string hostName);
        public record RegisterClientBranchModel(string clientId, string pan, string branchCode, string branchName);
    }
}
