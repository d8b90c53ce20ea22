/*
 * Keeps an XML configuration as a string and reads and writes settings stored as attributes on its
 * first node. The string is the stored state, and the parsed node is a cache built on first use.
 * The retrieve method converts an attribute's text into the requested type: strings directly, a
 * Guid through its string constructor, enums with Enum.Parse, and other types through a public
 * static Parse(string). The update method writes an attribute into the cached node and then writes
 * the node's OuterXml back into the string. Because assigning the string clears the cache, the
 * next read parses the saved text again.
 */
namespace Brabefen.Replicator.ArchiveEventLogging.Configurations
{
    using System;
    using System.Xml;
    using System.Reflection;

    public class ArchiveEventLoggingConfiguration
    {
        /// <summary>
        /// Cached parse of the configuration string. It is marked NonSerialized so only the text is
        /// serialized, and it is rebuilt on demand.
        /// </summary>
        [NonSerialized]
        private XmlNode _archiveEventLoggingConfigurationAsXml = null;

        /// <summary>
        /// Raw XML text that every read is parsed from. It starts empty, so a new instance has no
        /// settings until text is assigned.
        /// </summary>
        private string _archiveLoggingConfiguration = string.Empty;

        public ArchiveEventLoggingConfiguration()
        {

        }

        public ArchiveEventLoggingConfiguration(string ArchiveEventLoggingConfigurationString)
        {
            this.ArchiveEventLoggingConfigurationString = ArchiveEventLoggingConfigurationString;
        }


        public string ArchiveEventLoggingConfigurationString
        {
            get { return _archiveLoggingConfiguration; }
            // Every assignment drops the cached node so it can't go stale against the new text.
            set
            {
                _archiveLoggingConfiguration = value;
                _archiveEventLoggingConfigurationAsXml = null;
            }
        }

        protected XmlNode ArchiveEventLoggingConfigurationAsXml
        {
            // Parses only when nothing is cached. If the text is malformed or empty, the
            // XmlException is swallowed and null is returned; the cache stays null, so each later
            // access tries to parse again.
            get
            {
                if (_archiveEventLoggingConfigurationAsXml == null)
                {
                    try
                    {
                        XmlDocument document = new XmlDocument();
                        // With no resolver, LoadXml does not fetch external DTDs or entities while
                        // parsing.
                        document.XmlResolver = null;
                        document.LoadXml(ArchiveEventLoggingConfigurationString);
                        // Settings are attributes of the document's first node, e.g.
                        // <Configuration Retries="3" /> yields the node that carries Retries.
                        _archiveEventLoggingConfigurationAsXml = document.FirstChild;
                    }
                    catch (XmlException)
                    {
                    }
                }
                return _archiveEventLoggingConfigurationAsXml;
            }
        }
    
        /// <summary>
        /// Returns default(T) when the XML can't be parsed, the attribute is absent, or its value
        /// is empty. Example: Retries="3" with T = int? unwraps to int, invokes Int32.Parse("3") to
        /// get 3, and casts the boxed 3 to int?. A value that the target parser rejects throws;
        /// through Invoke, the parser's exception arrives wrapped in a TargetInvocationException.
        /// </summary>
        protected T retrieveSettingFromArchiveEventLoggingConfigurationXML<T>(string SettingName)
        {
            T returnObj = default(T);
            if (ArchiveEventLoggingConfigurationAsXml != null)
            {
                XmlAttribute _settingAsAttrib = ArchiveEventLoggingConfigurationAsXml.Attributes[SettingName];
                if (_settingAsAttrib != null && !String.IsNullOrEmpty(_settingAsAttrib.Value))
                {
                    //note that the value retrieved from the xml below is going to be a string
                    //but we may need to convert it over to a true Boolean because of our type T
                    Type _settingType = typeof(T);
                    try
                    {
                        // GetGenericTypeDefinition throws InvalidOperationException for
                        // non-generic types such as int or string. That is why the catch below
                        // exists. Only a Nullable<X> is replaced by X.
                        if (_settingType.GetGenericTypeDefinition() == typeof(System.Nullable<>) && _settingType.GetGenericArguments().Length > 0)
                        {
                            _settingType = _settingType.GetGenericArguments()[0];
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    if (_settingType == typeof(string))
                    {
                        returnObj = (T)(object)_settingAsAttrib.Value;
                    }
                    else if (_settingType == typeof(Guid))
                    {
                        // Guid has no static Parse(string) in every framework version, so it is
                        // built through its string constructor instead.
                        ConstructorInfo _guidConstructor = _settingType.GetConstructor(new Type[] { typeof(string) });
                        if (_guidConstructor != null)
                        {
                            returnObj = (T)_guidConstructor.Invoke(new object[] { _settingAsAttrib.Value });
                        }
                    }
                    else if (_settingType.IsEnum)
                    {
                        // Enum.Parse accepts a member name (case-sensitive) or a numeric string,
                        // and throws ArgumentException for anything else.
                        returnObj = (T)Enum.Parse(_settingType, _settingAsAttrib.Value);
                    }
                    else
                    {
                        // Types with no public static Parse(string) fall through with default(T),
                        // so an unsupported T silently reads as its default.
                        MethodInfo _parseMethod = _settingType.GetMethod("Parse", new Type[] { typeof(string) });
                        if (_parseMethod != null)
                        {
                            returnObj = (T)_parseMethod.Invoke(null, new object[] { _settingAsAttrib.Value });
                        }
                    }
                }
            }
            return returnObj;
        }

        /// <summary>
        /// Stores SettingValue.ToString() as the attribute text, so SettingValue must not be null.
        /// The value round-trips through retrieve only if its ToString output is accepted by the
        /// matching parser.
        /// </summary>
        protected void updateSettingOnArchiveEventLoggingConfigurationXML<T>(string SettingName, T SettingValue)
        {
            // A missing or malformed configuration starts again as an empty one.
            if (ArchiveEventLoggingConfigurationAsXml == null)
            {
                // Assigning through the property clears the cache, so the next line parses this
                // empty element.
                ArchiveEventLoggingConfigurationString = "<Configuration />";
            }
            XmlAttribute _settingAsAttrib = ArchiveEventLoggingConfigurationAsXml.Attributes[SettingName];
            if (_settingAsAttrib == null)
            {
                // The attribute must be created by the document that owns the cached node; an
                // attribute from another document can't be appended to it.
                _settingAsAttrib = ArchiveEventLoggingConfigurationAsXml.OwnerDocument.CreateAttribute(SettingName);
                ArchiveEventLoggingConfigurationAsXml.Attributes.Append(_settingAsAttrib);
            }
            _settingAsAttrib.Value = SettingValue.ToString();
            // Saves the edited node back as text. The setter then clears the cache, so the next
            // access reparses this text rather than reusing the edited node.
            ArchiveEventLoggingConfigurationString = ArchiveEventLoggingConfigurationAsXml.OuterXml;
        }
    }
}
