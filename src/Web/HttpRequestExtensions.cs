using System;
using System.ComponentModel;
using System.Web;

namespace TorviVia.Web
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// The request value converted to T; an absent or empty value gives defaultValue, or
        /// throws when it is required.
        /// </summary>
        public static T GetParameter<T>(this HttpRequest request, string name, bool required, T defaultValue)
        {
            string value = request[name];

            if (string.IsNullOrEmpty(value))
            {
                if (required)
                {
                    throw new ArgumentException("The request parameter " + name + " is required");
                }

                return defaultValue;
            }

            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
        }
    }
}
