/*
 * Static, stateless helpers for building XML elements and for reading or writing typed attribute
 * and element values. The element-creation overloads funnel into the four-argument CreateElement.
 * Lookups build a qualified name such as rep:Key and match children by that name, so they depend
 * on the prefix in the document, not on the namespace URI. Readers convert text by target type:
 * strings as is, Guid through its string constructor, enums through Enum.Parse, and other types
 * through a public static Parse(string) found by reflection.
 */
namespace Brabefen.Replicator.Entities
{
    using System;
    using System.Reflection;
    using System.Xml;

    public class XMLHelpers
    {
        #region Constants

        public const string ENTITY_ID_ATTRIBUTE = "EntityId";
        public const string ENTITY_NAME_ATTRIBUTE = "EntityName";
        /// <summary>
        /// Prefix that entity elements take in the replicator's XML namespace.
        /// </summary>
        public const string ReplicatorNamespacePrefix = "rep";
        #endregion

        public static XmlElement CreateElement(XmlDocument XmlDoc, string elementName)
        {
            return XmlDoc.CreateElement(elementName);
        }

        // Uses the namespace always, not just when a prefix is available.
        public static XmlElement CreateElement(XmlDocument XmlDoc, string elementName, string XmlNamespace)
        {
            return CreateElement(XmlDoc, string.Empty, elementName, XmlNamespace);
        }

        /// <summary>
        /// A missing namespace gives a plain element even if a prefix is passed. A namespace
        /// without a prefix gives an element in that default namespace, e.g. (empty, Key, ns)
        /// yields Key with xmlns=ns. Both together give a prefixed element, e.g. (rep, Key, ns)
        /// yields rep:Key.
        /// </summary>
        public static XmlElement CreateElement(XmlDocument XmlDoc, string XmlPrefix, string elementName, string XmlNamespace)
        {
            XmlElement returnElement = null;

            if (string.IsNullOrEmpty(XmlNamespace)){
                returnElement = XmlDoc.CreateElement(elementName);
            }
            else if ( string.IsNullOrEmpty(XmlPrefix)){
                returnElement = XmlDoc.CreateElement(elementName, XmlNamespace);
            }
            else{
                returnElement = XmlDoc.CreateElement(XmlPrefix, elementName, XmlNamespace);
            }

            return returnElement;
        }

        public static bool ElementExists(XmlElement Element, string ElementName)
        {
            // return element exists, using no namespace.
            return ElementExists(Element, ElementName, string.Empty);
        }

        // Supports namespaces.
        public static bool ElementExists(XmlElement Element, string ElementName, string XmlNamespacePrefix)
        {
            string strElementName;

            if (string.IsNullOrEmpty(XmlNamespacePrefix)){
                strElementName = ElementName;
            }
            else{
                strElementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }

            // The XmlElement indexer returns the first child element whose Name equals this
            // string, so a child written under another prefix is not found even if its namespace
            // URI matches.
            return (Element[strElementName] != null);
        }

        public static XmlElement GetElement(XmlElement ParentElement, string ElementName)
        {
            // get element, using no namespace.
            return GetElement(ParentElement, ElementName, string.Empty);
        }

        // Supports namespaces.
        public static XmlElement GetElement(XmlElement ParentElement, string ElementName, string XmlNamespacePrefix)
        {
            string strElementName = getElementName(ElementName, XmlNamespacePrefix);
            return ParentElement[strElementName];
        }

        /// <summary>
        /// Formats prefix:name, or returns the bare name when the prefix is null or empty; e.g.
        /// (Key, rep) gives rep:Key.
        /// </summary>
        public static string getElementName(string ElementName, string XmlNamespacePrefix)
        {
            string strElementName;

            if (string.IsNullOrEmpty(XmlNamespacePrefix))
            {
                strElementName = ElementName;
            }
            else
            {
                strElementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }
            return strElementName;
        }

        /// <summary>
        /// Reuses an existing attribute or appends a new one without a namespace, then sets its
        /// text. Guid, bool and DateTime go through XmlConvert, so true becomes "true" rather than
        /// "True". A null Value throws NullReferenceException at ToString, after any new empty
        /// attribute has already been appended.
        /// </summary>
        public static void SetAttribute(XmlDocument XmlDoc, XmlElement ParentElement, string Name, object Value)
        {
            XmlAttribute attribute = ParentElement.Attributes[Name];
            if (attribute == null)
            {
                attribute = XmlDoc.CreateAttribute(Name);
                ParentElement.Attributes.Append(attribute);
            }

            if (Value is Guid)
            {
                attribute.Value = XmlConvert.ToString((Guid)Value);
            }
            else if (Value is bool)
            {
                attribute.Value = XmlConvert.ToString((bool)Value);
            }
            else if (Value is DateTime)
            {
                attribute.Value = XmlConvert.ToString((DateTime)Value);
            }
            else
            {
                attribute.Value = Value.ToString();
            }
        }

        public static string GetAttributeValue(XmlNode ParentNode, string AttributeName, bool ThrowError)
        {
            return GetAttributeValue<string>(ParentNode, AttributeName, ThrowError);
        }

        public static T GetAttributeValue<T>(XmlNode ParentNode, string AttributeName, bool ThrowError)
        {
            return GetAttributeValue<T>(ParentNode, AttributeName, default(T), ThrowError);
        }

        /// <summary>
        /// ThrowError only governs a missing attribute; conversion failures propagate whatever the
        /// flag. Failures from the Guid constructor or a Parse method arrive wrapped in
        /// TargetInvocationException, because both are invoked through reflection. A type with no
        /// matching branch and no public static Parse(string) returns DefaultValue.
        /// </summary>
        public static T GetAttributeValue<T>(XmlNode ParentNode, string AttributeName, T DefaultValue, bool ThrowError)
        {
            T oValue = DefaultValue;

            XmlAttribute oAttribute = ParentNode.Attributes[AttributeName];

            if (oAttribute == null)
            {
                if (ThrowError)
                    throw new ArgumentException(string.Format("Attribute '{0}' missing.", AttributeName),
                        "AttributeName");
            }
            else if (typeof (T) == typeof (string))
            {
                oValue = (T) (object) oAttribute.Value;
            }
            else if (typeof (T) == typeof (Guid))
            {
                ConstructorInfo ctor = typeof (T).GetConstructor(new[] {typeof (string)});
                if (ctor != null)
                {
                    oValue = (T) ctor.Invoke(new object[] {oAttribute.Value});
                }
            }
            else if (typeof (T).IsEnum)
            {
                // Enum.Parse accepts member names or numeric text, so the integers that
                // SetAttribute<T> writes for enums read back, e.g. "2" gives the member with value
                // 2.
                oValue = (T) Enum.Parse(typeof (T), oAttribute.Value);
            }
            else
            {
                // For int this finds int.Parse(string), turning "42" into 42. Numeric and date
                // Parse methods use the current culture, unlike the XmlConvert calls on the
                // writing side.
                MethodInfo oParse = typeof (T).GetMethod("Parse", new[] {typeof (string)});
                if (oParse != null)
                {
                    oValue = (T) oParse.Invoke(null, new object[] {oAttribute.Value});
                }
            }

            return oValue;
        }


        public static T GetElementValue<T>(XmlNode ParentNode, string ElementName, bool ThrowError)
        {
            return GetElementValue<T>(ParentNode, string.Empty, ElementName, ThrowError);
        }


        /// <summary>
        /// Applies the same conversions as GetAttributeValue, but to the element's InnerText. Here
        /// the lookup and conversion sit in a try block, so with throwError false any failure,
        /// including bad Guid or Parse input, returns default(T). With throwError true, the catch
        /// rethrows the exception with its stack trace.
        /// </summary>
        public static T GetElementValue<T>(XmlNode ParentNode, string XmlNamespacePrefix, string ElementName,
            bool throwError)
        {
            T oValue;
            oValue = default(T);
            XmlElement oElement = null;

            // Supports namespaces and reports namespaced elements where missing (throwError flag)
            string strElementName;
            if (string.IsNullOrEmpty(XmlNamespacePrefix))
            {
                strElementName = ElementName;
            }
            else
            {
                strElementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            }

            try
            {
                oElement = ParentNode[strElementName];
                if (oElement == null)
                {
                    if (throwError)
                        throw new ArgumentException(string.Format("Element '{0}' missing.", strElementName), "ElementName");
                }
                else if (typeof (T) == typeof (string))
                {
                    oValue = (T) (object) oElement.InnerText;
                }
                else if (typeof (T) == typeof (Guid))
                {
                    ConstructorInfo ctor = typeof (T).GetConstructor(new[] {typeof (string)});
                    if (ctor != null)
                    {
                        oValue = (T) ctor.Invoke(new object[] {oElement.InnerText});
                    }
                }
                else if (typeof (T).IsEnum)
                {
                    oValue = (T) Enum.Parse(typeof (T), oElement.InnerText);
                }
                else
                {
                    MethodInfo oParse = typeof (T).GetMethod("Parse", new[] {typeof (string)});
                    if (oParse != null)
                    {
                        oValue = (T) oParse.Invoke(null, new object[] {oElement.InnerText});
                    }
                }
            }
            catch
            {
                if (throwError)
                    throw;
            }

            return oValue;
        }

        /// <summary>
        /// Appends the attribute only when AttributeValue is non-null and differs from default(T),
        /// or when SetIfNullOrDefault forces it. For T int, 0 is skipped and 5 becomes "5"; with
        /// the flag set, 0 becomes "0". Append replaces any attribute of the same name already on
        /// Element.
        /// </summary>
        public static void SetAttribute<T>(XmlDocument XmlDoc, XmlElement Element, string AttributeName,
            object AttributeValue, bool SetIfNullOrDefault)
        {
            // Equals compares the boxed value with default(T), so a value of another type, such as
            // a long 0 with T int, never counts as default and is written.
            if (((AttributeValue != null) && (AttributeValue.Equals(default(T)) == false)) || SetIfNullOrDefault)
            {
                XmlAttribute oAttribute = Element.Attributes.Append(XmlDoc.CreateAttribute(AttributeName));
                // DateTime is written to millisecond precision with no zone offset, so
                // 14:05:09.1234567 becomes 14:05:09.123. The non-generic SetAttribute uses
                // XmlConvert's default format instead.
                if (AttributeValue is bool)
                {
                    oAttribute.Value = XmlConvert.ToString((bool) AttributeValue);
                }
                else if (AttributeValue is DateTime)
                {
                    // for dates, use ISO8601 format. http://en.wikipedia.org/wiki/ISO_8601
                    oAttribute.Value = XmlConvert.ToString((DateTime) AttributeValue, "yyyy-MM-ddTHH:mm:ss.fff");
                }
                else if (typeof (T).IsEnum)
                {
                    // The enum test uses T, not the value's runtime type, and the member is
                    // written as its integer value. Convert.ToInt32 throws OverflowException when
                    // the underlying value lies outside the int range.
                    oAttribute.Value = (Convert.ToInt32(AttributeValue)).ToString();
                }
                else
                {
                    // convert value to string.
                    oAttribute.Value = AttributeValue.ToString();
                }
            }
        }
    }
}
