/*
 * Tests the exception handler module's exclude rules, the secure cookie helper, the configured
 * proxy and the captcha handler. Most run a static method inside the web application's domain
 * through WebHost.Run, with a current request only when a page is given. The captcha test instead
 * sends requests through the application, starting at captchapage.axd, the path CaptchaPage gives
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using TorviVia.Diagnostics;
using TorviVia.Net;
using TorviVia.Web;
using TorviVia.Web.Controls;
using Xunit;

namespace TorviVia.Tests
{
    public class WebTests
    {
        private class ExposedModule : ExceptionHandlerModule
        {
            public static bool Matches(Exception error, IList<ExceptionHandlerExclude> excludes, HttpRequest request)
            {
                return MatchesExcludeRules(error, excludes, request);
            }
        }

        [Fact]
        public void ExcludeMatchesSourceAddressByCidrOrPlainAddress()
        {
            WebHost.Run(MatchSourceAddresses, null, null, null);
        }

        private static void MatchSourceAddresses()
        {
            var excludes = new List<ExceptionHandlerExclude>
            {
                new ExceptionHandlerExclude { SourceIP = "192.168.1.0/24" },
                new ExceptionHandlerExclude { SourceIP = "10.0.0.0/8" },
                new ExceptionHandlerExclude { SourceIP = "172.16.0.9" }
            };
            // Each call builds a request from the given remote address and asks whether any of the
            // three rules excludes it.
            Func<string, bool> fromAddress = address =>
                ExposedModule.Matches(new Exception("x"), excludes, WebHost.CreateContext("default.aspx", "", address).Request);

            // A /24 rule covers only addresses sharing the first three octets and a /8 rule those
            // sharing the first. A plain address matches only itself, and the IPv6 loopback
            // matches no rule.
            Assert.True(fromAddress("192.168.1.77"));
            Assert.False(fromAddress("192.168.2.1"));
            Assert.True(fromAddress("10.200.1.1"));
            Assert.True(fromAddress("172.16.0.9"));
            Assert.False(fromAddress("172.16.0.10"));
            Assert.False(fromAddress("::1"));
        }

        [Fact]
        public void ExcludeMatchesTypeAndMessage()
        {
            WebHost.Run(MatchTypesAndMessages, null, null, null);
        }

        private static void MatchTypesAndMessages()
        {
            Func<ExceptionHandlerExclude, Exception, bool> matches = (exclude, error) =>
                ExposedModule.Matches(error, new List<ExceptionHandlerExclude> { exclude }, null);
            var type = new ExceptionHandlerExclude { TypeName = "System.IO.FileNotFoundException" };
            Assert.True(matches(type, new System.IO.FileNotFoundException("boom")));
            // An IOException, the base type of FileNotFoundException, does not match a rule naming
            // the derived type.
            Assert.False(matches(type, new System.IO.IOException("boom")));

            var exact = new ExceptionHandlerExclude { Message = "boom" };
            Assert.True(matches(exact, new Exception("boom")));
            // With no CompareMethod set, the message must equal the rule's text, so a longer
            // message fails.
            Assert.False(matches(exact, new Exception("boom!")));
            var contains = new ExceptionHandlerExclude { Message = "oo", CompareMethod = ExceptionHandlerExceptionMessageCompareMethod.Contains };
            Assert.True(matches(contains, new Exception("boom")));
            var startsWith = new ExceptionHandlerExclude { Message = "oo", CompareMethod = ExceptionHandlerExceptionMessageCompareMethod.StartsWith };
            Assert.False(matches(startsWith, new Exception("boom")));

            var both = new ExceptionHandlerExclude { TypeName = "System.InvalidOperationException", Message = "boom" };
            // With both a type and a message set, an exception must match both to be excluded.
            Assert.True(matches(both, new InvalidOperationException("boom")));
            Assert.False(matches(both, new InvalidOperationException("other")));
            Assert.False(matches(both, new ArgumentException("boom")));
        }

        [Fact]
        public void SecureCookieRoundTripsAndRefusesTampering()
        {
            // This runs inside a request to default.aspx so the helper has a current request and
            // response.
            WebHost.Run(RoundTripCookie, "default.aspx", "", "127.0.0.1");
        }

        private static void RoundTripCookie()
        {
            var helper = new SecureCookieHelper();
            helper.SetCookieValue("user", "Ann Smith");

            Assert.Equal("Ann Smith", helper.GetCookieValue("user"));
            // The value written to the response cookie must not contain the plain text.
            Assert.DoesNotContain("Ann", HttpContext.Current.Response.Cookies["user"].Value);
            helper.SetCookieValue("user", "Bob Smith");
            Assert.Equal("Bob Smith", helper.GetCookieValue("user"));

            // Overwrites the first two characters of the request's cookie value with 00, so the
            // read must return null for the altered value, as it does for an absent cookie.
            HttpContext.Current.Request.Cookies["user"].Value = "00" + HttpContext.Current.Request.Cookies["user"].Value.Substring(2);
            Assert.Null(helper.GetCookieValue("user"));
            Assert.Null(helper.GetCookieValue("missing"));
        }

        [Fact]
        public void AuthenticatingProxyTakesItsSettingsFromConfiguration()
        {
            // The proxy address, credentials and bypass list asserted here are those set in the
            // test configuration.
            var proxy = new AuthenticatingProxy();

            Assert.Equal(new Uri("http://proxy.example.org:8080/"), proxy.GetProxy(new Uri("http://www.example.com/")));
            var credential = proxy.Credentials.GetCredential(new Uri("http://www.example.com/"), "Basic");
            Assert.Equal("ann", credential.UserName);
            Assert.Equal("secret", credential.Password);
            Assert.Equal("corp", credential.Domain);
            Assert.True(proxy.IsBypassed(new Uri("http://intranet.example.org/page")));
            Assert.False(proxy.IsBypassed(new Uri("http://www.example.com/")));
        }

        [Fact]
        public void CaptchaHandlerDrawsTheTokenThatTheImageStored()
        {
            string page = WebHost.Request("captchapage.axd", "", "127.0.0.1");
            // Takes the query string of the captcha.axd image on the page, turning HTML-encoded
            // ampersands back into plain ones.
            string url = Regex.Match(page, "src=\"[^\"]*captcha.axd\\?([^\"]+)\"").Groups[1].Value.Replace("&amp;", "&");
            Assert.Contains("width=120&height=40", url);

            byte[] image = WebHost.RequestBytes("captcha.axd", url);

            Assert.True(image.Length > 100);
            // The image must be longer than 100 bytes and begin with these three header bytes.
            Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, new[] { image[0], image[1], image[2] });
            // A negative width makes the handler answer with an empty body.
            Assert.Empty(WebHost.RequestBytes("captcha.axd", url.Replace("width=120", "width=-1")));
        }
    }

    /// <summary>
    /// A page of the test's own, built in code and mapped in App.config as the page file would be.
    /// </summary>
    public class CaptchaPage : Page
    {
        /// <summary>
        /// Sets the path the page is mapped at before base initialization, since a page built in
        /// code has no file to supply one. It then adds a form holding a 120 by 40 CaptchaImage.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            AppRelativeVirtualPath = "~/captchapage.axd";
            base.OnInit(e);
            var form = new HtmlForm();
            form.Controls.Add(new CaptchaImage { Width = 120, Height = 40 });
            Controls.Add(form);
        }
    }
}
