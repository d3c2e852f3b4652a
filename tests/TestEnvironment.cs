using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Web;
using System.Web.Hosting;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorviVia.Tests
{
    /// <summary>
    /// Requests and the fresh exceptions.sdf database that the tests run against.
    /// </summary>
    internal static class TestEnvironment
    {
        public static HttpContext BeginRequest(string page, string query, string remoteAddress)
        {
            var context = new HttpContext(new WorkerRequest(page, query, remoteAddress, new StringWriter()));
            HttpContext.Current = context;
            return context;
        }

        /// <summary>
        /// Creates the database of the exceptions connection from ExceptionHandlerSql.sql.
        /// </summary>
        public static void CreateExceptionsDatabase()
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConfigurationManager.ConnectionStrings["exceptions"].ConnectionString };
            File.Delete((string)builder["Data Source"]);

            using (var connection = DbProviderFactories.GetFactory("System.Data.SqlServerCe.3.5").CreateConnection())
            {
                connection.ConnectionString = builder.ConnectionString;
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = File.ReadAllText("ExceptionHandlerSql.sql");
                command.ExecuteNonQuery();
            }
        }

        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string _remoteAddress;

            public WorkerRequest(string page, string query, string remoteAddress, TextWriter output)
                : base("/", Directory.GetCurrentDirectory(), page, query, output)
            {
                _remoteAddress = remoteAddress;
            }

            public override string GetRemoteAddress()
            {
                return _remoteAddress;
            }
        }
    }
}
