/*
 * Replicates SharePoint content types by reading them into entity objects and writing entity state
 * back to a target web or list. FindEntity matches an existing target type, FillEntity copies
 * properties, field links and document templates from a platform type into an entity, and
 * CreateEntity, UpdateEntity and DeleteEntity apply changes. The owning collection is resolved
 * from the parent entity: a list entity uses its list's content types, and anything else is cast
 * to a web entity. UpdateEntity runs property, template and field link updates in that order, and
 * each ends with Update and Refresh on the target. Template bytes travel through the operation
 * host's PutData and GetData, keyed by the entity id.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Microsoft.SharePoint;

using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Entities;
using Brabefen.Entities;
using Brabefen.Connections;
using Brabefen.EntityOperations.SOM.Utilities;

using Brabefen.EntityOperations.SOM.FieldTypes;

namespace Brabefen.EntityOperations.SOM
{
	public class ContentTypeOperations : OperationBase
	{
		/// <summary>
		/// Builds a fresh entity of the same runtime type as the given one through its
		/// parameterless constructor, so a subclass of the content type entity is kept through
		/// lookup and creation. That type must have a public parameterless constructor.
		/// </summary>
		protected static IContentTypeEntity createEntity(IContentTypeEntity OldEntity)
		{ return (IContentTypeEntity)System.Activator.CreateInstance(OldEntity.GetType()); }

		public ContentTypeOperations() 
			: base() { }

		public ContentTypeOperations(IEntityOperationHost OperationHost) 
			: base(OperationHost) {}

		/// <summary>
		/// Tries three lookups in order and stops at the first hit: the platform type already
		/// attached to the old entity, then the content type id in the parent's collection, then
		/// the name. Returns null when none match.
		/// </summary>
		public override IEntity FindEntity(IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			SPContentTypeCollection _spContentTypeCollection = null;
			if (ParentEntity is ReplicatorListEntity)
			{
				ReplicatorListEntity _ParentReplicatorListEntity = (ReplicatorListEntity)ParentEntity;
				ReplicatorWebEntity _ParentReplicatorWebEntity = _ParentReplicatorListEntity.ParentWeb;

				_spContentTypeCollection = _ParentReplicatorListEntity.GetSPList().ContentTypes;
			}
			else
			{
				ReplicatorWebEntity _ParentReplicatorWebEntity = (ReplicatorWebEntity)ParentEntity;
				_spContentTypeCollection = _ParentReplicatorWebEntity.GetSPWeb().ContentTypes;
			}

			IContentTypeEntity _ContentTypeReplicator = null;
			IContentTypeEntity _OldContentTypeReplicator = (IContentTypeEntity)OldEntity;

			if (_OldContentTypeReplicator.GetSPContentType() != null)
			{
				_ContentTypeReplicator = createEntity(_OldContentTypeReplicator);
				_ContentTypeReplicator.SetSPContentType(
						ParentEntity, _OldContentTypeReplicator.GetSPContentType()
					);
			}
			
			// Only reached when no attached type exists; a null result from the id indexer falls
			// through to the name lookup below.
			if (_ContentTypeReplicator == null && !string.IsNullOrEmpty(_OldContentTypeReplicator.ContentTypeId))
			{
				SPContentTypeId _ContentTypeId = new SPContentTypeId(_OldContentTypeReplicator.ContentTypeId);

				SPContentType _spContentType = _spContentTypeCollection[_ContentTypeId];
				if (_spContentType != null)
				{
					_ContentTypeReplicator = createEntity(_OldContentTypeReplicator);
					_ContentTypeReplicator.SetSPContentType(ParentEntity, _spContentType);
				}
			}

			if ((_ContentTypeReplicator == null) && !string.IsNullOrEmpty(_OldContentTypeReplicator.EntityName))
			{
				SPContentType _spContentType = _spContentTypeCollection[_OldContentTypeReplicator.EntityName];
				if (_spContentType != null)
				{
					_ContentTypeReplicator = createEntity(_OldContentTypeReplicator);
					_ContentTypeReplicator.SetSPContentType(ParentEntity, _spContentType);
				}
			}

			return _ContentTypeReplicator;
		}

		/// <summary>
		/// Reads the platform type held in PlatformEntity and copies its state onto the entity. Id,
		/// parent name and name are always copied; everything else only when TestFillContents
		/// accepts the fill level.
		/// </summary>
		public override void FillEntity(IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{			
			Entity.FillLevel = FillLevel;
			Entity.ContentFillLevel = EntityCustomFillLevelFlag;


			IContentTypeEntity _ContentTypeReplicator = (IContentTypeEntity)Entity;
			SPContentType _spContentType = (SPContentType)_ContentTypeReplicator.PlatformEntity;

			ReplicatorWebEntity _ParentWeb = null;
			ReplicatorListEntity _ParentReplicatorListEntity = null;
			
			if (_ContentTypeReplicator.ParentEntity is ReplicatorListEntity)
			{
				_ParentReplicatorListEntity = (ReplicatorListEntity)_ContentTypeReplicator.ParentEntity;
				_ParentWeb = _ParentReplicatorListEntity.ParentWeb;
			}
			else
			{
				_ParentWeb = (ReplicatorWebEntity)_ContentTypeReplicator.ParentEntity;
			}


			_ContentTypeReplicator.ContentTypeId = _spContentType.Id.ToString();

			// A type without a parent leaves ParentName as it was; CreateEntity relies on
			// ParentName to find the base type.
			if (_spContentType.Parent != null)
				_ContentTypeReplicator.ParentName = _spContentType.Parent.Name;

			_ContentTypeReplicator.EntityName = _spContentType.Name;

			if (TestFillContents(FillLevel))
			{
				// FeatureId is read by property name through a version helper instead of directly
				// off the type.
				_ContentTypeReplicator.FeatureId = Brabefen.Replicator.Utilities.WSSVersionHelper.GetPropertyValue<Guid>(_spContentType, "FeatureId");
				_ContentTypeReplicator.ReadOnly = _spContentType.ReadOnly;
				_ContentTypeReplicator.Group = _spContentType.Group;
				_ContentTypeReplicator.Description = _spContentType.Description;
				_ContentTypeReplicator.RequireClientRenderingOnNew = _spContentType.RequireClientRenderingOnNew;

				_ContentTypeReplicator.NewDocumentControl = _spContentType.NewDocumentControl;
				// Marks that NewDocumentControl was actually read, so an empty value can be told
				// apart from one never filled.
				_ContentTypeReplicator.NewDocumentControlSet = true;
				
				_ContentTypeReplicator.Hidden = _spContentType.Hidden;

				// _Fields holds internal names already covered, so a field met again through
				// another link, or reported by PruneFieldLinks, is skipped. Example: if pruning
				// returns A and B, later links whose field is A or B add no metadata link.
				List<IMetadataLinkEntity> _MetadataLinks = new List<IMetadataLinkEntity>();
				List<string> _Fields = new List<string>();

				SPFile _DocumentTemplateFile;
				foreach (SPFieldLink _FieldLink in _spContentType.FieldLinks)
				{
					// Any failure on one link, such as its field not resolving in the type's
					// Fields, skips only that link.
					try
					{
						SPField _Field = _spContentType.Fields[_FieldLink.Id];
						
						if (!_Fields.Contains(_Field.InternalName))
						{
							IMetadataEntity _Field1 = FieldFactory.Create(OperationHost.Connection, _ParentWeb, _Field);
							IMetadataLinkEntity _FieldLinkMetadata = FieldFactory.CreateFieldLink(OperationHost.Connection, _ParentWeb, _FieldLink, _Field);
							
							if (_Field1 is Field)
							{
								// PruneFieldLinks receives the links gathered so far and returns,
								// through its out parameter, internal names to treat as covered; a
								// null result adds nothing.
								List<string> _Field2;
								((Field)_Field1).PruneFieldLinks(_ParentWeb.GetSPWeb(), _MetadataLinks, out  _Field2);
								
								if (_Field2 != null)
								{
									_Fields.AddRange(_Field2);
								}
							}
							
							// The current link is added after pruning, so pruning only sees
							// earlier links.
							_MetadataLinks.Add(_FieldLinkMetadata);
						}
					}
					catch { }
				}
				
				_ContentTypeReplicator.MetadataLinks = _MetadataLinks.ToArray();

				// Reset here because the list branch below also uses this variable and must only
				// see a file found during this fill.
				_DocumentTemplateFile = null;
				// Only types deriving from the built-in Document type have their template handled
				// in this block.
				if (IsFile(_spContentType))
				{
					// Site-level types with a template under "/_cts" have the bytes read into the
					// entity and also streamed to the host store under the entity id and file
					// name. A failure keeps whatever was already set and continues.
					if (_spContentType.ParentList == null)
					{
						if (_spContentType.DocumentTemplateUrl.StartsWith("/_cts"))
						{
							try
							{
								_DocumentTemplateFile = _spContentType.ResourceFolder.Files[_spContentType.DocumentTemplateUrl];
								_ContentTypeReplicator.DocumentTemplate = _DocumentTemplateFile.OpenBinary();

								bool DocRezipEnabled = false;
								short DocRezipCompressionLevel = -1;
								// Rezip options apply only to zip-format files and only when the
								// optimization setting is on; otherwise false and -1 are passed.
								if (Lorvevex.Replicator.Utilities.ZipHelper.isZipCompressedFile(_DocumentTemplateFile.Name) && OperationHost.GetConfiguration<bool>("Replicator.Settings.GeneralSettings.EnableZipFileFormatOptimizationProcessing"))
								{
									DocRezipEnabled = true;
									DocRezipCompressionLevel = OperationHost.GetConfiguration<short>("Replicator.Settings.GeneralSettings.DocxRezipCompressionLevel");
								}
								// The file is read twice: OpenBinary fills DocumentTemplate and a
								// separate stream goes to PutData. UpdateDocumentTemplate later
								// reads the stored data back with GetData using the same entity id
								// key.
								using (Stream _FileStream = _DocumentTemplateFile.OpenBinaryStream())
								{
									OperationHost.PutData(_ContentTypeReplicator.EntityId.ToString(), _DocumentTemplateFile.Name, _FileStream, DocRezipEnabled, DocRezipCompressionLevel);
								}

								_ContentTypeReplicator.DocumentTemplateUrl = _spContentType.DocumentTemplate;
							}
							catch { }
						}
					}
					else
					{
						StringBuilder _Base = new StringBuilder(_ParentWeb.GetSPWeb().Site.Protocol, 512);
						_Base.Append("//");
						_Base.Append(_ParentWeb.GetSPWeb().Site.HostName);

						if (((_ParentWeb.GetSPWeb().Site.Protocol == "http:") && (_ParentWeb.GetSPWeb().Site.Port != 80)) ||
							((_ParentWeb.GetSPWeb().Site.Protocol == "https:") && (_ParentWeb.GetSPWeb().Site.Port != 443)))
						{
							_Base.Append(":");
							_Base.Append(_ParentWeb.GetSPWeb().Site.Port);
						}

						string _BaseUrl = _Base.ToString();

						// The presence check ignores case through ToUpper; when the base is not
						// found, the type's DocumentTemplateUrl is stored as it is.
						if (_spContentType.DocumentTemplate.ToUpper().Contains(_BaseUrl.ToUpper()))
						{
							_ContentTypeReplicator.DocumentTemplateUrl =
								_spContentType.DocumentTemplate.Replace(_BaseUrl, string.Empty);
						}
						else
						{
							_ContentTypeReplicator.DocumentTemplateUrl = _spContentType.DocumentTemplateUrl;
						}
					}
				}


				// For a list-bound type with no template bytes yet, the first .xsn file in the
				// resource folder becomes the template and its URL is stored as
				// DocumentTemplateName.
				if (_spContentType.ParentList != null)
				{
					if (_ContentTypeReplicator.DocumentTemplate == null)
					{
						try
						{
							foreach (SPFile _File in _spContentType.ResourceFolder.Files)
							{
								if (_File.Name.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase))
								{
									_ContentTypeReplicator.DocumentTemplateName = _File.Url;
									_DocumentTemplateFile = _File;
									_ContentTypeReplicator.DocumentTemplate = _File.OpenBinary();
									break;
								}
							}
						}
						catch { }
					}

					// Needs both bytes and a file. An .xsn template is parsed into a form template
					// object and loaded with the folder's absolute location.
					if (_ContentTypeReplicator.DocumentTemplate != null && _DocumentTemplateFile != null)
					{
						if (_DocumentTemplateFile.Name.EndsWith(".xsn", StringComparison.OrdinalIgnoreCase))
						{
							_ContentTypeReplicator.InfoPathTemplate = new Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate(_ContentTypeReplicator.DocumentTemplate);

							string _TemplateLocation = _DocumentTemplateFile.ParentFolder.ParentWeb.Url;
							if (!_TemplateLocation.EndsWith("/"))
							{
								_TemplateLocation += "/";
							}
							_TemplateLocation += _DocumentTemplateFile.ParentFolder.Url;

							
							(_ContentTypeReplicator.InfoPathTemplate as Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate).LoadTemplate(
								OperationHost.Connection, _ParentReplicatorListEntity, new Lorvevex.Replicator.Utilities.ContentTypeHelper(_ContentTypeReplicator), _TemplateLocation);
						}
					}
				}
			}
		}

		/// <summary>
		/// Content types never report a conflict.
		/// </summary>
		public override bool CheckForConflict(int EventId, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity, IEntity Entity)
		{
			return false;
		}

		/// <summary>
		/// Without a target, locks the incoming event under the new type's name. With a target,
		/// locks add, update and delete events under the target's content type id, so all three
		/// kinds of change to that type are covered.
		/// </summary>
		public override void LockEntity(int EventId, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IgnoreEvent, bool ForceAdded)
		{
			IContentTypeEntity _OldContentTypeReplicator = (IContentTypeEntity)OldEntity;
			IContentTypeEntity _NewContentTypeReplicator = (IContentTypeEntity)NewEntity;
			IContentTypeEntity _TargetContentTypeReplicator = (IContentTypeEntity)TargetEntity;
			
			if (_TargetContentTypeReplicator == null)
			{
				OperationHost.LockEntity(EventId, ParentEntity.EntityId, _NewContentTypeReplicator.EntityName,
										 false, ForceAdded);
			}
			else
			{
				OperationHost.LockEntity((int)EventIds.WebEvents.ContentTypeAdd, ParentEntity.EntityId,
					_TargetContentTypeReplicator.ContentTypeId, false, ForceAdded);

				OperationHost.LockEntity((int)EventIds.WebEvents.ContentTypeUpdate, ParentEntity.EntityId,
					_TargetContentTypeReplicator.ContentTypeId, false, ForceAdded);

				OperationHost.LockEntity((int)EventIds.WebEvents.ContentTypeDelete, ParentEntity.EntityId,
					_TargetContentTypeReplicator.ContentTypeId, false, ForceAdded);
			}
		}

		/// <summary>
		/// The new type is derived from the type named in ParentName, searched in the parent web
		/// and then its ancestors. If none is found a ReplicatorException is thrown before anything
		/// is locked or added.
		/// </summary>
		public override IEntity CreateEntity(IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			IContentTypeEntity _OldContentTypeReplicator = (IContentTypeEntity)OldEntity;
			IContentTypeEntity _NewContentTypeReplicator = (IContentTypeEntity)NewEntity;

			ReplicatorWebEntity _ParentWeb = null;
			SPContentTypeCollection _spContentTypeCollection = null;

			if (ParentEntity is ReplicatorListEntity)
			{
				ReplicatorListEntity _ParentReplicatorListEntity = (ReplicatorListEntity)ParentEntity;
				_ParentWeb = _ParentReplicatorListEntity.ParentWeb;

				_spContentTypeCollection = _ParentReplicatorListEntity.GetSPList().ContentTypes;
			}
			else
			{
				_ParentWeb = (ReplicatorWebEntity)ParentEntity;
				_spContentTypeCollection = _ParentWeb.GetSPWeb().ContentTypes;
			}

			SPContentType _ExistingParentContentType = findContentTypeRecursive(_ParentWeb.GetSPWeb(), _NewContentTypeReplicator.ParentName);
			if (_ExistingParentContentType == null)
			{					
				throw new ReplicatorException(ResourceText.GetString("CANT_FIND_PARENT_CONTENT_TYPE", new object[] { _NewContentTypeReplicator.ParentName }));
			}

			// The base type is locked for update before the new type is added to the collection.
			OperationHost.LockEntity((int)EventIds.WebEvents.ContentTypeUpdate, _ParentWeb.EntityId, _ExistingParentContentType.Id.ToString(), true, false);

			// Only name, base type and group are set at creation; description, field links and
			// template are not touched here.
			SPContentType _NewContentType = new SPContentType(_ExistingParentContentType, _spContentTypeCollection, _NewContentTypeReplicator.EntityName);
			_NewContentType.Group = _NewContentTypeReplicator.Group;

			// Add returns the stored type, and that instance is what gets attached to the returned
			// entity.
			SPContentType _spContentType = _spContentTypeCollection.Add(_NewContentType);

			IContentTypeEntity _ContentTypeReplicator = createEntity(_NewContentTypeReplicator);
			_ContentTypeReplicator.SetSPContentType(ParentEntity, _spContentType);

			if (_NewContentType != null)
				OperationHost.LockEntity((int)EventIds.WebEvents.ContentTypeUpdate, _ParentWeb.EntityId, _NewContentType.Id.ToString(), true, false);
			return _ContentTypeReplicator;
		}

		/// <summary>
		/// Sealed targets are returned unchanged. Properties are written first, so a read-only
		/// target has already been made writable and saved once before the template and link steps
		/// run.
		/// </summary>
		public override IEntity UpdateEntity(IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			IContentTypeEntity _TargetContentTypeReplicator = (IContentTypeEntity)TargetEntity;			
			IContentTypeEntity _NewContentTypeReplicator = (IContentTypeEntity)NewEntity;

			if (_TargetContentTypeReplicator.GetSPContentType().Sealed)
				return _TargetContentTypeReplicator;

			UpdateProperties(_TargetContentTypeReplicator, _NewContentTypeReplicator);
			UpdateDocumentTemplate(_TargetContentTypeReplicator, _NewContentTypeReplicator);
			UpdateFieldLinks(_TargetContentTypeReplicator, _NewContentTypeReplicator);

			return _TargetContentTypeReplicator;
		}

		public override void DeleteEntity(IEntity OldEntity, IEntity TargetEntity)
		{
			IContentTypeEntity _ContentTypeReplicator = (IContentTypeEntity)TargetEntity;

			ReplicatorWebEntity _ParentWeb = null;
			if (_ContentTypeReplicator.ParentEntity is ReplicatorListEntity)
			{
				_ParentWeb = ((ReplicatorListEntity)_ContentTypeReplicator.ParentEntity).ParentWeb;
			}
			else
			{
				_ParentWeb = (ReplicatorWebEntity)_ContentTypeReplicator.ParentEntity;
			}

			try
			{
				// The type is looked up by name in the collection of the list or web it belongs
				// to. With no name nothing is deleted, and any failure is ignored.
				if (!string.IsNullOrEmpty(_ContentTypeReplicator.EntityName))
				{
					SPContentTypeCollection _spContentTypes = (_ContentTypeReplicator.ParentEntity is ReplicatorListEntity)
						? ((ReplicatorListEntity)_ContentTypeReplicator.ParentEntity).GetSPList().ContentTypes
						: _ParentWeb.GetSPWeb().ContentTypes;
					SPContentType _SPContentType = _spContentTypes[_ContentTypeReplicator.EntityName];
					_spContentTypes.Delete(_SPContentType.Id);
				}
			}
			catch { }
		}

		/// <summary>
		/// No cascading is done for content types.
		/// </summary>
		public override void CascadeEntity(int EventId, IEntity OldListItemEntity, IEntity NewListItemEntity, IEntity TargetListItemEntity, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
		}

		/// <summary>
		/// A read-only target is first made writable, saved and refreshed on its own before the
		/// other properties are assigned. ReadOnly then takes the source's value and is saved
		/// together with the rest in the final Update.
		/// </summary>
		protected void UpdateProperties(IContentTypeEntity TargetContentTypeReplicator, IContentTypeEntity NewContentTypeReplicator)
		{
			if (TargetContentTypeReplicator.GetSPContentType().ReadOnly)
			{
				TargetContentTypeReplicator.GetSPContentType().ReadOnly = false;

				TargetContentTypeReplicator.GetSPContentType().Update();
				TargetContentTypeReplicator.Refresh();
			}

			TargetContentTypeReplicator.GetSPContentType().ReadOnly = NewContentTypeReplicator.ReadOnly;


			TargetContentTypeReplicator.GetSPContentType().Name = NewContentTypeReplicator.EntityName;
			TargetContentTypeReplicator.GetSPContentType().Description = NewContentTypeReplicator.Description;
			TargetContentTypeReplicator.GetSPContentType().Group = NewContentTypeReplicator.Group;
			TargetContentTypeReplicator.GetSPContentType().RequireClientRenderingOnNew = NewContentTypeReplicator.RequireClientRenderingOnNew;
			TargetContentTypeReplicator.GetSPContentType().Hidden = NewContentTypeReplicator.Hidden;
			TargetContentTypeReplicator.GetSPContentType().NewDocumentControl = NewContentTypeReplicator.NewDocumentControl;


			TargetContentTypeReplicator.GetSPContentType().Update();
			TargetContentTypeReplicator.Refresh();
		}

		/// <summary>
		/// Makes the target's links match the source's MetadataLinks: each is found by name and
		/// then by field title; missing ones are added, ones whose field no longer resolves are
		/// deleted and re-added, the rest are updated. Fields come from the list's Fields or the
		/// web's AvailableFields.
		/// </summary>
		protected void UpdateFieldLinks(IContentTypeEntity TargetContentTypeReplicator, IContentTypeEntity NewContentTypeReplicator)
		{
			IMetadataLinkEntity[] _Links = NewContentTypeReplicator.MetadataLinks;
			SPContentType _spContentType = (SPContentType)TargetContentTypeReplicator.PlatformEntity;
			
			SPFieldCollection fields = null;

			if (TargetContentTypeReplicator.ParentEntity is ReplicatorListEntity)
			{
				ReplicatorListEntity _ParentReplicatorListEntity = (ReplicatorListEntity)TargetContentTypeReplicator.ParentEntity;
				ReplicatorWebEntity _ParentWeb = _ParentReplicatorListEntity.ParentWeb;

				fields = _ParentReplicatorListEntity.GetSPList().Fields;
			}
			else
			{
				ReplicatorWebEntity _ParentWeb = (ReplicatorWebEntity)TargetContentTypeReplicator.ParentEntity;
				fields = _ParentWeb.GetSPWeb().AvailableFields;
			}

			// _InternalNames drives the final reorder and _Names decides which existing links
			// survive; both grow only for links handled without error.
			List<string> _InternalNames = new List<string>();
			List<string> _Names = new List<string>();

			for (int i = 0; i < _Links.Length; i++)
			{
				IMetadataLinkEntity _Link = _Links[i];
				SPFieldLink _NewFieldLink = null;

				//Try Finding Field Link by Name to update
				try
				{ 
					_NewFieldLink = _spContentType.FieldLinks[_Link.EntityName];

					if(_NewFieldLink == null)
					{
						_NewFieldLink = _spContentType.FieldLinks[_Link.FieldTitle];
					}

				}
				catch { }

				if(_NewFieldLink == null)
				{
					//Field Link doesn't Exist, so add it.
					try
					{
						_NewFieldLink = addFieldLink(fields, _spContentType, _Link);
						
						// If the field cannot be resolved, an empty internal name still goes into
						// the reorder list.
						string _InternalName = string.Empty;
						try
						{
							_InternalName = fields[_NewFieldLink.Id].InternalName; 
						}
						catch { }

						_InternalNames.Add(_InternalName);
						_Names.Add(_NewFieldLink.Name);
					}
					catch { }
				}
				else
				{
					SPField _field = null;
					try
					{
						_field = fields[_NewFieldLink.Id];
					}
					catch { }

					if (_field == null)
					{ 
						//Delete Field Link
						_spContentType.FieldLinks.Delete(_NewFieldLink.Id);

						//Add new
						try
						{
							_NewFieldLink = addFieldLink(fields, _spContentType, _Link);
						}
						catch { continue; }
						_field = fields[_NewFieldLink.Id];
					}
					else
					{
						//Update properties of existing Field Link instead.
						UpdateLink(_Link, _NewFieldLink);
					}
					
					_InternalNames.Add(_field.InternalName);
					_Names.Add(_NewFieldLink.Name);
				}
			}
			//Remove pre existing Field Links that don't exist in the source content type.

			List<string> FieldLinksToDelete = new List<string>();
			// Names are collected first and deleted afterwards, because deleting while indexing
			// FieldLinks would shift positions. Example: links X, Y, Z with _Names {X, Z} leaves
			// only Y to delete.
			for(int i = 0; i< _spContentType.FieldLinks.Count; i++)
			{
				SPFieldLink _spFieldLink = _spContentType.FieldLinks[i];

				bool _delete = true;

				foreach (string _Name in _Names)
				{
					if (_Name == _spFieldLink.Name)
					{
						_delete = false;
						break;
					}
				}

				if (_delete)
				{
					FieldLinksToDelete.Add(_spFieldLink.Name);
				}
			}

			foreach (string _FieldLinkToDelete in FieldLinksToDelete)
			{
				_spContentType.FieldLinks.Delete(_FieldLinkToDelete);	
			}

			
			//May not be necessary but ... lock down the fields order
			string[] reOrderArray = _InternalNames.ToArray();

			// A failed reorder is ignored and the current order is kept.
			try
			{ 
				_spContentType.FieldLinks.Reorder(reOrderArray);
			}
			catch { }


			// Three fixed field ids are removed from every updated type after reordering; a type
			// without them is unaffected since removeFieldLink ignores errors.
			removeFieldLink(_spContentType, new Guid("{822c78e3-1ea9-4943-b449-57863ad33ca9}"));
			removeFieldLink(_spContentType, new Guid("{4dd7e525-8d6b-4cb4-9d3e-44ee25f973eb}"));
			removeFieldLink(_spContentType, new Guid("{5f47e085-2150-41dc-b661-442f3027f552}")); 

			_spContentType.Update();
			TargetContentTypeReplicator.Refresh();
		}

		/// <summary>
		/// Fetches template bytes from the host store keyed by the source entity id, as stored by
		/// FillEntity's PutData; a failed fetch leaves DocumentTemplate as it was. Only list-bound
		/// targets go through the upload and form template steps, and every target then gets its
		/// DocumentTemplate URL set and is saved.
		/// </summary>
		protected void UpdateDocumentTemplate(IContentTypeEntity TargetContentTypeReplicator, IContentTypeEntity NewContentTypeReplicator)
		{
			try
			{ 
				NewContentTypeReplicator.DocumentTemplate = OperationHost.GetData(NewContentTypeReplicator.EntityId.ToString());
			}
			catch { }

			if (NewContentTypeReplicator.DocumentTemplate != null && TargetContentTypeReplicator.GetSPContentType().ParentList != null)
			{
				ReplicatorWebEntity _ParentWeb = null;
				if (TargetContentTypeReplicator.ParentEntity is ReplicatorListEntity)
				{
					_ParentWeb = ((ReplicatorListEntity)TargetContentTypeReplicator.ParentEntity).ParentWeb;
				}
				else
				{
					_ParentWeb = (ReplicatorWebEntity)TargetContentTypeReplicator.ParentEntity;
				}

				try
				{
					// An .xsn form template is saved against the target list and folder location;
					// the result replaces the target entity's template bytes.
					if (NewContentTypeReplicator.InfoPathTemplate != null)
					{
						ReplicatorListEntity _RepListEntity = new ReplicatorListEntity();

						_RepListEntity.SetSPList(_ParentWeb, TargetContentTypeReplicator.GetSPContentType().ParentList);

						string _TemplateLocation = TargetContentTypeReplicator.GetSPContentType().ResourceFolder.ParentWeb.Url;
						if (!_TemplateLocation.EndsWith("/"))
						{
							_TemplateLocation += "/";
						}
						_TemplateLocation += TargetContentTypeReplicator.GetSPContentType().ResourceFolder.Url;


						TargetContentTypeReplicator.DocumentTemplate =
							(NewContentTypeReplicator.InfoPathTemplate as Brabefen.Replicator.Entities.InfoPath.InfoPathTemplate).SaveTemplate(
								OperationHost.Connection, _RepListEntity, new Lorvevex.Replicator.Utilities.ContentTypeHelper(OperationHost.Connection, TargetContentTypeReplicator.GetSPContentType(), _ParentWeb.ParentSite), _TemplateLocation);
					}
				}
				catch { }
				
				// Uploads the target entity's DocumentTemplate bytes to the resource folder under
				// DocumentTemplateUrl, overwriting an existing file of that name.
				if (!string.IsNullOrEmpty(NewContentTypeReplicator.DocumentTemplateUrl))
				{
					TargetContentTypeReplicator.GetSPContentType().ResourceFolder.Files.Add(
						TargetContentTypeReplicator.GetSPContentType().ResourceFolder.Url + "/" + NewContentTypeReplicator.DocumentTemplateUrl,
						TargetContentTypeReplicator.DocumentTemplate, true);
				}

				try
				{
					// Registers the form template with the type only when a template name, a form
					// template object and saved bytes all exist. Errors are logged, traced when
					// TraceError is on, and not rethrown.
					if (!string.IsNullOrEmpty(NewContentTypeReplicator.DocumentTemplateName))
					{
						if (NewContentTypeReplicator.InfoPathTemplate != null)
						{
							if (TargetContentTypeReplicator.DocumentTemplate != null)
							{
								Brabefen.Replicator.Utilities.InfoPath.InfoPathHelper.Create().AddFormTemplateToContentType(_ParentWeb, TargetContentTypeReplicator.GetSPContentType(), TargetContentTypeReplicator.DocumentTemplate);
							}
						}
					}
				}
				catch (ReplicatorException ex)
				{
					ReplicatorException.LogException(ex, "ContentType::UpdateType" + Environment.NewLine + "REP ERROR=" + ex.Message, ex.ExceptionLevel);

					if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceError)
						Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ContentType::UpdateType", "REP ERROR=" + ex.Message);
				}
				catch (Exception ex)
				{
					ReplicatorException.LogException(ex, "ContentType::UpdateType" + Environment.NewLine + "ERROR=" + ex.Message);

					if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceError)
						Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("ContentType::UpdateType", "ERROR=" + ex.Message);
				}
			}

			try 
			{ 
				// A null source URL leaves the target's template address unchanged; a failure
				// while setting it is logged and the save still runs.
				if (NewContentTypeReplicator.DocumentTemplateUrl != null)
				TargetContentTypeReplicator.GetSPContentType().DocumentTemplate = NewContentTypeReplicator.DocumentTemplateUrl;
			}
			catch (Exception ex)
			{
				ReplicatorException.LogErrorException(ex);
			}

			TargetContentTypeReplicator.GetSPContentType().Update();
			TargetContentTypeReplicator.Refresh();
		}

		/// <summary>
		/// Any error from the delete is ignored, so removing a link the type does not have does
		/// nothing.
		/// </summary>
		private void removeFieldLink(SPContentType ContentType, Guid FieldId)
		{
			try
			{
				ContentType.FieldLinks.Delete(FieldId);
			}
			catch { }
		}

		/// <summary>
		/// Copies only properties whose name appears in the link's Xml text, so attributes missing
		/// from the source keep the target's values. The test is a plain substring match, and each
		/// assignment happens only when the values differ.
		/// </summary>
		private void UpdateLink(IMetadataLinkEntity MetadataLink, SPFieldLink link)
		{
			if (MetadataLink.Xml.Contains("DisplayName"))
			{
				if (link.DisplayName != MetadataLink.DisplayName)
				{
					link.DisplayName = MetadataLink.DisplayName;
				}
			}
			if (MetadataLink.Xml.Contains("Required"))
			{
				if (link.Required != MetadataLink.Required)
				{
					link.Required = MetadataLink.Required;
				}
			}
			if (MetadataLink.Xml.Contains("Hidden"))
			{
				if (link.Hidden != MetadataLink.Hidden)
				{
					link.Hidden = MetadataLink.Hidden;
				}
			}
			if (MetadataLink.Xml.Contains("Customization"))
			{
				if (link.Customization != MetadataLink.Customization)
				{
					link.Customization = MetadataLink.Customization;
				}
			}

			if (MetadataLink.Xml.Contains("ReadOnly"))
			{
				if (link.ReadOnly != MetadataLink.ReadOnly)
				{
					link.ReadOnly = MetadataLink.ReadOnly;
				}
			}
		}

		/// <summary>
		/// Looks the field up by internal name, then by title. If the internal-name match has a
		/// different title, the title lookup wins; that lookup is not wrapped, so its failure
		/// reaches UpdateFieldLinks, which catches it.
		/// </summary>
		private SPFieldLink addFieldLink(SPFieldCollection Fields, SPContentType contentType, IMetadataLinkEntity existingFieldLink)
		{
			SPField _field = null;

			try
			{
				_field = Fields.GetFieldByInternalName(existingFieldLink.FieldInternalName);
			}
			catch { }

			if (_field == null)
			{
				try
				{
					_field = Fields[existingFieldLink.FieldTitle];
				}
				catch { }
			}

			if (_field != null && _field.Title != existingFieldLink.FieldTitle)
			{
				_field = Fields[existingFieldLink.FieldTitle];
			}
			
			SPFieldLink _NewFieldLink = new SPFieldLink(_field);
			contentType.FieldLinks.Add(_NewFieldLink);

			return _NewFieldLink;
		}

		private bool IsFile(SPContentType ContentType)
		{
			return ContentType.Id.IsChildOf(SPBuiltInContentTypeId.Document);
		}
		
		/// <summary>
		/// Searches the web's own content types by name, then each parent web up to the root.
		/// Returns null when Web is null or no web has the name; indexer errors count as not found.
		/// </summary>
		public SPContentType findContentTypeRecursive(SPWeb Web, string ContentTypeName)
		{
			if (Web == null)
				return null;

			SPContentType Col = null;
			
			try
			{
				Col = Web.ContentTypes[ContentTypeName];
			}
			catch { }

			if (Col == null)
			{
				if (Web.ParentWeb != null)
				{
					return findContentTypeRecursive(Web.ParentWeb, ContentTypeName);
				}
				else
				{
					return null;
				}
			}
			else
			{
				return Col;
			}
		}

	}
	
}
