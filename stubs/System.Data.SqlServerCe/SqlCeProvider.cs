// Stand-in for SQL Server Compact 3.5's ADO.NET provider (System.Data.SqlServerCe), which can't be
// had on Linux. LINQ to SQL runs in its SQL Server Compact mode for a connection string whose Data
// Source ends in .sdf, and takes its connection from the factory registered under the invariant
// name System.Data.SqlServerCe.3.5. These classes hand the work on to SQLite through Mono's
// Mono.Data.Sqlite, so the .sdf file is an SQLite database. The command rewrites what that mode
// writes and SQLite lacks: SELECT TOP (n) becomes LIMIT n, the one-column subquery of an OUTER
// APPLY stands in place of its column, and DATEADD / DATEPART get their unit quoted and run as
// SQLite functions, at SQL Server Compact's millisecond precision.
using System.Collections;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        public override DbConnection CreateConnection()
        {
            return new SqlCeConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlCeCommand();
        }

        public override DbParameter CreateParameter()
        {
            // This stub gives SqliteParameter objects, where the real factory makes
            // SqlCeParameter.
            return new SqliteParameter();
        }
    }

    public sealed class SqlCeConnection : DbConnection
    {
        static SqlCeConnection()
        {
            // Runs once per process, before the first connection, so that the rewritten DATEADD
            // and DATEPART calls resolve on SQLite; SQL Server Compact has both functions built
            // in.
            SqliteFunction.RegisterFunction(typeof(DateAddFunction));
            SqliteFunction.RegisterFunction(typeof(DatePartFunction));
        }

        internal readonly SqliteConnection Inner = new SqliteConnection();

        /// <summary>
        /// SQLite runs several readers on one connection. Saying so keeps LINQ to SQL from copying
        /// open results into DataTables, which can't take SQLite's untyped expression columns.
        /// </summary>
        public override string ConnectionString
        {
            get { return Inner.ConnectionString + ";MultipleActiveResultSets=True"; }
            set { Inner.ConnectionString = value; }
        }

        public override string Database
        {
            get { return Inner.Database; }
        }

        public override string DataSource
        {
            get { return Inner.DataSource; }
        }

        public override string ServerVersion
        {
            get { return Inner.ServerVersion; }
        }

        public override ConnectionState State
        {
            get { return Inner.State; }
        }

        public override void ChangeDatabase(string databaseName)
        {
            Inner.ChangeDatabase(databaseName);
        }

        public override void Open()
        {
            Inner.Open();
        }

        public override void Close()
        {
            Inner.Close();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            SqliteTransaction transaction = isolationLevel == IsolationLevel.Unspecified
                ? Inner.BeginTransaction()
                : Inner.BeginTransaction(isolationLevel);
            return new SqlCeTransaction(this, transaction);
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlCeCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return Inner.IsolationLevel; }
        }

        public override void Commit()
        {
            Inner.Commit();
        }

        public override void Rollback()
        {
            Inner.Rollback();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"\bTOP\s*\(([^()]*)\)\s*", RegexOptions.IgnoreCase);
        private static readonly Regex OuterApply = new Regex(@"\s*\bOUTER\s+APPLY\s*\(", RegexOptions.IgnoreCase);
        private static readonly Regex ApplyAlias = new Regex(@"\G\)\s*AS\s*(\[\w+\])", RegexOptions.IgnoreCase);
        private static readonly Regex DateFunction = new Regex(@"\b(DATEADD|DATEPART)\s*\(\s*(\w+)\s*,", RegexOptions.IgnoreCase);

        private readonly SqliteCommand _inner = new SqliteCommand();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        private string _commandText;

        /// <summary>
        /// The SQL as LINQ to SQL wrote it; SQLite runs it rewritten.
        /// </summary>
        public override string CommandText
        {
            get { return _commandText; }
            set
            {
                _commandText = value;
                // The real command passes its text to the engine unchanged; here SQLite gets the
                // rewritten text, while the getter returns the text as it was set.
                _inner.CommandText = value == null ? null : Rewrite(value);
            }
        }

        public override int CommandTimeout
        {
            get { return _inner.CommandTimeout; }
            set { _inner.CommandTimeout = value; }
        }

        public override CommandType CommandType
        {
            get { return _inner.CommandType; }
            set { _inner.CommandType = value; }
        }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource
        {
            get { return _inner.UpdatedRowSource; }
            set { _inner.UpdatedRowSource = value; }
        }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set
            {
                _connection = (SqlCeConnection)value;
                _inner.Connection = _connection == null ? null : _connection.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return _inner.Parameters; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set
            {
                _transaction = (SqlCeTransaction)value;
                _inner.Transaction = _transaction == null ? null : _transaction.Inner;
            }
        }

        public override void Cancel()
        {
            _inner.Cancel();
        }

        /// <summary>
        /// Does nothing in this stub, where the real SqlCeCommand prepares the command at the data
        /// source.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return _inner.CreateParameter();
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return new SqlCeDataReader(_inner.ExecuteReader(behavior));
        }

        public override int ExecuteNonQuery()
        {
            return _inner.ExecuteNonQuery();
        }

        public override object ExecuteScalar()
        {
            return _inner.ExecuteScalar();
        }

        /// <summary>
        /// Moves each TOP (n) to a LIMIT n at the end of its own SELECT, puts the subquery of each
        /// OUTER APPLY (...) AS [tN], correlated as it is, in place of the [tN].[column] it gives,
        /// and quotes the unit of DATEADD and DATEPART.
        /// </summary>
        internal static string Rewrite(string sql)
        {
            Match top;
            // E.g. SELECT TOP (10) [t0].[Name] FROM [T] AS [t0]: the match "TOP (10) " is cut out,
            // EndOfSelect finds no closing parenthesis and returns the end, giving SELECT
            // [t0].[Name] FROM [T] AS [t0] LIMIT 10.
            while ((top = Top.Match(sql)).Success)
            {
                int end = EndOfSelect(sql, top.Index + top.Length);
                sql = sql.Substring(0, top.Index) + sql.Substring(top.Index + top.Length, end - top.Index - top.Length)
                    + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
            }

            Match apply;
            // E.g. OUTER APPLY (SELECT COUNT(*) AS [value] FROM [B] AS [t1] WHERE [t1].[AID] =
            // [t0].[ID]) AS [t2]: the whole clause through AS [t2] is removed, and each [t2].[...]
            // becomes that parenthesised subquery. An APPLY that no AS alias follows stops the
            // loop and stays as it is.
            while ((apply = OuterApply.Match(sql)).Success)
            {
                int start = apply.Index + apply.Length, end = EndOfSelect(sql, start);
                Match alias = ApplyAlias.Match(sql, end);
                if (!alias.Success)
                {
                    break;
                }
                string subquery = "(" + sql.Substring(start, end - start) + ")";
                sql = sql.Substring(0, apply.Index) + sql.Substring(alias.Index + alias.Length);
                sql = Regex.Replace(sql, Regex.Escape(alias.Groups[1].Value) + @"\.\[\w+\]", column => subquery);
            }

            // E.g. DATEADD(day, 1, x) becomes DATEADD('day', 1, x), since the registered SQLite
            // functions take the unit as text.
            return DateFunction.Replace(sql, "$1('$2',");
        }

        /// <summary>
        /// The position of the parenthesis that closes the SELECT starting before index, or the end
        /// of the text; quoted text and bracketed names are skipped.
        /// </summary>
        private static int EndOfSelect(string sql, int index)
        {
            int depth = 0;
            for (int i = index; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'' || c == '[' || c == '"')
                {
                    i = sql.IndexOf(c == '[' ? ']' : c, i + 1);
                    if (i < 0)
                    {
                        return sql.Length;
                    }
                }
                else if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && depth-- == 0)
                {
                    return i;
                }
            }

            return sql.Length;
        }
    }

    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader _inner;

        internal SqlCeDataReader(SqliteDataReader inner)
        {
            _inner = inner;
        }

        public override int Depth { get { return _inner.Depth; } }
        public override int FieldCount { get { return _inner.FieldCount; } }
        public override bool HasRows { get { return _inner.HasRows; } }
        public override bool IsClosed { get { return _inner.IsClosed; } }
        public override int RecordsAffected { get { return _inner.RecordsAffected; } }
        public override object this[int ordinal] { get { return _inner[ordinal]; } }
        public override object this[string name] { get { return _inner[name]; } }

        public override void Close() { _inner.Close(); }
        public override bool NextResult() { return _inner.NextResult(); }
        public override bool Read() { return _inner.Read(); }
        public override DataTable GetSchemaTable() { return _inner.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return _inner.GetEnumerator(); }
        public override string GetName(int ordinal) { return _inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return _inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return _inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return _inner.GetFieldType(ordinal); }
        public override bool IsDBNull(int ordinal) { return _inner.IsDBNull(ordinal); }
        public override object GetValue(int ordinal) { return _inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return _inner.GetValues(values); }
        public override bool GetBoolean(int ordinal) { return _inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _inner.GetByte(ordinal); }
        public override char GetChar(int ordinal) { return _inner.GetChar(ordinal); }
        public override DateTime GetDateTime(int ordinal) { return _inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _inner.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return _inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return _inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return _inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _inner.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return _inner.GetString(ordinal); }

        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        }

        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        }
    }

    /// <summary>
    /// DATEADD('unit', n, date): the date moved by n units.
    /// </summary>
    [SqliteFunction(Name = "DATEADD", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal sealed class DateAddFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] == null || args[1] is DBNull || args[2] == null || args[2] is DBNull)
            {
                return null;
            }

            DateTime date = ToDateTime(args[2]);
            int n = Convert.ToInt32(args[1], CultureInfo.InvariantCulture);
            switch (args[0].ToString().ToUpperInvariant())
            {
                case "YEAR": return date.AddYears(n);
                case "MONTH": return date.AddMonths(n);
                case "DAY": return date.AddDays(n);
                case "HOUR": return date.AddHours(n);
                case "MINUTE": return date.AddMinutes(n);
                case "SECOND": return date.AddSeconds(n);
                case "MILLISECOND": return date.AddMilliseconds(n);
                // Other units throw NotSupportedException here, while SQL Server Compact also
                // takes units such as quarter and week.
                default: throw new NotSupportedException("DATEADD " + args[0]);
            }
        }

        /// <summary>
        /// The date at SQL Server Compact's precision: ticks below a millisecond are dropped.
        /// </summary>
        internal static DateTime ToDateTime(object value)
        {
            DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
            return date.AddTicks(-(date.Ticks % TimeSpan.TicksPerMillisecond));
        }
    }

    /// <summary>
    /// DATEPART('unit', date): that part of the date.
    /// </summary>
    [SqliteFunction(Name = "DATEPART", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal sealed class DatePartFunction : SqliteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args[1] == null || args[1] is DBNull)
            {
                return null;
            }

            DateTime date = DateAddFunction.ToDateTime(args[1]);
            switch (args[0].ToString().ToUpperInvariant())
            {
                case "YEAR": return date.Year;
                case "MONTH": return date.Month;
                case "DAY": return date.Day;
                case "DAYOFYEAR": return date.DayOfYear;
                case "WEEKDAY": return (int)date.DayOfWeek + 1;
                case "HOUR": return date.Hour;
                case "MINUTE": return date.Minute;
                case "SECOND": return date.Second;
                case "MILLISECOND": return date.Millisecond;
                default: throw new NotSupportedException("DATEPART " + args[0]);
            }
        }
    }
}
