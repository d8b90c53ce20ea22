/*
 * Keeps arbitrary key/value properties in a Hashtable and moves them through both binary
 * serialization and XML. GetObjectData writes every serializable field of the runtime type by its
 * name, and the protected constructor copies entries back into fields with matching names. The XML
 * form is one Property element per entry, with the key in a PropertyName attribute and the value
 * as text. A value that goes through XML comes back as a string.
 */
using Brabefen.Entities;
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class ReplicatorPropertyBagEntity : EntityBase, IPlatformEntity, ISerializable, IPropertyBagEntity, IEntity
	{
		internal const string PROPERTY = "Property";

		internal const string PROPERTYNAME = "PropertyName";

		private const string ELEMENT_NAME = "PropertyBagEntity";

		[NonSerialized]
		private object _platformEntity;

		/// <summary>
		/// The serialization constructor can restore a null into the backing field, so the getter
		/// supplies an empty table in that case.
		/// </summary>
		public Hashtable ItemProperties
		{
			get
			{
				if (this._ItemProperties == null)
				{
					this._ItemProperties = new Hashtable();
				}
				return this._ItemProperties;
			}
		}

		private Hashtable _ItemProperties = new Hashtable();

		public object PlatformEntity
		{
			get
			{
				return this._platformEntity;
			}
			set
			{
				this._platformEntity = value;
			}
		}

		public ReplicatorPropertyBagEntity()
		{
		}

		/// <summary>
		/// All entries are first gathered into a name-to-value table, and values implementing
		/// IDeserializationCallback are notified immediately, before any field is assigned.
		/// </summary>
		protected ReplicatorPropertyBagEntity(SerializationInfo si, StreamingContext context)
		{
			Hashtable hashtables = new Hashtable();
			SerializationInfoEnumerator enumerator = si.GetEnumerator();
			while (enumerator.MoveNext())
			{
				SerializationEntry current = enumerator.Current;
				if (current.Value is IDeserializationCallback)
				{
					((IDeserializationCallback)current.Value).OnDeserialization(this);
				}
				hashtables[current.Name] = current.Value;
			}
			// Only fields whose names appear in the stream are set. Others keep their initializer
			// values, and stream entries with no matching field are ignored. Fields marked
			// NonSerialized, such as the platform object, are never restored.
			MemberInfo[] serializableMembers = FormatterServices.GetSerializableMembers(base.GetType());
			for (int i = 0; i < serializableMembers.Length; i++)
			{
				MemberInfo memberInfo = serializableMembers[i];
				string name = memberInfo.Name;
				if (hashtables.Contains(name) && memberInfo is FieldInfo)
				{
					object item = hashtables[name];
					((FieldInfo)memberInfo).SetValue(this, item);
				}
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// The stream records this type name instead of the class's own, so a reader resolves
			// the data to that name.
			info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.PropertyBag";
			MemberInfo[] serializableMembers = FormatterServices.GetSerializableMembers(base.GetType());
			for (int i = 0; i < serializableMembers.Length; i++)
			{
				MemberInfo memberInfo = serializableMembers[i];
				// Values are stored under the member name, which is the key the serialization
				// constructor matches on.
				if (memberInfo is FieldInfo)
				{
					object value = ((FieldInfo)memberInfo).GetValue(this);
					info.AddValue(memberInfo.Name, value);
				}
			}
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string str = "PropertyBagEntity";
			string str1 = "urn:Brabefen-Entities/1";
			if (!string.IsNullOrEmpty(ElementName))
			{
				str = ElementName;
			}
			if (!string.IsNullOrEmpty(XmlNamespace))
			{
				str1 = XmlNamespace;
			}
			XmlElement xmlElements = base.SaveToXML(XmlDoc, str1, str, SchemaVersion, SaveContents);
			// Keys and values are stored through ToString. On reload every value comes back as a
			// string, and a null value is stored as an empty string.
			if (SaveContents)
			{
				// With SaveContents false, only the base element is written and the properties are
				// dropped.
				foreach (DictionaryEntry itemProperty in this.ItemProperties)
				{
					XmlNode xmlNodes = XmlDoc.CreateElement("Property", "urn:Brabefen-Entities/1");
					xmlNodes.Attributes.Append(XmlDoc.CreateAttribute("PropertyName")).Value = itemProperty.Key.ToString();
					xmlNodes.InnerText = Convert.ToString(itemProperty.Value);
					xmlElements.AppendChild(xmlNodes);
				}
			}
			return xmlElements;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			if (LoadContents)
			{
				// Each child node is cast to XmlElement and must carry PropertyName. Hashtable.Add
				// throws on a key already in the bag, including keys present before loading.
				foreach (XmlElement childNode in Element.ChildNodes)
				{
					string value = childNode.Attributes["PropertyName"].Value;
					string innerText = childNode.InnerText;
					this.ItemProperties.Add(value, innerText);
				}
			}
		}
	}
}
