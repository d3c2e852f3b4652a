/*
 * Turns an exception, and the request when one is given, into one LogEntry and inserts it on the
 * connection named by the sql element. Each call builds its own data context. LogEntry's
 * attributes map each property to a column of the same name in the ExceptionLog table.
 */
using System;
using System.Collections.Generic;
using System.Data.Linq.Mapping;
using System.Web;
using TorviVia.Data;

namespace TorviVia.Diagnostics
{
    /// <summary>
    /// Stores one LogEntry per exception in the database of the configured connection; the table
    /// is created by ExceptionHandlerSql.sql.
    /// </summary>
    public class ExceptionHandlerSql : IExceptionHandler
    {
        private ExceptionHandlerSqlElement _configuration;

        public ExceptionHandlerSql(ExceptionHandlerSqlElement configuration)
        {
            _configuration = configuration;
        }

        public IList<ExceptionHandlerExclude> Excludes
        {
            get { return _configuration.Excludes; }
        }

        public void HandleException(Exception ee, HttpRequest request)
        {
            // Severity holds an HTTP status: an HttpException's own code (a 404 HttpException
            // gives 404), and 500 for any other exception. Date is the server's local time, not
            // UTC.
            var entry = new LogEntry
            {
                ID = Guid.NewGuid(),
                Date = DateTime.Now,
                Message = ee.Message,
                Module = ee.Source,
                Severity = ee is HttpException ? ((HttpException)ee).GetHttpCode() : 500,
                StackTrace = ee.ToString(Environment.NewLine)
            };

            // Without a request, the application, URL, query string, host and address columns stay
            // null.
            if (request != null)
            {
                entry.Application = request.ApplicationPath;
                entry.Url = request.Url.ToString();
                entry.QueryString = request.QueryString.ToString();
                entry.HostHeader = request.Url.Authority;
                entry.RemoteIP = request.UserHostAddress;
            }

            // A new context is built for each entry and disposed after SubmitChanges, also when
            // the insert throws.
            using (IDataContext dataContext = new DataContextBuilder(_configuration.ConnectionName).EnableObjectTracking().Build())
            {
                dataContext.InsertOnSubmit(entry);
                dataContext.SubmitChanges();
            }
        }

        [Table(Name = "ExceptionLog")]
        public class LogEntry
        {
            /// <summary>
            /// The key is a new Guid for each entry, so two identical exceptions still give two
            /// rows.
            /// </summary>
            [Column(IsPrimaryKey = true)]
            public Guid ID { get; set; }

            [Column]
            public DateTime Date { get; set; }

            [Column]
            public string Message { get; set; }

            [Column]
            public string Application { get; set; }

            [Column]
            public string Url { get; set; }

            [Column]
            public string QueryString { get; set; }

            [Column]
            public string HostHeader { get; set; }

            [Column]
            public string Module { get; set; }

            [Column]
            public string RemoteIP { get; set; }

            [Column]
            public int Severity { get; set; }

            [Column]
            public string StackTrace { get; set; }
        }
    }
}
