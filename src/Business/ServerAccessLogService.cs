/*
 * Appends one row per call to ServerAccessLog, stamped by the database's GETDATE(), using the
 * connection string read from SqlDbCon.dll.
 */
using System.Data.SqlClient;
using System.IO;
using System.Threading.Tasks;
using Dapper;
using Microsoft.AspNetCore.Hosting;

namespace test.Business
{
    public class ServerAccessLogService
    {
        private string ConnStr;

        public ServerAccessLogService(IWebHostEnvironment _env)
        {
            ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
        }

        public async Task SaveLog(string user, string action, string reference)
        {
            using (SqlConnection conn = new SqlConnection(ConnStr))
            {
                // The connection is never opened here; Dapper opens a closed connection for the
                // command and closes it again afterwards.
                await conn.ExecuteAsync("INSERT INTO ServerAccessLog (UserName, [Action], Reference, LogTime) VALUES (@user, @action, @reference, GETDATE())", new { user, action, reference });
            }
        }
    }
}
