/*
 * Drives one replication event through its processing steps and acts as the host that entity
 * operations call back into. The event is held as a ReplicationPackageEvent and read through the
 * ControllerEvent cast, which carries the old, new and target entities from step to step.
 * SetParentContext stores the connection and container that the later locking, user-context and
 * event-queueing calls use. ExtractEntities fills OldEntity and NewEntity, FindParent sets
 * ParentEntity, FindTargetEntity looks up the target with both, and Apply creates or updates it.
 * Alongside these steps the controller also resolves settings from three layers, reads and writes
 * the package bit bucket, logs replicated events and builds a single-event zip package.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Text;

using System.Data;

using System.Reflection;

using System.Runtime.InteropServices;

using System.Xml;
using System.Xml.Schema;

using System.Security.Principal;

using Lorvevex.Replicator;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Data;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM;
using Brabefen.Replicator.EntityMappers;
using Brabefen.Replicator.Entities;

using Brabefen;
using Brabefen.Events;
using Brabefen.Connections;
using Brabefen.Entities;
using Brabefen.KPI;

using Lorvevex.Replicator.EventHandlers;

using System.Linq;


namespace Brabefen.Replicator.EventControllers
{
	public class ReplicatorEventController : IReplicatorEventController, IEntityOperationHost, IDisposable
	{
		/// <summary>
		/// PutData rejects any id that is empty or longer than this many characters before anything
		/// reaches the bit bucket.
		/// </summary>
		private const short MAX_DATA_ID_LENGTH = 100;
		/// <summary>
		/// Used both as the temp-folder file name and as the entry name inside the zip; unlike the
		/// zip and attachment names it does not include the event id.
		/// </summary>
		private const string EVENT_FOCUSED_MANIFEST_FILE_NAME = "EventManifest.xml";

		// The IEntityOperationHost interface
		#region IEntityOperationHost Members

		#region Public Properties
		private Brabefen.Connections.IConnection _connection;

		/// <summary>
		/// Gets the connection used for communicating with the remote endpoint.
		/// </summary>
		public Brabefen.Connections.IConnection Connection
		{
			// Null until SetParentContext runs, so Unlock, SetUserContext, LockEntity,
			// SetLockPoint and AddEvent need that call first; ReMapUserToContainerOwner is the one
			// reader that tolerates null.
			get { return _connection; }
		}

		/// <summary>
		/// Supplies the config database, service settings and temp path that EntityRepository,
		/// TestSetting, GetConfiguration, SaveEventDetails and GenerateEventFocusedPackage read.
		/// </summary>
		private Lorvevex.Replicator.Replicator _replicator;

		public Lorvevex.Replicator.Replicator Replicator
		{
			get { return _replicator; }
			set { _replicator = value; }
		}
		private IEntityOperationHost _operationHost;

		/// <summary>
		/// Falls back to this controller when nothing was assigned; EntityOperations hands this
		/// host to an operation object that has none, and GenerateEventFocusedPackage reads
		/// attachments through it.
		/// </summary>
		public IEntityOperationHost OperationHost
		{
			get
			{
				if (_operationHost == null)
				{
					_operationHost = this;
				}

				return _operationHost;
			}
			set { _operationHost = value; }
		}

		/// <summary>
		/// Reads through Event, so it throws NullReferenceException when no event has been set.
		/// </summary>
		public Lorvevex.Replicator.ReplicationMaps.ReplicationMap ReplicationMap
		{
			get { return Event.ReplicationMap; }
		}

		private EntityRepository _entityRepository;
		/// <summary>
		/// Built on first use from Replicator and its config database, so Replicator must be set
		/// before any repository wrapper below is called.
		/// </summary>
		internal EntityRepository EntityRepository
		{
			get
			{
				if (_entityRepository == null)
					_entityRepository = new EntityRepository(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

				return _entityRepository;
			}
		}

		public bool ReMapUserToContainerOwner
		{
			// Returns false when there is no connection; otherwise the value always comes from the
			// connection.
			get
			{
				bool reMapUserToContainerOwner = false;

				if (Connection != null)
					reMapUserToContainerOwner = Connection.ReMapUserToContainerOwner;

				return reMapUserToContainerOwner;
			}
			set
			{ }
		}

		public bool AllowQueueEvents
		{
			// With no event, queueing counts as allowed; the setter writes CascadeEvent, which
			// Apply checks before cascading, and needs a non-null Event.
			get
			{
				if (Event == null)
					return true;
				else
					return Event.CascadeEvent;
			}
			set
			{
				Event.CascadeEvent = value;
			}
		}

		public string EventDescription
		{
			// Returns an empty string when no event is set; the setter needs a non-null Event.
			get
			{
				if (Event == null)
					return string.Empty;
				else
					return Event.EventDescription;
			}
			set
			{
				Event.EventDescription = value;
			}
		}

		public string SourceData
		{
			// Holds the value ExtractEntities copies from the SharePointEvent, so it is only
			// meaningful after that step.
			get
			{
				if (ControllerEvent == null)
					return string.Empty;
				else
					return ControllerEvent.SourceData;
			}
		}

		private string _rootRelativeUrl;

		/// <summary>
		/// Computed once and cached, but a null result is not cached, so each later read tries the
		/// lookup again.
		/// </summary>
		public string RootUrl
		{
			get
			{
				if (_rootRelativeUrl == null)
				{
					try
					{
						// Walks publish server, map families, the family matching the package's
						// LocalFamilyId, its owner and that owner's Url; any null link yields
						// null, and a KeyNotFoundException from the lookup is swallowed, leaving
						// null.
						_rootRelativeUrl = ControllerEvent?.PublishServer?.AllReplicationMapFamilies?.GetMapFamilyByLocalId(ControllerEvent.ReplicationPackage.LocalFamilyId)?.MapFamilyOwner?.Url;
					}
					catch (KeyNotFoundException) { }
				}

				return _rootRelativeUrl;
			}
		}

		private IEntityOperation _entityOperation;
		public IEntityOperation EntityOperations
		{
			get
			{
				// Attaches the host lazily, so an operation assigned before OperationHost is
				// replaced gets whichever host is current at its first read.
				if (_entityOperation != null && _entityOperation.OperationHost == null)
					_entityOperation.OperationHost = OperationHost;
				return _entityOperation;
			}
			set
			{ _entityOperation = value; }
		}
		private string _entityMapperTypeName = string.Empty;

		public string EntityMapperTypeName
		{
			get { return _entityMapperTypeName; }
			set { _entityMapperTypeName = value; }
		}

		private IEntityMapper _entityMapper;

		public IEntityMapper EntityMapper
		{
			get
			{
				// The mapper is created by reflection at first read; with an empty type name the
				// getter returns whatever was assigned, possibly null.
				if (_entityMapper == null && !string.IsNullOrEmpty(EntityMapperTypeName))
				{
					// Type.GetType needs an assembly-qualified name unless the type lives in the
					// calling assembly or mscorlib; a miss is reported through
					// ReplicatorException.ThrowException.
					Type type = Type.GetType(EntityMapperTypeName);
					if (type == null)
						ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_MAPPER_TYPE",
                            EntityMapperTypeName), false);

					// A constructor failure or a type that does not implement IEntityMapper is
					// passed to ReplicatorException.ThrowException with only its message.
					try
					{
						_entityMapper = (IEntityMapper)Activator.CreateInstance(type);
					}
					catch (Exception exc)
					{
						ReplicatorException.ThrowException(exc.Message, false);
					}
				}
				return _entityMapper;
			}
			set { _entityMapper = value; }
		}

		private ReplicationPackageEvent @event;

		/// <summary>
		/// The event that every lifecycle step reads and updates; almost all members below assume
		/// it is set.
		/// </summary>
		public ReplicationPackageEvent Event
		{
			get { return @event; }
			set { @event = value; }
		}

		public ControllerEvent ControllerEvent
		{
			// Explicit cast: an event that is not a ControllerEvent throws InvalidCastException,
			// and a null event gives null.
			get { return (ControllerEvent)@event; }
		}

		private IEntity _parentEntity;

		/// <summary>
		/// Set by FindParent and passed to FindEntity, CheckForConflict, LockEntity and
		/// CreateEntity.
		/// </summary>
		public IEntity ParentEntity
		{
			get { return _parentEntity; }
			set { _parentEntity = value; }
		}
		private IEntity _parentContainer;

		/// <summary>
		/// Set by SetParentContext; it determines the lock point, ParentEntity, the user context
		/// and the repository id used in LockEntity.
		/// </summary>
		protected IEntity ParentContainer
		{
			get { return _parentContainer; }
			set { _parentContainer = value; }
		}

		/// <summary>
		/// LockEntity reads the server id from this item and uses -1 when it is null.
		/// </summary>
		private ReplicationQueueItem _currentQueueItem;

		/// <summary>
		/// The queue item that represents the event we're processing.
		/// </summary>
		public Lorvevex.Replicator.ReplicationQueueItem CurrentQueueItem
		{
			get { return _currentQueueItem; }
			set { _currentQueueItem = value; }
		}

		#region deprecated methods for event controllers
		/// <summary>
		/// Same cast as ControllerEvent, with the same failure on a non-ControllerEvent.
		/// </summary>
		public ControllerEvent ControllerReplicatorEvent
		{
			get
			{
				return (ControllerEvent)this.Event;
			}
		}

		#endregion
		#endregion

		#region Lifecycle events
		/// <summary>
		/// Optional method, derived controllers can implement whatever functionality is appropriate before the getting entities.
		/// </summary>
		public virtual void PreProcessValidateEvent()
		{
			// Skips delegation when there is no SharePointEvent, whereas ValidateEvent
			// dereferences it unconditionally.
			if (this.Event.SharePointEvent != null)
				this.Event.SharePointEvent.PreProcessValidateEvent(this);
		}

		/// <summary>
		/// Hook with no default behaviour; derived controllers override it.
		/// </summary>
		public virtual void PostSerializeEvent(Lorvevex.Replicator.PackageConnection Connection)
		{
		}

		public virtual void ValidateEvent()
		{
			Event.SharePointEvent.ValidateEvent(this);
		}

		/// <summary>
		/// Retrieves the old entity, stops there for unpackaged events, then retrieves the new
		/// entity, records missing ones as an error and fills what was found.
		/// </summary>
		public virtual void ExtractEntities()
		{
			// Checked before any retrieval, since FillEntity and GenerateEntityDescription below
			// need the operations object.
			if (this.EntityOperations == null)
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_ENTITY_OPERATIONS",
                    ControllerEvent.EventType), false);

			ControllerEvent.SourceData = Event.SharePointEvent.SourceData;

			bool SkipGetOldEntity = false;
			bool SkipGetNewEntity = false;

			// The out flags let the SharePointEvent report that an entity is already complete,
			// which suppresses the matching FillEntity call below.
			ControllerEvent.OldEntity = Event.SharePointEvent.RetrieveOldEntity(this, out SkipGetOldEntity);

			// For unpackaged events only OldEntity is set; nothing is filled and the description
			// is left unchanged.
			if (!ControllerEvent.IsPackaged)
				return;

			ControllerEvent.NewEntity = Event.SharePointEvent.RetrieveNewEntity(this, ControllerEvent.OldEntity, out SkipGetNewEntity);

			// Example: if both entities are missing the message is the MISSING_OLD_ENTITY text, a
			// comma, then MISSING_ENTITY built from the SharePointEvent description; if only the
			// new one is missing, the old entity's name replaces that description when non-empty.
			if (ControllerEvent.OldEntity == null || ControllerEvent.NewEntity == null)
			{
				string errorMessage = string.Empty;

				string eventDescription = Event.SharePointEvent.Description;

				if (ControllerEvent.OldEntity == null)
					errorMessage = ResourceText.GetString("MISSING_OLD_ENTITY");
				else if (!string.IsNullOrEmpty(ControllerEvent.OldEntity.EntityName))
					eventDescription = ControllerEvent.OldEntity.EntityName;

				if (ControllerEvent.NewEntity == null)
				{
					if (!string.IsNullOrEmpty(errorMessage))
						errorMessage += ", ";

					errorMessage += ResourceText.GetString("MISSING_ENTITY",
                    eventDescription);
				}

				// Processing continues after MarkError, so the fill and description steps still
				// run for whichever entity exists.
				ControllerEvent.MarkError(errorMessage, true, Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound);
			}
			// The old entity is filled only to Ids, while the new one, the source for create and
			// update, is filled with full contents.
			if (ControllerEvent.OldEntity != null && !SkipGetOldEntity)
			{
				this.EntityOperations.FillEntity(ControllerEvent.OldEntity,
					EntityFillLevel.Ids, ContentEntityFillLevel.None,
					string.Empty);
			}
			if (ControllerEvent.NewEntity != null && !SkipGetNewEntity)
			{
				this.EntityOperations.FillEntity(ControllerEvent.NewEntity,
					EntityFillLevel.Contents, ContentEntityFillLevel.Full,
					string.Empty);
			}

			//Good opportunity to refine the status message.
			if (ControllerEvent.NewEntity!=null)
				Event.overrideDescription(this.EntityOperations.GenerateEntityDescription(ControllerEvent.NewEntity));
			else if (ControllerEvent.OldEntity != null)
				Event.overrideDescription(this.EntityOperations.GenerateEntityDescription(ControllerEvent.OldEntity));


		}


        public virtual void PrepareEntities()
		{ }

		/// <summary>
		/// No-op hook; the parameters exist only for overrides.
		/// </summary>
		public virtual void PreProcessEvent(Lorvevex.Replicator.PublishServer PublishServer, Lorvevex.Replicator.ReplicationQueueItem QueueItem,
			bool ThrowExceptionIfExistingMissing, bool SetUserContext)
		{ }

        /// <summary>
        /// Passes both entities and this controller so the SharePointEvent can queue follow-on
        /// events through the host's AddEvent.
        /// </summary>
        public virtual void QueueAdditionalEvents()
		{
			Event.SharePointEvent.QueueAdditionalEvents(ControllerEvent.OldEntity, ControllerEvent.NewEntity, this);
		}

		/// <summary>
		/// Sets the connection and the parent container for the current event and derives the lock point from the container.
		/// </summary>
		public virtual void SetParentContext(Brabefen.Connections.IConnection Connection, IEntity ParentContainer)
		{
			// Receives a site entity derived from the container; it stays null for container kinds
			// not handled below.
			IEntity lockPoint;

			// On versions other than WSS30 and for the listed event types, the passed connection
			// is replaced by the publish server's SocialConnection, read by reflection; if either
			// type cannot be resolved, the caller's connection is kept.
			if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion != Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.WSS30)
			{
				if (Event.EventType == 7000 || Event.EventType == 7001 || Event.EventType == 7002 || Event.EventType == 7010 || Event.EventType == 7012)
				{
					Type publishServerType = Brabefen.Replicator.Utilities.WSSVersionHelper.GetAssembly().GetType("Brabefen.Replicator.WSS40.SPPublishServer");
					Type connectionType = Assembly.Load("Lorvevex.Replicator").GetType("Brabefen.Connections.SOM.Connection");
					if (publishServerType != null && connectionType != null)
					{
						PropertyInfo publishServerProperty = connectionType.GetProperty("PublishServer");
						object publishServer = publishServerProperty.GetValue(Connection, null);
						PropertyInfo socialConnectionProperty = publishServerType.GetProperty("SocialConnection");
						Connection = (Brabefen.Connections.IConnection)socialConnectionProperty.GetValue(publishServer, null);
					}
				}
			}

			// Here ParentContainer means the parameter; the field stores it directly.
			_connection = Connection;
			lockPoint = null;
			_parentContainer = ParentContainer;

			// Every handled container kind resolves upward to a site: a site is used as is, and a
			// web, list or folder gets a new ReplicatorSiteEntity built from its parent site and
			// the underlying SharePoint site.
			if (_parentContainer != null)
			{
				if (ParentContainer is ReplicatorSiteEntity)
					lockPoint = (ReplicatorSiteEntity)ParentContainer;
				else if (ParentContainer is IWebEntity)
				{
					// The cast assumes any IWebEntity here is a ReplicatorWebEntity; another
					// implementation throws InvalidCastException, as does the IListEntity cast
					// below.
					ReplicatorWebEntity webEntity = (ReplicatorWebEntity)ParentContainer;
					ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
					siteEntity.SetSPSite(webEntity.ParentSite, webEntity.GetSPWeb().Site);
					lockPoint = siteEntity;
				}
				else if (ParentContainer is IListEntity)
				{
					ReplicatorListEntity listEntity = (ReplicatorListEntity)ParentContainer;
					ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
					siteEntity.SetSPSite(listEntity.ParentWeb.ParentSite, listEntity.GetSPList().ParentWeb.Site);
					lockPoint = siteEntity;
				}
				else if (ParentContainer is ReplicatorFolderEntity)
				{
					ReplicatorFolderEntity folderEntity = (ReplicatorFolderEntity)ParentContainer;
					ReplicatorSiteEntity siteEntity = new ReplicatorSiteEntity();
					siteEntity.SetSPSite(folderEntity.ParentList.ParentWeb.ParentSite, folderEntity.GetSPFolder().ParentWeb.Site);
					lockPoint = siteEntity;
				}
			}

			// When no lock point was derived, the connection keeps whatever LockPoint it already
			// had.
			if (lockPoint != null)
				_connection.LockPoint = lockPoint;
		}

		/// <summary>
		/// Reads NewEntity, so it must follow ExtractEntities, and needs the connection from
		/// SetParentContext.
		/// </summary>
		public virtual bool SetUserContext()
		{
			return Connection.SetUserContext(ParentContainer, ControllerEvent.NewEntity);
		}

		/// <summary>
		/// Empty hook, as are SetItemUpdater and SaveItems below.
		/// </summary>
		public virtual void SetItemOwner()
		{ }

		public virtual void SetItemUpdater()
		{ }

		public virtual void SaveItems()
		{ }

		/// <summary>
		/// Find the container that will be associated with the current events.
		/// </summary>
        public virtual void FindParent()
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::FindParent", "Start", Event.EventID);

			// Requires the old entity even though the parent is chosen from the container alone.
			if (ControllerEvent.OldEntity == null)
				ReplicatorException.ThrowException(ResourceText.GetString("MISSING_OLD_ENTITY"), false);

			// Resolves to a web rather than a site: a web or site is used as is, a list gives its
			// parent web, a folder gives its list's parent web, and anything else gives null.
			if (ParentContainer is IWebEntity)
				this.ParentEntity = (ReplicatorWebEntity)ParentContainer;
			else if (ParentContainer is ReplicatorSiteEntity)
				this.ParentEntity = (ReplicatorSiteEntity)ParentContainer;
			else if (ParentContainer is ReplicatorListEntity)
				this.ParentEntity = ((ReplicatorListEntity)ParentContainer).ParentWeb;
			else if (ParentContainer is ReplicatorFolderEntity)
				this.ParentEntity = ((ReplicatorFolderEntity)ParentContainer).ParentList.ParentWeb;
			else
				this.ParentEntity = null;

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::FindParent", "End", Event.EventID);
		}

		/// <summary>
		/// Attempts to find the IEntity to which the current events apply.
		/// </summary>
		/// <param name="ThrowExceptionIfMissing">When true, we expect to find an existing entity and this an exception if none found.</param>
        public virtual void FindTargetEntity(bool ThrowExceptionIfMissing)
        {
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::FindExistingEntity", "Start", Event.EventID);

			// Kept so a failure from FindEntity can become the inner exception of the error thrown
			// below.
			Exception findException = null;

			// Without operations no lookup happens and TargetEntity keeps its previous value.
			if (this.EntityOperations != null)
			{
				try
				{
					ControllerEvent.TargetEntity = this.EntityOperations.FindEntity(ParentEntity,
						ControllerEvent.OldEntity, ControllerEvent.NewEntity);
				}
				catch (Exception exc)
				{
					findException = exc;
				}
			}

			//If we couldn't find the existing event item, log an error
			if (ControllerEvent.TargetEntity == null)
			{
				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ReplicatorEventController::findExistingItem", "Can't find target entity.");

				// Example: with ThrowExceptionIfMissing false and FindEntity throwing a
				// non-ReplicatorException, nothing is thrown and TargetEntity stays null, so Apply
				// will create the entity; a ReplicatorException with RetryAllowed false always
				// throws.
				if (ThrowExceptionIfMissing ||
					(findException != null && findException is ReplicatorException &&
					!((ReplicatorException)findException).RetryAllowed))
				{
					string entityName = string.Empty;

					if (ControllerEvent.OldEntity != null)
						entityName = ControllerEvent.OldEntity.EntityName;

					if (findException == null)
						throw new ReplicatorException(ResourceText.GetString("CANT_FIND_TARGET_ENTITY", entityName), ReplicatorException.Level.Error);
					else
						throw new ReplicatorException(ResourceText.GetString("CANT_FIND_TARGET_ENTITY", entityName), findException, ReplicatorException.Level.Error);
				}
			}

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::FindExistingEntity", "End", Event.EventID);
        }

        /// <summary>
        /// Marks the event only for the three conflicting results; None and any other result leave
        /// its status untouched.
        /// </summary>
        public void ProcessConflict(ReplicationQueueItem QueueItem)
        {
            ConflictResult overWrite = ConflictResult.None;
            object value = null;
            // The setting lives under the ReplicationPackageEvent container and defaults to false.
            bool ignoreConflicts = this.TestSetting(false, "Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent", ReplicationPackageEvent.ReplicationPackageEventSettings.IgnoreConflicts.ToString(), out value);

            // The check is skipped for events already in UnappliedIgnoreConflict or when the
            // setting is on, so the result stays None.
            if (this.Event.Status != EventStatus.UnappliedIgnoreConflict && !ignoreConflicts)
                overWrite = this.CheckForConflict(QueueItem);
            switch (overWrite)
            {
                case ConflictResult.ConflictingSkipped:
                    MarkSkipped(ResourceText.GetString("CONFLICT"), overWrite,
                        ResourceText.GetString("CONFLICT"));
                    break;
                case ConflictResult.ConflictingIgnored:
                    MarkIgnoreConflict(ResourceText.GetString("CONFLICT"),
                        overWrite, ResourceText.GetString("CONFLICT"));
                    break;
                case ConflictResult.ConflictingAborted:
                    MarkConflict(ResourceText.GetString("CONFLICT"), overWrite,
                        ResourceText.GetString("CONFLICT"));
                    break;
            }
        }

        public virtual ConflictResult CheckForConflict(ReplicationQueueItem QueueItem)
        {
            ConflictResult overWrite = ConflictResult.None;

            // Without operations or a target there is nothing to compare, giving None.
            if (this.EntityOperations != null && ControllerEvent.TargetEntity != null)
            {
                bool Conflicted = this.EntityOperations.CheckForConflict(ControllerEvent.EventType,
                    ControllerEvent.OldEntity, ControllerEvent.NewEntity, ParentEntity, ControllerEvent.TargetEntity);

                // The queue item's server decides, through its conflict rules, whether to skip,
                // ignore or abort.
                if (Conflicted)
                    overWrite = QueueItem.Server.ApplyConflictRules(this.Event);
            }

            return overWrite;
        }

		/// <summary>
		/// Thin wrappers over the event's mark methods so derived controllers can change how
		/// conflicts are recorded.
		/// </summary>
		protected virtual void MarkConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
		{
            this.Event.MarkConflict(StatusMessage, ConflictResult, ConflictDescription);
		}

		protected virtual void MarkIgnoreConflict(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
		{
			this.Event.MarkIgnoreConflict(StatusMessage, ConflictResult, ConflictDescription);
		}

		protected virtual void MarkSkipped(string StatusMessage, ConflictResult ConflictResult, string ConflictDescription)
		{
			this.Event.MarkSkipped(StatusMessage, ConflictResult, ConflictDescription);
		}

		public virtual void Lock(bool IgnoreEvent)
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::LockItem", "Start", Event.EventID);

			// Without operations nothing is locked; ForceAdd is passed through from the event.
			if (this.EntityOperations != null)
				this.EntityOperations.LockEntity(this.Event.EventType, ParentEntity, ControllerEvent.OldEntity, ControllerEvent.NewEntity,
                    ControllerEvent.TargetEntity, IgnoreEvent, Event.ForceAdd);


			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicatorEventController::LockItem", "End", Event.EventID);
		}

		/// <summary>
		/// Passes the event id, the same value LockEntity uses as owner id when none is given.
		/// </summary>
		public virtual void Unlock()
		{
			Connection.Unlock(ControllerEvent.EventID);
		}

        public virtual void Unlock(Guid LockId)
        {
            Connection.Unlock(LockId );
        }

		public virtual void Apply(ReplicationQueueItem QueueItem)
		{
			// Apply needs NewEntity, whose contents drive both creation and update.
			if (ControllerEvent.NewEntity == null)
                ReplicatorException.ThrowException(ResourceText.GetString("CONTROLLER_MISSING_NEEDED_ENTITIES", "New"), false);

			// Find any existing item
			bool createdEntity = false;
			// A null target after FindTargetEntity means create; createdEntity tells UpdateEntity
			// that the target is brand new.
			if (ControllerEvent.TargetEntity == null)
			{
				//Create the List Item
				ControllerEvent.TargetEntity = this.EntityOperations.CreateEntity(ControllerEvent.OldEntity, ControllerEvent.NewEntity, ParentEntity);
				createdEntity = true;
			}

			// If CreateEntity returned null, update and cascade are both skipped.
			if (ControllerEvent.TargetEntity != null)
			{
				//Update the newly created event entity.
				ControllerEvent.TargetEntity = this.EntityOperations.UpdateEntity(ControllerEvent.OldEntity, ControllerEvent.NewEntity, ControllerEvent.TargetEntity, createdEntity);

				// Cascading needs a package that is not adaptive and an event whose CascadeEvent
				// is on, as set through AllowQueueEvents.
				if (Event.ReplicationPackage != null && !Event.ReplicationPackage.Adaptive && Event.CascadeEvent)
					this.EntityOperations.CascadeEntity(Event.EventType, ControllerEvent.OldEntity, ControllerEvent.NewEntity, ControllerEvent.TargetEntity,
												Event.ForceAdd, Event.QueueSetName, Event.ReplicationPackage.Classification.InternalId);

			}
        }

		/// <summary>
		/// Default always allows the apply with an empty reason.
		/// </summary>
		public virtual bool PreApplyCheck(ReplicationQueueItem QueueItem, out string Reason)
		{
			Reason = string.Empty;
			return true;
		}

		public virtual void PrepareForRetry(ReplicationQueueItem QueueItem)
		{ }

		/// <summary>
		/// Every setting value passes through here; by default it stays a string, so it is null
		/// only when the source string was null.
		/// </summary>
		protected virtual object convertXMLValueToObject(string deserializedValue, string columnName)
		{
			return deserializedValue;
		}
		#endregion

		#region Settings
		/// <summary>
		/// Discards the value and returns only the enabled state.
		/// </summary>
		public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName)
		{
			object val = null;
			return TestSetting(DefaultState, SettingsContainerName, SettingName, out val);
		}

		/// <summary>
		/// Sources are tried in order: the event's own settings, the map's named container, then
		/// the config file; the first that returns without throwing wins, and exceptions from each
		/// layer are swallowed.
		/// </summary>
		public bool TestSetting(bool DefaultState, string SettingsContainerName, string SettingName, out object SettingValue)
		{
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "Start", DefaultState.ToString(), SettingsContainerName, SettingName);

			bool testState = DefaultState;
			string testValue = string.Empty;
			SettingValue = null;

			bool notFound = true;

			Lorvevex.Replicator.Utilities.Settings.ReplicationEvent eventSettings = Event.ReplicationEventSettings;

			if (eventSettings != null)
			{
				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From SharePointEvent");

				try
				{
					// A call that returns without throwing counts as found, even when the value is
					// empty.
					testState = eventSettings.GetEventSetting(SettingName, out testValue);
					SettingValue = convertXMLValueToObject(testValue, SettingName);
					notFound = false;
				}
				catch { }
			}
			if (notFound)
			{
				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From Map");

				try
				{
					Lorvevex.Replicator.Utilities.Settings.EventSettings eventsSettings = Event.ReplicationMap.EventSettings;

					if (eventsSettings != null)
					{
						// Any exception here, including one from a missing container, falls
						// through to the config file.
						testState = eventsSettings[SettingsContainerName].GetEventSetting(SettingName, out testValue);
						SettingValue = convertXMLValueToObject(testValue, SettingName);
						notFound = false;
					}
				}
				catch { }
			}
			if (notFound)
			{
				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "testSetting - From config file");

				if (this.Replicator != null && this.Replicator.Settings.ReplicationEvents.Events != null)
				{
					// Names are compared case-insensitively through ToUpper and the first match
					// wins; with no match the default state and a null value remain.
					Lorvevex.Replicator.Utilities.ReplicationEventSettings cerSettings = this.Replicator.Settings.ReplicationEvents.GetEventSettings(SettingsContainerName);

					if (cerSettings != null)
					{
						try
						{
							foreach (Lorvevex.Replicator.Utilities.SettingSettings setting in cerSettings.Settings)
							{
								if (SettingName.ToUpper() == setting.Name.ToUpper())
								{
									SettingValue = convertXMLValueToObject(setting.Value, SettingName);
									testState = setting.Enabled;
									break;
								}
							}
						}
						catch { }
					}
				}
			}

			// Example: a config entry with Enabled true but a null Value returns false when
			// DefaultState is false.
			if (testState == true && SettingValue == null) // if the SettingValue is null set the testState to the DefaultState
			{
				testState = DefaultState;

				if (GeneralSettings.TraceInfo)
					GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "Setting value is null", Convert.ToString(SettingValue), testState);
			}

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackageEvent::testSetting", "End", Convert.ToString(SettingValue), testState);

			return testState;
		}

		/// <summary>
		/// Same lookup with false as the default and the value discarded.
		/// </summary>
		public bool TestSetting(string SettingsContainerName, string SettingName)
		{
			object val = null;
			return TestSetting(false, SettingsContainerName, SettingName, out val);
		}

		/// <summary>
		/// Static, so cached values are shared by every controller in the process and are never
		/// refreshed; results of default(T) are cached too.
		/// </summary>
		private static Dictionary<string, object> _cachedConfig = new Dictionary<string, object>();

		/// <summary>
		/// Example: "Replicator.Settings.ServiceSettings.TempPath" checks the first segment against
		/// the Replicator type name case-insensitively, then walks Settings, ServiceSettings and
		/// TempPath from this.Replicator.
		/// </summary>
		public T GetConfiguration<T>(string ConfigKey)
		{
			T retVal = default(T);

			if (_cachedConfig.ContainsKey(ConfigKey))
				retVal = (T)_cachedConfig[ConfigKey];
			else
			{
				Queue<string> segments = new Queue<string>(ConfigKey.Split(new char[] { '.' }));
				string segment = segments.Dequeue();
				// Any other first segment leaves default(T), which is still cached under the key.
				if (!string.IsNullOrEmpty(segment) && segment.ToLower() == typeof(Lorvevex.Replicator.Replicator).Name.ToLower())
				{
					retVal = (T)getValue(segments, this.Replicator);
				}

				lock (_cachedConfig)
				{
					_cachedConfig[ConfigKey] = retVal;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Recurses one segment per call, returning the parent itself once the queue is empty.
		/// </summary>
		private object getValue(Queue<string> Segments, object Parent)
		{
			object ret = Parent;

			if (Segments.Count > 0)
			{
				string propName = Segments.Dequeue();
				// Lookup uses the default public binding and case-sensitive names; a property is
				// tried before a field, and a name matching neither gives null.
				PropertyInfo pi = Parent.GetType().GetProperty(propName);
				object curVal = null;
				if (pi != null)
					curVal = pi.GetValue(Parent, null);
				else
				{
					FieldInfo fi = Parent.GetType().GetField(propName);
					if (fi != null)
						curVal = fi.GetValue(Parent);
				}
				ret = getValue(Segments, curVal);
			}

			return ret;
		}
		#endregion

		/// <summary>
		/// Replaces the lock point derived by SetParentContext.
		/// </summary>
		public void SetLockPoint(IEntity LockParent)
		{
			Connection.LockPoint = LockParent;
		}

		/// <summary>
		/// Uses the parent container's repository id, or empty without a container, and passes no
		/// owner so the event id becomes the owner.
		/// </summary>
		public void LockEntity(int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded)
		{
			string RepositoryId = string.Empty;
			if (ParentContainer != null)
				RepositoryId = ParentContainer.RepositoryId;

			this.LockEntity(null, EventTypeId, LockGuid, LockString, IgnoreEvent, ForceAdded, RepositoryId);
		}

		/// <summary>
		/// Retrieve a new primary key for a new action and put a lock in the database
		/// </summary>
		public void LockEntity(Guid? LockOwnerId, int EventTypeId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, string RepositoryId)
		{

			// Stays -1 when no queue item is set.
			int serverId = -1;
			if (CurrentQueueItem != null)
			{
				Server server = CurrentQueueItem.Server;
				serverId = server.ServerID;
			}

			Guid WebApplicationId = Guid.Empty;

			Guid SiteId = Guid.Empty;

			if (ParentContainer != null)
			{
				if (ParentContainer is ReplicatorSiteEntity)
					WebApplicationId = ParentContainer.EntityId;
				else if (ParentContainer is IWebEntity)
					SiteId = ParentContainer.EntityId;
			}

			// A null lock string is sent as empty.
			if (LockString == null)
				LockString = string.Empty;



			// Family id comes from the package, then from its map, else stays empty;
			// ReplicationPackage must be non-null here.
			Guid LocalFamilyId = Guid.Empty;

			if (Event.ReplicationPackage.LocalFamilyId != Guid.Empty)
				LocalFamilyId = Event.ReplicationPackage.LocalFamilyId;
			else if (Event.ReplicationPackage.ReplicationMap != null)
				LocalFamilyId = Event.ReplicationPackage.ReplicationMap.LocalFamilyId;

			// Adaptive packages always lock with IgnoreEvent on, whatever the caller passed.
			if (Event.ReplicationPackage.Adaptive)
				IgnoreEvent = true;

			if (!LockOwnerId.HasValue)
				LockOwnerId = Event.EventID;

			// Origin id, capture time, web application name and queue set go with the lock
			// alongside the caller's values.
			this.Connection.Lock(LockOwnerId.Value, LocalFamilyId, Event.EventID,
				EventTypeId, RepositoryId,
				serverId, LockGuid, LockString,
				IgnoreEvent, ForceAdded,
				Event.OriginEventID, Event.OriginEventCaptureTime, Event.OriginWebApplicationName, Event.QueueSetName);
		}

		public virtual void AddEvent(IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			// Only with ForceAdd is this controller's map passed, so the queue recognises the
			// event; otherwise null is sent.
			Brabefen.Events.Interfaces.IReplicationMap reapplyMap = null;
			// If ForceAdd has been enabled, use our replication map instead. This allows the event queue to recognize the events.
			if (ForceAdd)
				reapplyMap = this.ReplicationMap;

			this.Connection.AddEvent(reapplyMap, OldEntity, Entity, EventGroup, EventTypeId, SourceData, ForceAdd, QueueSetName, ClassificationId);
		}

		/// <summary>
		/// Items are keyed by event id plus the given id in the package's bit bucket; the next
		/// overload writes the item to a file instead of returning bytes.
		/// </summary>
		public byte[] GetData(string Id)
		{		
			byte[] ret = null;
			ret = this.Event.ReplicationPackage.BitBucket.GetItem(this.Event.EventID, Id);
			return ret;
		}

		public void GetData(string Id, string FileDestination)
		{
			this.Event.ReplicationPackage.BitBucket.GetItem(this.Event.EventID, Id, FileDestination);
		}
		
		public void PutData(string Id, string ItemFileName, System.IO.Stream DataStream, bool ZipCompressed, short CompressionLevel)
		{
			// Ids are limited to MAX_DATA_ID_LENGTH characters, matching the GetData keys used
			// later.
			if (string.IsNullOrEmpty(Id) || Id.Length > MAX_DATA_ID_LENGTH)
				ReplicatorException.ThrowException(ResourceText.GetString("MAX_DATA_ID_LENGTH_EXCEEDED"), false);

			this.Event.ReplicationPackage.BitBucket.AddItem(this.Event.EventID, Id, ItemFileName, DataStream, ZipCompressed, CompressionLevel);
		}

		/// <summary>
		/// Only Warning and Skipped have an effect, and Skipped maps to MarkSystemSkipped rather
		/// than the conflict-path MarkSkipped.
		/// </summary>
		public void MarkStatus(Status Status, string StatusMessage)
		{
			switch (Status)
			{
				case Status.Warning:
					this.Event.MarkWarning(StatusMessage);
					break;
				case Status.Skipped:
					this.Event.MarkSystemSkipped(StatusMessage);
					break;
			}
		}

		public virtual void SaveEventDetails(Guid WebApplicationID, Guid ReplicationMapID,
			Guid SiteId, Guid WebId, Guid ListId, int ItemId, Guid ItemGuid, string ItemName,
			string UserLoginName)
		{
			// Without a config database nothing is recorded.
			if (this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase == null)
				return;

			// Stays Outbound if reading the package direction throws.
			Brabefen.Replicator.Interfaces.ReplicationDirection repDir = Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound;

			try
			{
				repDir = this.Event.ReplicationPackage.Direction;
			}
			catch { }

			//Log the Direction of the event's replication, how it was replicated, its operation type and any errors.
			try
			{
				ReplicatedEventsDAL repDAL = new ReplicatedEventsDAL(this.Replicator, this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

				Guid ClassificationId = Guid.Empty;

				string sequenceKey = string.Empty;
				long sequenceNumber = Int64.MinValue;
				int importServerId = -1;
				// One try covers all four reads, so if Classification throws, the sequence values
				// and import server id also keep their defaults: empty, Int64.MinValue and -1.
				try
				{
					ClassificationId = this.Event.ReplicationPackage.Classification.InternalId;
					sequenceKey = Event.ReplicationPackage.SequenceKey;
					sequenceNumber = Event.ReplicationPackage.SequenceNumber;
					importServerId = this.Event.ReplicationPackage.CurrentPackageConnection.ServerId;
				}
				catch { }

				// The DAL is disposed after the insert, and any failure in logging is swallowed so
				// it never interrupts event processing.
				using (repDAL)
				{
					repDAL.AddReplicatedEvent(
						this.Event.EventID, WebApplicationID, importServerId, ReplicationMapID,
						this.Event.PackageID, this.Event.EventType, this.Event.OriginEventCaptureTime,
						this.Event.OriginEventID, this.Event.OriginWebApplicationName, repDir,
						this.Event.EventDescription, this.Event.Status, this.Event.StatusMessage,
						this.Event.StatusDate, UserLoginName, SiteId, WebId, ListId,
						ItemId, ItemGuid, ItemName, this.Event.QueueSetName, ClassificationId,
						sequenceKey, sequenceNumber);
				}
			}
			catch
			{ }
		}
		#endregion

		#region IReplicatorEventController members

		#region Licensing

		private ReplicatorLicense _license;

		internal ReplicatorLicense License
		{
			get
			{
				// Loaded once per controller and reused by IsFeatureLicensed.
				if (_license == null)
				{
					_license = ReplicatorLicense.GetLicense();
				}
				return _license;
			}

		}

		/// <summary>
		/// Checks whether a feature is licensed.
		/// </summary>
		/// <param name="FeatureId"></param>
		/// <returns></returns>
		public bool IsFeatureLicensed(int FeatureId)
		{
			return this.License.IsEnabledFeature(FeatureId);
		}

		#endregion

		#region IDisposable Members

		public void Dispose()
		{}

		#endregion
	
		public string GetRemappedEntityName(string EntityName)
		{	
			string remapEntityName = EntityName;

			try
			{
				// Returns the name unchanged when there is no map, the name is empty or there are
				// no list mappings.
				if (this.Event.ReplicationMap != null && !string.IsNullOrEmpty(EntityName))
				{
					ListMappings listMappings = this.Event.ReplicationMap.GetListMappings();
					if (listMappings != null)
						remapEntityName = listMappings.GetRemappedListTitle(EntityName);
				}
			}
			catch
			{
				throw;
			}


			return remapEntityName;
		}

        /// <summary>
        /// Delegates to the map that ReplicationMap reads from the event.
        /// </summary>
        public bool ContainsEvent(Guid EventGroup, int EventId)
        {
			return this.ReplicationMap.ContainsEvent(EventGroup, EventId);
        }

        /// <summary>
        /// These wrappers key entities by URL or by parent id and need EntityRepository, and so
        /// Replicator, to be available.
        /// </summary>
        public void PutEntity(IEntity NewEntity, string ParentId)
        {
            EntityRepository.PutEntity(NewEntity, ParentId);
        }

        public void DeleteEntity(string Url, string ParentId)
        {
            EntityRepository.RemoveEntity(Url, ParentId);
        }

        public void DeleteEntitiesByParentId(string ParentId)
        {
            EntityRepository.RemoveEntitiesByParentId(ParentId);
        }

        public IEntity GetEntity(string Url, string ParentId)
        {
            return EntityRepository.GetEntity(Url, ParentId);
        }

        public List<IEntity> GetEntitiesByParentId(string ParentId)
        {
            return EntityRepository.GetEntitiesByParentId(ParentId);
        }

		public List<IEntity> GetEntitiesByParentIdAndClassId(string ParentId, Guid ClassId)
		{
			return EntityRepository.GetEntitiesByParentIdAndClassId(ParentId, ClassId);
		}

		/// <summary>
		/// Builds a zip named after the event id in the temp folder, holding a manifest with only
		/// this event's metadata element plus its attachments, and returns the zip's path.
		/// </summary>
		public string GenerateEventFocusedPackage(IListItemEntity NewListItemEntity)
		{
			// An existing zip for the event is deleted first; an IOException on delete is ignored,
			// leaving the old file in place for zipFiles.
			string zipFilePath = String.Format("{0}\\{1}.zip", this.Replicator.Settings.ServiceSettings.TempPath.TrimEnd('\\'), this.Event.EventID);
			if (File.Exists(zipFilePath))
			{
				try {
					File.Delete(zipFilePath);
				}
				catch (IOException) {}
			}
			List<ZipHelper.ZipFileDetails> fileDetails = new List<ZipHelper.ZipFileDetails>();
			
			// --- This portion of the code performs read and write of selected events meta data to a new file --- //
			XmlDocument doc = new XmlDocument();

			XmlReaderSettings readerSettings = new XmlReaderSettings { IgnoreWhitespace = true };
			// The folder and file name are joined directly, so PackageFolder must already end with
			// a separator.
			using (XmlReader reader = XmlReader.Create(this.Event.ReplicationPackage.PackageFolder + this.Event.ReplicationPackage.MetaDataFileName, readerSettings))
			{
				doc.Load(reader);
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("rep", "urn:Brabefen-Replicator/1");
				// Selects the Event element whose ID attribute equals this event's id in the rep
				// namespace.
				XmlNode events = doc.DocumentElement.SelectSingleNode(String.Format("rep:Events/rep:Event[@ID='{0}']",this.Event.EventID), nsmgr);
				// RemoveAll empties the document, but the selected node still belongs to it and
				// can be appended under the new root.
				doc.RemoveAll();
				XmlElement fileRoot = doc.CreateElement("rep", "Events", "urn:Brabefen-Replicator/1");
				fileRoot.AppendChild(events);
				doc.AppendChild(fileRoot);
				// The manifest is written to the temp folder under the fixed name before being
				// added to the file list.
				string manifestFilePath = String.Format("{0}\\{1}", this.Replicator.Settings.ServiceSettings.TempPath.TrimEnd('\\'), EVENT_FOCUSED_MANIFEST_FILE_NAME);
				doc.Save(manifestFilePath);
				ZipHelper.ZipFileDetails manifestFile = new ZipHelper.ZipFileDetails
				{
					FilePath = manifestFilePath,
					TargetName = String.Format("{0}", EVENT_FOCUSED_MANIFEST_FILE_NAME)
				};
				fileDetails.Add(manifestFile);
			}
			
			// -- Step 2: Add attachments if any to the `fileDetails` list.
			foreach (Brabefen.Entities.IAttachmentEntity item in NewListItemEntity.Attachments)
			{
				// Only the text after the last dot becomes the extension, so
				// "report.final.docx" gives ".docx" and a name with no dot gives none.
				string extension = item.EntityName.Contains(".") ? String.Format(".{0}", item.EntityName.Split('.').Last()) : string.Empty;
				// Example: ordinal 2 with extension ".pdf" gives the event id followed by "2.pdf",
				// used both on disk and as the zip entry name.
				string savelocation = String.Format("{0}\\{1}{2}{3}", this.Replicator.Settings.ServiceSettings.TempPath.TrimEnd('\\'), this.Event.EventID, item.Ordinal, extension);
				// Attachment bytes come through OperationHost, so a replacement host serves them
				// instead of this controller.
				this.OperationHost.GetData(item.Key, savelocation);
				ZipHelper.ZipFileDetails attachmentFile = new ZipHelper.ZipFileDetails
				{
					FilePath = savelocation,
					TargetName = String.Format("{0}{1}{2}", this.Event.EventID, item.Ordinal, extension)
				};
				fileDetails.Add(attachmentFile);
			}
			//Finally zip file
			ZipHelper.zipFiles(fileDetails, zipFilePath, string.Empty, string.Empty, false, true);
			// Only the temporary inputs are deleted; IOException is ignored, and the zip itself is
			// left for the caller.
			foreach (var item in fileDetails)
			{
				if (File.Exists(item.FilePath)) {
					try {
						File.Delete(item.FilePath);
					}
					catch (IOException) {}
				}
			}

			return zipFilePath;
		}
		#endregion
	}
}
