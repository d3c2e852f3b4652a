/*
 * Cookie helper that stores values encoded by MachineKeyCryptography and decodes them on read,
 * using the current HttpContext for both.
 */
using System.Web;
using System.Web.Security;
using TorviVia.Security;

namespace TorviVia.Web {
    public class SecureCookieHelper : ICookieHelper {
        public void SetCookieValue(string name, string value) {
            HttpCookie cookie = new HttpCookie(name);
            cookie.Value = MachineKeyCryptography.Encode(value, CookieProtection.All);

            HttpContext.Current.Response.Cookies.Add(cookie);
            // Setting the cookie on the request as well lets GetCookieValue in the same request
            // read the new value.
            HttpContext.Current.Request.Cookies.Set(cookie);
        }

        public string GetCookieValue(string name) {
            HttpCookie cookie = HttpContext.Current.Request.Cookies[name];

            if (cookie != null) {
                string value = MachineKeyCryptography.Decode(cookie.Value, CookieProtection.All);
                return value;
            }

            return null;
        }
    }
}
