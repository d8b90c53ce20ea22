/*
 * Provides shared constants and static helpers for the XML surrogates: namespace URIs, prefixes
 * and schema file names, child lookup by prefixed name, schema loading, element and attribute
 * creation, and typed reads of attribute and element values. Lookups use the XmlElement name
 * indexer, which matches the qualified name, so a prefix must match the one used in the document.
 * Typed reads take strings directly, build a Guid through its string constructor, convert enums
 * with Enum.Parse, and convert other types through a public static Parse(string) found by
 * reflection.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Brabefen.Entities;
using System.Xml.Schema;
using System.IO;
using System.Reflection;

namespace Brabefen.Replicator.XmlSerialization
{
	public static class XmlSerializationHelpers
	{
		#region Constants

			internal const string BRABEFEN_REPLICATOR_XSD = "BrabefenReplicator.xsd";
			internal const string REPLICATOR_PACKAGE_FULL_XSD = "BrabefenEntities.xsd";
			internal const string REPLICATOR_PACKAGE_MIN_XSD = "ReplicatorPackage-Min.xsd";
			internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
			internal const string BRABEFEN_ENTITIES_NAMESPACE = "urn:Brabefen-Entities/1";
			internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";	
			internal const string BRABEFEN_ENTITIES_NAMESPACE_PREFIX = "me";
			internal const string MIN_NAMESPACE = "urn:Brabefen-ReplicatorPackage";

		#endregion
		#region Internal Methods

			/// <summary>
			/// Returns the first child whose qualified name matches, or null if none. For example,
			/// ("ReplicationDetails", "rep") looks for "rep:ReplicationDetails".
			/// </summary>
			internal static XmlElement GetElement(XmlElement ParentElement, string ElementName, string XmlNamespacePrefix)
			{
				string elementName = GetElementName(ElementName, XmlNamespacePrefix);
				return ParentElement[elementName];
			}

			public static XmlElement GetElement(XmlElement ParentElement, string ElementName)
			{
				return GetElement(ParentElement, ElementName, string.Empty);
			}

			/// <summary>
			/// A null or empty prefix gives the bare name; otherwise prefix and name are joined
			/// with a colon.
			/// </summary>
			internal static string GetElementName(string ElementName, string XmlNamespacePrefix)
			{
				string elementName;
				if (string.IsNullOrEmpty(XmlNamespacePrefix))
				{
					elementName = ElementName;
				}
				else
				{
					elementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
				}
				return elementName;
			}

			internal static void AddNamespace(XmlSchemaSet xmlSchemaSet, string namespcace, string xsdName)
			{
				try
				{
					// Looks for the schema beside the executing assembly first, then in an "XML
					// Schemas" subfolder there; the second path is used without an existence
					// check.
					var schemaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), xsdName);
					var exists = File.Exists(schemaPath);
					if (!exists)
					{
						schemaPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "XML Schemas");
						schemaPath = Path.Combine(schemaPath, xsdName);
					}
					xmlSchemaSet.Add(namespcace, schemaPath);					
				}
				catch (FileNotFoundException fnfEx)
				{
					// A missing schema file is reported through ReplicatorException.ThrowException
					// at Information level; other exceptions from adding the schema propagate.
					ReplicatorException.ThrowException(Lorvevex.Replicator.Utilities.ResourceText.GetString("REPLICATOR_PACKAGE_SCHEMA_FILE_MISSING", fnfEx.Message), ReplicatorException.Level.Information);
				}
			}

		#region Create XML Element & Attribute Methods

			public static XmlElement CreateElement(System.Xml.XmlDocument XmlDoc, string elementName)
			{
				return XmlDoc.CreateElement(elementName);
			}

			public static XmlElement CreateElement(XmlDocument XmlDoc, string elementName, string XmlNamespace)
			{
				XmlElement element = null;
				if(string.IsNullOrEmpty(XmlNamespace))
					element = XmlDoc.CreateElement(elementName);
				else
					element = XmlDoc.CreateElement(elementName, XmlNamespace);
				return element;
			}

			public static void SetAttribute<T>(XmlDocument XmlDoc, XmlElement Element, string AttributeName, Object AttributeValue, bool SetIfNullOrDefault)
			{
				// The attribute is written when the value is non-null and differs from default(T),
				// or always when SetIfNullOrDefault is true. For example, with T = int a value of
				// 0 is skipped unless forced.
				if ((AttributeValue != null && !AttributeValue.Equals(default(T))) || SetIfNullOrDefault)
				{
					XmlAttribute attribute = Element.Attributes.Append(XmlDoc.CreateAttribute(AttributeName));
					if (AttributeValue is Boolean)
					{
						attribute.Value = XmlConvert.ToString((Boolean)AttributeValue);
					}
					else if (AttributeValue is DateTime)
					{
						// Dates are written with millisecond precision and no time zone suffix.
						attribute.Value = XmlConvert.ToString((DateTime)AttributeValue, "yyyy-MM-ddTHH:mm:ss.fff");
					}
					else if (typeof(T).IsEnum)
					{
						// Enums are written as their integer value; the unboxing cast relies on
						// the enum's underlying type being int.
						attribute.Value = ((int)AttributeValue).ToString();
					}
					else
					{
						attribute.Value = AttributeValue.ToString();
					}
				}
			}

		#endregion

		#region Get XML Element & Attribute Methods

			public static T GetAttributeValue<T>(XmlNode ParentNode, string AttributeName, bool ThrowError)
			{
				// A missing attribute returns default(T) unless ThrowError is set; conversion
				// errors are not caught here and propagate.
				T returnValue = default(T);
				XmlAttribute attribute = ParentNode.Attributes[AttributeName];

				if (attribute == null)
				{
					if (ThrowError)
					{
						throw new ArgumentException(string.Format("Attribute '{0}' missing.", AttributeName), "AttributeName");
					}
				}
				else
				{
					if (typeof(T) == typeof(string))
					{
						returnValue = (T)((object)attribute.Value);
					}
					else if (typeof(T) == typeof(Guid))
					{
						ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string) });
						if (constructor != null)
						{
							returnValue = (T)constructor.Invoke(new object[] { attribute.Value });
						}
					}
					else if (typeof(T).IsEnum)
					{
						returnValue = (T)Enum.Parse(typeof(T), attribute.Value);
					}
					else
					{
						// Types without a public Parse(string) yield default(T); exceptions thrown
						// inside Parse arrive wrapped in TargetInvocationException.
						MethodInfo methodParse = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
						if (methodParse != null)
						{
							returnValue = (T)methodParse.Invoke(null, new object[] { attribute.Value });
						}
					}
				}

				return returnValue;
			}

			public static T GetElementValue<T>(XmlNode ParentNode, string ElementName, bool ThrowError)
			{
				return GetElementValue<T>(ParentNode, string.Empty, ElementName, ThrowError);
			}

			public static T GetElementValue<T>(XmlNode ParentNode, string XmlNamespacePrefix, string ElementName, bool throwError)
			{
				T returnValue = default(T);
				XmlElement element = null;
				string elementName;
				if (string.IsNullOrEmpty(XmlNamespacePrefix))
				{
					elementName = ElementName;
				}
				else
				{
					elementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
				}
				// Unlike GetAttributeValue, conversion failures are caught here and give
				// default(T) when throwError is false. With throwError set, both a missing element
				// and a bad value throw.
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
					else
					{
						if (typeof(T) == typeof(string))
						{
							returnValue = (T)((object)element.InnerText);
						}
						else if (typeof(T) == typeof(Guid))
						{
							ConstructorInfo constructor = typeof(T).GetConstructor(new Type[] { typeof(string) });
							if (constructor != null)
							{
								returnValue = (T)constructor.Invoke(new object[] { element.InnerText });
							}
						}
						else if (typeof(T).IsEnum)
						{
							returnValue = (T)Enum.Parse(typeof(T), element.InnerText);
						}
						else
						{
							MethodInfo methodParse = typeof(T).GetMethod("Parse", new Type[] { typeof(string) });
							if (methodParse != null)
							{
								returnValue = (T)methodParse.Invoke(null, new object[] { element.InnerText });
							}
						}
					}
				}
				catch (Exception)
				{
					if (throwError)
					{
						throw;
					}
				}
				return returnValue;
			}

		#endregion
		#region Xml Element Checking Methods

			public static bool ElementExists(XmlElement Element, string ElementName)
			{
				return ElementExists(Element, ElementName, string.Empty);
			}
			/// <summary>
			/// Uses the same qualified-name lookup as GetElement, reduced to a presence test.
			/// </summary>
			public static bool ElementExists(XmlElement Element, string ElementName, string XmlNamespacePrefix)
			{
				string elementName;
				if (string.IsNullOrEmpty(XmlNamespacePrefix))
				{
					elementName = ElementName;
				}
				else
				{
					elementName = string.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
				}
				return (Element[elementName]) != null ? true : false;
			}

		#endregion
		#endregion
	}
}
