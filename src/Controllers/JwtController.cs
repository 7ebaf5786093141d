/*
 * Issues and checks JWT bearer tokens for a SQL Server user store, and manages the users, their
 * roles and their passwords. Login checks the client's user agent, matches the credentials against
 * UserProfiles, loads the roles from UserRoles and signs a token. That token and the caller's
 * details are then handed to the shared AppState, whose removeUser call is what logout relies on.
 * Admin and DevOps endpoints create, update and list users and roles inside transactions. The
 * listing endpoints filter rows by each role's AccessBy value against the caller's role claims.
 */
using IMSExtentionLibrary;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Dapper;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using test.Business;
using test.Model;
using test.Options;

namespace test.Controllers
{
    public class JwtController : ControllerBase
    {
        /// <summary>
        /// Read once per controller instance from a file under the content root; every database
        /// call in the controller opens a new connection with it.
        /// </summary>
        private string ConnStr;
        private IConfiguration _config;
        private readonly JsonSerializerSettings _serializerSettings;
        /// <summary>
        /// Static, yet reassigned on each construction, so all requests share whichever AppState
        /// instance was injected last.
        /// </summary>
        static AppState _appState;
        private readonly JwtIssuerOptions _jwtOptions;
        /// <summary>
        /// Key passed to every ImsPasswordHexEncrypt and ImsPasswordHexDecrypt call, so stored
        /// EncryptedPwd values only round-trip under this same key.
        /// </summary>
        private string EncKey = "ENCRYPTION_KEY_PLACEHOLDER";

        public JwtController(IConfiguration config, AppState appState, IOptions<JwtIssuerOptions> jwtOptions, IWebHostEnvironment _env)
        {
            ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
            _jwtOptions = jwtOptions.Value;
            _appState = appState;
            _config = config;
            _serializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented
            };
        }


        [HttpPost, AllowAnonymous, Route("api/login")]
        public async Task<IActionResult> GetInitialLogin([FromBody] User applicationUser)
        {
            try
            {
                // The user-agent check runs before any database access, so a rejected client never
                // reaches AuthenticateUser.
                if (!UserAgentValidator.ValidateUserAgent(Request))
                {
                    return BadRequest(new { status = "error", message = "This version of DbConfig Client is no longer supported. Please download the latest version from the FTP.", StatusCode = "401" });
                }

                User user = AuthenticateUser(applicationUser);

                if (user != null)
                {
                    var JWTToken = await GenerateJSONWebTokenAsync(user);
                    // expires_in is the configured token lifetime in whole seconds; for example, a
                    // ValidFor of two hours gives 7200.
                    var response = new { access_token = JWTToken, expires_in = (int)_jwtOptions.ValidFor.TotalSeconds, token_type = "Bearer" };

                    // The raw token, the submitted credentials, the literal 2, the UTC login time
                    // and the loaded user are registered with the shared AppState, which LogOut
                    // later looks up by the same token string.
                    _appState.setUser(JWTToken, applicationUser.username, applicationUser.Password, 2, System.DateTime.UtcNow, user);
                    return Ok(response);
                }

                return BadRequest(new { status = "error", message = "Username/Password is not valid", StatusCode = "401" });
            }
            catch (Exception ex)
            {
                // Any failure, including a database error, becomes a 400 whose message is the
                // innermost exception's message.
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }
        [HttpGet, Authorize, Route("api/profile")]
        public async Task<IActionResult> getUserProfile()
        {
            var profile = await getProfileAsync(User.Identity.Name);
            // getProfileAsync reports failure through its status field rather than by throwing, so
            // the HTTP code is chosen here.
            return profile.status == "ok" ? Ok(profile) : BadRequest(profile);
        }

        public async Task<dynamic> getProfileAsync(string username)
        {

            // The null roles column gives the dynamic row a roles member that the second query
            // overwrites.
            var sql = @"SELECT UNAME AS username,email as email, null roles from USERPROFILES WHERE UNAME = @username";
            using (IDbConnection con = new SqlConnection(ConnStr))
            {
                try
                {
                    dynamic ret = await con.QueryFirstOrDefaultAsync(sql, new { username = username });
                    // When no profile row exists, ret is null and this assignment throws; the
                    // catch below turns that into an error result.
                    ret.roles = await con.QueryAsync<string>("SELECT role FROM UserRoles WHERE UNAME = @username", new { username = username });

                    return new { status = "ok", result = ret };
                }
                catch (Exception ex)
                {
                    return new { status = "error", message = ex.Message };
                }
            }
        }


        private async Task<string> GenerateJSONWebTokenAsync(User userInfo)
        {
            try
            {
                // The HMAC key is the UTF-8 bytes of the Jwt:Key setting, which the token
                // validation side must use too.
                var securityKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config["Jwt:Key"]));
                var credentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);

                // The username goes into both the Name claim, which User.Identity.Name reads in
                // the other actions, and the sub claim.
                var usernameClaim = new Claim(ClaimTypes.Name, userInfo.username);
                var nameIdClaim = new Claim(JwtRegisteredClaimNames.Sub, userInfo.username);
                var emailClaim = new Claim(JwtRegisteredClaimNames.Email, userInfo.email);

                var claims = new List<Claim>()
                {
                    usernameClaim,
                    nameIdClaim,
                    emailClaim,
                    new Claim(JwtRegisteredClaimNames.Jti, await _jwtOptions.JtiGenerator()),
                    new Claim(JwtRegisteredClaimNames.Iat, ToUnixEpochDate(_jwtOptions.IssuedAt).ToString(), System.Security.Claims.ClaimValueTypes.Integer64)
                };
                // Each role becomes a ClaimTypes.Role claim, which the Roles lists on the
                // Authorize attributes and the AccessBy filters in getUsers and getRoles check
                // against.
                foreach (UserRole role in userInfo.roles)
                    claims.Add(new Claim(ClaimTypes.Role, role.Role));

                var token = new JwtSecurityToken(
                    issuer: _config["Jwt:Issuer"],
                    audience: _config["Jwt:Issuer"],
                    claims,
                    notBefore: _jwtOptions.NotBefore,
                    expires: _jwtOptions.Expiration,
                    signingCredentials: credentials);
                return new JwtSecurityTokenHandler().WriteToken(token);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The UTC time minus the Unix epoch, rounded to whole seconds; for example, 1970-01-01
        /// 00:01:30 UTC gives 90.
        /// </summary>
        private static long ToUnixEpochDate(DateTime date)
        => (long)Math.Round((date.ToUniversalTime()
                                 - new DateTimeOffset(1970, 1, 1, 0, 0, 0, TimeSpan.Zero))
            .TotalSeconds);

        private User AuthenticateUser(User login)
        {
            User user = null;
            // A row matches if the submitted password equals the PASSWORD column or its encrypted
            // form equals EncryptedPwd. Disabled accounts never match.
            var sql = $@"Select uname as username,* from userprofiles where uname= @username AND (PASSWORD = @Password OR EncryptedPwd = @EncryptedPwd) AND [Disabled] = 0";
            using (IDbConnection con = new SqlConnection(ConnStr))
            {
                user = con.QueryFirstOrDefault<User>(sql, new { username = login.username, Password = login.Password, EncryptedPwd = ImsEncryption.ImsPasswordHexEncrypt(login.Password, EncKey) });
                if (user != null)
                {
                    // The login object itself is the parameter object for this query, and roles
                    // are only loaded once a user has matched.
                    user.roles = con.Query<UserRole>("SELECT [Role] FROM UserRoles WHERE UName = @UserName", login).ToArray();
                }
                return user;
            }
        }

        private string GenerateRefreshToken()
        {
            // Thirty-two random bytes encode to a 44-character Base64 string, one of which is
            // padding.
            var randomNumber = new byte[32];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomNumber);
                return Convert.ToBase64String(randomNumber);
            }
        }

        [HttpGet, Authorize, Route("api/logout")]
        public async Task<IActionResult> LogOut()
        {
            try
            {
                StringValues oAuth2Token;
                HttpContext.Request.Headers.TryGetValue("Authorization", out oAuth2Token);
                // Substring(7) drops the seven-character "Bearer " prefix so that the bare token
                // matches what GetInitialLogin stored.
                if (_appState.removeUser(((string)oAuth2Token).Substring(7)))
                {
                    var ret = new { status = "ok", result = "Logged out" };
                    string r = JsonConvert.SerializeObject(ret, _serializerSettings);
                    return Ok(r);
                }
                else
                {
                    var ret = new { status = "error", result = "token not found" };
                    // The error paths serialize only the result text, so their body is a JSON
                    // string rather than the status object.
                    string r = JsonConvert.SerializeObject(ret.result, _serializerSettings);
                    return BadRequest(r);
                }

            }
            catch (Exception ex)
            {
                var ret = new { status = "error", result = ex.Message };
                string r = JsonConvert.SerializeObject(ret.result, _serializerSettings);
                return BadRequest(r);
            }
        }
        [HttpGet, Authorize, Route("api/checkUser")]
        public void checkuser(string token)
        {
            try
            {
                // The token comes from the query string, and any exception is discarded, so the
                // response is always an empty success.
                _appState.checkUser(token);
            }
            catch (Exception)
            {

            }
        }

        [HttpPost, Authorize(Roles = "Admin,DevOps"), Route("api/register")]
        public async Task<IActionResult> RegisterUser([FromBody] User user)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return ModelStateValidator.ValidateModelState(ModelState);
                }

                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        // Eight random bytes give a 16-character uppercase hex password, which is
                        // then replaced by its encrypted form before the insert.
                        user.Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                        user.Password = ImsEncryption.ImsPasswordHexEncrypt(user.Password, EncKey);
                        // The encrypted value is bound through @PASSWORD but stored in the
                        // EncryptedPwd column.
                        await conn.ExecuteAsync("INSERT INTO UserProfiles (UNAME, EncryptedPwd, EMAIL, Disabled) VALUES (@UserName, @PASSWORD, @EMAIL, @Disabled)", user, tran);
                        // Dapper runs this insert once per element of the sequence, giving one
                        // UserRoles row per role. Because of the shared transaction, the profile
                        // and its roles are kept or discarded together.
                        await conn.ExecuteAsync("INSERT INTO UserRoles (UNAME, [Role]) VALUES (@UserName, @Role)", user.roles.Select(x => new { UserName = user.username, Role = x.Role }), tran);
                        tran.Commit();
                        // Only the returned value carries the usable password; the database holds
                        // just the encrypted form.
                        return Ok(new { status = "ok", result = ImsEncryption.ImsPasswordHexDecrypt(user.Password, EncKey) });
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }

        [HttpPost, Authorize(Roles = "Admin,DevOps"), Route("api/updateUser")]
        public async Task<IActionResult> UpdateUser([FromBody] User user)
        {
            try
            {
                if (!ModelState.IsValid)
                {
                    return ModelStateValidator.ValidateModelState(ModelState);
                }

                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        // Roles are replaced wholesale by deleting the old rows and inserting the
                        // submitted ones. The password columns are not touched.
                        await conn.ExecuteAsync("DELETE FROM UserRoles WHERE UName = @UserName", user, tran);
                        await conn.ExecuteAsync("UPDATE UserProfiles SET EMAIL = @email, [Disabled] = @Disabled WHERE UName = @UserName", user, tran);
                        await conn.ExecuteAsync("INSERT INTO UserRoles (UNAME, [Role]) VALUES (@UserName, @Role)", user.roles.Select(x => new { UserName = user.username, Role = x.Role }), tran);
                        tran.Commit();
                        return Ok(new { status = "ok" });
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }

        [HttpPost, Authorize, Route("api/changePassword")]
        public async Task<IActionResult> changePassword([FromBody] ChangePassword user)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        // Prefers EncryptedPwd when it is non-empty and otherwise falls back to
                        // the PASSWORD column.
                        var dbPwd = await conn.ExecuteScalarAsync<string>("SELECT IIF(ISNULL(EncryptedPwd,'')='', [PASSWORD], EncryptedPwd) FROM UserProfiles WHERE UNAME = @UNAME", new { UName = User.Identity.Name }, tran);
                        // The old password is accepted if it equals the stored value directly or
                        // equals the decryption of it, which covers rows whose only value is in
                        // PASSWORD.
                        if (dbPwd == user.OldPassword || ImsEncryption.ImsPasswordHexDecrypt(dbPwd, EncKey) == user.OldPassword)
                        {
                            // After a change, PASSWORD is cleared, so later logins and changes
                            // match only on EncryptedPwd.
                            await conn.ExecuteAsync("UPDATE UserProfiles SET [Password] = NULL, EncryptedPwd = @Pwd WHERE UNAME = @UNAME", new { UName = User.Identity.Name, Pwd = ImsEncryption.ImsPasswordHexEncrypt(user.NewPassword, EncKey) }, tran);
                            tran.Commit();
                            return Ok(new { status = "ok" });
                        }
                        else
                            return BadRequest(new { status = "error", message = "Old password does not match" });
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }

        [HttpGet, Authorize(Roles = "Admin,DevOps"), Route("api/resetPassword/{username}")]
        public async Task<IActionResult> resetPassword(string username)
        {
            try
            {
                // The temporary password is generated the same way as in RegisterUser and returned
                // in plain form in the response.
                var tempPwd = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var tran = conn.BeginTransaction())
                    {
                        await conn.ExecuteAsync("UPDATE UserProfiles SET [Password] = NULL, [EncryptedPwd] = @Pwd WHERE UName = @username", new { username = username, Pwd = ImsEncryption.ImsPasswordHexEncrypt(tempPwd, EncKey) }, tran);
                        tran.Commit();
                        return Ok(new { status = "ok", result = tempPwd });
                    }
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }

        [HttpGet, Authorize(Roles = "Admin,DevOps"), Route("api/getUsers")]
        public async Task<IActionResult> getUsers()
        {
            try
            {
                var loginUserRoles = User.Claims.Where(x => x.Type == ClaimTypes.Role).Select(x => x.Value).ToArray();
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    var result = await conn.QueryAsync<User>("SELECT UName UserName, email, [Disabled] FROM UserProfiles");
                    // Role rows are joined to Roles to get each role's AccessBy value, which is
                    // used below to decide visibility.
                    var roles = await conn.QueryAsync<UserRole>("SELECT UR.UName, UR.[Role], R.[AccessBy] FROM userRoles UR JOIN Roles R ON UR.[Role] = R.[Role]");
                    foreach (User user in result)
                    {
                        // Dapper buffers query results by default, so the roles attached here are
                        // still present when result is enumerated again below.
                        user.roles = roles.Where(x => x.UName == user.username).ToArray();
                    }

                    User[] users = new User[result.Count()];
                    int i = 0;
                    foreach (User user in result)
                    {
                        foreach (string loginUserRole in loginUserRoles)
                        {
                            // A user is listed when the AccessBy of any of their roles contains
                            // any of the caller's role names. A user with no roles is never
                            // listed.
                            if (user.roles.Any(x => x.AccessBy.Contains(loginUserRole)))
                            {
                                users[i++] = user;
                                break;
                            }
                        }

                    }
                    // The array was sized for every user; resizing to i removes the unused
                    // trailing slots.
                    Array.Resize<User>(ref users, i);
                    return Ok(new { status = "ok", result = users });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }

        [HttpGet, Authorize(Roles = "Admin,DevOps"), Route("api/getRoles")]
        public async Task<IActionResult> getRoles()
        {
            try
            {
                var loginUserRoles = User.Claims.Where(x => x.Type == ClaimTypes.Role).Select(x => x.Value).ToArray();
                using (SqlConnection conn = new SqlConnection(ConnStr))
                {
                    var roles = await conn.QueryAsync<UserRole>("SELECT [Role],[Description],[AccessBy] FROM Roles");
                    UserRole[] ret = new UserRole[roles.Count()];
                    int i = 0;
                    foreach (UserRole role in roles)
                    {
                        // Same visibility rule as getUsers, applied to each role's own AccessBy
                        // value.
                        if (loginUserRoles.Any(x => role.AccessBy.Contains(x)))
                            ret[i++] = role;
                    }
                    Array.Resize<UserRole>(ref ret, i);
                    return Ok(new { status = "ok", result = ret });
                }
            }
            catch (Exception ex)
            {
                return BadRequest(new { status = "error", message = ex.GetBaseException().Message });
            }
        }
    }

}
