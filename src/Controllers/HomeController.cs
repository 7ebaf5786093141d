/*
 * Runs an HTTP API over a SQL Server database that tracks client installations, license expiry
 * dates, backups and short-lived auth codes. Client programs post check-ins that insert or update
 * ClientList rows and get a minimum build number back. Clients can also read their license state
 * and log backups. Authorized users list clients, view details, export a CSV and renew licenses,
 * with renewal dates moved past Saturdays and holidays inside a transaction. Every action opens
 * its own SqlConnection from ConnStr, which the constructor sets, and every failure is turned into
 * a 400 response carrying the innermost exception's message.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Dapper;
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using test.Model;
using test.Options;

namespace test.Controllers
{
    public class HomeController : Controller
    {
        /// <summary>
        /// Holds the whole text of the connection file; no action runs without it, so the
        /// constructor must set it.
        /// </summary>
        private string ConnStr;
        private JwtTokenValidator tokenValidator;
        
        /// <summary>
        /// The single key passed to every Encrypt and Decrypt call.
        /// </summary>
        private string EncKey = "<ENCRYPTION_KEY>";

        public HomeController(IWebHostEnvironment _env, JwtTokenValidator tokenValidator)
        {
            // Reads the file's entire content as the connection string each time the controller is
            // constructed; if the file is missing, ReadAllText throws and the request fails before
            // reaching an action.
            ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
            this.tokenValidator = tokenValidator;
        }


        /// <summary>
        /// Anonymous check-in from a client: records the terminal, then returns a build number, or
        /// "OK" for ignored hosts.
        /// </summary>
        [HttpPost]
        [Route("api/CheckLicense")]
        [AllowAnonymous]
        public IActionResult CheckLicense([FromBody]object param)
        {
            try
            {
                // The body is bound as a plain object and its text form is parsed again into
                // LicenseInfo; malformed JSON throws and becomes a 400.
                var li = JsonConvert.DeserializeObject<LicenseInfo>(param.ToString());
                // Hosts in LicenseInfo.IgnoreHosts, compared case-insensitively, return "OK" with
                // no database work; a null HostName throws here and yields a 400.
                if (LicenseInfo.IgnoreHosts.Any(x => x.ToLower() == li.HostName.ToLower()))
                {
                    return Ok("OK");
                }
                // Trimming matters because the PAN becomes a LIKE pattern, and a trailing space
                // would stop it matching stored values.
                li.CompanyPan = li.CompanyPan.Trim();
                int MinBuildNo = 0;
                using (var conn = new SqlConnection(ConnStr))
                {
                    // Dapper binds each @name to the LicenseInfo property of that name. CompanyPan
                    // is a substring match, so a stored "XY1234" matches a sent "1234", while the
                    // other four columns must match exactly.
                    string sql = @"SELECT COUNT(*) FROM ClientList WHERE CompanyPan LIKE '%' + @CompanyPan + '%' AND Branch = @Branch AND Terminal = @Terminal AND HostName = @HostName AND AppName = @AppName";

                    if (conn.ExecuteScalar<int>(sql, li) > 0) { 
                        // Updates every matching row, not only one, and keeps an existing expiry
                        // date, filling in today's date only where it is NULL.
                        sql = @"UPDATE ClientList SET CheckOnlineLicense = 1
, CompanyName = @CompanyName
, LicenseExpiryDate = ISNULL(LicenseExpiryDate, CONVERT(DATE, GETDATE()))
, LastLoginDate = GETDATE()
, BuildNo = @BuildNo  
WHERE CompanyPan LIKE '%' + @CompanyPan + '%' 
AND Branch = @Branch 
AND Terminal = @Terminal 
AND HostName = @HostName 
AND AppName = @AppName";
                        conn.Execute(sql, li);
                    }
                    else
                    {
                        // A first-time terminal starts with online checking on and an expiry date
                        // of today.
                        sql = @"INSERT INTO ClientList (CompanyName, CompanyPan, Branch, Terminal, HostName, BuildNo, AppName, CheckOnlineLicense, LicenseExpiryDate) VALUES (@CompanyName, @CompanyPan, @Branch, @Terminal, @HostName, @BuildNo, @AppName, 1,CONVERT(DATE, GETDATE()))";
                        conn.Execute(sql, li);
                    }
                    // Each matching ClientTerminal row with Status 0 yields 99999, and the app's
                    // AppMinVersion row yields its MinBuildNo. ExecuteScalar takes the first row
                    // returned, and when there are no rows Dapper gives the int default, 0.
                    sql = @"SELECT 99999 MinBuildNo FROM ClientTerminal WHERE CompanyPan LIKE '%' + @CompanyPan + '%' AND HostName = @HostName AND [Status] = 0
UNION ALL
SELECT MinBuildNo FROM AppMinVersion WHERE AppName = @AppName";
                    MinBuildNo = conn.ExecuteScalar<int>(sql, li);
                }
                return Ok(MinBuildNo);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Anonymous lookup of the most relevant license row for a PAN substring.
        /// </summary>
        [HttpGet]
        [Route("api/GetLicense")]
        [AllowAnonymous]
        public IActionResult GetLicense(string ClientId, string ClientName)
        {
            try
            {

                // A null ClientId becomes empty so Trim cannot throw; the pattern then becomes
                // '%%' and matches any non-null CompanyPan.
                if (ClientId == null)
                {
                    ClientId = string.Empty;
                }
                ClientId = ClientId.Trim();
                using (var conn = new SqlConnection(ConnStr))
                {
                    // Rows with online checking set come first, then the latest expiry date; a
                    // NULL flag reads as 0 and a NULL message gets the default expiry text.
                    string sql = @"SELECT TOP 1 ISNULL(CheckOnlineLicense, 0) CheckOnlineLicense, LicenseExpiryDate, ISNULL(LicenseMessage, 'The license for this software has expired. Please contact Software Vendor for re-activation.') LicenseMessage FROM ClientList WHERE CompanyPan LIKE '%' + @ClientId + '%' ORDER BY CheckOnlineLicense DESC, LicenseExpiryDate DESC";
                    var l = conn.QueryFirstOrDefault<LicenseInfo>(sql, new { ClientId });
                    // With no matching row, the caller gets a record that asks for an online check
                    // and expires today.
                    if (l == null)
                    {
                        l = new LicenseInfo()
                        {
                            CheckOnlineLicense = 1,
                            LicenseExpiryDate = DateTime.Today,
                            LicenseMessage = "The license for this software has expired. Please contact Software Vendor for re-activation."
                        };
                    }
                    return Ok(l);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpGet]
        [Route("api/GetClientList")]
        [Authorize]
        public IActionResult GetClientList([FromQuery]string Flag)
        {
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    // A missing Flag becomes 0, "2" becomes 2, and non-numeric text makes
                    // Convert.ToInt16 throw, which returns a 400.
                    var data = conn.Query<LicenseSummary>("SP_ClientList", new { Flag = Convert.ToInt16(Flag ?? "0") }, commandType: CommandType.StoredProcedure);
                    return Ok(new { result = "ok", data });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpGet]
        [Route("api/GetClientDetails")]
        [Authorize]
        public IActionResult GetClientDetails([FromQuery]string CompanyName, [FromQuery]string CompanyPan)
        {
            try
            {
                // Both values pass through EscapeSqlString before being sent as parameters; the
                // PAN is also trimmed.
                CompanyName = CompanyName.EscapeSqlString();
                CompanyPan = CompanyPan.EscapeSqlString().Trim();
                using (var conn = new SqlConnection(ConnStr))
                {
                    // Reuses SP_ClientList with name and PAN instead of Flag and reads one dynamic
                    // row; if no row comes back, data is null and the next line throws, giving a
                    // 400.
                    var data = conn.QueryFirstOrDefault("SP_ClientList", new { CompanyName, CompanyPan }, commandType: CommandType.StoredProcedure);
                    
                    // Host and history lists are attached to the same dynamic row, so the response
                    // is one nested object.
                    data.Hosts = conn.Query("SP_ClientDetails", new { CompanyName, CompanyPan }, commandType: CommandType.StoredProcedure);
                    // Unlike the LIKE lookups elsewhere, history matches the PAN exactly and lists
                    // the newest entries first.
                    data.History = conn.Query("SELECT OldExpDate, NewExpDate, UpdateDate, UpdateBy, Remarks FROM LicenseUpdateLog WHERE CompanyPan = @CompanyPan ORDER By UpdateDate DESC", new { CompanyPan });
                    return Ok(new { result = "ok", data });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpPost]
        [Route("api/RenewLicense")]
        [Authorize(Roles = "Admin,LicenseManager")]
        public IActionResult RenewLicense([FromBody]OldRenewModel body)
        {
            try
            {
                // The logged user comes from the authenticated identity, whatever the body sent.
                body.UserId = this.User.Identity.Name;
                body.CompanyPan = body.CompanyPan.Trim();
                using (var conn = new SqlConnection(ConnStr))
                {
                    bool isLeave = false;
                    // Moves NewExpDate forward until it is neither a Saturday nor a holiday; for
                    // example, a holiday on Friday moves to Saturday, then to Sunday, which is
                    // kept unless it is also listed. A date counts as a holiday when Holidays has
                    // exactly one row for it.
                    do
                    {
                        isLeave = body.NewExpDate.DayOfWeek == DayOfWeek.Saturday;
                        if (isLeave)
                        {
                            body.NewExpDate = body.NewExpDate.AddDays(1);
                        }
                        else
                        {
                            // Dapper opens and closes the still-closed connection around each of
                            // these queries.
                            isLeave = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Holidays WHERE [DATE] = @DATE", new { DATE = body.NewExpDate }) == 1;
                            if(isLeave)
                            {
                                body.NewExpDate = body.NewExpDate.AddDays(1);
                            }
                        }
                    } while (isLeave);

                    // BeginTransaction needs an open connection, so it is opened explicitly here.
                    conn.Open();
                    // The log insert and the expiry update commit together; an exception before
                    // Commit leaves the transaction to roll back on dispose.
                    using (var tx = conn.BeginTransaction())
                    {
                        // OldExpDate is logged as the body sent it, and NewExpDate after the
                        // weekend and holiday shift.
                        conn.Execute("INSERT INTO LicenseUpdateLog(CompanyPan, OldExpDate, NewExpDate, UpdateDate, UpdateBy, Remarks) VALUES (@CompanyPan, @OldExpDate, @NewExpDate, GETDATE(), @UserId, @Remarks)", body, tx);
                        // Every row whose PAN contains the trimmed value is rewritten to that
                        // value, so a stored "XY1234" renewed with "1234" becomes "1234".
                        conn.Execute("UPDATE ClientList SET CompanyPan = @CompanyPan, CheckOnlineLicense = 1, LicenseExpiryDate = @NewExpDate WHERE CompanyPan LIKE '%' + @CompanyPan + '%'", body, tx);
                        tx.Commit();
                    }
                }
                return Ok(new { result = "ok" });
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }


        /// <summary>
        /// Anonymous; appends one backup record stamped with the server's time.
        /// </summary>
        [HttpPost]
        [Route("api/S3BackupLog")]
        [AllowAnonymous]
        public IActionResult S3BackupLog([FromBody]S3BackupInfo li)
        {
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Execute("INSERT INTO S3BackupLog (BucketName, FileName, FileSize, LogDate) VALUES (@BucketName, @FileName, @FileSize, GETDATE())", li);                    
                }
                return Ok("OK");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpPost]
        [Route("api/ClientBackupLog")]
        [AllowAnonymous]
        public IActionResult ClientBackupLog([FromBody]object param)
        {
            try
            {
                // Same re-parse of the raw body as in CheckLicense.
                var li = JsonConvert.DeserializeObject<BackupInfo>(param.ToString());                
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Execute("INSERT INTO ClientBackupLog (CompanyPan, Branch, PhiscalId, BackupDate) VALUES (@CompanyPan, @Branch, @PhiscalId, GETDATE())", li);                    
                }
                return Ok("OK");
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpGet]
        [Route("api/lastBackupDate")]
        [AllowAnonymous]
        public IActionResult lastBackupDate(string CompanyPan, string Branch, string PhiscalId)
        {
            try
            {
                DateTime dt;
                using (var conn = new SqlConnection(ConnStr))
                {
                    // MAX over no rows is NULL, which Dapper turns into default(DateTime), i.e.
                    // DateTime.MinValue, rather than an error.
                    dt = conn.ExecuteScalar<DateTime>("SELECT MAX(BackupDate) FROM ClientBackupLog  WHERE CompanyPan = @CompanyPan AND Branch = @Branch AND PhiscalId = @PhiscalId", new { CompanyPan, Branch, PhiscalId });
                }
                return Ok(dt);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Has no Authorize attribute; access is decided by the User-Agent check below.
        /// </summary>
        [HttpGet]
        [Route("api/AuthCode")]
        public IActionResult AuthCode()
        {
            try
            {
                // The empty entry also matches a request without a User-Agent header, since an
                // absent header reads as an empty string; these agents skip token validation.
                var userAgents = new string[] { "", "POS", "IMS POS", "Android Billing" };

                var userAgent = this.Request.Headers["User-Agent"].ToString();
                if (!userAgents.Any(x => x.Equals(userAgent, StringComparison.OrdinalIgnoreCase)))
                {
                    // A null or empty result means the token passed; any other text is treated as
                    // a rejection message.
                    string result = tokenValidator.Authenticate(this.Request.Headers["Authorization"]);
                                      
                    if (!string.IsNullOrEmpty(result))
                    {                        
                        // Only this exact message gets an HTML login page; any other message
                        // returns a 400 with the message appended.
                        if (result.Equals("401: Unauthorized", StringComparison.OrdinalIgnoreCase))
                        {
                            return Content("<html><p>" + result + "</p><p>Click <a href='http://license-portal.example:1070/licence/signin/login'>here</a> to login with your credentials.</p></html>", "text/html");
                        }
                        return BadRequest("401 : Unauthorized." + Environment.NewLine + result);
                    }
                }

                using (var conn = new SqlConnection(ConnStr))
                {
                    // Any code created within the last 180 seconds is returned again, so callers
                    // in that window share one code; a code that is 181 seconds old is ignored and
                    // a new one is made.
                    string pwd = conn.ExecuteScalar<string>("SELECT PWD FROM OTP WHERE DATEDIFF(SECOND, OTPTIME, GETDATE()) <=180");
                    if (string.IsNullOrEmpty(pwd))
                    {
                        // The upper bound is exclusive, so codes run from 100000 to 999998 and
                        // always have six digits.
                        pwd = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
                        // Callers let in by User-Agent may have no identity, in which case an
                        // empty user is stored.
                        string user = this.User?.Identity?.Name ?? "";
                        // The INSERT has no column list, so it relies on the OTP table's columns
                        // being in the order code, time, user.
                        conn.Execute("INSERT INTO OTP VALUES(@authCode, GETDATE(), @user)", new { authCode = pwd, user });
                    }
                    return Ok(pwd);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        [HttpGet]
        [Route("api/Decrypt/{HexPassword}")]
        [Authorize]
        public IActionResult Decrypt(string HexPassword)
        {
            // The single-segment routes pass a null encoding; the two-segment routes below pass
            // Encoding.Unicode.
            return Ok(ImsEncryption.ImsPasswordHexDecrypt(HexPassword, EncKey, null));
        }

        [HttpGet]
        [Route("api/Encrypt/{Password}")]
        [Authorize]
        public IActionResult Encrypt(string Password)
        {
            return Ok(ImsEncryption.ImsPasswordHexEncrypt(Password, EncKey, null));
        }

        [HttpGet]
        [Route("api/Decrypt/{Unicode}/{HexPassword}")]
        [Authorize]
        public IActionResult Decrypt(string HexPassword, string Unicode)
        {
            return Ok(ImsEncryption.ImsPasswordHexDecrypt(HexPassword, EncKey, System.Text.Encoding.Unicode));
        }

        [HttpGet]
        [Route("api/Encrypt/{Unicode}/{Password}")]
        [Authorize]
        public IActionResult Encrypt(string Password, string Unicode)
        {
            return Ok(ImsEncryption.ImsPasswordHexEncrypt(Password, EncKey, System.Text.Encoding.Unicode));
        }

        [HttpGet]
        [Route("api/GetLicenseDetails")]
        [Authorize]
        public async Task<IActionResult> GetLicenseDetails([FromQuery]string CompanyName, [FromQuery]string CompanyPan)
        {
            try
            {
                // Only the PAN is escaped and sent to the procedure; CompanyName is used only in
                // the download file name.
                CompanyPan = CompanyPan.EscapeSqlString().Trim();                
                using (var conn = new SqlConnection(ConnStr))
                {
                    var data = await conn.QueryAsync("SP_LicenseDetails", new { CompanyPan }, commandType: CommandType.StoredProcedure);
                    
                    // Neither the stream nor the writer is disposed here: FileStreamResult
                    // disposes the stream after sending it, and disposing the writer would close
                    // the stream first.
                    var stream = new MemoryStream();
                    var writer = new StreamWriter(stream);
                    writer.WriteLine("Sn.,Computer Name, Last Activity, Backend Build, Backend Last Activity,Billing Build, Billing Last Activity");
                    foreach (dynamic d in data)
                    {
                        // Writes seven fields per row to match the header's seven columns.
                        writer.WriteLine(string.Format("{0},{1},{2},{3},{4},{5}, {6}", d.SNo, d.HostName, d.LastActivity, d.BackendBuild, d.BackendLastActivity, d.BillingBuild, d.BillingLastActivity));
                    }
                    // Flush moves the buffered text into the stream, and rewinding lets the
                    // response read from the start; without these steps the file would be empty or
                    // cut short.
                    writer.Flush();
                    stream.Position = 0;

                    var response = new FileStreamResult(stream, "text/csv")
                    {
                        FileDownloadName = "License Detail(" + CompanyName + ").csv"
                    };
                    return response;
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.GetBaseException().Message);
            }
        }

        /// <summary>
        /// Replaces each character invalid in a file name with '_', so "A/B" becomes "A_B"; a null
        /// argument throws.
        /// </summary>
        private string GetSafeFilename(string filename)
        {
            var invalidChars = Path.GetInvalidFileNameChars();
            return new String(filename.Select(c => invalidChars.Contains(c) ? '_' : c).ToArray());
        }
    }
}
