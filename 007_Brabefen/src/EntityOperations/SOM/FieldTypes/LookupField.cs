/*
 * Captures a SharePoint lookup column for replication and rebuilds it on the destination. When the
 * column is captured, the constructor finds the list the column points at and counts how many web
 * levels above the current web that list lives. It also records the dependent lookup columns and
 * packages the referenced item or items as list item entities. SaveToXML and LoadXML carry this
 * state. On the destination, FieldWeb finds the lookup's web again and XMLSchema swaps source list
 * and web GUIDs for destination ones. AddField and UpdateField rebuild dependent lookups, and
 * SetWSSField maps packaged items to matching destination items before the base class writes the
 * value.
 */
namespace Brabefen.EntityOperations.SOM.FieldTypes
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Xml;
	using System.Text;
	using System.Security;

	using Microsoft.SharePoint;
	using Lorvevex.Replicator.Utilities;
	using Brabefen.Connections;
	using Brabefen.Entities;
	using Brabefen.EntityOperations;
	using Brabefen.Replicator;
    using Brabefen.EntityOperations.Interfaces;
	using Brabefen.Replicator.Entities;
	using Brabefen.Replicator.Utilities;

    using Brabefen.EntityOperations.SOM.Utilities;
    using ResourceText = Brabefen.Replicator.Utilities.ResourceText;

	/// <summary>
	/// The resolved web is marked NonSerialized, so after deserialization FieldWeb resolves it
	/// again from the serialized ids, URL and parent count.
	/// </summary>
	[Serializable]
	public class LookupField : Field
	{
        /// <summary>
        /// Holds the referenced item when the column has a single value; multi-value columns keep
        /// an ArrayList of items in _value instead, and SaveToXML and SetWSSField check both.
        /// </summary>
        public ReplicatorListItemEntity _listItem { get; set; }
        /// <summary>
        /// Id of the referenced list on the source; packageListItem and XMLSchema look the list up
        /// by it, and XMLSchema replaces its text in the schema. It stays Guid.Empty when no list
        /// was found, which makes XMLSchema skip list replacement.
        /// </summary>
        public Guid _originalListID { get; set; }
        /// <summary>
        /// Title fallback for finding the referenced list when the id lookup fails; SetWSSField
        /// finds the list by this title only.
        /// </summary>
        public string _originalListTitle { get; set; }
        /// <summary>
        /// Id and URL of the web the lookup list was searched in; the URL is used by FieldWeb when
        /// the parent count is unknown, and the id is replaced in the schema.
        /// </summary>
        public Guid _originalWebID { get; set; }
        public string _originalWebUrl { get; set; }

		[NonSerialized]
		private ReplicatorWebEntity _fieldWeb = null;

		/// <summary>
		/// Resolves the web holding the lookup list once and caches it. For site columns, the site
		/// entity is fetched first, and the web is chosen by noOfParentsToListForLookup: -1 uses
		/// the recorded URL, 0 the current web, and n trims n path segments off the current web
		/// URL. Other columns always resolve to the current web.
		/// </summary>
		public ReplicatorWebEntity FieldWeb
		{
			get
			{
				if (_fieldWeb == null)
				{
					if (IsSiteColumn)
					{
						//first get the site
						string siteRepositoryId = string.Format("{0};{1};{2}",this.Web.GetSPWeb().Site.ID, Guid.Empty, Guid.Empty);
						ReplicatorSiteEntity fieldSite = (ReplicatorSiteEntity)this.Connection.FetchEntityByRepositoryId(siteRepositoryId, false);
						// -1 means the parent distance was never determined, so the recorded
						// original web URL is used instead.
						if (noOfParentsToListForLookup == -1)
						{
							_fieldWeb = (ReplicatorWebEntity)this.Connection.FetchEntityByURL(fieldSite, _originalWebUrl, LogicalContainerType.WebSite, false);
						}
						else if(noOfParentsToListForLookup == 0)
						{
							_fieldWeb = this.Web;
						}
						else
						{
							string lookupFieldWebUrl = this.Web.Url;

							for(int i =0;i<noOfParentsToListForLookup;i++)
							{
								lookupFieldWebUrl = lookupFieldWebUrl.Substring(0,lookupFieldWebUrl.LastIndexOf('/'));
							}

							_fieldWeb = (ReplicatorWebEntity)this.Connection.FetchEntityByURL(fieldSite, lookupFieldWebUrl, LogicalContainerType.WebSite, false);
						}
					}
					else
					{
						//the field web is the current web
						string webRepositoryId = string.Format("{0};{1};{2}", this.Web.GetSPWeb().Site.ID, this.Web.EntityId, Guid.Empty );						
						_fieldWeb = (ReplicatorWebEntity)this.Connection.FetchEntityByRepositoryId(webRepositoryId, false);
					}
				}
				return _fieldWeb;
			}
		}

		public LookupField()
		{}

		/// <summary>
		/// Runs in this order: resolve the referenced list, compute the parent distance, load
		/// dependent lookups, record list id and title, then package the item value. Every later
		/// step tolerates lookupList being null.
		/// </summary>
		public LookupField(IConnection Connection, ReplicatorWebEntity Web, SPField SPField, SPListItemVersion ItemVersion, bool CaptureSchema, IEntityOperationHost OperationHost):base(Connection, Web, SPField, ItemVersion, CaptureSchema)
		{
			SPFieldLookup lookupField = (SPFieldLookup)SPField;

			// First try to find the referenced list as a list on a site scoped subsite.
			ReplicatorListEntity lookupList = null;
			ReplicatorWebEntity lookupWeb = Web;

			_operationsHost = OperationHost;

			try
			{
				// For site columns the lookup web is given by LookupWebId on the site; for list
				// columns lookupWeb stays the current web.
				if (IsSiteColumn)
				{
					lookupWeb = new ReplicatorWebEntity();
					lookupWeb.SetSPWeb(Web.ParentSite, Web.GetSPWeb().Site.AllWebs[lookupField.LookupWebId]);
				}

				lookupList = new ReplicatorListEntity();
				// LookupList is parsed as a GUID; any failure here, including a non-GUID value or
				// a missing web or list, falls through to the next attempt.
				lookupList.SetSPList(lookupWeb, lookupWeb.GetSPWeb().Lists[new Guid(lookupField.LookupList)]);
			}
			catch 
			{
				lookupList = null;
			} 

			// Otherwise see if the list resides on this web.
			if (lookupList == null)
			{
				try
				{
					lookupList = new ReplicatorListEntity();
					// The second attempt indexes the current web's lists by the raw LookupList
					// string; only ArgumentException is absorbed, so other exceptions leave the
					// constructor.
					lookupList.SetSPList(Web, Web.GetSPWeb().Lists[lookupField.LookupList]);
				}
				catch(ArgumentException)
				{
					lookupList = null;
				}
			}

			// Recorded whether or not the list was found, so the schema rewrite and FieldWeb still
			// have a web to work from.
			_originalWebID = lookupWeb.EntityId;
			_originalWebUrl = lookupWeb.Url;

			if(lookupList != null)
			{
				// Plain string comparison of URLs, so a difference only in case or a trailing
				// slash does not count as the same web.
				if(lookupList.GetSPList().ParentWebUrl == Web.Url)
				{
					// list resides in same web as lookup column
					noOfParentsToListForLookup = 0;
				}
				else 
				{
					// Example: list web /sites/x and current web /sites/x/a/b give the remainder
					// "a/b", two segments, so the count is 2. When the current web is not below
					// the list's web, the count stays -1.
					if (Web.Url.StartsWith(lookupList.GetSPList().ParentWebUrl))
					{
						string[] LookupListParentWebTree = Web.Url.Substring(lookupList.GetSPList().ParentWebUrl.Length + 1).Split(new char[] { '/' });
						noOfParentsToListForLookup = LookupListParentWebTree.Length;
					}
				}
			}


			// Dependent lookups are handled only when the reported major version is not WSS30, and
			// are reached through WSSVersionHelper by member name.
			if(WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				loadDependantLookupColumns(SPField);
			}
	
			if(lookupList != null)
			{
				_originalListTitle = lookupList.Title;
				_originalListID = lookupList.EntityId;
			}

			// Item values are packaged only when a list item version was supplied; schema-only
			// captures skip it.
			if(ItemVersion != null)
			{
				packageListItems(lookupList, ItemVersion, SPField, lookupField);
			}
		}

		/// <summary>
		/// One dependent (projected) column: its own internal name, the internal name of the field
		/// it shows from the lookup list, and its LinkToItem setting.
		/// </summary>
		[Serializable]
		public class DependantLookupField
		{
			public string dependantLookupFieldInternalName;
			public string lookupFieldInternalName;
			public bool isLinkToItem;
		}

		/// <summary>
		/// Web levels between the column's web and the lookup list's web: -1 unknown, 0 the same
		/// web, n that many levels up.
		/// </summary>
		public int noOfParentsToListForLookup = -1;

		private List<DependantLookupField> _dependantLookupFields;
		/// <summary>
		/// The getter creates the list on first use, so it never returns null and LoadXML can
		/// append to it directly.
		/// </summary>
		public virtual List<DependantLookupField> DependantLookupFields
		{
			get
			{
				if(_dependantLookupFields == null)
				{
					_dependantLookupFields = new List<DependantLookupField>();
				}

				return _dependantLookupFields;
			}
			set
			{
				_dependantLookupFields = value;
			}
		}

		/// <summary>
		/// Exceptions from FindField are absorbed, leaving addedField null when it is passed on to
		/// the dependent column step.
		/// </summary>
		public override void AddField(ReplicatorWebEntity Web)
		{
			base.AddField(Web);

			//Get the SPField
			SPField addedField = null;

			try
			{
				addedField = FindField(Web);
			}
			catch {}

			if(WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				processDependantLookupColumns(addedField);
			}
		}

		/// <summary>
		/// After the base update, the dependent columns on the updated field are matched to those
		/// recorded at capture.
		/// </summary>
		public override void UpdateField(SPField field)
		{
			base.UpdateField(field);

			if(WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				processDependantLookupColumns(field);
			}
		}

		/// <summary>
		/// Dependent lookup columns are removed from the list before the base deletes the lookup
		/// column itself.
		/// </summary>
		public override void Delete(ReplicatorListEntity List)
		{
			// Remove the dependant lookup columns
			if(WSSVersionHelper.GetMajorVersion != WSSVersionHelper.SharePointVersion.WSS30)
			{
				List<string> dependantLookupInternalNames = (List<string>)WSSVersionHelper.CallMethod(_spField,"GetDependentLookupInternalNames", null);
               
				foreach(string dependantLookupInternalName in dependantLookupInternalNames)
				{
					List.GetFields().Delete(dependantLookupInternalName);
				}
			}

			base.Delete(List);
		}

		/// <summary>
		/// Records each dependent lookup of the source column. Names are looked up in the parent
		/// list's fields, or in the web's fields for a site column. A name that no longer resolves
		/// raises ArgumentException and is skipped.
		/// </summary>
		private void loadDependantLookupColumns(SPField field)
		{
			// Now get the internal names of the dependent lookups.
			List<string> dependantLookupInternalNames = (List<string>)WSSVersionHelper.CallMethod((SPFieldLookup)field,"GetDependentLookupInternalNames", null);

			foreach(string dependantLookupInternalName in dependantLookupInternalNames)
			{
				try
				{
					SPField dependantLookupField;

					if( field.ParentList != null)
					{
						dependantLookupField = field.ParentList.Fields.GetFieldByInternalName(dependantLookupInternalName);
					}
					else
					{
						dependantLookupField = Web.GetSPWeb().Fields.GetFieldByInternalName(dependantLookupInternalName);
					}

					DependantLookupField newDependantLookupField = new DependantLookupField();
					// The dependent column's LookupField is the field in the lookup list that it
					// shows.
					newDependantLookupField.lookupFieldInternalName = ((SPFieldLookup)dependantLookupField).LookupField;
					newDependantLookupField.dependantLookupFieldInternalName = dependantLookupInternalName;					
					newDependantLookupField.isLinkToItem = WSSVersionHelper.GetPropertyValue<bool>(dependantLookupField,"LinkToItem");

					DependantLookupFields.Add(newDependantLookupField);

				}
				catch (ArgumentException) //In case the columns do not exists. There sometimes are references to field that doesn't exist. We just have to ignore them.
				{
				}
			}
		}

		/// <summary>
		/// Makes the destination's dependent lookups match DependantLookupFields: missing ones are
		/// created and existing ones not recorded are deleted. Example: current [A,B] and recorded
		/// [B,C] create C, keep B and delete A. The web is updated once at the end if anything
		/// changed.
		/// </summary>
		private void processDependantLookupColumns(SPField Field)
		{
			SPFieldLookup spFieldLookup = (SPFieldLookup)Field;
			SPFieldCollection dependantFields = spFieldLookup.ParentList != null ? spFieldLookup.ParentList.Fields : Web.GetSPWeb().Fields;

			// Now get the internal names of the dependent lookups.
			List<string> currentDependentFieldsInternalNames = (List<string>)WSSVersionHelper.CallMethod(spFieldLookup, "GetDependentLookupInternalNames", null);
			// Fetched a second time to get a separate list that is trimmed below, while the first
			// stays intact for the Contains checks.
			List<string> unusedDependentFieldsInternalNames = (List<string>)WSSVersionHelper.CallMethod(spFieldLookup, "GetDependentLookupInternalNames", null);

			Boolean webUpdated = false;

			if(this.DependantLookupFields!=null)
			{
				foreach (DependantLookupField dependantLookupField in this.DependantLookupFields)
				{
					// The lookup list is searched in FieldWeb by the field's LookupList GUID.
					SPList dependantList = this.FieldWeb.GetSPWeb().Lists[new Guid(spFieldLookup.LookupList)];
					SPField lookupField = null;

					try 
					{
						lookupField = dependantList.Fields.GetFieldByInternalName(dependantLookupField.lookupFieldInternalName);
					}
					catch(ArgumentException)
					{
						// A projected field missing from the lookup list stops the whole
						// reconciliation with a warning-level exception, before any deletions run.
						throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_LOOKUP_COLUMN", dependantLookupField.lookupFieldInternalName, dependantList.Title), ReplicatorException.Level.Warning);
					}

					if (!currentDependentFieldsInternalNames.Contains(dependantLookupField.dependantLookupFieldInternalName))
					{
						// Display name is "column:projected", for example "Customer:Email", plus
						// the projected field's AuthoringInfo when set.
						string dependantLookupFieldDisplayName = spFieldLookup.Title + ":" + lookupField.Title;

						if (!String.IsNullOrEmpty(lookupField.AuthoringInfo))
							dependantLookupFieldDisplayName += " " + lookupField.AuthoringInfo;

						//Create dependant column
						string dependantFieldInternalName = (string)WSSVersionHelper.CallMethod(dependantFields, "AddDependentLookup", dependantLookupFieldDisplayName, spFieldLookup.Id);

						//Get the dependant field
						SPFieldLookup dependantField = dependantFields.GetFieldByInternalName(dependantFieldInternalName) as SPFieldLookup;

						//Update the lookupField
						dependantField.LookupField = lookupField.InternalName;
						
						if (dependantLookupField.isLinkToItem)
							WSSVersionHelper.SetPropertyValue<bool>(dependantField, "LinkToItem", true);

						// Passing true pushes the field change down to lists that use it.
						dependantField.Update(true);

						webUpdated = true;
					}

					// Recorded names are struck whether just created or already present; what
					// remains afterwards exists on the destination but was not recorded.
					unusedDependentFieldsInternalNames.Remove(dependantLookupField.dependantLookupFieldInternalName);
				}
			}

			// delete unused dependent lookup fields.
			foreach (string deleteInternalName in unusedDependentFieldsInternalNames)
			{
				dependantFields.GetFieldByInternalName(deleteInternalName).Delete();
				webUpdated = true;
			}

			// A single web update covers every creation and deletion above.
			if (webUpdated)
				this.Web.GetSPWeb().Update();
		}

		/// <summary>
		/// Multi-value columns set ContainsMultipleValues and package each value, skipping any
		/// value that throws, and store the ArrayList through SetValue. A single value is a string
		/// such as "5;#Red"; splitting on ';' gives ["5", "#Red"], whose first part is the item id.
		/// </summary>
		protected virtual void packageListItems(ReplicatorListEntity list, SPListItemVersion ListItemVersion, SPField SPField, SPFieldLookup lookupField)
		{
			string[] valueParts = null;

			if (ListItemVersion[SPField.InternalName] is SPFieldLookupValueCollection)
			{
				this.ContainsMultipleValues = true;

				SPFieldLookupValueCollection collection = (SPFieldLookupValueCollection)ListItemVersion[SPField.InternalName];
				ArrayList arrList = new ArrayList();

				foreach (SPFieldLookupValue value in collection)
				{
					try
					{
						ReplicatorListItemEntity lookupEntity = null;
						valueParts = value.ToString().Split(new char[] { ';' });
						lookupEntity = packageListItem(list, valueParts);
						arrList.Add(lookupEntity);
					}
					catch {}
				}
				
				SetValue(arrList);
			}
			else
			{
				// A null or empty value leaves valueParts null, so packageListItem finds no id and
				// returns null.
				string value = (string)ListItemVersion[SPField.InternalName];

				if(!string.IsNullOrEmpty(value))
				{
					valueParts = value.Split(new char[] { ';' });
				}

				_listItem = packageListItem(list, valueParts);
			}
		}

       /// <summary>
       /// The item is looked up in the list found in FieldWeb by _originalListID; the list argument
       /// only has to be non-null. Returns null when the id cannot be parsed or the item cannot be
       /// found.
       /// </summary>
       protected virtual ReplicatorListItemEntity packageListItem(ReplicatorListEntity list, string[]valueParts)
		{
			ReplicatorListItemEntity listItem = null;

			int sourceItemId = -1;

			try
			{
				// A null array or non-numeric text is caught and leaves -1, which then makes
				// GetItemById fail inside the next guarded block.
				sourceItemId = Convert.ToInt32(valueParts[0]);
			}
			catch {}

			ReplicatorListEntity repList = null;
			SPListItem sourceItem = null;

			try
			{
				repList = new ReplicatorListEntity();
				repList.SetSPList(this.FieldWeb, this.FieldWeb.GetSPWeb().Lists[_originalListID]);
				sourceItem = repList.GetSPList().GetItemById(sourceItemId);
			}
			catch{}

			if(sourceItem != null && list != null)
			{
				listItem = new ReplicatorListItemEntity();
				listItem.SetSPListItem(repList, sourceItem);
				ListItemOperations operation = new ListItemOperations();
				operation.OperationHost=this.OperationsHost;
				// The entity is filled with contents and metadata so SaveToXML can write it as a
				// LookupEntity.
				operation.FillEntity(listItem, EntityFillLevel.Contents, ListItemEntityFillLevel.Metadata, string.Empty);
			}

			return listItem;
		}

        /// <summary>
        /// Finds the destination list by id, then by title, then through the operation host's
        /// controller event, and throws if all three fail. The source list GUID, in lower and upper
        /// case, is replaced by the destination id in upper case. The source web id is replaced the
        /// same way by FieldWeb's id.
        /// </summary>
        public override string XMLSchema
		{
			get 
			{
				string schema = base.XMLSchema;

                // An empty id means no list was recorded at capture, so only the web id
                // replacement applies.
                if (_originalListID != Guid.Empty)
				{
					ReplicatorListEntity destinationList = null;

					try
					{
						destinationList = new ReplicatorListEntity();
						destinationList.SetSPList(FieldWeb, FieldWeb.GetSPWeb().Lists[_originalListID]);
					}
					catch 
					{
						destinationList = null;
					}

					if(destinationList == null)
					{
						try
						{
							destinationList = new ReplicatorListEntity();
							destinationList.SetSPList(FieldWeb, FieldWeb.GetSPWeb().Lists[_originalListTitle]);
						}
						catch 
						{
							destinationList = null;
						}
					}

					// If no lookup found, try to find using bandolier
					if(destinationList == null)
					{
						try
						{
							if (this.OperationsHost != null)
							{
								ListOperations listOp = new ListOperations();
								listOp.OperationHost = OperationsHost;

								// Reads the host's ControllerEvent property and its OldEntity by
								// reflection; if either is missing or null, the exception is
								// caught and the list stays null.
								object o = OperationsHost.GetType().GetProperty("ControllerEvent").GetValue(OperationsHost, null);
								IEntity oldEntity = (IEntity)o.GetType().GetProperty("OldEntity").GetValue(o, null);
					
								destinationList = (ReplicatorListEntity)listOp.FindEntity(this.FieldWeb, oldEntity, oldEntity);					
							}
						}
						catch
						{
							destinationList = null;
						}
					}

					if(destinationList == null)
					{
						throw new ReplicatorException("Unable to find destination list '" + _originalListTitle + "' for lookup field '" + Title + "'.");
					}

					// Guid.ToString yields lowercase text, so replacing the lowercase and
					// uppercase forms covers both ways the GUID may appear; mixed-case text is
					// left unchanged.
					string listGuid = _originalListID.ToString();
					listGuid = listGuid.ToLower();
                    schema = schema.Replace(listGuid, destinationList.EntityId.ToString().ToUpper());
					listGuid = listGuid.ToUpper();
                    schema = schema.Replace(listGuid, destinationList.EntityId.ToString().ToUpper());
				}

                // The web id is replaced with FieldWeb's id, so it follows the same parent-count
                // resolution as the list search.
                if (_originalWebID != Guid.Empty)
                {
                    string webId = _originalWebID.ToString();
                    webId = webId.ToLower();
                    schema = schema.Replace(webId, this.FieldWeb.EntityId.ToString().ToUpper());
                    webId = webId.ToUpper();
                    schema = schema.Replace(webId, this.FieldWeb.EntityId.ToString().ToUpper());
                }

				return schema;
			}
		}

		/// <summary>
		/// A fixed Lookup field element whose attribute values are placeholders.
		/// </summary>
		public override string XMLSchemaTemplate()
		{
			return "<Field Type=\"Lookup\" DisplayName=\"DisplayName\" Required=\"FALSE\" EnforceUniqueValues=\"FALSE\" List=\"{add918b1-6b71-46ea-be54-3097177d0640}\" ShowField=\"Title\" UnlimitedLengthInDocumentLibrary=\"FALSE\" RelationshipDeleteBehavior=\"None\" ID=\"ID\" SourceID=\"{c0e1800d-6087-4604-81ac-10e4110540b5}\" StaticName=\"StaticName\" Name=\"Name\" RowOrdinal=\"0\"/>";
		}

		/// <summary>
		/// Builds the schema from this field's rewritten XMLSchema, gives it a new ID, and copies
		/// StaticName, Name, DisplayName and List from the source schema. Each of these attributes
		/// must exist in both documents.
		/// </summary>
		public override void UpdateXMLSchema(string sourceXMLSchema)
		{
			XmlDocument sourceXMLDocument = new XmlDocument();
			sourceXMLDocument.LoadXml(sourceXMLSchema);

			XmlDocument destinationXMLDocument = new XmlDocument();
			destinationXMLDocument.LoadXml(XMLSchema);

			((XmlAttribute)destinationXMLDocument.DocumentElement.Attributes.GetNamedItem("ID")).InnerText = Guid.NewGuid().ToString();

			XmlAttribute staticNameAttribute = (XmlAttribute)destinationXMLDocument.DocumentElement.Attributes.GetNamedItem("StaticName");
			string staticName = ((XmlAttribute)sourceXMLDocument.DocumentElement.Attributes.GetNamedItem("StaticName")).InnerText;
			staticNameAttribute.InnerText = staticName;

			XmlAttribute nameAttribute = (XmlAttribute)destinationXMLDocument.DocumentElement.Attributes.GetNamedItem("Name");
			string name = ((XmlAttribute)sourceXMLDocument.DocumentElement.Attributes.GetNamedItem("Name")).InnerText;
			nameAttribute.InnerText = name;

			XmlAttribute displayNameAttribute = (XmlAttribute)destinationXMLDocument.DocumentElement.Attributes.GetNamedItem("DisplayName");
			// The display name is taken from the source's DisplayName attribute.
			string displayName = ((XmlAttribute)sourceXMLDocument.DocumentElement.Attributes.GetNamedItem("DisplayName")).InnerText;
            displayNameAttribute.InnerText = displayName;

			// List comes from the source schema, overwriting the value XMLSchema had put in the
			// destination document.
			XmlAttribute listAttribute = (XmlAttribute)destinationXMLDocument.DocumentElement.Attributes.GetNamedItem("List");
			string list = ((XmlAttribute)sourceXMLDocument.DocumentElement.Attributes.GetNamedItem("List")).InnerText;
            listAttribute.InnerText = list;

			// The merged schema is stored in _xmlSchema.
			_xmlSchema = destinationXMLDocument.OuterXml;
		}

		/// <summary>
		/// Reduces the item's lookup value to display text. A single value gives its text, and
		/// several values are joined with "||", for example "Red||Blue". An empty collection, a
		/// non-lookup field or a null value gives an empty string.
		/// </summary>
		public override string GetRuleValueToCompare(ReplicatorListItemEntity ListItem)
		{
			if(GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("Rules", "Start - LookupField::GetRuleValueToCompare");
			}

			string valueToCompare = string.Empty;
			SPFieldLookup spFL = _spField as SPFieldLookup;
			
			if (spFL != null && ListItem.GetFieldValue(this.Name) != null)
			{
				if (spFL.AllowMultipleValues)
				{
					SPFieldLookupValueCollection foundlkv = ListItem.GetFieldValue(this.Name) as SPFieldLookupValueCollection;

					if (foundlkv.Count == 1)
					{
						valueToCompare = foundlkv[0].LookupValue;
					}
					else if (foundlkv.Count > 1)
					{
						string lkvComp = string.Empty;
						foreach(SPFieldLookupValue lkv in foundlkv)
						{
							if (!string.IsNullOrEmpty(lkvComp))
							{
								lkvComp += "||";
							}
							lkvComp += lkv.LookupValue;
						}
						valueToCompare = lkvComp;
					}
				}
				else
				{
					// SPFieldLookupValue parses the "id;#text" string, and LookupValue is the text
					// part.
					valueToCompare = new SPFieldLookupValue(ListItem.GetFieldValue(this.Name) as string).LookupValue;
				}
			}
			if(GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("Rules", "LookupField::GetRuleValueToCompare", "valueToCompare=" + valueToCompare);
				GeneralSettings.TraceExecution("Rules", "End - LookupField::GetRuleValueToCompare");
			}

			return valueToCompare;
		}

		/// <summary>
		/// Both sides are upper-cased before CompareTo, so "red" against "RED" gives 0. The sign of
		/// CompareResult tells the caller the ordering of the two values.
		/// </summary>
		public override void PrepareRuleOperation(ReplicatorListItemEntity ListItem, Field Field, string RuleColumnValue, out int CompareResult, out string ValueToCompare)
		{
			LookupField spColumn = (LookupField)Field;

			if(GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("Rules", "Start - LookupField::PrepareRuleOperation");
			}

			CompareResult = -1;
			ValueToCompare = string.Empty;

			ValueToCompare = GetRuleValueToCompare(ListItem);

			ValueToCompare = ValueToCompare.ToUpper();
			RuleColumnValue = RuleColumnValue.ToUpper();

			CompareResult = ValueToCompare.CompareTo(RuleColumnValue);

			if(GeneralSettings.TraceInfo)
			{
				GeneralSettings.TraceExecution("Rules", "End - LookupField::PrepareRuleOperation");
			}
		}

		/// <summary>
		/// For a multi-value lookup holding more than one value, each value becomes its own
		/// comparison inside one &lt;And&gt;. For example, Red and Blue with Eq give
		/// &lt;And&gt;&lt;Eq&gt;…Red…&lt;/Eq&gt;&lt;Eq&gt;…Blue…&lt;/Eq&gt;&lt;/And&gt;. Otherwise
		/// the base query text is kept.
		/// </summary>
		public override string SPQueryRuleValue(string SPQueryOperator, string FieldNameForComparison, string FieldTypeForComparison)
		{
			string valueSPQuery = base.SPQueryRuleValue(SPQueryOperator, FieldNameForComparison, FieldTypeForComparison);

			if (_spField is SPFieldLookup && ((SPFieldLookup)_spField).AllowMultipleValues)
			{
				SPFieldLookupValueCollection foundlkv = new SPFieldLookupValueCollection(_value.ToString());

				if (foundlkv.Count > 1)
				{
					valueSPQuery = "<And>";
					foreach(SPFieldLookupValue lkv in foundlkv)
					{
						valueSPQuery = valueSPQuery +
							string.Format("<{0}>", SPQueryOperator) +
							string.Format("<FieldRef Name='{0}' />", FieldNameForComparison) +
							string.Format("<Value Type='{0}'>{1}</Value>", FieldTypeForComparison, SecurityElement.Escape(lkv.LookupValue)) +
							string.Format("</{0}>", SPQueryOperator);
					}
					valueSPQuery += "</And>";
				}
			}
			return valueSPQuery;
		}

		/// <summary>
		/// Like GetRuleValueToCompare but read from _value, with several values joined by ";", for
		/// example "Red;Blue".
		/// </summary>
		public override object RuleValue
		{
			get
			{
				string strRuleValue = string.Empty;
				if ((_spField as SPFieldLookup).AllowMultipleValues)
				{
					SPFieldLookupValueCollection foundlkv = new SPFieldLookupValueCollection(_value.ToString());

					if (foundlkv.Count == 1)
					{
						strRuleValue = foundlkv[0].LookupValue;
					}
					else if (foundlkv.Count > 1)
					{
						string lkvComp = string.Empty;
						foreach(SPFieldLookupValue lkv in foundlkv)
						{
							if (!string.IsNullOrEmpty(lkvComp))
							{
								lkvComp += ";";
							}
							lkvComp += lkv.LookupValue;
						}
						strRuleValue = lkvComp;
					}
				}
				else
				{
					strRuleValue = new SPFieldLookupValue(_value as string).LookupValue;
				}

				return strRuleValue;
			}
		}

        /// <summary>
        /// The element defaults to LookupMetadata and is given the rep prefix in the replicator
        /// namespace. It gets the original list and web attributes and the parent count. With
        /// contents it also gets dependent lookups and referenced items; schema versions above 2
        /// keep the namespace on items, while older versions write them with none.
        /// </summary>
        public override XmlElement SaveToXML(XmlDocument XmlDoc, string XmlNamespace, string ElementName, short SchemaVersion, bool SaveContents)
		{
			string Prefix = string.Empty;
			string LookupMetaDataElementName = "LookupMetadata";

			if (!String.IsNullOrEmpty(ElementName))
				LookupMetaDataElementName = ElementName;

			// Example: no element name in that namespace gives "rep:LookupMetadata"; a name
			// already starting with rep is kept as is.
			if (XmlNamespace == "urn:Brabefen-Replicator/1" && !LookupMetaDataElementName.StartsWith("rep"))
			{
				Prefix = "rep";
				LookupMetaDataElementName = string.Format("{0}:{1}", Prefix, LookupMetaDataElementName);
			}

			XmlElement returnElement = base.SaveToXML(XmlDoc, XmlNamespace, LookupMetaDataElementName, SchemaVersion, SaveContents);

			XmlAttribute OriginalListIDXMLAttribute = returnElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalListID"));
			OriginalListIDXMLAttribute.Value = XmlConvert.ToString(_originalListID);

			XmlAttribute OriginalListTitleXMLAttribute = returnElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalListTitle"));
			OriginalListTitleXMLAttribute.Value = _originalListTitle;

			XmlAttribute OriginalWebIDXMLAttribute = returnElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalWebID"));
			OriginalWebIDXMLAttribute.Value = XmlConvert.ToString(_originalWebID);

			XmlAttribute OriginalWebUrlXMLAttribute = returnElement.Attributes.Append(XmlDoc.CreateAttribute("OriginalWebUrl"));
			OriginalWebUrlXMLAttribute.Value = _originalWebUrl;

            XmlAttribute NoOfParentsXMLAttribute = returnElement.Attributes.Append(XmlDoc.CreateAttribute("NumberOfParents"));
            // Written even when -1; LoadXML also treats a missing attribute as -1.
            NoOfParentsXMLAttribute.Value = XmlConvert.ToString(noOfParentsToListForLookup);

			if (SaveContents)
			{
				// The getter never returns null, so this element is always written when contents
				// are saved, possibly empty.
				if(DependantLookupFields!=null)
				{
					XmlElement dependantLookupFieldsXmlNode = XmlDoc.CreateElement("DependantLookupFields", "urn:Brabefen-Entities/1");

					foreach(DependantLookupField dependantLookupField in DependantLookupFields)
					{
						XmlElement dependantLookupFieldXmlNode = XmlDoc.CreateElement("DependantLookupField", "urn:Brabefen-Entities/1");

						XmlAttribute dependantLookupFieldInternalNameXmlAttribute = dependantLookupFieldXmlNode.Attributes.Append(XmlDoc.CreateAttribute("DependantLookupFieldInternalName"));
						dependantLookupFieldInternalNameXmlAttribute.Value = dependantLookupField.dependantLookupFieldInternalName;

						XmlAttribute lookupFieldInternalNameXmlAttribute = dependantLookupFieldXmlNode.Attributes.Append(XmlDoc.CreateAttribute("LookupFieldInternalName"));
						lookupFieldInternalNameXmlAttribute.Value = dependantLookupField.lookupFieldInternalName;

						XmlAttribute isLinkToItemXmlAttribute = dependantLookupFieldXmlNode.Attributes.Append(XmlDoc.CreateAttribute("IsLinkToItem"));
						isLinkToItemXmlAttribute.Value = XmlConvert.ToString(dependantLookupField.isLinkToItem);

						dependantLookupFieldsXmlNode.AppendChild(dependantLookupFieldXmlNode);
					}

					returnElement.AppendChild(dependantLookupFieldsXmlNode);
				}

				// For versions above 2 the LookupEntities element is written only when a value
				// exists; the older branch always writes it, even if empty.
				if ((_value != null || _listItem != null) && SchemaVersion > 2)
				{
					XmlElement LookupEntities = XmlDoc.CreateElement("LookupEntities", "urn:Brabefen-Entities/1");
					returnElement.AppendChild(LookupEntities);

					// The ArrayList is checked first; _listItem is written only when _value is not
					// an ArrayList.
					if (_value is ArrayList)
					{
						foreach (ReplicatorListItemEntity lookupListItem in (ArrayList)_value)
						{
							LookupEntities.AppendChild(lookupListItem.SaveToXML(XmlDoc, XmlNamespace, "LookupEntity", SchemaVersion, false));
						}
					}
					else if (_listItem != null)
					{
						LookupEntities.AppendChild(_listItem.SaveToXML(XmlDoc, XmlNamespace, "LookupEntity", SchemaVersion, false));
					}

				}
				else
				{
					XmlElement LookupEntities = XmlDoc.CreateElement("LookupEntities", "urn:Brabefen-Entities/1");
					returnElement.AppendChild(LookupEntities);

					if (_value != null || _listItem != null)
					{
						if ( _value is ArrayList)
						{
							foreach (ReplicatorListItemEntity lookupListItem in (ArrayList)_value)
							{
								LookupEntities.AppendChild(lookupListItem.SaveToXML(XmlDoc, string.Empty, "LookupEntity", SchemaVersion, false));
							}
						}
						else if (_listItem != null)
						{
							LookupEntities.AppendChild(_listItem.SaveToXML(XmlDoc, string.Empty, "LookupEntity", SchemaVersion, false));
						}
					}
				}
			}

			return returnElement;
		}

        /// <summary>
        /// Reverses SaveToXML. OriginalListID and OriginalWebID must be present, since
        /// XmlConvert.ToGuid rejects the empty string GetAttribute returns. Referenced items are
        /// loaded without contents.
        /// </summary>
        public override void LoadXML(XmlElement Element, bool LoadContents, IEntityFactory EntityFactory)
		{
			base.LoadXML(Element, LoadContents, EntityFactory);

			_originalListID = XmlConvert.ToGuid(Element.GetAttribute("OriginalListID"));
			_originalListTitle = Element.GetAttribute("OriginalListTitle");

            _originalWebID = XmlConvert.ToGuid(Element.GetAttribute("OriginalWebID"));
            _originalWebUrl = Element.GetAttribute("OriginalWebUrl");

            if (Element.GetAttribute("NumberOfParents") != string.Empty)
                this.noOfParentsToListForLookup = XmlConvert.ToInt32(Element.GetAttribute("NumberOfParents"));
            else
                this.noOfParentsToListForLookup = -1;

			// The indexer takes the first child with this name; GetElementsByTagName then matches
			// all descendants by name.
			XmlElement DependantLookupFieldsElement = Element["DependantLookupFields"];
			if(DependantLookupFieldsElement != null)
			{
				foreach(XmlElement depLookupFieldElem in DependantLookupFieldsElement.GetElementsByTagName("DependantLookupField"))
				{
					DependantLookupField dependantLookupField = new DependantLookupField();
					dependantLookupField.dependantLookupFieldInternalName = depLookupFieldElem.GetAttribute("DependantLookupFieldInternalName");
					dependantLookupField.lookupFieldInternalName = depLookupFieldElem.GetAttribute("LookupFieldInternalName");
					dependantLookupField.isLinkToItem = XmlConvert.ToBoolean(depLookupFieldElem.GetAttribute("IsLinkToItem"));
                    // Entries are appended to whatever the list already holds.
                    DependantLookupFields.Add(dependantLookupField);
				}
			}

            ArrayList loadContentsArrayList = new ArrayList();

			XmlElement LookupEntities = Element["LookupEntities"];

            if (LookupEntities != null)
			{
				foreach (XmlElement XmlNode in LookupEntities.GetElementsByTagName("LookupEntity"))
				{
					ReplicatorListItemEntity entity = new ReplicatorListItemEntity();
					entity.LoadXML(XmlNode, false, EntityFactory);
					loadContentsArrayList.Add(entity);
				}
			}

            // Multi-value fields keep every loaded entity in _value; single-value fields keep only
            // the first one as _listItem.
            if (ContainsMultipleValues)
            {
                _value = loadContentsArrayList;
            }
            else
            {
                if (loadContentsArrayList.Count > 0)
                {
                    _listItem = (ReplicatorListItemEntity)(loadContentsArrayList[0]);
                }
            }
		}

        /// <summary>
        /// The lookup list must exist on FieldWeb under _originalListTitle, or the indexer throws
        /// before any value is set. Each packaged item is matched in the destination list named by
        /// its ListName and written as an id and title pair. When any item has no match, the value
        /// is still written and a warning is thrown afterwards.
        /// </summary>
        public override void SetWSSField()
		{
			ReplicatorListEntity destinationList = null;

			destinationList = new ReplicatorListEntity();
			destinationList.SetSPList(FieldWeb, FieldWeb.GetSPWeb().Lists[_originalListTitle]);

            bool warningListItemValueNotFound = false;
            string warningMsg = String.Empty;

			if (this.ContainsMultipleValues)
			{
				SPFieldLookupValueCollection listItemCollection = new SPFieldLookupValueCollection();

				ArrayList entityValueCollection = (ArrayList)Value;

				for (int Index = 0; Index < entityValueCollection.Count; Index++)
				{
					try
					{
                        //get the entity value from the collection
                        ReplicatorListItemEntity listItemEntity = (ReplicatorListItemEntity)entityValueCollection[Index];

                        //create a new entity value that will be used to find the "same" value in the destination list
                        ReplicatorListItemEntity foundItemEntity = null;

                        //wrap the list item entity into a new destination entity
                        ReplicatorListEntity destinationItemlist = new ReplicatorListEntity();
                        // Each item is matched in the list named by its own ListName on FieldWeb.
                        destinationItemlist.SetSPList(FieldWeb, FieldWeb.GetSPWeb().Lists[listItemEntity.ListName]);

                        //create a new list item operation
                        ListItemOperations listItemOperations = new ListItemOperations();
                        listItemOperations.OperationHost = this.OperationsHost;

                        //search for the 'same' item in the destination list. We will use the item value here.
                        foundItemEntity = (ReplicatorListItemEntity)listItemOperations.FindEntity(destinationItemlist, listItemEntity, null);

                        // Only the first miss sets the message; later misses keep it, and any
                        // exception for one item skips that item alone.
                        if (foundItemEntity == null)
                        {
                            //item not found in the destination list, so set the warning flag and build the message in case it is the first
                            if (!warningListItemValueNotFound)
                            {
                                warningListItemValueNotFound = true;
                                warningMsg = ResourceText.GetString("WARNING_CANNOT_FIND_LOOKUP_FIELD_VALUE_MULTIPLE", this.Title);
                            }
                        }
                        else
                        {
                            //item found in the destination list, will add it to the list set
                            SPFieldLookupValue lookupValue = new SPFieldLookupValue(foundItemEntity.Id, foundItemEntity.Title);
                            listItemCollection.Add(lookupValue);
                        }
					}
					catch {}
                }
				//set the entity value item to the destination field
                setValueInternal(listItemCollection);
			}
			else
			{
				// No packaged item clears the destination value.
				if(_listItem == null && !warningListItemValueNotFound)
				{
                    setValueInternal(null);
                }
				else
				{
					//create a new entity value that will be used to find the "same" value in the destination list
					ReplicatorListItemEntity foundItemEntity = null;

					//wrap the list item entity into a new destination entity
					ReplicatorListEntity destinationItemlist = new ReplicatorListEntity();
					destinationItemlist.SetSPList(FieldWeb, FieldWeb.GetSPWeb().Lists[_listItem.ListName]);

					//create a new list item operation
					ListItemOperations listItemOperations = new ListItemOperations();
					listItemOperations.OperationHost = this.OperationsHost;

					//search for the 'same' item in the destination list. We will use the item value here.
                    foundItemEntity = (ReplicatorListItemEntity)listItemOperations.FindEntity(destinationItemlist, _listItem, null);

                    if (foundItemEntity == null)
                    {
                        warningListItemValueNotFound = true;
                        warningMsg = ResourceText.GetString("WARNING_CANNOT_FIND_LOOKUP_FIELD_VALUE_MULTIPLE", this.Title);
                        setValueInternal(null);
                    }
                    else
                    {
                        //item found in the destination list, will add it to the list set
                        SPFieldLookupValue lookupValue = new SPFieldLookupValue(foundItemEntity.Id, foundItemEntity.Title);
                        setValueInternal(lookupValue);
                    }
				}
			}

			// The base write happens before the warning, so matched values are kept even when some
			// are missing.
			base.SetWSSField();
            if (warningListItemValueNotFound)
            {
                throw new ReplicatorException(warningMsg, ReplicatorException.Level.Warning);
            }
		}

        /// <summary>
        /// The cast succeeds only when Value holds an SPListItem or null.
        /// </summary>
        public static implicit operator SPListItem(LookupField Field)
		{
			return (SPListItem)Field.Value;
		}
	}
}
