/*
 * Extension methods read either an element found by XPath from a node or a named attribute, and
 * turn its text into T. They return the caller's default when the target is missing or the
 * conversion throws. Every path ends in the private string Convert, which picks a strategy by
 * type: strings pass unchanged, "1"/"0" become bool, enums parse by name, and everything else goes
 * through the TypeDescriptor converter in the current culture. GetDefaultNamespaceManager supplies
 * the manager that the namespaced overload needs when the document's root is in a namespace.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace cyviRix.Framework.Xml
{
    /// <summary>
    /// Typed reads of elements and attributes found by XPath, with a default for what is missing
    /// or does not convert.
    /// </summary>
    public static class XUtil
    {
        /// <summary>
        /// Only the first element the XPath matches is read. No match yields defaultValue.
        /// </summary>
        public static T GetElementValue<T>(this XNode node, string xpath, T defaultValue = default(T))
        {
            return Convert(node.XPathSelectElement(xpath), defaultValue);
        }

        /// <summary>
        /// This overload is for XPath with prefixes, for example "p:Status" with a manager from
        /// GetDefaultNamespaceManager(document, "p"). A prefix the manager does not know makes the
        /// XPath call throw here; the fallback to the default covers only conversion.
        /// </summary>
        public static T GetElementValue<T>(this XNode node, string xpath, XmlNamespaceManager namespaceManager, T defaultValue)
        {
            return Convert(node.XPathSelectElement(xpath, namespaceManager), defaultValue);
        }

        /// <summary>
        /// A null element or an absent attribute returns defaultValue without any conversion
        /// attempt. A present attribute goes through the same string conversion as element text.
        /// </summary>
        public static T GetAttributeValue<T>(this XElement element, string attributeName, T defaultValue)
        {
            XAttribute attribute = element == null ? null : element.Attribute(attributeName);
            return attribute == null ? defaultValue : Convert(attribute.Value, defaultValue);
        }

        /// <summary>
        /// A namespace manager in which the prefix stands for the namespace of the root element.
        /// </summary>
        public static XmlNamespaceManager GetDefaultNamespaceManager(this XDocument document, string prefix)
        {
            // Each call builds a new NameTable and manager, so managers never share state. The
            // document must have a root element, because its namespace is read directly.
            XmlNamespaceManager manager = new XmlNamespaceManager(new NameTable());
            manager.AddNamespace(prefix, document.Root.Name.NamespaceName);
            return manager;
        }

        /// <summary>
        /// Element.Value joins the text of all descendant nodes, so an element with child elements
        /// is converted from their combined text.
        /// </summary>
        private static T Convert<T>(XElement element, T defaultValue)
        {
            return element == null ? defaultValue : Convert(element.Value, defaultValue);
        }

        private static T Convert<T>(string value, T defaultValue)
        {
            // Nullable types are unwrapped, so int? converts as int. For example, T = int? with
            // "abc" fails to parse and yields defaultValue, not a null picked here.
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            try
            {
                // Strings are returned untrimmed, while every other branch trims first.
                if (type == typeof(string))
                {
                    return (T)(object)value;
                }
                // Only "1" and "0", after trimming, are handled here; " 1 " gives true. Other
                // text, such as "true", falls through to the TypeDescriptor converter below.
                if (type == typeof(bool) && (value.Trim() == "1" || value.Trim() == "0"))
                {
                    return (T)(object)(value.Trim() == "1");
                }
                // Enum names are matched case-insensitively. An undefined name throws and so
                // yields defaultValue.
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, value.Trim(), true);
                }
                // Numbers and dates are parsed in the current culture, so the same text can
                // convert differently, or fail, on machines with other culture settings.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.CurrentCulture, value.Trim());
            }
            catch (Exception)
            {
                // Any failure, including a type with no string converter, returns defaultValue.
                // The exception is discarded.
                return defaultValue;
            }
        }
    }
}
