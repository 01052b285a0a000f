/*
 * Null-tolerant helpers for LINQ to XML and XmlDocument nodes: an attribute is added only when it
 * has text, and attribute or element text reads as null when the node is absent.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace Knock.Tools.Extensions
{
    public static class XmlExtensions
    {
        public static XElement AddAttributeIfNotNullOrEmpty(this XElement xElement, XName attribute, object value){

            // Skips null and any value whose ToString is empty; returns the same element for
            // chaining.
            if (value != null && !String.IsNullOrEmpty(value.ToString()))
            {
                xElement.Add(new XAttribute(attribute, value));
            }

            return xElement;
        }

        public static string GetValueIfNotNull(this XmlAttribute xmlAttribute)
        {
            if (xmlAttribute == null)
                return null;

            return xmlAttribute.Value;
        }

        public static string GetTrimmedTextIfNotNull(this XmlElement xmlElement)
        {
            if (xmlElement == null)
                return null;

            return xmlElement.InnerText.Trim();
        }
    }
}
