using System.Reflection;

namespace TorviVia.Web.Controls
{
    public static class VersionLabelText
    {
        /// <summary>
        /// The assembly's name with its AssemblyVersion or AssemblyFileVersion.
        /// </summary>
        public static string GetDisplayText(Assembly assembly, VersionInformation versionInformation)
        {
            string version = assembly.GetName().Version.ToString();

            if (versionInformation == VersionInformation.AssemblyFileVersion)
            {
                var fileVersion = (AssemblyFileVersionAttribute)System.Attribute.GetCustomAttribute(
                    assembly, typeof(AssemblyFileVersionAttribute));
                // Without an AssemblyFileVersion attribute, the text is the name with a trailing
                // space.
                version = fileVersion == null ? string.Empty : fileVersion.Version;
            }

            return assembly.GetName().Name + " " + version;
        }
    }
}
