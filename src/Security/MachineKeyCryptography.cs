/*
 * Wraps MachineKey.Encode and Decode, converting text to UTF-8 bytes and back and choosing the
 * protection from the CookieProtection given. Decode must get the same protection that Encode used
 * for the text to come back.
 */
using System;
using System.Text;
using System.Web.Security;

namespace TorviVia.Security
{
    /// <summary>
    /// Protects UTF-8 text with the application's machine key.
    /// </summary>
    public static class MachineKeyCryptography
    {
        public static string Encode(string text, CookieProtection cookieProtection)
        {
            return MachineKey.Encode(Encoding.UTF8.GetBytes(text), GetProtection(cookieProtection));
        }

        /// <summary>
        /// A value that does not decode reads as null.
        /// </summary>
        public static string Decode(string text, CookieProtection cookieProtection)
        {
            // MachineKey.Decode throws on tampered, truncated or differently protected input.
            // That, like a null result, comes back as null, so callers can't tell the causes
            // apart.
            try
            {
                byte[] bytes = MachineKey.Decode(text, GetProtection(cookieProtection));
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static MachineKeyProtection GetProtection(CookieProtection cookieProtection)
        {
            switch (cookieProtection)
            {
                case CookieProtection.Encryption:
                    return MachineKeyProtection.Encryption;
                case CookieProtection.Validation:
                    return MachineKeyProtection.Validation;
                // None maps to All as well, so CookieProtection.None still encrypts and validates.
                default:
                    return MachineKeyProtection.All;
            }
        }
    }
}
