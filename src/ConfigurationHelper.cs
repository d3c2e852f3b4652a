using System;
using System.Configuration;

namespace TorviVia
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// The application's own connection string: the last entry of connectionStrings, as
        /// machine.config's inherited entries come first.
        /// </summary>
        public static string GetConnectionString()
        {
            ConnectionStringSettingsCollection settings = ConfigurationManager.ConnectionStrings;
            if (settings.Count == 0)
            {
                throw new ConfigurationErrorsException("No connection string is configured");
            }

            return settings[settings.Count - 1].ConnectionString;
        }

        public static string GetConnectionString(string name)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            if (settings == null)
            {
                throw new ConfigurationErrorsException("The connection string " + name + " is not configured");
            }

            return settings.ConnectionString;
        }

        /// <summary>
        /// The section cast to T; null when it is absent.
        /// </summary>
        public static T GetSection<T>(string sectionName) where T : class
        {
            return ConfigurationManager.GetSection(sectionName) as T;
        }
    }
}
