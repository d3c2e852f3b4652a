/*
 * Shape that XmlSerializer reads from transformation.xml: a TransformationConfiguration root
 * holding a Parameters element of Parameter elements with Key and Value attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TorviVia.MsBuild
{
    public class TransformationConfiguration
    {
        [XmlArrayItem(ElementName = "Parameter")]
        public List<ParameterEntry> Parameters { get; set; }
        public class ParameterEntry
        {
            [XmlAttribute]
            public string Key { get; set; }
            [XmlAttribute]
            public string Value { get; set; }
        }
    }
}
