/*
 * Adapts a SharePoint server-object-model publish server to IConnection. It resolves repository
 * ids and URLs into site, web, list and folder entities, and finds the replication map that
 * governs each container. It also records events and item locks in replicator databases, and
 * routes entity fill, create, update, delete and find calls to operation classes registered by
 * entity type name. CreateConnection picks a version-specific subclass through reflection and then
 * binds the publish server, which most members reach through the lazily loaded PublishServer
 * property. Two dictionaries cache maps and entities until Dispose clears them. Lock writes to the
 * databases derived from LockPoint, and Unlock empties that set so the next read rebuilds it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;
using Unity;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Brabefen.Entities;
using Brabefen.Entities.SOM;
using Brabefen.EntityOperations.Interfaces;
using Brabefen.EntityOperations.SOM;
using Brabefen.KPI;
using Brabefen.Replicator.Entities;
using Brabefen.Replicator.EntityOperations;
using Brabefen.Replicator.Utilities;
using Brabefen.Licensing;
using Brabefen.Replicator;
using SP = Microsoft.SharePoint;
using Lorvevex.Common;
using Lorvevex.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.Utilities.Databases;
using Lorvevex.Replicator.Utilities.Settings;
using Brabefen.Replicator.Interfaces.ReplicationMaps;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.SharePointEvents;
using Brabefen.Connections;
using Brabefen.Connections.SOM;
using IReplicationMap = Brabefen.Events.Interfaces.IReplicationMap;
using IEvent = Brabefen.Events.Interfaces.IEvent;

namespace Brabefen.Connections.SOM
{
	/// <summary>
	/// Implements IConnection for the server object model. Both constructors are non-public, so
	/// instances come from CreateConnection. A derived class loaded by reflection can override
	/// loadOperationsContainer and getWebByURL, the only two virtual members here.
	/// </summary>
	public class Connection : IConnection, IDisposable
	{
		/// <summary>
		/// Values are the UI versions of the SharePoint releases: 3 for 2007 (major version 12), 4 for
		/// 2010 (major version 14) and 15 for 2013 (major version 15).
		/// </summary>
		public enum UIVersions
		{
			WSS3 = 3,
			MSF4 = 4,
			MSF15 = 15
		}
		
		/// <summary>
		/// Rights the item editor must hold on the target list before SetUserContext reopens the
		/// site and web as that editor. If DoesUserHavePermissions denies them or throws
		/// SPException, the site is refreshed without switching users.
		/// </summary>
		protected const SPBasePermissions MINUSERIMPERSONATEPERMMASK = SPBasePermissions.AddListItems | SPBasePermissions.EditListItems | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout | SPBasePermissions.AddAndCustomizePages;

		/// <summary>
		/// Returned by PlatformName, so the platform is named by a fixed string rather than by
		/// anything read from the farm.
		/// </summary>
		protected const string PLATFORM_NAME_STRING = "SOM";

		/// <summary>
		/// Internal name of the list field that GetRecycleBinItemGuid looks up. The field's
		/// database column is then matched with a LIKE prefix on the deleted item's ReplicatorId.
		/// </summary>
		internal const string LISTITEMIDFIELDNAME = "ParentListItemID";

		// cache maps by owner Id so only one requests are made for each retrieval
		Dictionary<String, IReplicationMap> _mapCache = new Dictionary<string, IReplicationMap>();

		// cache entities by Repository Id so only one requests are made for each retrieval
		Dictionary<string, IEntity> _entityCache = new Dictionary<string, IEntity>();
		
		/// <summary>
		/// Set by CreateConnection through setPublishServer, or loaded on first read of
		/// PublishServer. Lock, AddEvent, MatchEvents, CreatePackages, LookForChanges and the
		/// event-matching helpers read this field directly, so the server must be bound before they
		/// run.
		/// </summary>
		private PublishServer _publishServer;
		/// <summary>
		/// This field and the three below are filled the first time their properties are read and
		/// kept for the life of the instance; nothing here resets them.
		/// </summary>
		private ConfigDatabase _sharepointConfigDB;
		private ReplicatorDatabase _replicatorConfigDatabase;
		private SupportedWebPartsCollection _SupportedWebPartsCollection;
		private SPWebApplication _webApplication;
		
		/// <summary>
		/// Null until MaxUIVersion is first read; the farm's major version is mapped once and
		/// reused after that.
		/// </summary>
		private UIVersions? _maxUIVersion;
		
		/// <summary>
		/// Dirty flag for LockDatabases. It is set whenever LockPoint is assigned or
		/// clearLockDatabases runs, and cleared only after a rebuild finishes without throwing.
		/// </summary>
		private bool _lockParentChanged = false;
		/// <summary>
		/// Once created, this list object is cleared and refilled rather than replaced. A reference
		/// obtained earlier from LockDatabases therefore sees every later rebuild and clear.
		/// </summary>
		private List<ReplicatorDatabase> _lockDatabases;

		/// <summary>
		/// Passed to the protected constructor, or taken from the server's entity on first read of
		/// RepositoryEntity. The PublishServer getter uses its EntityId to load the server when
		/// none was bound.
		/// </summary>
		private IRepositoryEntity _repositoryEntity;

		private IEntity _lockPoint;

		/// <summary>
		/// Unity Container to store Operations for creating, filling, updating, and deleting Entities
		/// User can register new types of Entities and Operations to this Container or override existing
		/// </summary>
		/// <remarks>
		/// This container should only be accessed through methods such as:
		///   CreateEntity
		///   FillEntity
		///   RegisterType
		///   UpdateEntity
		///   DeleteEntity
		///   FetchEntity
		/// </remarks>
		protected IUnityContainer _operationsContainer;

        #region Constructors

		/// <summary>
		/// Used by CreateConnection for farm versions without a dedicated assembly. The reflection
		/// path passes the entity as the single constructor argument with NonPublic binding, so a
		/// non-public derived constructor with this signature is found.
		/// </summary>
		protected Connection(IRepositoryEntity Entity)
		{
			_repositoryEntity = Entity;
			
			// loadOperationsContainer is virtual, so a derived override runs here, before the
			// derived class's own constructor body. Such an override cannot rely on anything that
			// constructor sets.
			loadOperationsContainer();
		}

		/// <summary>
		/// Casts to SPPublishServer, so any other PublishServer subtype throws
		/// InvalidCastException. A null argument passes and leaves the field null.
		/// </summary>
		private Connection(PublishServer PublishServer)
		{
			_publishServer = (SPPublishServer)PublishServer;
			
			loadOperationsContainer();
		}
		
		/// <summary>
		/// Picks the implementation from the farm's major version. MSF40 gets a type from the
		/// assembly returned by GetAssembly, MSF15 and MSF16 share a type from GetMSF15Assembly,
		/// and every other version uses this base class. The result is then cast to Connection to
		/// bind the server, so any reflected type must derive from it.
		/// </summary>
		public static IConnection CreateConnection(IRepositoryEntity Entity, PublishServer PublishServer = null)
		{
			IConnection instance = null;
			Assembly assemblyMSF = null;
			switch (WSSVersionHelper.GetMajorVersion)
			{
				case Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.MSF40:
				{
					assemblyMSF = WSSVersionHelper.GetAssembly();
					// The true argument makes the type-name lookup ignore case. The binding flags
					// include non-public instance constructors, and the object array supplies the
					// constructor's only argument.
					instance = (IConnection)assemblyMSF.CreateInstance("Brabefen.Replicator.WSS40.Connections.SOMConnection", true, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Object[] { Entity }, null, null);
					break;
				}
				case Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.MSF15:
				// MSF16 falls through to the MSF15 case and therefore loads the same assembly and
				// type name.
				case Brabefen.Replicator.Utilities.WSSVersionHelper.SharePointVersion.MSF16:
				{
					assemblyMSF = WSSVersionHelper.GetMSF15Assembly();
					instance = (IConnection)assemblyMSF.CreateInstance("Brabefen.MSF15.Connections.SOMConnection", true, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Object[] { Entity }, null, null);
					break;
				}
				default:
				{
					// Any version not named above, including versions added to the enum later,
					// gets the base Connection.
					instance = new Connection(Entity);
					break;
				}
			}
			
			// Assembly.CreateInstance returns null instead of throwing when the named type is
			// absent, and this check turns that into an exception.
			if (instance == null)
				throw new Exception("Unable to create connection.");
			
			((Connection)instance).setPublishServer(PublishServer);
			// With a server given, the server is pointed back at this connection, so each
			// references the other. With null, the PublishServer getter loads the server later
			// from the repository entity.
			if (PublishServer != null)
				PublishServer.Connection = instance;
			
			return instance;
		}
		
		/// <summary>
		/// Plain assignment with no type check. The PublishServer getter still casts the field to
		/// SPPublishServer on every read, so another subtype fails there instead.
		/// </summary>
		protected void setPublishServer(PublishServer PublishServer)
		{
			_publishServer = PublishServer;
		}
		
		#endregion

		#region Properties

		/// <summary>
		/// Loads the server on first read by asking a new Replicator for the server whose ID equals
		/// the repository entity's EntityId. With neither a bound server nor a repository entity it
		/// throws a plain Exception, so every member that goes through this property fails the same
		/// way on an unbound connection.
		/// </summary>
		public SPPublishServer PublishServer
		{
			get
			{
				if (_publishServer == null)
				{
					// The thrown Exception carries no message; it is the only signal that the
					// connection holds neither a server nor an entity.
					if (_repositoryEntity == null)
						throw new Exception();

					Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();
					_publishServer = (SPPublishServer)replicator.PublishServers.GetPublishServerByID(_repositoryEntity.EntityId, true);
				}

				return (SPPublishServer)_publishServer;
			}
		}

		public Guid Id
		{
			get { return PublishServer.ID; }
		}

		public string PlatformPath
		{
			get { return PublishServer.Url; }
		}

		/// <summary>
		/// Fixed root path. FetchEntityByURL substitutes it for a null URL when the web application
		/// container is requested.
		/// </summary>
		public string RootContainerUrl
		{
			get { return "/"; }
		}

		public IEntity RootContainerEntity
		{
			get { return PublishServer.Entity; }
		}
		
		/// <summary>
		/// Looks up the web application whose Id equals the publish server's ID in the farm's
		/// content service. A null result is not remembered, so the lookup repeats on the next
		/// read.
		/// </summary>
		public SPWebApplication SPWebApplication
		{
			get
			{
				if (_webApplication == null)
				{
					var contentService = SPWebService.ContentService;
					_webApplication = contentService.WebApplications[Id];
				}
				return _webApplication;
			}
		}
		
		public UIVersions MaxUIVersion
		{
			get
			{
				// Major 12 and 14 map to the UI versions 3 and 4. Enum.Parse accepts the numeric
				// string, so major 15 maps to MSF15. Any other major parses to its raw number.
				if (_maxUIVersion == null)
				{
					int majorVersion = WSSVersionHelper.SharePointVersionNumber.Major;
					if (majorVersion == 12)
						_maxUIVersion = UIVersions.WSS3;
					else if (majorVersion == 14)
						_maxUIVersion = UIVersions.MSF4;
					else
						_maxUIVersion = (UIVersions)Enum.Parse(typeof(UIVersions), majorVersion.ToString());
				}
				return (UIVersions)_maxUIVersion;
			}
		}

		/// <summary>
		/// Returns the databases that Lock, Unlock and AddEvent's fallback branch write to. The
		/// list is rebuilt on first read or after LockPoint changes. No lock point gives every
		/// content database of this connection's server, and a publish server gives that server's
		/// content databases. A site, web, list or folder gives the single database that
		/// PublishServer.GetDatabaseForEntity returns for it.
		/// </summary>
		public List<ReplicatorDatabase> LockDatabases
		{
			get
			{
				if (_lockParentChanged || _lockDatabases == null)
				{
					// Clearing instead of replacing keeps callers that hold the old reference in
					// step with the new contents.
					if (_lockDatabases == null)
						_lockDatabases = new List<ReplicatorDatabase>();
					else
						_lockDatabases.Clear();
					
					if (LockPoint == null)
					{
						// The Contains check keeps each database object once, even if the
						// dictionary holds it under more than one key.
						foreach (ReplicatorDatabase db in PublishServer.ReplicatorContentDatabases.Values)
						{
							if (!_lockDatabases.Contains(db))
								_lockDatabases.Add(db);
						}
					}
					else if (LockPoint is PublishServer)
					{
						SPPublishServer ps = (SPPublishServer)LockPoint;
						foreach (ReplicatorDatabase db in ps.ReplicatorContentDatabases.Values)
						{
							if (!_lockDatabases.Contains(db))
								_lockDatabases.Add(db);
						}
					}
					else if (LockPoint is ReplicatorSiteEntity || LockPoint is ReplicatorWebEntity || LockPoint is ReplicatorListEntity || LockPoint is ReplicatorFolderEntity)
					{
						// A null result adds nothing and leaves the list empty, so Lock and the
						// AddEvent fallback then write to no database for this lock point.
						ReplicatorDatabase db = PublishServer.GetDatabaseForEntity(LockPoint);
						
						if (db != null && !_lockDatabases.Contains(db))
							_lockDatabases.Add(db);
					}
					else
						ReplicatorException.ThrowException("Lock database not set.", false);
					
					// Reached only when the rebuild did not throw; after a throw the flag stays
					// set and the next read tries again.
					_lockParentChanged = false;
				}
				
				return _lockDatabases;
			}
		}
		
		/// <summary>
		/// Falls back to the bound server's Entity, and returns null when neither a repository
		/// entity nor a server has been set.
		/// </summary>
		public IRepositoryEntity RepositoryEntity
		{
			get
			{
				if (_repositoryEntity == null)
					_repositoryEntity = (IRepositoryEntity)_publishServer?.Entity;
				
				return _repositoryEntity;
			}
		}

		/// <summary>
		/// The 'parent' entity to begin locking from.
		/// When set to null, will lock the entire content database.
		/// When set to publish server, will lock all content databases under the server.
		/// When set to site, web, or list, will attempt to lock just the content database associated with the enity.
		/// </summary>
		public IEntity LockPoint
		{
			get { return _lockPoint; }
			// Any assignment marks the database list dirty, even one that assigns the current
			// value, so the next LockDatabases read recomputes it.
			set
			{
				_lockPoint = value;
				_lockParentChanged = true;
			}
		} 

		public string PlatformName
		{
			get { return PLATFORM_NAME_STRING; }
		}

		/// <summary>
		/// Returns the local farm's build version, or the default Version (0.0) when the farm
		/// cannot be read, rather than throwing.
		/// </summary>
		public Version PlatformVersion
		{
			get
			{
				var version = new Version();
				try
				{
					version = SPFarm.Local.BuildVersion;
				}
				catch
				{
					//ignored
				}
				return version;
			}
		}		//Brings back the build number/version of a SharePoint server: Example version: 14.0.6106.5001

		/// <summary>
		/// Opens the farm configuration database through SPGlobalAdmin under admin impersonation,
		/// wraps it and caches the wrapper. The finally block reverts the identity even when
		/// opening fails or the null check throws.
		/// </summary>
		public ConfigDatabase SharePointConfigDatabase
		{
			get
			{
				if (_sharepointConfigDB == null)
				{
					try
					{
						// Impersonation starts before SPGlobalAdmin is created, so the
						// configuration database is opened as the admin account.
						PublishServer.Replicator.Impersonator.ImpersonateAdmin();
						using (SPGlobalAdmin spAdmin = new SPGlobalAdmin())
						{
							SPConfigDatabase configDB = spAdmin.ConfigDatabase;
							if (configDB == null)
								ReplicatorException.ThrowException(ResourceText.GetString("ERR_UNABLE_TO_OPEN_SHAREPOINT_CONFIG_DB"), true);

							_sharepointConfigDB = new ConfigDatabase(configDB);
						}
					}
					finally
					{
						PublishServer.Replicator.Impersonator.RevertToPreviousIdentity();
					}
				}

				return _sharepointConfigDB;
			}
		}

		/// <summary>
		/// Builds the replicator configuration store from the server and database name of the
		/// SharePoint configuration database. This getter impersonates the admin account itself. On
		/// first use, the SharePointConfigDatabase read inside runs its own impersonate-and-revert
		/// pair.
		/// </summary>
		public ReplicatorDatabase ReplicatorConfigDatabase
		{
			get
			{
				if (_replicatorConfigDatabase == null)
				{
					try
					{
						PublishServer.Replicator.Impersonator.ImpersonateAdmin();
						string serverName = SharePointConfigDatabase.ServerName;
						string dbName = SharePointConfigDatabase.Name;
						_replicatorConfigDatabase = new ReplicatorDatabaseConfig(serverName, dbName, true);
					}
					finally
					{
						PublishServer.Replicator.Impersonator.RevertToPreviousIdentity();
					}
				}
				return _replicatorConfigDatabase;
			}
		}

		/// <summary>
		/// Loads the supported web part list from the replicator configuration database on first
		/// use. ApplicationException is rethrown with throw;, which keeps the original stack trace.
		/// Other exceptions pass straight through.
		/// </summary>
		public SupportedWebPartsCollection SupportedWebParts
		{
			get
			{
				try
				{
					if (_SupportedWebPartsCollection == null)
						_SupportedWebPartsCollection = new SupportedWebPartsCollection(PublishServer.Replicator, ReplicatorConfigDatabase, null);
					return _SupportedWebPartsCollection;
				}
				catch (ApplicationException ex)
				{
					Exception exception = null;
					if (ex.InnerException != null)
					{
						exception = ex.InnerException;
					}
					throw;
				}
			}
		}
		
		/// <summary>
		/// Both remapping flags read and write the publish server's settings, so a change is shared
		/// with anything else that holds that server.
		/// </summary>
		public bool ReMapUserToContainerOwner
		{
			get { return PublishServer.ReMapUserToSiteOwner; }
			set { PublishServer.ReMapUserToSiteOwner = value; }
		}

		public bool ReMapUserLookup
		{
			get { return PublishServer.ReMapUserLookup; }
			set { PublishServer.ReMapUserLookup = value; }
		}
		#endregion
		
		public void RemapUser(IUserEntity UserEntity)
		{
			//get the entity reference
			ReplicatorUserEntity userEntity = (ReplicatorUserEntity)UserEntity;

			// initialize
			UserMapping userMapping = null;
			string domain = String.Empty;
			string userName = UserEntity.EntityName;

			//search by name first
			userMapping = PublishServer.GetUserMapping(userName);

			// if we didn't find it search by user name
			if (userMapping == null)
				userMapping = PublishServer.GetUserMapping(userEntity.UserName);

			// if we found a mapping then modify the incoming user name to use the mapped user
			if (userMapping != null)
			{
				string submittedUser;
				submittedUser = userMapping.NewUser;

				if (submittedUser != null && submittedUser.Length > 0)
				{
					domain = submittedUser;
					// Only the first two parts are used: A\B\C gives Domain A and UserName B.
					string[] parts = submittedUser.Split('\\');
					if (parts.Length > 1)
					{
						userEntity.Domain = parts[0];
						domain = parts[1];
					}

					userEntity.UserName = domain;
				}
			}

		}
		
		#region Public methods

		public void Initialize()
		{
			throw new NotImplementedException();
		}

		public void InitializeFromConnectionString(string ConnectionString)
		{
		}

		public void TearDown()
		{
			throw new NotImplementedException();
		}
		
		/// <summary>
		/// Looks up another publish server by URL and returns the connection attached to it. Any
		/// failure becomes a null result unless ThrowException is true, including a lookup that
		/// yields no server. An empty URL throws either way.
		/// </summary>
		public IConnection FetchConnectionByURL(string URL, bool ThrowException)
		{
			if (String.IsNullOrEmpty(URL))
				throw new ArgumentException(String.Empty, "URL");
			
			IConnection returnValue = null;
			try
			{
				// A null server makes the next line throw, and the catch treats that like any
				// other failure.
				PublishServer server = PublishServer.Replicator.PublishServers.GetPublishServerByURL(URL);
				returnValue = server.Connection;
			}
			catch
			{
				if (ThrowException)
					throw;
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// A null URL is accepted only for the web application type, where it becomes
		/// RootContainerUrl, and that type returns the server's entity without a lookup. Every
		/// other type goes to findEntity by URL. Lookup failures give null unless ThrowException is
		/// set, but the argument check before the try always throws.
		/// </summary>
		public IEntity FetchEntityByURL(IEntity ParentContainter, string URL, LogicalContainerType ContainerType, bool ThrowException)
		{
			if (URL == null)
			{
				if (ContainerType != LogicalContainerType.WebApplication)
					throw new ArgumentException(String.Empty, "URL");
				
				URL = RootContainerUrl;
			}
			
			IEntity returnValue = null;
			
			try
			{
				if (ContainerType == LogicalContainerType.WebApplication)
				{
					returnValue = PublishServer.Entity;
				}
				else
				{
					returnValue = findEntity(null, URL, ContainerType);
				}
			}
			catch
			{
				if (ThrowException)
					throw;
			}
			
			return returnValue;
		}
		
		/// <summary>
		/// Resolves a site;web;list;folder id through findEntity and its cache. A null id throws
		/// even when ThrowException is false. An empty id returns the publish server's root entity,
		/// because findEntity starts from that entity and skips the site search for an empty id.
		/// </summary>
		public IEntity FetchEntityByRepositoryId(string RepositoryId, bool ThrowException)
		{
			if (RepositoryId == null)
				throw new ArgumentException(String.Empty, "RepositoryId");
			
			IEntity returnValue = null;
			
			try
			{
				returnValue = findEntity(RepositoryId, null, LogicalContainerType.Unknown);
			}
			catch
			{
				if (ThrowException)
					throw;
			}
			
			return returnValue;
		}
        
        /// <summary>
        /// Finds the map for the container named by a repository id within one family. A
        /// KeyNotFoundException from the entity lookup is replaced with a resource message.
        /// FetchEntityByRepositoryId swallows failures when ThrowException is false, so the
        /// replacement happens only when it is true. Otherwise a missing container reaches
        /// FetchMapByEntityContainer as null and gives null.
        /// </summary>
        public IReplicationMap FetchMapByRepositoryId(string RepositoryId, Guid FamilyId, bool ThrowException)
        {
	        if (RepositoryId == null)
		        throw new ArgumentException(String.Empty, "RepositoryId");
	        if (FamilyId == Guid.Empty)
		        throw new ArgumentException(String.Empty, "FamilyId");
	        
					IEntity EventContainer = null;
					// String.Empty selects the server root directly, with no entity lookup.
					if (RepositoryId != String.Empty)
					{
						try
						{
							EventContainer = FetchEntityByRepositoryId(RepositoryId, ThrowException);		
						}
						catch (KeyNotFoundException)
						{
							throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_EVENT_CONTAINER"));	
						}
					}
					else
					{
						EventContainer = PublishServer.Entity;
					}
					
					return FetchMapByEntityContainer(EventContainer, FamilyId, ThrowException);
        }
        
        /// <summary>
        /// This overload rejects list items posing as folders; matchSharePointEventsToMaps calls
        /// the four-argument form with false instead.
        /// </summary>
        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException)
        {
	        return FetchMapByEntityContainer(EventContainer, FamilyId, ThrowException, true);
        }

        /// <summary>
        /// Finds or derives the map that governs a container within a family. The cache key joins
        /// the container's RepositoryId and the family id with a colon, for example S;W;L:F. On a
        /// miss, findMapFamily picks the family and findMap walks up the parents until some
        /// ancestor has a map. If the map is anchored on an ancestor, the family's map collection
        /// adds a map for this container based on it, and that map is returned and cached. Null
        /// results are not cached, so a miss is looked up again on every call.
        /// </summary>
        public IReplicationMap FetchMapByEntityContainer(IEntity EventContainer, Guid FamilyId, bool ThrowException, bool excludeFolders)
        {
	        if (EventContainer == null)
	        {
		        if (ThrowException)
			        throw new ArgumentNullException("EventContainer");
		        return null;
	        }
	        
	        // reject if folder
	        if (excludeFolders && EventContainer is ReplicatorFolderEntity)
	        {
		        ReplicatorFolderEntity folder = (ReplicatorFolderEntity)EventContainer;
		        // For a folder backed by a list item, the helper decides whether it is a real
		        // folder, and if not, no map is returned. Folders without an item are not checked.
		        if (folder.GetSPFolder().Item != null)
		        {
			        // check if sub folder
			        ListItemHelper helper = ListItemHelper.getListItemHelper();
			        if (!helper.IsFolder(folder.GetSPFolder()))
			        {
				        return null; // reject
			        }
		        }
	        }
	        
	        // determine cache key
	        string cacheKey = string.Format("{0}:{1}", EventContainer.RepositoryId, FamilyId);
	        
	        // check cache
	        if (_mapCache.ContainsKey(cacheKey))
	        {
		        // A cached map is returned before any family lookup, even when ThrowException is
		        // true.
		        return _mapCache[cacheKey];
	        }
					
					ReplicationMap returnValue = null;
					
					// With ThrowException false, a missing family gives null. With true,
					// findMapFamily throws when no family matches, or when several share the id
					// and none holds a map for the container.
					ReplicationMapFamily mapFamily = findMapFamily(EventContainer, FamilyId, ThrowException);
					if (mapFamily != null)
					{
						ReplicationMap retVal = findMap(mapFamily, EventContainer);
						
						if (retVal != null)
						{
							// A differing anchor means the map came from an ancestor during
							// findMap's walk up the parents.
							if (retVal.AnchorRepositoryId != EventContainer.RepositoryId)
							{
								// update cache key
	                            cacheKey = string.Format("{0}:{1}", EventContainer.RepositoryId, FamilyId);
	                            
								if (EventContainer != null && retVal.AnchorRepositoryId != EventContainer.RepositoryId)
								{
									returnValue = mapFamily.AllReplicationMaps.Add(mapFamily, EventContainer, retVal);
								}
								else
								{
									returnValue = retVal;
								}
							}
							else
							{
								returnValue = retVal;
							}
							
							// add to repository id cache
							if (returnValue != null)
							{
	                            // The first map stored under a key is kept; a later result for the
	                            // same key does not overwrite it.
	                            if (!_mapCache.ContainsKey(cacheKey))
								{
								    _mapCache[cacheKey] = returnValue;
		                        }
							}
						}
						
						// This not-found exception is raised only when a family was found but no
						// map resolved for the container.
						if (returnValue == null && ThrowException)
						{
							throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
						}
					}
					
					return returnValue;
				}

        /// <summary>
        /// Collects one map per family on the server, in the order AllReplicationMapFamilies
        /// enumerates them, and skips families with no map for the container. ThrowException is
        /// false, so failures shrink the list instead of throwing. Item-backed folders that the
        /// helper does not treat as folders give an empty list.
        /// </summary>
        public IList<IReplicationMap> FetchMapsByEntityContainer(IEntity EventContainer)
        {
            List<IReplicationMap> returnValue = new List<IReplicationMap>();

            foreach (ReplicationMapFamily family in PublishServer.AllReplicationMapFamilies)
            {
                IReplicationMap returnMap = FetchMapByEntityContainer(EventContainer, family.Id, false);
                if (returnMap != null)
                    returnValue.Add(returnMap);
            }

            return returnValue;
        }

        /// <summary>
        /// Returns a map family corresponding to <paramref name="FamilyId"/>. If there's multiple map families with the same GUID, method looks for a family that contains a map corresponding to entity <paramref name="EventContainer"/>.
        /// </summary>
        /// <param name="EventContainer"></param>
        /// <param name="FamilyId"></param>
        /// <param name="ThrowException"></param>
        /// <returns></returns>
        private ReplicationMapFamily findMapFamily(IEntity EventContainer, Guid FamilyId, bool ThrowException)
        {
	        // Several families can share one FamilyId. A single match is returned without checking
	        // whether it holds a map for the container.
	        List<Brabefen.Replicator.Interfaces.IReplicationMapFamily> mapFamilies = PublishServer.AllReplicationMapFamilies.GetMapFamilies(FamilyId);
	        ReplicationMapFamily mapFamily = null;
	        if (mapFamilies.Count == 1)
		        mapFamily = (ReplicationMapFamily)mapFamilies[0];
	        else
	        {
		        // The loop does not stop at the first hit, so when more than one family has a map
		        // for the container, the last one enumerated wins. With no families at all, the
		        // result is null and, if requested, the not-found exception is thrown.
		        foreach (ReplicationMapFamily family in mapFamilies)
		        {
			        ReplicationMap retVal = findMap(family, EventContainer);
        			
			        if (retVal != null)
				        mapFamily = family;
		        }

		        if (mapFamily == null && ThrowException)
			        throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_REP_MAP"));
	        }
	        
	        return mapFamily;
        }

        /// <summary>
        /// Looks for a map on the entity, then on its parent, recursively, and returns null when
        /// the chain runs out. For example, a list with no map falls back to its web, then its
        /// site, then the server entity, stopping at the first one that has a map.
        /// </summary>
        private ReplicationMap findMap(ReplicationMapFamily MapFamily, IEntity Entity)
        {
	        if (Entity == null)
		        return null;
	        
	        ReplicationMap retVal = (ReplicationMap)MapFamily.AllReplicationMaps.GetMapForEntity(Entity, false);

	        if (retVal == null)
	        {
		        // A missing ParentEntity is loaded from ParentRepositoryId and stored on the
		        // passed entity, so the caller's object gains a parent as a side effect. A failed
		        // load leaves the parent null and ends the walk.
		        if (Entity.ParentEntity == null && !string.IsNullOrEmpty(Entity.ParentRepositoryId))
		        {
			        Entity.ParentEntity = FetchEntityByRepositoryId(Entity.ParentRepositoryId, false);
		        }
		        
		        retVal = findMap(MapFamily, Entity.ParentEntity);
	        }
	        
	        return retVal;
        }

        /// <summary>
        /// Resolves a site, web, list or folder from either a repository id of semicolon-separated
        /// GUIDs or a URL plus container type. The &gt; comparisons treat LogicalContainerType as
        /// ordered from outer to inner container. Each level is entered when the requested type
        /// lies deeper or when the id supplies that level's GUID. Each level found replaces the
        /// result, so the deepest level reached is returned.
        /// </summary>
        private IEntity findEntity(string RepositoryId, string DestinationUrl, LogicalContainerType ContainerType)
        {
	        // For example, an id with type Unknown is valid. An id with type List throws because
	        // ids need Unknown, and a URL with type Unknown throws because URLs need a type.
	        if (RepositoryId == null && DestinationUrl == null)
		        throw new ArgumentException("RepositoryId or DestinationUrl must be specified.");
	        if (!String.IsNullOrEmpty(RepositoryId) && ContainerType != LogicalContainerType.Unknown)
		        throw new ArgumentException("RepositoryId. ContainerType must be unknown.");
	        if (!String.IsNullOrEmpty(DestinationUrl) && ContainerType == LogicalContainerType.Unknown)
		        throw new ArgumentException("DestinationUrl. ContainerType cannot be unknown.");

	        // check cache
	        if (RepositoryId != null)
	        {
		        // The cache is keyed by each entity's own RepositoryId, as stored at the end of
		        // this method, so a requested id written differently from the stored one misses.
		        if (_entityCache.ContainsKey(RepositoryId))
		        {
			        return _entityCache[RepositoryId];
		        }
	        }

					IEntity returnValue = null;

		      // initial
					if (ContainerType == LogicalContainerType.WebApplication || ContainerType == LogicalContainerType.Unknown)
					{
						// Other types start from null, so a URL lookup whose site is not found
						// returns null rather than the root.
						returnValue = PublishServer.Entity;
					}
					
					// do the rest
					if (ContainerType != LogicalContainerType.WebApplication && RepositoryId != String.Empty)
					{
						// parameterize
						String url = DestinationUrl?.Replace("%20", " ");
								
						// parse Id
						Guid siteId = Guid.Empty;
						// A missing segment, or one that is not a valid GUID, is left as
						// Guid.Empty with no error. That level is then looked up by URL only when
						// the container type asks for it.
						Guid webId = Guid.Empty;
						Guid listId = Guid.Empty;
						Guid folderId = Guid.Empty;
						string[] ids = null;
						if (!String.IsNullOrEmpty(RepositoryId))
						{
							ids = RepositoryId.Split(';');
							if (ids.Length > 0)
							{
								try
								{
									siteId = new Guid(ids[0]);
								}
								catch
								{
								}
								
								if (ids.Length > 1)
								{
									try
									{
										webId = new Guid(ids[1]);
									}
									catch
									{
									}
									
									if (ids.Length > 2)
									{
										try
										{
											listId = new Guid(ids[2]);
										}
										catch
										{
										}
										
										if (ids.Length > 3)
										{
											try
											{
												folderId = new Guid(ids[3]);
											}
											catch
											{
											}
										}
									}
								}
							}
						}
						
						// create reference entities
						SiteOperations oper = new SiteOperations();
						// The site lookup is delegated to SiteOperations.FindEntity. The reference
						// entity carries the parsed site id if any, the raw URL, and
						// UrlTargetsSite when a site collection was requested.
						oper.Connection = this;
						
						ReplicatorSiteEntity refSite = new ReplicatorSiteEntity();
						refSite.ParentRepositoryId = String.Empty;
						refSite.ParentEntity = PublishServer.Entity;
						if (siteId != Guid.Empty)
							refSite.RepositoryId = siteId.ToString();
						refSite.Url = DestinationUrl;
						if (ContainerType == LogicalContainerType.SiteCollection)
							refSite.UrlTargetsSite = true;

						// get Site
						refSite = (ReplicatorSiteEntity)oper.FindEntity(PublishServer.Entity, refSite, null);
						// For an id lookup (type Unknown), a missing site is an error carrying
						// ParentContextMissing and the id. URL lookups fall through and return
						// null.
						if (refSite == null && ContainerType == LogicalContainerType.Unknown)
						{
							ReplicatorException findException = new ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_CONTAINER", new Object[] { DestinationUrl }) + " RepositoryId=" + ((!String.IsNullOrEmpty(RepositoryId)) ? RepositoryId.ToString() : String.Empty));
							findException.Number = ReplicatorException.ErrorNumber.ParentContextMissing;
							throw findException;
						}
						
						if (refSite != null)
						{
							returnValue = refSite;
							
							// get Web
							if (ContainerType > LogicalContainerType.SiteCollection || webId != Guid.Empty)
							{
								ReplicatorWebEntity refWeb = null;
								// A parsed web id takes precedence over the URL.
								if (webId != Guid.Empty)
								{
									refWeb = getWebByID(refSite, webId);
								}
								else
								{
									refWeb = getWebByURL(refSite, url, ContainerType);
								}
								
								if (refWeb != null)
								{
									returnValue = refWeb;
									
									// replace url
									if (url != null)
									{
										if (url.StartsWith("http", StringComparison.CurrentCultureIgnoreCase))
										{
											// standardize the web url
											string webUrl = refWeb.GetSPWeb().Url;
                                            if (url != null && !url.StartsWith("/") && webUrl.StartsWith("/"))
                                                webUrl = webUrl.Substring(1);

                                            // remove root site part of url
											url = (url != null && url.ToLower().Equals(webUrl.ToLower()))
												      ? String.Empty
												      : url?.Substring(webUrl.Length);
										}
										else if (!refWeb.GetSPWeb().ServerRelativeUrl.Equals("/"))
										{
											// standardize the web url
											string webUrl = refWeb.GetSPWeb().ServerRelativeUrl;
											// This is the server-relative case, skipped for a root
											// web. When the URL has no leading slash, the web path
											// loses its slash so the two line up:
											// sites/a/Lists/Tasks with web /sites/a leaves
											// /Lists/Tasks. Case is ignored, and a URL that does
											// not start with the web path is left unchanged.
											if (url != null && !url.StartsWith("/") && webUrl.StartsWith("/"))
												webUrl = webUrl.Substring(1);
											
											// replace web url with empty string
											if (!String.IsNullOrEmpty(url))
											{
												if (url.ToLower().Equals(webUrl.ToLower()))
												{
													url = String.Empty;
												}
												else if (url.ToLower().StartsWith(webUrl.ToLower()))
												{
													url = url.Substring(webUrl.Length);
												}
											}
										}
									}
								}
									
								// get List
								if (ContainerType > LogicalContainerType.WebSite || listId != Guid.Empty)
								{
									// A parsed list id takes precedence; otherwise the list is
									// found from the remaining URL computed above.
									ReplicatorListEntity refList = null;
									if (listId != Guid.Empty)
									{
										refList = getListByID(refWeb, listId);
									}
									else
									{
										refList = getListByURL(refWeb, url, ContainerType);
									}
									
									if (refList != null)
									{
										returnValue = refList;
										
										// Strips the list's root folder path from the remaining
										// URL, ignoring case. For example, root folder
										// /sites/a/Lists/Tasks under web /sites/a becomes
										// /lists/tasks, so a remainder of /Lists/Tasks/Sub becomes
										// /Sub for the folder step.
										String listUrl = refList.GetSPList().RootFolder.ServerRelativeUrl.ToLower();
										if (!refWeb.GetSPWeb().ServerRelativeUrl.Equals("/"))
											listUrl = listUrl.Substring(refWeb.GetSPWeb().ServerRelativeUrl.Length);
										
										// standardize the web url
										if (url != null && !url.StartsWith("/") && listUrl.StartsWith("/"))
											listUrl = listUrl.Substring(1);

                                        // replace list url with empty string
										if (!String.IsNullOrEmpty(url))
											if (url.ToLower().StartsWith(listUrl.ToLower()))
												url = url.Substring(listUrl.Length);
									}

									// get Folder
									if (ContainerType > LogicalContainerType.List || folderId != Guid.Empty)
									{
										// A parsed folder id takes precedence; otherwise the
										// remaining URL names the folder inside the list.
										ReplicatorFolderEntity refFolder = null;
										if (folderId != Guid.Empty)
										{
											refFolder = getFolderByID(refList, folderId);
										}
										else
										{
											refFolder = getFolderByURL(refList, url);
										}
										
										if (refFolder != null)
										{
											returnValue = refFolder;
										}
									}
								}
							}
						}
					}

		        // Results are cached under their own RepositoryId and an existing entry is kept,
		        // so the first entity resolved for an id is what later calls receive.
		        if (returnValue != null && returnValue.RepositoryId != null && !_entityCache.ContainsKey(returnValue.RepositoryId))
			        _entityCache[returnValue.RepositoryId] = returnValue;
		        return returnValue;
	        }
					
		protected virtual ReplicatorWebEntity getWebByURL(ReplicatorSiteEntity ParentSite, string WebURL, LogicalContainerType ContainerType)
		{
			SPWeb web = null;
			Guid webID = Guid.Empty;

			// parameterize WebURL without changing
			if (!WebURL.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !WebURL.StartsWith("/"))
			{
				WebURL = ("/" + WebURL);
			}

			//determine whether WebURL references the correct SiteCollection

			try
			{
				Uri url = new Uri(WebURL, UriKind.RelativeOrAbsolute);
				UriBuilder uriBuilder = null;

				if (ParentSite.HostHeaderUrl)
					uriBuilder = new UriBuilder(ParentSite.GetSPSite().Url);
				else
					uriBuilder = new UriBuilder(PublishServer.Url);

				if (url.IsAbsoluteUri)
				{
					uriBuilder.Path = url.PathAndQuery;
				}
				else
				{
					uriBuilder.Path = WebURL;
				}

				// Any error while building the absolute URL is ignored, and the URL is used as it
				// stands.
				WebURL = uriBuilder.Uri.ToString();
			}
			catch
			{
			}

			// try directly by weburl
			try
			{
				// First attempt: open a site from the URL and then its web. The web's ID is kept,
				// and the web object is disposed further down. Errors leave web null for the
				// second attempt.
				using (SPSite testSite = new SPSite(WebURL))
				{
					web = testSite.OpenWeb();
					webID = web.ID;
				}
			}
			catch 
			{
            }

			// try by parentsite's site
			if (web == null)
			{
				try 
				{
					// Second attempt: ask the parent site to open a web at the same URL.
					web = ParentSite.GetSPSite().OpenWeb(WebURL);
					webID = web.ID;
				} 
				catch 
				{
                }
            }
			
			// HACK : try backing out one level and try again if the containertype is list or below
			if (webID == Guid.Empty && ContainerType > LogicalContainerType.WebSite)
			{
				WebURL = WebURL.TrimEnd('/').Substring(0, WebURL.LastIndexOf('/'));
				return getWebByURL(ParentSite, WebURL, ContainerType);
			}
			
			// HACK : if checking against a server URL and below, compare the found URL with the supplied URL
			if (web != null)
			{
				// For a web site request, the opened web must have exactly the requested URL,
				// ignoring case and trailing slash. A web found at a different URL is discarded,
				// so the lookup fails instead of returning another web.
				if (web.Url.TrimEnd('/').ToLower() != WebURL.TrimEnd('/').ToLower() && ContainerType == LogicalContainerType.WebSite)
				{
					webID = Guid.Empty;
				}
				web.Dispose();
			}

			// check id
			if (webID == Guid.Empty)
			{
				// Reached when neither attempt produced a matching web and the container type
				// allowed no shorter retry.
				throw new ReplicatorException(ResourceText.GetString("UNABLE_TO_FIND_WEB", new Object[] { WebURL }));
			}

			// Both URL paths end here, so the returned entity is always built by id.
			return getWebByID(ParentSite, webID);
		}

		/// <summary>
		/// The entity comes from the publish server's own site object for ParentSite.EntityId, not
		/// from the ParentSite instance passed in. An empty id is rejected first.
		/// </summary>
		protected ReplicatorWebEntity getWebByID(ReplicatorSiteEntity ParentSite, Guid WebID)
		{
			// check id
			if (WebID == Guid.Empty)
			{
				throw new ReplicatorException(ResourceText.GetString("INVALID_WEB_ID"));
			}

			// create new entity
			return (ReplicatorWebEntity)PublishServer.Sites[ParentSite.EntityId].AllWebs.GetWebByID(WebID).Entity;
		}

		/// <summary>
		/// Opens a list by URL under the parent web, backing off one segment at a time for deeper
		/// container types. The path joins the web's server-relative URL and the list URL with one
		/// slash: /sites/a/ and /Lists/Tasks/Sub give /sites/a/Lists/Tasks/Sub.
		/// </summary>
		internal ReplicatorListEntity getListByURL(ReplicatorWebEntity ParentWeb, string ListURL, LogicalContainerType ContainerType)
		{
			SPList list = null;
			Guid listID = Guid.Empty;

			var listPath = ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + ListURL.TrimStart('/');

			// attempt to open by this url
			ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
			// GetList failures are swallowed; listID stays empty and drives the retry or the error
			// below.
			try
			{
				list = ParentWeb.GetSPWeb().GetList(listPath);
				listID = list.ID;
			}
			catch
			{
			}

			// HACK : try backing out one level and try again if the containertype is list or below
			if (listID == Guid.Empty && ContainerType > LogicalContainerType.WebSite)
			{
				// Retry example: Lists/Tasks/Sub becomes Lists/Tasks. A single-segment URL cannot
				// be shortened and falls through to the error.
				ListURL = ListURL.Trim('/');
				var bits = ListURL.Split('/');
				if (bits != null && bits.Length > 1)
				{
					var newUrl = string.Empty;
					for (int index = 0; index < bits.Length - 1; index++)
						newUrl += (index > 0 ? "/" : string.Empty) + bits[index];
					return getListByURL(ParentWeb, newUrl, ContainerType);
				}
			}
			
			// check id
			if (listID == Guid.Empty)
			{
				// The message names the URL as trimmed by the last retry, not the URL first
				// requested.
				throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_LIST", new Object[] { ListURL }));
			}

			return getListByID(ParentWeb, listID);
		}

		/// <summary>
		/// Opens a list by id and wraps it in a new entity on every call; nothing is cached here.
		/// An empty id is a ReplicatorException, and an SPException from the list indexer is
		/// rethrown as KeyNotFoundException with the same message.
		/// </summary>
		internal ReplicatorListEntity getListByID(ReplicatorWebEntity ParentWeb, Guid ListID) 
		{
			// check id
			if (Guid.Empty.Equals(ListID)) {

				throw new ReplicatorException(ResourceText.GetString("INVALID_LIST_ID"));
			}

			ReplicatorListEntity entity = null;
			ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
			// attempt to open by this id
			SPList list = null;
			try
			{
				list = ParentWeb.GetSPWeb().Lists[ListID];
			}
			catch (SPException ex)
			{
				throw new KeyNotFoundException(ex.Message);			}

			entity = new ReplicatorListEntity();
			entity.SetSPList(ParentWeb, list);

			return entity;
		}

		/// <summary>
		/// Builds the folder path from the web's server-relative URL, the list root folder URL and
		/// the folder URL, joined by single slashes: /sites/a, Lists/Tasks and /Sub give
		/// /sites/a/Lists/Tasks/Sub. If GetFolder throws, the unique id stays empty and
		/// getFolderByID rejects it as an invalid folder id.
		/// </summary>
		internal ReplicatorFolderEntity getFolderByURL(ReplicatorListEntity ParentList, string FolderURL) 
		{
			SPFolder folder = null;
			Guid folderUniqueIdD = Guid.Empty;

			ParentList.ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
			var folderPath = ParentList.GetSPList().ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + ParentList.GetSPList().RootFolder.Url.TrimEnd('/') + "/" + (!String.IsNullOrEmpty(FolderURL) ? FolderURL.TrimStart('/') : "");
			try
			{
				folder = ParentList.ParentWeb.GetSPWeb().GetFolder(folderPath);
					folderUniqueIdD = folder.UniqueId;
				}
				catch
				{
				}

			if (folder != null && folder.Exists && folderUniqueIdD == Guid.Empty)
			{
				throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_FOLDER", new Object[] { FolderURL }));
			}

			return getFolderByID(ParentList, folderUniqueIdD);
		}

		/// <summary>
		/// Opens a folder by unique id and wraps it. A folder that does not exist, or a
		/// FileNotFoundException while checking it, becomes KeyNotFoundException. Exceptions from
		/// the GetFolder call itself sit outside the try and pass through unchanged.
		/// </summary>
		internal ReplicatorFolderEntity getFolderByID(ReplicatorListEntity ParentList, Guid FolderUniqueId)
		{
			if (FolderUniqueId == Guid.Empty) 
			{
				throw new ReplicatorException(ResourceText.GetString("INVALID_FOLDER_ID"));
			}

			ReplicatorFolderEntity entity = null;

			ParentList.ParentWeb.GetSPWeb().Lists.IncludeRootFolder = true;
			SPFolder spFolder = null;
				spFolder = ParentList.ParentWeb.GetSPWeb().GetFolder(FolderUniqueId);
				try
				{
					if (spFolder != null && spFolder.Exists)
					{
						entity = new ReplicatorFolderEntity();
						entity.SetSPFolder(ParentList, spFolder);
					}
					else
					{
						throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_FOLDER", new Object[] { FolderUniqueId }));
					}
				}
				catch (FileNotFoundException)
				{
					throw new KeyNotFoundException(ResourceText.GetString("UNABLE_TO_FIND_FOLDER", new Object[] { FolderUniqueId }));
				}

			return entity;
		}

		/// <summary>
		/// Writes one item lock per database in LockDatabases, each with the same arguments. Only
		/// the deepest recognized segment of the repository id is passed on. S locks site S, and
		/// S;W passes web W with the site cleared. S;W;X passes X as the folder id with site and
		/// web cleared. A fourth segment is ignored, and a segment that is not a GUID throws
		/// FormatException before any lock is written.
		/// </summary>
		public void Lock(Guid OwnerId, Guid LocalFamilyId, Guid EventID, int EventTypeId, string RepositoryId, int ServerId, Guid LockGuid, string LockString, bool IgnoreEvent, bool ForceAdded, Guid OriginEventId, DateTime OriginEventCaptureTime, string OriginConnectionName, string QueueSetName)
		{
			Guid siteID = Guid.Empty;
			Guid webid = Guid.Empty;
			Guid listid = Guid.Empty;
			Guid folderid = Guid.Empty;
			if (!String.IsNullOrEmpty(RepositoryId))
			{
				string[] ids = RepositoryId.Split(';');
				if (ids.Length > 0)
				{
					siteID = new Guid(ids[0]);
					if (ids.Length > 1)
					{
						webid = new Guid(ids[1]);
						siteID = Guid.Empty;
						if (ids.Length > 2)
						{
							folderid = new Guid(ids[2]);
							webid = Guid.Empty;
						}
					}
				}
			}
			
			foreach (ReplicatorDatabase database in LockDatabases)
			{
				// Uses the _publishServer field directly, so the server must already be bound when
				// Lock runs.
				_publishServer.AddItemLock(database, OwnerId, EventID, EventTypeId, LocalFamilyId, ServerId, siteID, webid, folderid, LockGuid, LockString, IgnoreEvent, ForceAdded, OriginEventId, OriginEventCaptureTime, OriginConnectionName, QueueSetName);
			}
		}

		/// <summary>
		/// Releases the owner's locks in each lock database that still exists. It then empties the
		/// lock list and marks it dirty, so the next read rebuilds it from LockPoint.
		/// </summary>
		public void Unlock(Guid OwnerId)
		{
			if (LockDatabases != null)
			{
				foreach (ReplicatorDatabase database in LockDatabases)
				{
					// Databases that no longer exist are skipped, and no unlock is attempted on
					// them.
					if (database.DatabaseExists)
						database.Unlock(OwnerId);
				}

				clearLockDatabases();
			}
		}

		/// <summary>
		/// Unlock's loop has just read LockDatabases, so the flag is clear and the same list object
		/// is emptied here; anyone holding it sees it empty.
		/// </summary>
		private void clearLockDatabases()
		{
			LockDatabases.Clear();
			_lockParentChanged = true;
		}

		/// <summary>
		/// Stores replicator settings for a list in the content database of its web's site, under
		/// admin impersonation. Only a list entity with a web parent is handled; other pairs do
		/// nothing. Failures inside the try are swallowed.
		/// </summary>
		public void AddReplicatorSettings(IEntity Entity, IEntity ParentEntity)
		{
			if (Entity is ReplicatorListEntity && ParentEntity is IWebEntity)
			{
				var listEntity = (ReplicatorListEntity)Entity;
				var web = (IWebEntity)ParentEntity;
				Impersonator imp = null;
				try
				{
					imp = new Impersonator(WindowsIdentity.GetAnonymous());
					imp.ImpersonateAdmin();
					// Impersonation covers both the content database lookup and the write of the
					// list settings.
					ContentDatabase database = SharePointConfigDatabase.GetContentDatabase(web.GetSPWeb().Site);
					database.AddListSettings(listEntity);
				}
				catch
				{
				}
				finally
				{
					imp.RevertToPreviousIdentity();
				}
			}
		}

		/// <summary>
		/// Records a change event, choosing the server's AddEvent overload and argument layout by
		/// entity type. Alerts, list items, workflow instances, features, permissions and
		/// permission levels each build their own site and web context, wrapping the web's SPSite
		/// as a new site entity. Any other entity is written once to every database in
		/// LockDatabases.
		/// </summary>
		public void AddEvent(IReplicationMap Map, IEntity OldEntity, IEntity Entity, Guid EventGroup, int EventTypeId, string SourceData, bool ForceAdd, string QueueSetName, Guid ClassificationId)
		{
			if (Entity is AlertEntity)
			{
				AlertEntity alert = (AlertEntity)Entity;

				ReplicatorListItemEntity item = (ReplicatorListItemEntity)alert.Item;
				ReplicatorWebEntity parentWeb = (ReplicatorWebEntity)alert.ParentEntity;
				ReplicatorSiteEntity parentSite = new ReplicatorSiteEntity();
				parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);

				// OldEntity is dereferenced for alerts, so callers must supply it.
				String EntityName = OldEntity.EntityName;

				String oldItemRelPath = String.Empty;

				Guid parentWebId = parentWeb.EntityId;

				String alertConnect = alert.EntityName;

				// With a list item, the item's relative path is recorded; without one, the alert
				// name takes its place.
				if (item != null) {
					_publishServer.AddEvent(null, Map, String.Empty, parentSite.EntityId, parentSite, parentWeb, null, -1,
						((SPAlert)alert.PlatformEntity).ID, item.PlatformRelativePath, parentWebId, alertConnect, String.Empty,
						Guid.Equals(EventGroup, Guid.Empty) ? Guid.Empty : EventGroup,
					    EventTypeId, oldItemRelPath, true, false, ForceAdd, QueueSetName, EntityName, null, ClassificationId, String.Empty, null);
				}
				else
					_publishServer.AddEvent(null, Map, String.Empty, parentSite.EntityId, parentSite, parentWeb, null, -1, ((SPAlert)alert.PlatformEntity).ID, alert.EntityName, parentWebId, alertConnect, String.Empty, Guid.Equals(EventGroup, Guid.Empty) ? Guid.Empty : EventGroup, EventTypeId, oldItemRelPath, true, false, ForceAdd, QueueSetName, EntityName, null, ClassificationId, String.Empty, null);
			}
			else if (Entity is ReplicatorListItemEntity)
			{
				ReplicatorListItemEntity item = (ReplicatorListItemEntity)Entity;
				ReplicatorWebEntity parentWeb = null;
				ReplicatorSiteEntity parentSite = null;
				// Items in a list use the short overload that takes the item itself. Items whose
				// parent is not a list are cast to a web parent and recorded by path.
				if (item.ParentEntity is ReplicatorListEntity)
				{
					parentWeb = item.ParentList.ParentWeb;
					parentSite = new ReplicatorSiteEntity();
					parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);

					_publishServer.AddEvent(null, Map, EventGroup, EventTypeId, parentSite, parentWeb, item, SourceData, ForceAdd, QueueSetName, String.Empty, null, ClassificationId, null);
				}
				else
				{
					parentWeb = (ReplicatorWebEntity)item.ParentEntity;
					parentSite = new ReplicatorSiteEntity();
					parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);

					String folderpath = String.Empty;
					String entityName = String.Empty;

					Guid oldParentID = Guid.Empty;

					String oldItemRelPath = String.Empty;

					// With no relative path, the folder path is empty. For event types 703 and
					// 704, the path is rebuilt from the old entity: FolderPath Docs/A and name
					// x.txt give Docs/A/x.txt, which is also sent as the old relative path.
					// Otherwise the current relative path is used.
					if (String.IsNullOrEmpty(item.PlatformRelativePath))
					{
						folderpath = "";
					}
					else if (EventTypeId == 703 || EventTypeId == 704)
					{
						var oldItem = (ReplicatorListItemEntity)OldEntity;
						folderpath = (oldItem).FolderPath + "/" + oldItem.EntityName;
						oldItemRelPath = folderpath;
					}
					else
					{
						folderpath = item.PlatformRelativePath;
					}

					// For 703 the old parent id is the web's id and the item's name is passed. For
					// every other type, the item's own EntityId fills that slot and the name stays
					// empty.
					if (EventTypeId == 703)
					{
						oldParentID = parentWeb.EntityId;
						entityName = item.EntityName;
					}
					else
					{
						oldParentID = item.EntityId;
					}

					_publishServer.AddEvent(null, Map, String.Empty, parentSite.EntityId, parentSite, parentWeb, null, -1, item.EntityId, item.PlatformRelativePath, oldParentID, entityName, String.Empty, Guid.Equals(EventGroup, Guid.Empty) ? Guid.Empty : EventGroup, EventTypeId, oldItemRelPath, true, false, ForceAdd, QueueSetName, folderpath, null, ClassificationId, String.Empty, null);
				}
			}
			else if (Entity is ListItemWorkflowInstanceEntity)
			{
				// The workflow entity's parent must be a list item. Nothing is recorded when no
				// SPWorkflow lies behind the instance. The item's numeric ID is passed both as a
				// number and, as text, as the connector.
				ReplicatorListItemEntity item = (ReplicatorListItemEntity)Entity.ParentEntity;
				SPListItem listItem = item.GetSPListItem();
				ReplicatorListEntity parentList = item.ParentList;
				ReplicatorSiteEntity parentSite = new ReplicatorSiteEntity();
				parentSite.SetSPSite(PublishServer.Entity, parentList.ParentWeb.GetSPWeb().Site);

				ListItemWorkflowInstanceEntity workflowInstance = (ListItemWorkflowInstanceEntity)Entity;
				var workflow = (SPWorkflow)workflowInstance.PlatformEntity;
				if (workflow != null)
				{
					_publishServer.AddEvent(null, Map, String.Empty, item.ParentList.ParentWeb.ParentSite.EntityId, parentSite, item.ParentList.ParentWeb, parentList, listItem.ID, workflow.InstanceId, workflow.ParentAssociation.Name, listItem.ParentList.ID, listItem.ID.ToString(), SourceData, EventGroup, EventTypeId, String.Empty, false, ForceAdd, QueueSetName, null, ClassificationId, null);
				}
			}
			else if (Entity is FeaturesEntity)
			{
				// Features record a fixed event: type 4400 in the site group with a description of
				// the root web title plus ' - Features', whatever EventTypeId and EventGroup were
				// passed. A web parent replaces a site parent, and with neither, nothing is
				// recorded.
				FeaturesEntity features = (FeaturesEntity)Entity;
				ReplicatorSiteEntity parentSite = null;
				ReplicatorWebEntity parentWeb = null;
				if (features.ParentEntity is ReplicatorSiteEntity)
				{
					parentSite = (ReplicatorSiteEntity)features.ParentEntity;
				}
				if (features.ParentEntity is IWebEntity)
				{
					parentWeb = (ReplicatorWebEntity)features.ParentEntity;
					parentSite = new ReplicatorSiteEntity();
					parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);
				}

				Guid parentWebId = Guid.Empty;

				if (parentWeb != null)
				{
					parentWebId = parentWeb.EntityId;
				}

				if (parentSite != null)
				{
					_publishServer.AddEvent(null, Map, null, parentSite.EntityId, parentSite, parentWeb, null, -1, Guid.Empty, String.Empty, parentSite.EntityId, parentWebId.ToString(), String.Empty, EventGroupIds.SiteEvents, 4400, String.Format("{0} - Features", parentSite.GetSPSite().RootWeb.Title), true, ForceAdd, QueueSetName, String.Empty, null, ClassificationId, null);
				}
			}
			else if (Entity is ReplicatorPermissionEntity)
			{
				IPermissionEntity permission = (IPermissionEntity)Entity;
				ReplicatorSiteEntity parentSite = null;
				ReplicatorWebEntity parentWeb = null;
				if (permission.ParentEntity is ReplicatorSiteEntity)
				{
					parentSite = (ReplicatorSiteEntity)permission.ParentEntity;
				}
				if (permission.ParentEntity is IWebEntity)
				{
					parentWeb = (ReplicatorWebEntity)permission.ParentEntity;
					parentSite = new ReplicatorSiteEntity();
					parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);
				}

				Guid parentWebId = Guid.Empty;

				if (parentWeb != null)
				{
					parentWebId = parentWeb.EntityId;
				}

				// The member's Id is converted to Int32 for users and groups. Any other member
				// type keeps -1, which is also sent as the connector text.
				int memberId = -1;
				if (permission.Member is ReplicatorUserEntity)
				{
					memberId = System.Convert.ToInt32((permission.Member as ReplicatorUserEntity).Id);
				}
				else if (permission.Member is ReplicatorGroupEntity)
				{
					memberId = System.Convert.ToInt32((permission.Member as ReplicatorGroupEntity).Id);
				}

				if (parentSite != null)
				{
					_publishServer.AddEvent(null, Map, null, parentSite.EntityId, parentSite, parentWeb, null, memberId, Guid.Empty, String.Empty, parentWebId, memberId.ToString(), SourceData, EventGroup, EventTypeId, String.Empty, false, ForceAdd, QueueSetName, String.Empty, null, ClassificationId, null);
				}
			}
			else if (Entity is ReplicatorPermissionLevelEntity)
			{
				IPermissionLevelEntity permissionLevel = (IPermissionLevelEntity)Entity;
				ReplicatorSiteEntity parentSite = null;
				ReplicatorWebEntity parentWeb = null;
				if (permissionLevel.ParentEntity is ReplicatorSiteEntity)
				{
					parentSite = (ReplicatorSiteEntity)permissionLevel.ParentEntity;
				}
				if (permissionLevel.ParentEntity is IWebEntity)
				{
					parentWeb = (ReplicatorWebEntity)permissionLevel.ParentEntity;
					parentSite = new ReplicatorSiteEntity();
					parentSite.SetSPSite(PublishServer.Entity, parentWeb.GetSPWeb().Site);
				}

				Guid parentWebId = Guid.Empty;

				if (parentWeb != null)
				{
					parentWebId = parentWeb.EntityId;
				}

				// The connector is the level's Id, except for event type 400, which uses the
				// level's name. OldEntity.EntityName is sent twice, so OldEntity must be supplied
				// here as well.
				String connector = permissionLevel.Id.ToString();

				if (EventTypeId == 400)
				{
					connector = permissionLevel.EntityName;
				}

				if (parentSite != null)
				{
					_publishServer.AddEvent(null, Map, null, parentSite.EntityId, parentSite, parentWeb, null, permissionLevel.Id, Guid.Empty, String.Empty, parentWebId, connector, SourceData, EventGroup, EventTypeId, OldEntity.EntityName, false, ForceAdd, QueueSetName, OldEntity.EntityName, null, ClassificationId, null);
				}
			}
			else
			{
				// Fallback for all other entity types: the event goes to every lock database, so
				// where it lands depends on LockPoint at the time of the call.
				foreach (ReplicatorDatabase database in LockDatabases)
				{
					_publishServer.AddEvent(database, Map, OldEntity, Entity, EventGroup, EventTypeId, SourceData, ForceAdd, QueueSetName, ClassificationId);
				}
			}
		}

		/// <summary>
		/// Chooses the database to read an event from. No name, or the replicator config database's
		/// name, selects that config database; any other name is looked up among the server's
		/// SharePoint databases. Without a database the result is null.
		/// </summary>
		public IEvent RetrieveEvent(Guid EventID, String EventDatabaseName)
		{
			ReplicatorDatabase EventDatabase = null;
			if (!String.IsNullOrEmpty(EventDatabaseName))
			{
				// Ordinal, case-sensitive comparison against the config database's name.
				if (EventDatabaseName == PublishServer.Replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name)
				{
					EventDatabase = PublishServer.Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
				}
				else
				{
					EventDatabase = PublishServer.ReplicatorSharePointDatabases[EventDatabaseName];
				}
			}
			else
			{
				EventDatabase = PublishServer.Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
			}
			
			Lorvevex.Replicator.SharePointEvents.Event eventObj = null;

			if (EventDatabase != null)
			{
				// The collection is created with empty owner and family GUIDs and used only to
				// fetch the single event by id.
				var col = new EventCollection(PublishServer.Replicator, EventDatabase, PublishServer, Guid.Empty, Guid.Empty, null);

				eventObj = col.GetEventByID(EventID);
			}
			
			return eventObj;
		}

		/// <summary>
		/// Changes the CurrentUser in SP.Web to the Editor in the container if different in Entity. Returns true if current user is changed.
		/// </summary>
		/// <param name="ParentContainer"></param>
		/// <param name="Entity"></param>
		/// <returns></returns>
		public bool SetUserContext(IEntity ParentContainer, IEntity Entity)
		{
			bool returnValue = false;

			// Only list items are handled. The web comes from a web, list or folder container; any
			// other container leaves the context alone and returns false.
			if (Entity != null && Entity is ReplicatorListItemEntity)
			{
				ReplicatorListItemEntity item = (ReplicatorListItemEntity)Entity;
				ReplicatorWebEntity parentWeb = null;
				if (ParentContainer is IWebEntity)
				{
					parentWeb = (ReplicatorWebEntity)ParentContainer;
				}
				else if (ParentContainer is ReplicatorListEntity)
				{
					parentWeb = ((ReplicatorListEntity)ParentContainer).ParentWeb;
				}
				else if (ParentContainer is ReplicatorFolderEntity)
				{
					parentWeb = ((ReplicatorFolderEntity)ParentContainer).ParentList.ParentWeb;
				}

				if (parentWeb != null)
				{
					ReplicatorSiteEntity parentSite = parentWeb.ParentSite;
					SPUser user = null;
					try
					{
						// The editor is resolved through a DummyOperationsHost that wraps this
						// connection.
						var host = new DummyOperationsHost(this);
						user = (SPUser)item.GetEditor(parentSite, host).PlatformEntity;
						// Nothing switches when the editor is missing or is already the web's
						// current user.
						if (user != null && parentWeb.GetSPWeb().CurrentUser.ID != user.ID)
						{
							ReplicatorListEntity parentList = new ReplicatorListEntity();
							parentList.SetSPList(parentWeb, parentWeb.GetSPWeb().Lists[item.ListName]);
							bool hasPermissions = false;
							try
							{
								// An SPException from the permission check counts as lacking the
								// rights.
								hasPermissions = parentList.GetSPList().DoesUserHavePermissions(user, MINUSERIMPERSONATEPERMMASK);
							}
							catch (SPException)
							{
							}

							// With the rights, site and web are refreshed as the editor. Without
							// them only the site is refreshed, and the method still returns true
							// because the user differed.
							if (hasPermissions)
							{
								parentSite.Refresh((ReplicatorUserEntity)item.GetEditor(parentWeb.ParentSite, host));
								parentWeb.Refresh((ReplicatorUserEntity)item.GetEditor(parentWeb.ParentSite, host));
							}
							else
							{
								parentSite.Refresh();
							}

							// A list or folder container is refreshed afterwards so its objects
							// come from the refreshed web.
							if (ParentContainer is ReplicatorListEntity)
							{
								((ReplicatorListEntity)ParentContainer).Refresh();
							}
							else if (ParentContainer is ReplicatorFolderEntity)
							{
								((ReplicatorFolderEntity)ParentContainer).ParentList.Refresh();
							}

							returnValue = true;
						}
					}
					catch
					{
						// Any failure refreshes the site without a user and returns false, because
						// the flag is set only after every step has succeeded.
						parentSite.Refresh();
					}
				}
			}

			return returnValue;
		}

		/// <summary>
		/// Only list items get a message; other types return an empty string. NewEntity and
		/// ParentEntity are cast without checks, so they must be a list item and a list.
		/// </summary>
		public string GenerateConflictMessage(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult, String SourceLocation)
		{
			string messageText = string.Empty;

			if (Entity is ReplicatorListItemEntity)
			{
				messageText = generateConflictMessage((ReplicatorListItemEntity)NewEntity, (ReplicatorListItemEntity)Entity, (ReplicatorListEntity)ParentEntity, SourceLocation);
			}

			return messageText;
		}

		public string GenerateConflictEmail(IEntity NewEntity, IEntity Entity, IEntity ParentEntity, ConflictResult ConflictResult ,String SourceLocation)
		{
			
			// A missing source location is replaced with resource text before the e-mail is built.
			if (String.IsNullOrEmpty(SourceLocation))
			{
				SourceLocation = ResourceText.GetString("THE_SOURCE_SITE");
			}

			string messageText = string.Empty;

			if (Entity is ReplicatorListItemEntity)
			{
				messageText = generateConflictEmail((ReplicatorListItemEntity)NewEntity, (ReplicatorListItemEntity)Entity, ConflictResult, SourceLocation);
			}
			
			return messageText;
		}

		/// <summary>
		/// Builds the conflict text for a list item. The variable named editor holds the existing
		/// target list item, not a user.
		/// </summary>
		private string generateConflictMessage(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentList, String SourceLocation)
		{
			var editor = (ListItemEntity != null ? ListItemEntity.GetSPListItem() : null);
			var list = (ParentList != null ? ParentList.GetSPList() : null);
			string messageText = string.Empty;
			string itemTitle = string.Empty;

			// Check for ID collision in the issue tracking items
			if (list != null)
			{
				// Issue-tracking check: the incoming item's content type must be the built-in
				// Issue type or derive from it. If the target has no existing item, yet an item
				// with the incoming Id is found in the list, the result is the ID collision
				// message.
				SPContentType newItemContentType = null;
				if (NewListItemEntity.ContentTypeName != null)
				{
					newItemContentType = list.ContentTypes[NewListItemEntity.ContentTypeName];
				}
				if (newItemContentType != null && (newItemContentType.Id == SPBuiltInContentTypeId.Issue || newItemContentType.Id.IsChildOf(SPBuiltInContentTypeId.Issue)))		// Check if it is a issue tracking item
				{
					SPListItem collisionItem = null;
					try
					{
						// Errors from GetItemById are swallowed and count as no collision.
						collisionItem = list.GetItemById(NewListItemEntity.Id);		// We're checking if an item exists with that ID on the target list
					}
					catch 
					{

					}
					if (editor == null && collisionItem != null)	// If it doesn't already exist, but there is no editor, this indicates a collision
					{
						messageText = ResourceText.GetString("ISSUE_ID_COLLISION", NewListItemEntity.Id);
					}
				}
			}
			// Otherwise the item title is read from the Title field, falling back to Name when
			// that gives nothing; failed reads are swallowed.
			if (string.IsNullOrEmpty(messageText))
			{
				try
				{
					itemTitle = editor["Title"].ToString();
				}
				catch
				{
				}
				if (String.IsNullOrEmpty(itemTitle))
				{
					try
					{
						itemTitle = editor["Name"].ToString();
					}
					catch
					{
					}
					if (itemTitle == null)
					{
						try
						{
							itemTitle = editor.ID.ToString();
						}
						catch
						{
						}
					}
				}
				// The resource receives four arguments: the title, the source location, a newline
				// and the list title.
				messageText = ResourceText.GetString("ATTEMPTING_TO_REP_FROM", new Object[] { itemTitle, SourceLocation, Environment.NewLine, ListItemEntity.ParentList.Title });
			}
			return messageText;
		}

		/// <summary>
		/// Builds the conflict e-mail body. Resolved uses the apply template, and Resubmitted uses
		/// a version-specific template with the server URL as an extra tenth argument. Any other
		/// result uses the reject template.
		/// </summary>
		private string generateConflictEmail(ReplicatorListItemEntity NewListItemEntity, ReplicatorListItemEntity ListItemEntity, ConflictResult ConflictResult, String SourceLocation)
		{
			string messageText = string.Empty;
			
			var list = ListItemEntity.ParentList.GetSPList();
			var editor = ListItemEntity.GetSPListItem();

			String listTitle = String.Empty;
			String itemTitle = String.Empty;
			String oldEditorLogin = String.Empty;
			String oldEditorEmail = String.Empty;
			String newEditorLogin = String.Empty;
			String newEditorEmail = String.Empty;
			String newEditorName = String.Empty;
			SPWeb directWeb = editor.Web;
			String directWebUrl = directWeb.Url;
			String directWebProtocol = directWebUrl.Substring(0, 8);
			if (!directWebProtocol.ToLower().Equals("https://"))
			{
				directWebProtocol = "http://";
			}
			String directWebServerURL = directWebProtocol + directWeb.Site.HostName + ":" + directWeb.Site.Port;

			if (list != null)
			{
				listTitle = list.Title;
			}
			// The title is tried here as Name, then Title, then the item's ID, each failure
			// swallowed. This is the reverse of generateConflictMessage's order.
			try
			{
				itemTitle = editor["Name"].ToString();
			}
			catch
			{
			}
			if (String.IsNullOrEmpty(itemTitle))
			{
				try
				{
					itemTitle = editor["Title"].ToString();
				}
				catch
				{
				}

				if (String.IsNullOrEmpty(itemTitle))
				{
					try
					{
						itemTitle = editor.ID.ToString();
					}
					catch
					{
					}
				}
			}

			// The old editor is found by name through UserOperations in the parent entity of the
			// list's web. Any failure leaves the login and e-mail empty.
			try
			{
				var oldEditor = new ReplicatorUserEntity();
				oldEditor.EntityName = ListItemEntity.EditorEntity.EntityName;
				
				var listEntity = (ReplicatorListEntity)ListItemEntity.ParentEntity;
				var userOperation = new UserOperations();
				var oldEditorEntity = (ReplicatorUserEntity)userOperation.FindEntity(listEntity.ParentWeb.ParentEntity, oldEditor, null);
				SPUser oldSPEditor = (SPUser)oldEditorEntity.PlatformEntity;
				oldEditorLogin = oldSPEditor.Name;
				oldEditorEmail = oldSPEditor.Email;
			}
			catch
			{
            }
            try
            {
	            // The new editor's display name is preferred over its entity name; failures leave
	            // name and e-mail empty.
	            newEditorName = (!String.IsNullOrEmpty(NewListItemEntity.EditorEntity.DisplayName))
		            ? NewListItemEntity.EditorEntity.DisplayName
		            : NewListItemEntity.EditorEntity.EntityName;
                newEditorEmail = NewListItemEntity.EditorEntity.EmailAddress;
            }
            catch
            {
            }

			// I included the 2007 and 2010 versions because if the conditional logic isn't right we don't want bugs in 2007
			if (ConflictResult == ConflictResult.Resolved)
			{
				messageText = ResourceText.GetString(
					"LISTITEM_CONFLICT_MESSAGE_APPLY",
					directWebUrl, SourceLocation, directWeb.Url + "/" + list.RootFolder.Url,
					listTitle, itemTitle, oldEditorLogin, oldEditorEmail, newEditorName, newEditorEmail);
			}
			else if (ConflictResult == ConflictResult.Resubmitted)
			{
				var addVersionString = string.Empty;
				if (WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)												// If WSS3
				{
					addVersionString = ResourceText.GetString("LISTITEM_CONFLICT_MESSAGE_GENERATE_WSS30");					// The include the "after resubmit" link
				}
				else
				{
					addVersionString = ResourceText.GetString("LISTITEM_CONFLICT_MESSAGE_GENERATE_WSS40");					// Otherwise don't include it
				}
				// The resubmit template is formatted with String.Format directly, while the other
				// two go through ResourceText.GetString with arguments.
				messageText = String.Format(addVersionString,																								// First case sets the include version string
					directWebUrl, SourceLocation, directWeb.Url + "/" + list.RootFolder.Url,
					listTitle, itemTitle, oldEditorLogin, oldEditorEmail, newEditorName, newEditorEmail,
					directWebServerURL);
			}
			else
			{
				messageText = ResourceText.GetString(
					"LISTITEM_CONFLICT_MESSAGE_REJECT",
					directWebUrl, SourceLocation, directWeb.Url + "/" + list.RootFolder.Url,
					listTitle, itemTitle, oldEditorLogin, oldEditorEmail, newEditorName, newEditorEmail);
			}

			return messageText;
		}

		/// <summary>
		/// Clears and releases both caches. The fields are null afterwards, so map and entity
		/// lookups need a new connection rather than this one.
		/// </summary>
		public void Dispose()
		{
			if (_mapCache != null) 
			{
				_mapCache.Clear();
				_mapCache = null;
			}

			if (_entityCache != null)
			{
				_entityCache.Clear();
				_entityCache = null;
			}
		}

		/// <summary>
		/// Adds an ignore-clone entry to the content database of the list's site, keyed by web id,
		/// list id and the item's Id. RemoveIgnoreClone removes the same key.
		/// </summary>
		public void AddIgnoreClone(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity)
		{
			ContentDatabase contentDatabase = SharePointConfigDatabase.GetContentDatabase(ParentListEntity.ParentWeb.GetSPWeb().Site);
			contentDatabase.AddIgnoreClone(ParentListEntity.ParentWeb.EntityId, ParentListEntity.EntityId, ListItemEntity.Id);
		}

		public void RemoveIgnoreClone(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity)
		{
			ContentDatabase contentDatabase = SharePointConfigDatabase.GetContentDatabase(ParentListEntity.ParentWeb.GetSPWeb().Site);
			contentDatabase.RemoveIgnoreClone(ParentListEntity.ParentWeb.EntityId, ParentListEntity.EntityId, ListItemEntity.Id);
		}

		/// <summary>
		/// Finds a deleted item's recycle bin id by trying strategies in order until one returns a
		/// non-empty GUID. The order is: directory plus item id, the item's EntityId, its
		/// ReplicatorId, a prefix match on the ParentListItemID field, and finally a match on the
		/// item's match fields and Created date.
		/// </summary>
		public Guid GetRecycleBinItemGuid(ReplicatorListItemEntity ListItemEntity, ReplicatorListEntity ParentListEntity)
		{
			Guid listId = Guid.Empty;

			ContentDatabase contentDatabase = SharePointConfigDatabase.GetContentDatabase(ParentListEntity.ParentWeb.GetSPWeb().Site);

			// The directory is the list root folder URL plus the item's folder path: Shared
			// Documents and /A/B give Shared Documents/A/B.
			string dirName = ParentListEntity.GetSPList().RootFolder.Url;
			if (!String.IsNullOrEmpty(ListItemEntity.FolderPath))
			{
				dirName = dirName.TrimEnd('/') + "/" + ListItemEntity.FolderPath.TrimStart('/');
			}

			// When the item's ParentListId equals this list's id, the lookup uses the item's
			// ParentListItemId; otherwise it uses the list id and the item's Id.
			if (ListItemEntity.ParentListId == ParentListEntity.EntityId)
			{
// External List IDs aren't recorded in the WSS list metadata so we can't do a query to find a list by id.
				listId = contentDatabase.GetRecycleBinItemGUID(dirName, ListItemEntity.ParentListItemId);
			}
			else
			{
				listId = contentDatabase.GetRecycleBinItemGUID(dirName, ParentListEntity.EntityId, ListItemEntity.Id);
			}

			if (listId == Guid.Empty && ListItemEntity.EntityId != Guid.Empty)
			{
				listId = contentDatabase.GetRecycleBinItemByUniqueId(ParentListEntity.EntityId, ListItemEntity.EntityId);
			}
			if (listId == Guid.Empty && ListItemEntity.ReplicatorId != Guid.Empty)
			{
				listId = contentDatabase.GetRecycleBinItemByUniqueId(ParentListEntity.EntityId, ListItemEntity.ReplicatorId);
			}

			if (listId == Guid.Empty)
			{
				// A Guid's string form is never empty, so this check passes whenever the earlier
				// steps found nothing.
				string fieldValue = ListItemEntity.ReplicatorId.ToString();
				if (!String.IsNullOrEmpty(fieldValue))
				{
					try
					{
						// If the list lacks the field or reading it fails, this step is skipped
						// silently.
						SPField idField = ParentListEntity.GetFields().GetFieldByInternalName(LISTITEMIDFIELDNAME);
						if (idField != null)
						{
							listId = getItemIdFromWhereClauseUsingField(contentDatabase, idField, fieldValue);
						}
					}
					catch { }
				}
			}
			if (listId == Guid.Empty)
			{
				listId = getItemIdFromWhereClauseUsingColumnMatch(contentDatabase, ListItemEntity, ParentListEntity.ParentWeb, true);
			}
			return listId;
		}

		/// <summary>
		/// Builds a WHERE clause on the list id and the field's database column, matching the value
		/// as a LIKE prefix with single quotes doubled: value abc gives LIKE 'abc%'. Returns
		/// Guid.Empty when the field has no column name or the value is empty.
		/// </summary>
		private Guid getItemIdFromWhereClauseUsingField(ContentDatabase ContentDatabase, SPField spField, String FieldValue)
		{
			Guid returnValue = Guid.Empty;

			if (spField != null)
			{
				String dbColName = getDBColNameFromField(spField);
				
				if (!String.IsNullOrEmpty(dbColName) && !String.IsNullOrEmpty(FieldValue))
				{
					String whereClause = "WHERE tp_ListId='" + spField.ParentList.ID + "' and " + dbColName + " LIKE '" + FieldValue.Replace("'", "''") + "%'";
					
					if (returnValue == Guid.Empty && !String.IsNullOrEmpty(whereClause))
					{
						returnValue = ContentDatabase.GetRecycleBinItemByReplicatorKeys(whereClause);
					}
				}
			}
			
			return returnValue;
		}

		/// <summary>
		/// Matches a deleted item by its first two match fields and, optionally, its Created date.
		/// Each usable field adds an equality on its database column; the first one starts the
		/// clause with the list id and the second joins with AND. Values A and B give WHERE
		/// tp_ListId='&lt;list&gt;' and col1='A' AND col2='B'.
		/// </summary>
		private Guid getItemIdFromWhereClauseUsingColumnMatch(ContentDatabase contentDatabase, ReplicatorListItemEntity OldListItemEntity, ReplicatorWebEntity ParentWeb, bool UseCreatedDate)
		{
			// The list is reopened by the item's ListName in the given web to read its fields and
			// id.
			var tempList = new ReplicatorListEntity();
			tempList.SetSPList(ParentWeb, ParentWeb.GetSPWeb().Lists[OldListItemEntity.ListName]);

			Guid itemId = Guid.Empty;
			String whereClause = String.Empty;
			// MatchFields is indexed at 0 and 1, so a non-null array must hold at least two
			// entries.
			if (OldListItemEntity.MatchFields != null)
			{
				if (OldListItemEntity.MatchFields[0] != null && !String.IsNullOrEmpty(OldListItemEntity.MatchFields[0].InternalName))
				{
					try
					{
						var field = tempList.GetFields().GetFieldByInternalName(OldListItemEntity.MatchFields[0].InternalName);
						if (field != null)
						{
							var dbColName = getDBColNameFromField(field);
							if (!String.IsNullOrEmpty(OldListItemEntity.MatchFields[0].Value.ToString()))
							{
								whereClause = "WHERE tp_ListId='" + (tempList).EntityId + "' and " + dbColName + "='" + OldListItemEntity.MatchFields[0].Value.ToString().Replace("'", "''") + "'";
							}
						}
					}
					catch
					{
					}
				}
			
				if (OldListItemEntity.MatchFields[1] != null && !String.IsNullOrEmpty(OldListItemEntity.MatchFields[1].InternalName))
				{
					try
					{
						var field = tempList.GetFields().GetFieldByInternalName(OldListItemEntity.MatchFields[1].InternalName);
						if (field != null)
						{
							var dbColName = getDBColNameFromField(field);
							if (!String.IsNullOrEmpty(OldListItemEntity.MatchFields[1].Value.ToString()))
							{
								if (String.IsNullOrEmpty(whereClause))
								{
									whereClause = "WHERE tp_ListId='" + (tempList).EntityId + "' and " + dbColName + "='" + OldListItemEntity.MatchFields[1].Value.ToString().Replace("'", "''") + "'";
								}
								else
								{
									whereClause += " AND " + dbColName + "='" + OldListItemEntity.MatchFields[1].Value.ToString().Replace("'", "''") + "'";
								}
							}
						}
					}
					catch
					{
					}
				}
			
				// The Created condition is appended only to an existing clause, formatted as ISO
				// 8601 by SPUtility; on its own it never forms a query.
				if (UseCreatedDate && OldListItemEntity.Created != DateTime.MinValue)
				{
					try
					{
						var field = tempList.GetFields().GetFieldByInternalName("Created");
						if (field != null)
						{
							var dbColName = getDBColNameFromField(field);
							if (!String.IsNullOrEmpty(whereClause))
							{
								whereClause += " AND " + dbColName + "='" + SPUtility.CreateISO8601DateTimeFromSystemDateTime(OldListItemEntity.Created) + "'";
							}
						}
					}
					catch
					{
					}
				}
			}
			
			// With no usable clause nothing is queried and Guid.Empty is returned.
			if (!String.IsNullOrEmpty(whereClause) && itemId == Guid.Empty && !String.IsNullOrEmpty(whereClause))
			{
				itemId = contentDatabase.GetRecycleBinItemByReplicatorKeys(whereClause);
			}
			
			return itemId;
		}

		/// <summary>
		/// Reads the ColName attribute from the root element of the field's schema XML; a schema
		/// with ColName="nvarchar3" yields nvarchar3. A missing attribute throws
		/// NullReferenceException, and both callers catch it.
		/// </summary>
		private String getDBColNameFromField(SPField spField)
		{
			var returnValue = String.Empty;
			if (spField != null)
			{
				var doc = new XmlDocument();
				// XmlResolver is null, so the loader does not resolve external references in the
				// schema text.
				doc.XmlResolver = null;
				doc.LoadXml(spField.SchemaXml);
				if (doc.HasChildNodes)
				{
					returnValue = doc.ChildNodes[0].Attributes["ColName"].Value;
				}
			}
			
			return returnValue;
		}

		/// <summary>
		/// Exact, case-sensitive comparison against the names of the web application's managed path
		/// prefixes. Returns false when the SPWebApplication property yields null.
		/// </summary>
		public bool ContainsManagedPath(string managedPath)
		{
			if (SPWebApplication == null)
				return false;

			foreach (SPPrefix prefix in SPWebApplication.Prefixes)
			{
				if (managedPath == prefix.Name)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Any lookup failure gives null, including a failure to load the supported web part list.
		/// </summary>
		public ISupportedWebPart GetSupportedWebPart(string WebPartTypeName)
		{
			SupportedWebPart returnVal = null;
			try
			{
				returnVal = SupportedWebParts.GetSupportedWebPartByType(WebPartTypeName);
			}
			catch { }

			return returnVal;
		}

		/// <summary>
		/// Uses the bound server's replicator when there is one, otherwise a new Replicator
		/// instance.
		/// </summary>
		public Brabefen.Replicator.IReplicatorEvent GetReplicatorEventForEventID(int EventID)
		{
			var replicator = PublishServer != null ? PublishServer.Replicator : new Lorvevex.Replicator.Replicator();
			return replicator.ReplicatorConnection.GetReplicatorEventForEventID(EventID);
		}

		public IConnectionArtifact FetchConnectionArtifactForEntity(IEntity Entity)
		{
			return GetDatabaseForEntity(Entity);
		}

        /// <summary>
        /// Maps an entity to the database that holds its events. Webs, sites and folders get a new
        /// content database wrapper for their site's SPContentDatabase, using the replicator's
        /// pooling setting. Every other type, lists included, gets the server's replicator config
        /// database. A new wrapper is created on each call.
        /// </summary>
        public ReplicatorDatabase GetDatabaseForEntity(IEntity Entity)
        {
            ReplicatorSiteEntity site = null;

            // HACK: add more for each entity type
            if (Entity is IWebEntity)
            {
                IWebEntity webEntity = (IWebEntity)Entity;
                site = new ReplicatorSiteEntity();
                site.SetSPSite(PublishServer.Entity, webEntity.GetSPWeb().Site);
            }
            else if (Entity is ReplicatorSiteEntity)
            {
                site = (ReplicatorSiteEntity)Entity;
            }
            else if (Entity is ReplicatorFolderEntity)
            {
                ReplicatorFolderEntity folder = (ReplicatorFolderEntity)Entity;
                site = new ReplicatorSiteEntity();
                site.SetSPSite(PublishServer.Entity, folder.ParentList.ParentWeb.GetSPWeb().Site);
            }

            ReplicatorDatabase returnValue = null;

            if (site == null)
            {
                returnValue = PublishServer.ReplicatorConfigDatabase;
            }
            else
            {
	            returnValue = new ReplicatorDatabaseContent(this, site.GetSPSite().ContentDatabase,
		            PublishServer.Replicator.EnableConnectionPooling);
            }

            return returnValue;
        }

#endregion

        /// <summary>
        /// Signature of the per-database work that processReplicatorDatabase runs.
        /// </summary>
        private delegate void DatabaseFunction(ReplicatorDatabase ReplicatorDB);

#region match events to maps

        /// <summary>
        /// Will match unmatched events without an assigned Map.
        /// If it finds event an event it will also assign it to any subscribers.
        /// </summary>
        public void MatchEvents()
        {
            // The replicator config database is processed first, then each SharePoint database on
            // the server in the order the collection enumerates them.
            processReplicatorDatabase(matchSharePointEventsToMaps, _publishServer.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            foreach (KeyValuePair<String, ReplicatorDatabase> database in _publishServer.ReplicatorSharePointDatabases)
            {
                ReplicatorDatabase currentDB = database.Value;
                processReplicatorDatabase(matchSharePointEventsToMaps, currentDB);
            }
        }

        /// <summary>
        /// Will create replication packages.
        /// </summary>
        public void CreatePackages()
        {
            processReplicatorDatabase(createReplicationPackages, _publishServer.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            foreach (KeyValuePair<String, ReplicatorDatabase> database in _publishServer.ReplicatorSharePointDatabases)
            {
                ReplicatorDatabase currentDB = database.Value;
                processReplicatorDatabase(createReplicationPackages, currentDB);
            }
        }

        /// <summary>
        /// Skips databases that do not exist or have an incompatible version. Exceptions from the
        /// work are logged and swallowed, so one failing database does not stop the sweep.
        /// </summary>
        private void processReplicatorDatabase(DatabaseFunction RepDBFunction, ReplicatorDatabase ReplicatorDb)
        {
            if (ReplicatorDb.DatabaseExists && ReplicatorDb.IsCompatibleVersion)
            {
                try
                {
                    RepDBFunction(ReplicatorDb);
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "matchSharePointEventsToMaps");
                }//Exception is caught, and ignored (hopefully safely) so non-valid event databases do no attempt to get opened
            }
        }

        /// <summary>
        /// Creates replication packages for this connection's server in one database. The DAL is
        /// disposed by the using block, and its errors are logged rather than thrown.
        /// </summary>
        internal void createReplicationPackages(ReplicatorDatabase ReplicatorDB)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Generate Packages", "Start Database", ReplicatorDB.Name);

            var packageDal = new ReplicationPackagesDAL(_publishServer.Replicator, ReplicatorDB);
            using (packageDal)
            {
                try
                {
                    packageDal.CreateReplicationPackagesForAServer(_publishServer.ID);
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogException(ex, "CreateReplicationPackages");
                }
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Generate Packages", "End Database", ReplicatorDB.Name);
        }
        
        /// <summary>
        /// Assigns maps to a database's unmatched events. An event is deleted when its family,
        /// family owner or replicator event is missing, or its event is unlicensed. It is also
        /// deleted when pre-processing cannot find its objects, when no map is found, or when the
        /// map rejects it. Surviving events get the resolved map id, have outbound replication
        /// rules applied and receive a classification. The collection's update runs once after the
        /// loop.
        /// </summary>
        internal void matchSharePointEventsToMaps(ReplicatorDatabase ReplicatorDB)
        {
	        // check
	        bool enabled = true;
					// intialize collection
					var eventColl = new UnmatchedSharePointEvents(_publishServer.Replicator, ReplicatorDB, _publishServer);
					// Refresh loads the unmatched events once, before the loop starts.
					eventColl.Refresh();
					
					// wait object
					bool firstWait = true;
					
					// log start
					if (GeneralSettings.TraceInfo)
						GeneralSettings.TraceExecution("Match Events", "Start", String.Format("Count: {0}", eventColl.Count));

					//Go through each unmatched Event and see if there is a source to match them to

					foreach (var spEvent in eventColl)
					{
						if (GeneralSettings.TraceInfo)
							GeneralSettings.TraceExecution("Match Events", "Event", String.Format("LocalFamilyID: {0}, SiteID: {1}, WebID: {2}, Event: {3}", spEvent.LocalFamilyId, spEvent.SiteID, spEvent.WebID, spEvent.EventTypeId), spEvent.EventID);

						// single reference deletes
						var mapFamily = spEvent.ReplicationMapFamily;
						ReplicatorEvent replicatorEvent = null;
						try
						{
							replicatorEvent = spEvent.ReplicatorEvent;
						}
						catch (ReplicatorException)
						{
							//Eat this - happens when user tries to open a too old version of a plan, or a plan with too new of a version.
						}

						// A ReplicatorException while reading ReplicatorEvent leaves it null and
						// routes the event here for deletion.
						if (mapFamily == null || mapFamily.MapFamilyOwner == null || replicatorEvent == null || !replicatorEvent.Licensed)
						{
							// delete
							spEvent.deleteInternal();
							continue;
						}
						
						// wait a maximum of 30 seconds - minute
                        TimeSpan ts;
						// Only before the first surviving event, the thread sleeps until
						// MinProcessTime milliseconds have passed since that event's time. With
						// MinProcessTime 30000 and an event 12000 ms old, it sleeps 18000 ms.
						// Because of Math.Abs, an event time 5000 ms in the future also qualifies
						// and sleeps 35000 ms.
						if (firstWait)
						{
							var dtNow = DateTime.Now;
							// The current time is converted to UTC before subtracting, so
							// EventTime is treated as UTC.
							dtNow = dtNow.ToUniversalTime();
							ts = dtNow.Subtract(spEvent.EventTime);
							if (Math.Abs(ts.TotalMilliseconds) < _publishServer.Replicator.Settings.GeneralSettings.MinProcessTime)
								Thread.Sleep((int)(_publishServer.Replicator.Settings.GeneralSettings.MinProcessTime - ts.TotalMilliseconds));
							
							firstWait = false;
						}
								
						// Errors other than KeyNotFoundException are only traced. The ids then
						// stay null, the container lookup is skipped, and the event is deleted for
						// lack of a map.
						String repId = null;
						String parentRepId = null;
						try {
							// perform pre-processing (that's allowed to error)
							spEvent.PreProcessEvent();
							
							// stash repository Ids
							repId = spEvent.RepositoryId;
							parentRepId = spEvent.ParentRepositoryId;
						} catch (KeyNotFoundException) {
							// HACK : this will happen if we can't find the web or folder
							//   the unique id is in the wrong entry, it needs to be moved to
							//   the group only entry - so just delete it
							// delete
							spEvent.deleteInternal();
							continue;
						} catch (Exception ex) {
							if (GeneralSettings.TraceInfo)
								GeneralSettings.TraceExecution("Match Events", String.Format("Error pre-processing event. Event '{0}', Description '{1}', Error '{2}'", spEvent.EventTypeId, spEvent.Description, ex.Message));
						}
						
						// get container
						var eventContainer = parentRepId != null ? FetchEntityByRepositoryId(parentRepId, false) : null;
						
						// Reset for each event; only a web container can turn matching off,
						// through its template support.
						enabled = true;
						if (eventContainer is IWebEntity)
							enabled = spEvent.SourceWeb.IsSupportedTemplate;	

						// begin
						ReplicationMap currentRepMap = null;
						    
						// Without a container, or with an unsupported web template, no map search
						// runs and the event is deleted below.
						if (eventContainer != null && enabled) 
						{
							// log
							if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Match Events", String.Format("Container found - {0}", eventContainer.GetType().Name), eventContainer.EntityName);
						
							if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Match Events", "Start map search");
	
	                        // System families use their root map directly, and other families
	                        // search from the container with folder rejection turned off. For a
	                        // fixed set of event types, the root map is also chosen when the
	                        // container and item equal the root map owner's parent and id. A
	                        // KeyNotFoundException anywhere here leaves the map null.
	                        try {
                                // search all
                                if (spEvent.LocalFamilyId == _publishServer.SystemMapFamily.LocalFamilyId)
                        	    {
                        		    // handle system
                        		    currentRepMap = (ReplicationMap)_publishServer.SystemMapFamily.RootReplicationMap;
                        	    }
                        	    else if (spEvent.LocalFamilyId == _publishServer.AdaptiveSystemMapFamily.LocalFamilyId)
                        	    {
                        		    // handle system
                        		    currentRepMap = (ReplicationMap)_publishServer.AdaptiveSystemMapFamily.RootReplicationMap;
                        	    }
                        	    else
                                {
    	                            // search user
                                    currentRepMap = (ReplicationMap)FetchMapByEntityContainer(eventContainer, mapFamily.Id, false, false);

									// If output media plan, check if event matches Root Map anchor
									if (currentRepMap == null && (spEvent.EventTypeId == 800 || spEvent.EventTypeId == 700 || spEvent.EventTypeId == 701 || spEvent.EventTypeId == 100 || spEvent.EventTypeId == 5))
									{
										string containerRepID = eventContainer.RepositoryId;
										IReplicationMap rootMap = mapFamily.RootReplicationMap;
										if (containerRepID == rootMap.MapOwner.ParentRepositoryId && spEvent.ItemGuid == rootMap.MapOwner.EntityId)
										{
		                                   currentRepMap = (ReplicationMap)mapFamily.RootReplicationMap; // for Media Maps the IPublishBrabefen doesn't register.
										}
									}
                                }
	                        } catch (KeyNotFoundException) {
	                        }
							
							// log
							if (GeneralSettings.TraceInfo)
							    GeneralSettings.TraceExecution("Match Events", "End map search");
						}
						
						// validate
						bool isValid = false;
						// No map means invalid, and the event is deleted below.
						if (currentRepMap == null) 
						{
							// log
							if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Match Events", "No map Found", spEvent.LocalFamilyId);
						
							Console.WriteLine("WebID: {0}", spEvent.WebID);
							isValid = false;
						}
						else
						{
							// resolve map
							currentRepMap = currentRepMap.resolveMap(spEvent);
							
							// log
							if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Match Events", "Resolved Map", String.Format("LocalFamilyID: {0}, SiteID: {1}, WebID: {2}, InheritMapId: {3}", currentRepMap.LocalFamilyId, currentRepMap.SiteID, currentRepMap.WebID, currentRepMap.InheritanceReplicationMapID), currentRepMap.ID);
							
							// assign
							spEvent.ReplicationMapID = currentRepMap.ResolvedMapID;
							
							// test
							bool famEnabled = false;
							// A deleted family counts as disabled, so only the event types listed
							// below can pass.
							try
							{
								famEnabled = mapFamily.Enabled;
							}
							catch (KeyNotFoundException) //Thrown if the family has been deleted
							{
								famEnabled = false;
								if (GeneralSettings.TraceInfo)
									GeneralSettings.TraceExecution("Match Events", "No map Family Found", spEvent.LocalFamilyId);
							}

	                        // Don't check enabled on system event or old connection events
							if ((famEnabled && currentRepMap.Enabled) || (spEvent.EventTypeId == 900 || spEvent.EventTypeId == 901 || spEvent.EventTypeId == 902) || spEvent.EventTypeId == 910 || spEvent.EventTypeId == 911 || spEvent.EventTypeId == 912)
							{
								// log
								if (GeneralSettings.TraceInfo)
                                    GeneralSettings.TraceExecution("Match Events", "Check Event Validity");
								
								// validate
								isValid = currentRepMap.ValidEventCheck(spEvent);
	
								// prepare and check container if event is valid
								if (isValid)
								{
									// Either kind of validation failure marks the event invalid.
									// Other exceptions leave this method, skip the remaining
									// events and the final update, and are logged by
									// processReplicatorDatabase.
									try 
									{ 
										// validate event container
										spEvent.ValidateEventContainer(); 
									} 
									catch (KeyNotFoundException) 
									{ 
										isValid = false;
									}  
									catch (ReplicatorException) 
									{ 
										isValid = false;
									} 
									
									if (isValid)
									{
										try
										{
											// perform pre-package
											isValid = spEvent.PrePackageEvent(currentRepMap);
										}
										catch (Exception ex)
										{
											ReplicatorException.LogErrorException(ex);
											// A PrePackageEvent failure is logged, and the event
											// is still treated as valid.
											isValid = true;
										}
									}
								}
							}
							else
							{
								isValid = false;
							}
								
							// check event packaging formats
							if (isValid && (mapFamily.PackageFileFormat & spEvent.ReplicatorEvent.PackageFormats) != mapFamily.PackageFileFormat)
							{
								// Every package format bit the family requires must be present in
								// the event's formats. Family formats 0b011 with event formats
								// 0b001 give 0b001, which differs from 0b011, so the event is
								// rejected.
								isValid = false;
							}
							
							// log
							if (GeneralSettings.TraceInfo && !isValid)
                                GeneralSettings.TraceExecution("Match Events", "Map rejected event", String.Format("Map: {0}, Event: {1}", currentRepMap.ID, spEvent.EventTypeId), spEvent.EventID);
						}
						
						// Rejected events are removed, and continue skips rule processing for
						// them.
						if (!isValid)
						{
							// log
							if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Match Events", "Invalid event deleted");
						
							// remove
							spEvent.deleteInternal();
							continue;
						}
						
						// process
						currentRepMap.ProcessOutboundReplicationRules(spEvent);

						// Set the ClassificationID of the event based on the anchor map
						if (spEvent.ClassificationId == Guid.Empty)
						{
							try
							{
								// An event without a classification takes its map's; if reading
								// that throws, the server's default classification is used.
								spEvent.ClassificationId = currentRepMap.Classification.InternalId;
							}
							catch
							{
								// use default classification
								spEvent.ClassificationId = _publishServer.Classifications.DefaultClassification.InternalId;
							}
						}
					}
					
					// refresh data
					eventColl.update(true, false, false);
					
					// log end
					if (GeneralSettings.TraceInfo)
						GeneralSettings.TraceExecution("Match Events", "End", String.Format("Count: {0}", eventColl.Count));
	
	        }
	        
	        #endregion
        
        #region paths
        
        /// <summary>
        /// Will look at the given ContentEntity and it's child entities for changes within the changes window of dateTime. 
        /// </summary>
        /// <param name="ContentEntity">Base Id to query for changes from, typically site level.</param>
        /// <param name="FamilyId">Map family the changes are matched against.</param>
        /// <param name="ChangeStartDate">Startime</param>
        public void LookForChanges(IEntity ContentEntity, Guid FamilyId, DateTime ChangeStartDate)
        {
	        // Reads the change log of the content database that holds ContentEntity's site, from
	        // ChangeStartDate to now in UTC, and turns item, list and view changes into events for
	        // maps of FamilyId. Adds and updates of existing objects go through AddEvent. Deletes
	        // rebuild a minimal entity from the change record and call the server's long AddEvent
	        // overload directly. Changes whose map does not contain the event type are skipped.
	        if (GeneralSettings.TraceVerbose)
		        GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Start");
	        // get site
					ReplicatorSiteEntity siteEntity = null;
					// The site is derived from a site, web, list or folder. Any other type, or
					// null, throws because no change log can be chosen.
					if (ContentEntity != null)
					{
						if (ContentEntity is ReplicatorSiteEntity)
						{
							siteEntity = (ReplicatorSiteEntity)ContentEntity;
						}
						else if (ContentEntity is ReplicatorWebEntity)
						{
							ReplicatorWebEntity webEntity = (ReplicatorWebEntity)ContentEntity;
							siteEntity = webEntity.ParentSite;
						}
						else if (ContentEntity is ReplicatorListEntity)
						{
							ReplicatorListEntity listEntity = (ReplicatorListEntity)ContentEntity;
							siteEntity = listEntity.ParentWeb.ParentSite;
						}
						else if (ContentEntity is ReplicatorFolderEntity)
						{
							ReplicatorFolderEntity folderEntity = (ReplicatorFolderEntity)ContentEntity;
							siteEntity = folderEntity.ParentList.ParentWeb.ParentSite;
						}
					}
					if (siteEntity == null)
					{
						throw new ReplicatorException("Can't determine Replicator Event Tracking Database to add event to.");
					}
					
					if (GeneralSettings.TraceVerbose)
						GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Map Family", FamilyId.ToString());
					
					// get changes
					SPContentDatabase contentDb = siteEntity.GetSPSite().ContentDatabase;
					// The query spans the whole content database, not just ContentEntity, so
					// changes in other sites stored in the same database are examined too.
					SPChangeQuery query = new SPChangeQuery(false, false);
					query.Item = true;
					query.Folder = true;
					query.List = true;
					query.View = true;
					query.Add = true;
					query.Update = true;
					query.Delete = true;
					query.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.ContentDB, contentDb.Id, ChangeStartDate);
					// The end token is the current UTC time, so each call reads up to the moment
					// it starts.
					query.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.ContentDB, contentDb.Id, DateTime.Now.ToUniversalTime());
					
					// Changes are processed in the order GetChanges returns them.
					var changes = contentDb.GetChanges(query);
					
					if (GeneralSettings.TraceVerbose)
						GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Changes found", changes.Count);
					
					// enum
					foreach (SPChange change in changes)
					{
						// log
						if (GeneralSettings.TraceVerbose)
							GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Change", "Begin");

						// event type id
						if (change is SPChangeItem)
						{
							// Item changes resolve their list through findEntity with a
							// site;web;list id, so repeated changes in one list reuse the cached
							// entity.
							var itemChange = (SPChangeItem)change;
							
							// log
							if (GeneralSettings.TraceVerbose)
								GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Change", String.Format("Change Scope: ListItem, Change Type: {0}, SiteId: {1}, WebId: {2}, ListId: {3}, ItemId: {4}, Time: {5}", itemChange.ChangeType, itemChange.SiteId, itemChange.WebId, itemChange.ListId, itemChange.UniqueId, itemChange.Time));
							
							// get relative url
							var listEntity = (ReplicatorListEntity)findEntity(String.Format("{0};{1};{2}", itemChange.SiteId, itemChange.WebId, itemChange.ListId), String.Empty, LogicalContainerType.Unknown);
							ReplicatorListItemEntity itemEntity = null;

							// HACK : if folder item, create a folder entity
							SPListItem changedItem = null;
							// If GetItemByUniqueId throws ArgumentException or SPException,
							// changedItem stays null and the change goes to the delete path below.
							try
							{
								changedItem = listEntity.GetSPList().GetItemByUniqueId(itemChange.UniqueId);							
							}
							catch (ArgumentException)
							{
							}
							catch (SPException)
							{
							}
							if (changedItem != null)
							{
								// Items that are folders are wrapped as folder entities, which
								// selects the folder event types further down.
								if (changedItem.Folder != null)
								{
									itemEntity = new ReplicatorFolderEntity();
								}
								else
								{
									itemEntity = new ReplicatorListItemEntity();
								}

								itemEntity.SetSPListItem(listEntity, changedItem);
							}
							
							// stash necessary old data
							string repositoryId = listEntity.RepositoryId;
							String oldItemRelPath = String.Empty;
							string itemName = String.Empty;
	                    
							// grab friendly name from internal url; always set this regardless of event action o/w MoveItem events record the NEW friendly name instead of the OLD one
							PropertyInfo internalUrlProp = itemChange.GetType().GetProperty("InternalUrl", BindingFlags.Instance | BindingFlags.NonPublic);
							// InternalUrl is a non-public property read by reflection. When it is
							// absent or unreadable, the old path and item name stay empty and the
							// repository id stays at list level.
							if (internalUrlProp != null)
							{
								try
								{
									oldItemRelPath = internalUrlProp.GetValue(itemChange, null).ToString();
								}
								catch (System.Reflection.TargetInvocationException) { } // happens if the SPChangeItem meta data is not set correctly. 
	                            
								if (!string.IsNullOrEmpty(oldItemRelPath))
								{
									// Extends the list id with the containing folder's unique id.
									// With list URL Lists/Tasks, path Lists/Tasks/A/x.txt leaves
									// /A/x.txt, whose folder part /A is looked up. For
									// Lists/Tasks/x.txt the remainder /x.txt has its only slash at
									// 0, so the list root folder's id is used.
									var internalUrl = oldItemRelPath.Substring(listEntity.Url.Trim('/').Length);
									internalUrl = internalUrl.LastIndexOf('/') != 0 ? internalUrl.Substring(0, internalUrl.LastIndexOf('/')) : string.Empty;
									// adjust repository id
									if (!string.IsNullOrEmpty(internalUrl))
									{
										try
										{
											// A folder that cannot be found keeps the list-level
											// id.
											repositoryId += string.Format(";{0}", listEntity.ParentWeb.GetSPWeb().GetFolder(listEntity.Url.TrimEnd('/') + "/" + internalUrl.Trim('/')).UniqueId);											
										}
										catch (FileNotFoundException) // ignore
										{
										}
									}
									else
									{
										repositoryId += string.Format(";{0}", listEntity.GetSPList().RootFolder.UniqueId);
									}
									// The item name is the last segment of the old path, such as
									// x.txt; it fills empty names and titles below.
									itemName = oldItemRelPath.Substring(oldItemRelPath.LastIndexOf('/')+1);
								}
							}

	                        // process
							if (itemEntity != null)
							{
								if (string.IsNullOrEmpty(itemEntity.EntityName))
								{
									itemEntity.EntityName = itemName;
								}

								if (string.IsNullOrEmpty(itemEntity.Title))
								{
									itemEntity.Title = itemName;
								}

								int eventTypeId = -1;
								// Only Add and Update map to event types here: folders get 5 and
								// 6, other items 0 and 1. Other change types keep -1 and are
								// skipped.
								switch (change.ChangeType)
								{
									case SPChangeType.Add:
										eventTypeId = (itemEntity is ReplicatorFolderEntity ? 5 : 0);
										break;
									case SPChangeType.Update:
										eventTypeId = (itemEntity is ReplicatorFolderEntity ? 6 : 1);
										break;
								}
								
								if (eventTypeId != -1)
								{
									// get map
									IReplicationMap repMap = FetchMapByRepositoryId(repositoryId, FamilyId, false);
									
									// add event
									if (repMap != null && repMap.ContainsEvent(EventGroupIds.ListItemEvents, eventTypeId))
										AddEvent(repMap, itemEntity, itemEntity, EventGroupIds.ListItemEvents, eventTypeId, String.Empty, false, String.Empty,((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId);
								}
							}
							else
							{
								// HACK : Entity doesn't exist, typically since this is an 'item deleted' event
								// so we use SPChangeItem.Id to create the fake entity, then pass it to AddEvent
								if (change.ChangeType == SPChangeType.Delete)
								{
									// Delete path: the item no longer exists, so a list item
									// entity is assembled from the change record (BeforeId,
									// UniqueId, list id) and the old path.
									itemEntity = new ReplicatorListItemEntity();
									itemEntity.ParentEntity = listEntity;
									
									// The old name decides the type. A match on the folder pattern
									// makes a folder, and a name with a dot followed by three word
									// characters, such as report.pdf, makes a file. Anything else
									// is a list item. Files and list items carry type:oldpath as
									// source data.
									Regex folder_Regex = new Regex("[\\w*]_.000"); 
									Regex file_Regex = new Regex("[\\w*][.]{1}[\\w]{3}");
									
									int type = -1;
									string sourceData = string.Empty;
									if (folder_Regex.IsMatch(itemName))
									{
										type = (int)ListItemEntityType.Folder;
									}
									else if (file_Regex.IsMatch(itemName))
									{
										type = (int)ListItemEntityType.File;
										sourceData = String.Format("{0}:{1}", type, oldItemRelPath);
									}
									else
									{
										type = (int)ListItemEntityType.ListItem;
										sourceData = String.Format("{0}:{1}", type, oldItemRelPath);
									}
									
									itemEntity.Id = itemChange.BeforeId;
									itemEntity.EntityId = itemChange.UniqueId;
									itemEntity.Type = (ListItemEntityType)type;
									itemEntity.ListName = listEntity.Title;
									itemEntity.ParentListId = itemChange.ListId;
									itemEntity.ReplicatorId = itemChange.UniqueId;
									// FolderPath is the old path up to its last slash:
									// Lists/Tasks/A/x.txt gives Lists/Tasks/A.
									itemEntity.FolderPath = oldItemRelPath.Substring(0, oldItemRelPath.LastIndexOf('/'));
									itemEntity.ParentRepositoryId = repositoryId;
									
									// Folders and files use event type 2, and list items use 7.
									int eventTypeId = (type == (int)ListItemEntityType.Folder || type == (int)ListItemEntityType.File ? 2 : 7);
									
									// add event
									if (eventTypeId != -1)
									{
										// get site
										ReplicatorSiteEntity parentSite = itemEntity.ParentList.ParentWeb.ParentSite;
										ReplicatorWebEntity parentWeb = itemEntity.ParentList.ParentWeb;
									
										// get map
										IReplicationMap repMap = FetchMapByRepositoryId(repositoryId, FamilyId, false);
									
										// add event
										if (repMap != null && repMap.ContainsEvent(EventGroupIds.ListItemEvents, eventTypeId))
											_publishServer.AddEvent(repMap, parentSite.EntityId.ToString(), string.Empty, parentSite.EntityId, parentWeb.EntityId, -1, itemEntity.ParentEntity.EntityId, sourceData, (int)listEntity.GetSPList().BaseTemplate, -1, itemEntity.Id, itemEntity.EntityId, itemName, itemEntity.ParentEntity.EntityId, itemEntity.Id.ToString(), eventTypeId, oldItemRelPath, false, false, String.Empty, String.Empty, "-1", false, String.Empty, true, String.Empty, itemName, null, ((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId, String.Empty, Guid.Empty, string.Empty, itemEntity.ParentRepositoryId, null);
									}
								}
							}
						}
						else if (change is SPChangeList)
						{
							// List changes resolve the web through findEntity with a site;web id
							// and then open the list by id. ArgumentException or SPException from
							// that open leaves the list null.
							var listChange = (SPChangeList)change;
							
							// log
							if (GeneralSettings.TraceVerbose)
								GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Change", String.Format("Change Scope: List, Change Type: {0}, SiteId: {1}, WebId: {2}, ListId: {3}, Time: {4}", listChange.ChangeType, listChange.SiteId, listChange.WebId, listChange.Id, listChange.Time));
						
							// get entity
							var webEntity = (ReplicatorWebEntity)findEntity(String.Format("{0};{1}", listChange.SiteId, listChange.WebId), String.Empty, LogicalContainerType.Unknown);
							ReplicatorListEntity listEntity = null;

							SPList changedList = null;

							try
							{
								changedList = webEntity.GetSPWeb().Lists.GetList(listChange.Id, false);
							}
							catch(ArgumentException)
							{
							}
							catch (SPException)
							{
							}
							if (changedList != null)
							{
								listEntity = new ReplicatorListEntity();
								listEntity.SetSPList(webEntity, changedList);
							}

							if (listEntity != null)
							{
								// Add maps to event type 100 and Update to 101 in the list event
								// group.
								string repositoryId = String.Format("{0};{1};{2}", listChange.SiteId, listChange.WebId, listChange.Id);
					
								// get event type id
								int eventTypeId = -1;
								switch (change.ChangeType)
								{
									case SPChangeType.Add:
										eventTypeId = 100;
										break;
									case SPChangeType.Update:
										eventTypeId = 101;
										break;
								}
								
								if (eventTypeId != -1)
								{
									// get map
									IReplicationMap repMap = FetchMapByRepositoryId(listEntity.RepositoryId, FamilyId, false);
									
									// add event
									if (repMap != null && repMap.ContainsEvent(EventGroupIds.ListEvents, eventTypeId))
										AddEvent(repMap, listEntity, listEntity, EventGroupIds.ListEvents, eventTypeId, String.Empty, false, String.Empty,((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId);
								}
							}
							else
							{
								// HACK : Entity doesn't exist, typically since this is an 'item deleted' event
								// so we use SPChangeItem.Id to create the fake entity, then pass it to AddEvent
								if (change.ChangeType == SPChangeType.Delete)
								{
									// A deleted list is recorded as event 102 in the web event
									// group against the web's map. Its name is the last segment of
									// InternalUrl, so Lists/Tasks gives Tasks.
									listEntity = new ReplicatorListEntity();
									listEntity.ParentEntity = webEntity;
									
									string itemName = string.Empty;
									string oldItemRelPath = string.Empty;
									
									// grab friendly name from internal url; always set this regardless of event action o/w MoveItem events record the NEW friendly name instead of the OLD one
									PropertyInfo internalUrlProp = listChange.GetType().GetProperty("InternalUrl", BindingFlags.Instance | BindingFlags.NonPublic);
									if (internalUrlProp != null)
									{
										oldItemRelPath = internalUrlProp.GetValue(listChange, null).ToString();
										if (!string.IsNullOrEmpty(oldItemRelPath))
										{
											string[] ids = oldItemRelPath.Split('/');
											itemName = ids[ids.Length - 1];
										}
									}
									
									listEntity.EntityId = listChange.Id;
									listEntity.EntityName = itemName;
									listEntity.Title = itemName;
									listEntity.ParentRepositoryId = (webEntity).RepositoryId;
									
									// get site
									ReplicatorSiteEntity parentSite = webEntity.ParentSite;
									
									// get map
									IReplicationMap repMap = FetchMapByRepositoryId(webEntity.RepositoryId, FamilyId, false);
									
									// add event
									if (repMap != null && repMap.ContainsEvent(EventGroupIds.WebEvents, 102))
										_publishServer.AddEvent(repMap, parentSite.EntityId.ToString(), string.Empty, parentSite.EntityId, webEntity.EntityId, -1, listEntity.EntityId, itemName, -1, -1, -1, Guid.Empty, itemName, listEntity.EntityId, string.Empty, 102, itemName, false, false, String.Empty, String.Empty, "-1", false, String.Empty, true, String.Empty, itemName, null, ((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId, String.Empty, Guid.Empty, string.Empty, listEntity.ParentRepositoryId, null);
								}
							}
						}
						else if (change is SPChangeView)
						{
							SPChangeView viewChange = (SPChangeView)change;
							
							// log
							if (GeneralSettings.TraceVerbose)
								GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Change", String.Format("Change Scope: View, Change Type: {0}, SiteId: {1}, WebId: {2}, ListId: {3}, ViewId: {4}, Time: {5}", viewChange.ChangeType, viewChange.SiteId, viewChange.WebId, viewChange.ListId, viewChange.Id, viewChange.Time));

							// get entity
							ReplicatorListEntity listEntity = (ReplicatorListEntity)findEntity(String.Format("{0};{1};{2}", viewChange.SiteId, viewChange.WebId, viewChange.ListId), String.Empty, LogicalContainerType.Unknown);
							Brabefen.Replicator.Entities.LookAndFeel.ViewEntity viewEntity = null;
							
							SPView changedView = null;
							try
							{
								// The view is looked up by id on the resolved list; a missing view
								// leaves viewEntity null.
								changedView = listEntity.GetSPList().Views[viewChange.Id];
							}
							catch (ArgumentException)
							{
							}
							catch (SPException)
							{
							}
							if (changedView != null)
							{
								viewEntity = new Brabefen.Replicator.Entities.LookAndFeel.ViewEntity();
								viewEntity.SetSPView(listEntity, changedView);
							}
							
							string repositoryId = listEntity.RepositoryId;
							
							// A view that exists but has no name also goes to the else branch,
							// which acts only on Delete changes.
							if (viewEntity != null && !String.IsNullOrEmpty(viewEntity.EntityName))
							{
								// Only Add, Update and Delete Changes are supported
								int eventTypeId = -1;
								// Add maps to 9000 and Update to 9002 in the list event group.
								switch (change.ChangeType)
								{
									case SPChangeType.Add:
										eventTypeId = 9000;
										break;
									case SPChangeType.Update:
										eventTypeId = 9002;
										break;
								}
								
								if (eventTypeId != -1)
								{
									// get map
									IReplicationMap repMap = FetchMapByRepositoryId(repositoryId, FamilyId, false);
									
									// add event
									if (repMap != null && repMap.ContainsEvent(EventGroupIds.ListEvents, eventTypeId))
										AddEvent(repMap, viewEntity, viewEntity, EventGroupIds.ListEvents, eventTypeId, String.Empty, false, String.Empty,((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId);
								}
							}
							else
							{
								// HACK : Entity doesn't exist, typically since this is an 'item deleted' event
								// so we use SPChangeItem.Id to create the fake entity, then pass it to AddEvent
	                            if (change.ChangeType == SPChangeType.Delete)
								{
									// Deleted views: the view's file path is no longer available,
									// so three narrower change queries on the web rebuild it. They
									// find the view's add change, the file added within a minute
									// of it, and the last rename of that file before the delete.
									viewEntity = new Brabefen.Replicator.Entities.LookAndFeel.ViewEntity();
									viewEntity.ParentEntity = listEntity;
									viewEntity.EntityId = viewChange.Id;
		                            viewEntity.ParentRepositoryId = repositoryId;
		                           
		                            // get site, web node
		                            ReplicatorWebEntity webEntity = listEntity.ParentWeb;
		                            ReplicatorSiteEntity parentSite = webEntity.ParentSite;

									// get map
									IReplicationMap repMap = FetchMapByRepositoryId(repositoryId, FamilyId, false);
		                     
									// add event
									if (repMap != null && repMap.ContainsEvent(EventGroupIds.ListEvents, 9001))
									{
										// trigger delete custom 'extra-event' - update database to handle
	                                    query = new SPChangeQuery(false, false);
	                                    query.View = true;
	                                    query.Add = true;
	                                    // First query: view additions from the list's creation
	                                    // time until one minute after the delete, filtered below
	                                    // to this view's id.
	                                    query.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, listEntity.Created);
	                                    query.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, viewChange.Time.AddMinutes(1));
	                                    changes = webEntity.GetSPWeb().GetChanges(query);
	                                    // Reassigning changes does not disturb the outer foreach,
	                                    // which already holds the enumerator of the original
	                                    // collection.
	                                    IEnumerable<SPChangeView> viewChanges = changes.Cast<SPChangeView>().Where(delegate(SPChangeView viewChangeIter) { return viewChangeIter.Id == viewChange.Id; });
	                                    if (viewChanges.Count() > 0)
	                                    {
	                                        SPChangeView addViewChange = viewChanges.First();
	                                        query = new SPChangeQuery(false, false);
	                                        query.File = true;
	                                        query.Add = true;
	                                        // Second query: file additions from one minute before
	                                        // to one minute after the view was added. The first
	                                        // result is taken as the view's file.
	                                        query.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, addViewChange.Time.AddMinutes(-1));
	                                        query.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, addViewChange.Time.AddMinutes(1));
	                                        changes = webEntity.GetSPWeb().GetChanges(query);
	                                        if (changes.Count > 0)
	                                        {
	                                            // get url, parse into url, name
	                                            SPChangeFile viewfileChange = (SPChangeFile)changes[0];
	                                            Guid fileId = viewfileChange.UniqueId;
	                                            
	                                            query = new SPChangeQuery(false, false);
	                                            query.File = true;
	                                            query.Rename = true;
	                                            query.ChangeTokenStart = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, viewfileChange.Time.AddMinutes(-1));
	                                            // Third query: renames from one minute before the
	                                            // file's creation to one minute after the delete.
	                                            // The last rename with the same file id gives the
	                                            // final URL; otherwise the add change's URL is kept.
	                                            query.ChangeTokenEnd = new SPChangeToken(SPChangeCollection.CollectionScope.Web, viewChange.WebId, viewChange.Time.AddMinutes(1));
	                                            changes = webEntity.GetSPWeb().GetChanges(query);
	                                            IEnumerable<SPChangeFile> viewfileChanges = changes.Cast<SPChangeFile>().Where(delegate(SPChangeFile viewFile) { return viewFile.UniqueId == fileId; });
	                                            if (viewfileChanges.Count() > 0)
	                                            {
	                                                viewfileChange = viewfileChanges.Last();
	                                            }
	                                            
	                                            String internalUrl = String.Empty;
								PropertyInfo internalUrlProp = viewfileChange.GetType().GetProperty("InternalUrl", BindingFlags.Instance | BindingFlags.NonPublic);
								if (internalUrlProp != null)
								{
									try
									{
										internalUrl = internalUrlProp.GetValue(viewfileChange, null).ToString();
									}
									catch (System.Reflection.TargetInvocationException) { } // happens if the SPChangeItem meta data is not set correctly. 
								}
	                                            if (!String.IsNullOrEmpty(internalUrl))
	                                            {
	                                                // get file name
		                                            String folderUrl = internalUrl.Substring(0, internalUrl.LastIndexOf('/')).TrimEnd('/');
		                                            // Splits the URL at its last slash into folder and
		                                            // file name, so Lists/Tasks/MyView.aspx gives source
		                                            // data Lists/Tasks:MyView.aspx.
		                                            String fileName = internalUrl.Substring(internalUrl.LastIndexOf('/') + 1).TrimStart('/');
		                                            
		                                            // assemble source data
		                                            String sourceData = String.Format("{0}:{1}", folderUrl, fileName);
									
									// Recorded as event 9001, with the view id as connector and
									// the full internal URL as the old path.
									_publishServer.AddEvent(repMap, parentSite.EntityId.ToString(), String.Empty, parentSite.EntityId, webEntity.EntityId, -1, listEntity.EntityId, sourceData, (int)listEntity.GetSPList().BaseTemplate, -1, -1, viewEntity.EntityId, String.Empty, listEntity.EntityId, viewEntity.EntityId.ToString(), 9001, internalUrl, false, false, String.Empty, String.Empty, "-1", false, String.Empty, true, String.Empty, String.Empty, null, ((ReplicationMapFamily)((ReplicationMap)repMap).Family).Classification.InternalId, String.Empty, Guid.Empty, string.Empty, viewEntity.ParentRepositoryId, null);
	                                            }
	                                        } else {
	                                            if (GeneralSettings.TraceVerbose)
					                                GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "ViewDelete change", "Unable to determine enough information to schedule view delete.");
		                                    }
	                                    } else {
			                                if (GeneralSettings.TraceVerbose)
				                                GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "ViewDelete change", "Unable to determine enough information to schedule view delete.");
		                                }
									}
								}                     
		                    }
						}
						
						// log
						if (GeneralSettings.TraceVerbose)
							GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "Change", "End");
					}
					
	        // log
			if (GeneralSettings.TraceVerbose)
				GeneralSettings.TraceExecution("SOM.Connection::LookForChanges", "End");
        } // end function LookForChanges

#endregion

#region entity operations

		/// <summary>
		/// Fills the child entities for the given entity. 
		/// This only applies for container entities such as lists, folders, and webs.
		/// This will no longer return a enumerator, all data will be filled into the entity object,
		/// the user may then iterate through the chlidren entities for the given entity using 
		/// the entity's 'GetEntitiesByType' method.
		/// </summary>
		/// <param name="OperationHost"></param>
		/// <param name="Entity"></param>
		public void FillChildEntitiesForEntity(IEntityOperationHost OperationHost, IEntity Entity)
		{
			// Skipped when FillLevel already has every ChildContainers bit. Otherwise the entity's
			// operation fills the children into the entity itself.
			if ((Entity.FillLevel & EntityFillLevel.ChildContainers) != EntityFillLevel.ChildContainers)
			{
				var operation = fetchEntityOperation(OperationHost, Entity);
				// Sets the host explicitly, even when fetchEntityOperation already assigned one.
				operation.OperationHost = OperationHost;
				operation.FillEntity(Entity, EntityFillLevel.ChildContainers);
			}
		}

		/// <summary>
		/// Loads the operations for the connection from the registered types
		/// </summary>
		protected virtual void loadOperationsContainer()
		{
			// Maps each entity type's short Name to the operation class that handles it.
			// fetchEntityOperation resolves by Entity.GetType().Name, so two entity types with the
			// same short name would share one registration. An override replaces this whole method
			// unless it calls it.
			_operationsContainer = new UnityContainer();

			_operationsContainer.RegisterType<IEntityOperation, RepositoryOperations>(typeof(ReplicatorWebApplicationEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, SiteOperations>(typeof(ReplicatorSiteEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, WebOperations>(typeof(ReplicatorWebEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ListOperations>(typeof(ReplicatorListEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, FolderOperations>(typeof(ReplicatorFolderEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, AlertOperations>(typeof(AlertEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, BambooListRollupListItemOperations>(typeof(BambooListRollupListItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ContentTypeOperations>(typeof(ReplicatorContentTypeEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ContentTypeWorkflowAssociationOperations>(typeof(ContentTypeWorkflowAssociationEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, DataConnectionLibraryItemOperations>(typeof(DataConnectionLibraryItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, DiscussionBoardItemOperations>(typeof(DiscussionBoardItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, FeatureOperations>(typeof(FeaturesEntity).Name);
			
			_operationsContainer.RegisterType<IEntityOperation, FileOperations>(typeof(FileEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, WebFileOperations>(typeof(WebFileEntity).Name);

			// ReplicatorFolderEntity is registered a second time with the same operation type; the
			// later registration replaces the earlier one with an identical mapping.
			_operationsContainer.RegisterType<IEntityOperation, FolderOperations>(typeof(ReplicatorFolderEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, FormLibraryItemOperations>(typeof(FormLibraryItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, IssueListItemOperations>(typeof(IssueListItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ListItemWorkflowInstanceOperations>(typeof(ListItemWorkflowInstanceEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, PageLibraryItemOperations>(typeof(PageLibraryItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, PermissionLevelOperations>(typeof(ReplicatorPermissionLevelEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, PermissionOperations>(typeof(ReplicatorPermissionEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, RecycleBinItemListItemOperations>(typeof(RecycleBinListItemEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, RecycleBinItemListOperations>(typeof(RecycleBinListEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, SiteColumnOperations>(typeof(SiteColumnEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ListWorkflowAssociationOperations>(typeof(SPDWorkflowAssociationEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, UserOperations>(typeof(ReplicatorUserEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, WorkflowTaskOperations>(typeof(WorkflowTaskEntity).Name);
			_operationsContainer.RegisterType<IEntityOperation, ListItemOperations>(typeof(ReplicatorListItemEntity).Name);

			_operationsContainer.RegisterType<IEntityOperation, Brabefen.EntityOperations.SOM.LookAndFeel.SiteLogoOperations>(typeof(SiteLogoEntity).Name);
		}

		/// <summary>
		/// Registers the caller's host in the container when no host or a different one is
		/// registered, then resolves the operation registered under the entity's short type name.
		/// The registered host is container-wide, so the last host passed is the one later
		/// resolutions can inject. An entity type with no registration makes Resolve throw.
		/// </summary>
		protected IEntityOperation fetchEntityOperation(IEntityOperationHost OperationHost, IEntity Entity)
		{
			if (_operationsContainer.IsRegistered(typeof(IEntityOperationHost)))
			{
				var host = _operationsContainer.Resolve<IEntityOperationHost>();
				if (host != OperationHost)
				{
					_operationsContainer.RegisterInstance(OperationHost);
				}
			}
			else
			{
				_operationsContainer.RegisterInstance(OperationHost);
			}

			var operation = _operationsContainer.Resolve<IEntityOperation>(Entity.GetType().Name);
			// A host already set on the operation, for example by injection, is left in place.
			if (operation.OperationHost == null)
				operation.OperationHost = OperationHost;
			
			return operation;
		}

		/// <summary>
		/// Fills the given entity to the given fill level
		/// </summary>
		/// <param name="Entity">Entity to fill</param>
		/// <param name="FillLevel">Fill Level to fill the Entity to</param>
		public void FillEntity(IEntityOperationHost OperationHost, IEntity Entity, EntityFillLevel FillLevel)
		{
			// The operation is chosen by the type of the entity being filled.
			var operation = fetchEntityOperation(OperationHost, Entity);
			operation.FillEntity(Entity, FillLevel);
		}

		/// <summary>
		/// Fills the given entity to the given file level and the given argument for all 
		/// custom flags used for customizing filling in Entity Operations
		/// </summary>
		/// <param name="Entity">Entity to fill</param>
		/// <param name="FillLevel">Fill Level to fill the Entity to</param>
		/// <param name="EntityCustomFillLevelFlag">Custom flag for operation to customize Fill Logic</param>
		public void FillEntity(IEntityOperationHost OperationHost, IEntity Entity, EntityFillLevel FillLevel, Enum EntityCustomFillLevelFlag, string AdditionalData)
		{
			// Same resolution as the three-argument overload; the custom flag and additional data
			// are passed to the operation unchanged.
			var operation = fetchEntityOperation(OperationHost, Entity);
			operation.FillEntity(Entity, FillLevel, EntityCustomFillLevelFlag, AdditionalData);
		}

		/// <summary>
		/// Will create a new Content Entity based on the Entity given, 
		/// and search the given Associated Entity to see if an item
		/// already exists, if an item does already exist, it will return
		/// null and it is up to the calling function to call the UpdateEntity
		/// method this this new object and the previous entity returned from
		/// the find.
		/// </summary>
		/// <param name="OldEntity"></param>
		/// <param name="NewEntity"></param>
		/// <param name="ParentEntity"></param>
		public IEntity CreateEntity(IEntityOperationHost OperationHost, IEntity OldEntity, IEntity NewEntity, IEntity ParentEntity)
		{
			// The operation is chosen by NewEntity's type, so OldEntity may be of a different
			// type.
			var operation = fetchEntityOperation(OperationHost, NewEntity);
			return operation.CreateEntity(OldEntity, NewEntity, ParentEntity);
		}

			/// <summary>
			/// Update the Content of this Entity
			/// </summary>
			/// <param name="NewEntity"></param>
			/// 
		public IEntity UpdateEntity(IEntityOperationHost OperationHost, IEntity OldEntity, IEntity NewEntity, IEntity TargetEntity, bool IsNew)
		{
			// Chosen by NewEntity's type, as in CreateEntity.
			var operation = fetchEntityOperation(OperationHost, NewEntity);
			return operation.UpdateEntity(OldEntity, NewEntity, TargetEntity, IsNew);
		}

	    public void DeleteEntity(IEntityOperationHost OperationHost, IEntity OldEntity, IEntity TargetEntity)
		{
			// Chosen by the type of TargetEntity, the object being deleted, rather than
			// OldEntity's.
			var operation = fetchEntityOperation(OperationHost, TargetEntity);
			operation.DeleteEntity(OldEntity, TargetEntity);
		}

            /// <summary>
            /// Fetches an existing Entity from the client based on the New Entity, and the parent Entity.
            /// If the New Entity is empty, then the AssociatedEntity's name should be used to find the match.
            /// </summary>
            /// <param name="ParentEntity"></param>
            /// <param name="OldEntity"></param>
            /// <param name="NewEntity"></param>
            /// 
		public IEntity FetchEntity(IEntityOperationHost OperationHost, IEntity ParentEntity, IEntity OldEntity, IEntity NewEntity)
		{
			// Chosen by OldEntity's type, unlike CreateEntity and UpdateEntity, which use
			// NewEntity.
			var operation = fetchEntityOperation(OperationHost, OldEntity);
			return operation.FindEntity(ParentEntity, OldEntity, NewEntity);
		}

#endregion
	}
}
