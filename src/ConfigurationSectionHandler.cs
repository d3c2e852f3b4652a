using System.Configuration;
using System.Xml;
using System.Xml.Serialization;

namespace TorviVia
{
    /// <summary>
    /// Turns a configuration section's XML into a T with XmlSerializer.
    /// </summary>
    public class ConfigurationSectionHandler<T> : IConfigurationSectionHandler where T : class
    {
        public object Create(object parent, object configContext, XmlNode section)
        {
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute(section.Name));
            return serializer.Deserialize(new XmlNodeReader(section));
        }

        /// <summary>
        /// Null when the section is absent.
        /// </summary>
        public static T GetConfiguration(string sectionName)
        {
            return ConfigurationHelper.GetSection<T>(sectionName);
        }
    }
}
