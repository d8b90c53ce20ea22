using System;
using System.Xml;
using System.Collections.Generic;
using Brabefen.Entities;
using Brabefen.Entities.SOM;

namespace Brabefen.Replicator.Entities
{
	/// <summary>
	/// GroupEntity describes a SharePoint group.
	/// </summary>
	[Serializable]
	public class ReplicatorGroupEntity: EntityBase, IGroupEntity, IPlatformEntity
	{
		#region Constants
		public const string ENTITY_ELEMENT_NAME = "GroupEntity";
		public const string USER_ENTITY_ELEMENT_NAME = "UserEntity";
		#endregion
		#region Constants
		public const string EMAIL = "EmailAddress";
		public const string DESCRIPTION = "Description";
		public const string MEMBERS_ONLY_VIEW = "MembersOnlyView";
		public const string MEMBERS_EDIT = "MembersEdit";
		public const string ALLOW_REQUESTS = "AllowRequests";
		public const string AUTO_ACCEPT = "AutoAccept";
		public const string ABOUT_ME = "AboutMe";
		public const string OWNER = "Owner";
		public const string USERS = "Users";
		public const string ENTITY_ID = "EntityId";
		#endregion

		#region Properties
		public IEntity Owner { get; set; }

		public string EmailAddress { get; set; }

		public string Description { get; set; }

		public bool MembersOnlyView { get; set; }

		public bool MembersEdit { get; set; }

		public bool AllowRequests { get; set; }

		public bool AutoAccept { get; set; }

		public string AboutMe { get; set; }

		public IUserEntity[] Users { get; set; }

		public string Id { get; set; }

		[NonSerialized]
		private object _platformEntity = null;
		#endregion

		#region Construction
		/// <summary>
		/// Create an instance of GroupEntity.
		/// </summary>
		public ReplicatorGroupEntity() {}
		#endregion

		#region Public XML Methods
		public string MemberString
		{
			get
			{
				// Builds the "ID;#name" lookup form; with Id 5 and name Owners this gives
				// "5;#Owners". A null Id yields ";#Owners".
				return (Id + ";#" + this.EntityName);
			}
		}
        #endregion

        #region IPlatformEntity Members

        public object PlatformEntity
		{
			get
			{
				return _platformEntity;
			}
			set
			{
				_platformEntity = value;
			}
		}

		#endregion

		#region XML
		/// <summary>
		/// Serialize the object state to XML.
		/// </summary>
		/// <param name="XmlDoc">
		/// XmlDocument which will be used when creating elements.
		/// </param>
		/// <param name="XmlNamespace">
		/// Namespace to which this element will be assigned.
		/// </param>
		/// <param name="ElementName">
		/// Name of element. If null, default is GroupEntity.
		/// </param>
		/// <param name="SchemaVersion">Identifies the schema version of the serialized XML document.</param>
		/// <param name="SaveContents">Identifies whether the full state of the entity should be serialized (metadata only if false).</param>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string sElementName = ENTITY_ELEMENT_NAME;
			if (!string.IsNullOrEmpty(ElementName)) sElementName = ElementName;

			XmlElement xeNode = base.SaveToXML(XmlDoc, XmlNamespace, sElementName, SchemaVersion, SaveContents);

			if(SaveContents)
			{
				// Null strings produce attributes with empty values, so on load they come back as
				// empty strings, not null.
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(EMAIL)).Value = this.EmailAddress;
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(DESCRIPTION)).Value = this.Description;
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(MEMBERS_ONLY_VIEW)).Value = XmlConvert.ToString(MembersOnlyView);
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(MEMBERS_EDIT)).Value = XmlConvert.ToString(MembersEdit);
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(ALLOW_REQUESTS)).Value = XmlConvert.ToString(AllowRequests);
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(AUTO_ACCEPT)).Value = XmlConvert.ToString(AutoAccept);
				xeNode.Attributes.Append(XmlDoc.CreateAttribute(ABOUT_ME)).Value = this.AboutMe;

				if(Owner != null)
				{
					XmlElement xeOwner = XMLHelpers.CreateElement(XmlDoc, OWNER, "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeOwner);
					// Owner and users are saved with SaveContents false, so only their identifying
					// metadata is kept, not their full state.
					XmlElement child = Owner.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false);
					xeOwner.AppendChild(child);
				}

				// An empty array writes no Users element, so it loads back as null rather than an
				// empty array.
				if(Users != null && Users.Length > 0)
				{
					XmlElement xeUsers = XMLHelpers.CreateElement(XmlDoc, USERS, "urn:Brabefen-Entities/1");
					xeNode.AppendChild(xeUsers);
					foreach(IUserEntity user in Users)
					{
						XmlElement child = user.SaveToXML(XmlDoc, "urn:Brabefen-Entities/1", string.Empty, SchemaVersion, false);
						xeUsers.AppendChild(child);
					}
				}
			}

			return xeNode;
		}

		/// <summary>
		/// Load the content of an XML element into the state of this entity.
		/// </summary>
		/// <param name="Element">XML element from which to load.</param>
		/// <param name="LoadContents">Identifies whether the full state of the entity should be loaded (metadata only if false).</param>
		/// <param name="EntityFactory">Object operable for constructing child entities.</param>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML (Element, LoadContents, EntityFactory);
			
			if(LoadContents)
			{
				if(Element.Attributes[EMAIL] != null) this.EmailAddress = Element.Attributes[EMAIL].Value;
				if(Element.Attributes[DESCRIPTION] != null) this.Description = Element.Attributes[DESCRIPTION].Value;
				if(Element.Attributes[MEMBERS_ONLY_VIEW] != null) this.MembersOnlyView = XmlConvert.ToBoolean(Element.Attributes[MEMBERS_ONLY_VIEW].Value);
				if(Element.Attributes[MEMBERS_EDIT] != null) this.MembersEdit = XmlConvert.ToBoolean(Element.Attributes[MEMBERS_EDIT].Value);
				if(Element.Attributes[ALLOW_REQUESTS] != null) this.AllowRequests = XmlConvert.ToBoolean(Element.Attributes[ALLOW_REQUESTS].Value);
				if(Element.Attributes[AUTO_ACCEPT] != null) this.AutoAccept = XmlConvert.ToBoolean(Element.Attributes[AUTO_ACCEPT].Value);
				if(Element.Attributes[ABOUT_ME] != null) this.AboutMe = Element.Attributes[ABOUT_ME].Value;

				if(Element[OWNER] != null)
				{
					XmlElement xeOwner = Element[OWNER];
					// Assumes the first child of Owner is an element; whitespace or a comment node
					// there would fail this cast.
					XmlElement xeEntity = (XmlElement) xeOwner.FirstChild;
					this.Owner = EntityFactory.CreateEntity(xeEntity.Name);
					// The owner is loaded metadata-only to match how it was saved.
					this.Owner.LoadXML(xeEntity, false, EntityFactory);
				}

				if(Element[USERS] != null)
				{
					System.Collections.Generic.List<IUserEntity> users = new System.Collections.Generic.List<IUserEntity>();
					foreach(XmlElement user in Element[USERS])
					{
						// Each child is created as a user entity whatever its element name, unlike
						// the owner, which uses the stored name.
						IUserEntity entUser = (IUserEntity) EntityFactory.CreateEntity(USER_ENTITY_ELEMENT_NAME);
						entUser.LoadXML(user, LoadContents, EntityFactory);
						users.Add(entUser);
					}

					// Leaves Users unchanged when the element has no children, keeping empty and
					// absent equivalent.
					if (users.Count > 0)
						this.Users = users.ToArray();
				}
			}
		}
		#endregion

	}
}
