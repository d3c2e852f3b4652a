/*
 * Reads its own configuration section once, when the proxy is built, but rereads the defaultProxy
 * section on every bypass check, where each bypass address is used as a regular expression.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Net.Configuration;

namespace TorviVia.Net {
    /// <summary>
    /// Proxy whose address and credentials come from torviVia/authenticatingProxy, with bypass
    /// rules from system.net/defaultProxy.
    /// </summary>
    public class AuthenticatingProxy : IWebProxy {

        AuthenticatingProxyConfiguration configuration;

        public AuthenticatingProxy() {
            configuration = ConfigurationHelper.GetSection<AuthenticatingProxyConfiguration>("torviVia/authenticatingProxy");
        }

        #region IWebProxy Members

        public ICredentials Credentials {
            get {
                // A new NetworkCredential is built from the stored section values on every read.
                return new NetworkCredential(configuration.UserName, configuration.Password, configuration.Domain);
            }
            // Assigned credentials are discarded, so the getter keeps reading from configuration.
            set {
            }
        }

        public Uri GetProxy(Uri destination) {
            return new Uri(configuration.ProxyUrl);
        }

        public bool IsBypassed(Uri host) {
            DefaultProxySection section = TorviVia.ConfigurationHelper.GetSection<DefaultProxySection>("system.net/defaultProxy");
            if (section != null && section.BypassList != null) {
                foreach (BypassElement regExStr in section.BypassList) {
                    if (Regex.IsMatch(host.ToString(), regExStr.Address, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) {
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion
    }
}
