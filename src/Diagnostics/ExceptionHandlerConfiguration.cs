using System.Collections.Generic;
using System.Xml.Serialization;

namespace TorviVia.Diagnostics
{
    /// <summary>
    /// The torviVia/exceptionHandlerConfiguration section, read through
    /// ConfigurationSectionHandler&lt;ExceptionHandlerConfiguration&gt;.
    /// </summary>
    [XmlRoot("exceptionHandlerConfiguration")]
    public class ExceptionHandlerConfiguration
    {
        [XmlAttribute("enabled")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Null when the mailer element is absent.
        /// </summary>
        [XmlElement("mailer")]
        public ExceptionHandlerMailerElement Mailer { get; set; }

        /// <summary>
        /// Null when the sql element is absent.
        /// </summary>
        [XmlElement("sql")]
        public ExceptionHandlerSqlElement Sql { get; set; }
    }

    public class ExceptionHandlerMailerElement
    {
        [XmlAttribute("from")]
        public string From { get; set; }

        [XmlAttribute("to")]
        public string To { get; set; }

        [XmlAttribute("subject")]
        public string Subject { get; set; }

        [XmlElement("exclude")]
        public List<ExceptionHandlerExclude> Excludes { get; set; }
    }

    public class ExceptionHandlerSqlElement
    {
        [XmlAttribute("connectionName")]
        public string ConnectionName { get; set; }

        [XmlElement("exclude")]
        public List<ExceptionHandlerExclude> Excludes { get; set; }
    }

    /// <summary>
    /// An error that a handler skips: from a source address (plain or CIDR), of a type, or with a
    /// message.
    /// </summary>
    public class ExceptionHandlerExclude
    {
        [XmlAttribute("sourceIP")]
        public string SourceIP { get; set; }

        [XmlAttribute("typeName")]
        public string TypeName { get; set; }

        [XmlAttribute("message")]
        public string Message { get; set; }

        [XmlAttribute("compareMethod")]
        public ExceptionHandlerExceptionMessageCompareMethod CompareMethod { get; set; }
    }
}
