using Brabefen.Entities;
using System;
using System.Xml;

namespace Brabefen.Replicator.Entities
{
	[Serializable]
	public class ReplicatorUserEntity : EntityBase, IPlatformEntity, IUserEntity, IEntity
	{
		public const string ENTITY_ELEMENT_NAME = "UserEntity";

		/// <summary>
		/// Both remap flags and the normalization flag start as true for a newly constructed user.
		/// </summary>
		[NonSerialized]
		private bool _requiresDomainRemap = true;

		[NonSerialized]
		private bool _requiresRemap = true;

		[NonSerialized]
		private bool _eventRequiresUserNameNormalized = true;

		[NonSerialized]
		private bool _readOnly;

		[NonSerialized]
		private string _domain = string.Empty;

		[NonSerialized]
		private string _userName = string.Empty;

		[NonSerialized]
		private string _claimsToken = string.Empty;

		[NonSerialized]
		private object _platformEntity;

		public string DisplayName
		{
			get;
			set;
		}

		public string EmailAddress
		{
			get;
			set;
		}

		public string Notes
		{
			get;
			set;
		}

		public bool RequiresDomainRemap
		{
			get
			{
				return this._requiresDomainRemap;
			}
			set
			{
				this._requiresDomainRemap = value;
			}
		}

		public bool RequiresRemap
		{
			get
			{
				return this._requiresRemap;
			}
			set
			{
				this._requiresRemap = value;
			}
		}

		public bool EventRequiresUserNameNormalized
		{
			get
			{
				return this._eventRequiresUserNameNormalized;
			}
			set
			{
				this._eventRequiresUserNameNormalized = value;
			}
		}

		public bool ReadOnly
		{
			get
			{
				return this._readOnly;
			}
			set
			{
				this._readOnly = value;
			}
		}

		public string Domain
		{
			get
			{
				// The domain is taken from the first backslash-separated part only when there are
				// at least two parts. For example, "HQ\ops" gives "HQ", while "ops" leaves it
				// empty. An empty result is not cached, so it is recomputed on each read.
				if (string.IsNullOrEmpty(this._domain) && !string.IsNullOrEmpty(base.EntityName))
				{
					string[] strArrays = base.EntityName.Split(new char[] { '\\' });
					if (strArrays.Length > 1)
					{
						this._domain = strArrays[0];
					}
				}
				return this._domain;
			}
			set
			{
				this._domain = value;
			}
		}

		public string Id
		{
			get;
			set;
		}

		public bool? IsAdmin
		{
			get;
			set;
		}

		public bool? IsPlatformGroup
		{
			get;
			set;
		}

		public string MemberString
		{
			get
			{
				// Joins Id and DisplayName with ";#"; for example, Id "7" and DisplayName "Ops"
				// give "7;#Ops".
				return string.Concat(this.Id, ";#", this.DisplayName);
			}
		}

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

		public string UpdatedLoginName
		{
			get
			{
				// Built as claims prefix, then domain and a backslash, then the user name. For
				// example, prefix "p|" and EntityName "HQ\ops" give "p|HQ\ops".
				string claimsToken = this.ClaimsToken;
				if (!string.IsNullOrEmpty(this.Domain))
				{
					string domain = this.Domain;
					claimsToken = string.Concat(claimsToken, domain, "\\");
				}
				claimsToken = string.Concat(claimsToken, this.UserName);
				// A user name containing a colon replaces the whole built value, so "x:y" is
				// returned as is, with no prefix or domain.
				if (!string.IsNullOrEmpty(this.UserName) && this.UserName.IndexOf(":") > -1)
				{
					claimsToken = this.UserName;
				}
				return claimsToken;
			}
		}

		public string UserName
		{
			get
			{
				if (string.IsNullOrEmpty(this._userName) && !string.IsNullOrEmpty(base.EntityName))
				{
					// With more than two parts, as in "a\b\c", the user name is the second part
					// "b". A name with no backslash is used whole.
					string[] strArrays = base.EntityName.Split(new char[] { '\\' });
					if (strArrays.Length <= 1)
					{
						this._userName = strArrays[0];
					}
					else
					{
						this._userName = strArrays[1];
					}
				}
				return this._userName;
			}
			set
			{
				this._userName = value;
			}
		}

		public string ClaimsToken
		{
			get
			{
				return this._claimsToken;
			}
			set
			{
				this._claimsToken = value;
			}
		}

		public ReplicatorUserEntity()
		{
		}

		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string str = "UserEntity";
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
			// IsAdmin and IsPlatformGroup are written only for schema versions above 2, and only
			// when they hold a value.
			if (SchemaVersion > 2)
			{
				if (this.IsAdmin.HasValue)
				{
					xmlElements.Attributes.Append(XmlDoc.CreateAttribute("IsAdmin")).Value = XmlConvert.ToString(this.IsAdmin.Value);
				}
				if (this.IsPlatformGroup.HasValue)
				{
					xmlElements.Attributes.Append(XmlDoc.CreateAttribute("IsPlatformGroup")).Value = XmlConvert.ToString(this.IsPlatformGroup.Value);
				}
			}
			if (SaveContents)
			{
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("DisplayName")).Value = this.DisplayName;
				xmlElements.Attributes.Append(XmlDoc.CreateAttribute("EmailAddress")).Value = this.EmailAddress;
				// Notes is written only when it is non-null, so a missing Notes attribute stands
				// for null.
				if (SaveContents && this.Notes != null)
				{
					xmlElements.Attributes.Append(XmlDoc.CreateAttribute("Notes")).Value = this.Notes;
				}
			}
			return xmlElements;
		}

		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);
			// LoadXML reads every attribute whatever LoadContents is set to.
			this.DisplayName = XMLHelpers.GetAttributeValue<string>(Element, "DisplayName", false);
			this.EmailAddress = XMLHelpers.GetAttributeValue<string>(Element, "EmailAddress", false);
			// The results are wrapped in bool?, so after loading IsAdmin and IsPlatformGroup
			// always have a value, and a later save with schema version above 2 writes both.
			this.IsAdmin = new bool?(XMLHelpers.GetAttributeValue<bool>(Element, "IsAdmin", false));
			this.IsPlatformGroup = new bool?(XMLHelpers.GetAttributeValue<bool>(Element, "IsPlatformGroup", false));
			this.Notes = XMLHelpers.GetAttributeValue<string>(Element, "Notes", false);
		}
	}
}
