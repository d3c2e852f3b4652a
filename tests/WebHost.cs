using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace TorviVia.Tests
{
    /// <summary>
    /// An ASP.NET application at / in the folder site of the test output, set up in its own domain
    /// as the host sets it up, with the test assemblies in its bin and a copy of App.config as its
    /// web.config. Tests send it
    /// requests, or run a static method of theirs in it.
    /// </summary>
    public class WebHost : MarshalByRefObject
    {
        private static WebHost _instance;

        private static WebHost Instance
        {
            get
            {
                if (_instance == null)
                {
                    string output = AppDomain.CurrentDomain.BaseDirectory;
                    string site = Path.Combine(output, "site");
                    Directory.CreateDirectory(Path.Combine(site, "bin"));
                    foreach (string assembly in Directory.GetFiles(output, "*.dll"))
                    {
                        File.Copy(assembly, Path.Combine(site, "bin", Path.GetFileName(assembly)), true);
                    }
                    File.Copy(Path.Combine(output, "TorviVia.Tests.dll.config"), Path.Combine(site, "web.config"), true);

                    _instance = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", site);
                }
                return _instance;
            }
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Sends a request through the application and returns what it answered.
        /// </summary>
        public static string Request(string page, string query, string remoteAddress)
        {
            return Encoding.UTF8.GetString(Instance.Process(page, query, remoteAddress, null));
        }

        /// <summary>
        /// Posts the form fields, given as name=value&amp;..., to page?query.
        /// </summary>
        public static string Post(string page, string query, string form)
        {
            return Encoding.UTF8.GetString(Instance.Process(page, query, "127.0.0.1", form));
        }

        public static byte[] RequestBytes(string page, string query)
        {
            return Instance.Process(page, query, "127.0.0.1", null);
        }

        /// <summary>
        /// A request of the application's domain, for a test that runs there.
        /// </summary>
        public static HttpContext CreateContext(string page, string query, string remoteAddress)
        {
            return new HttpContext(new WorkerRequest(page, query, remoteAddress, null));
        }

        /// <summary>
        /// Runs a static method in the application's domain within a request to page?query, or
        /// outside any request when page is null.
        /// </summary>
        public static void Run(Action test, string page, string query, string remoteAddress)
        {
            string failure = Instance.RunInRequest(test, page, query, remoteAddress);
            if (failure != null)
            {
                throw new Exception(failure);
            }
        }

        private byte[] Process(string page, string query, string remoteAddress, string form)
        {
            var request = new WorkerRequest(page, query, remoteAddress, form);
            HttpRuntime.ProcessRequest(request);
            request.Done.WaitOne(TimeSpan.FromSeconds(60));
            return request.Body.ToArray();
        }

        private string RunInRequest(Action test, string page, string query, string remoteAddress)
        {
            HttpContext.Current = page == null ? null : CreateContext(page, query, remoteAddress);
            try
            {
                test();
                return null;
            }
            catch (Exception e)
            {
                return e.ToString();
            }
            finally
            {
                HttpContext.Current = null;
            }
        }

        private class WorkerRequest : SimpleWorkerRequest
        {
            private readonly string _remoteAddress;
            private readonly byte[] _form;
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public readonly MemoryStream Body = new MemoryStream();

            public WorkerRequest(string page, string query, string remoteAddress, string form)
                : base(page, query, TextWriter.Null)
            {
                _remoteAddress = remoteAddress;
                _form = form == null ? null : Encoding.UTF8.GetBytes(form);
            }

            public override string GetHttpVerbName()
            {
                return _form == null ? "GET" : "POST";
            }

            public override string GetKnownRequestHeader(int index)
            {
                if (_form != null && index == HeaderContentType)
                {
                    return "application/x-www-form-urlencoded";
                }
                if (_form != null && index == HeaderContentLength)
                {
                    return _form.Length.ToString();
                }
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return _form;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                Body.Write(data, 0, length);
            }

            public override string GetRemoteAddress()
            {
                return _remoteAddress;
            }

            public override void EndOfRequest()
            {
                Done.Set();
            }
        }
    }
}
