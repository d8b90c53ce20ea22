#region Imports

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using Brabefen.Entities;

#endregion

namespace Brabefen.Replicator.Entities.LookAndFeel
{
	/// <summary>
	/// Object used to store web part connection information from the source environment
	/// </summary>
	[Serializable]
    public class WebPartConnectionEntity : EntityBase, IPlatformEntity
    {
        #region Fields

		/// <summary>
		/// XML element name for WebPartConnectionEntities as they are saved via GetLookAndFeel or saved to the migration state file
		/// </summary>
		private const string ENTITY_ELEMENT_NAME = "WebPartConnectionEntity";
		private const string PROVIDER_CONNECTION_POINT_ID_ATTRIBUTE_NAME = "ProviderConnectionPointId";
		private const string PROVIDER_ID_ATTRIBUTE_NAME = "ProviderId";
		private const string PROVIDER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME = "ProviderWebPartTypeName";
		private const string PROVIDER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME = "ProviderWebPartAssemblyName";
		private const string PROVIDER_WEB_PART_TITLE_ATTRIBUTE_NAME = "ProviderWebPartTitle";
		private const string PROVIDER_ZONE_ID_ATTRIBUTE_NAME = "ProviderZoneId";
		private const string PROVIDER_ZONE_INDEX_ATTRIBUTE_NAME = "ProviderZoneIndex";
		private const string PROVIDER_LIST_NAME_ATTRIBUTE_NAME = "ProviderListName";
		private const string PROVIDER_FIELD_NAMES_ATTRIBUTE_NAME = "ProviderFieldNames";
		private const string CONSUMER_CONNECTION_POINT_ID_ATTRIBUTE_NAME = "ConsumerConnectionPointId";
        private const string CONSUMER_ID_ATTRIBUTE_NAME = "ConsumerId";
		private const string CONSUMER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME = "ConsumerWebPartTypeName";
		private const string CONSUMER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME = "ConsumerWebPartAssemblyName";
		private const string CONSUMER_WEB_PART_TITLE_ATTRIBUTE_NAME = "ConsumerWebPartTitle";
		private const string CONSUMER_ZONE_ID_ATTRIBUTE_NAME = "ConsumerZoneId";
        private const string CONSUMER_ZONE_INDEX_ATTRIBUTE_NAME = "ConsumerZoneIndex";
        private const string CONSUMER_LIST_NAME_ATTRIBUTE_NAME = "ConsumerListName";
        private const string CONSUMER_FIELD_NAMES_ATTRIBUTE_NAME = "ConsumerFieldNames";
		private const string FILE_LEVEL_ATTRIBUTE_NAME = "FileLevel";
		private const string CONNECTION_TYPE_ATTRIBUTE_NAME = "ConnectionType";

        /// <summary>
        /// The entity's platform entity
        /// </summary>
		[NonSerialized]
        private object _platformEntity;
        /// <summary>
        /// Get the ID of the provider web part connection point
        /// </summary>
        public string ProviderConnectionPointId
        {
            get;
            set;
        }
		/// <summary>
		/// Get the ID of the provider web part
		/// </summary>
		public string ProviderId
		{
			get;
			set;
		}
        /// <summary>
        /// Get the type of the provider web part.
        /// </summary>
		public Type ProviderWebPartType
		{
			get;
			set;
		}
		/// <summary>
		/// Get the title of the provider web part -- used when attempting to identify the correct web part at the target
		/// </summary>
		public string ProviderWebPartTitle
		{
			get; 
			set;
		}
		/// <summary>
		/// Get the identifier of the zone the provider web part is in at the source
		/// </summary>
		public string ProviderZoneId
		{
			get;
			set;
		}
		/// <summary>
		/// Get the index of the zone that the provider web part is in at the source
		/// </summary>
		public int ProviderZoneIndex
		{
			get;
			set;
		}
        /// <summary>
        /// Name of the provider list.
        /// </summary>
        public string ProviderListName
        {
            get;
            set;
        }
        /// <summary>
        /// List of the provider field names.
        /// </summary>
        public string[] ProviderFieldNames
        {
            get;
            set;
        }
        /// <summary>
        /// Get the ID of the consumer web part connection point
        /// </summary>
        public string ConsumerConnectionPointId
		{
			get;
			set;
		}
        /// <summary>
        /// Get the ID of the consumer web part 
        /// </summary>
		public string ConsumerId
		{
			get;
			set;
		}
        /// <summary>
        /// Get the type of the consumer web part
        /// </summary>
		public Type ConsumerWebPartType
		{
			get;
			set;
		}
        /// <summary>
        /// Get the title of the consumer web part -- used when attempting to identify the correct web part at the target
        /// </summary>
		public string ConsumerWebPartTitle
		{
			get;
			set;
		}
		/// <summary>
		/// Get the identifier of the zone the consumer web part is in at the source
		/// </summary>
		public string ConsumerZoneId
		{
			get;
			set;
		}
		/// <summary>
		/// Get the index of the zone that the consumer web part is in at the source -- used to identify the correct insertion spot at the target
		/// </summary>
		public int ConsumerZoneIndex
		{
			get;
			set;
		}
        /// <summary>
        /// Name of the consumer list.
        /// </summary>
        public string ConsumerListName
        {
            get;
            set;
        }
        /// <summary>
        /// List of the consumer field names.
        /// </summary>
        public string[] ConsumerFieldNames
        {
            get;
            set;
        }
		/// <summary>
		/// Get the file level of the web part page that contains the consumer web part
		/// </summary>
		public int FileLevel
		{
			get;
			set;
		}
		/// <summary>
		/// ConnectionType for this connection
		/// </summary>
		public string ConnectionType
		{
			get;
			set;
		}
		/// <summary>
		/// Get/set the platform entity that this entity represents
		/// </summary>
		public object PlatformEntity
		{
			get { return _platformEntity; }
			set { _platformEntity = value; }
		}
        #endregion
        #region IEntity Members

		/// <summary>
		/// Serialize this entity into its XML representation
		/// </summary>
		/// <param name="XmlDoc">XML document to serialize this entity into</param>
		/// <param name="XmlNamespace">XML namespace to use (not necessarily applicable to all implementations)</param>
		/// <param name="ElementName">The node name to use when serializing this entity. For simplicity's
		/// sake, this MAY include the namespace prefix, ie., if specified "rep", then the name would
		/// be rep:ElementName</param>
		/// <param name="SchemaVersion">Version number of the schema required to serve this request</param>
		/// <param name="SaveContents">Whether to save the contents of this entity along with its
		/// metadata; this parameter is included because a given entity may or may not know how to
		/// serialize its fields. In those cases, this parameter will not apply.</param>
		/// <returns>XmlElement generated</returns>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string ThisElementName = ENTITY_ELEMENT_NAME;
			if (!String.IsNullOrEmpty(ElementName))
				ThisElementName = ElementName;

			// An element name that already carries a prefix is kept as is; otherwise the "rep"
			// prefix is added, so "WebPartConnection" becomes "rep:WebPartConnection".
			if (ThisElementName.IndexOf(':') == -1)
				ThisElementName = String.Format("{0}:{1}", "rep", ThisElementName);

			XmlElement toReturn = base.SaveToXML(XmlDoc, XmlNamespace, ThisElementName, SchemaVersion, SaveContents);

			// SaveContents gates only the provider attributes; the consumer attributes, FileLevel
			// and ConnectionType below are written whether it is true or false.
			if(SaveContents)
			{
                if (ProviderConnectionPointId != null)
                    toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_CONNECTION_POINT_ID_ATTRIBUTE_NAME)).Value = ProviderConnectionPointId;
				if(ProviderId != null)
					toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_ID_ATTRIBUTE_NAME)).Value = ProviderId;
				if (ProviderWebPartType != null)
				{
					// Both the assembly full name and the type full name are written so that
					// LoadXML can reload the type with Assembly.Load followed by GetType.
					toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME)).Value = ProviderWebPartType.Assembly.FullName;
					toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME)).Value = ProviderWebPartType.FullName;
				}
				if(ProviderWebPartTitle != null)
					toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_WEB_PART_TITLE_ATTRIBUTE_NAME)).Value = ProviderWebPartTitle;
				if (ProviderZoneId != null)
					toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_ZONE_ID_ATTRIBUTE_NAME)).Value = ProviderZoneId;
                // The zone index is an int and is always written, so an unset value goes out as
                // "0" and comes back as 0 rather than as absent.
                toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_ZONE_INDEX_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ProviderZoneIndex);
                if (ProviderListName != null)
                    toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_LIST_NAME_ATTRIBUTE_NAME)).Value = ProviderListName;
                // Field names are joined with "|", so {"Title","Status"} becomes "Title|Status". A
                // name that itself contains "|" splits into two names on load, and an empty array
                // is written as "" and read back as one empty name.
                if (ProviderFieldNames != null)
                    toReturn.Attributes.Append(XmlDoc.CreateAttribute(PROVIDER_FIELD_NAMES_ATTRIBUTE_NAME)).Value = String.Join("|", ProviderFieldNames);
            }

            // The consumer block sits outside the SaveContents check, so a save without contents
            // still writes every consumer attribute.
            if (ConsumerConnectionPointId != null)
                toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_CONNECTION_POINT_ID_ATTRIBUTE_NAME)).Value = ConsumerConnectionPointId;
            if(ConsumerId != null)
			toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_ID_ATTRIBUTE_NAME)).Value = ConsumerId;
			if (ConsumerWebPartType != null)
			{
				toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME)).Value = ConsumerWebPartType.Assembly.FullName;
				toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME)).Value = ConsumerWebPartType.FullName;
			}
			if (ConsumerWebPartTitle != null)
				toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_WEB_PART_TITLE_ATTRIBUTE_NAME)).Value = ConsumerWebPartTitle;
			if (ConsumerZoneId != null)
				toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_ZONE_ID_ATTRIBUTE_NAME)).Value = ConsumerZoneId;
            toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_ZONE_INDEX_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(ConsumerZoneIndex);
            if (ConsumerListName != null)
                toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_LIST_NAME_ATTRIBUTE_NAME)).Value = ConsumerListName;
            if (ConsumerFieldNames != null)
                toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONSUMER_FIELD_NAMES_ATTRIBUTE_NAME)).Value = String.Join("|", ConsumerFieldNames);
            // FileLevel is always written, even when it was never set, in which case it goes out
            // as "0".
            toReturn.Attributes.Append(XmlDoc.CreateAttribute(FILE_LEVEL_ATTRIBUTE_NAME)).Value = XmlConvert.ToString(FileLevel);
			if (ConnectionType != null)
				toReturn.Attributes.Append(XmlDoc.CreateAttribute(CONNECTION_TYPE_ATTRIBUTE_NAME)).Value = ConnectionType;

			return toReturn;
		}

		/// <summary>
		/// Read a serialized entity from its XML representation
		/// </summary>
		/// <param name="Element">XML representation to reconstitute from</param>
		/// <param name="LoadContents">Whether to load the files' actual contents</param>
		/// <param name="EntityFactory">Entity factory to use when loading entities contained in this entity</param>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			// The base entity state is loaded first; every attribute below is read only when
			// LoadContents is true, unlike the save side, which writes consumer data either way.
			base.LoadXML(Element, LoadContents, EntityFactory);

			if(LoadContents)
			{
				//Get the provider properties first

				//Get the provider connection point ID
				if(Element.Attributes[PROVIDER_CONNECTION_POINT_ID_ATTRIBUTE_NAME] != null)
					this.ProviderConnectionPointId = Element.Attributes[PROVIDER_CONNECTION_POINT_ID_ATTRIBUTE_NAME].Value;

				// Get the provider ID and type
				if (Element.Attributes[PROVIDER_ID_ATTRIBUTE_NAME] != null)
					this.ProviderId = Element.Attributes[PROVIDER_ID_ATTRIBUTE_NAME].Value;
				// These stay empty when an attribute is missing, and the type is then left null
				// instead of being loaded.
				string providerWebPartAssemblyName = String.Empty;
				string providerWebPartTypeName = String.Empty;
				if (Element.Attributes[PROVIDER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME] != null)
					providerWebPartAssemblyName = Element.Attributes[PROVIDER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[PROVIDER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME] != null)
					providerWebPartTypeName = Element.Attributes[PROVIDER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME].Value;
				// TypeLoadException and FileNotFoundException are caught, which leaves
				// ProviderWebPartType null. An assembly that is found but cannot be loaded raises
				// a different exception, and that one escapes this method.
				try
				{
					if (!String.IsNullOrEmpty(providerWebPartAssemblyName) && !String.IsNullOrEmpty(providerWebPartTypeName))
					{
						Assembly providerAssembly = Assembly.Load(providerWebPartAssemblyName);
						this.ProviderWebPartType = providerAssembly.GetType(providerWebPartTypeName, true);
					}
				}
				catch (TypeLoadException)
				{
					//do nothing, the type could not be loaded
				}
				catch (System.IO.FileNotFoundException)
				{
					//do nothing, the assembly is not installed
				}
				if (Element.Attributes[PROVIDER_WEB_PART_TITLE_ATTRIBUTE_NAME] != null)
					this.ProviderWebPartTitle = Element.Attributes[PROVIDER_WEB_PART_TITLE_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[PROVIDER_ZONE_ID_ATTRIBUTE_NAME] != null)
					this.ProviderZoneId = Element.Attributes[PROVIDER_ZONE_ID_ATTRIBUTE_NAME].Value;
                // XmlConvert.ToInt32 throws on a non-numeric value; a missing attribute leaves the
                // property at its current value.
                if(Element.Attributes[PROVIDER_ZONE_INDEX_ATTRIBUTE_NAME] != null)
                    this.ProviderZoneIndex = XmlConvert.ToInt32(Element.Attributes[PROVIDER_ZONE_INDEX_ATTRIBUTE_NAME].Value);
                if(Element.Attributes[PROVIDER_LIST_NAME_ATTRIBUTE_NAME] != null)
                    this.ProviderListName = Element.Attributes[PROVIDER_LIST_NAME_ATTRIBUTE_NAME].Value;
                // Split always returns at least one element, so an empty attribute yields a single
                // empty string rather than an empty array.
                if(Element.Attributes[PROVIDER_FIELD_NAMES_ATTRIBUTE_NAME] != null)
                    this.ProviderFieldNames = Element.Attributes[PROVIDER_FIELD_NAMES_ATTRIBUTE_NAME].Value.Split('|');

				// Get the consumer connection point ID
				if(Element.Attributes[CONSUMER_CONNECTION_POINT_ID_ATTRIBUTE_NAME] != null)
					this.ConsumerConnectionPointId = Element.Attributes[CONSUMER_CONNECTION_POINT_ID_ATTRIBUTE_NAME].Value;
                
                //Get the consumer ID and type
                if (Element.Attributes[CONSUMER_ID_ATTRIBUTE_NAME] != null)
                    this.ConsumerId = Element.Attributes[CONSUMER_ID_ATTRIBUTE_NAME].Value;
                string consumerWebPartAssemblyName = String.Empty;
				string consumerWebPartTypeName = String.Empty;
				if (Element.Attributes[CONSUMER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME] != null)
					consumerWebPartAssemblyName = Element.Attributes[CONSUMER_WEB_PART_ASSEMBLY_NAME_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[CONSUMER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME] != null)
					consumerWebPartTypeName = Element.Attributes[CONSUMER_WEB_PART_TYPE_NAME_ATTRIBUTE_NAME].Value;
				// The consumer type is restored the same way as the provider type.
				try
				{
					if (!String.IsNullOrEmpty(consumerWebPartAssemblyName) && !String.IsNullOrEmpty(consumerWebPartTypeName))
					{
						Assembly consumerAssembly = Assembly.Load(consumerWebPartAssemblyName);
						this.ConsumerWebPartType = consumerAssembly.GetType(consumerWebPartTypeName, true);
					}
				}
				catch (TypeLoadException)
				{
					//do nothing, the type could not be loaded
				}
				catch (System.IO.FileNotFoundException)
				{
					//do nothing, the assembly is not installed
				}
				if (Element.Attributes[CONSUMER_WEB_PART_TITLE_ATTRIBUTE_NAME] != null)
					this.ConsumerWebPartTitle = Element.Attributes[CONSUMER_WEB_PART_TITLE_ATTRIBUTE_NAME].Value;
				if (Element.Attributes[CONSUMER_ZONE_ID_ATTRIBUTE_NAME] != null)
					this.ConsumerZoneId = Element.Attributes[CONSUMER_ZONE_ID_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[CONSUMER_ZONE_INDEX_ATTRIBUTE_NAME] != null)
                    this.ConsumerZoneIndex = XmlConvert.ToInt32(Element.Attributes[CONSUMER_ZONE_INDEX_ATTRIBUTE_NAME].Value);
                if (Element.Attributes[CONSUMER_LIST_NAME_ATTRIBUTE_NAME] != null)
                    this.ConsumerListName = Element.Attributes[CONSUMER_LIST_NAME_ATTRIBUTE_NAME].Value;
                if (Element.Attributes[CONSUMER_FIELD_NAMES_ATTRIBUTE_NAME] != null)
                    this.ConsumerFieldNames = Element.Attributes[CONSUMER_FIELD_NAMES_ATTRIBUTE_NAME].Value.Split('|');
                // FileLevel and ConnectionType are read inside the LoadContents block, even though
                // SaveToXML writes them without checking SaveContents.
                if (Element.Attributes[FILE_LEVEL_ATTRIBUTE_NAME] != null)
					this.FileLevel = XmlConvert.ToInt32(Element.Attributes[FILE_LEVEL_ATTRIBUTE_NAME].Value);
				if (Element.Attributes[CONNECTION_TYPE_ATTRIBUTE_NAME] != null)
					this.ConnectionType = Element.Attributes[CONNECTION_TYPE_ATTRIBUTE_NAME].Value;
			}
		} 
		#endregion
	}
}
