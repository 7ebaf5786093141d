// Stand-in for SQL Server: System.Data.SqlClient handing the work to SQLite (Microsoft.Data.Sqlite), in process.
// It takes the T-SQL that the project sends and rewrites only what SQLite reads otherwise; no general T-SQL translator.
using System.Collections;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public class SqlConnection : SqliteConnection
    {
        static readonly object schemaLock = new object();

        public SqlConnection(string connectionString) : base(connectionString.Trim()) { }

        public override void Open()
        {
            base.Open();
            CreateFunction("GETDATE", () => DateTime.Now);
            // The unit argument is ignored and the result is always whole seconds between the two
            // text dates, whereas SQL Server's DATEDIFF counts in the named unit.
            CreateFunction("DATEDIFF", (string unit, string from, string to) => (long)(Parse(to) - Parse(from)).TotalSeconds);
            // Unlike SqlConnection.Open, which only opens a connection, this also builds the whole
            // schema from Database/schema.sql, split on GO lines, whenever the database holds no
            // objects yet.
            lock (schemaLock)
            {
                using (var count = new SqlCommand("SELECT COUNT(*) FROM sqlite_master", this))
                    if (count.ExecuteScalar() is long n && n > 0) return;
                var schema = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Database", "schema.sql"));
                using var tran = BeginTransaction();
                foreach (var batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0)
                        using (var command = new SqlCommand(batch, this) { Transaction = tran }) command.ExecuteNonQuery();
                tran.Commit();
            }
        }

        public override SqliteCommand CreateCommand() => new SqlCommand(null, this) { Transaction = Transaction };

        protected override DbCommand CreateDbCommand() => CreateCommand();

        internal static DateTime Parse(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture);
    }

    public class SqlCommand : SqliteCommand
    {
        CommandType commandType = CommandType.Text;
        string source, translated;

        public SqlCommand(string commandText, SqlConnection connection) : base(commandText, connection) { }

        public override CommandType CommandType { get => commandType; set => commandType = value; }

        public override SqliteDataReader ExecuteReader(CommandBehavior behavior)
        {
            try
            {
                // A command run again (Dapper does so for each item of a list) is translated again from its source.
                if (CommandText != translated) source = CommandText;
                CommandText = translated = Translate(source);
                return base.ExecuteReader(behavior);
            }
            catch (SqliteException ex)
            {
                // Number carries SQLite's error code, except 2601 for a unique violation and 2812
                // for a missing procedure, so other numbers do not match SQL Server's.
                throw new SqlException(ex);
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlDataReader(ExecuteReader(behavior));

        /// <summary>
        /// This finishes synchronously and returns a completed task, unlike SqlCommand, whose async
        /// readers do their I/O asynchronously.
        /// </summary>
        protected override Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken)
            => Task.FromResult(ExecuteDbDataReader(behavior));

        string Translate(string sql)
        {
            if (commandType == CommandType.StoredProcedure)
            {
                using var lookup = new SqliteCommand("SELECT Body FROM __Procedures WHERE Name = @name", Connection, Transaction);
                lookup.Parameters.AddWithValue("@name", sql);
                sql = lookup.ExecuteScalar() as string ?? throw new SqlException("Could not find stored procedure '" + sql + "'.", 2812);
                foreach (Match m in Regex.Matches(sql, @"@\w+"))
                    if (Find(m.Value.Substring(1)) == null) Parameters.AddWithValue(m.Value, DBNull.Value);
            }
            var procedure = Regex.Match(sql, @"^(?:\s*--[^\n]*\n)*\s*CREATE\s+PROCEDURE\s+(\w+).*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (procedure.Success)
            {
                Parameters.Clear();
                Parameters.AddWithValue("@name", procedure.Groups[1].Value);
                Parameters.AddWithValue("@body", procedure.Groups[2].Value.Trim());
                return "CREATE TABLE IF NOT EXISTS __Procedures (Name TEXT PRIMARY KEY, Body TEXT); INSERT OR REPLACE INTO __Procedures VALUES (@name, @body)";
            }
            foreach (SqliteParameter p in Parameters)
                if (p.Value is DateTime d) p.Value = d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);

            // Parameters bind by name without regard to case, as on SQL Server.
            sql = Regex.Replace(sql, @"(?<!@)@(\w+)", m => Find(m.Groups[1].Value) is SqliteParameter p ? "@" + p.ParameterName.TrimStart('@', ':', '$') : m.Value);
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"'\s*\+\s*|\s*\+\s*'", m => m.Value.StartsWith("'") ? "' || " : " || '");
            sql = Regex.Replace(sql, @"CONVERT\s*\(\s*(DATE|VARCHAR\s*\(\s*10\s*\))\s*,\s*GETDATE\(\)\s*(,\s*101\s*)?\)", "date(GETDATE())", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*SECOND\s*,", "DATEDIFF('SECOND',", RegexOptions.IgnoreCase);
            if (Regex.IsMatch(sql, @"\bSELECT\s+TOP\s+1\b", RegexOptions.IgnoreCase))
                sql = Regex.Replace(sql, @"\bSELECT\s+TOP\s+1\b", "SELECT", RegexOptions.IgnoreCase).TrimEnd().TrimEnd(';') + " LIMIT 1";
            sql = Regex.Replace(sql, @"\bOFFSET\s+(@\w+)\s+ROWS\s+FETCH\s+NEXT\s+(@\w+)\s+ROWS\s+ONLY", "LIMIT $2 OFFSET $1", RegexOptions.IgnoreCase);
            var output = Regex.Match(sql, @"\bOUTPUT\s+INSERTED\.(\w+)", RegexOptions.IgnoreCase);
            if (output.Success)
                sql = sql.Remove(output.Index, output.Length).TrimEnd().TrimEnd(';') + " RETURNING " + output.Groups[1].Value;
            sql = Regex.Replace(sql,
                @"MERGE\s+(\w+)\s+T\s+USING\s*\((.*?)\)\s*S\s+ON\s+.*?WHEN\s+MATCHED\s+THEN\s+UPDATE\s+SET\s+T\.(.*?)\s+WHEN\s+NOT\s+MATCHED\s+BY\s+TARGET\s+THEN\s+INSERT\s*\((.*?)\)\s*VALUES\s*\((.*)\)\s*;",
                "INSERT INTO $1 ($4) SELECT $5 FROM ($2) S WHERE true ON CONFLICT DO UPDATE SET $3;", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        SqliteParameter Find(string name)
        {
            foreach (SqliteParameter p in Parameters)
                if (string.Equals(p.ParameterName.TrimStart('@', ':', '$'), name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }
    }

    public class SqlException : DbException
    {
        public int Number { get; }

        internal SqlException(string message, int number) : base(message) => Number = number;

        // SQL Server reports a duplicate key in a unique index as 2601.
        internal SqlException(SqliteException ex) : base(ex.Message, ex) => Number = ex.SqliteExtendedErrorCode == 2067 ? 2601 : ex.SqliteErrorCode;
    }

    // SQLite keeps DATETIME and DATE as text: this reader hands them back as DateTime, as SQL Server does.
    public class SqlDataReader : DbDataReader
    {
        readonly SqliteDataReader reader;

        public SqlDataReader(SqliteDataReader reader) => this.reader = reader;

        bool IsDate(int i) => Regex.IsMatch(reader.GetDataTypeName(i), @"^DATE(TIME)?$", RegexOptions.IgnoreCase);

        public override object GetValue(int i) => !reader.IsDBNull(i) && IsDate(i) ? SqlConnection.Parse(reader.GetString(i)) : reader.GetValue(i);
        public override Type GetFieldType(int i) => IsDate(i) ? typeof(DateTime) : reader.GetFieldType(i);
        public override DateTime GetDateTime(int i) => (DateTime)GetValue(i);
        public override int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++) values[i] = GetValue(i);
            return n;
        }
        public override object this[int i] => GetValue(i);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool Read()
        {
            try { return reader.Read(); }
            catch (SqliteException ex) { throw new SqlException(ex); }
        }
        public override bool NextResult() => reader.NextResult();
        public override int Depth => reader.Depth;
        public override int FieldCount => reader.FieldCount;
        public override bool HasRows => reader.HasRows;
        public override bool IsClosed => reader.IsClosed;
        public override int RecordsAffected => reader.RecordsAffected;
        public override bool GetBoolean(int i) => reader.GetBoolean(i);
        public override byte GetByte(int i) => reader.GetByte(i);
        public override long GetBytes(int i, long offset, byte[] buffer, int bufferOffset, int length) => reader.GetBytes(i, offset, buffer, bufferOffset, length);
        public override char GetChar(int i) => reader.GetChar(i);
        public override long GetChars(int i, long offset, char[] buffer, int bufferOffset, int length) => reader.GetChars(i, offset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int i) => reader.GetDataTypeName(i);
        public override decimal GetDecimal(int i) => reader.GetDecimal(i);
        public override double GetDouble(int i) => reader.GetDouble(i);
        public override float GetFloat(int i) => reader.GetFloat(i);
        public override Guid GetGuid(int i) => reader.GetGuid(i);
        public override short GetInt16(int i) => reader.GetInt16(i);
        public override int GetInt32(int i) => reader.GetInt32(i);
        public override long GetInt64(int i) => reader.GetInt64(i);
        public override string GetName(int i) => reader.GetName(i);
        public override int GetOrdinal(string name) => reader.GetOrdinal(name);
        public override string GetString(int i) => reader.GetString(i);
        public override bool IsDBNull(int i) => reader.IsDBNull(i);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
        public override void Close() => reader.Close();
        protected override void Dispose(bool disposing)
        {
            if (disposing) reader.Dispose();
            base.Dispose(disposing);
        }
    }
}
