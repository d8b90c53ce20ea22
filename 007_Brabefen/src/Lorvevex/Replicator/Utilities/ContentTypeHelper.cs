/*
 * Captures a SharePoint content type's settings, field links and document template in a
 * serializable snapshot, and recreates or updates a matching type in a destination collection. A
 * snapshot is filled either from an IContentTypeEntity or from a live SPContentType through
 * loadContentType. Add creates the type under a parent found by walking up the web chain.
 * UpdateType finds or adds the destination type, copies the settings onto it, and uploads the
 * template (an InfoPath form when one is present). It then syncs the field links to the source's
 * set and order and commits everything with one Update call.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using System.ComponentModel;
using System.Reflection;
using Microsoft.SharePoint.Workflow;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.Entities.InfoPath;
using Brabefen.Replicator.Utilities.InfoPath;
using Brabefen.EntityOperations.SOM;
using Microsoft.SharePoint.Publishing.Fields;
using Brabefen.Entities;
using Brabefen.Connections;
using InfoPathTemplate = Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate;

namespace Lorvevex.Replicator.Utilities
{	
	[Serializable()] 
	public class ContentTypeHelper
	{
		#region Private Members
		/// <summary>
		/// Marked NonSerialized, so a deserialized snapshot has a default Id until UpdateType
		/// assigns the destination's Id.
		/// </summary>
		[NonSerialized] protected SPContentTypeId _id;
		protected string _name;
		protected string _parentName;
		/// <summary>
		/// Stays Guid.Empty unless a constructor copies a feature id in.
		/// </summary>
		protected Guid _featureId = new Guid();
		protected bool _readOnly;
		protected bool _hidden;
		protected string _group;
		protected string _description;
		protected FieldLink[] _fieldLinks;
		protected string _documentTemplateUrl;
		protected string _documentTemplateName;
		protected byte[] _documentTemplate;
        protected bool _requireClientRenderingOnNew = true;
        protected string _newDocumentControl = string.Empty;
        protected bool _newDocumentControlSet = false;
        /// <summary>
        /// Neither constructor nor loadContentType assigns this or the next three arrays, so they
        /// stay null unless other code sets them.
        /// </summary>
        protected string[] _contentTypeId;
        protected string[] _sharedColumns;
        protected string[] _sharedWelcomeColumns;
        protected DefaultDocumentItem[] _defaultDocuments;
        protected InfoPathTemplate _infoPathTemplate;
       
	    #endregion

		#region Constructor

        /// <summary>
        /// Copies every value straight from the entity. The casts of FieldLinks() and
        /// InfoPathTemplate throw InvalidCastException if the entity returns other types.
        /// _newDocumentControlSet is forced true, so UpdateType always writes NewDocumentControl
        /// for snapshots built this way.
        /// </summary>
        public ContentTypeHelper(IContentTypeEntity ContentTypeEntity)
		{
            this._name = ContentTypeEntity.EntityName;
            this._parentName = ContentTypeEntity.ParentName;
            this._featureId = ContentTypeEntity.FeatureId;
            this._readOnly = ContentTypeEntity.ReadOnly;
            this._group = ContentTypeEntity.Group;
            this._description = ContentTypeEntity.Description;
            this._fieldLinks = (FieldLink[])ContentTypeEntity.FieldLinks();
            this._requireClientRenderingOnNew = ContentTypeEntity.RequireClientRenderingOnNew;
            this._newDocumentControl = ContentTypeEntity.NewDocumentControl;
            this._newDocumentControlSet = true;
            this._hidden = ContentTypeEntity.Hidden;
            this._documentTemplate = ContentTypeEntity.DocumentTemplate;
            this._documentTemplateName = ContentTypeEntity.DocumentTemplateName;
            this._documentTemplateUrl = ContentTypeEntity.DocumentTemplateUrl;

            _infoPathTemplate = (InfoPathTemplate)ContentTypeEntity.InfoPathTemplate;
		}

		public ContentTypeHelper(IConnection Connection, SPContentType ContentType, ReplicatorSiteEntity Site)
		{
			// loadContentType is virtual and is called from this constructor, so an override in a
			// derived class runs before that class's own constructor body.
			loadContentType(Connection, ContentType, Site);
		}
		#endregion
		

		#region Abstract Methods

        protected virtual void loadContentType(IConnection Connection, SPContentType ContentType, ReplicatorSiteEntity Site)
		{
            _name = ContentType.Name;
			_parentName = string.Empty;
			if(ContentType.Parent != null)
				_parentName = ContentType.Parent.Name;
			
			// The feature id is read through reflection from the non-public instance field
			// m_featureId, because no public member of SPContentType is used here.
			FieldInfo fi = ContentType.GetType().GetField("m_featureId", BindingFlags.NonPublic | BindingFlags.Instance);
			_featureId = (Guid)fi.GetValue(ContentType);
						
			_readOnly = ContentType.ReadOnly;
			_group = ContentType.Group;
			_description  = ContentType.Description;      
			// Sized to the source count up front; entries whose copy fails in the loop below stay
			// null.
			_fieldLinks = new FieldLink[ContentType.FieldLinks.Count];
			_requireClientRenderingOnNew = ContentType.RequireClientRenderingOnNew;            
			_newDocumentControl = ContentType.NewDocumentControl;
            _newDocumentControlSet = true;
			_hidden = ContentType.Hidden; 

			SPFile file = null;
			// Only types that IsFile accepts get template handling; for others, _documentTemplate
			// and _documentTemplateUrl stay null.
			if (IsFile(ContentType))
			{
				// A site-level type (no parent list) has its template bytes read only when
				// DocumentTemplateUrl starts with "/_cts". Any read failure is ignored, so the
				// bytes and URL stay null.
				if (ContentType.ParentList == null)
				{
					if (ContentType.DocumentTemplateUrl.StartsWith("/_cts"))
					{
						try
						{
							file = ContentType.ResourceFolder.Files[ContentType.DocumentTemplateUrl];
							_documentTemplate = file.OpenBinary();
							// Stores the DocumentTemplate property, not the resource-folder path
							// used to open the file.
							_documentTemplateUrl = ContentType.DocumentTemplate;
						}
						catch
						{ 
							
						}
					}
				}
				else
				{
					// For a list-bound type, only the URL is captured and no binary is read. The
					// site origin is built so it can be removed from an absolute template URL.
					var site = Site.GetSPSite();
					var urlBase = new System.Text.StringBuilder(site.Protocol, 512);
					urlBase.Append("//");
					urlBase.Append(site.HostName);
					if ((site.Protocol == "http:" && site.Port != 80) || (site.Protocol == "https:" && site.Port != 443))
					{
						urlBase.Append(":");
						urlBase.Append(site.Port);
					}
					var url = urlBase.ToString();
					if (ContentType.DocumentTemplate.ToUpper().Contains(url.ToUpper()))
					{
						_documentTemplateUrl = ContentType.DocumentTemplate.Replace(url, string.Empty);
					}
					else
					{
						_documentTemplateUrl = ContentType.DocumentTemplateUrl;
					}
				}
			}

            //get the field links
            for (int i = 0; i < ContentType.FieldLinks.Count; i++)
			{
                // A link whose field cannot be resolved in ContentType.Fields is skipped, leaving
                // a null slot in _fieldLinks.
                try
                {
                    SPFieldLink fieldLink = ContentType.FieldLinks[i];
                    SPField field = ContentType.Fields[fieldLink.Id];
                    _fieldLinks[i] = new FieldLink(fieldLink.Name,fieldLink, field);
                }
                catch
                {
                }
			}           
		}
      
		#endregion
		#region Public Properties
		public string Name
		{
			get{ return _name;}
		}		
		public string ParentName
		{
			get{ return _parentName;}
		}
		
		public Guid FeatureId
		{
			get{ return _featureId;}
		}
		
		public SPContentTypeId Id
		{
			get{ return _id;}
		}
		
		public bool ReadOnly
		{	
			get{ return _readOnly;}
		}
		
		public bool Hidden
		{
			get{ return _hidden;}
		}
		
		public string Group
		{
			get{ return _group;}
		}
		
		public string Description
		{
			get{ return _description;}
		}

        public FieldLink[] FieldLinks
		{
			get{ return _fieldLinks;}
		}

        public bool RequireClientRenderingOnNew
        {
            get { return _requireClientRenderingOnNew; }
        }

        public byte[] DocumentTemplate
        {
            get { return _documentTemplate; }
        }

        public string DocumentTemplateName
        {
            get { return _documentTemplateName; }
        }

        public string DocumentTemplateUrl
        {
            get { return _documentTemplateUrl; }
        }

        public bool NewDocumentControlSet
        {
            get { return _newDocumentControlSet; }
        }

        public string NewDocumentControl
        {
            get { return _newDocumentControl; }
        }

        public string[] ContentTypeId
        {
            get { return _contentTypeId; }
        }

        public string[] SharedColumns
        {
            get { return _sharedColumns; }
        }

        public string[] SharedWelcomeColumns
        {
            get { return _sharedWelcomeColumns; }
        }

        public DefaultDocumentItem[] DefaultDocuments
        {
            get { return _defaultDocuments; }
        }

        public InfoPathTemplate InfoPathTemplate
        {
            get { return _infoPathTemplate; }
        }     
	
		#endregion

		#region protected Methods
		/// <summary>
		/// Treats a type as file-based when its id descends from the built-in Document content
		/// type.
		/// </summary>
		protected bool IsFile(SPContentType ContentType)
		{
			return ContentType.Id.IsChildOf(SPBuiltInContentTypeId.Document);
		}

		#endregion

		#region Protected Methods		
		
		/// <summary>
		/// Looks the name up in this web and then recurses up ParentWeb until a match is found. A
		/// lookup that throws counts as not found, and the result is null once the root web has no
		/// match.
		/// </summary>
		internal SPContentType findContentType(SPWeb Web, string ContentTypeName)
		{
			if(Web == null)
				return null;
			
			SPContentType ct  = null;
			try
			{
				ct =  Web.ContentTypes[ContentTypeName];
			}
			catch 
			{                
			}
			
			if(ct == null)
			{
				if(Web.ParentWeb != null)
					return findContentType(Web.ParentWeb, ContentTypeName);
				else
					return null;
			}
			else
				return ct;
		}
		
		/// <summary>
		/// Looks only in the given list, by this snapshot's Name; errors yield null.
		/// </summary>
		internal SPContentType findContentType(SPList List)
		{
			if(List == null)
				return null;
			SPContentType ct  = null;
			try
			{
				ct =  List.ContentTypes[this.Name];
			}
			catch{}
			return ct;
		}
		
		#endregion

		#region Public Methods

		/// <summary>
		/// Needs the parent type to exist somewhere in the web chain, otherwise it throws
		/// ReplicatorException. Only Group is set here; the other settings are applied by
		/// UpdateType.
		/// </summary>
		public SPContentType Add(SPWeb Web, SPContentTypeCollection DestinationContentTypeCollection)
		{
			SPContentType ret = null;
			SPContentType parent = findContentType(Web, _parentName);

			if(parent == null)
			{
				throw new ReplicatorException("Parent content type not found");
			}
			
			SPContentType ct = new SPContentType(
				parent,
				DestinationContentTypeCollection,
				_name);
			
			ct.Group = _group;
	
			try
			{
				ret = DestinationContentTypeCollection.Add(ct);
			}
			catch(SPException ex)
			{
				// A duplicate-name error (matched case-insensitively in the message) returns the
				// existing type with this name. Any other SPException is answered by one retry
				// through the new type's parent list or parent web, and errors from that retry
				// propagate.
				if(ex.Message.ToLower().Contains("duplicate content type"))
				{
					ret = DestinationContentTypeCollection[_name];
				}
				else
				{
					if(ct.ParentList != null)
					{
						ret = ct.ParentWeb.Lists[ct.ParentList.Title].ContentTypes.Add(ct);
					}
					else
					{
						ret = ct.ParentWeb.ContentTypes.Add(ct);
					}
				}
			}

			return ret;
		}

        /// <summary>
        /// Convenience overload for when the destination type still has the snapshot's own name.
        /// </summary>
        internal SPContentType UpdateType(IConnection Connection, ReplicatorWebEntity Web, SPContentTypeCollection DestinationContentTypeCollection, SPFieldCollection Fields)
        {
            return UpdateType(Connection, Web, DestinationContentTypeCollection, Fields, _name);       
        }

        /// <summary>
        /// OldName locates the destination type, which is then renamed to _name, so a renamed
        /// source type updates its existing copy.
        /// </summary>
        internal SPContentType UpdateType(IConnection Connection, ReplicatorWebEntity Web, SPContentTypeCollection DestinationContentTypeCollection, SPFieldCollection Fields, string OldName)
		{
			bool bTypeAdded = true;
            SPContentType destinationContentType = DestinationContentTypeCollection[OldName];
			if (destinationContentType == null)
			{
				destinationContentType = Add(Web.GetSPWeb(), DestinationContentTypeCollection);
                bTypeAdded = true;
			}
			try
			{
                // Because bTypeAdded is true on every path, this block runs for any type that is
                // not sealed. A sealed type is returned without changes.
                if (bTypeAdded && !destinationContentType.Sealed)
				{
                    // A read-only type cannot be edited, so the flag is cleared and committed
                    // first. The type is then reloaded by OldName so the later edits act on the
                    // committed object.
                    if (destinationContentType.ReadOnly)
                    {
                        destinationContentType.ReadOnly = false;
                        destinationContentType.Update();
                        destinationContentType = DestinationContentTypeCollection[OldName];
                    }
                    
                    destinationContentType.ReadOnly = _readOnly;
                    destinationContentType.Name = _name;                       
					destinationContentType.Description = _description;                  
					destinationContentType.Group = _group;                      
                    destinationContentType.RequireClientRenderingOnNew = _requireClientRenderingOnNew;                     
					destinationContentType.Hidden = _hidden;					
					_id  = destinationContentType.Id;
                    if (_newDocumentControlSet)
                    {
                        destinationContentType.NewDocumentControl = _newDocumentControl;
                    }
									
					// The binary template is written only for list-bound destination types and
					// only when bytes were captured.
					if (_documentTemplate != null && destinationContentType.ParentList != null)
					{
						try
						{
                            if (InfoPathTemplate != null)
                            {	                                
                                ReplicatorListEntity sourceList = new ReplicatorListEntity();
                                sourceList.SetSPList(Web, destinationContentType.ParentList);
                                string resourcefolderurl = destinationContentType.ResourceFolder.ParentWeb.Url;
                                if (!resourcefolderurl.EndsWith("/"))
                                {
                                    resourcefolderurl += "/";
                                }
                                resourcefolderurl += destinationContentType.ResourceFolder.Url;
                                _documentTemplate = InfoPathTemplate.SaveTemplate(Connection, sourceList, this, resourcefolderurl);
                            }

						}
						catch
						{}

						
                        // Uploads the bytes under the resource folder at the stored template URL,
                        // overwriting any existing file.
                        if (!String.IsNullOrEmpty(_documentTemplateUrl))
                        {
							destinationContentType.ResourceFolder.
								Files.Add(destinationContentType.ResourceFolder.Url 
									+ "/" + _documentTemplateUrl, _documentTemplate, true);
						}

						try
						{
                            // Attaching the form template is attempted only when a name, an
                            // InfoPath template and bytes are all present. Failures are logged,
                            // and traced when TraceInfo is on, but never thrown.
                            if (!string.IsNullOrEmpty(_documentTemplateName) && InfoPathTemplate != null && _documentTemplate != null)
							{
								InfoPathHelper.Create().AddFormTemplateToContentType(Web, destinationContentType, _documentTemplate);
							}
						}
                        catch (ReplicatorException replicatorEx)
						{
                            ReplicatorException.LogException(replicatorEx, 
								"ContentType::UpdateType" + System.Environment.NewLine 
                                + "REP ERROR="+ replicatorEx.Message, replicatorEx.ExceptionLevel);

                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ontentType::UpdateType", "REP ERROR=" + replicatorEx.Message);
                            }
						}
						catch (Exception ex)
						{
							ReplicatorException.LogException(ex,
								"ContentType::UpdateType" + System.Environment.NewLine 
                                + "ERROR=" + ex.Message);

                            if (GeneralSettings.TraceInfo)
                            {
                                GeneralSettings.TraceExecution("ontentType::UpdateType", "ERROR=" + ex.Message);
                            }
						}
					}

					// Written whenever the URL is not null, including an empty string and
					// including types whose bytes were not uploaded.
					if (_documentTemplateUrl != null)
					{
                        destinationContentType.DocumentTemplate = _documentTemplateUrl;
					}

					// links collects destination link names in source order, for the delete and
					// Reorder steps below.
					ArrayList links = new ArrayList();
                    for (int i = 0; i < _fieldLinks.Length; i++)
					{
                        FieldLink existingFieldLink = _fieldLinks[i];
						SPFieldLink fieldLink = null;
						try
						{
							// The destination link is matched by the source link's name first and
							// then by its field title.
							fieldLink = destinationContentType.FieldLinks[existingFieldLink.Name];                           
							if (fieldLink == null)
							{
								fieldLink = destinationContentType.FieldLinks[existingFieldLink.FieldTitle];                           
							}
						}
						catch{}
						if (fieldLink == null)
						{
							try
							{
								// Missing links are added from the destination Fields. If that
								// fails, the field is left out of links, so it is neither kept nor
								// reordered.
								fieldLink = addFieldLink(Fields, destinationContentType, existingFieldLink);
								links.Add(fieldLink.Name);                           
							}
							catch{}
						}
						else
						{
							SPField fld = null;
							try
							{
								fld = Fields[fieldLink.Id];

							}
							catch{}
							// A matched link whose field id is absent from Fields is deleted and
							// rebuilt from that collection; otherwise the source settings are
							// applied to the link.
							if(fld == null)
							{
								destinationContentType.FieldLinks.Delete(fieldLink.Id);
								fieldLink = addFieldLink(Fields, destinationContentType, existingFieldLink);
							}
							else
							{
								existingFieldLink.UpdateLink(fieldLink);
							}
							links.Add(fieldLink.Name);                           
						}
					}

					var sharedControlList = new List<String>();
                    // Names not present in links are gathered first and deleted in a second loop,
                    // so the collection is not changed while it is being indexed.
                    for (int i = 0; i < destinationContentType.FieldLinks.Count; i++)
					{
						SPFieldLink fieldLink = destinationContentType.FieldLinks[i];
						bool found = true;
						foreach(var item in links)
						{
							if (((string)item) == fieldLink.Name)
							{
								found = false;
								break;
							}
						}
						if (found)
						{
							sharedControlList.Add(fieldLink.Name);
						}
					}

					foreach (var name in sharedControlList )
                    {
                        destinationContentType.FieldLinks.Delete(name);                        
                    }


					System.Array ar = links.ToArray(typeof(string));
					string[] fieldLinkNames = (string[])ar;                                        
					try
					{
						// Reorder takes the names in source order; if it fails, the current order
						// is kept.
						destinationContentType.FieldLinks.Reorder(fieldLinkNames);
					}
					catch{} 

					// These three fixed field ids are removed from every updated type;
					// removeFieldLink ignores a link that is not there.
					removeFieldLink(destinationContentType, new Guid("{822c78e3-1ea9-4943-b449-57863ad33ca9}"));
					removeFieldLink(destinationContentType, new Guid("{4dd7e525-8d6b-4cb4-9d3e-44ee25f973eb}"));
					removeFieldLink(destinationContentType, new Guid("{5f47e085-2150-41dc-b661-442f3027f552}"));
					
                    // One Update commits every change above; any exception in this block is
                    // passed on to the caller, so no half-updated type is returned.
                    destinationContentType.Update();
				}
			}
			catch
			{
				throw;
			}
			return destinationContentType; 
		}

		/// <summary>
		/// Resolves the field by internal name first and then by title. If the titles differ, it
		/// looks up by title again, and that lookup's exceptions propagate. It adds a new link and
		/// returns the link object it created.
		/// </summary>
		private SPFieldLink addFieldLink(SPFieldCollection Fields, SPContentType contentType, FieldLink existingFieldLink)
		{
			SPField f = null;
			try
			{
				f = Fields.GetFieldByInternalName(existingFieldLink.FieldInternalName);
			}
			catch { }
			if (f == null)
			{
				try
				{
					f = Fields[existingFieldLink.FieldTitle];
				}
				catch { }
			}
			//getting fields by title is unreliable. confirm that they are a match
			if (f.Title != existingFieldLink.FieldTitle)
				f = Fields[existingFieldLink.FieldTitle];
			
			SPFieldLink fl = new SPFieldLink(f);
			contentType.FieldLinks.Add(fl);
			return fl;
		}

		/// <summary>
		/// Deletes by field id and swallows any error, so an absent link is not a failure.
		/// </summary>
		private void removeFieldLink(SPContentType ContentType, Guid FieldId)
		{ 
			try
			{
				ContentType.FieldLinks.Delete(FieldId);   
			}
			catch{}
		}

		#endregion

	}
}
