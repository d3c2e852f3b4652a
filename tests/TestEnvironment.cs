/*
 * Turns off parallel test runs for the whole assembly. It also rebuilds the exceptions database on
 * demand: it deletes the file named as Data Source in the connection string, then runs the
 * Diagnostics SQL script over a SQL Server Compact 3.5 connection.
 */
using System.Configuration;
using System.Data.Common;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviVia.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// Creates a fresh database of the exceptions connection from ExceptionHandlerSql.sql.
        /// </summary>
        public static void CreateExceptionsDatabase()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConfigurationManager.ConnectionStrings["exceptions"].ConnectionString };
            // File.Delete does nothing when the file is absent, so a first run and later runs
            // start the same way.
            File.Delete((string)builder["Data Source"]);

            using (var connection = DbProviderFactories.GetFactory("System.Data.SqlServerCe.3.5").CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText("Diagnostics/ExceptionHandlerSql.sql");
                command.ExecuteNonQuery();
            }
        }
    }
}
