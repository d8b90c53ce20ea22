/*
 * Represents one replicated web application whose scalar settings live in a PublishServersRow;
 * most properties read and write that row directly. Related collections (servers, replication
 * groups, queues, packages, map families, sequence keys, maps) are built on first access and
 * cached in fields, and some are refreshed from the replicator configuration database. The static
 * Create method builds the concrete subclass named in the row, falling back to defaults chosen by
 * the SharePoint major version. XML settings in the Configuration column are parsed once into a
 * cached node, read through a generic typed parser, and written back by re-serialising that node
 * into Configuration, which clears the cache. processConnectionUpdates starts one UpdateConnection
 * call per server, optionally on the thread pool, and blocks until every call has finished.
 */
using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Threading;
using System.Reflection;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using Lorvevex.Replicator.Utilities;
using ResourceText = Lorvevex.Replicator.Utilities.ResourceText;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen;
using Brabefen.Connections;
using Brabefen.Replicator;
using Brabefen.Replicator.Utilities;
using Brabefen.Replicator.Interfaces;
using Microsoft.Win32;
using System.Data;
using PublishServersDS = Lorvevex.Replicator.BusinessEntities.PublishServersDS;
using Microsoft.RDC;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.SharePoint;


namespace Lorvevex.Replicator
{
	[DebuggerDisplay("Name = {this.Name}")]
	public abstract partial class PublishServer : DatabaseBaseObject, IPublishServer
	{
		#region Constants
		  //PublishServer Settings Keys
		public const string EXPORTSETTING_CUSTOMBOUNDONLY = "CUSTOMBOUNDONLY";
		/// <summary>
		/// Attribute names looked up in the Configuration XML through
		/// retrieveSettingFromConfigurationXML and updateSettingOnConfigurationXML, so each must
		/// match the attribute name stored in the row exactly.
		/// </summary>
		public const string IMPORTSETTING_PROCESSWEBAPPSETTINGS = "ProcessWebAppSettings";
		public const string IMPORTSETTING_USEFARMASTEMPLATE = "UseFarmAsTemplate";
		public const string IMPORTSETTING_PROCESSCONNECTIONS = "ProcessConnections";
		public const string IMPORTSETTING_PROCESSGROUPS = "ProcessGroups";
		public const string IMPORTSETTING_PROCESSMAPFAMILIES = "ProcessMapFamilies";
		public const string IMPORTSETTING_PROCESSCLASSIFICATIONS = "ProcessClassifications";
		public const string IMPORTSETTING_USEWEBAPPIDASREMOTEID = "WebAppIDAsRemoteID";

		#endregion

		/// <summary>
		/// Set at the end of every Dispose call, so a second Dispose skips all cleanup, including
		/// the base call.
		/// </summary>
		private bool					_disposed;
		/// <summary>
		/// Filled lazily by Servers or SystemReplicationGroup, whichever runs first, and disposed
		/// and cleared in Dispose.
		/// </summary>
		private ServerCollection		_servers;
		private ReplicationGroupsCollection _replicationGroups;
		/// <summary>
		/// Built once per instance by SystemReplicationGroup; it is excluded from serialization.
		/// </summary>
		[NonSerialized] private ReplicationGroup _systemReplicationGroup;
        /// <summary>
        /// Created empty on first access by ReplicatorSharePointDatabases and then handed out as
        /// the same instance.
        /// </summary>
        private Dictionary<string, ReplicatorDatabase> _replicatorSharePointDatabases;

		/// <summary>
		/// Exposed through Connection and disposed in Dispose through its IDisposable interface, so
		/// an assigned connection must implement IDisposable.
		/// </summary>
		protected IConnection _connection;

		private HealthCheck				_healthCheck;
		/// <summary>
		/// Unrefreshed queue used only as a factory for outbound queue items; see emptyQueue.
		/// </summary>
		private ReplicationQueue		_emptyQueue;
		private ReplicationQueue		_replicationQueue;
		private FilteredReplicationQueue _filteredReplicationQueue;
		private FilteredReplicationPackageCollection	_replicationPackages;
		private CancelledPackageCollection	_cancelledReplicationPackages;

		/// <summary>
		/// Fixed ID under which SystemReplicationGroup adds its group to ReplicationGroups, so
		/// every instance builds the group with the same ID.
		/// </summary>
		internal Guid SYSTEMREPLICATIONGROUPID = new Guid("{299EA414-69CA-4BC8-BF8B-AB15AA096271}");
		internal string SYSTEMREPLICATIONGROUPNAME = "System Replication Group";
		
		private Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection _mapFamilies;
		

		private SequenceKeyCollection _sequenceKeys;
		private SequenceKeyCollection _outboundSequenceKeys;
		private SequenceKeyCollection _inboundSequenceKeys;
		private Lorvevex.Replicator.ReplicationMaps.ReplicationMapCollection _allReplicationMaps;


		private ReplicationPackageCollection _allReplicationPackages;

		/// <summary>
		/// Root node parsed from Configuration; it is reset to null whenever Configuration is
		/// assigned and is excluded from serialization.
		/// </summary>
		[NonSerialized] private System.Xml.XmlNode _configurationAsXml = null;
		private PublishServerPackageProcessingStats _publishServerProcessingStats;
		private Brabefen.Entities.SOM.ReplicatorWebApplicationEntity _entity;
        protected bool _saveStateOnly;

        internal Guid SYSTEMMAPFAMILYID = new Guid("{620E8B73-04A1-4CE3-B5A0-51B43070FCEF}");
        internal string SYSTEMMAPFAMILYNAME = "System Map Family";

        internal Guid ADAPTIVESYSTEMMAPFAMILYID = new Guid("{7952553E-D2A4-4EF5-B96C-CB2DD2A84780}");
        internal string ADAPTIVESYSTEMMAPFAMILYNAME = "System Map Family";

		private Brabefen.Replicator.Interfaces.IReplicationMapFamily _systemMapFamily;

        private Brabefen.Replicator.Interfaces.IReplicationMapFamily _adaptiveSystemMapFamily;
		private ClassificationCollection _classifications;
		private Guid _id = Guid.Empty;
		private Guid _remoteID = Guid.Empty;

		/// <summary>
		/// Set from the constructor argument, which overwrites this true initial value for every
		/// instance built through the protected constructor.
		/// </summary>
		private bool _createDefaults = true;

		private Brabefen.Replicator.ArchiveEventLogging.Configurations.ArchiveEventLoggingConfiguration _archiveEventLogConfiguration;

		private SignatureManifest _cacheSignatureManifest;
		private FileStream _cacheData;
		private Mutex _RDCCacheMutex;

		private UserMappingsCollection _UserMappingsCollection;
		private bool _createReplicatorDBs;
		private Rules.RuleProviderCollection _RuleProviderCollection;

		internal const string SERIALIZATION_CACHE_SIG_FILE = ".sig";
		internal const string RDC_DATA_CACHE = ".dat";
		internal const string RDC_DATA_CACHE_PREPARED = ".datPrepared";
		internal const string CACHE_PREP_DIR = "NewCachePrep";

		#region Protected Methods

		/// <summary>
		/// The base constructor receives the row and the new-row flag; the default-creation flag is
		/// kept here for later use.
		/// </summary>
		protected PublishServer(PublishServerCollection ParentCollection, DataRow row, bool CreateDefaults, bool bNewDSRow) : base(ParentCollection, row, bNewDSRow)
		{
			_createDefaults = CreateDefaults;
		}


		/// <summary>
		/// Creates a PublishServer object based on type saved to a given row in the database
		/// </summary>
		/// <param name="args">IPublishServer, PublishServerDS.PublishServersRow, bool Create Default Maps flag</param>
		/// <returns>PublishServer object</returns>
		public static PublishServer Create(params object[] args)
		{	
            // args[1] must be the PublishServersRow; a missing element throws
            // IndexOutOfRangeException and another type throws InvalidCastException before
            // anything is built.
            PublishServersDS.PublishServersRow row = (PublishServersDS.PublishServersRow)args[1];
			
            // An empty TypeName or AssemblyName falls back to the WSS30 constants when SharePoint
            // reports major version WSS30, and otherwise to the WSS40 constants, so older rows
            // without these columns still load.
            string type = row.TypeName;
			if( string.IsNullOrEmpty(type) )
			{
				if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
				{
					type = PUBLISHSERVER_WSS30_TYPE_NAME;
				}
				else
				{
                    type = PUBLISHSERVER_WSS40_TYPE_NAME;
				}
			}

			string assembly = row.AssemblyName;
			if(string.IsNullOrEmpty(assembly))
			{
				if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
				{
					assembly = PUBLISHSERVER_WSS30_ASSEMBLY_NAME;
				}
				else
				{
                    assembly = PUBLISHSERVER_WSS40_ASSEMBLY_NAME;
				}
			}

			// The whole args array is forwarded, so the selected type needs a constructor that
			// accepts the same arguments in the same order.
			return (PublishServer)Brabefen.Replicator.Utilities.WSSVersionHelper.CreateInstance( type, assembly, args );
		}

		#endregion

		#region Properties

		internal PublishServersDS.PublishServersRow Row 
		{
			get
			{
				// Downcasts the base row, which holds because Create and the constructor always
				// receive a PublishServersRow.
				return (PublishServersDS.PublishServersRow)row;
			}
		}

		#endregion

		#region Dispose


		protected override void Dispose(bool Disposing)
		{
			// Each cached object is disposed and then nulled, so a later lazy getter would build a
			// fresh one rather than reuse a disposed one.
			if( !_disposed )
			{
				try
				{
					//clean up any managed resources here
					if( Disposing )
					{
						// Clear Servers and connection
						if( _cacheData != null )
						{
							_cacheData.Close();
							_cacheData = null;
						}
						
						if( _servers != null )
						{
                            _servers.Dispose();
                            _servers = null;
                        }
						
						if( _replicationQueue != null )
						{
							_replicationQueue.Dispose();
							_replicationQueue = null;
						}
						
						if (_replicationPackages != null)
						{
							_replicationPackages.Dispose();
							_replicationPackages = null;
						}
		
						if( _emptyQueue != null )
						{
							_emptyQueue.Dispose();
							_emptyQueue = null;
						}

						// The connection is released last among the managed resources, after the
						// queues and packages.
						if (_connection != null)
						{
							((IDisposable)_connection).Dispose();
							_connection = null;
						}
					}
				}
				finally
				{
					//clean up any unmanaged resources here
					base.Dispose(Disposing);
				}
			}
			// Runs on every call, including when base.Dispose throws, because the assignment sits
			// after the finally block but is still reached only if that block completes.
			_disposed = true;
		}

		#endregion

		#region Servers

		public ServerCollection Servers
		{
			get
			{
				try
				{
					if( _servers == null )
					{
						// Loaded on first access only; later calls return the cached collection
						// without refreshing it.
						_servers = new ServerCollection(Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
						_servers.Refresh();
					}

					return _servers;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					// The ApplicationException is replaced by a ReplicatorException that keeps its
					// message and its inner exception, but the ApplicationException itself is not
					// chained.
					throw new ReplicatorException(ae.Message,inner);
				}
			}
		}


		#endregion

        #region Replication Groups


        public ReplicationGroupsCollection ReplicationGroups
        {
            get
            {
                try
                {
                    if (_replicationGroups == null)
                    {
                        // Uses the same configuration database as the servers and is refreshed
                        // once, when first built.
                        _replicationGroups = new ReplicationGroupsCollection(Replicator, ReplicatorConfigDatabase, this);
                        _replicationGroups.Refresh();
                    }

                    return _replicationGroups;
                }
                catch (ApplicationException ae)
                {
                    Exception inner = null;
                    if (ae.InnerException != null) inner = ae.InnerException;
                    throw new ReplicatorException(ae.Message, inner);
                }
            }
        }

		/// <summary>
		/// Builds the adaptive system group that holds the ID of every server that does not use a legacy connection.
		/// </summary>
		internal ReplicationGroup SystemReplicationGroup
		{
			get
			{
				try
				{
					if( _systemReplicationGroup == null )
					{
						// Builds _servers directly rather than through the Servers property, with
						// the same arguments and refresh, so both paths share one cached
						// collection.
						if( _servers == null )
						{
							_servers = new ServerCollection(Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
							_servers.Refresh();
						}

						// Add System Group
						_systemReplicationGroup = ReplicationGroups.Add(SYSTEMREPLICATIONGROUPID);
						_systemReplicationGroup.Name = SYSTEMREPLICATIONGROUPNAME;
						_systemReplicationGroup.Mode = ReplicationGroup.ReplicationMode.Adaptive;

						// Add All Other Servers
						foreach( Server server in _servers)
						{
							// Example: with three servers, one of which has LegacyConnection set,
							// the group ends up with two member IDs.
							if( !server.LegacyConnection )
							{
								_systemReplicationGroup.Members.Add( server.ServerID ); 
							}
						}
					}
					return _systemReplicationGroup;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message,inner);
				}
			}
		}

        #endregion

		#region Web App Properties

        public virtual AuthenticationMode? WebAppAuthenticationMode
        {
            get
            {
                // Both web-application properties return neutral values here: no authentication
                // mode and no claims-based authentication; subclasses override them for a real web
                // application.
                return null;
            }
        }

		public virtual bool UsesClaimsBasedAuthentication
		{
			get{ return false;}
		}

		#endregion

		#region Replicator Databases

		internal ReplicatorDatabase ReplicatorConfigDatabase
		{
			get
			{
				return parentDatabaseCollection.ReplicatorDatabase;
			}
		}


        /// <summary>
        /// Each Replicator SQL server will have a Replicator Database.
        /// This property returns the Replicator Databases for a given PublishServer on a particular SP farm.  
        /// </summary>
        /// <remarks>In scenario where you have multiple SP sql servers, for each such SQL server we will have a 
        /// corresponding Replicator database that will store queued data for that SharePoint SQL Server.</remarks>
        /// <returns></returns>
        public virtual Dictionary<string, ReplicatorDatabase> ReplicatorSharePointDatabases
        {
            get
            {
                // Nothing is loaded here, so the dictionary stays empty until callers add entries
                // to the returned instance.
                if (_replicatorSharePointDatabases == null)
                {
                    _replicatorSharePointDatabases = new Dictionary<string, ReplicatorDatabase>();
                }
                return _replicatorSharePointDatabases;
            }
        }

		#endregion


		#region Web Application

		public virtual IConnection Connection
		{
			get
			{
				return _connection;
			}
			set
			{
				_connection = value;
			}
		}

		#endregion
		
		#region HealthCheck

		internal HealthCheck HealthCheck
		{
			get
			{
				if( _healthCheck == null)
				{
					// Created once with this instance as its owner and reused afterwards.
					_healthCheck = new HealthCheck(this);
				}

				return _healthCheck;
			}
		}

		#endregion

		#region Targeted Receiver Passphrases

		/// <summary>
		/// Returns boolean value for if the web application has a passphrase
		/// </summary>
		public bool PassPhraseIsSet
		{
			get
			{
				// True only when the decrypted passphrase is neither null nor empty.
				bool bPassPhraseIsSet = false;
				if (!string.IsNullOrEmpty(PassPhrase))
					bPassPhraseIsSet = true;
				return bPassPhraseIsSet;
			}
		}

		/// <summary>
		/// Gets or sets the passphrase of the web application; it is stored encrypted.
		/// </summary>
		public string PassPhrase
		{
			internal get
			{
				// The row holds the encrypted text; each read decrypts it again.
				return Security.DecryptMessage(Row.PassPhrase);
			}
			set
			{
				// Compares against the decrypted stored value, so setting the same passphrase
				// again leaves the row untouched and unchanged.
				if (Security.DecryptMessage(Row.PassPhrase) != value)
				{
					if (!string.IsNullOrEmpty(value))
					{
						// Null or empty values are written as given without encryption, which
						// clears the passphrase.
						value = Security.EncryptMessage(value);
					}
					Row.PassPhrase = value;
				}
			}
		}

		public void ValidatePassPhrase(string encSrcPassPhrase)
		{
			// The argument is the source's encrypted passphrase; a null or empty one is treated as
			// no passphrase.
			string decSrcPassPhrase = string.Empty;
			//check if source has a passphrase set - blank string if source PP is not set.
			if (!string.IsNullOrEmpty(encSrcPassPhrase))
				decSrcPassPhrase = Security.DecryptMessage(encSrcPassPhrase);

			//the source passphrase was not supplied for a target which requires a passphrase.
			if (string.IsNullOrEmpty(decSrcPassPhrase) && !string.IsNullOrEmpty(PassPhrase))
			{
				throw new ReplicatorException(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_REQUIRED"), ReplicatorException.ErrorNumber.PassPhraseError);
			}

			//The source and target passphrase do not match.
			if (!decSrcPassPhrase.Equals(PassPhrase))
			{
				throw new ReplicatorException(ResourceText.GetString("CFGCONN_TARGET_REP_PASSPHRASE_MISMATCH"), ReplicatorException.ErrorNumber.PassPhraseError);
			}
		}
		#endregion

		#region Connection Update Utility Method

		internal void processConnectionUpdates(bool RunMultithreaded)
		{ 
			if( GeneralSettings.TraceInfo )
			{
				GeneralSettings.TraceExecution("PublishServer::processConnectionUpdates", "Start", Name);
			}

			// A disabled web application starts no work, but the start and end traces are still
			// written.
			if ( Enabled )
			{
				List<ManualResetEvent> waitEvents = new List<ManualResetEvent>();

				foreach( Server server in Servers )
				{
					// Create Handle so we can track when this thread completes.
					ManualResetEvent mrEvent = new ManualResetEvent(false);

					WaitCallback wcb = new WaitCallback(UpdateConnection);
					// Only IDs and the session ID are passed, because UpdateConnection builds its
					// own Replicator and looks the publish server and server up again by ID.
					PublishServer.ThreadState state = new PublishServer.ThreadState();
					state.PublishServerId = ID;
					state.ServerId = server.ServerID;
					// Copied so the worker sets GeneralSettings.ThreadSessionId to the caller's
					// session.
					state.ThreadSessionId = GeneralSettings.ThreadSessionId;
					try
					{
						// In the sequential path the event is set as soon as the call returns, so
						// the final wait returns at once.
						if( RunMultithreaded )
						{
							ThreadPool.QueueUserWorkItem(
							           delegate (object arg)
							           {
									     // Set runs in finally, so the event is set even when
									     // UpdateConnection throws; such an exception is logged here.
									     try
									     {
										     UpdateConnection(state);
									     }
									     catch (System.Exception uex)
									     {
										     ReplicatorException.LogException(uex, "PublishServer::UpdateConnection", uex.Message);
									     }
									     finally
									     {
										     mrEvent.Set();
									     }
							           }); 
						}
						else
						{
							UpdateConnection(state);
							mrEvent.Set();
						}

						// Added only after queuing or running succeeds; if an exception is caught
						// below, no event is added for that server and the wait does not block on
						// it.
						waitEvents.Add(mrEvent);


					}
					catch (System.Exception ex)
					{
						ReplicatorException.LogException(ex, "PublishServer::processConnectionUpdates", ex.Message);
					}
				}

				if (waitEvents.Count > 0)
				{
					// Blocks the caller until every queued UpdateConnection has set its event,
					// whether it succeeded or threw.
					WaitHandle.WaitAll(waitEvents.ToArray());
				}
			}

			// Track End of Method
			if( GeneralSettings.TraceInfo )
			{
				GeneralSettings.TraceExecution("PublishServer::processConnectionUpdates", "End", Name);
			}
		}

		private static void UpdateConnection(object State)
		{
			// Runs either on a pool thread or inline; each call works on a freshly created
			// Replicator and does not use the caller's instance.
			PublishServer.ThreadState state = (PublishServer.ThreadState) State;
			Replicator replicator = new Replicator();
			PublishServer publishServer = null;
			Server server = null;
			if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
				Thread.CurrentThread.Name = "U8";
			GeneralSettings.SetThreadName("UpdatePackageConnectionsWorkItem");

			GeneralSettings.ThreadSessionId = state.ThreadSessionId;
			// Sets the per-thread session and web-application context before any logging, so log
			// entries from this worker carry the server's ID.
			GeneralSettings.SetWAContext(state.ServerId.ToString());

			try
			{
				publishServer = replicator.PublishServers.GetPublishServerByID(state.PublishServerId);
				server = publishServer.Servers[state.ServerId];
			}
			catch(Exception e)
			{
				ReplicatorException.LogException(e, "PublishServer::UpdateConnection", e.Message);
				// If either lookup fails, the error is logged and the method returns before
				// tracing, so no end trace is written for that server.
				return;
			}
			
			// Track Start of Method
			if( GeneralSettings.TraceInfo )
			{
				GeneralSettings.TraceExecution("PublishServer::UpdateConnection", "Start", server.Name);
			}

			try
			{
				// Only packages flagged for this publish server and server are fetched; with none,
				// nothing is tested or updated.
				ReplicationPackageCollection packagesToProcess = (ReplicationPackageCollection) publishServer.ReplicatorConfigDatabase.getPackagesThatNeedConnectionUpdates(publishServer.ID, server.ServerID);

				if( packagesToProcess.Count > 0)
				{
					if( GeneralSettings.TraceInfo )
					{
						GeneralSettings.TraceExecution("PublishServer::UpdateConnection", "Package Count", packagesToProcess.Count);
					}

					// Update the Connection if target
					string sException = string.Empty;
					bool bSuccess =  false;
					// Communication with the server is tested once per call; if it fails, no
					// package is touched and the packages stay pending for a later run.
					server.TestCommunication(false, out sException, out bSuccess, false);
					if (bSuccess)
					{
						foreach ( ReplicationPackage package in packagesToProcess ) 
						{
							try
							{
								bool bEndOfQueueTargeted = false;
								PackageConnectionsCollection.PackageNotificationOrder notificationOrder = PackageConnectionsCollection.PackageNotificationOrder.Default;
								// The order is parsed from the settings string for every package;
								// an unknown name makes Enum.Parse throw ArgumentException, which
								// this inner catch does not handle, so it ends the loop through
								// the outer catch.
								notificationOrder = (PackageConnectionsCollection.PackageNotificationOrder) Enum.Parse(typeof(PackageConnectionsCollection.PackageNotificationOrder), publishServer.Replicator.Settings.GeneralSettings.PackageNotificationOrder);

								package.PackageConnections.PackageConnectionSortOrder = notificationOrder;
								// The returned flag is passed straight to
								// MarkConnectionsUpdatedCompleted, which records completion for
								// this package.
								bEndOfQueueTargeted = package.PackageConnections.UpdateConnections(server.ServerID);

								package.MarkConnectionsUpdatedCompleted(bEndOfQueueTargeted);
							}
							catch (ReplicatorException rex)
							{
								// A ReplicatorException on one package is logged and the loop
								// moves on to the next package.
								ReplicatorException.LogException(rex, "PublishServer::UpdateConnection", rex.Message);							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				ReplicatorException.LogException(ex, "PublishServer::UpdateConnection", ex.Message);
			}
			
			// Track End of Method
			if( GeneralSettings.TraceInfo )
			{
				GeneralSettings.TraceExecution("PublishServer::UpdateConnection", "End", server.Name);
			}
		}

		#endregion

		#region ReplicationQueue

		public ReplicationQueue GetReplicationQueueForAWebSite(Guid WebID)
		{
			// A new queue is built and refreshed on every call and is not cached, so each call
			// reflects current data for that web.
			ReplicationQueue queue = new ReplicationQueue(Replicator, parentDatabaseCollection.ReplicatorDatabase, this, WebID , ReplicationDirection.Both, false, false);
			queue.Refresh();
			return queue;
		}


		public ReplicationQueue GetConflictsReplicationQueue()
		{
			// Differs from the ReplicationQueue property's construction only in passing true as
			// the sixth argument, and it is refreshed on each call.
			ReplicationQueue queue = new ReplicationQueue(Replicator, parentDatabaseCollection.ReplicatorDatabase, this, Guid.Empty, ReplicationDirection.Both, true, false);
			queue.Refresh();
			return queue;
		}
		

		internal ReplicationQueueItem AddOutboundQueueItem(ReplicatorDatabase PackageLocation, ReplicationPackage Package, Server Server)
		{
			// Each outbound item gets a new random Guid as its ID.
			return emptyQueue.AddOutboundQueueItem(PackageLocation, Guid.NewGuid(), Package, Server);
		}

		
		internal ReplicationQueue emptyQueue
		{
			get
			{
				if( _emptyQueue == null )
				{
					// Never refreshed; it serves only as the factory for AddOutboundQueueItem.
					_emptyQueue = new ReplicationQueue(Replicator, parentDatabaseCollection.ReplicatorDatabase, this, Guid.Empty, ReplicationDirection.Both, false, false);
				}
				return _emptyQueue;
			}
		}



		public ReplicationQueue ReplicationQueue
		{
			get
			{
				try
				{
					if( _replicationQueue == null )
					{
						// Created once and never refreshed here; clearQueueCache disposes it so
						// the next access builds a new one.
						_replicationQueue = new ReplicationQueue(Replicator, parentDatabaseCollection.ReplicatorDatabase, this, Guid.Empty, ReplicationDirection.Both, false, false);
					}
				
					return _replicationQueue;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message, inner);
				}
			}

		}

		internal void clearQueueCache()
		{
			if( _replicationQueue != null )
			{
				_replicationQueue.Dispose();
				_replicationQueue = null;
			}
		}

		#endregion

		#region ReplicationPackage

		public FilteredReplicationQueue FilteredReplicationQueue
		{
			get
			{
				try
				{
					if(_filteredReplicationQueue == null )
					{
						// Built once per instance and never disposed by Dispose.
						_filteredReplicationQueue = new FilteredReplicationQueue(parentCollection.Replicator, parentDatabaseCollection.ReplicatorDatabase, this);
					}
					return _filteredReplicationQueue;
					
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message, inner);
				}
			}
		}


		/// <summary>
		///	Returns a list of packages that are visible in the Package UI / PO.
		/// </summary>
		public FilteredReplicationPackageCollection ReplicationPackages
		{
			get
			{
				try
				{
					if(_replicationPackages == null)
					{
						// Scoped to this publish server's ID and disposed in Dispose.
						_replicationPackages = new FilteredReplicationPackageCollection(Replicator, ReplicatorConfigDatabase, this, ID);
					}
					return _replicationPackages;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message,inner);
				}
			}
		}

		/// <summary>
		/// Clears the cancelled and soft deleted packages.
		/// </summary>
		public void ClearCancelledAndDeletedPackages(bool Force, Int16 Threshold)
		{
			// The cancelled-package collection is created on first use and reused across calls.
			CancelledAndDeletedReplicationPackages.ClearCancelledPackages(Force, Threshold);
		}

		private CancelledPackageCollection CancelledAndDeletedReplicationPackages
		{
			get
			{
				try
				{
					if(_cancelledReplicationPackages == null)
					{
						_cancelledReplicationPackages = new CancelledPackageCollection(Replicator, ReplicatorConfigDatabase, this, ID); 
					}
					return _cancelledReplicationPackages;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message,inner);
				}
			}
		}

	
		#endregion


		#region Map Families

		public Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection AllReplicationMapFamilies
		{
			get
			{
				if( _mapFamilies == null )
				{
					// This instance is passed twice, in the second and fourth constructor
					// positions.
					_mapFamilies = new Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamiliesCollection(Replicator, this, ReplicatorConfigDatabase, this);
				}

				return _mapFamilies;
			}
		}

		public System.Collections.Generic.List<Brabefen.Replicator.Interfaces.IReplicationMapFamily> GetMapFamilies(Guid FamilyId)
		{
			// Passes Guid.Empty as the local ID, so a call with an empty FamilyId looks up local
			// family ID Guid.Empty.
			return GetMapFamilies(FamilyId, Guid.Empty);
		}

		public System.Collections.Generic.List<Brabefen.Replicator.Interfaces.IReplicationMapFamily> GetMapFamilies(Guid FamilyId, Guid LocalFamilyId)
		{
			System.Collections.Generic.List<Brabefen.Replicator.Interfaces.IReplicationMapFamily> mapFamilies = new System.Collections.Generic.List<Brabefen.Replicator.Interfaces.IReplicationMapFamily>();
			
			// This literal equals Guid.Empty. An empty FamilyId returns a one-element list from
			// the local-ID lookup; any other ID returns the collection's matches for that family
			// ID.
			if (FamilyId == (new Guid("00000000-0000-0000-0000-000000000000")))
			{
				mapFamilies.Add(AllReplicationMapFamilies.GetMapFamilyByLocalId(LocalFamilyId));
				return mapFamilies;
			}
			else
			{
				return AllReplicationMapFamilies.GetMapFamilies(FamilyId);
			}
		}

		#endregion

		#region Sequence Key Maps

		public SequenceKeyCollection SequenceKeys
		{
			get
			{
				if( _sequenceKeys == null )
				{
					// Leaves Direction at its default, unlike the outbound and inbound collections
					// below, which are separate cached instances.
					_sequenceKeys = new SequenceKeyCollection(Replicator, this, ReplicatorConfigDatabase, this);
				}

				return _sequenceKeys;
			}
		}

		public SequenceKeyCollection OutboundSequenceKeys
		{
			get
			{
				if( _outboundSequenceKeys == null )
				{
					_outboundSequenceKeys = new SequenceKeyCollection(Replicator, this, ReplicatorConfigDatabase, this);
					// The outbound collection uses Direction 0 and the inbound collection uses
					// Direction 1.
					_outboundSequenceKeys.Direction = 0; //outbound
				}

				return _outboundSequenceKeys;
			}
		}

		public SequenceKeyCollection InboundSequenceKeys
		{
			get
			{
				if( _inboundSequenceKeys == null )
				{
					_inboundSequenceKeys = new SequenceKeyCollection(Replicator, this, ReplicatorConfigDatabase, this);
					_inboundSequenceKeys.Direction = 1;
				}

				return _inboundSequenceKeys;
			}
		}

		#endregion

		#region Replication Map

		public Lorvevex.Replicator.ReplicationMaps.ReplicationMapCollection AllReplicationMaps
		{
			get
			{
				if( _allReplicationMaps == null)
				{
					// Requests every map type; the collection is cached and not refreshed here.
					_allReplicationMaps = new Lorvevex.Replicator.ReplicationMaps.ReplicationMapCollection(Replicator, this, ReplicatorConfigDatabase, this, Lorvevex.Replicator.ReplicationMaps.ReplicationMap.ReplicationMapType.All);
				}	
				return _allReplicationMaps;
			}
		}

		#endregion

		#region Replication Packages

		public ReplicationPackageCollection AllReplicationPackages
		{
			get
			{
				try
				{
					if( _allReplicationPackages == null)
					{
						// Cached for the life of the instance and not released by Dispose, unlike
						// ReplicationPackages.
						_allReplicationPackages = new ReplicationPackageCollection(Replicator, ReplicatorConfigDatabase, this, ID, false, true, false);
					}

					return _allReplicationPackages;
				}
				catch(ApplicationException ae)
				{
					Exception inner = null;
					if( ae.InnerException != null) inner = ae.InnerException;
					throw new ReplicatorException(ae.Message, inner);
				}
			}
		}


		public void ClearAllPackages()
		{
			try
			{
				// Any exception from Clear is swallowed, so callers get no sign of failure.
				ReplicationPackages.Clear();
			}
			catch
			{}
		}

		#endregion

		#region Web Application Management

		#region GUID

		public virtual Guid ID
		{
			get
			{
				// Returns the backing field, which stays Guid.Empty until it is assigned.
				return _id;
			}
		}

		public Guid RemoteID
		{
			get
			{
				return _remoteID;
			}
			internal set
			{
				// Guid.Empty is rejected with the web application's name in the message; a valid
				// value updates both the field and the row, so the two stay in step.
				if (value == Guid.Empty)
				{
					throw new System.ArgumentException(string.Format("External ID is missing or empty for web application, {0}", Name));
				}
				_remoteID = value;
				this.Row.RemoteID = value;
			}
		}

		#endregion

		public virtual bool IsValid
		{
			get {return true;}
		}

		public virtual string MailFromAddress
		{
			get{return string.Empty; }
		}

		public virtual string OutboundSMTPAddress
		{
			get{return string.Empty; }
		}

		/// <summary>
		/// Gets the version information for the current web application.
		/// </summary>
		public virtual System.Version Version
		{
			get
			{
				return new System.Version();
			}
		}
		
		internal Uri Uri
		{
			get
			{
				// The base Url is an empty string, and new Uri(string.Empty) throws
				// UriFormatException, so this works only when a subclass returns an absolute URL.
				return new System.Uri(Url);
			}
		}
		
		public virtual string Url
		{
			get
			{
				return string.Empty;
			}
		}

		public string ServerRelativeUrl
		{
			get
			{
				return "/";
			}
		}

		public string RootContainerUrl
		{
			get
			{
				return this.Row.RootContainerUrl;
			}
			set
			{
				// Trimming a null value throws NullReferenceException; a value of only spaces
				// trims to empty and is rejected.
				value = value.Trim();
				if (string.IsNullOrEmpty(value))
				{
					throw new ReplicatorException(ResourceText.GetString("CFGWA_WA_ROOT_CONTAINER_URL_CANNOT_BE_EMPTY"));
				}
				Row.RootContainerUrl = value;
			}
		}

		public virtual string Name
		{
			get
			{
				return this.Row.Name;
			}
			set
			{
				// Example: "  Sales  " is stored as "Sales", while "   " trims to "" and throws.
				value = value.Trim();
				if (value == string.Empty)
				{
					throw new ReplicatorException( ResourceText.GetString("CFGWA_WA_NAME_CANNOT_BE_EMPTY"));
				}
				this.Row.Name = value;
			}
		}

		public virtual string Description
		{
			get
			{
				return string.Empty;
			}
		}

		public string TypeName
		{
			get
			{
				// Reading the property writes the version-based default into the row when the row
				// is empty, so a read can mark the row as changed.
				if( string.IsNullOrEmpty(Row.TypeName))
				{
					if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
					{
						Row.TypeName = PUBLISHSERVER_WSS30_TYPE_NAME;
					}
					else
					{
                        Row.TypeName = PUBLISHSERVER_WSS40_TYPE_NAME;
					}
				}
				return Row.TypeName;
			}
			set
			{
				this.Row.TypeName = value;
			}
		}

		public string AssemblyName
		{
			get
			{
				// Same fallback as TypeName, written into the row on read.
				if( string.IsNullOrEmpty(Row.AssemblyName))
				{
					if (Brabefen.Replicator.Utilities.WSSVersionHelper.GetMajorVersion == WSSVersionHelper.SharePointVersion.WSS30)
					{
						Row.AssemblyName = PUBLISHSERVER_WSS30_ASSEMBLY_NAME;
					}
					else
					{
                        Row.AssemblyName = PUBLISHSERVER_WSS40_ASSEMBLY_NAME;
					}
				}
				return Row.AssemblyName;				
			}
			set
			{
				this.Row.AssemblyName = value;
			}
		}

		public string Configuration
		{
			get
			{
				return this.Row.Configuration;
			}
			set
			{
				this.Row.Configuration = value;
				// Clears the parsed cache so the next ConfigurationAsXml read parses the new text.
				_configurationAsXml = null;
			}
		}

		/// <summary>
		/// ConfigurationAsXml expects an XML node for the root.
		/// For the for the default published server, the configuration format will be like the following:
		//  <PUBLISHSERVERSETTINGS ServerReceiveable=”false” ReportSPEvents=”false” IsDefault=”true” RemoteID=”Guid String”/>
		/// </summary>
		protected System.Xml.XmlNode ConfigurationAsXml
		{
			// The configuration is parsed once and the root node is cached. Malformed XML leaves
			// the cache null, so parsing is retried on every access and settings read as default
			// values. Assigning Configuration clears this cache.
			get
			{
				if( _configurationAsXml == null)
				{
					try
					{
						System.Xml.XmlDocument xmlSettingsDoc = new System.Xml.XmlDocument();
						xmlSettingsDoc.LoadXml(Configuration);

						// Caches the document's first child node as the settings root.
						_configurationAsXml = xmlSettingsDoc.FirstChild;
					}
					catch(System.Xml.XmlException)
					{
					}
				}

				return _configurationAsXml;
			}
		}

		protected T retrieveSettingFromConfigurationXML<T>(string SettingName)
		{
			T setting = default(T);
			if( ConfigurationAsXml != null)
			{
				// A missing or empty attribute leaves the result at default(T), for example 0 for
				// int, false for bool and null for string.
				System.Xml.XmlAttribute xmlSettingsAttrib = ConfigurationAsXml.Attributes[SettingName];
				if( xmlSettingsAttrib != null && !string.IsNullOrEmpty(xmlSettingsAttrib.Value) )
				{
					Type genericType = typeof(T);
					try
					{
						// GetGenericTypeDefinition throws InvalidOperationException for
						// non-generic types such as string, which is why that exception is caught
						// and ignored.
						if (genericType.GetGenericTypeDefinition() == typeof(Nullable<>))
						{
							// this is a nullable type... walk the stuff to see if it has a generic argument and use that instead
							if (genericType.GetGenericArguments().Length > 0)
							{
								// Example: for T = bool? the underlying bool is used, so "true"
								// goes through bool.Parse and the boxed bool unboxes into bool?.
								genericType = genericType.GetGenericArguments()[0];
							}
						}
					}
					catch (InvalidOperationException)
					{
						// do nothing... this is fine.
					}
					if (genericType == typeof(string))
						setting = (T)(object)xmlSettingsAttrib.Value;
					else if (genericType == typeof(Guid))
					{
						// Guids are built through the Guid(string) constructor; a malformed value
						// throws from Invoke.
						System.Reflection.ConstructorInfo cInfo = genericType.GetConstructor(new Type[] { typeof(string) });
						if (cInfo != null)
							setting = (T)cInfo.Invoke(new object[] { xmlSettingsAttrib.Value });
					}
					else if (genericType.IsEnum)
						setting = (T)Enum.Parse(genericType, xmlSettingsAttrib.Value);
					else
					{
						// Other types need a public static Parse(string), such as int or bool; a
						// type without one returns default(T) silently.
						System.Reflection.MethodInfo mInfoParse = genericType.GetMethod("Parse", new Type[] { typeof(string) });
						if (mInfoParse != null)
							setting = (T)mInfoParse.Invoke(null, new object[] { xmlSettingsAttrib.Value });
					}
				}
			}
			return setting;
		}

		protected void updateSettingOnConfigurationXML<T>(string SettingName, T SettingValue)
		{
			// Uses the cached root directly, so Configuration must already hold parseable XML.
			System.Xml.XmlAttribute xmlSettingsAttrib = ConfigurationAsXml.Attributes[SettingName];
			if( xmlSettingsAttrib == null )
			{
				// A new attribute is created on the same document and appended when the setting is
				// not yet present.
				xmlSettingsAttrib = this.ConfigurationAsXml.OwnerDocument.CreateAttribute(SettingName);
				ConfigurationAsXml.Attributes.Append(xmlSettingsAttrib);
			}

			// A null value leaves the attribute's current value in place; a newly created
			// attribute stays empty and therefore reads back as default(T).
			if (SettingValue != null)
				xmlSettingsAttrib.Value = SettingValue.ToString();

			// Writing Configuration stores the re-serialised XML in the row and clears the cache,
			// so the next read reparses the updated text.
			this.Configuration = ConfigurationAsXml.OuterXml;
		}

		#endregion

		#region PublishServerProcessingStats

		public PublishServerPackageProcessingStats PackageProcessingStats 
		{
			get
			{
				if( _publishServerProcessingStats == null)
				{
					// Created once with this instance as its owner and reused afterwards.
					_publishServerProcessingStats = new PublishServerPackageProcessingStats(this);
				}
				return _publishServerProcessingStats;
			}
		}


		#endregion

		#region Entity

		public Brabefen.Entities.IEntity Entity 
		{
			get 
			{ 
				if (_entity == null) 
				{ 
					_entity = new Brabefen.Entities.SOM.ReplicatorWebApplicationEntity(); 
					_entity.ParentRepositoryId = string.Empty;
					_entity.RepositoryId = string.Empty; 
					// ID and Name are copied when the entity is first built, so a later rename
					// does not change EntityName.
					_entity.EntityId = ID;
					_entity.EntityName = Name;
					_entity.FillLevel = Brabefen.Entities.EntityFillLevel.Ids; 
					_entity.PlatformEntity = this;
					_entity.Url = "/";
				}	

				return _entity; 
			}
		}

        public bool Enabled
        {
            get
            {
                // Pass-through to the row; processConnectionUpdates checks this flag before
                // starting any work.
                return this.Row.Enabled;
            }
            set
            {
                this.Row.Enabled = value;
            }
        }

		public bool CaptureEvents
		{
			get
			{
				// Both flags are stored only in the row; nothing in this class reads them.
				return this.Row.CaptureEvents;
			}
			set
			{
				this.Row.CaptureEvents = value;
			}
		}

		public bool ProcessQueueItems
		{
			get
			{
				return this.Row.ProcessQueueItems;
			}
			set
			{
				this.Row.ProcessQueueItems = value;
			}
		}
		#endregion

	}
}
