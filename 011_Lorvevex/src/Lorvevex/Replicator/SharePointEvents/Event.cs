/*
 * Holds one captured replication event as a database-bound record. Its fields bind to columns
 * through DataBoundAttribute, and most setters call MarkDirty so the owning EventCollection
 * persists the change. Source site, web and list are resolved lazily in a chain (SourceSite, then
 * SourceWeb, then SourceList), and each getter caches the first non-null result. ReplicationMap
 * resolves the map by family: system families directly, others through PreProcessEvent,
 * ParentRepositoryId and a connection lookup of the parent entity, with a root-map fallback for
 * some event codes. The virtual hooks for validation and entity retrieval return neutral defaults
 * here.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;
using Brabefen.Connections;
using Lorvevex.Replicator.Utilities;
using System;
using System.Collections.Generic;
using Lorvevex.Replicator.BusinessEntities;
using Brabefen.Events.Interfaces;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.ReplicationMaps;
using Brabefen.Replicator.EventControllers;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Rules;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Brabefen.Entities;
using Brabefen.Connections.SOM;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Entities;
using Lorvevex.Replicator.Rules.Actions;using System.Data;



namespace Lorvevex.Replicator.SharePointEvents
{
	[DataBoundAttribute()]
	public class Event : DatabaseBaseObject, IEvent
	{
		#region Private Variables

		private bool _disposed;
		/// <summary>
		/// Returned by ParentListItemID when ParentListItemIdString yields no parent id for this
		/// item.
		/// </summary>
		protected const int INVALIDITEMID = -1;

		/// <summary>
		/// Event type codes of the system and list events that callers name directly. The values
		/// are the stored event codes, so they must stay as they are.
		/// </summary>
		public const int ITEMADDED = 0;
		public const int ITEMUPDATED = 1;
		public const int QUEUEVERSIONSLISTITEM = 8;
		/// <summary>
		/// Direct adds and updates are queued without a map's event selection and count as plain
		/// adds and updates there.
		/// </summary>
		public const int ITEMADDEDDIRECT = 10;
		public const int ITEMUPDATEDDIRECT = 11;
		public const int LISTCLEAR = 103;
		public const int MAPADDED = 900;
		public const int MAPUPDATED = 901;
		public const int MAPDELETED = 902;
		public const int FAMILYADDED = 910;
		public const int FAMILYUPDATED = 911;
		public const int FAMILYDELETED = 912;
		public const int DELETERULEFORLISTITEM = 950;
		public const int ADMINSETTINGSUPDATE = 970;
		public const int KPIRESULTSUPDATE = 980;

		/// <summary>
		/// When DataBoundAttribute carries a string, the field is bound under that name (here
		/// OriginWebApplication) rather than its own.
		/// </summary>
		[DataBoundAttribute("OriginWebApplication")]
		string _originConnectionName = string.Empty;
		[DataBoundAttribute()]
		string _queueSetName = string.Empty;
		[DataBoundAttribute("ReplicationObjectID")]
		Guid _replicationMapId = Guid.Empty;
		[DataBoundAttribute()]
		Guid _localFamilyId = Guid.Empty;
		[DataBoundAttribute()]
		Guid _virtualServerId = Guid.Empty;
		[DataBoundAttribute()]
		string _specificServer = string.Empty;
		[DataBoundAttribute()]
		Guid _siteId = Guid.Empty;
		[DataBoundAttribute()]
		Guid _webId = Guid.Empty;
		/// <summary>
		/// The int and short fields start at their MinValue, so a value of 0 read back means it was
		/// actually assigned.
		/// </summary>
		[DataBoundAttribute()]
		int _preProcessingRequired = Int32.MinValue;
		[DataBoundAttribute()]
		Guid _itemGuid = Guid.Empty;
		[DataBoundAttribute()]
		string _itemName = string.Empty;
		[DataBoundAttribute()]
		Guid _lockGuid = Guid.Empty;
		[DataBoundAttribute()]
		string _lockString = string.Empty;
		[DataBoundAttribute()]
		int _itemId = Int32.MinValue;
		[DataBoundAttribute()]
		string _sourceData = string.Empty;
		[DataBoundAttribute()]
		string _description = string.Empty;
		[DataBoundAttribute()]
		Guid _eventId;
		[DataBoundAttribute()]
		Guid _originEventId;
		[DataBoundAttribute()]
		DateTime _originEventCaptureTime;
		[DataBoundAttribute("Event")]
		int _eventTypeId = Int32.MinValue;
		[DataBoundAttribute("SubEvent")]
		int _subEventTypeId = Int32.MinValue;
		[DataBoundAttribute()]
		int _sourceServerId = Int32.MinValue;
		[DataBoundAttribute()]
		string _listTitle = string.Empty;
		[DataBoundAttribute()]
		Guid _listId = Guid.Empty;
		[DataBoundAttribute()]
		string _folderPath = string.Empty;
		[DataBoundAttribute()]
		short _listBaseType = Int16.MinValue;
		[DataBoundAttribute()]
		int _listTemplateType = Int32.MinValue;
		[DataBoundAttribute()]
		string _parentListId = string.Empty;
		[DataBoundAttribute()]
		Guid _targetId = Guid.Empty;
		[DataBoundAttribute("ParentListItemID")]
		string _parentListItemIdString = string.Empty;
		[DataBoundAttribute()]
		string _version = string.Empty;
		[DataBoundAttribute()]
		string _previousName = string.Empty;
		/// <summary>
		/// Excluded from serialization and rebuilt on demand by EventRules.
		/// </summary>
		[NonSerialized]
		SharePointEventRuleCollection _eventRules;
		[DataBoundAttribute()]
		string _eventSettings = string.Empty;
		[DataBoundAttribute()]
		string _sequenceKey = string.Empty;
		[DataBoundAttribute()]
		DateTime _eventTime;
		[DataBoundAttribute()]
		bool _processed;
		[DataBoundAttribute()]
		DateTime _processedDateTime;
		[DataBoundAttribute()]
		DateTime _previousModifiedDate;
		[DataBoundAttribute()]
		DateTime _createdDate;
		[DataBoundAttribute()]
		bool _cascadeEvent;
		[DataBoundAttribute()]
		Guid _classificationId;

		/// <summary>
		/// Cached by ReplicationMapFamily. While it stays null, each read repeats the lookup.
		/// </summary>
		private Brabefen.Replicator.Interfaces.IReplicationMapFamily _replicatonMapFamily;
		private Brabefen.Events.Interfaces.IReplicationMap _replicationMap;

		
		//set when the web is available, in case its backup in the db was reset between the event capture and the event processing.
		public Site _sourceSite;
		/// <summary>
		/// The _source* fields below are caches filled by their getters; only _sourceFolder is set
		/// from outside.
		/// </summary>
		private Web _sourceWeb;
		private ReplicatorListEntity _sourceList;
		private IFolderEntity _sourceFolder;
		#endregion

		#region Construction
		public Event() { }

		/// <summary>
		/// Wraps an existing or new DataSet row. bNewDSRow is passed through to the base object.
		/// </summary>
		public Event(EventCollection ParentCollection, DataRow Row, bool bNewDSRow) : base(ParentCollection, Row, bNewDSRow) { }

		/// <summary>
		/// Overrides the publish server otherwise taken from the parent collection by looking it up
		/// by the web application's Id. Site, web, list and rule objects already cached keep the
		/// earlier server.
		/// </summary>
		public void SetWebApplication(SPWebApplication WebApplication)
		{
			Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator();
			_publishServer = (SPPublishServer)rep.PublishServers.GetPublishServerByID(WebApplication.Id, true);
		}
		#endregion

		#region Disposal
		/// <summary>
		/// _disposed is set after the first call, so later calls skip base.Dispose.
		/// </summary>
		protected override void Dispose(bool Disposing)
		{
			if (!_disposed)
			{
				try
				{
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
			_disposed = true;
		}
		#endregion

		#region Properties

		/// <summary>
		/// Casts the base parent collection. A parent of another type makes this throw
		/// InvalidCastException.
		/// </summary>
		public EventCollection SharePointEvents { get { return (EventCollection)this.parentCollection; } }
		
		private PublishServer _publishServer;
		public PublishServer PublishServer
		{
			get
			{
				// Taken from the collection on first read unless SetWebApplication assigned it.
				if (_publishServer == null)
				{
					_publishServer = this.SharePointEvents.PublishServer;
				}
				return _publishServer;
			}
		}

		public Site SourceSite
		{
			get
			{
				// Resolves only for an SPPublishServer with a non-empty SiteID; otherwise stays
				// null. ValidateEventContainer treats a KeyNotFoundException raised here as a
				// missing site collection.
				if (_sourceSite == null && SiteID != Guid.Empty && this.PublishServer is SPPublishServer)
				{
					SPPublishServer publishServer = (SPPublishServer)this.PublishServer;
					_sourceSite = publishServer.Sites[SiteID];
				}
				return _sourceSite;
			}
		}

		public Web SourceWeb
		{
			get
			{
				// Null when the site did not resolve or WebID is empty.
				if (_sourceWeb == null && this.SourceSite != null && WebID != Guid.Empty)
				{
					_sourceWeb = this.SourceSite.AllWebs.GetWebByID(this.WebID);
				}
				return _sourceWeb;
			}
		}

		public virtual ReplicatorListEntity SourceList
		{
            get
            {
                // Needs both a resolved web and a non-empty ListID, so an empty SiteID leaves this
                // null too.
                if (_sourceList == null && this.SourceWeb != null && this.ListID != Guid.Empty)
                {
                    _sourceList = this.SourceWeb.Lists[this.ListID];
                }
                return _sourceList;
            }
		}

		public virtual IFolderEntity SourceFolder
		{
			get
			{

				// Never resolved lazily; holds only what a caller assigned.
				return _sourceFolder;
			}
			set
			{
				if (_sourceFolder != value)
				{
					_sourceFolder = value;
					MarkDirty();
				}
			}
		}

		public SharePointEventRuleCollection EventRules
		{
			get
			{
				// Created on first use with this event as its owner, using the collection's
				// database.
				if (_eventRules == null)
					_eventRules = new SharePointEventRuleCollection(this.Replicator, this.PublishServer, this.SharePointEvents.ReplicatorDatabase, this);
				return _eventRules;
			}
		}

		public Guid EventID
		{
			get
			{
				return _eventId;
			}
			internal set
			{
				if (_eventId != value)
				{
					_eventId = value;
					MarkDirty();
				}
			}
		}

		public Guid OriginEventID
		{
			get
			{
				return _originEventId;
			}
		}

		public DateTime OriginEventCaptureTime
		{
			get
			{
				return _originEventCaptureTime;
			}
		}


		public string OriginConnectionName
		{
			get
			{
				return _originConnectionName;
			}
		}

		public string QueueSetName
		{
			get
			{
				return _queueSetName;
			}
		}

		public Brabefen.Replicator.Interfaces.IReplicationMapFamily ReplicationMapFamily
		{
			get
			{
				if (this._replicatonMapFamily == null)
				{
					try
					{
						// Family id decides the source: system family, adaptive system family, or
						// a lookup among all families. A KeyNotFoundException leaves the field
						// null.
						if (this.LocalFamilyId == this.PublishServer.SYSTEMMAPFAMILYID)
						{
							this._replicatonMapFamily = this.PublishServer.SystemMapFamily;
						}
						else if (this.LocalFamilyId == this.PublishServer.ADAPTIVESYSTEMMAPFAMILYID)
						{
							this._replicatonMapFamily = this.PublishServer.AdaptiveSystemMapFamily;
						}
						else
						{
							this._replicatonMapFamily = this.PublishServer.AllReplicationMapFamilies.GetMapFamilyByLocalId(this.LocalFamilyId);
						}
					}
					catch (KeyNotFoundException) { }
				}
				return this._replicatonMapFamily;
			}
		}

		public Brabefen.Events.Interfaces.IReplicationMap ReplicationMap
		{
			get
			{
				if (this._replicationMap == null)
				{
					// The system family takes its root map without preprocessing or a parent
					// lookup.
					if (this.LocalFamilyId == this.PublishServer.SYSTEMMAPFAMILYID)
					{
						this._replicationMap = PublishServer.SystemMapFamily.RootReplicationMap;
					}
					else
					{
						// Forces RepositoryId and ParentRepositoryId to be built and cached from
						// the current ids before the lookup below.
						this.PreProcessEvent();
						string parentRepositoryId = null;
						try
						{
							parentRepositoryId = ParentRepositoryId;
						}
						catch (KeyNotFoundException) { }

						// parentRepositoryId is still null here if building it threw
						// KeyNotFoundException.
						IEntity parentEntity = this.PublishServer.Connection.FetchEntityByRepositoryId(parentRepositoryId, false);
						// A missing container is logged at Error level.
						if (parentEntity == null)
							Brabefen.Replicator.ReplicatorException.LogException(ResourceText.GetString("UNABLE_TO_FIND_EVENT_CONTAINER"), Brabefen.Replicator.ReplicatorException.Level.Error, true);

						// Compared against the families' own LocalFamilyId values rather than the
						// id constants checked above.
						if (this.LocalFamilyId == this.PublishServer.SystemMapFamily.LocalFamilyId)
						{
							this._replicationMap = (ReplicationMap)PublishServer.SystemMapFamily.RootReplicationMap;
						}
						else if (this.LocalFamilyId == this.PublishServer.AdaptiveSystemMapFamily.LocalFamilyId)
						{
							this._replicationMap = (ReplicationMap)PublishServer.AdaptiveSystemMapFamily.RootReplicationMap;
						}
						else
						{
							// Looks up the map whose container is the parent entity within this
							// event's family.
							this._replicationMap = (ReplicationMap)this.PublishServer.Connection.FetchMapByEntityContainer(parentEntity, this.ReplicationMapFamily.Id, false, false);
							
							if(this._replicationMap == null)
							{
								// For these event codes, with no map found, the family root map is
								// used when the parent entity is the root map owner's parent. It
								// is also used when the owner is a folder whose parent repository
								// id contains the parent's id as a substring. Example: parent
								// "S;W" and folder owner parent "S;W;L" match.
								switch (this.EventTypeId)
								{
									case 800:
									case 700:
									case 701:
									case 100:
									case 101:
									case 5:
									case 6:
                                        Brabefen.Events.Interfaces.IReplicationMap systemRootReplicationMap = ReplicationMapFamily.RootReplicationMap;
                                        if (parentEntity != null && (parentEntity.RepositoryId == systemRootReplicationMap.MapOwner.ParentRepositoryId || (systemRootReplicationMap.MapOwner is IFolderEntity && systemRootReplicationMap.MapOwner.ParentRepositoryId.Contains(parentEntity.RepositoryId))))
										{
                                            this._replicationMap = (ReplicationMap)ReplicationMapFamily.RootReplicationMap;
										}
										break;
								}
							}
						}
					}
				}
				return this._replicationMap;
			}
			set
			{
				// Assigning bypasses lazy resolution. Assigning null lets the next read resolve
				// again.
				this._replicationMap = value;
			}
		}

	    public Guid ReplicationMapID
		{
			get
			{
				return _replicationMapId;
			}
			internal set
			{
				if (_replicationMapId != value)
				{
					_replicationMapId = value;
					MarkDirty();
				}
			}
		}

		public Guid LocalFamilyId
		{
			get
			{
				return _localFamilyId;
			}
		}

		public Guid VirtualServerID
		{
			get
			{
				return _virtualServerId;
			}
		}

		public string SpecificServer
		{
			get
			{
				return _specificServer;
			}
			set
			{
				if (_specificServer != value)
				{
					_specificServer = value;
					MarkDirty();
				}
			}
		}

		public Guid SiteID
		{
			get
			{
				return _siteId;
			}
			set
			{
				if (_siteId != value)
				{
					_siteId = value;
					MarkDirty();
				}
			}
		}

		public Guid WebID
		{
			get
			{
				return _webId;
			}
			set
			{
				if (_webId != value)
				{
					_webId = value;
					MarkDirty();
				}
			}

		}
			
		[DataBoundAttribute()]
		private int _webSiteTemplateID;
		/// <summary>
		/// This setter and those of ItemGuid, ItemID, ListID, ListTemplateType and ForceAdd assign
		/// without MarkDirty, so such a change alone does not mark the event dirty.
		/// </summary>
		public int WebSiteTemplateID
		{
			get
			{
				return this._webSiteTemplateID;
			}
			set
			{
				this._webSiteTemplateID = value;
			}
		}

		public int PreProcessingRequired
		{
			get
			{
				return _preProcessingRequired;
			}
			set
			{
				if (_preProcessingRequired != value)
				{
					_preProcessingRequired = value;
					MarkDirty();
				}
			}
		}

		public Guid ItemGuid
		{
			get
			{
				return _itemGuid;
			}
			set
			{
				this._itemGuid = value;
            }
		}

		public string ItemName
		{
			get
			{
				return _itemName;
			}
			set
			{
				if (_itemName != value)
				{
					_itemName = value;
					MarkDirty();
				}
			}
		}

		public Guid LockGuid
		{
			get
			{
				return _lockGuid;
			}
		}

		public string LockString
		{
			get
			{
				return _lockString;
			}
		}

		[DataBoundAttribute()]
		private int _size;

		public int ItemID
		{
			get
			{
				return _itemId;
			}
			set
			{
				this._itemId = value;
			}
		}

		public string SourceData
		{
			get
			{
				return _sourceData;
			}
			set
			{
				if (_sourceData != value)
				{
					_sourceData = value;
					MarkDirty();
				}
			}
		}

		public string Description
		{
			get
			{
				return _description;
			}
		}

		[DataBoundAttribute("UserID")]
		private int _userId;
		public int UserId
		{
			get
			{
				return this._userId;
			}
		}

		/// <summary>
		/// Dereferences SourceWeb, so a web that did not resolve makes this throw
		/// NullReferenceException.
		/// </summary>
		public SPUser User
		{
			get
			{
				return this.SourceWeb.SPWeb.AllUsers.GetByID(this.UserId);
			}
		}

		public int EventTypeId
		{
			get
			{
				return _eventTypeId;
			}
			set
			{
				if (_eventTypeId != value)
				{
					_eventTypeId = value;
					MarkDirty();
					// Clears the cached ReplicatorEvent so the next read looks up the new type.
					_replicatorEvent = null;
				}
			}
		}

		public int SubEventTypeId
		{
			get
			{
				return _subEventTypeId;
			}
			set
			{
				if (_subEventTypeId != value)
				{
					_subEventTypeId = value;
					MarkDirty();
				}
			}
		}

		private ReplicatorEvent _replicatorEvent;
		public ReplicatorEvent ReplicatorEvent
		{
			get
			{
				if (_replicatorEvent == null)
				{
					// Looked up by EventTypeId once and cached until EventTypeId changes.
					_replicatorEvent = this.Replicator.ReplicatorEventsList.GetEventByID(this.EventTypeId);
				}
				return _replicatorEvent;
			}
		}

		public DateTime EventTime
		{
			get
			{
				return this._eventTime;
			}
		}

		public bool Processed
		{
			get
			{
				return _processed;
			}
		}

		public DateTime ProcessedDateTime
		{
			get
			{
				return _processedDateTime;
			}
		}

		public DateTime PreviousModifiedDate
		{
			get
			{
				return _previousModifiedDate;
			}
		}

		public int Size
		{
			get
			{
				return _size;
			}
		}

		public int SourceServerID
		{
			get
			{
				return _sourceServerId;
			}
		}

		public string ListTitle
		{
			get
			{
				return _listTitle;
			}
		}

		public Guid ListID
		{
			get
			{
				return _listId;
			}
			set
			{
				this._listId = value;
			}
		}

		public string FolderPath
		{
			get
			{
				return _folderPath;
			}
			set
			{
				if (_folderPath != value)
				{
					_folderPath = value;
					MarkDirty();
				}
			}
		}

		[DataBoundAttribute()]
		string _repositoryId;
		public virtual string RepositoryId
		{
			get
			{
				// Built only while null. A stored value, even an empty string, is kept, and later
				// id changes do not rebuild it. Example: site a, web b, list c gives "a;b;c"; an
				// empty web gives "a;c".
				if (_repositoryId == null)
				{
					_repositoryId = string.Join(";", buildRepositoryId().ToArray());
				}
				return _repositoryId;
			}
			set
			{
				if (_repositoryId != value)
				{
					_repositoryId = value;
					MarkDirty();
				}
			}
		}

		/// <summary>
		/// Order is site, web, list; empty Guids are skipped rather than left as blank segments.
		/// </summary>
		protected virtual List<string> buildRepositoryId()
		{
			List<string> ids = new List<string>();
			if (this.SiteID != Guid.Empty)
				ids.Add(this.SiteID.ToString());
			if (this.WebID != Guid.Empty)
				ids.Add(this.WebID.ToString());
			if (this.ListID != Guid.Empty)
			{
				ids.Add(this.ListID.ToString());
			}

			return ids;
		}

		[DataBoundAttribute()]
		string _parentRepositoryId;
		public string ParentRepositoryId
		{
			get
			{
				if (_parentRepositoryId == null)
				{
					// Same caching rule as RepositoryId but without the list, e.g. "a;b".
					_parentRepositoryId = string.Join(";", buildParentRepositoryId().ToArray());
				}
				return _parentRepositoryId;
			}
		}

		protected virtual List<string> buildParentRepositoryId()
		{
			List<string> ids = new List<string>();
			if (this.SiteID != Guid.Empty)
				ids.Add(this.SiteID.ToString());
			if (this.WebID != Guid.Empty)
				ids.Add(this.WebID.ToString());
			return ids;
		}

		public short ListBaseType
		{
			get
			{
				return _listBaseType;
			}
		}

		public int ListTemplateType
		{
			get
			{
				return _listTemplateType;
			}
			set
			{
				this._listTemplateType = value;
			}
		}

		public string ParentListID
		{
			get
			{
				return _parentListId;
			}
		}

		public Guid TargetID
		{
			get
			{
				return this._targetId;
			}
		}

		public string ParentListItemIdString
		{
			get
			{
				return _parentListItemIdString;
			}
			set
			{
				if (_parentListItemIdString != value)
				{
					_parentListItemIdString = value;
					MarkDirty();
				}
			}
		}

		public int ParentListItemID
		{
			get
			{
				// Expects "parent;item". parts[0] counts only when parts[1] equals ItemID.
				// Example: "12;7" with ItemID 7 gives 12, with ItemID 8 gives -1. A non-numeric
				// parts[0] is swallowed and also gives -1.
				string[] parts = ParentListItemIdString.Split(new char[] { ';' });
				int parentListItemId = INVALIDITEMID;
				try
				{
					if (parts.Length > 1)
					{
						if (parts[1] == ItemID.ToString())
						{
							parentListItemId = Convert.ToInt32(parts[0]);
						}
					}
				}
				catch
				{
				}
				return parentListItemId;
			}
		}

		public Guid LorvevexReplicatorId
		{
			get
			{
				// Same "value;item" format, but the first part is parsed as a Guid. A mismatch or
				// bad Guid returns Guid.Empty.
				string[] parts = ParentListItemIdString.Split(new char[] { ';' });
				Guid repId = Guid.Empty;
				try
				{
					if (parts.Length > 1)
					{
						if (parts[1] == ItemID.ToString())
						{
							repId = new Guid(parts[0]);
						}
					}
				}
				catch
				{
				}
				return repId;
			}
		}

		public int CopyProofListItemID
		{
			get
			{
				// Takes the second segment as the item id. A missing segment
				// (IndexOutOfRangeException) or non-numeric text is swallowed and ItemID is
				// returned. Example: "12;7" gives 7, "" gives ItemID.
				string[] parts = ParentListItemIdString.Split(new char[] { ';' });
				int itemId = this.ItemID;
				try
				{
					itemId = Convert.ToInt32(parts[1]);
				}
				catch { }
				return itemId;
			}
		}

		public DateTime CreatedDate
		{
			get
			{
				return _createdDate;
			}
		}


		public string Version
		{
			get { return _version; }
		}

		public bool CascadeEvent
		{
			get { return _cascadeEvent; }

		}

		public string PreviousName
		{
			get
			{
				return _previousName;
			}
			set
			{
				if (_previousName != value)
				{
					_previousName = value;
					MarkDirty();
				}
			}
		}

		[DataBoundAttribute()]
		private bool _forceAdd;
		public bool ForceAdd
		{
			get { return _forceAdd; }
			set { _forceAdd = value; }
		}

		/// <summary>
		/// Default accepts every map.
		/// </summary>
		public virtual bool PrePackageEvent(ReplicationMap Map)
		{
			return true;
		}

		public string EventSettings
		{
			get { return _eventSettings; }
		}

		public string SequenceKey
		{
			get { return _sequenceKey; }
			set
			{
				if (_sequenceKey != value)
				{
					_sequenceKey = value;
					MarkDirty();
				}
			}
		}

		public Guid ClassificationId
		{
			get { return _classificationId; }
			set
			{
				if (_classificationId != value)
				{
					_classificationId = value;
					MarkDirty();
				}
			}
		}

		#endregion
		#region Methods

		public virtual void AddRuleStatus(Rule Rule, RuleProvider rp, string RuleStatusMessage, RuleAction RuleAction)
		{
			// The rule status row is added and written with Update at once, not deferred to the
			// collection's save.
			SharePointEventRule sharepointeventrule = this.EventRules.Add(Rule.RuleID, Rule.Name, RuleStatusMessage, rp.ProviderId, RuleAction.Name);
			sharepointeventrule.Update();
		}

		/// <summary>
		/// Reading the lazy properties forces each container lookup. Event codes 802, 702 and 102
		/// skip the site, web and list check respectively and suppress its error. The web is
		/// checked only with a SiteID, the list only with a WebID.
		/// </summary>
		public virtual void ValidateEventContainer()
		{
			if (SiteID != Guid.Empty)
			{
				try
				{
					if (EventTypeId != 802)
					{
						Site site = this.SourceSite;
					}
				}
				catch (KeyNotFoundException)
				{
					if (EventTypeId != 802)
						Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("ERR_SITE_COLLECTION_MISSING"), ReplicatorException.Level.Error);
				}

				if (WebID != Guid.Empty)
				{
					try
					{
						if (EventTypeId != 702)
						{
							Web web = this.SourceWeb;
						}
					}
					catch (KeyNotFoundException)
					{
						if (EventTypeId != 702)
							Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("ERR_WEB_MISSING"), ReplicatorException.Level.Error);
					}
					catch (System.UnauthorizedAccessException) { }
					if (ListID != Guid.Empty)
					{
						try
						{
							if (EventTypeId != 102)
							{
                                ReplicatorListEntity list = this.SourceList;
							}
						}
                        catch (ArgumentException)
						{
							if (EventTypeId != 102)
								Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("LIST_DNE"), ReplicatorException.Level.Error);
						}
						catch (KeyNotFoundException)
						{
							if (EventTypeId != 102)
								Brabefen.Replicator.ReplicatorException.ThrowException(ResourceText.GetString("LIST_DNE"), ReplicatorException.Level.Error);
						}
                        catch (UnauthorizedAccessException) { }
					}
				}
			}
		}

		public void DeleteEvent()
		{
			// Deletion is left to the base object's deleteInternal.
			deleteInternal();
		}

		public virtual void PreProcessEvent()
		{
			// The reads fill the RepositoryId and ParentRepositoryId caches from the current ids;
			// the getters set the fields directly, so this does not call MarkDirty.
			String repositoryId = this.RepositoryId;
			String parentRepositoryId = this.ParentRepositoryId;
		}

		public virtual void ValidateEvent(Brabefen.Replicator.EventControllers.IReplicatorEventController EventController)
		{}

		protected internal virtual IEntity RetrieveOldEntity(IReplicatorEventController EventController, out bool EntityFilled)
		{
			// Default reports no entity retrieved.
			EntityFilled = false;
			return null;
		}

		protected internal virtual IEntity RetrieveNewEntity(IReplicatorEventController EventController, IEntity OldEntity, out bool EntityFilled)
		{
			EntityFilled = false;
			return null;
		}

		public virtual void QueueAdditionalEvents(IEntity OldEntity, IEntity NewEntity, IEntityOperationHost OperationHost)
		{}

		public virtual void PreProcessValidateEvent(IReplicatorEventController EventController)
		{ }

		/// <summary>
		/// Returns false (do not capture) when EventTime and CreationTime lie within
		/// entityCreationThreshold milliseconds, unless ForceAdd is set. Example: 500 ms apart with
		/// threshold 1000 gives false; with threshold 200 it gives true.
		/// </summary>
		protected bool checkCreationTime(DateTime CreationTime, double entityCreationThreshold)
		{
			bool capture = true;

			if (!ForceAdd)
			{
				TimeSpan span = EventTime.Subtract(CreationTime);
				double timeMS = span.TotalMilliseconds;
				// Absolute difference, so a creation time after the event time counts the same.
				if (timeMS < 0)
					timeMS *= -1;
				if (timeMS <= entityCreationThreshold)
				{
					capture = false;
				}
			}
			return capture;
		}
		#endregion
	}
}
