/*
 * Reads web parts from a source page into replication entities, then recreates, updates and places
 * them on a target page through the SharePoint limited web part manager. FillEntity records layout
 * metadata, the reflected serializable properties and a per-type custom property bag, with each
 * part gated by the fill-level flags. CreateEntity decides from host settings and type support
 * whether to build a new web part instance. UpdateEntity copies the recorded properties onto the
 * target part, rebases URLs and list ids, adds or saves and moves the part, and hands off to
 * per-type handlers. Those handlers are found by loading a connection type by name and invoking
 * its GetSupportedWebPart method with the web part's type name, a pattern several methods repeat.
 */
using System;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Reflection;

using Brabefen.Entities;
using Brabefen.Entities.SOM;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.LookAndFeel;
using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.Connections.SOM.Interfaces;
using Brabefen.EntityOperations.SOM.Utilities;
using Brabefen.EntityOperations.SOM.FieldTypes;
using Lorvevex.Replicator.Utilities;


using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Publishing;
using System.Linq;
using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

namespace Brabefen.EntityOperations.SOM.LookAndFeel
{
	/// <summary>
	/// Operation handler for web part entities. Create returns the platform-specific class for the
	/// running major version. Subclasses can hook in through remapWebPartType and
	/// updateWebPartCache, which do nothing here.
	/// </summary>
	public class WebPartOperations : OperationBase
	{	
		#region Variable Declarations

		#region Custom Web Part Properties

		// Constructed Property Name
		private const string LIST_TEMPLATE_TYPE_CUSTOM_WEB_PART_PROPERTY_BAG_PROPERTY_NAME = "ListTemplateType";
		private const string PP_VIEW_CUSTOM_WEB_PART_PROPERTY_BAG_PROPERTY_NAME = "ppView";
		#endregion

		/// <summary>
		/// Compared without regard to case in CreateEntity; a part of this type is never
		/// instantiated, even when the unsupported-parts setting is on.
		/// </summary>
		private const string MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERROR_WEB_PART_TYPE_NAME = "Microsoft.SharePoint.WebPartPages.ErrorWebPart";
		/// <summary>
		/// For this type and the next one, UpdateEntity rebases the ListURL, TitleUrl and
		/// DetailLink values but then does not apply them.
		/// </summary>
		private const string MICROSOFT_SHAREPOINT_PORTAL_WEBCONTROLS_KPI_LIST_WEB_PART_TYPE_NAME = "Microsoft.SharePoint.Portal.WebControls.KPIListWebPart";
		private const string MICROSOFT_SHAREPOINT_PORTAL_WEBCONTROLS_INDICATOR_WEB_PART_TYPE_NAME = "Microsoft.SharePoint.Portal.WebControls.IndicatorWebpart";
		/// <summary>
		/// Matched as a substring of a value's type name in UpdateEntity, to find values that must
		/// be resolved against the target site before they are set.
		/// </summary>
		private const string TARGET_TO_FIELD_PROPERTY_VALUE_TYPE_NAME = "TargetToField";
		/// <summary>
		/// ID, ClientID and UniqueID are skipped when properties are copied onto the target part,
		/// so the source's identity values never overwrite the target's.
		/// </summary>
		private const string ID_PROPERTY_NAME = "ID";
		private const string CLIENT_ID_PROPERTY_NAME = "ClientID";
		private const string UNIQUE_ID_PROPERTY_NAME = "UniqueID";
		/// <summary>
		/// The values of these three URL properties are rebased from the source web path to the
		/// target web path in UpdateEntity.
		/// </summary>
		private const string LIST_URL_PROPERTY_NAME = "ListURL";
		private const string CONTROLS_PROPERTY_NAME = "Controls";
		private const string TITLE_URL_PROPERTY_NAME = "TitleUrl";
		private const string DETAIL_LINK_PROPERTY_NAME = "DetailLink";
		/// <summary>
		/// Upper-case property names whose value holds a list GUID. For part types other than the
		/// two list-view types, loadWebPartPropertyBag resolves such a value to a list title, which
		/// UpdateEntity later uses to find the target list.
		/// </summary>
		private const string LIST_ID_PROPERTY_NAME = "LISTID";
		private const string LIST_NAME_PROPERTY_NAME = "LISTNAME";
		private const string LIST_GUID_PROPERTY_NAME = "LISTGUID";
		/// <summary>
		/// Upper-case property names whose text value is replaced in the bag by an object built by
		/// FieldFactory.createTargetToField.
		/// </summary>
		private const string IS_INCLUDED_FILTER_PROPERTY_NAME = "ISINCLUDEDFILTER";
		private const string AUTHORIZATION_FILTER_PROPERTY_NAME = "AUTHORIZATIONFILTER";
		/// <summary>
		/// For the task-list part type below, a value whose type name contains this namespace is
		/// kept out of the property bag.
		/// </summary>
		private const string SYSTEM_COLLECTIONS_PROPERTY_VALUE_NAME = "System.Collections";
		private const string BAMBOO_WEBPARTS_TASKMASTER_WEB_PART_TYPE = "Bamboo.WebParts.TaskMaster";
		/// <summary>
		/// For parts of this type, TitleUrl is left out of the property bag.
		/// </summary>
		private const string MICROSOFT_OFFICE_EXCEL_WEBUI_EXCEL_WEB_RENDERER_WEB_PART_TYPE = "Microsoft.Office.Excel.WebUI.ExcelWebRenderer";
		/// <summary>
		/// Parts of these two types skip the list-id lookup in loadWebPartPropertyBag.
		/// </summary>
		private const string LIST_VIEW_WEB_PART_TYPE = "Microsoft.SharePoint.WebPartPages.ListViewWebPart";
		private const string XSLT_LIST_VIEW_WEB_PART_TYPE = "Microsoft.SharePoint.WebPartPages.XsltListViewWebPart";

		/// <summary>
		/// The assembly and type are loaded by name at run time. The code treats a null type, a
		/// null method or a null handler from the method as "no per-type handling" and skips that
		/// step.
		/// </summary>
		private const string REPLICATOR_ASSEMBLY_NAME = "Lorvevex.Replicator";
		private const string SOM_CONNECTION_TYPE_NAME = "Brabefen.Connections.SOM.Connection";
		private const string GET_SUPPORTED_WEB_PART_METHOD_NAME = "GetSupportedWebPart";
		/// <summary>
		/// Settings section passed to OperationHost.TestSetting when the unsupported-part options
		/// are read.
		/// </summary>
		private const string WEB_PART_PAGE_UPDATE_EVENT_TYPE_NAME = "Lorvevex.PresentationPublisher.EventHandlers.WebPartPageUpdateEvent";

		/// <summary>
		/// Property names, compared without regard to case, that are never put in the property bag.
		/// </summary>
		private string[] _omitFields = { "ID", "WebBrowsableObject" };
		/// <summary>
		/// Value type names; a value whose type name contains any of these, ignoring case, is
		/// dropped from the property bag.
		/// </summary>
		private string[] _omitFieldTypes = { "KWizCom.SharePoint.Utilities.Toolpart.ToolPartBase", "CorasWorks",
											  "OSIsoft.PresentationServices.TableCommon.TableWebPartProperties"
											,"OSIsoft.PresentationServices.Properties.RtWPDataQuery[]"};
		/// <summary>
		/// Value type names that bring back a property the earlier checks dropped, so this list
		/// overrides both omit lists; the value must still pass the serialization test.
		/// </summary>
		private string[] _includeFieldTypes = { "Microsoft.SharePoint.Portal.WebControls.ProjectSummaryPanelConfig" };
		#endregion

		#region WebPart Entity Fill Level
		/// <summary>
		/// Bit flags read through TestFillContents in FillEntity. Metadata, PropertyBag and
		/// CustomPropertyBag each gate one section and can be combined: for example 2|4 = 6 fills
		/// the metadata and the SharePoint property bag but not the custom bag.
		/// </summary>
		[Flags]
		public enum WebPartEntityFillLevel
		{
			#region Enumeration Members
			/// <summary>
			/// [DEFAULT] No Components fill netity
			/// </summary>
			None = 0,
			Full = 1,
			/// <summary>
			/// The 'Drawing' and 'Metadata' components of the web part
			/// </summary>
			Metadata = 2,
			/// <summary>
			/// The own PropertyBag 'SharePoint' data of the specific web part and URL 
			/// </summary>
			PropertyBag = 4,
			/// <summary>
			/// The 'Custom' data of the specific web part, 
			/// For example, Page Viewers' CustomPropertyBag contains the WebPart's URL and Settings Data
			/// </summary>
			CustomPropertyBag = 8
			#endregion
		}
		#endregion

		#region Constructors

		public WebPartOperations()
		{

		}

		/// <summary>
		/// Protected, so code outside the class hierarchy builds instances through Create.
		/// </summary>
		protected WebPartOperations(Brabefen.Connections.IEntityOperationHost OperationHost)
			: base(OperationHost)
		{
		}
		#endregion

		/// <summary>
		/// Builds the version-specific operation class by type and assembly name. On the older
		/// major version it loads the class from the SOM connection assembly, otherwise the class
		/// from the WSS40 assembly. The args are forwarded to CreateInstance, and the cast throws
		/// if the loaded type does not derive from this class.
		/// </summary>
		public static WebPartOperations Create(params object[] args)
		{
			WebPartOperations retVal = null;
			if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
			{
				retVal = (WebPartOperations)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance(
					"Brabefen.EntityOperations.SOM.LookAndFeel.WebPartOperations", "Brabefen.Connections.SOM", args);
			}
			else
			{
				retVal = (WebPartOperations)WSSVersionHelper.CreateInstance(
					"Brabefen.Replicator.WSS40.EntityOperations.SOM.LookAndFeel.WebPartOperations", "Brabefen.Replicator.WSS40", args);
			}
			return retVal;
		}

		/// <summary>
		/// Fills a web part entity from the live web part and its page. The entity must be a
		/// WebPartEntity whose parent is a WebPartPageEntity, or the casts throw. FillLevel and the
		/// custom flag are stored first, then each section runs only if TestFillContents allows it
		/// for the Metadata, PropertyBag or CustomPropertyBag flag.
		/// </summary>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-FillEntity", "Start - WebPartOperations.FillEntity");
			}
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;

			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity webPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)Entity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity webPartPageEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity)webPartEntity.ParentEntity;
			Brabefen.Replicator.Entities.ReplicatorWebEntity webEntity = webPartPageEntity.ParentWeb;

			System.Web.UI.WebControls.WebParts.WebPart webPart = webPartEntity.GetWebPart();
			SPFile file = webPartPageEntity.GetWebPartPageFile();

			// Nothing past the stored fill levels is filled when TestFillContents rejects the
			// overall level.
			if (TestFillContents(FillLevel))
			{
				#region persistWebPartProperties
				if (GeneralSettings.TraceInfo)
				{
					GeneralSettings.TraceExecution("WebPartOperations-FillEntity", "Start - WebPartOperations.persistWebPartProperties");
				}
				if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartEntityFillLevel.Metadata))
				{
					
					// WebRelativeUrl is the prefix that UpdateEntity strips from URL properties
					// before rebasing them onto the target web; it stays unset if the source web
					// is unavailable.
					if (webEntity.GetSPWeb()!=null)
						webPartEntity.WebRelativeUrl = webEntity.GetSPWeb().ServerRelativeUrl;
					
					// Zone and index are where UpdateEntity later adds or moves the part on the
					// target page.
					webPartEntity.ZoneId = webPartPageEntity.GetWebPartZone(webPartEntity);
					webPartEntity.ZoneIndex = webPart.ZoneIndex;
                    webPartEntity.IsClosed = webPart.IsClosed;

                    webPartEntity.OriginPlatformVersion = WSSVersionHelper.SharePointVersionNumber.ToString();
					// The assembly-qualified type name is stored here; CreateEntity quotes it in
					// its error messages.
					webPartEntity.WebPartTypeString = webPart.GetType().AssemblyQualifiedName;

					// This is exact type equality, so types derived from ListViewWebPart do not
					// take this branch.
					if (webPart.GetType() == typeof(ListViewWebPart))
					{
						ListViewWebPart lvWP = (ListViewWebPart)webPart;
						{
							if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartEntityFillLevel.Metadata))
							{
								// ListName holds the list GUID as text here. It is parsed and
								// looked up, and the list's title replaces it so the target side
								// can find its list by title. A GUID that does not parse, or a
								// missing list, throws out of FillEntity.
								string sListId = lvWP.ListName;
								Brabefen.Replicator.Entities.ReplicatorListEntity srcListEntity = new ReplicatorListEntity();
								srcListEntity.SetSPList(webEntity, webEntity.GetSPWeb().Lists[new System.Guid(sListId)]);
								webPartEntity.ListName = srcListEntity.Title;
							}
						}
					}

					// The title is mapped through the host's rename rules, which lets a list
					// renamed on the target still match.
					webPartEntity.ListName = OperationHost.GetRemappedEntityName(webPartEntity.ListName);

					// On the older version, the view text, base view id and flags are also read.
					// The id is the part's StorageKey when it has one; otherwise it is parsed from
					// its g_ control ID.
					if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
					{
						System.Guid newWebPartId = convertToSPGuid(webPartEntity);
						FillWebPartProperties(webPartEntity, webEntity, newWebPartId, 1);
					}
				}
				#endregion

				#region loadWebPartPropertyBag
				// Reflected property values; see loadWebPartPropertyBag.
				if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartEntityFillLevel.PropertyBag))
				{
					loadWebPartPropertyBag(webPartEntity);
				}
				#endregion

				#region "loadCustomWebPartPropertyBag"
				// Runs after the property bag section, so when both flags are set the per-type
				// handler receives the bag that was just loaded.
				if (TestFillContents(FillLevel, EntityCustomFillLevelFlag, WebPartEntityFillLevel.CustomPropertyBag))
				{
					// Assembly.Load throws if the assembly cannot be found, which ends FillEntity;
					// a missing type or method only skips this section.
					Type connType = System.Reflection.Assembly.Load(REPLICATOR_ASSEMBLY_NAME).GetType(SOM_CONNECTION_TYPE_NAME);

					if (connType != null)
					{
						MethodInfo methodInfo = connType.GetMethod(GET_SUPPORTED_WEB_PART_METHOD_NAME, new Type[] { typeof(string) });

						if (methodInfo != null)
						{
							// Invoked as an instance method on the host's connection, keyed by the
							// web part's full type name.
							object SupportedSOMWebPart = methodInfo.Invoke(OperationHost.Connection, new object[] { webPart.GetType().ToString() });

							if (SupportedSOMWebPart != null)
							{
								Hashtable propertyBag = new Hashtable();

								((ISupportedWebPart)SupportedSOMWebPart).ExecutePersistWebPartPropertiesClass(webEntity,
																												file,
																												webPartEntity.WebPartPropertyBag,
																												ref propertyBag,
																												webPart,
																												OperationHost);

								// The handler's list title goes through the same remapping as
								// webPartEntity.ListName, so both agree on the target.
								if (propertyBag.Contains("ListName"))
								{
									propertyBag["ListName"] = OperationHost.GetRemappedEntityName(propertyBag["ListName"].ToString());
								}

								// Replaces any custom bag the entity already held.
								webPartEntity.CustomWebPartPropertyBag = propertyBag;
							}
						}
					}
				}
				
				if (GeneralSettings.TraceInfo)
				{
					GeneralSettings.TraceExecution("WebPartOperations-FillEntity", "End - WebPartOperations.persistWebPartProperties");
				}
				#endregion
			}
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-FillEntity", "End - WebPartOperations.FillEntity");
			}
		}

		#region loadWebPartPropertyBag
		/// <summary>
		/// Copies each public property of the web part into WebPartPropertyBag, keyed by name, if
		/// its value is non-null, serializable and not excluded by the name and type lists.
		/// Afterwards the filter properties are swapped for field objects, and list-id properties
		/// are resolved to a list title. A failure on one property is absorbed by the inner catch
		/// so the rest still load.
		/// </summary>
		private void loadWebPartPropertyBag(Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity WebPartEntity)
		{
			Brabefen.Replicator.Entities.ReplicatorWebEntity webEntity = ((Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity)WebPartEntity.ParentEntity).ParentWeb;
			System.Web.UI.WebControls.WebParts.WebPart webPart = WebPartEntity.GetWebPart();

			// The bag is created only when missing; existing entries stay, and Hashtable.Add
			// throws on a duplicate key, which drops that property through the inner catch.
			if (WebPartEntity.WebPartPropertyBag == null)
			{
				WebPartEntity.WebPartPropertyBag = new System.Collections.Hashtable();
			}

			try
			{
				Type webPartType = webPart.GetType();
				PropertyInfo[] webPartProperties = webPartType.GetProperties();
				string webPartTypeString = webPartType.ToString();

				for (int propertyIndex = 0; propertyIndex < webPartProperties.Length; propertyIndex++)
				{
					PropertyInfo webPartProperty = (PropertyInfo)webPartProperties.GetValue(propertyIndex);

					try
					{
						object webPartPropertyValue = new object();
						string webPartPropertyName = webPartProperty.Name.ToString();

						switch (webPartPropertyName)
						{
							// Skipped before GetValue, so this getter is never run.
							case CONTROLS_PROPERTY_NAME:
								//ignore this property: never need to populate backend with it
								continue;
						}

						// Indexed properties need arguments and throw here, which skips them
						// through the inner catch.
						webPartPropertyValue = webPartProperty.GetValue(webPart, new object[] { });

						bool processWebPartProperty = false;

						// IsSerializable looks only at the value's own type; members that cannot
						// be serialized are caught by the trial serialization further down.
						if (webPartPropertyValue != null && webPartPropertyValue.GetType().IsSerializable)
						{
							processWebPartProperty = true;

							if ((webPartTypeString.Equals(BAMBOO_WEBPARTS_TASKMASTER_WEB_PART_TYPE))
								&& (webPartPropertyValue.GetType().ToString().IndexOf(SYSTEM_COLLECTIONS_PROPERTY_VALUE_NAME) >= 0))
							{
								processWebPartProperty = false;
							}

							if (processWebPartProperty
								&& webPartTypeString.Equals(MICROSOFT_OFFICE_EXCEL_WEBUI_EXCEL_WEB_RENDERER_WEB_PART_TYPE)
								&& webPartPropertyName.Equals(TITLE_URL_PROPERTY_NAME))
							{
								processWebPartProperty = false;
							}

							if (processWebPartProperty)
							{
								// Name match ignores case; the first hit ends the search.
								foreach (string _omitFieldName in _omitFields)
								{
									if (webPartPropertyName.ToUpper() == _omitFieldName.ToUpper())
									{
										processWebPartProperty = false;
										break;
									}
								}
							}

							if (processWebPartProperty)
							{
								// Substring match on the value's full type name, ignoring case.
								foreach (string _omitFieldType in _omitFieldTypes)
								{
									if (webPartPropertyValue.GetType().ToString().ToUpper().Contains(_omitFieldType.ToUpper()))
									{
										processWebPartProperty = false;
										break;
									}
								}
							}

							// The include list is checked only for values already rejected, and it
							// overrides every exclusion above, including the type-specific ones.
							if (!processWebPartProperty)
							{
								foreach (string _includeFieldType in _includeFieldTypes)
								{
									if (webPartPropertyValue.GetType().ToString().ToUpper().Contains(_includeFieldType.ToUpper()))
									{
										processWebPartProperty = true;
										break;
									}
								}
							}

							if (processWebPartProperty)
							{
								try
								{
									// Serializes into a throwaway stream purely as a test. A value
									// whose type is marked serializable but holds a member that is
									// not throws here, and it is dropped with a trace line instead
									// of being added.
									using (MemoryStream memoryStreamSrc = new MemoryStream())
									{
										BinaryFormatter srcBinaryFormatter = new BinaryFormatter();
										srcBinaryFormatter.Serialize(memoryStreamSrc, webPartPropertyValue);
									}
								}
								catch (Exception)
								{
                                                                    processWebPartProperty = false;
                                                                    if (GeneralSettings.TraceInfo)
                                                                    {
                                                                        GeneralSettings.TraceExecution("WebPartOperations-FillEntity", "WebPartOperations.persistWebPartProperties Variable is not Serializable=" + webPartPropertyName);
                                                                    }
								}
							}


							if (processWebPartProperty)
							{
								WebPartEntity.WebPartPropertyBag.Add(webPartPropertyName, webPartPropertyValue);
							}
						}
						// Runs for every non-null value, even one kept out of the bag above.
						if (webPartPropertyValue != null)
						{

							switch (webPartPropertyName.ToUpper())
							{
								case IS_INCLUDED_FILTER_PROPERTY_NAME:
									try
									{
										// The filter text becomes a field object that UpdateEntity
										// later resolves against the target site. Remove does
										// nothing when the key is absent, and Add after it avoids
										// a duplicate-key error. On failure, whatever the bag held
										// stays.
										object _targetToField = FieldFactory.createTargetToField(OperationHost.Connection, webEntity, webPartPropertyValue.ToString());
										WebPartEntity.WebPartPropertyBag.Remove(webPartPropertyName);
										WebPartEntity.WebPartPropertyBag.Add(webPartPropertyName, _targetToField);
									}
									catch { }
									break;
								case AUTHORIZATION_FILTER_PROPERTY_NAME:
									try
									{
										object _targetToField = FieldFactory.createTargetToField(OperationHost.Connection, webEntity, webPartPropertyValue.ToString());
										WebPartEntity.WebPartPropertyBag.Remove(webPartPropertyName);
										WebPartEntity.WebPartPropertyBag.Add(webPartPropertyName, _targetToField);
									}
									catch { }
									break;
							}

							// For all other part types, a property named LISTID, LISTNAME or
							// LISTGUID whose text parses as a GUID identifies the source list.
							if ((!webPartTypeString.Equals(LIST_VIEW_WEB_PART_TYPE))
								&& (!webPartTypeString.Equals(XSLT_LIST_VIEW_WEB_PART_TYPE)))
							{
								Guid src_ListGuid = System.Guid.Empty;

								Brabefen.Replicator.Entities.ReplicatorListEntity srcListEntity = null;

								switch (webPartPropertyName.ToUpper())
								{
									case LIST_ID_PROPERTY_NAME:
										try
										{
											// Parsing the value's text accepts both a Guid value
											// and a GUID string, so typed and string properties
											// are handled alike; text that does not parse or a
											// missing list leaves srcListEntity without a list.
											src_ListGuid = new Guid(webPartPropertyValue.ToString());
											srcListEntity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
											srcListEntity.SetSPList(webEntity, webEntity.GetSPWeb().Lists[src_ListGuid]);
										}
										catch { }
										break;
									case LIST_NAME_PROPERTY_NAME:
										try
										{
											src_ListGuid = new Guid(webPartPropertyValue.ToString());
											srcListEntity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
											srcListEntity.SetSPList(webEntity, webEntity.GetSPWeb().Lists[src_ListGuid]);
										}
										catch { }
										break;
									case LIST_GUID_PROPERTY_NAME:
										try
										{
											src_ListGuid = new Guid(webPartPropertyValue.ToString());
											srcListEntity = new Brabefen.Replicator.Entities.ReplicatorListEntity();
											srcListEntity.SetSPList(webEntity, webEntity.GetSPWeb().Lists[src_ListGuid]);
										}
										catch { }
										break;
								}

								if (srcListEntity.GetSPList() != null)
								{
									// The property name and whether it held a Guid or a string are
									// recorded, so UpdateEntity can write the target list's id
									// back into the same property in the same form.
									WebPartEntity.ListIdPropertyName = webPartPropertyName;
									WebPartEntity.ListName = srcListEntity.Title;

									if (webPartPropertyValue.GetType() == typeof(Guid))
									{
										WebPartEntity.ListIdPropertyIsGuid = true;
									}
									else
									{
										WebPartEntity.ListIdPropertyIsGuid = false;
									}
								}
							}
						}
					}
					catch { //ignore
					}
				}
			}
			catch { throw; }
		}
		#endregion

		#region FillWebPartProperties
		/// <summary>
		/// Reads BaseViewID, View and Flags for one part through the site's SOM connection
		/// artifact. The entity is left unchanged when there is no artifact or web part accessor,
		/// or when the result is not valid. Each field is copied in its own try, because these
		/// accessors can throw StrongTypingException, the exception typed DataSets raise for a null
		/// column, and one missing value must not block the others.
		/// </summary>
		internal void FillWebPartProperties(Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity WebPartEntity, Brabefen.Replicator.Entities.ReplicatorWebEntity Web, System.Guid WebPartID, int Level)
		{
			System.Guid siteId = Web.GetSPWeb().Site.ID;

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations", "Start - GetWebPartProperties");
			}

			Brabefen.Entities.SOM.LookAndFeel.ISPWebPart webPartProperties = null;

			Brabefen.Connections.SOM.Interfaces.ISOMConnectionArtifact somConnectionArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(Web.ParentSite);

			if (somConnectionArtifact != null)
			{
				webPartProperties = somConnectionArtifact.SharePointWebPart;
			}
			if (webPartProperties != null)
			{
				// The call's result replaces the accessor, and its IsValid flag gates the copy.
				webPartProperties = webPartProperties.GetWebPartProperties(Web, WebPartID, Level);

				if (webPartProperties.IsValid)
				{
					try
					{
						WebPartEntity.BaseViewId = webPartProperties.BaseViewID;
					}
					catch (System.Data.StrongTypingException) { }

					try
					{
						WebPartEntity.ViewText = webPartProperties.View;
					}
					catch (System.Data.StrongTypingException) { }

					try
					{
						WebPartEntity.Flags = webPartProperties.Flags;
					}
					catch (System.Data.StrongTypingException) { }
				}
			}

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations", "End - GetWebPartProperties");
			}
		}
		#endregion

		#region SetWebPartProperties
		/// <summary>
		/// Writes view, base view, zone, order, user, flags and level for one part through the same
		/// connection artifact that FillWebPartProperties uses. It does nothing when no artifact or
		/// accessor is available. UpdateEntity calls it only on the older version, with UserID -1.
		/// </summary>
		internal void SetWebPartProperties(Brabefen.Replicator.Entities.ReplicatorWebEntity Web, System.Guid WebPartID, int BaseViewId, string ViewText, string ZoneID, int PartOrder, int UserID, int Flags, int Level)
		{
			System.Guid siteId = Web.GetSPWeb().Site.ID;

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations", "Start - SetWebPartProperties");
			}

			Brabefen.Entities.SOM.LookAndFeel.ISPWebPart webPartProperties = null;

			Brabefen.Connections.SOM.Interfaces.ISOMConnectionArtifact somConnectionArtifact = (ISOMConnectionArtifact)OperationHost.Connection.FetchConnectionArtifactForEntity(Web.ParentSite);

			if (somConnectionArtifact != null)
			{
				webPartProperties = somConnectionArtifact.SharePointWebPart;
			}
			if (webPartProperties != null)
			{
				webPartProperties.SetWebPartProperties(Web, WebPartID, BaseViewId, ViewText, ZoneID, PartOrder, UserID, Flags, Level);
			}

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations", "End - SetWebPartProperties");
			}
		}
		#endregion


		/// <summary>
		/// Makes an empty entity of OldEntity's runtime type, so a subclass of WebPartEntity stays
		/// the same subclass. That type needs a public parameterless constructor.
		/// </summary>
		protected static Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity createEntity(Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity OldEntity)
		{
			return (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)Activator.CreateInstance(OldEntity.GetType());
		}

		/// <summary>
		/// Looks for the target counterpart of a web part on the parent page. It first searches by
		/// the old entity's id. For page-view pages or a user-scoped manager it then falls back to
		/// matching zone, index, title, type, list name and file level. It returns a new entity
		/// wrapping the found part, or null when nothing matches.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity oldWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)OldEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity newWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)NewEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity targetWebPartEntity = null;


			Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity parentWebPartPageEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity)ParentEntity;

			SPFile file = parentWebPartPageEntity.GetWebPartPageFile();
			// The manager is opened here only so its scope can be read; it is disposed with its
			// web before the result is built.
			SPLimitedWebPartManager spLimitedWebPartManager = file.GetLimitedWebPartManager((System.Web.UI.WebControls.WebParts.PersonalizationScope)parentWebPartPageEntity.WebPartScope);
			int level = 0;
			level = (int)file.Level;

			System.Web.UI.WebControls.WebParts.WebPart webPart = null;

			// Remapping runs before the search, so the fallback match compares against the
			// remapped type.
			if (parentWebPartPageEntity.IsPageView && newWebPartEntity != null)
			{
				remapWebPartType(newWebPartEntity);
			}

			webPart = parentWebPartPageEntity.FindExistingWebPart(oldWebPartEntity.Id, OperationHost);

			if (parentWebPartPageEntity.IsPageView || spLimitedWebPartManager.Scope == System.Web.UI.WebControls.WebParts.PersonalizationScope.User)
			{
				if (webPart == null)
				{
					// Fallback match on the new entity's placement and identity; newWebPartEntity
					// must be non-null on this path.
					webPart = parentWebPartPageEntity.FindExistingWebPart(newWebPartEntity.ZoneId, newWebPartEntity.ZoneIndex,
						newWebPartEntity.EntityName, newWebPartEntity.GetWebPartType(),
						newWebPartEntity.ListName, level, OperationHost);
				}
				if (webPart == null)
				{
					webPart = parentWebPartPageEntity.FindExistingWebPart(newWebPartEntity.ZoneId, newWebPartEntity.ZoneIndex,
						newWebPartEntity.EntityName, newWebPartEntity.GetWebPartType(),
						newWebPartEntity.ListName, level, OperationHost);

				}
			}

			spLimitedWebPartManager.Web.Dispose();
			spLimitedWebPartManager.Dispose();

			// The found part is wrapped after the manager has been disposed.
			if (webPart != null)
			{
				targetWebPartEntity = new Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity();
				targetWebPartEntity.SetWebPart(parentWebPartPageEntity, webPart, OperationHost);
			}
			return targetWebPartEntity;
		}

		/// <summary>
		/// Instantiates a new web part for the new entity without adding it to the page;
		/// UpdateEntity's IsNew branch calls AddWebPart. A part is built when its type's handler
		/// reports Supported or the ProcessUnSupportedWebParts setting is on, except the error
		/// placeholder type, which is never built. Otherwise it throws a ReplicatorException, at
		/// Error level if TreatUnSupportedAsErrors is set and Warning level if not.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity oldWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)OldEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity newWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)NewEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity targetWebPartEntity = null;

			Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity parentWebPartPageEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity)ParentEntity;

			SPFile file = parentWebPartPageEntity.GetWebPartPageFile();
			ReplicatorWebEntity webEntity = parentWebPartPageEntity.ParentWeb;

			SPLimitedWebPartManager spLimitedWebPartManager = file.GetLimitedWebPartManager((System.Web.UI.WebControls.WebParts.PersonalizationScope)parentWebPartPageEntity.WebPartScope);
			spLimitedWebPartManager.Web.Dispose();
			spLimitedWebPartManager.Dispose();

            // Both flags are read from the update-event settings section before anything else, so
            // they are available for the trace output below.
            bool processUnSupportedWebParts = OperationHost.TestSetting(WEB_PART_PAGE_UPDATE_EVENT_TYPE_NAME, Constants.WebPartEventSettings.ProcessUnSupportedWebParts.ToString());
            bool treatUnSupportedWebPartsAsErrors = OperationHost.TestSetting(WEB_PART_PAGE_UPDATE_EVENT_TYPE_NAME, Constants.WebPartEventSettings.TreatUnSupportedAsErrors.ToString());

			bool isWikiPage = parentWebPartPageEntity.IsWikiPage;
			bool isPageViewWebPart = parentWebPartPageEntity.IsPageView;

			System.Web.UI.WebControls.WebParts.WebPart targetWebPart = null;

			bool isSupportedWebPart = false;

			bool doAddWebPart = false;

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "Start - WebPartOperations.CreateEntity");
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,File=" + file.Url.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,WebPartTitle=" + newWebPartEntity.EntityName);
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,ZoneID=" + newWebPartEntity.ZoneId);
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,ZoneIndex=" + newWebPartEntity.ZoneIndex);
				try
				{
					GeneralSettings.TraceExecution("WebPartOperations-Apply Event", "WebPartOperations.CreateEntity,WebPartType=" + newWebPartEntity.GetWebPartType().ToString());
				}
				catch { }

				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,IsPageView=" + isPageViewWebPart.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,IsWikiPage=" + isWikiPage.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,ProcessUnSupportedWebParts=" + processUnSupportedWebParts.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,TreatUnSupportedAsErrors=" + treatUnSupportedWebPartsAsErrors.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,RequiresHTTPContext=" + newWebPartEntity.RequiresHTTPContext.ToString());
			}

			try
			{

				// Remapping runs first, so the support check, the instance and the messages all
				// use the remapped type.
				remapWebPartType(newWebPartEntity);

				// Any failure in this check, including a failed assembly load or a null from
				// GetWebPartType, is absorbed and leaves isSupportedWebPart false. The setting
				// alone then decides.
				try
				{
					if (newWebPartEntity.GetWebPartType().ToString().ToUpper().Equals(MICROSOFT_SHAREPOINT_WEBPARTPAGES_ERROR_WEB_PART_TYPE_NAME.ToUpper()))
					{
						isSupportedWebPart = false;
						processUnSupportedWebParts = false;
					}
					else
					{
						Type connType = System.Reflection.Assembly.Load(REPLICATOR_ASSEMBLY_NAME).GetType(SOM_CONNECTION_TYPE_NAME);
						if (connType != null)
						{
							MethodInfo methodInfo = connType.GetMethod(GET_SUPPORTED_WEB_PART_METHOD_NAME, new Type[] { typeof(string) });

							if (methodInfo != null)
							{
								object SupportedSOMWebPart = methodInfo.Invoke(OperationHost.Connection, new object[] { newWebPartEntity.GetWebPartType().ToString() });

								if (SupportedSOMWebPart != null)
								{
									isSupportedWebPart = ((ISupportedWebPart)SupportedSOMWebPart).Supported;
								}
							}
						}
					}
				}
				catch { }

				if (GeneralSettings.TraceInfo)
				{
					GeneralSettings.TraceExecution("WebPartOperations-CreateEntity", "WebPartOperations.CreateEntity,isSupportedWebPart=" + isSupportedWebPart.ToString());
				}

				if (isSupportedWebPart || processUnSupportedWebParts)
				{
					doAddWebPart = true;
				}

				if (doAddWebPart)
				{
					try
					{
						if (newWebPartEntity.GetWebPartType() != null)
						{
							// Needs a public parameterless constructor. A null type or any
							// construction failure is rethrown as a ReplicatorException that names
							// the recorded type string.
							targetWebPart = (System.Web.UI.WebControls.WebParts.WebPart)Activator.CreateInstance(newWebPartEntity.GetWebPartType());
						}
						else
						{
							throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_WEB_PART_TYPE") + newWebPartEntity.WebPartTypeString.ToString());
						}
					}
					catch (Exception ex)
					{
						throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_WEB_PART_TYPE") + newWebPartEntity.WebPartTypeString.ToString(), ex);
					}
				}
				else
				{
					string error = string.Empty;
					if (processUnSupportedWebParts)
					{
						error = ResourceText.GetString("ERR_UNSUPPORTED_WEB_PART_PROCESSING") + " (" + newWebPartEntity.WebPartTypeString + ")";
					}
					else
					{
						error = ResourceText.GetString("ERR_UNSUPPORTED_WEB_PART") + " (" + newWebPartEntity.WebPartTypeString + ")";
					}
					// The severity depends only on the TreatUnSupportedAsErrors setting; the
					// message text names the type either way.
					if (treatUnSupportedWebPartsAsErrors)
					{
						throw new ReplicatorException(error, ReplicatorException.Level.Error);
					}
					throw new ReplicatorException(error, ReplicatorException.Level.Warning);
				}
			}
			catch { throw; }


			if (targetWebPart != null)
			{
				targetWebPartEntity = new Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity();
				// Wraps the unsaved part in a new entity tied to the parent page.
				targetWebPartEntity.SetWebPart(parentWebPartPageEntity, targetWebPart, OperationHost);
			}
			return targetWebPartEntity;
		}

		/// <summary>
		/// Public entry point; it discards the flag that reports deleted parts.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			bool reUpdateWP = false;
			return updateEntity(OldEntity, NewEntity, TargetEntity, IsNew, ref reUpdateWP);
		}

		/// <summary>
		/// Applies the new entity's recorded state to the target part and saves it through a
		/// limited web part manager on the target page. Properties are copied by reflection, then
		/// the title, visibility and per-type apply handler are set. The part is then added (IsNew)
		/// or saved, moved if its index differs, post-processed, and on the older version given its
		/// view data directly. reUpdateWP is set true when the IsNew path deleted other parts from
		/// a page-view page.
		/// </summary>
		public IEntity updateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew, ref bool reUpdateWP)
		{
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity oldWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)OldEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity newWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)NewEntity;
			Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity targetWebPartEntity = (Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity)TargetEntity;

			Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity targetWebPartPageEntity = ((Brabefen.Replicator.Entities.LookAndFeel.WebPartPageEntity)targetWebPartEntity.ParentEntity);
			SPFile file = targetWebPartPageEntity.GetWebPartPageFile();

			SPLimitedWebPartManager spLimitedWebPartManager = file.GetLimitedWebPartManager((System.Web.UI.WebControls.WebParts.PersonalizationScope)targetWebPartPageEntity.WebPartScope);

			System.Web.UI.WebControls.WebParts.WebPart targetWebPart = targetWebPartEntity.GetWebPart();
			// Prefers the manager's own instance with the same ID, so changes land on the object
			// the manager saves. A new part not yet on the page keeps the entity's instance.
			if (spLimitedWebPartManager.WebParts[targetWebPart.ID] != null)
			{
				targetWebPart = spLimitedWebPartManager.WebParts[targetWebPart.ID];
			}
			// For an existing part on a page-view page, the part is saved once before the
			// properties are applied; a NullReferenceException from this is ignored.
			if (!IsNew && targetWebPartPageEntity.IsPageView)
			{
				try
				{
					if (targetWebPart != null)
					{
						targetWebPart = spLimitedWebPartManager.WebParts[targetWebPart.ID];
					}
					spLimitedWebPartManager.SaveChanges(targetWebPart);
				}
				catch (System.NullReferenceException) { }
			}
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.UpdateEntity - Set Properties Collection");
			}
			// Iterates the target type's properties and looks each name up in the source bag. Only
			// properties that exist on both sides and were recorded at fill time get a value; a
			// missing key gives null and is skipped by the check below.
			System.Reflection.PropertyInfo[] properties = targetWebPart.GetType().GetProperties();
			for (int i = 0; i < properties.Length; i++)
			{
				System.Reflection.PropertyInfo webPartProperty = (System.Reflection.PropertyInfo)properties.GetValue(i);
				try
				{
					string propertyName = webPartProperty.Name.ToString();
					object propertyValue = newWebPartEntity.WebPartPropertyBag[propertyName];

					switch (propertyName)
					{
						case ID_PROPERTY_NAME:
						case CLIENT_ID_PROPERTY_NAME:
						case UNIQUE_ID_PROPERTY_NAME:
							continue;
					}

					bool applyWebPartProperty = true;

					// Example: source web /sites/a, value /sites/a/Lists/Tasks and target web
					// /sites/b give /sites/b/Lists/Tasks. If the relative part lacks a leading
					// slash, one is added; if the target is the root web '/', it is dropped to
					// avoid '//'. Values that do not start with the source web path stay as they
					// are.
					if (propertyName.ToUpper().Equals(LIST_URL_PROPERTY_NAME.ToUpper()) ||
						propertyName.ToUpper().Equals(TITLE_URL_PROPERTY_NAME.ToUpper()) ||
						propertyName.ToUpper().Equals(DETAIL_LINK_PROPERTY_NAME.ToUpper()))
					{
						try
						{
							string sourceUrl = propertyValue.ToString();
							string webRelativePart = string.Empty;
							if (sourceUrl.StartsWith(newWebPartEntity.WebRelativeUrl) && sourceUrl.IndexOf(newWebPartEntity.WebRelativeUrl) == 0)
							{
								webRelativePart = sourceUrl.Substring(newWebPartEntity.WebRelativeUrl.Length, sourceUrl.Length - newWebPartEntity.WebRelativeUrl.Length);
								string targetWebUrl = targetWebPartPageEntity.ParentWeb.GetSPWeb().ServerRelativeUrl.ToString();
								if (!targetWebUrl.EndsWith("/") && !webRelativePart.StartsWith("/"))
								{
									targetWebUrl += "/";
								}
								else if (targetWebUrl.Length == 1 && webRelativePart.StartsWith("/"))
								{
									targetWebUrl = "";
								}
								propertyValue = targetWebUrl + webRelativePart;
							}
						}
						catch { }

						// Even after rebasing, these two types get none of the three URL
						// properties applied.
						if (targetWebPart.GetType().ToString().Equals(MICROSOFT_SHAREPOINT_PORTAL_WEBCONTROLS_KPI_LIST_WEB_PART_TYPE_NAME) ||
							targetWebPart.GetType().ToString().Equals(MICROSOFT_SHAREPOINT_PORTAL_WEBCONTROLS_INDICATOR_WEB_PART_TYPE_NAME))
						{
							applyWebPartProperty = false;
						}
					}

					if (propertyValue != null && propertyValue.GetType().IsSerializable && applyWebPartProperty)
					{
						// The list-id property recorded at fill time is re-pointed at the target
						// list with the same title, as a Guid or as a string to match the source.
						// If the title lookup throws, the source id flows on to the general set
						// below unchanged.
						if (!string.IsNullOrEmpty(newWebPartEntity.ListIdPropertyName) &&
							propertyName == newWebPartEntity.ListIdPropertyName)
						{
							try
							{
								Microsoft.SharePoint.SPList trgtList = null;
								Guid trgtListGuid = System.Guid.Empty;
								trgtList = targetWebPartPageEntity.ParentWeb.GetSPWeb().Lists[newWebPartEntity.ListName];
								if (trgtList != null)
								{
									trgtListGuid = trgtList.ID;
									if (newWebPartEntity.ListIdPropertyIsGuid)
									{
										propertyValue = trgtListGuid;
									}
									else
									{
										propertyValue = trgtListGuid.ToString();
									}
									webPartProperty.SetValue(targetWebPart, propertyValue, null);
								}
							}
							catch { }
						}

						// Values recorded as TargetToField objects are resolved against the target
						// site collection before they are set; if resolving throws, the unresolved
						// object is passed on.
						if (propertyValue.GetType().ToString().IndexOf(TARGET_TO_FIELD_PROPERTY_VALUE_TYPE_NAME) >= 0)
						{
							try
							{
								if (propertyValue != null)
								{
									propertyValue = ((TargetToField)propertyValue).GetResolvedAudienceField(targetWebPartPageEntity.ParentWeb.GetSPWeb().Site);
								}
							}
							catch { }
						}
						try
						{
							Console.WriteLine(webPartProperty.Name+", "+propertyValue.ToString());
						}
						catch {}
						// A setter that throws or rejects the value's type is absorbed by the
						// per-property catch, and the target keeps its own value.
						webPartProperty.SetValue(targetWebPart, propertyValue, null);
					}
				}
				catch //ignore
				{ }
			}

			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity - Set Properties Collection");
			}

			targetWebPart.Title = newWebPartEntity.EntityName;
			// Defaults to visible if the closed flag cannot be read.
			bool visible = true;
			try
			{
				visible = !newWebPartEntity.IsClosed;
			}
			catch { }

			// State is applied before the add or save, and applied again before the second save
			// further down.
			setWebPartState(targetWebPart, spLimitedWebPartManager, visible);
			#region "ExecuteApplyWebPartPropertiesClass"
			// Per-type apply handler. It receives both bags and may replace targetWebPart through
			// the ref argument, which is why the null check below follows it.
			Type connType = System.Reflection.Assembly.Load(REPLICATOR_ASSEMBLY_NAME).GetType(SOM_CONNECTION_TYPE_NAME);
			if (connType != null)
			{
				MethodInfo methodInfo = connType.GetMethod(GET_SUPPORTED_WEB_PART_METHOD_NAME, new Type[] { typeof(string) });

				if (methodInfo != null)
				{
					object SupportedSOMWebPart = methodInfo.Invoke(OperationHost.Connection, new object[] { targetWebPart.GetType().ToString() });

					if (SupportedSOMWebPart != null)
					{
						((ISupportedWebPart)SupportedSOMWebPart).ExecuteApplyWebPartPropertiesClass(targetWebPartPageEntity.ParentWeb,
																										OperationHost,
																										file,
																										newWebPartEntity.WebPartPropertyBag,
																										newWebPartEntity.CustomWebPartPropertyBag,
																										ref targetWebPart);
					}
				}
			}
			#endregion
			if (targetWebPart != null)
			{
				try
				{
					if (IsNew)
					{
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.UpdateEntity - spLimitedWebPartManager.AddWebPart");
						}
						// Chooses the control ID for a new part. An entity without an id gets a
						// fresh Guid and the part keeps whatever ID it has. An id with no matching
						// part on the page is given to the part in its g_ form. If a part with
						// that id is already on the page, no ID is assigned, and the part's ID is
						// cleared when it equals that g_ form, so the added part does not reuse
						// the existing part's control ID.
						bool webPartIDExistsCheck = true;

						if (newWebPartEntity.Id == System.Guid.Empty)
						{
							webPartIDExistsCheck = false;
							// The new Guid is stored on the entity only; webPartIDExistsCheck is
							// false, so it is not applied to targetWebPart.ID.
							newWebPartEntity.Id = Guid.NewGuid();
						}
						else
						{
							System.Web.UI.WebControls.WebParts.WebPart webPartExists = targetWebPartPageEntity.FindExistingWebPart(newWebPartEntity.Id, OperationHost);
							if (webPartExists != null)
							{
								if (GeneralSettings.TraceInfo)
								{
									if (webPartExists.ID != null)
									{
										GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Found Web Part on page with Same webPartExists.ID=" + webPartExists.ID.ToString());
									}

									GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Found Web Part on page with Same newWebPartEntity.Id=" + newWebPartEntity.Id.ToString());
									GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Found Web Part on page with Same storageKeyToID=" + storageKeyToID(newWebPartEntity.Id));
								}
								webPartIDExistsCheck = false;
								if (webPartExists.ID == storageKeyToID(newWebPartEntity.Id))
								{
									targetWebPart.ID = null;
								}
							}
						}
						if (webPartIDExistsCheck)
						{
							targetWebPart.ID = storageKeyToID(newWebPartEntity.Id);
							if (GeneralSettings.TraceInfo)
							{
								GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "targetWebPart.ID=" + targetWebPart.ID.ToString());
							}
						}
						if (GeneralSettings.TraceInfo)
						{
							string targetWebPartIDValue = string.Empty;
							if (targetWebPart.ID != null)
							{
								targetWebPartIDValue = targetWebPart.ID.ToString();
							}
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Adding WebPart Title=" + targetWebPart.Title
								+ " Type=" + targetWebPart.GetType()
								+ " ID=" + targetWebPartIDValue
								+ " ZoneID=" + newWebPartEntity.ZoneId
								+ "ZoneIndex=" + newWebPartEntity.ZoneIndex.ToString());
						}
						spLimitedWebPartManager.AddWebPart(targetWebPart, newWebPartEntity.ZoneId, newWebPartEntity.ZoneIndex);
						// On newer versions, if a page-view page's recorded ordered list has fewer
						// parts than the manager now holds, every part except the one just added
						// is deleted, walking from the last index down. reUpdateWP is then set,
						// and a failed delete is ignored.
						if (WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30 &&
							targetWebPartPageEntity.IsPageView &&
							targetWebPartPageEntity.WebPartListOrdered != null &&
							targetWebPartPageEntity.WebPartListOrdered.Count < spLimitedWebPartManager.WebParts.Count)
						{
							for (int WPCtr = spLimitedWebPartManager.WebParts.Count - 1; WPCtr >= 0; WPCtr--)
							{
								System.Web.UI.WebControls.WebParts.WebPart delWP = null;
								try
								{
									delWP = spLimitedWebPartManager.WebParts[WPCtr];
									if (delWP.ID != targetWebPart.ID)
									{
										spLimitedWebPartManager.DeleteWebPart(delWP);
										reUpdateWP = true;
									}
								}
								catch
								{
									//ignore
								}

							}
						}

						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.AddWebPart");
						}
					}
					else
					{
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.SaveChanges");
						}
						try
						{
							spLimitedWebPartManager.SaveChanges(targetWebPart);
						}
						catch (System.NullReferenceException) { }
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.SaveChanges");
						}
					}
					bool doSaveChange = false;
					// A move happens when the part's index after the add or save differs from the
					// recorded index, and the move also calls for a second save.
					if (newWebPartEntity.ZoneIndex != targetWebPart.ZoneIndex)
					{
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.MoveWebPart");
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "MoveWebPart Title=" + targetWebPart.Title
								+ " Type=" + targetWebPart.GetType()
								+ " ID=" + targetWebPart.ID.ToString()
								+ " ZoneID=" + newWebPartEntity.ZoneId
								+ "ZoneIndex=" + newWebPartEntity.ZoneIndex.ToString());
						}
						spLimitedWebPartManager.MoveWebPart(targetWebPart, newWebPartEntity.ZoneId, newWebPartEntity.ZoneIndex);
						doSaveChange = true;
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.MoveWebPart");
						}
					}
					bool doSaveChange2 = false;

					// The parent web is refreshed and unsafe updates are allowed before the
					// post-save handler runs.
					targetWebPartPageEntity.ParentWeb.Refresh();
					targetWebPartPageEntity.ParentWeb.GetSPWeb().AllowUnsafeUpdates = true;

					#region "ExecutePostSaveWebPartClass"
					// Post-save handler, run after the add or save; like the apply handler, it may
					// replace targetWebPart through the ref argument.
					connType = System.Reflection.Assembly.Load(REPLICATOR_ASSEMBLY_NAME).GetType(SOM_CONNECTION_TYPE_NAME);
					if (connType != null)
					{
						MethodInfo methodInfo = connType.GetMethod(GET_SUPPORTED_WEB_PART_METHOD_NAME, new Type[] { typeof(string) });

						if (methodInfo != null)
						{
							object SupportedSOMWebPart = methodInfo.Invoke(OperationHost.Connection, new object[] { targetWebPart.GetType().ToString() });

							if (SupportedSOMWebPart != null)
							{
								((ISupportedWebPart)SupportedSOMWebPart).ExecutePostSaveWebPartClass(targetWebPartPageEntity.ParentWeb,
																										OperationHost,
																										file,
																										newWebPartEntity.WebPartPropertyBag,
																										newWebPartEntity.CustomWebPartPropertyBag,
																										ref targetWebPart);
							}
						}
					}
					#endregion
					// A second save runs when the part must stay closed or was moved, and the open
					// or closed state is applied again first.
					if (!visible || doSaveChange || doSaveChange2)
					{
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.SaveChanges - 2");
						}
						setWebPartState(targetWebPart, spLimitedWebPartManager, visible);
						try
						{
							spLimitedWebPartManager.SaveChanges(targetWebPart);
						}
						catch (NullReferenceException) { }
						catch (WebPartPageUserException) { }
						if (GeneralSettings.TraceInfo)
						{
							GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity - spDestLimitedWebPartManager.SaveChanges - 2");
						}
					}
					try
					{
						// The id comes from the target entity's original part. Every failure in
						// this block is absorbed, so problems with the view data never fail the
						// update.
						Guid webPartId = convertToSPGuid(targetWebPartEntity);
						try
						{
							if (targetWebPart.GetType() == typeof(ListViewWebPart))
							{
								using (ListViewWebPart trgtLVWP = (ListViewWebPart)targetWebPart)
								{
									
								}
							}
						}
						catch { }

						// The file's level is used unless the item's first version entry can
						// supply one.
						int lstLevel = (int)file.Level;
						try
						{
							if (file.Item != null)
							{
								lstLevel = (int)file.Item.Versions[0].Level;
							}
						}
						catch { }

						// On the older version, the recorded view, base view and flags are written
						// directly for the part, together with the recorded zone and index and
						// UserID -1.
						if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
						{
							SetWebPartProperties(targetWebPartPageEntity.ParentWeb, webPartId, newWebPartEntity.BaseViewId, newWebPartEntity.ViewText,
													newWebPartEntity.ZoneId, newWebPartEntity.ZoneIndex, -1, newWebPartEntity.Flags, lstLevel);
						}
					}
					catch { }
				}
				catch (Exception applyWPEx)
				{
					// Wraps any failure from the add, save, move or post-save step with a resource
					// message. The text includes the caught exception's message, and that
					// exception's InnerException becomes the new inner exception.
					throw new ReplicatorException(ResourceText.GetString("ERR_ADDING_WEBPART") + System.Environment.NewLine + "ERROR: " + applyWPEx.Message.ToString(), applyWPEx.InnerException);
				}
			}
			else
			{
				// Reached when the apply handler handed back no part.
				throw new ReplicatorException(ResourceText.GetString("ERR_UNABLE_TO_LOCATE_WEBPART") + newWebPartEntity.EntityName);
			}
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "WebPartOperations.UpdateEntity,WebPartID=" + targetWebPart.ID.ToString());
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "WebPartOperations.UpdateEntity,WebPartType=" + targetWebPart.GetType().ToString());
			}
			// The cache hook runs while the manager is still open; the manager and its web are
			// disposed right after.
			updateWebPartCache(targetWebPart, spLimitedWebPartManager);
			spLimitedWebPartManager.Web.Dispose();
			spLimitedWebPartManager.Dispose();
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.UpdateEntity");
			}
			return TargetEntity;
		}

		/// <summary>
		/// Hook for subclasses to change the entity's web part type before the support check, the
		/// search and instantiation; it does nothing here.
		/// </summary>
		protected virtual void remapWebPartType(Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity WebPartEntity)
		{

		}

		/// <summary>
		/// With Visible true, a closed part is un-hidden and opened, while an open part is left
		/// untouched. With Visible false, the part is hidden and closed. Failures are ignored.
		/// </summary>
		private void setWebPartState(System.Web.UI.WebControls.WebParts.WebPart WebPart, Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager SPLimitedWebPartManager, bool Visible)
		{
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "Start - WebPartOperations.setWebPartState");
			}
			try
			{
				if (Visible)
				{
					if (WebPart.IsClosed)
					{
						WebPart.Hidden = false;
						SPLimitedWebPartManager.OpenWebPart(WebPart);
					}
				}
				else
				{
					WebPart.Hidden = true;
					SPLimitedWebPartManager.CloseWebPart(WebPart);
				}
			}
			catch { }
			if (GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("WebPartOperations-UpdateEntity", "End - WebPartOperations.setWebPartState");
			}
		}

		/// <summary>
		/// Builds a control ID from a storage key: for example,
		/// 1b4e28ba-2fa1-11d2-883f-0016d3cca427 gives g_1b4e28ba_2fa1_11d2_883f_0016d3cca427.
		/// Guid.Empty gives an empty string.
		/// </summary>
		private string storageKeyToID(System.Guid storageKey)
		{
			if (System.Guid.Empty != storageKey)
			{
				return "g_" + storageKey.ToString().Replace('-', '_');
			}
			return string.Empty;
		}

		/// <summary>
		/// Parses the part's control ID first, then prefers its StorageKey. The cast throws for
		/// parts that are not SharePoint WebPartPages web parts, which leaves the parsed value, or
		/// Guid.Empty if the ID did not parse.
		/// </summary>
		private Guid convertToSPGuid(Brabefen.Replicator.Entities.LookAndFeel.WebPartEntity WebPartEntity)
		{
			System.Web.UI.WebControls.WebParts.WebPart webPart = WebPartEntity.GetWebPart();
			Guid newWebPartId = System.Guid.Empty;
			newWebPartId = convertToSPGuid(webPart.ID.ToString());
			try
			{
				newWebPartId = ((Microsoft.SharePoint.WebPartPages.WebPart)webPart).StorageKey;
			}
			catch { }
			return newWebPartId;
		}

		/// <summary>
		/// Converts a 'g_B706274C_1245_490E_B84B_2B4E7B293445' to it's Guid
		/// </summary>
		private Guid convertToSPGuid(string Id)
		{
			Guid newGUID = Guid.Empty;

			string idString = Id.ToString();
			// Every g_ and every underscore is replaced, not only the prefix, which reverses
			// storageKeyToID. An ID that still does not parse yields Guid.Empty.
			idString = idString.Replace("g_", "");
			idString = idString.Replace("_", "-");
			try
			{
				newGUID = new System.Guid(idString);
			}
			catch { }

			return newGUID;
		}

		/// <summary>
		/// Hook for subclasses to refresh cached part data after an update; it does nothing here.
		/// </summary>
		protected virtual void updateWebPartCache(System.Web.UI.WebControls.WebParts.WebPart WebPart, Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager SPDestLimitedWebPartManager)
		{

		}

		/// <summary>
		/// Web parts are not deleted by this class.
		/// </summary>
		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{


		}

		public override void CascadeEntity(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{

		}

		/// <summary>
		/// Never reports a conflict for web parts.
		/// </summary>
		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			return false;
		}

		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{

		}
	}
}
