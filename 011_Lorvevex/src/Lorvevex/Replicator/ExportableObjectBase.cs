/*
 * Exports an object's marked public properties to XML and imports them back, using reflection.
 * ExportSettings walks the readable properties that carry ExportSettingsAttribute. Scalar values
 * become attributes on the object's element through addSetting, while nested ExportableObjectBase
 * values and ArrayLists become child elements through recursive calls. ImportSettings walks the
 * writable marked properties and, for each attribute present on the given node, calls the generic
 * retrieveSetting closed over the property's type to parse the text and set the property. The
 * other retrieve helpers parse single attributes or select child nodes, and they swallow failures
 * unless throwError is true.
 */
using System;
using System.Text;
using System.Collections;
using System.Xml;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The two cached reflection fields below are NonSerialized, so a deserialized instance
    /// rebuilds them lazily on first use.
    /// </summary>
    [Serializable]
    public class ExportableObjectBase : MarshalByRefObject
    {
        /// <summary>
        /// This namespace is used to version the replicator settings export.
        /// </summary>
        public const string VERSIONNAMESPACE = "http://www.lorvevex.com/Schemas/Replicator/3.0";

        [NonSerialized()]
        private ExportSettingsAttribute _settingsAttribute;

        /// <summary>
        /// Reads ExportSettingsAttribute from the runtime type, including inherited declarations,
        /// and caches it. A class without the attribute gets a fresh default attribute, so callers
        /// can read XMLFriendlyName without a null check.
        /// </summary>
        protected ExportSettingsAttribute settingsAttribute
        {
            get
            {
                if (this._settingsAttribute == null)
                {
                    object[] attributes = this.GetType().GetCustomAttributes(typeof(ExportSettingsAttribute), true);
                    if (attributes.Length > 0)
                    {
                        this._settingsAttribute = (ExportSettingsAttribute)attributes[0];
                    }
                    else
                    {
                        this._settingsAttribute = new ExportSettingsAttribute();
                    }
                }
                return this._settingsAttribute;
            }
        }


        [NonSerialized()]
        private MethodInfo _genericRetrieveSetting;

        /// <summary>
        /// Finds retrieveSetting by name among the non-public instance methods of the runtime type.
        /// The non-generic string overload shares that name, so IsGenericMethod tells the two
        /// apart. The open MethodInfo is cached here and closed over each property type in
        /// ImportSettings.
        /// </summary>
        private MethodInfo retrieveSettingGenericMethod
        {
            get
            {
                if (_genericRetrieveSetting == null)
                {
                    MemberInfo[] mis = this.GetType().GetMember("retrieveSetting", MemberTypes.Method, BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (MethodInfo info in mis)
                    {
                        if (info.IsGenericMethod)
                        {
                            this._genericRetrieveSetting = info;
                            break;
                        }
                    }
                }
                return _genericRetrieveSetting;
            }
        }

        /// <summary>
        /// Builds one element named after the property, in VERSIONNAMESPACE, with one child per
        /// list item. ExportableObjectBase items export themselves, and any other item becomes an
        /// Entry element whose Value attribute holds its ToString text. A null list returns null,
        /// so the caller appends nothing.
        /// </summary>
        public virtual XmlElement ExportSettings(XmlDocument XmlDocument, PropertyInfo Property, ArrayList ArrayList, Hashtable ExportSettings)
        {
            XmlElement arrayElement = null;

            // Any exception is swallowed and the element built so far is returned, so a failure
            // partway through the list yields a partial list rather than an error.
            try
            {
                if (ArrayList != null)
                {
                    arrayElement = XmlDocument.CreateElement(Property.Name, VERSIONNAMESPACE);
                    foreach (object contentObject in ArrayList)
                    {
                        XmlElement arrayContentElement = null;
                        if (contentObject is ExportableObjectBase)
                        {
                            arrayContentElement = ((ExportableObjectBase)contentObject).ExportSettings(XmlDocument, ExportSettings);
                        }
                        else
                        {
                            XmlElement element = XmlDocument.CreateElement("Entry", VERSIONNAMESPACE);
                            this.addSetting(XmlDocument, element, "Value", contentObject);
                            // Entry elements are appended here directly, which leaves
                            // arrayContentElement null so the check below skips them.
                            arrayElement.AppendChild(element);
                        }
                        if (arrayContentElement != null)
                        {
                            arrayElement.AppendChild(arrayContentElement);
                        }
                    }
                }
            }
            catch
            {
                // Just catching incase anything goes wrong.
            }

            return arrayElement;
        }

        // EXPORT EXPORTSETTINGSATTRIBUTES CLASSES TO XML

        public virtual XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            // The element is named by the class's XMLFriendlyName when that is set, otherwise by
            // the runtime type name. ImportSettings never reads this name.
            string elementName = this.GetType().Name;
            if (!string.IsNullOrEmpty(this.settingsAttribute.XMLFriendlyName))
            {
                elementName = this.settingsAttribute.XMLFriendlyName;
            }

            XmlElement classificationElement = XmlDocument.CreateElement(elementName, VERSIONNAMESPACE);

            foreach (PropertyInfo property in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object[] attributes = property.GetCustomAttributes(typeof(ExportSettingsAttribute), true);
                if (property.CanRead && attributes.Length > 0)
                {
                    ExportSettingsAttribute attribute = (ExportSettingsAttribute)attributes[0];

                    if (attribute.SettingsDirection == ExportSettingsAttribute.Direction.Both ||
                        attribute.SettingsDirection == ExportSettingsAttribute.Direction.Export)
                    {

                        XmlElement properyElement = null;

                        object tempValue = null;
                        tempValue = property.GetValue(this, null);

                        // For Object-typed properties, exportable values and ArrayLists become
                        // child elements, and everything else becomes an attribute on this
                        // element. A null value fails both type tests and reaches addSetting,
                        // which writes an empty attribute value.
                        if (attribute.ObjectType == ExportSettingsAttribute.ExportableObjectType.Object)
                        {
                            if (tempValue is ExportableObjectBase)
                            {
                                properyElement = ((ExportableObjectBase)tempValue).ExportSettings(XmlDocument, ExportSettings);
                            }
                            else if (tempValue is ArrayList)
                            {
                                if (tempValue != null)
                                {
                                    ArrayList arrayList = (ArrayList)tempValue;
                                    properyElement = this.ExportSettings(XmlDocument, property, arrayList, ExportSettings);
                                }
                            }
                            else
                            {
                                this.addSetting(XmlDocument, classificationElement, property, property.GetValue(this, null));
                            }

                        }
                        else
                        {
                            // For any other ObjectType only exportable values are written, so
                            // scalars and lists are left out of the export.
                            if (tempValue is ExportableObjectBase)
                            {
                                properyElement = ((ExportableObjectBase)tempValue).ExportSettings(XmlDocument, ExportSettings);
                            }
                        }
                        // A null result, such as the ArrayList overload returning null for a null
                        // list, adds nothing.
                        if (properyElement != null)
                        {
                            classificationElement.AppendChild(properyElement);
                        }
                    }

                }
            }
            return classificationElement;
        }


        // IMPORT EXPORTSETTINGSATTRIBUTES CLASSES FROM XML

        public virtual void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings) //Node = top node of the objects properties
        {
            // Only attributes on Node itself are read here. Child elements that ExportSettings
            // wrote for nested objects and lists are not visited.
            foreach (PropertyInfo property in this.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                object[] attributes = property.GetCustomAttributes(typeof(ExportSettingsAttribute), true);
                // Only writable marked properties are imported. A property whose attribute is
                // missing from the node keeps its current value. A value that fails to parse
                // becomes default(T), because the lookup below passes throwError as false.
                if (property.CanWrite && attributes.Length > 0)
                {
                    ExportSettingsAttribute tempAttribute = (ExportSettingsAttribute)attributes[0];
                    if (tempAttribute.SettingsDirection == ExportSettingsAttribute.Direction.Both ||
                        tempAttribute.SettingsDirection == ExportSettingsAttribute.Direction.Import)
                    {
                        string keyName = property.Name;
                        if (!string.IsNullOrEmpty(tempAttribute.XMLFriendlyName))
                        {
                            // Import looks properties up by the property's own XMLFriendlyName,
                            // which is also the name addSetting writes on export.
                            keyName = ((ExportSettingsAttribute)attributes[0]).XMLFriendlyName;
                        }

                        if (Node.Attributes != null && Node.Attributes[keyName] != null)
                        {
                            MethodInfo getGenericMethod = null;
                            // Closes the cached generic retrieveSetting over the property type.
                            // For an int property, for example, the attribute text "42" comes back
                            // as the int 42 and can be passed straight to SetValue.
                            getGenericMethod = this.retrieveSettingGenericMethod.MakeGenericMethod(new Type[] { property.PropertyType });

                            object temp = getGenericMethod.Invoke(this, new object[] { keyName, Node, false });
                            property.SetValue(this, temp, null);
                        }
                    }
                }
            }
        }

        // EXPORT XML SETTINGS METHODS

        protected void addSetting(XmlDocument XmlDocument, XmlElement classificationElement, MemberInfo Info, object SettingValue)
        {
            // Uses the member's XMLFriendlyName when that is set, otherwise the member name, then
            // hands off to the string overload.
            string settingName = Info.Name;
            object[] memberAttributes = Info.GetCustomAttributes(typeof(ExportSettingsAttribute), true);
            if (memberAttributes.Length > 0 && !string.IsNullOrEmpty(((ExportSettingsAttribute)memberAttributes[0]).XMLFriendlyName))
            {
                settingName = ((ExportSettingsAttribute)memberAttributes[0]).XMLFriendlyName;
            }
            this.addSetting(XmlDocument, classificationElement, settingName, SettingValue);
        }

        /// <summary>
        /// Writes the value's ToString text, or an empty value for null, as an attribute with no
        /// namespace, whereas the elements live in VERSIONNAMESPACE. Appending an attribute whose
        /// name already exists on the element replaces the existing one rather than adding a
        /// second.
        /// </summary>
        protected void addSetting(XmlDocument XmlDocument, XmlElement classificationElement, string SettingName, object SettingValue)
        {
            // The attribute takes the given SettingName. The class's XMLFriendlyName names only
            // the element.
            XmlAttribute attribute = XmlDocument.CreateAttribute(SettingName);
            if (SettingValue == null)
                attribute.Value = string.Empty;
            else
                attribute.Value = SettingValue.ToString();
            classificationElement.Attributes.Append(attribute);
        }


        // IMPORT XML SETTINGS METHODS

        protected string retrieveSetting(string SettingName, XmlNode node, bool throwError = false)
        {
            // Returns the attribute's text. When the attribute is missing and throwError is false,
            // reading attribute.Value throws inside the try and the catch returns the initial
            // value. With throwError true, the ReplicatorException is rethrown unchanged by the
            // bare throw.
            string value = "";
            XmlAttribute attribute = null;

            try
            {
                attribute = node.Attributes[SettingName];

                if (attribute == null)
                {
                    if (throwError)
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", SettingName, node.Name));
                }
                value = attribute.Value;
            }
            catch
            {
                if (throwError)
                    throw;
            }
            return value;
        }

        /// <summary>
        /// Parses the attribute text into T. Strings are returned as is, Guid goes through its
        /// string constructor, enums go through Enum.Parse (which accepts member names or numeric
        /// text), and other types go through a public Parse(string) found by reflection. A type
        /// with none of these, a failed parse or a missing attribute leaves default(T) unless
        /// throwError is true.
        /// </summary>
        protected T retrieveSetting<T>(string SettingName, XmlNode node, bool throwError = false) //2.1.08
        {
            // node is the Root node of the settings being imported.
            // set each property to the appropriate attribute
            T value = default(T);
            XmlAttribute attribute = null;

            try
            {
                attribute = node.Attributes[SettingName];

                if (attribute == null)
                {
                    if (throwError)
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", SettingName, node.Name));
                }

                if (typeof(T) == typeof(string))
                {
                    value = (T)(object)attribute.Value;
                }
                else if (typeof(T) == typeof(Guid))
                {
                    ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string) });
                    if (constructor != null)
                        value = (T)constructor.Invoke(new object[] { attribute.Value });
                }
                else if (typeof(T).IsEnum)
                {
                    value = (T)Enum.Parse(typeof(T), attribute.Value);
                }
                else
                {
                    // For numeric types, ToString on export and Parse(string) here both use the
                    // current culture, so such values round-trip only when the culture matches.
                    MethodInfo parse = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
                    if (parse != null)
                        value = (T)parse.Invoke(null, new object[] { attribute.Value });
                }
            }
            catch
            {
                if (throwError)
                    throw;
            }
            return value;
        }

        /// <summary>
        /// Uses the same parsing as retrieveSetting&lt;T&gt;, with Version also built through its
        /// string constructor, but writes the result to the property named PropertyName instead of
        /// returning it.
        /// </summary>
        protected void retrieveSettingAndSet<T>(string SettingName, string PropertyName, XmlNode node, bool throwError = false) //2.1.08
        {
            // node is the Root node of the settings being imported.
            // set each property to the appropriate attribute
            T value = default(T);
            PropertyInfo property = this.GetType().GetProperty(PropertyName);
            if (property != null)
            {
                // A writable property whose type differs from T throws ArgumentException before
                // the try, so throwError cannot suppress it. A read-only or missing property
                // passes this check.
                if (property.CanWrite && property.PropertyType != typeof(T))
                {
                    throw new ArgumentException();
                }
            }
            XmlAttribute attribute = null;

            try
            {
                attribute = node.Attributes[SettingName];

                if (attribute == null)
                {
                    if (throwError)
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", SettingName, node.Name));
                }

                if (typeof(T) == typeof(string))
                {
                    value = (T)(object)attribute.Value;
                }
                else if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Version))
                {
                    ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string) });
                    if (constructor != null)
                        value = (T)constructor.Invoke(new object[] { attribute.Value });
                }
                else if (typeof(T).IsEnum)
                {
                    value = (T)Enum.Parse(typeof(T), attribute.Value);
                }
                else
                {
                    MethodInfo parse = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
                    if (parse != null)
                        value = (T)parse.Invoke(null, new object[] { attribute.Value });
                }
                // This runs inside the try, so a missing property or a failed set is swallowed
                // unless throwError is true. When the attribute is absent and throwError is false,
                // reading attribute.Value has usually already thrown and nothing is set. The
                // exception is a T without Parse(string), which sets default(T).
                property.SetValue(this, value, null);
            }
            catch
            {
                if (throwError)
                    throw;
            }
        }

        /// <summary>
        /// Selects the first node matching the XPath in xslPath under parentNode, resolving
        /// prefixes through xmlNS when one is given. It returns null when nothing matches, or on an
        /// XPath error, unless throwError is true.
        /// </summary>
        protected XmlNode RetrieveChildNodeFromNode(XmlNamespaceManager xmlNS, string xslPath, XmlNode parentNode, bool throwError = false)
        {
            XmlNode node = null;

            try
            {
                if (xmlNS == null)
                    node = parentNode.SelectSingleNode(xslPath);
                else
                    node = parentNode.SelectSingleNode(xslPath, xmlNS);

                if (node == null)
                {
                    if (throwError)
                    {
                        // Derives a readable name for the error message: the text after the last
                        // colon, then the first quoted part if there is one. For example,
                        // "rep:Server[@name='Main']" gives "Main" and "rep:Settings" gives
                        // "Settings". A path with no colon is used whole, because LastIndexOf
                        // returns -1.
                        string name = xslPath.Substring(xslPath.LastIndexOf(':') + 1);
                        string[] splitItems = name.Split('\'');
                        if (splitItems.Length > 1)
                            name = splitItems[1];
                        else
                            name = splitItems[0];
                        throw new Brabefen.Replicator.ReplicatorException(ResourceText.GetString("ERR_IMPORT_REP_SETTINGS_REQ_CHILD_NODE_MISSING", name, parentNode.Name));
                    }
                }
            }
            catch
            {
                if (throwError)
                    throw;
            }
            return node;
        }
    }
}
