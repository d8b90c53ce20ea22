/*
 * Base class for transport settings stored as attributes on the first node of an XML string held
 * in ProtocolConfigurationString. The string is parsed on demand into a cached node. Typed getters
 * read attributes through retrieveSettingFromProtocolConfigurationXML, while setters write through
 * updateSettingOnProtocolConfigurationXML. The setter path serializes the node back into the
 * string, which clears every cache the string setter resets. Separately,
 * CreateTransportProtocolConfigurationElement and ImportSettings map each public property, except
 * the raw string and IsSet flags, to a Setting child element by reflection. Import uses the
 * generic retrieveSetting, which is located at run time. Subclasses add properties, hide values
 * through isFieldVisible and add checks in ValidateFields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Collections;
using Brabefen.Replicator.Transports.Interfaces;

namespace Brabefen.Replicator.Transports.ProtocolConfigurations
{
	[Serializable]
	public class TransportProtocolConfiguration : ITransportProtocolConfiguration
	{
        public const string HTTP_PROTOCOL = "HTTP";

		#region Fields
		/// <summary>
		/// Parsed form of the string; not serialized, so it is rebuilt from the string on first
		/// access after deserialization.
		/// </summary>
		[NonSerialized]
		private XmlNode _protocolConfigurationAsXml;
		private string _protocolConfiguration = string.Empty;
		/// <summary>
		/// Null, null and -1 mean not yet read for these three caches; the string setter restores
		/// exactly these values.
		/// </summary>
		private TransportPriority? _transportPriority;
		private VerbosityLevel? _verbosityLevel;
		private int _maxRetryCount = -1;
		/// <summary>
		/// Reflection handle for the generic retrieveSetting, found once per instance and looked up
		/// again after deserialization.
		/// </summary>
		[NonSerialized]
		private MethodInfo _genericRetrieveSetting;

		#endregion

		#region Constructor/Destructor

		public TransportProtocolConfiguration ()
			: base ()
		{ }

		public TransportProtocolConfiguration (string ProtocolConfigurationString)
		{
			this.ProtocolConfigurationString = ProtocolConfigurationString;
		}

		#endregion

		#region Protected Properties
		protected XmlNode ProtocolConfigurationAsXml
		{
			get
			{
				// Text that is not well-formed XML, including an empty string, is swallowed and
				// null returned; because the field stays null, every later access tries to parse
				// again.
				if (_protocolConfigurationAsXml == null)
				{
					try
					{
						XmlDocument objXml = new XmlDocument ();
						objXml.LoadXml (this.ProtocolConfigurationString);
						// The first child of the parsed document is the node whose attributes are
						// read and written.
						_protocolConfigurationAsXml = objXml.FirstChild;
					}
					catch (XmlException)
					{ }
				}
				return _protocolConfigurationAsXml;
			}
		}

		private MethodInfo retrieveSettingGenericMethod
		{
			get
			{
				if (_genericRetrieveSetting == null)
				{
					// Searches the runtime type with Instance and NonPublic flags, which includes
					// the protected retrieveSetting below; the first generic match is kept.
					MemberInfo[] objMembers = this.GetType().GetMember("retrieveSetting", MemberTypes.Method, BindingFlags.Instance | BindingFlags.NonPublic);
					foreach (MethodInfo objMember in objMembers)
					{
						if (objMember.IsGenericMethod)
						{
							_genericRetrieveSetting = objMember;
							break;
						}
					}
				}
				return _genericRetrieveSetting;
			}
		}
		#endregion

		#region Protected Methods
		protected T retrieveSettingFromProtocolConfigurationXML<T> (string SettingName)
		{

			T objReturn = default (T);
			// Without parsable XML, or with a missing or empty attribute, default(T) comes back:
			// null for string, 0 for int.
			if (this.ProtocolConfigurationAsXml != null)
			{
				//Get the specified Attribute
				XmlAttribute objAttribute = this.ProtocolConfigurationAsXml.Attributes[SettingName];
				if (objAttribute != null && !string.IsNullOrEmpty(objAttribute.Value))
				{
					//Parse the Value
					Type objType = typeof (T);
					//Nullable<T> Handling
					try
					{
						// Unwraps Nullable so, for example, int? is parsed as int; non-generic
						// types make GetGenericTypeDefinition throw InvalidOperationException,
						// which is caught so objType stays unchanged.
						if (objType.GetGenericTypeDefinition() == typeof (Nullable<>) && objType.GetGenericArguments().Length > 0)
						{
							objType = objType.GetGenericArguments()[0];
						}
					}
					catch (InvalidOperationException) //Will happen with non-generics
					{ }

					if (objType == typeof (string))
					{
						objReturn = (T) (object) objAttribute.Value;
					}
					else if (objType == typeof (Guid))
					{
						ConstructorInfo objConstructor = objType.GetConstructor (new Type[] { typeof (string) });
						if (objConstructor != null)
						{
							objReturn = (T) objConstructor.Invoke (new object[] { objAttribute.Value });
						}
					}
					else if (objType.IsEnum)
					{
						objReturn = (T) Enum.Parse (objType, objAttribute.Value);
					}
					else
					{
						// Other types need a public static Parse(string); a type without one
						// yields default(T). Parse failures are not caught here: they surface as
						// TargetInvocationException, while Enum.Parse above throws
						// ArgumentException for an unknown name.
						MethodInfo objMethod = objType.GetMethod ("Parse", new Type[] { typeof (string) });
						if (objMethod != null)
						{
							objReturn = (T) objMethod.Invoke (null, new object[] { objAttribute.Value });
						}
					}
				}
			}

			return objReturn;
		}

		protected void updateSettingOnProtocolConfigurationXML<T> (string SettingName, T SettingValue)
		{
			// Seeds an empty root element when there is no XML yet; the string must be empty or
			// well-formed, since otherwise the node stays null and the next line throws
			// NullReferenceException.
			if (this.ProtocolConfigurationAsXml == null && string.IsNullOrEmpty (this.ProtocolConfigurationString))
			{
				this.ProtocolConfigurationString = "<TransportProtocolConfiguration />";
			}
			XmlAttribute objAttribute = this.ProtocolConfigurationAsXml.Attributes[SettingName];
			if (objAttribute == null)
			{
				objAttribute = this.ProtocolConfigurationAsXml.OwnerDocument.CreateAttribute (SettingName);
				this.ProtocolConfigurationAsXml.Attributes.Append (objAttribute);
			}
			// A null value creates the attribute if missing but keeps any text it already has.
			if (SettingValue != null)
			{
				objAttribute.Value = SettingValue.ToString ();
			}
			// Writing the string back runs its setter, which nulls the cached node and the base
			// caches, so the next read parses the updated XML. For example, the TransportPriority
			// setter caches its value, this line clears it, and the getter re-reads it from the
			// attribute.
			this.ProtocolConfigurationString = this.ProtocolConfigurationAsXml.OuterXml;
		}
		#endregion

		public string ProtocolConfigurationString
		{
			get
			{
				return _protocolConfiguration;
			}
			set
			{
				// Replacing the string invalidates only the caches declared in this class; backing
				// fields added by subclasses keep their values.
				_protocolConfiguration = value;
				_transportPriority = null;
				_verbosityLevel = null;
				_maxRetryCount = -1;
				_protocolConfigurationAsXml = null;
			}
		}

		public TransportPriority TransportPriority
		{
			get
			{
				// The cache is filled only when XML exists; otherwise the default enum value is
				// returned and nothing is cached.
				if (!_transportPriority.HasValue && ProtocolConfigurationAsXml != null)
				{
					_transportPriority = retrieveSettingFromProtocolConfigurationXML<TransportPriority> ("TransportPriority");
				}

				// With no XML, the nullable stays empty and the default priority is
				// returned.
				return _transportPriority.GetValueOrDefault ();
			}
			set
			{
				_transportPriority = value;
				updateSettingOnProtocolConfigurationXML<TransportPriority> ("TransportPriority", _transportPriority.Value);
			}
		}

		public VerbosityLevel VerbosityLevel
		{
			get
			{
				if (!_verbosityLevel.HasValue && ProtocolConfigurationAsXml != null)
				{
					_verbosityLevel = retrieveSettingFromProtocolConfigurationXML<VerbosityLevel> ("VerbosityLevel");
				}
				return _verbosityLevel.GetValueOrDefault ();
			}
			set
			{
				_verbosityLevel = value;
				updateSettingOnProtocolConfigurationXML<VerbosityLevel> ("VerbosityLevel", _verbosityLevel.Value);
			}
		}

		public int MaxRetryCount
		{
			get
			{
				// -1 is the unread marker. A missing attribute gives 0, which is cached, whereas
				// with no XML at all the getter returns -1.
				if (_maxRetryCount == -1 && ProtocolConfigurationAsXml != null)
				{
					_maxRetryCount = retrieveSettingFromProtocolConfigurationXML<int> ("MaxRetryCount");
				}
				return _maxRetryCount;
			}
			set
			{
				_maxRetryCount = value;
				updateSettingOnProtocolConfigurationXML<int> ("MaxRetryCount", _maxRetryCount);
			}
		}

		public XmlElement CreateTransportProtocolConfigurationElement (XmlDocument XmlDocument, string VersionNameSpace)
		{
			XmlElement objTransportProtocolConfigurationElement = null;
			if (!string.IsNullOrEmpty (VersionNameSpace))
			{
				objTransportProtocolConfigurationElement = XmlDocument.CreateElement ("TransportProtocolConfiguration", VersionNameSpace);
			}
			else
			{
				objTransportProtocolConfigurationElement = XmlDocument.CreateElement ("TransportProtocolConfiguration");
			}

			// Public instance properties added by subclasses are included too; only the raw string
			// and names containing IsSet are excluded.
			IEnumerable<PropertyInfo> objPis = from pI in this.GetType ().GetProperties (BindingFlags.Instance | BindingFlags.Public)
											   where pI.Name != "ProtocolConfigurationString" &&
											   !pI.Name.Contains ("IsSet")
											   select pI;

			foreach (PropertyInfo objPi in objPis)
			{
				// Hidden or null values become an empty string; others are converted with ToString
				// and trimmed, and the getter runs twice for them. For example, a port of 22
				// yields a Setting element with name Port and value 22.
				string sFieldValue = objPi.GetValue (this, null) != null && this.isFieldVisible (objPi.Name) ? objPi.GetValue (this, null).ToString ().Trim () : string.Empty;

				XmlElement objSettingElement = XmlDocument.CreateElement ("Setting", VersionNameSpace);
				XmlAttribute objNameAttrib = XmlDocument.CreateAttribute ("name");
				objNameAttrib.Value = objPi.Name;
				objSettingElement.Attributes.Append (objNameAttrib);
				XmlAttribute objValueAttrib = XmlDocument.CreateAttribute ("value");
				objValueAttrib.Value = sFieldValue;
				objSettingElement.Attributes.Append (objValueAttrib);

				objTransportProtocolConfigurationElement.AppendChild (objSettingElement);
			}
			return objTransportProtocolConfigurationElement;
		}

		protected virtual bool isFieldVisible (string FieldName)
		{
			return true;
		}

		public void ImportSettings (XmlNamespaceManager xmlNS, XmlNode Node, Hashtable ImportSettings)
		{
			IEnumerable<PropertyInfo> objPis = from pI in this.GetType ().GetProperties (BindingFlags.Instance | BindingFlags.Public)
											   where pI.Name != "ProtocolConfigurationString" &&
											   !pI.Name.Contains ("IsSet")
											   select pI;

			foreach (PropertyInfo objPi in objPis)
			{
				// Read-only properties are skipped; every writable one is assigned, even when its
				// Setting element is absent.
				if (objPi.CanWrite)
				{
					string sSettingName = objPi.Name;

					// Closes retrieveSetting over the property type, for example
					// retrieveSetting<int> for an int property.
					MethodInfo objGenericMethod = this.retrieveSettingGenericMethod.MakeGenericMethod (new Type[] { objPi.PropertyType });

					if (objGenericMethod != null)
					{
						// xmlNS must map the Rep prefix. A missing Setting gives a null node,
						// which makes retrieveSetting hit a NullReferenceException that it
						// swallows; it then returns default(T), and that default is written into
						// the property.
						object objValue = objGenericMethod.Invoke (this, new object[] { "value", this.RetrieveChildNodeFromNode (xmlNS, string.Format ("Rep:Setting[@name='{0}']", sSettingName), Node, false), false });
						objPi.SetValue (this, objValue, null);
					}
				}
			}
		}

		/// <summary>
		/// Same type dispatch as retrieveSettingFromProtocolConfigurationXML, reading an attribute
		/// of the given node but without Nullable unwrapping, so a Nullable type finds no Parse and
		/// yields null. With throwError false, every failure (null node, missing attribute,
		/// unparsable text) yields default(T). With true, a missing attribute raises
		/// ReplicatorException and other errors are rethrown.
		/// </summary>
		protected T retrieveSetting<T> (string SettingName, XmlNode node, bool throwError)
		{
			T objReturn = default (T);
			XmlAttribute objAttribute = null;
			try
			{
				objAttribute = node.Attributes[SettingName];
				if (objAttribute == null)
				{
					if (throwError)
					{
						throw new ReplicatorException (Lorvevex.Replicator.Utilities.ResourceText.GetString ("ERR_IMPORT_REP_SETTINGS_REQ_ATTRIB_MISSING", SettingName, node.Name));
					}
				}

				if (typeof (T) == typeof (string))
				{
					objReturn = (T) (object) objAttribute.Value;
				}
				else if (typeof (T) == typeof (Guid))
				{
					ConstructorInfo objConstructor = typeof (T).GetConstructor (new Type[] { typeof (string) });
					if (objConstructor != null)
					{
						objReturn = (T) objConstructor.Invoke (new object[] { objAttribute.Value });
					}
				}
				else if (typeof (T).IsEnum)
				{
					objReturn = (T) Enum.Parse (typeof (T), objAttribute.Value);
				}
				else
				{
					MethodInfo objMethod = typeof (T).GetMethod ("Parse", new Type[] { typeof (string) });
					if (objMethod != null)
					{
						objReturn = (T) objMethod.Invoke (null, new object[] { objAttribute.Value });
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
			return objReturn;
		}

		protected XmlNode RetrieveChildNodeFromNode (XmlNamespaceManager xmlNS, string xslPath, XmlNode parentNode, bool throwError)
		{
			XmlNode objNode = null;
			try
			{
				objNode = parentNode.SelectSingleNode (xslPath, xmlNS);
				if (objNode == null)
				{
					if (throwError)
					{
						// Pulls the setting name out of the path for the error message. For
						// example, Rep:Setting[@name='Host'] becomes Setting[@name='Host'] after
						// the last colon, and splitting on quotes gives Host as the second piece.
						string sSettingName = xslPath.Substring (xslPath.LastIndexOf (':') + 1);
						string[] aSettings = sSettingName.Split (new char[] { '\'' });

						if (aSettings.Length > 1)
						{
							sSettingName = aSettings[1];
						}
						else
						{
							sSettingName = aSettings[0];
						}
						throw new ReplicatorException (Lorvevex.Replicator.Utilities.ResourceText.GetString ("ERR_IMPORT_REP_SETTINGS_REQ_CHILD_NODE_MISSING", sSettingName, parentNode.Name));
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
			return objNode;
		}

		public virtual void ValidateFields ()
		{
			//THIS ONE IS LEFT INTENTIONALLY EMPTY FOR SUBCLASSES TO OVVERIDE.
		}

	}
}
