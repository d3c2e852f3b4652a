/*
 * Reads one SMTP message definition from a configuration element, with each read-only property
 * returning the attribute of the same name. When from or to is omitted, it returns literal
 * placeholder text, and asHtml falls back to false. Subject and templateFile are required, so
 * configuration loading fails if either is absent.
 */
using System.Linq;
using System.Configuration;

namespace TorviVia.Providers
{
    public class SmtpMessageConfigurationEntry : ConfigurationElement
    {
        public SmtpMessageConfigurationEntry()
        {
        }

        /// <summary>
        /// IsKey marks name as this element's key attribute.
        /// </summary>
        [ConfigurationProperty("name", IsKey = true)]
        public string Name
        {
            get { return (string)base["name"]; }
        }

        [ConfigurationProperty("from", DefaultValue="[FROM]", IsRequired = false)]
        public string From
        {
            get { return (string)base["from"]; }
        }
        
        [ConfigurationProperty("to", DefaultValue="[TO]", IsRequired = false)]
        public string To
        {
            get { return (string)base["to"]; }
        }
        
        [ConfigurationProperty("cc", IsRequired = false)]
        public string CC
        {
            get { return (string)base["cc"]; }
        }

        [ConfigurationProperty("bcc", IsRequired = false)]
        public string BCC
        {
            get { return (string)base["bcc"]; }
        }

        [ConfigurationProperty("subject", IsRequired = true)]
        public string Subject
        {
            get { return (string)base["subject"]; }
        }

        [ConfigurationProperty("templateFile", IsRequired = true)]
        public string TemplateFile
        {
            get { return (string)base["templateFile"]; }
        }

        /// <summary>
        /// An absent attribute yields the declared default of false, so the cast always receives a
        /// bool.
        /// </summary>
        [ConfigurationProperty("asHtml", IsRequired = false, DefaultValue = false)]
        public bool AsHtml
        {
            get { return (bool)base["asHtml"]; }
        }

        /// <summary>
        /// Shows the entry by its key name rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
