/*
 * Merges a transform XML tree into a source tree in place. Each transform element is matched to a
 * source element under the current parent, created if absent, and given the transform's attributes
 * with {{Key}} placeholders filled from the overrides. Its own children are then processed the
 * same way. Text in the transform replaces the matched element's text, and comments, whitespace
 * and other node kinds are skipped.
 */
using System;
using System.Xml;
using System.Collections.Generic;

namespace TorviVia.Xml
{
    public class XmlMerger
    {
        XmlNode _rootNode;
        public XmlMerger(XmlNode rootNode)
        {
            _rootNode = rootNode;
        }

        public void ApplyMerge(XmlNode transformNode, IDictionary<string, string> overrides)
        {
            this.ApplyRecursive(_rootNode, transformNode, overrides, 0);
        }

        /// <summary>
        /// Returns null when the chosen rule finds nothing, and the caller then creates a new
        /// element. A name or key attribute that matches no source element does not fall back to
        /// the next rule.
        /// </summary>
        protected XmlNode MatchNode(XmlNode sourceContainer, XmlNode targetNode)
        {
            // 1. try name
            XmlAttribute name = targetNode.Attributes["name"];
            if (name != null && !String.IsNullOrEmpty(name.Value))
                return FindByAttribute(sourceContainer, targetNode.Name, "name", name.Value);
            // 2. try configKey
            XmlAttribute key = targetNode.Attributes["key"];
            if (key != null && !String.IsNullOrEmpty(key.Value))
                return FindByAttribute(sourceContainer, targetNode.Name, "key", key.Value);
            // 3. Use name of element
            return sourceContainer.SelectSingleNode(targetNode.Name);
        }

        private static XmlNode FindByAttribute(XmlNode container, string elementName, string attributeName, string value)
        {
            foreach (XmlNode candidate in container.SelectNodes(elementName))
            {
                XmlAttribute attribute = candidate.Attributes == null ? null : candidate.Attributes[attributeName];
                if (attribute != null && attribute.Value == value)
                    return candidate;
            }
            return null;
        }

        void ApplyRecursive(XmlNode sourceNode, XmlNode transformNode, IDictionary<string, string> overrides, int level)
        {
            foreach (XmlNode childNode in transformNode.ChildNodes)
            {
                if (childNode.NodeType == XmlNodeType.Element)
                {
                    // Try to find the node with the correct id
                    var targetNode = MatchNode(sourceNode, childNode);

                    // create
                    if (targetNode == null)
                    {
                        // New elements are appended after the source node's existing children.
                        targetNode = sourceNode.OwnerDocument.CreateElement(childNode.Name);
                        sourceNode.AppendChild(targetNode);
                    }
                    // sync attributes
                    foreach (System.Xml.XmlAttribute att in childNode.Attributes)
                    {
                        // Attributes are matched by name, so existing ones are overwritten and
                        // attributes found only in the source are kept.
                        XmlAttribute newAttribute = targetNode.Attributes[att.Name];
                        if (newAttribute == null)
                        {
                            newAttribute = sourceNode.OwnerDocument.CreateAttribute(att.Name);
                            targetNode.Attributes.Append(newAttribute);
                        }
                        var value = att.Value;
                        if (overrides != null)
                        {
                            foreach (var o in overrides)
                            {
                                // Example: with overrides env=prod, the value db-{{env}}.local
                                // becomes db-prod.local; a placeholder with no matching key stays
                                // as written.
                                if (value.Contains("{{" + o.Key + "}}"))
                                {
                                    value = value.Replace("{{" + o.Key + "}}", o.Value);
                                }
                            }
                        }
                        newAttribute.Value = value;
                    }

                    // process child nodes
                    this.ApplyRecursive(targetNode, childNode, overrides, level + 1);
                }
                else if (childNode.NodeType == XmlNodeType.Text)
                {
                    // Holds when the source element has no child or exactly one. An element
                    // holding text plus a nested element throws here, since setting InnerText
                    // would replace all of its children.
                    if (!object.ReferenceEquals(sourceNode.FirstChild, sourceNode.LastChild))
                    {
                        throw new Exception("Cannot merge text with multiple child nodes or attributes");
                    }
                    sourceNode.InnerText = childNode.InnerText;
                }
            }
        }
    }
}
