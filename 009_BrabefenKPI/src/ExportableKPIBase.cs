/*
 * Turns an object's public properties into XML and back by reflection. Export walks each readable
 * public property marked with ExportSettingsAttribute whose direction allows export. Simple values
 * become attributes on one element named after the class, and exportable sub-objects and
 * ArrayLists become nested elements; TypeName and AssemblyName attributes are added last. Import
 * walks the writable marked properties and reads the attribute named after each one, or after its
 * XML friendly name. It converts the text to the property type through the generic
 * retrieveSetting, which is found once by reflection and cached. The protected helpers are also
 * used by subclasses to read single attributes and child nodes.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Reflection;
using System.Xml;

using Brabefen.KPI.Utilities;

namespace Brabefen.KPI
{
    [Serializable]
    public class ExportableKPIBase:MarshalByRefObject, IExportableKPI
    {
        #region Constants
        /// <summary>
        /// Namespace URI given to every element this class creates; attributes are created without
        /// a namespace.
        /// </summary>
        protected const String VERSIONNAMESPACE = "http://www.lorvevex.com/Schemas/Replicator/3.0";
        #endregion Constants

        #region Fields
        /// <summary>
        /// Reflection results are cached per instance and marked NonSerialized, so after
        /// deserialization they start null and are looked up again on first use.
        /// </summary>
        [NonSerialized]
        private ExportSettingsAttribute _settingsAttribute;
        [NonSerialized]
        private MethodInfo _genericRetrieveSetting;
        #endregion Fields

        #region Internal Property
        /// <summary>
        /// Class-level ExportSettingsAttribute of the runtime type, searched with inheritance; when
        /// the class has none, a default attribute is cached instead, so callers never get null.
        /// </summary>
        protected ExportSettingsAttribute settingsAttribute
        {
            get
            {
                if (this._settingsAttribute == null)
                {
                    object[] attributes = this.GetType().GetCustomAttributes(typeof(ExportSettingsAttribute), true);
                    if (attributes.Length > 0)
                        this._settingsAttribute = (ExportSettingsAttribute)attributes[0];
                    else
                        this._settingsAttribute = new ExportSettingsAttribute();
                }
                return this._settingsAttribute;
            }
        }
        #endregion Internal Property

        #region IExportableKPI Interface Methods
        /// <summary>
        /// Writes a list-valued property as one element named after the property. Exportable items
        /// become their own nested elements. Any other item becomes an Entry element whose Value
        /// attribute holds the item's ToString, so a list of 3 and "x" gives two Entry children
        /// with Value 3 and x. A null list returns null and the caller appends nothing; any
        /// exception is swallowed and whatever element was built so far is returned.
        /// </summary>
        public virtual XmlElement ExportSettings(XmlDocument XmlDocument, System.Reflection.PropertyInfo Property, ArrayList ArrayList, Hashtable ExportSettings)
        {
            XmlElement element = null;
            try
            {
                if (ArrayList != null)
                {
                    element = XmlDocument.CreateElement(Property.Name, VERSIONNAMESPACE);

                    foreach (Object value in ArrayList)
                    {
                        XmlElement valueEle = null;

                        // A nested exportable item is written with its type information so that it
                        // can be recreated on import.
                        if (value as ExportableKPIBase != null)
                        {
                            valueEle = ((ExportableKPIBase)value).ExportSettings(XmlDocument, ExportSettings);
                        }
                        else
                        {
                            XmlElement entryEle = XmlDocument.CreateElement("Entry", VERSIONNAMESPACE);
                            this.addSetting(XmlDocument, entryEle, "Value", value);
                            element.AppendChild(entryEle);
                        }

                        if (valueEle != null)
                            element.AppendChild(valueEle);
                    }
                }
            }
            catch { }

            return element;
        }

        /// <summary>
        /// Defaults to including type information, which KPISet import needs to recreate child
        /// objects.
        /// </summary>
        public virtual XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings)
        {
            return this.ExportSettings(XmlDocument, ExportSettings, true);
        }

        public virtual XmlElement ExportSettings(XmlDocument XmlDocument, Hashtable ExportSettings, bool includeAssemblyInfo)
        {
            // The element takes the class name unless the class attribute supplies an XML friendly
            // name.
            String elementName = this.GetType().Name;

            if (!String.IsNullOrEmpty(this.settingsAttribute.XMLFriendlyName))
                elementName = this.settingsAttribute.XMLFriendlyName;

            XmlElement setting = XmlDocument.CreateElement(elementName, VERSIONNAMESPACE);
            
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                //get all props with the ExportSettings.attribute
                object[] attributes = prop.GetCustomAttributes(typeof(ExportSettingsAttribute), true);

                // Properties without a getter or without the attribute are skipped, and only the
                // first attribute found is used.
                if (prop.CanRead && attributes.Length > 0)
                {
                    ExportSettingsAttribute attribute = (ExportSettingsAttribute)attributes[0];
                    if (attribute.SettingsDirection == ExportSettingsAttribute.Direction.Both || attribute.SettingsDirection == ExportSettingsAttribute.Direction.Export)
                    {
                        XmlElement element = null;
                        object o = null;

                        // The value is read once and dispatched on its runtime type, not on the
                        // declared property type.
                        o = prop.GetValue(this, null);

                        // For Object-type properties, an exportable value nests and an ArrayList
                        // nests through the list overload. Any other value, including null,
                        // becomes an attribute on this element holding its ToString, or an empty
                        // string for null.
                        if (attribute.ObjectType == ExportSettingsAttribute.ExportableObjectType.Object)
                        {
                            if (o as ExportableKPIBase != null)
                            {
                                element = ((ExportableKPIBase)o).ExportSettings(XmlDocument, ExportSettings);
                            }
                            else if (o as ArrayList != null)
                            {
                                if (o != null)
                                {
                                    ArrayList objectList = (ArrayList)o;
                                    element = this.ExportSettings(XmlDocument, prop, objectList, ExportSettings);
                                }
                            }
                            else
                            {
                                //need to use the AddSetting method because the PropertyInfo is Object, which will always get
                                //the ToString of it which may not have actually been the type of the value
                                this.addSetting(XmlDocument, setting, prop, prop.GetValue(this, null));
                            }
                        }
                        else
                        {
                            //if its just a type of ExportableKPIBase, its flagged by the user to be considered other
                            if (o as ExportableKPIBase != null)
                                element = ((ExportableKPIBase)o).ExportSettings(XmlDocument, ExportSettings);
                        }

                        //always slap on an element
                        if (element != null)
                            setting.AppendChild(element);
                    }
                }
            }

            //get the type this kpi type is
            if (includeAssemblyInfo)
            {
                // These two attributes let an importer load the assembly by name and create the
                // exact type again.
                this.addSetting(XmlDocument, setting, "TypeName", this.GetType().FullName);
                this.addSetting(XmlDocument, setting, "AssemblyName", this.GetType().Assembly.FullName);
            }

            return setting;
        }

        /// <summary>
        /// Only the XML attributes of the given node are read, so nested elements are left to
        /// overrides. A property whose attribute is missing keeps its current value, and read-only
        /// or export-only properties are never touched.
        /// </summary>
        public virtual void ImportSettings(XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
        {
            foreach (PropertyInfo prop in this.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                //get all props with the ExportSettings.attribute
                object[] attribtues = prop.GetCustomAttributes(typeof(ExportSettingsAttribute), true);
                if (prop.CanWrite && attribtues.Length > 0)
                {
                    ExportSettingsAttribute attribute = (ExportSettingsAttribute)attribtues[0];
                    if (attribute.SettingsDirection == ExportSettingsAttribute.Direction.Both || attribute.SettingsDirection == ExportSettingsAttribute.Direction.Import)
                    {
                        String elementName = prop.Name;
                        if (!String.IsNullOrEmpty(attribute.XMLFriendlyName))
                            elementName = ((ExportSettingsAttribute)attribtues[0]).XMLFriendlyName;

                        if (Node.Attributes != null && Node.Attributes[elementName] != null)
                        {
                            // retrieveSetting<T> is closed over the property's type and called
                            // with throwError false. A value whose constructor or Parse throws
                            // still surfaces as ArgumentOutOfRangeException, because that path
                            // throws regardless of the flag.
                            object o = retrieveSettingGenericMethod.MakeGenericMethod(prop.PropertyType).Invoke(this, new object[] { elementName, Node, false });

                            prop.SetValue(this, o, null);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the generic retrieveSetting overload among the non-public instance methods of the
        /// runtime type, skipping the non-generic overload that shares its name, and caches it.
        /// </summary>
        private MethodInfo retrieveSettingGenericMethod
        {
            get
            {
                if (this._genericRetrieveSetting == null)
                {
                    foreach (MethodInfo m in this.GetType().GetMember("retrieveSetting", MemberTypes.Method, BindingFlags.NonPublic | BindingFlags.Instance))
                    {
                        if (m.IsGenericMethod)
                        {
                            this._genericRetrieveSetting = m;
                            break;
                        }
                    }

                }

                return this._genericRetrieveSetting;
            }
        }

        #endregion

        #region Helper Export/Import Methods
        protected void addSetting(XmlDocument XmlDocument, XmlElement classificationElement, MemberInfo Info, Object SettingValue)
        {
            this.addSetting(XmlDocument, classificationElement, Info.Name, SettingValue);
        }

        /// <summary>
        /// An empty name falls back to the class's XML friendly name. A null value is stored as an
        /// empty string and anything else as its ToString, so import must be able to parse that
        /// text back.
        /// </summary>
        protected void addSetting(XmlDocument XmlDocument, XmlElement classificationElement, String SettingName, Object SettingValue)
        {
            if (String.IsNullOrEmpty(SettingName) && !String.IsNullOrEmpty(this.settingsAttribute.XMLFriendlyName))
                SettingName = this.settingsAttribute.XMLFriendlyName;

            XmlAttribute attribute = XmlDocument.CreateAttribute(SettingName);
            if (SettingValue == null)
                attribute.Value = string.Empty;
            else
                attribute.Value = SettingValue.ToString();

            classificationElement.Attributes.Append(attribute);
        }

        /// <summary>
        /// A missing attribute makes node.Attributes[SettingName] null, so reading Value throws;
        /// with throwError false that is swallowed and an empty string is returned.
        /// </summary>
        protected String retrieveSetting(String SettingName, XmlNode node, Boolean throwError)
        {
            String value = string.Empty;

            try
            {
                XmlAttribute attribute = node.Attributes[SettingName];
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
        /// Converts an attribute's text to T. Strings are taken as they are, Guid goes through its
        /// string constructor, enums through Enum.Parse, and other types through a public static
        /// Parse(string) such as int.Parse. A type with no such method yields default(T), and with
        /// throwError false a missing attribute also returns default(T).
        /// </summary>
        protected T retrieveSetting<T>(String SettingName, XmlNode node, Boolean throwError)
        {
            T value = default(T);

            XmlAttribute attribute = null;

            try
            {
                attribute = node.Attributes[SettingName];

                Type type = typeof(T);
                try
                {
                    // Nullable types are unwrapped so that int? parses as int.
                    // GetGenericTypeDefinition throws InvalidOperationException for a non-generic
                    // type, which is ignored and leaves the type as it is.
                    if (type.GetGenericTypeDefinition() == typeof(Nullable<>) && type.GetGenericArguments().Length > 0)
                        type = type.GetGenericArguments()[0];
                }
                catch (InvalidOperationException)
                { }

                //if its a string, we already have it
                if (type == typeof(string))
                {
                    value = (T)(object)attribute.Value;
                }
                else if (type == typeof(Guid))
                {
                    ConstructorInfo cInfo = type.GetConstructor(new Type[] { typeof(String) });

                    if (cInfo != null)
                        value = (T)cInfo.Invoke(new Object[] { attribute.Value });
                }
                else if (type.IsEnum)
                {
                    //its an enum
                    value = (T)Enum.Parse(type, attribute.Value);
                }
                else
                {

                    MethodInfo info = type.GetMethod("Parse", new Type[] { typeof(String) });

                    if (info != null)
                        value = (T)info.Invoke(null, new Object[] { attribute.Value });
                }
            }
            catch (TargetInvocationException)
            {
                //the inner exception of a TargetInvocationException is reported as an out of range setting value
                throw new ArgumentOutOfRangeException(attribute.Name,attribute.Value, "");
            }
            catch
            {
                if (throwError)
                    throw;
            }

            return value;
        }

        /// <summary>
        /// Works like retrieveSetting&lt;T&gt; but also accepts Version and writes the converted
        /// value into the named property. The type check runs outside the try, so a property whose
        /// type differs from T always throws ArgumentException. A conversion failure, including one
        /// from Parse, is swallowed when throwError is false, and the property is left unchanged.
        /// </summary>
        protected void retrieveSettingAndSet<T>(String SettingName, String PropertyName, XmlNode node, Boolean throwError)
        {
            T value = default(T);

            PropertyInfo prop = this.GetType().GetProperty(PropertyName);
            if (prop != null && prop.CanWrite)
            {
                //if they don't match, we have an issue
                if (prop.PropertyType != typeof(T))
                {
                    throw new ArgumentException();
                }
            }

            XmlAttribute attribute = null;

            try
            {
                attribute = node.Attributes[SettingName];

                //if its a string, we already have it
                if (typeof(T) == typeof(string))
                {
                    value = (T)(object)attribute.Value;
                }
                else if (typeof(T) == typeof(Guid) || typeof(T) == typeof(Version))
                {
                    ConstructorInfo cInfo = typeof(T).GetConstructor(new Type[] { typeof(String) });
                    
                    if (cInfo != null)
                        value = (T)cInfo.Invoke(new Object[] { attribute.Value });
                }
                else if (typeof(T).IsEnum)
                {
                    //its an enum
                    value = (T)Enum.Parse(typeof(T), attribute.Value);
                }
                else
                {

                    MethodInfo info = typeof(T).GetMethod("Parse", new Type[] { typeof(String) });
                    if (info != null)
                        value = (T)info.Invoke(null, new Object[] { attribute.Value });
                }
                prop.SetValue(this, value, null);
            }
            catch
            {
                if (throwError)
                    throw;
            }
        }

        /// <summary>
        /// Evaluates an XPath expression against the parent, using the namespace manager to resolve
        /// prefixes. No match gives null, and errors are swallowed unless throwError is set.
        /// </summary>
        protected XmlNode RetrieveChildNodeFromNode(XmlNamespaceManager xmlNS, String xslPath, XmlNode parentNode, Boolean throwError)
        {
            XmlNode child = null;

            try
            {
                child = parentNode.SelectSingleNode(xslPath, xmlNS);
            }
            catch
            {
                if (throwError)
                    throw;
            }

            return child;

        }
        #endregion Helper Export/Import Methods
    }
}
