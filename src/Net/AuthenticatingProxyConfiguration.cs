/*
 * Maps one configuration element's attributes to read-only properties through the base indexer.
 * proxyUrl is required, so a section without it fails to load with a ConfigurationErrorsException,
 * while userName, password and domain may be left out.
 */
using System.Configuration;

namespace TorviVia.Net
{
    /// <summary>
    /// The torviVia/authenticatingProxy section.
    /// </summary>
    public class AuthenticatingProxyConfiguration : ConfigurationSection
    {
        [ConfigurationProperty("proxyUrl", IsRequired = true)]
        public string ProxyUrl
        {
            get { return (string)base["proxyUrl"]; }
        }

        [ConfigurationProperty("userName")]
        public string UserName
        {
            get { return (string)base["userName"]; }
        }

        [ConfigurationProperty("password")]
        public string Password
        {
            get { return (string)base["password"]; }
        }

        [ConfigurationProperty("domain")]
        public string Domain
        {
            get { return (string)base["domain"]; }
        }
    }
}
