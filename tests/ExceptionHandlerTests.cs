/*
 * End-to-end tests of exception reporting. Errors raised in a hosted request, or passed to
 * ExceptionHandlerModule.LogError, are expected both as rows in the exceptions database and as
 * mail files in MailFolder. The constructor resets both before each test, so StoredEntries and
 * Mails see only that test's output. The viewer test stores rows directly and reads them through
 * the exceptions.axd page, with paging and a details view. FailingHandler supplies the error, with
 * its inner cause, that the fail.axd request is expected to report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using TorviVia.Data;
using TorviVia.Diagnostics;
using Xunit;

namespace TorviVia.Tests
{
    public class ExceptionHandlerTests
    {
        /// <summary>
        /// Mail is expected as files here; the folder is emptied and recreated for every test.
        /// </summary>
        private const string MailFolder = "/tmp/torvivia-tests-mail";

        public ExceptionHandlerTests()
        {
            TestEnvironment.CreateExceptionsDatabase();
            if (Directory.Exists(MailFolder))
            {
                Directory.Delete(MailFolder, true);
            }
            Directory.CreateDirectory(MailFolder);
        }

        private static ExceptionHandlerSql.LogEntry[] StoredEntries()
        {
            using (var context = new DataContextBuilder("exceptions").Build())
            {
                return context.Select<ExceptionHandlerSql.LogEntry>().ToArray();
            }
        }

        private static string[] Mails()
        {
            return Directory.GetFiles(MailFolder).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void UnhandledErrorIsStoredAndMailedWithRequestFields()
        {
            // An unhandled exception from a request carrying a query string and client address.
            // The row must record the URL, query, client IP and severity 500, and its stack text
            // must include the inner exception.
            WebHost.Request("fail.axd", "id=7", "10.1.2.3");

            var entry = Assert.Single(StoredEntries());
            Assert.Equal("order failed", entry.Message);
            Assert.Equal("http://127.0.0.1/fail.axd?id=7", entry.Url);
            Assert.Equal("id=7", entry.QueryString);
            Assert.Equal("10.1.2.3", entry.RemoteIP);
            Assert.Equal(500, entry.Severity);
            Assert.Contains("inner cause", entry.StackTrace);

            var mail = Assert.Single(Mails());
            Assert.Contains("To: ops@example.org", mail);
            Assert.Contains("Subject: Site error", mail);
            Assert.Contains("inner cause", mail);
            Assert.Contains("order failed", mail);
            Assert.Contains("10.1.2.3", mail);
        }

        [Fact]
        public void ErrorMatchingAnExcludeSkipsOnlyThatHandler()
        {
            // Each error matches an exclude of one handler only. The thread-abort error is
            // therefore only mailed, and the missing-file error only stored.
            WebHost.Run(LogExcludedErrors, "default.aspx", "", "10.1.2.3");

            Assert.Equal(new[] { "gone" }, StoredEntries().Select(p => p.Message).ToArray());
            Assert.Contains("Thread was being aborted", Assert.Single(Mails()));
        }

        private static void LogExcludedErrors()
        {
            ExceptionHandlerModule.LogError(new HttpException("Thread was being aborted."));
            ExceptionHandlerModule.LogError(new FileNotFoundException("gone"));
        }

        [Fact]
        public void ErrorOutsideRequestIsStillReported()
        {
            // Null path, query and address run the logging without a request. Url stays null, but
            // the error is still stored and mailed.
            WebHost.Run(LogErrorWithoutRequest, null, null, null);

            Assert.Null(Assert.Single(StoredEntries()).Url);
            Assert.Contains("no request", Assert.Single(Mails()));
        }

        private static void LogErrorWithoutRequest()
        {
            ExceptionHandlerModule.LogError(new Exception("no request"));
        }

        [Fact]
        public void AddedHandlerIsKeptWhenInitRebuildsTheList()
        {
            // The single stored row shows that the built-in handlers still ran alongside the added
            // one.
            WebHost.Run(AddHandlerThenInit, "default.aspx", "", "10.1.2.3");

            Assert.Single(StoredEntries());
        }

        private class RecordingHandler : IExceptionHandler
        {
            public readonly List<Exception> Errors = new List<Exception>();

            public void HandleException(Exception ee, HttpRequest request)
            {
                Errors.Add(ee);
            }

            /// <summary>
            /// This handler declares no exclusions.
            /// </summary>
            public IList<ExceptionHandlerExclude> Excludes
            {
                get { return null; }
            }
        }

        private static void AddHandlerThenInit()
        {
            var handler = new RecordingHandler();
            ExceptionHandlerModule.AddExceptionHandler(handler);
            new ExceptionHandlerModule().Init(new HttpApplication());
            // Init runs twice; the handler added before must survive both runs and receive the
            // error exactly once.
            new ExceptionHandlerModule().Init(new HttpApplication());

            ExceptionHandlerModule.LogError(new Exception("kept"));

            Assert.Single(handler.Errors);
        }

        private static void Store(string message, DateTime date)
        {
            using (var context = new DataContextBuilder("exceptions").EnableObjectTracking().Build())
            {
                context.InsertOnSubmit(new ExceptionHandlerSql.LogEntry { ID = Guid.NewGuid(), Date = date, Message = message, Url = "http://localhost/" + message, Severity = 500, StackTrace = "at " + message });
                context.SubmitChanges();
            }
        }

        [Fact]
        public void ViewerListsPagesCountsAndShowsDetails()
        {
            // Noon today plus some ticks. middle is only three ticks before newest, so their order
            // depends on full tick precision.
            var today = DateTime.Today.AddHours(12).AddTicks(1234);
            Store("oldest", today.AddDays(-2));
            Store("middle", today.AddTicks(-3));
            Store("newest", today);

            // Newest first, two rows per page. The summary puts two of the three errors in one
            // group and one in another, shown as 67% and 33% (2/3 and 1/3, rounded).
            var page = WebHost.Request("exceptions.axd", "rows=2&startat=0", "127.0.0.1");
            Assert.True(page.IndexOf("newest") < page.IndexOf("middle"));
            Assert.DoesNotContain("oldest", page);
            Assert.Contains("<td nowrap=\"true\">2</td>", page);
            Assert.Contains("67%", page);
            Assert.Contains("33%", page);
            Assert.Contains("<span class=\"small\">TorviVia 1.0.0.0</span>", page);

            // startat=2 skips the first two rows, leaving only oldest.
            page = WebHost.Request("exceptions.axd", "rows=2&startat=2", "127.0.0.1");
            Assert.Contains("oldest", page);
            Assert.DoesNotContain("newest", page);

            var id = StoredEntries().Single(p => p.Message == "middle").ID;
            // details shows one entry, found by its Guid.
            page = WebHost.Request("exceptions.axd", "details=" + id, "127.0.0.1");
            Assert.Contains(id.ToString(), page);
            Assert.Contains("http://localhost/middle", page);
        }
    }

    public class FailingHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Always throws, wrapping an inner exception so the report of inner causes can be
            // checked.
            throw new InvalidOperationException("order failed", new ArgumentException("inner cause"));
        }
    }
}
