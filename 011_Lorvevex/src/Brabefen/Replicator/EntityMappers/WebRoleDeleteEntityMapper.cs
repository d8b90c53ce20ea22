/*
 * Handles permission level delete events by wrapping the old and new levels in one
 * PermissionLevelEntityPair, stored under a single key and read back from it. The pair class is
 * itself an entity and implements IPermissionLevelEntity, with its own XML save and load for its
 * attributes.
 */
using System;
using Brabefen.Entities;
using Lorvevex.Replicator.EventHandlers;
namespace Brabefen.Replicator.EntityMappers
{
	/// <summary>
	/// Overrides both base methods and uses the key "WebRoleEvent+_role" instead of the base's
	/// "_role". The direct casts throw on entities that are not permission levels, where the base
	/// stores null. Both permission flags are always written as true.
	/// </summary>
	class WebRoleDeleteEntityMapper : WebRoleEntityMapper
	{
		private const string WEB_ROLE_EVENT = "WebRoleEvent+_role";
        private const string HAS_UNIQUE_PERMISSIONS = "WebEvent+_hasUniquePermissions";
        private const string HAS_UNIQUE_PERMISSIONS_LEVELS = "WebEvent+_hasUniqueRoleDefinitions";

        public override string EventTypeName
		{
			get { return "Lorvevex.Replicator.EventHandlers.WebRoleDelete"; }
		}
		public override void Serialize(ControllerEvent Event, System.Collections.Hashtable Fields)
		{
			PermissionLevelEntityPair pair = new PermissionLevelEntityPair();
            pair.OldPermissionLevel = (IPermissionLevelEntity)Event.OldEntity;
            pair.NewPermissionLevel = (IPermissionLevelEntity)Event.NewEntity;
			Fields[WEB_ROLE_EVENT] = pair;
            Fields[HAS_UNIQUE_PERMISSIONS] = true;
            Fields[HAS_UNIQUE_PERMISSIONS_LEVELS] = true;
		}
		public override void Deserialize(ControllerEvent Event, System.Collections.Hashtable Fields, Type DeserializedEntityType)
		{
			PermissionLevelEntityPair pair = getField<PermissionLevelEntityPair>(Fields, WEB_ROLE_EVENT);
			// With no pair stored, the event's entities are left as they were.
			if (pair != null)
			{
                Event.OldEntity = pair.OldPermissionLevel;
                Event.NewEntity = pair.NewPermissionLevel;
			}
		}
	}
	/// <summary>
	/// The pair's own permission properties are separate from the two levels it carries in
	/// OldPermissionLevel and NewPermissionLevel.
	/// </summary>
	class PermissionLevelEntityPair : EntityBase, IPermissionLevelEntity
	{
		public string Description { get; set; }
		public int Order { get; set; }
		public ulong Permissions { get; set; }
		public int Id { get; set; }
		public bool Inherited { get; set; }
		public object PlatformEntity { get; set; }

		public IPermissionLevelEntity OldPermissionLevel;
		public IPermissionLevelEntity NewPermissionLevel;

		/// <summary>
		/// The element name defaults to "PermissionLevelEntity" when none is given. This override
		/// adds only the Description, Order, Permissions and Inherited attributes, each formatted
		/// by XmlConvert.
		/// </summary>
		public override System.Xml.XmlElement SaveToXML(System.Xml.XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string elementName = "PermissionLevelEntity";
			if (!string.IsNullOrEmpty(ElementName)) elementName = ElementName;
			System.Xml.XmlElement elem = base.SaveToXML(XmlDoc, XmlNamespace, elementName, SchemaVersion, SaveContents);
			elem.Attributes.Append(XmlDoc.CreateAttribute("Description")).Value = Description;
			elem.Attributes.Append(XmlDoc.CreateAttribute("Order")).Value = System.Xml.XmlConvert.ToString(Order);
			elem.Attributes.Append(XmlDoc.CreateAttribute("Permissions")).Value = System.Xml.XmlConvert.ToString(Permissions);
			elem.Attributes.Append(XmlDoc.CreateAttribute("Inherited")).Value = System.Xml.XmlConvert.ToString(Inherited);
			return elem;
		}
		/// <summary>
		/// Reads back the same four attributes. A missing Order, Permissions or Inherited attribute
		/// reads as an empty string, which XmlConvert rejects with a FormatException.
		/// </summary>
		public override void LoadXML(System.Xml.XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			Description = Element.GetAttribute("Description");
			Order = System.Xml.XmlConvert.ToInt32(Element.GetAttribute("Order"));
			Permissions = System.Xml.XmlConvert.ToUInt64(Element.GetAttribute("Permissions"));
			Inherited = System.Xml.XmlConvert.ToBoolean(Element.GetAttribute("Inherited"));
		}
	}
}
