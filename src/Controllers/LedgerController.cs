/*
 * Runs a party-ledger stored procedure for a date range and company account, and returns its rows
 * as JSON from one POST endpoint. The connection string is read from a file when the controller is
 * created. Any failure becomes a 400 response.
 */
using IMSExtentionLibrary;
using Dapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.Data;
using System.Data.SqlClient;
using System.IO;

namespace test.Controllers
{
    [Route("api/[controller]")]
    public class LedgerController : Controller
    {
        private string ConnStr;

        public LedgerController(IWebHostEnvironment _env)
        {
            // The whole text of the file is used as the connection string, and it is read again
            // each time a controller is constructed.
            ConnStr = System.IO.File.ReadAllText(Path.Combine(_env.ContentRootPath, "SqlDbCon.dll"));
        }

        [HttpPost]
        public IActionResult Post([FromBody] object value)
        {
            try
            {
                // The body is turned back into text and parsed again so its properties can be read
                // dynamically. If FromDate, ToDate or ACID is missing, an exception is thrown and
                // handled by the catch.
                dynamic d = JsonConvert.DeserializeObject<object>(value.ToString());
                using (var conn = new SqlConnection(ConnStr))
                {
                    var param = new
                    {
                        dateFrom = d.FromDate.Value,
                        dateTo = d.ToDate.Value,
                        selectedCompanyACID = d.ACID.Value
                    };
                    // The true argument buffers every row before the method returns.
                    var result = conn.Query("NSP_PARTYLEDGER_APP", param, null, true, null, System.Data.CommandType.StoredProcedure);
                    return Ok(new { message = "ok", data = result });
                }
            }
            catch (Exception ex)
            {
                // Only the innermost exception's message is sent back.
                return BadRequest(new { message = "error", data = ex.GetBaseException().Message });
            }
        }
    }
}
