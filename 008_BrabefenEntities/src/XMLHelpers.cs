using System;
using System.Xml;
using System.Reflection;


namespace Brabefen.Entities
{
    /// <summary>
    /// Shared conversion helpers for entity XML; all methods are static.
    /// </summary>
    internal class XMLHelpers
    {
        #region Methods
        public static XmlElement CreateElement(XmlDocument XmlDoc, string elementName)
        {
            return XmlDoc.CreateElement(elementName);
        }

        public static XmlElement CreateElement(XmlDocument XmlDoc, string elementName, string XmlNamespace)
        {
            XmlElement element = null;

            // An empty namespace creates an element with no namespace instead of one in the empty
            // namespace.
            if (String.IsNullOrEmpty(XmlNamespace))
            {
                element = XmlDoc.CreateElement(elementName);
            }
            else
            {
                element = XmlDoc.CreateElement(elementName, XmlNamespace);
            }

            return element;
        }

        /// <summary>
        /// Returns whether an element with the specified name exists on the specified parent element.
        /// </summary>
        /// <param name="Element">The parent element the child element is being looked for in.</param>
        /// <param name="ElementName">The name the child element should have.</param>
        public static bool ElementExists(XmlElement Element, string ElementName)
        {
            return ElementExists(Element, ElementName, String.Empty);
        }

        /// <summary>
        /// Returns whether an element with the specified name exists on the specified parent element.
        /// </summary>
        /// <param name="Element">The parent element the child element is being looked for in.</param>
        /// <param name="ElementName">The name the child element should have.</param>
        /// <param name="XmlNamespacePrefix">The namespace prefix child's element name should have.</param>
        public static bool ElementExists(XmlElement Element, string ElementName, string XmlNamespacePrefix)
        {
            string elementName = null;

            if (String.IsNullOrEmpty(XmlNamespacePrefix))
            {
                elementName = ElementName;
            }
            else
            {
                elementName = String.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }

            // The indexer matches qualified names, so the prefix must equal the one in the
            // document, not just the namespace.
            return Element[elementName] != null;
        }

        /// <summary>
        /// Returns the child element with the passed name from a parent element.
        /// </summary>
        /// <param name="ParentElement">The parent element the child element exists on.</param>
        /// <param name="ElementName">The name of the child element.</param>
        /// <returns>The child element with the specified name</returns>
        public static XmlElement GetElement(XmlElement ParentElement, string ElementName)
        {
            return GetElement(ParentElement, ElementName, String.Empty);
        }

        /// <summary>
        /// Returns the child element with the passed name from a parent element.
        /// </summary>
        /// <param name="ParentElement">The parent element the child element exists on.</param>
        /// <param name="ElementName">The name of the child element.</param>
        /// <param name="XmlNamespacePrefix">The namespace prefix the child element should have.</param>
        /// <returns>The child element with the specified name</returns>
        public static XmlElement GetElement(XmlElement ParentElement, string ElementName, string XmlNamespacePrefix)
        {
            string elementName = getElementName(ElementName, XmlNamespacePrefix);
            // Returns null when no child has that name; the cast fails if the matched node is not
            // an element.
            return ParentElement[elementName];
        }

        public static string getElementName(string ElementName, string XmlNamespacePrefix)
        {
            string elementName = null;

            if (String.IsNullOrEmpty(XmlNamespacePrefix))
            {
                elementName = ElementName;
            }
            else
            {
                elementName = String.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }
            return elementName;
        }

        public static void SetAttribute<T>(XmlDocument XmlDoc, XmlElement Element, string AttributeName, object AttributeValue, bool SetIfNullOrDefault)
        {
            // Values that are null or equal to default(T) are skipped unless SetIfNullOrDefault is
            // true; e.g. Guid.Empty, false and DateTime.MinValue are not written. With a null
            // value and the flag set, an empty attribute is written.
            if (((AttributeValue != null && !AttributeValue.Equals(default(T))) || SetIfNullOrDefault))
            {
                XmlAttribute xmlAttribute = Element.Attributes.Append(XmlDoc.CreateAttribute(AttributeName));

                if (AttributeValue is Boolean)
                {
                    xmlAttribute.Value = XmlConvert.ToString((Boolean)AttributeValue);
                }
                else if (AttributeValue is DateTime)
                {
                    // Unspecified mode writes the date without a time zone offset, so the kind is
                    // lost on reading.
                    xmlAttribute.Value = XmlConvert.ToString((DateTime)AttributeValue, XmlDateTimeSerializationMode.Unspecified);
                }
                else if (typeof(T).IsEnum && AttributeValue != null)
                {
                    // The unboxing cast needs a value whose runtime type is int or an enum backed
                    // by int; a boxed enum of another underlying type throws.
                    xmlAttribute.Value = ((int)AttributeValue).ToString();
                }
                else
                {
                    xmlAttribute.Value = AttributeValue == null ? String.Empty : AttributeValue.ToString();
                }
            }
        }

        public static T GetAttributeEnumValue<T>(XmlNode ParentNode, string AttributeName, int MaxFlag, bool ThrowError)
        {
            XmlAttribute attr = ParentNode.Attributes[AttributeName];

            if (attr == null)
            {
                if (ThrowError)
                {
                    throw new ArgumentException(String.Format("Attribute '{0}' missing.", AttributeName), "AttributeName");
                }
                return default(T);
            }

            int val = int.MaxValue;
            // On parse failure TryParse sets val to 0, so names such as "Full" pass the range
            // check; only numbers above MaxFlag are rejected.
            int.TryParse(attr.Value, out val);
            if (val > MaxFlag)
                throw new ArgumentOutOfRangeException();
            // Enum.Parse accepts both names and numbers, and throws on anything else.
            return (T)Enum.Parse(typeof(T), attr.Value);
        }

        public static T GetAttributeValue<T>(XmlNode ParentNode, string AttributeName, bool ThrowError)
        {
            T attrValue = default(T);

            XmlAttribute attr = ParentNode.Attributes[AttributeName];

            if (attr == null)
            {
                if (ThrowError)
                {
                    throw new ArgumentException(String.Format("Attribute '{0}' missing.", AttributeName), "AttributeName");
                }
            }
            else if (typeof(T) == typeof(String))
            {
                attrValue = (T)(Object)attr.Value;
            }
            else if (typeof(T) == typeof(Guid))
            {
                // Guid is built through its string constructor, which throws on badly formatted
                // text.
                ConstructorInfo cInfo = typeof(T).GetConstructor(new Type[] { typeof(String) });

                if (cInfo != null)
                {
                    attrValue = (T)cInfo.Invoke(new object[] { attr.Value });
                }
            }
            else if (typeof(T).IsEnum)
            {
                attrValue = (T)Enum.Parse(typeof(T), attr.Value);
            }
            else
            {
                // Other types use a public static Parse(string); types without one silently yield
                // default(T). Parse errors come out wrapped in TargetInvocationException.
                MethodInfo parse = typeof(T).GetMethod("Parse", new Type[] { typeof(String) });

                if (parse != null)
                {
                    attrValue = (T)parse.Invoke(null, new object[] { attr.Value });
                }
            }

            return attrValue;
        }

        /// <summary>
        /// Returns the generic value of an element.
        /// </summary>
        /// <typeparam name="T">Type to convert data to.</typeparam>
        /// <param name="ParentNode">The parent of the element being interrogated.</param>
        /// <param name="ElementName">The name of the element being interrogated.</param>
        public static T GetElementValue<T>(XmlNode ParentNode, string ElementName, bool ThrowError)
        {
            return GetElementValue<T>(ParentNode, String.Empty, ElementName, ThrowError);
        }

        /// <summary>
        /// Returns the generic value of an element.
        /// </summary>
        /// <typeparam name="T">Type to convert data to.</typeparam>
        /// <param name="ParentNode">The parent of the element being interrogated.</param>
        /// <param name="ElementName">The name of the element being interrogated.</param>
        public static T GetElementValue<T>(XmlNode ParentNode, string XmlNamespacePrefix, string ElementName, bool throwError)
        {
            T nodeValue = default(T);
            XmlElement element = null;
            string elementName = null;

            if (String.IsNullOrEmpty(XmlNamespacePrefix))
            {
                elementName = ElementName;
            }
            else
            {
                elementName = String.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }

            // Missing elements and conversion errors alike are swallowed when throwError is false,
            // and default(T) is returned.
            try
            {
                element = ParentNode[elementName];

                if (element == null)
                {
                    if (throwError)
                    {
                        throw new ArgumentException(string.Format("Element '{0}' missing.", elementName), "ElementName");
                    }
                }
                else if (typeof(T) == typeof(String))
                {
                    nodeValue = (T)(Object)element.InnerText;
                }
                else if (typeof(T) == typeof(Guid))
                {
                    ConstructorInfo cInfo = typeof(T).GetConstructor(new Type[] { typeof(String) });

                    if (cInfo != null)
                    {
                        nodeValue = (T)cInfo.Invoke(new object[] { element.InnerText.ToString() });
                    }
                }
                else if (typeof(T).IsEnum)
                {

                    nodeValue = (T)Enum.Parse(typeof(T), element.InnerText);
                }
                else
                {
                    MethodInfo parse = typeof(T).GetMethod("Parse", new Type[] { typeof(String) });

                    if (parse != null)
                    {
                        nodeValue = (T)parse.Invoke(null, new object[] { element.InnerText });
                    }
                }
            }
            catch
            {

                if (throwError)
                {
                    throw;
                }
            }

            return nodeValue;
        }

        #endregion

    }
}
