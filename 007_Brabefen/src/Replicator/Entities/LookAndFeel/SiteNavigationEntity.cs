/*
 * Carries a site's navigation settings as a serializable entity that round-trips through XML.
 * SaveToXML writes scalar settings as attributes on one element and nested collections as child
 * elements, and LoadXML reads the same names back. Both methods first let EntityBase handle the
 * shared element data, then deal with the extra properties only when their contents flag is set.
 * Page navigation data, source lists and the navigation node are each saved and loaded by handing
 * off to their own entity types. The NonSerialized fields and their wrapper properties hold
 * runtime data that neither method here reads or writes.
 */
#region NameSpaces

using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Brabefen;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using Microsoft.Office.Server;
using Brabefen.Entities;

#endregion

namespace Brabefen.Replicator.Entities.LookAndFeel
{
	/// <summary>
	/// Binary serialization copies the public auto-property values along with the base state, but
	/// skips every field marked NonSerialized below.
	/// </summary>
	[Serializable]
	public class SiteNavigationEntity : EntityBase
	{
		#region Member Variables

		/// <summary>
		/// Element name that SaveToXML uses when the caller passes a null or empty ElementName.
		/// </summary>
		internal const string ENTITY_NAME = "SiteNavigationEntity";

		#region "xml Element Names"

		/// <summary>
		/// Each constant is used as the same name by both SaveToXML and LoadXML, so renaming one
		/// changes the XML format and stops older XML from loading that value.
		/// </summary>
		private const string INCLUDE_SUBSITES_IN_NAVIGATION_ELEMENT_NAME = "IncludeSubSitesInNavigation";
		private const string INCLUDE_PAGES_IN_NAVIGATION_ELEMENT_NAME = "IncludePagesInNavigation";
		private const string CURRENT_INCLUDE_SUBSITES_ELEMENT_NAME = "CurrentIncludeSubSites";
		private const string CURRENT_INCLUDE_PAGES_ELEMENT_NAME = "CurrentIncludePages";
		private const string CURRENT_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME = "CurrentDynamicChildLimit";
		private const string INHERIT_CURRENT_ELEMENT_NAME = "InheritCurrent";

		private const string GLOBAL_INCLUDE_SUBSITES_ELEMENT_NAME = "GlobalIncludeSubSites";
		private const string GLOBAL_INCLUDE_PAGES_ELEMENT_NAME = "GlobalIncludePages";
		private const string GLOBAL_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME = "GlobalDynamicChildLimit";
		private const string INHERIT_GLOBAL_ELEMENT_NAME = "InheritGlobal"; 
		private const string ORDERING_METHOD_ELEMENT_NAME = "OrderingMethod"; 
		private const string AUTOMATIC_SORTING_METHOD_ELEMENT_NAME = "AutomaticSortingMethod"; 
		private const string SORT_ASCENDING_ELEMENT_NAME = "SortAscending"; 
		private const string SHOW_SIBLINGS_ELEMENT_NAME = "ShowSiblings"; 
		private const string SHOW_RIBBON_ELEMENT_NAME = "ShowRibbon"; 
		private const string QUICK_LAUNCH_ENABLED_ELEMENT_NAME = "QuickLaunchEnabled"; 
		private const string TREE_VIEW_ENABLED_ELEMENT_NAME = "TreeViewEnabled";

		//This setting Determines if the Custom Publishing Navigation Settings will be set
		private const string SET_PUBLISHING_NAVIGATION_SETTINGS_ELEMENT_NAME = "SetPublishingNavigationSettings";
		/// <summary>
		/// The two URL strings are written only when non-empty, so loading such XML leaves these
		/// properties at whatever value they held before.
		/// </summary>
		private const string SOURCE_SERVER_SITE_URL_ELEMENT_NAME = "SourceServerSiteUrl";
		private const string SOURCE_SERVER_SITE_RELATIVE_URL_ELEMENT_NAME = "SourceServerSiteRelativeUrl";
		/// <summary>
		/// PageList becomes a child element holding one Page element per table entry; each Page
		/// holds a SiteNavigationDataUrl text element as the key and a SiteNavigationData entity
		/// element as the value.
		/// </summary>
		private const string PAGE_LIST_ELEMENT_NAME = "PageList";
		private const string PAGE = "Page";
		private const string SITE_NAVIGATION_DATA_URL = "SiteNavigationDataUrl";
		private const string SITE_NAVIGATION_DATA = "SiteNavigationData";
		/// <summary>
		/// SrcLists becomes a child element; each list is saved under the ListEntity name, but on
		/// load every child element is read as a list whatever its name.
		/// </summary>
		private const string SRC_LISTS_ELEMENT_NAME = "SrcLists";
		private const string LIST_ENTITY = "ListEntity";
		private const string ADD_GROUP_IF_MISSING_ELEMENT_NAME = "AddGroupIfMissing";
		private const string MERGE_LISTS_ELEMENT_NAME = "MergeLists";
		/// <summary>
		/// XML names are case-sensitive, so this lower-case-first name must match exactly on both
		/// save and load.
		/// </summary>
		private const string VALIDATE_LIST_URLS_ELEMENT_NAME = "validateListURLs";

		private const string USE_SHARED_NAVIGATION_ELEMENT_NAME = "UseSharedNavigation";
		private const string NAVIGATION_NODE_ELEMENT_NAME = "NavigationNode";
		private const string EID_ELEMENT_NAME = "Eid";
		private const string NAV_NODE_ROOT_TITLE_ELEMENT_NAME = "NavNodeRootTitle";
		private const string NAV_NODE_TITLE_ELEMENT_NAME = "NavNodeTitle";
		/// <summary>
		/// ModifiedDate is written with a fixed millisecond format, not the XmlConvert default
		/// round-trip form.
		/// </summary>
		private const string MODIFIED_DATE_ELEMENT_NAME = "ModifiedDate";

		//Determines if the node settings will apply to the publishing site itself, or the subsite pages
		private const string INHERIT_CURRENT_NAVIGATION_ELEMENT_NAME = "InheritCurrentNavigation";
		//Determines if the global navigation settings will be saved to the destination site collection.
		private const string INHERIT_GLOBAL_NAVIGATION_ELEMENT_NAME = "InheritGlobalNavigation";
		//global navigation source
		private const string GLOBAL_NAVIGATION_SOURCE_ELEMENT_NAME = "GlobalNavigationSource"; 
		//current navigation source
		private const string CURRENT_NAVIGATION_SOURCE_ELEMENT_NAME = "CurrentNavigationSource"; 

		#endregion


		/// <summary>
		/// Fields from here to the end of the region are runtime state that the save and load
		/// methods in this class never touch.
		/// </summary>
		[NonSerialized]
		string _SourceData = String.Empty;

		//Src data
		[NonSerialized]
		string _ItemName;
		//Src data
		[NonSerialized]
		int _ItemID;
		//Src data
		[NonSerialized]
		System.Guid _LocalFamilyId;
		//Src data
		[NonSerialized]
		System.Guid _ReplicationMapID;
		//this is the node for this scope
		[NonSerialized]
		Microsoft.SharePoint.Navigation.SPNavigationNode _SPNavigationNode;
		//Src data Missing Lists
		[NonSerialized]
		List<ReplicatorListEntity> _MissingLists;

		#endregion

		#region Public Parameter Properties


		/// <summary>
		/// LoadXML assigns a property only when its attribute is present, so a fresh instance
		/// loaded from sparse XML keeps the type default (false, 0 or null).
		/// </summary>
		public bool IncludeSubSitesInNavigation { get; set; }
		public bool IncludePagesInNavigation { get; set; }

		public bool CurrentIncludeSubSites { get; set; }
		public bool CurrentIncludePages { get; set; }
		/// <summary>
		/// Both child limits are stored as plain ints with no range check here; on load, a
		/// non-integer value makes XmlConvert.ToInt32 throw a FormatException.
		/// </summary>
		public int CurrentDynamicChildLimit { get; set; }
		public bool InheritCurrent { get; set; }

		public bool GlobalIncludeSubSites { get; set; }
		public bool GlobalIncludePages { get; set; }
		public int GlobalDynamicChildLimit { get; set; }
		public bool InheritGlobal { get; set; }

		/// <summary>
		/// OrderingMethod and AutomaticSortingMethod are raw ints; this class passes them through
		/// unchanged and does not check their values.
		/// </summary>
		public int OrderingMethod { get; set; }
		public int AutomaticSortingMethod { get; set; }
		public bool SortAscending { get; set; }
		public bool ShowSiblings { get; set; }
		public bool ShowRibbon { get; set; }
		public bool QuickLaunchEnabled { get; set; }
		public bool TreeViewEnabled { get; set; }

		public bool SetPublishingNavigationSettings { get; set; }
		public string SourceServerSiteUrl { get; set; }
		public string SourceServerSiteRelativeUrl { get; set; }
		/// <summary>
		/// Keys are written with ToString and read back as strings; every value must be a
		/// SiteNavigationDataEntity, because SaveToXML casts each one.
		/// </summary>
		public System.Collections.Hashtable PageList { get; set; }
		/// <summary>
		/// A null list writes no SrcLists element, while an empty list writes an empty one that
		/// loads back as an empty list.
		/// </summary>
		public List<ReplicatorListEntity> SrcLists { get; set; }
		public bool AddGroupIfMissing { get; set; }
		public bool MergeLists { get; set; }
		public bool validateListURLs { get; set; }

		public bool UseSharedNavigation { get; set; }
		/// <summary>
		/// Saved as a nested NavigationNode element only when not null; on load it is created only
		/// if that element exists.
		/// </summary>
		public NavigationNodeEntity NavNode { get; set; }
		public int Eid { get; set; }
		public string NavNodeRootTitle { get; set; }
		public string NavNodeTitle { get; set; }
		/// <summary>
		/// Round-tripping drops precision below milliseconds and any time-zone marker, because of
		/// the save format.
		/// </summary>
		public DateTime ModifiedDate { get; set; }

		public bool InheritCurrentNavigation { get; set; }
		public bool InheritGlobalNavigation { get; set; }
		/// <summary>
		/// A null source writes no attribute, and LoadXML sets it only when the attribute exists,
		/// so null survives a round trip into a fresh instance.
		/// </summary>
		public int? GlobalNavigationSource { get; set; }
		public int? CurrentNavigationSource { get; set; }

		#endregion

		#region helper Public Properties

		#region Meta Data Properties

		/// <summary>
		/// The meta data properties below are plain wrappers over the NonSerialized fields, so
		/// values set through them exist only on the live object.
		/// </summary>
		public string SourceData
		{
			get
			{
				return this._SourceData;
			}
			set
			{
				this._SourceData = value;
			}
		}

		public string ItemName
		{
			get
			{
				return this._ItemName;
			}
			set
			{
				this._ItemName = value;
			}
		}

		public int ItemID
		{
			get
			{
				return this._ItemID;
			}
			set
			{
				this._ItemID = value;
			}
		}

		public System.Guid LocalFamilyId
		{
			get
			{
				return this._LocalFamilyId;
			}
			set
			{
				this._LocalFamilyId = value;
			}
		}

		public System.Guid ReplicationMapID
		{
			get
			{
				return this._ReplicationMapID;
			}
			set
			{
				this._ReplicationMapID = value;
			}
		}

		//Src data
		public List<ReplicatorListEntity> MissingLists
		{
			get
			{
				return _MissingLists;
			}
			set
			{
				_MissingLists = value;
			}
		}

		/// <summary>
		/// Holds a live SharePoint SPNavigationNode object, which is neither saved to XML here nor
		/// binary serialized.
		/// </summary>
		public SPNavigationNode SPNavNode
		{
			get
			{
				return this._SPNavigationNode;
			}
			set
			{
				this._SPNavigationNode = value;
			}
		}

		#endregion

		#endregion

		#region public methods

		/// <summary>
		/// Builds the element through the base class first, then adds this entity's attributes and
		/// child elements to it and returns that same element.
		/// </summary>
		public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			#region save the xml doments and children

			//Save the basic parameters 
			string strName = ENTITY_NAME;
			// Default namespace for this element and all the child elements created here, used
			// when XmlNamespace is null or empty.
			string strNamespace = "urn:Brabefen-Replicator/1";

			// A caller-supplied name replaces ENTITY_NAME, so the same entity can be nested under
			// different element names.
			if (!string.IsNullOrEmpty(ElementName))
			{
				strName = ElementName;
			}

			if (!string.IsNullOrEmpty(XmlNamespace))
			{
				strNamespace = XmlNamespace;
			}

			//get the eleent information
			XmlElement ent = base.SaveToXML(XmlDoc, strNamespace, strName, SchemaVersion, SaveContents);

			// When SaveContents is false, the caller gets only the element from the base class,
			// with none of the settings below.
			if (SaveContents)
			{
				// Now add in the import specific parameters 

				ent.Attributes.Append(XmlDoc.CreateAttribute(INCLUDE_SUBSITES_IN_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.IncludeSubSitesInNavigation);
				// XmlConvert writes booleans as "true" or "false", which XmlConvert.ToBoolean in
				// LoadXML reads back.
				ent.Attributes.Append(XmlDoc.CreateAttribute(INCLUDE_SUBSITES_IN_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.IncludeSubSitesInNavigation);
				ent.Attributes.Append(XmlDoc.CreateAttribute(INCLUDE_PAGES_IN_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.IncludePagesInNavigation);

				ent.Attributes.Append(XmlDoc.CreateAttribute(CURRENT_INCLUDE_SUBSITES_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.CurrentIncludeSubSites);
				ent.Attributes.Append(XmlDoc.CreateAttribute(CURRENT_INCLUDE_PAGES_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.CurrentIncludePages);
				// XmlConvert formats ints without culture-specific separators; for example, 1500
				// is written as "1500", never "1,500".
				ent.Attributes.Append(XmlDoc.CreateAttribute(CURRENT_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.CurrentDynamicChildLimit);
				ent.Attributes.Append(XmlDoc.CreateAttribute(INHERIT_CURRENT_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.InheritCurrent);

				ent.Attributes.Append(XmlDoc.CreateAttribute(GLOBAL_INCLUDE_SUBSITES_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.GlobalIncludeSubSites);
				ent.Attributes.Append(XmlDoc.CreateAttribute(GLOBAL_INCLUDE_PAGES_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.GlobalIncludePages);
				ent.Attributes.Append(XmlDoc.CreateAttribute(GLOBAL_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME)).Value  = System.Xml.XmlConvert.ToString(this.GlobalDynamicChildLimit);
				ent.Attributes.Append(XmlDoc.CreateAttribute(INHERIT_GLOBAL_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.InheritGlobal); 

				ent.Attributes.Append(XmlDoc.CreateAttribute(ORDERING_METHOD_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.OrderingMethod); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(AUTOMATIC_SORTING_METHOD_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.AutomaticSortingMethod); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(SORT_ASCENDING_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.SortAscending); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(SHOW_SIBLINGS_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.ShowSiblings); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(SHOW_RIBBON_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.ShowRibbon); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(QUICK_LAUNCH_ENABLED_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.QuickLaunchEnabled); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(TREE_VIEW_ENABLED_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.TreeViewEnabled);

				ent.Attributes.Append(XmlDoc.CreateAttribute(SET_PUBLISHING_NAVIGATION_SETTINGS_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.SetPublishingNavigationSettings);
				// Empty strings are treated like null and omitted, so an empty URL loads back as
				// null rather than as an empty string.
				if (!String.IsNullOrEmpty(this.SourceServerSiteUrl))
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_SERVER_SITE_URL_ELEMENT_NAME)).Value = this.SourceServerSiteUrl;
				}
				if (!String.IsNullOrEmpty(this.SourceServerSiteRelativeUrl))
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(SOURCE_SERVER_SITE_RELATIVE_URL_ELEMENT_NAME)).Value = this.SourceServerSiteRelativeUrl;
				}
				// A null PageList writes no element at all, while an empty table writes an empty
				// PageList element.
				if (this.PageList != null)
				{
					XmlElement pageListElement = XMLHelpers.CreateElement(XmlDoc, PAGE_LIST_ELEMENT_NAME, strNamespace);
					// Hashtable enumeration order is not defined, so Page elements may appear in a
					// different order than entries were added.
					foreach (DictionaryEntry lookupData in this.PageList)
					{
						XmlElement element = XMLHelpers.CreateElement(XmlDoc, PAGE, strNamespace);
						element.AppendChild(XMLHelpers.CreateElement(XmlDoc, SITE_NAVIGATION_DATA_URL, strNamespace)).InnerText = lookupData.Key.ToString();
						// An entry whose value is not a SiteNavigationDataEntity throws
						// InvalidCastException here and aborts the whole save.
						SiteNavigationDataEntity node = (SiteNavigationDataEntity)lookupData.Value;
						// Each nested entity is saved with contents true, whatever SaveContents
						// was, though this code runs only when that flag is true anyway.
						element.AppendChild(node.SaveToXML(XmlDoc, strNamespace, SITE_NAVIGATION_DATA, SchemaVersion, true));
						pageListElement.AppendChild(element);
					}

					ent.AppendChild(pageListElement);
				}

				//save missing lists
				if (this.SrcLists != null)
				{
					// Each source list writes itself through its own SaveToXML under the
					// ListEntity name.
					XmlElement srcListsElement = XMLHelpers.CreateElement(XmlDoc, SRC_LISTS_ELEMENT_NAME, strNamespace);
					foreach (ReplicatorListEntity srcList in SrcLists)
					{
						srcListsElement.AppendChild(srcList.SaveToXML(XmlDoc, strNamespace, LIST_ENTITY, SchemaVersion, true));
					}
					ent.AppendChild(srcListsElement);
				}

				// These attributes are added after the child elements, which is harmless because
				// the reader looks up attributes and children by name, not position.
				ent.Attributes.Append(XmlDoc.CreateAttribute(ADD_GROUP_IF_MISSING_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.AddGroupIfMissing); 
				ent.Attributes.Append(XmlDoc.CreateAttribute(MERGE_LISTS_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.MergeLists);
				ent.Attributes.Append(XmlDoc.CreateAttribute(VALIDATE_LIST_URLS_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.validateListURLs);

				ent.Attributes.Append(XmlDoc.CreateAttribute(USE_SHARED_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.UseSharedNavigation);
				// The navigation node saves itself as a child element named NavigationNode, with
				// contents.
				if (this.NavNode != null)
				{
					ent.AppendChild(NavNode.SaveToXML(XmlDoc, strNamespace, NAVIGATION_NODE_ELEMENT_NAME, SchemaVersion, true));
				}
				// Eid is always written, so a zero Eid still appears as "0".
				ent.Attributes.Append(XmlDoc.CreateAttribute(EID_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.Eid);
				if (!String.IsNullOrEmpty(this.NavNodeRootTitle))
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(NAV_NODE_ROOT_TITLE_ELEMENT_NAME)).Value = this.NavNodeRootTitle;
				}
				if (!String.IsNullOrEmpty(this.NavNodeTitle))
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(NAV_NODE_TITLE_ELEMENT_NAME)).Value = this.NavNodeTitle;
				}
				// Example: a value of 12:34:56.7891234 is written as "…T12:34:56.789", and the
				// extra ticks are lost.
				ent.Attributes.Append(XmlDoc.CreateAttribute(MODIFIED_DATE_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.ModifiedDate, "yyyy-MM-ddTHH:mm:ss.fff");
				ent.Attributes.Append(XmlDoc.CreateAttribute(INHERIT_CURRENT_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.InheritCurrentNavigation);
				ent.Attributes.Append(XmlDoc.CreateAttribute(INHERIT_GLOBAL_NAVIGATION_ELEMENT_NAME)).Value = System.Xml.XmlConvert.ToString(this.InheritGlobalNavigation);
				
				// Written only when a value exists, which keeps a missing source distinct from a
				// source of 0.
				if (GlobalNavigationSource.HasValue)
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(GLOBAL_NAVIGATION_SOURCE_ELEMENT_NAME)).Value = GlobalNavigationSource.Value.ToString();
				}
				if (CurrentNavigationSource.HasValue)
				{
					ent.Attributes.Append(XmlDoc.CreateAttribute(CURRENT_NAVIGATION_SOURCE_ELEMENT_NAME)).Value = CurrentNavigationSource.Value.ToString();
				}				
			}
			// The returned element is not appended to XmlDoc here; the caller places it.
			return ent;
			#endregion
		}

		/// <summary>
		/// used when loading entities from the config file - this will be called to reconstruct the entity from the XML
		/// </summary>
		public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			//Load the main properties
			base.LoadXML(Element, LoadContents, EntityFactory);

			// With LoadContents false, only the base class data is loaded, and every property
			// below keeps its current value.
			if (LoadContents)
			{
				//Load the extra properties
				if (Element.Attributes[INCLUDE_SUBSITES_IN_NAVIGATION_ELEMENT_NAME] != null)
				{
					// XmlConvert.ToBoolean accepts "true", "false", "1" and "0"; any other text
					// throws a FormatException and stops the load.
					IncludeSubSitesInNavigation = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INCLUDE_SUBSITES_IN_NAVIGATION_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[INCLUDE_PAGES_IN_NAVIGATION_ELEMENT_NAME] != null)
				{
					IncludePagesInNavigation = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INCLUDE_PAGES_IN_NAVIGATION_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[CURRENT_INCLUDE_SUBSITES_ELEMENT_NAME] != null)
				{
					CurrentIncludeSubSites = System.Xml.XmlConvert.ToBoolean(Element.Attributes[CURRENT_INCLUDE_SUBSITES_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[CURRENT_INCLUDE_PAGES_ELEMENT_NAME] != null)
				{
					CurrentIncludePages = System.Xml.XmlConvert.ToBoolean(Element.Attributes[CURRENT_INCLUDE_PAGES_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[CURRENT_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME] != null)
				{
					CurrentDynamicChildLimit = System.Xml.XmlConvert.ToInt32(Element.Attributes[CURRENT_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[INHERIT_CURRENT_ELEMENT_NAME] != null)
				{
					InheritCurrent = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INHERIT_CURRENT_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[GLOBAL_INCLUDE_SUBSITES_ELEMENT_NAME] != null)
				{
					GlobalIncludeSubSites = System.Xml.XmlConvert.ToBoolean(Element.Attributes[GLOBAL_INCLUDE_SUBSITES_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[GLOBAL_INCLUDE_PAGES_ELEMENT_NAME] != null)
				{
					GlobalIncludePages = System.Xml.XmlConvert.ToBoolean(Element.Attributes[GLOBAL_INCLUDE_PAGES_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[GLOBAL_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME] != null)
				{
					GlobalDynamicChildLimit = System.Xml.XmlConvert.ToInt32(Element.Attributes[GLOBAL_DYNAMIC_CHILD_LIMIT_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[INHERIT_GLOBAL_ELEMENT_NAME] != null)
				{
					InheritGlobal = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INHERIT_GLOBAL_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[ORDERING_METHOD_ELEMENT_NAME] != null)
				{
					OrderingMethod = System.Xml.XmlConvert.ToInt32(Element.Attributes[ORDERING_METHOD_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[AUTOMATIC_SORTING_METHOD_ELEMENT_NAME] != null)
				{
					AutomaticSortingMethod = System.Xml.XmlConvert.ToInt32(Element.Attributes[AUTOMATIC_SORTING_METHOD_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[SORT_ASCENDING_ELEMENT_NAME] != null)
				{
					SortAscending = System.Xml.XmlConvert.ToBoolean(Element.Attributes[SORT_ASCENDING_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[SHOW_SIBLINGS_ELEMENT_NAME] != null)
				{
					ShowSiblings = System.Xml.XmlConvert.ToBoolean(Element.Attributes[SHOW_SIBLINGS_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[SHOW_RIBBON_ELEMENT_NAME] != null)
				{
					ShowRibbon = System.Xml.XmlConvert.ToBoolean(Element.Attributes[SHOW_RIBBON_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[QUICK_LAUNCH_ENABLED_ELEMENT_NAME] != null)
				{
					QuickLaunchEnabled = System.Xml.XmlConvert.ToBoolean(Element.Attributes[QUICK_LAUNCH_ENABLED_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[TREE_VIEW_ENABLED_ELEMENT_NAME] != null)
				{
					TreeViewEnabled = System.Xml.XmlConvert.ToBoolean(Element.Attributes[TREE_VIEW_ENABLED_ELEMENT_NAME].Value);
				}

				if (Element.Attributes[SET_PUBLISHING_NAVIGATION_SETTINGS_ELEMENT_NAME] != null)
				{
					SetPublishingNavigationSettings = System.Xml.XmlConvert.ToBoolean(Element.Attributes[SET_PUBLISHING_NAVIGATION_SETTINGS_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[SOURCE_SERVER_SITE_URL_ELEMENT_NAME] != null)
				{
					// String attributes are copied as they are, so an empty attribute value sets
					// the property to an empty string.
					SourceServerSiteUrl = Element.Attributes[SOURCE_SERVER_SITE_URL_ELEMENT_NAME].Value;
				}
				if (Element.Attributes[SOURCE_SERVER_SITE_RELATIVE_URL_ELEMENT_NAME] != null)
				{
					SourceServerSiteRelativeUrl = Element.Attributes[SOURCE_SERVER_SITE_RELATIVE_URL_ELEMENT_NAME].Value;
				}
				// The indexer returns the first child element whose name matches, or null when
				// none does.
				XmlElement pageListNode = Element[PAGE_LIST_ELEMENT_NAME];
				if (pageListNode != null)
				{
					// A new table replaces any PageList set before the load, so entries are not
					// merged.
					this.PageList = new System.Collections.Hashtable();
					// Each child node is cast to XmlElement, so the PageList element should
					// contain only elements.
					foreach (XmlElement element in pageListNode.ChildNodes)
					{
						// A Page missing its URL or its data element is skipped without an error.
						if (element[SITE_NAVIGATION_DATA_URL] != null)
						{
							string key = element[SITE_NAVIGATION_DATA_URL].InnerText;
							if (element[SITE_NAVIGATION_DATA] != null)
							{
								SiteNavigationDataEntity siteNavNode = new SiteNavigationDataEntity();
								siteNavNode.LoadXML(element[SITE_NAVIGATION_DATA], LoadContents, EntityFactory);
								// Hashtable.Add throws ArgumentException on a key already present,
								// so two Page entries with the same URL make the load fail.
								this.PageList.Add(key, siteNavNode);
							}
						}
					}
				}

				//load missing lists
				XmlElement srcListsNode = Element[SRC_LISTS_ELEMENT_NAME];
				if (srcListsNode != null)
				{
					// As with PageList, any existing SrcLists is replaced, not merged.
					this.SrcLists = new List<ReplicatorListEntity>();
					foreach (XmlElement element in srcListsNode.ChildNodes)
					{
						if (element != null)
						{
							// Each child element is loaded as a list entity without checking its
							// element name.
							ReplicatorListEntity siteNavNode = new ReplicatorListEntity();
							siteNavNode.LoadXML(element, LoadContents, EntityFactory);
							this.SrcLists.Add(siteNavNode);
						}
					}
				}

				//load thre rest
				if (Element.Attributes[ADD_GROUP_IF_MISSING_ELEMENT_NAME] != null)
				{
					// Missing flags keep their current values, so defaults set before LoadXML
					// survive when the XML omits them.
					this.AddGroupIfMissing = System.Xml.XmlConvert.ToBoolean(Element.Attributes[ADD_GROUP_IF_MISSING_ELEMENT_NAME].Value); 
				}

				if (Element.Attributes[MERGE_LISTS_ELEMENT_NAME] != null)
				{
					this.MergeLists = XmlConvert.ToBoolean(Element.Attributes[MERGE_LISTS_ELEMENT_NAME].Value);
				}

				if (Element.Attributes[VALIDATE_LIST_URLS_ELEMENT_NAME] != null)
				{
					this.validateListURLs = XmlConvert.ToBoolean(Element.Attributes[VALIDATE_LIST_URLS_ELEMENT_NAME].Value);
				}

				if (Element.Attributes[USE_SHARED_NAVIGATION_ELEMENT_NAME] != null)
				{
					this.UseSharedNavigation = System.Xml.XmlConvert.ToBoolean(Element.Attributes[USE_SHARED_NAVIGATION_ELEMENT_NAME].Value);
				}

				// The navigation node is looked up by its child element name, matching what
				// SaveToXML writes.
				XmlElement navNodeElement = Element[NAVIGATION_NODE_ELEMENT_NAME];
				if (navNodeElement != null)
				{
					NavNode = new NavigationNodeEntity();
					// The node always loads its own contents, which matches SaveToXML always
					// saving them.
					this.NavNode.LoadXML(navNodeElement, true, EntityFactory);
				}
				if (Element.Attributes[EID_ELEMENT_NAME] != null)
				{
					Eid = System.Xml.XmlConvert.ToInt32(Element.Attributes[EID_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[NAV_NODE_ROOT_TITLE_ELEMENT_NAME] != null)
				{
					NavNodeRootTitle = Element.Attributes[NAV_NODE_ROOT_TITLE_ELEMENT_NAME].Value;
				}
				if (Element.Attributes[NAV_NODE_TITLE_ELEMENT_NAME] != null)
				{
					NavNodeTitle = Element.Attributes[NAV_NODE_TITLE_ELEMENT_NAME].Value;
				}
				if (Element.Attributes[MODIFIED_DATE_ELEMENT_NAME] != null)
				{
					// Parses the millisecond-precision text written by SaveToXML; any text
					// XmlConvert cannot parse throws a FormatException.
					ModifiedDate = System.Xml.XmlConvert.ToDateTime(Element.Attributes[MODIFIED_DATE_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[INHERIT_CURRENT_NAVIGATION_ELEMENT_NAME] != null)
				{
					InheritCurrentNavigation = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INHERIT_CURRENT_NAVIGATION_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[INHERIT_GLOBAL_NAVIGATION_ELEMENT_NAME] != null)
				{
					InheritGlobalNavigation = System.Xml.XmlConvert.ToBoolean(Element.Attributes[INHERIT_GLOBAL_NAVIGATION_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[GLOBAL_NAVIGATION_SOURCE_ELEMENT_NAME] != null)
				{
					// Assigned only when the attribute exists, so a missing attribute leaves the
					// nullable value unchanged.
					this.GlobalNavigationSource = XmlConvert.ToInt32(Element.Attributes[GLOBAL_NAVIGATION_SOURCE_ELEMENT_NAME].Value);
				}
				if (Element.Attributes[CURRENT_NAVIGATION_SOURCE_ELEMENT_NAME] != null)
				{
					this.CurrentNavigationSource = XmlConvert.ToInt32(Element.Attributes[CURRENT_NAVIGATION_SOURCE_ELEMENT_NAME].Value);
				}
			}

		}

		#endregion
	}
}
