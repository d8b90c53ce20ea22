/*
 * Models one replication package: captured events plus attached file data (bit buckets), with
 * state, status and data-state fields mirrored in a database row. processPackage runs a state loop
 * that uses addConnections and the resolved replication map to attach outbound or inbound queue
 * items. The Mark* methods change state or status and persist it through updatePackageState.
 * Senders build transfer files with preSerialize, saveToXml or binary serialization and the zip
 * builders; receivers rebuild the package with deserializeBinary or deserializeXML, find the
 * target through resolveDestination and replay events in Apply. Events, connections, map, bit
 * bucket and history load lazily into cached fields, so context must be set first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using Brabefen.Connections;
using Microsoft.SharePoint;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator.BusinessEntities;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.EventHandlers;
using Lorvevex.Replicator.ReplicationMaps;
using Lorvevex.Replicator.Serialization;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;
using Brabefen.Entities;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.EventControllers;
using Brabefen.Replicator.XmlSerialization;
using Brabefen.Replicator.XmlSerialization.XmlFull;
using Brabefen.Replicator.XmlSerialization.XmlMinimal;

using SharePointEventCollection = Lorvevex.Replicator.SharePointEvents.EventCollection;
using WSSVersionHelper = Brabefen.Replicator.Utilities.WSSVersionHelper;
using ZipFileDetails = Lorvevex.Replicator.Utilities.ZipHelper.ZipFileDetails;
using InterfacePackageState = Brabefen.Replicator.Interfaces.PackageState;
using IMapFamily = Brabefen.Replicator.Interfaces.ReplicationMaps.IReplicationMapFamily;

namespace Lorvevex.Replicator
{
	[Serializable]
	[Guid("5A2BDBCE-AD82-432A-B3C3-5691B9EE07A7")]
	public partial class ReplicationPackage : DatabaseBaseObject, ISerializable, IEntity, IReplicationPackage
	{
		#region Declaration Section
		/// <summary>
		/// Sentinel stored in _specificDestinationIds. When it is the whole value and
		/// SpecificServerSet is true, ExplicitlySkipAllConnection is true, and processPackage then
		/// keeps a connection-less outbound package as not needed instead of deleting it through
		/// MarkReplicationNotNeeded.
		/// </summary>
		internal const string SKIP_ALL_CONNECTIONS = "-1";
		/// <summary>
		/// Schema file names that addNamespace looks up beside the executing assembly or in its
		/// "XML Schemas" subfolder; XmlSchema uses the minimal schema for XML_Minimal packages and
		/// the other two for every other format.
		/// </summary>
		private const string BRABEFEN_REPLICATOR_XSD = "BrabefenReplicator.xsd";
		private const string REPLICATOR_PACKAGE_FULL_XSD = "BrabefenEntities.xsd";
		private const string REPLICATOR_PACKAGE_MIN_XSD = "ReplicatorPackage-Min.xsd";
		/// <summary>
		/// Root namespace of the full XML format. loadXML rejects a document whose root element is
		/// in another namespace, and loadPackageXML and deserializeXML pick the full surrogate and
		/// schema by comparing against it.
		/// </summary>
		internal const string BRABEFEN_REPLICATOR_NAMESPACE = "urn:Brabefen-Replicator/1";
		internal const string BRABEFEN_ENTITIES_NAMESPACE = "urn:Brabefen-Entities/1";
		/// <summary>
		/// Prefixes used when writing and finding elements; GetElementName joins them as
		/// "rep:Name", which is how loadXML finds ReplicationDetails, Files and Events.
		/// </summary>
		internal const string BRABEFEN_REPLICATOR_NAMESPACE_PREFIX = "rep";
		internal const string BRABEFEN_ENTITIES_NAMESPACE_PREFIX = "me";
		/// <summary>
		/// Namespace of the minimal XML format. saveToXml writes it for XML_Minimal packages, but
		/// loadXML accepts the full namespace alone, so minimal documents are read through the
		/// minimal surrogate in deserializeXML.
		/// </summary>
		private const string MIN_NAMESPACE = "urn:Brabefen-ReplicatorPackage";
		/// <summary>
		/// File extensions appended to the package id or to the current queue item id by the
		/// file-name properties further down. deleteFiles searches by the package id prefix, so
		/// files named after a queue item id do not match its patterns.
		/// </summary>
		internal const string SERIALIZATION_BINARY_FILE_EXT = ".rep";
		internal const string SERIALIZATION_XML_FILE_EXT = ".xml";
		internal const string SERIALIZATION_BB_MANIFEST_FILE_EXT = ".BitBucketManifest";
		internal const string SERIALIZATION_SOURCE_FILE_EXT = ".repSource";
		internal const string SERIALIZATION_SEED_FILE_EXT = ".repSeed";
		internal const string SERIALIZATION_TARGET_FILE_EXT = ".repTarget";
		internal const string SERIALIZATION_TARGET_TEMP_FILE_EXT = ".repSourceTemp";
		internal const string SERIALIZATION_SOURCE_SIG_FILE_EXT = ".repSourceSig";
		internal const string SERIALIZATION_SEED_SIG_FILE_EXT = ".repSeedSig";
		internal const string SERIALIZATION_NEED_LIST_FILE_EXT = ".repNeedList";
		internal const string SERIALIZATION_LDC_DATA = ".repLDCData";
		internal const string SERIALIZATION_SOURCE_DATABLOCKS_FILE_EXT = ".repSourceDataBlocks";


		/// <summary>
		/// Attempts deserializeBinary makes to open and read the metadata file. It sleeps 5000 ms
		/// after each failed attempt, so a file that stays locked costs about 25 seconds before the
		/// last IOException is rethrown.
		/// </summary>
		private const int MAX_RETRY_COUNT = 5;

		/// <summary>
		/// Set after the first Dispose so a second call does not dispose the child objects again.
		/// </summary>
		private bool _disposed;
		/// <summary>
		/// Built lazily by SharePointEvents and dropped by ResetEvents; being non-serialized, a
		/// deserialized package rebuilds it on first use.
		/// </summary>
		[NonSerialized]
		private SharePointEventCollection _sharePointEvents;
		[NonSerialized]
		private bool _onlyBaseEventTypes;
		/// <summary>
		/// Restored from the stream by the deserialization constructor or built by the Events
		/// getter; postUpdate saves it after the package row.
		/// </summary>
		private ReplicationPackageEventCollection _replicationPackageEvents;
		/// <summary>
		/// _bitBucket holds the package's file data. _swappedBitBucket parks it while
		/// preProcessPackage puts the seed bit bucket in its place, and RestoreBitbucket moves it
		/// back.
		/// </summary>
		private BitBucket _bitBucket;
		private BitBucket _swappedBitBucket;
		private BitBucket _seedBitBucket;
		/// <summary>
		/// Passed to the ReplicationPackageEventCollection constructor when Events is first built,
		/// so it must be set before that first read to have an effect.
		/// </summary>
		private bool _loadEventState;
		private int _queueItemCount;
		private Guid _replicationObjectID;
		private Guid _siteId;
		private Guid _webId;
		/// <summary>
		/// Semicolon-delimited site and web ids; the RepositoryId setter parses them into _siteId
		/// and _webId.
		/// </summary>
		private string _repositoryId;
		/// <summary>
		/// When not empty, addConnections narrows its server list to the server whose
		/// RemoteVirtualServerID matches. When it equals the publish server's RemoteID,
		/// addConnections adds no connections at all.
		/// </summary>
		private Guid _targetID;
		[NonSerialized]
		private ReplicationMapFamily _replicationMapFamily;
		/// <summary>
		/// Cached result of evaluateReplicationMap. refreshReplicationMap sets _needToFindMap but
		/// keeps this value, and the non-system branch of the evaluation keeps a non-null cached
		/// map.
		/// </summary>
		[NonSerialized]
		private ReplicationMap _replicationMap;
		private int _conflictCount;
		private DateTime _createdDate;
		private DateTime _modified;
		/// <summary>
		/// Set once resolveDestination finishes a full search; after that the method skips the
		/// search and returns null.
		/// </summary>
		[NonSerialized]
		private bool _destinationResolved;
		/// <summary>
		/// Set by resolveDestination when it falls back to a parent container. Apply then resolves
		/// the destination again after the current event and clears the flag.
		/// </summary>
		private bool _packageNeedsToBeReResolved;
		/// <summary>
		/// Makes loadReplicationGroups build its list a single time per instance.
		/// </summary>
		private bool _groupsLoaded;
		private Version _agentVersion;
		private string _originConnectionName;
		private bool _deleted;
		private bool _needsAttention;
		private bool _connectionsUpdated;
		private InterfacePackageState _state;
		private PackageStatus _status;
		[NonSerialized]
		private List<Server> _specificServers;
		private bool _specificServerSet;
		private XmlSchemaSet _xmlSchemaSet;
		/// <summary>
		/// -1 until loaded from the row or stream. addConnections skips the server with this id, so
		/// a package is not sent back to the server it came from.
		/// </summary>
		private int _sourceServerID = -1;
		[NonSerialized]
		private Guid _localFamilyId = Guid.Empty;
		private Guid _familyId = Guid.Empty;
		[NonSerialized]
		private bool _needToFindMap = true;
		/// <summary>
		/// _processingQueueItemId and _processingStartTime record which queue item took processing
		/// ownership and when; ProcessingStale compares the start time with
		/// MaxPackageProcessingTime. SqlDateTime.MinValue is the lowest value a SQL datetime
		/// accepts, so the default can be stored.
		/// </summary>
		private Guid _processingQueueItemId = Guid.Empty;
		private DateTime _processingStartTime = (DateTime)SqlDateTime.MinValue;
		/// <summary>
		/// Names loadReplicationGroups resolves first. When empty, it falls back to group ids after
		/// the semicolon in _specificDestinationIds and adds the names it resolves here.
		/// </summary>
		private List<string> _specificReplicationGroupNames = new List<string>();
		[NonSerialized]
		private long _stateChangeHistoryEventSequenceNumber = long.MinValue;
		protected Guid _packageID = Guid.Empty;
		protected string _statusMessage = string.Empty;
		private string _name = string.Empty;
		/// <summary>
		/// Sent to the database by updatePackageState. After a successful update it is replaced by
		/// the date the database returns.
		/// </summary>
		private DateTime _stateDate = DateTime.UtcNow;
		/// <summary>
		/// RDC and bit bucket file names built from the current queue item id on first read and
		/// then kept for the life of this instance.
		/// </summary>
		[NonSerialized]
		private string _remoteRDCSignaturesFileName = string.Empty;
		[NonSerialized]
		private string _remoteRemoteSourceDataBlocksFileName = string.Empty;
		[NonSerialized]
		private string _ldcNeedListFileName = string.Empty;
		[NonSerialized]
		private string _remoteBitBucketFileName = string.Empty;


		/// <summary>
		/// Default constructor
		/// </summary>
		internal ReplicationPackage()
		{

		}

		/// <summary>
		/// Construct a replication package using the specified values
		/// </summary>
		/// <param name="Replicator"></param>
		/// <param name="ParentCollection"></param>
		/// <param name="Row"></param>
		/// <param name="bNewDSRow"></param>
		public ReplicationPackage(Replicator Replicator, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
			: base(ParentCollection, Row, bNewDSRow)
		{
			// Copies the replicator database from the parent collection. updatePackageState throws
			// when ReplicatorDatabase is null, so this has to be in place before any state change.
			ReplicatorDatabase = parentDatabaseCollection.ReplicatorDatabase;
			this.Replicator = Replicator;
		}



		/// <summary>
		/// Deserialized the replication package from the persisted files
		/// </summary>
		/// <param name="si"></param>
		/// <param name="context"></param>
		protected ReplicationPackage(SerializationInfo si, StreamingContext context)
		{
			// Reads are grouped into separate try blocks so streams written before later keys
			// existed still load. A missing key throws and ends its own block; fields read before
			// it keep their values and the rest keep their defaults. For example, a stream without
			// _classificationId keeps every field above it in this block.
			try
			{
				_packageID = (System.Guid)si.GetValue("_packageID", typeof(System.Guid));
				// SiteID and WebID go through setters that assign the fields directly, so
				// RepositoryId is not recomputed here.
				SiteID = (System.Guid)si.GetValue("_siteID", typeof(System.Guid));
				WebID = (System.Guid)si.GetValue("_webID", typeof(System.Guid));
				_replicationObjectID = (System.Guid)si.GetValue("_replicationObjectID", typeof(System.Guid));
				_conflictCount = si.GetInt32("_conflictCount");
				_statusMessage = si.GetString("_statusMessage");
				_createdDate = si.GetDateTime("_createdDate");
				_mapType = (ReplicationMap.ReplicationMapType)si.GetValue("_mapType", typeof(ReplicationMap.ReplicationMapType));
				_replicationPackageEvents = (ReplicationPackageEventCollection)si.GetValue("_replicationPackageEvents", typeof(ReplicationPackageEventCollection));
				_replicationPackageEvents.markRefreshed();
				_bitBucket = (BitBucket)si.GetValue("_bitBucket", typeof(BitBucket));
				_queueSetName = si.GetString("_queueSetName");
				_specificDestinationIds = si.GetString("_specificServerIds");
				_originWebApplicationId = (System.Guid)si.GetValue("_originWebApplicationId", typeof(System.Guid));
				_sequenceKey = si.GetString("_sequenceKey");
				_sequenceNumber = si.GetInt64("_sequenceNumber");
				_prevSequenceNumber = si.GetInt64("_prevSequenceNumber");
				_familyId = (System.Guid)si.GetValue("_familyId", typeof(System.Guid));
				_sourceServerID = si.GetInt32("_sourceServerID");
				// The stream holds the nested PackageState enum, cast numerically to the interface
				// state type; GetObjectData performs the reverse cast when writing.
				_state = (InterfacePackageState)(PackageState)si.GetValue("_state", typeof(PackageState));
				_stateDate = si.GetDateTime("_stateDate");
				_prevPackageID = (System.Guid)si.GetValue("_prevPackageID", typeof(System.Guid));
				_destination = si.GetString("_destination");
				_bitBucketDataNeeded = si.GetBoolean("_bitBucketDataNeeded");
				_forceAdded = si.GetBoolean("_forceAdded");
				// Last read of this block. If the key is absent, _classificationId stays
				// int.MinValue and the Classification getter falls back to the internal id or the
				// default classification.
				_classificationId = si.GetInt32("_classificationId");
			}
			catch
			{
				//  Do this for backward compatibility
			}

			// A missing key keeps the empty-list default from the field initializer.
			try
			{
				_specificReplicationGroupNames = (List<string>)si.GetValue("_specificReplicationGroupNames", typeof(List<string>));
			}
			catch
			{
				//  Do this for backward compatibility
			}

			try
			{
				_name = si.GetString("_name");
				_groupName = si.GetString("_groupName");
				_eventCount = si.GetInt32("_eventCount");
			}
			catch
			{
				//  Do this for backward compatibility
			}

			try
			{
				// A missing _targetID leaves Guid.Empty, which addConnections treats as no target
				// filter.
				_targetID = (System.Guid)si.GetValue("_targetID", typeof(System.Guid));
			}
			catch
			{
				//  Do this for backward compatibility
			}
		}
		#endregion Declaration Section

		#region Properties

		/// <summary>
		/// Typed view of the base row; a row of another type fails the cast and is reported as a
		/// ReplicatorException. Assigning it reloads the mirrored fields through loadDBState.
		/// </summary>
		internal ReplicationPackagesDS.ReplicationPackagesRow Row
		{
			get 
			{
				try
				{
					return ((ReplicationPackagesDS.ReplicationPackagesRow)(row));
				}
				catch 
				{
					throw new ReplicatorException(ResourceText.GetString("PROPERTY_NOT_AVAILABLE"));
				}
				
			}
			set 
			{
				row = value;
				loadDBState();
			}
		}


		#endregion Properties

		#region Cleanup Processes

		/// <summary>
		/// Dispose - Dispose of objects refered to the class
		/// </summary>
		/// <param name="Disposing"></param>
		protected override void Dispose(bool Disposing)
		{
			// Child objects are disposed when Disposing is true. base.Dispose runs in finally, so
			// it happens even if a child's Dispose throws, and _disposed is set whether or not the
			// guard was entered.
			if (!_disposed)
			{
				try
				{
					if (Disposing)
					{
						if (_replicationPackageEvents != null)
							_replicationPackageEvents.Dispose();

						if (_bitBucket != null)
						{
							_bitBucket.Dispose();
							_bitBucket = null;
						}

						if (_seedBitBucket != null)
						{
							_seedBitBucket.Dispose();
							_seedBitBucket = null;
						}

						if (_sharePointEvents != null)
						{
							_sharePointEvents.Dispose();
							_sharePointEvents = null;
						}

					}
				}
				finally
				{
					base.Dispose(Disposing);
				}
			}
			_disposed = true;
		}

		/// <summary>
		/// Serialize all persisted properties of the replication package
		/// </summary>
		/// <param name="si"></param>
		/// <param name="context"></param>
		[SecurityCritical]
		public virtual void GetObjectData(SerializationInfo si, StreamingContext context)
		{
			// Writes the keys the deserialization constructor reads plus fixed placeholder values
			// for older readers. _statusMessage is written as an empty string, so a deserialized
			// package starts without the sender's status message.
			si.AddValue("_packageID", _packageID);
			si.AddValue("_siteID", SiteID);
			si.AddValue("_webID", WebID);
			si.AddValue("_targetID", _targetID);
			si.AddValue("_specificServerIds", _specificDestinationIds);
			si.AddValue("_replicationObjectID", _replicationObjectID);
			si.AddValue("_conflictCount", _conflictCount);
			si.AddValue("_createdDate", _createdDate);
			// Reading Events builds the collection if it was never loaded, so the stream carries
			// the events even when nothing has read them yet.
			ReplicationPackageEventCollection tempReplicationPackageEvents = Events; //trigger event load if not loaded
			si.AddValue("_replicationPackageEvents", _replicationPackageEvents);
			si.AddValue("_bitBucket", _bitBucket);
			si.AddValue("_mapType", mapType);
			si.AddValue("_familyId", _familyId);
			// _serverID is written as -1 regardless of this package's servers.
			si.AddValue("_serverID", -1);
			si.AddValue("_statusMessage", string.Empty);
			si.AddValue("_queueSetName", _queueSetName);
			// With a publish server set, its RemoteID is written as the origin and overrides the
			// _originWebApplicationId field.
			if (_publishServer != null)
				si.AddValue("_originWebApplicationId", _publishServer.RemoteID);
			else
				si.AddValue("_originWebApplicationId", _originWebApplicationId);
			si.AddValue("_sequenceKey", _sequenceKey);
			si.AddValue("_sequenceNumber", _sequenceNumber);
			si.AddValue("_prevSequenceNumber", _prevSequenceNumber);
			si.AddValue("_sourceServerID", _sourceServerID);
			si.AddValue("_state", (PackageState)_state);
			si.AddValue("_stateDate", _stateDate);
			si.AddValue("_prevPackageID", _prevPackageID);
			si.AddValue("_destination", _destination);
			si.AddValue("_bitBucketDataNeeded", _bitBucketDataNeeded);
			si.AddValue("_forceAdded", _forceAdded);
			// Classification can throw KeyNotFoundException, for example when PublishServer has no
			// id. The key is then left out, and the reader's first try block ends at its read,
			// keeping int.MinValue.
			try
			{
				si.AddValue("_classificationId", Classification.Id);
			}
			catch (KeyNotFoundException)
			{
			}

			// These keys are read in the later try blocks of the deserialization constructor, so
			// older streams without them still load.
			si.AddValue("_specificReplicationGroupNames", _specificReplicationGroupNames);
			si.AddValue("_name", _name);
			si.AddValue("_groupName", _groupName);
			si.AddValue("_eventCount", _eventCount);

			//	The following parameters are included to support backward compatibility.
			si.AddValue("_destinationSiteID", Guid.Empty);
			si.AddValue("_destinationWebID", Guid.Empty);
			si.AddValue("_destinationURL", string.Empty);
			si.AddValue("_status", PackageStatus.Unknown);
			si.AddValue("_statusDate", DateTime.UtcNow);
			si.AddValue("_specificServerID", -1);
		}


		#endregion Cleanup Processes

		#region Members


		/// <summary>
		/// Built on first read from the events database, publish server, site id and replication
		/// object id. An ApplicationException from construction is rethrown as ReplicatorException
		/// with the same message and inner exception.
		/// </summary>
		public SharePointEventCollection SharePointEvents
		{
			get
			{
				try
				{
					if (_sharePointEvents == null)
						_sharePointEvents = new SharePointEventCollection(Replicator, EventsDatabase, PublishServer, SiteID, ReplicationObjectID, this);
					return _sharePointEvents;
				}
				catch (ApplicationException Appl_err)
				{
					Exception Inner_err = null;
					if (Appl_err.InnerException != null) Inner_err = Appl_err.InnerException;
					throw (new ReplicatorException(Appl_err.Message, Inner_err));
				}

			}

		}

		public bool OnlyBaseEventTypes
		{
			get { return _onlyBaseEventTypes; }
			set { _onlyBaseEventTypes = value; }
		}

		/// <summary>
		/// Built on first read with _loadEventState. A ReplicatorException passes through
		/// unchanged; other ApplicationExceptions are rewrapped as ReplicatorException with the
		/// same message and inner exception.
		/// </summary>
		public ReplicationPackageEventCollection Events
		{
			get
			{
				try
				{
					if (_replicationPackageEvents == null)
						_replicationPackageEvents = new ReplicationPackageEventCollection(Replicator, EventsDatabase, this, _loadEventState);
					return _replicationPackageEvents;
				}
				catch (ReplicatorException exc)
				{
					throw (exc);
				}
				catch (ApplicationException Appl_err)
				{
					Exception Inner_err = null;
					if (Appl_err.InnerException != null) Inner_err = Appl_err.InnerException;
					throw (new ReplicatorException(Appl_err.Message, Inner_err));
				}
			}
			internal set { _replicationPackageEvents = value; }
		}

		/// <summary>
		/// Disposes and drops both event collections, so the next read of Events or
		/// SharePointEvents reloads them from the database.
		/// </summary>
		internal void ResetEvents()
		{
			if (_replicationPackageEvents != null)
				_replicationPackageEvents.Dispose();
			_replicationPackageEvents = null;
			if (_sharePointEvents != null)
				_sharePointEvents.Dispose();
			_sharePointEvents = null;
		}

		/// <summary>
		/// Keeps the current state but sets status to Unknown, which lets processPackage evaluate
		/// states again after Error, Conflict or Cancelled. The database write happens only if the
		/// status really changed, while the attention flag is set for every non-deleted package.
		/// </summary>
		public void Restart()
		{
			if (!Deleted)
			{
				ChangePackageState(State, PackageStatus.Unknown);
				MarkPackageAttentionNeeded(true, false);
			}
		}

		/// <summary>
		/// Main entry point for processing a package.  Depending on the current state, this method will create a set of queue items for replication.
		/// </summary>
		/// <returns></returns>
		internal bool processPackage()
		{
			// moreToProcess turns false in one place: an inbound package with no connections that
			// is younger than the connection threshold, telling the caller to come back later.
			// Deleted packages return true at once.
			bool moreToProcess = true;
			if (Deleted)
				return true;
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackage::processPackage", "Start", string.Format("{0}/{1}/{2}", Direction, State, LocalStatus), _packageID);

			// Error and Conflict wait for user action, and Cancelled is handed to MarkCancelled;
			// none of these three runs the state loop.
			bool evaluateState = true;
			PackageStatus status = LocalStatus;
			switch (status)
			{
				case PackageStatus.Error:
				case PackageStatus.Conflict:
					evaluateState = false;
					break;
				case PackageStatus.Cancelled:
					MarkCancelled();
					evaluateState = false;
					break;
			}

			if (evaluateState)
			{
				bool verifyConnections = false;
				InterfacePackageState currentState = State;
				bool stateChanged = true;
				// State loop: a case that sets stateChanged and a new currentState runs the next
				// case in the same call. For example, an outbound PreProcess package becomes New
				// and is queued without waiting for another pass. currentState is a local copy, so
				// it can differ from State inside the loop.
				while (stateChanged)
				{
					stateChanged = false;
					switch (currentState)
					{
						case InterfacePackageState.PreProcess:
							{
								// Outbound packages get their group name, adaptive flag and origin
								// before connections are computed.
								if (Direction == ReplicationDirection.Outbound)
									preProcessOutbound(false);

								// Legacy connections are included, and RefreshMap false keeps the
								// cached map.
								addConnections(true, false);

								if (PackageConnections.Count == 0)
								{
									if (Direction == ReplicationDirection.Inbound)
									{
										// Example: with a threshold of 300 seconds, an inbound
										// package created 100 seconds ago and still without
										// connections stays in PreProcess and returns false; once
										// 300 seconds have passed it is marked not needed.
										if (CreatedDate.AddSeconds(Replicator.Settings.GeneralSettings.InboundPackageCreationConnectionThreshold) > DateTime.UtcNow)
										{
											moreToProcess = false;
											break;
										}
									}
									// Outbound packages with no connections are deleted unless the
									// sender asked to skip all connections, in which case the
									// record is kept as not needed; inbound ones are kept as not
									// needed.
									this.MarkReplicationNotNeeded(string.Empty, Direction == ReplicationDirection.Outbound && !ExplicitlySkipAllConnection);
									if (GeneralSettings.TraceInfo)
										GeneralSettings.TraceExecution("Process Packages", string.Format("No Connections, Package Deleted: WebAppId = {0}, PackageId = {1}", PublishServer.ID, _packageID));
									break;
								}

								if (Direction == ReplicationDirection.Outbound)
									preProcessOutboundEvents(false);

								if (Direction == ReplicationDirection.Outbound)
								{
									// Outbound moves to New with a forced write and inbound to
									// Accepted, and the loop continues with the matching case.
									MarkPackageNew(true);
									currentState = InterfacePackageState.New;
								}
								else
								{
									MarkPackageAccepted();
									currentState = InterfacePackageState.Accepted;
								}
								stateChanged = true;
								break;
							}
						case InterfacePackageState.New:
							{
								// New with no connections drops back to PreProcess within the same
								// loop to search for connections again.
								if (PackageConnections.Count == 0)
								{
									//  There are no connections yet, so they are determined again
									currentState = InterfacePackageState.PreProcess;
									stateChanged = true;
									break;
								}
								// On the originating side, a New or Extract package checks that
								// its map exists, is marked Built unless already Completed, and
								// gets outbound queue items; other New packages get inbound queue
								// items. The test reads the State field, not the loop's
								// currentState.
								if (OriginWebApplicationId == PublishServer.RemoteID && (State == InterfacePackageState.New || State == InterfacePackageState.Extract))
								{
									ReplicationMap map = null;
									try
									{
										// A null map is turned into KeyNotFoundException so both
										// cases go through the same error path.
										if (ReplicationMap == null)
											throw new KeyNotFoundException();
										map = ReplicationMap;
									}
									catch (KeyNotFoundException)
									{
										MarkPackageError(ResourceText.GetString("REP_MAP_NOT_FOUND_FOR_PKG"), false);
										break;
									}
									try
									{
										// Its events are saved with it, so the package is built and can be queued.
										if (LocalStatus != PackageStatus.Completed)
											MarkPackageBuilt();
										PackageConnections.attachOutboundQueueItems();
									}
									catch (ReplicatorException rpe)
									{
										// A failure attaching queue items marks the package Error
										// without retry, and the loop ends after this case.
										MarkPackageError(rpe.Message, false);
									}
									break;
								}
								PackageConnections.attachInboundQueueItems();
								break;
							}
						case InterfacePackageState.Accepted:
							{
								PackageConnections.attachInboundQueueItems();
								break;
							}
						// Extract: a queue item that is no longer Active resets the connection. If
						// the connection then has no queue item, the loop restarts as New;
						// otherwise connections are verified below. CurrentPackageConnection
						// throws when no connection was set.
						case InterfacePackageState.Extract:
							if (CurrentPackageConnection.QueueItem != null && CurrentPackageConnection.QueueItem.Status != ReplicationQueueItemStatus.Active)
							{
								CurrentPackageConnection.resetConnection(true);
							}
							if (CurrentPackageConnection.QueueItem == null)
							{
								currentState = InterfacePackageState.New;
								stateChanged = true;
								break;
							}
							verifyConnections = true;
							break;
						case InterfacePackageState.ReplicationNotNeeded:
							{
								MarkReplicationNotNeeded(string.Empty, false);
								break;
							}
						case InterfacePackageState.Missing:
							{
								MarkPackageMissing();
								break;
							}
						// States without their own case, such as Building, Built, Received or
						// Applied, go straight to connection verification.
						default:
							verifyConnections = true;
							break;
					}
				}

				if (verifyConnections)
				{
					// A false result finishes the package through MarkPackageComplete, which moves
					// status Unknown to Completed. A true result on an outbound direct package
					// logs a receive notification with the current status and data state for each
					// ungrouped connection.
					bool verifyConnectionsResult = PackageConnections.verifyConnections();
					if (verifyConnectionsResult)
					{
						if (Direction == ReplicationDirection.Outbound && ReplicationGroupMode == ReplicationGroup.ReplicationMode.Direct)
						{
							foreach (PackageConnection Connection in PackageConnections.GetUngroupedConnections())
							{
								Connection.LogReceiveNotification(LocalStatus, DataState, "UngroupedConnection");
							}
						}
					}
					else if (LocalStatus != PackageStatus.Completed)
					{
						MarkPackageComplete();
					}
				}
			}

			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackage::processPackage", "End", string.Format("{0}/{1}/{2}", Direction, State, LocalStatus), _packageID);
			return moreToProcess;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="logEvent"></param>
		private void preProcessOutbound(bool logEvent)
		{
			// Direct replication groups produce non-adaptive packages; every other mode makes the
			// package adaptive.
			if (ReplicationGroupMode == ReplicationGroup.ReplicationMode.Direct)
				_adaptive = false;
			else
				_adaptive = true;

			// Group name comes from the specific replication groups joined with ", " (groups East
			// and West give "East, West"), else from the map family's group; lookup failures are
			// ignored and leave the name empty.
			if (string.IsNullOrEmpty(_groupName))
			{
				//  Determine group name
				if (SpecificServerSet && SpecificReplicationGroups.Count > 0)
				{
					string[] specificGroupNames = SpecificReplicationGroups.Select(g => g.Name).ToArray();
					_groupName = string.Join(", ", specificGroupNames);
				}
				if (string.IsNullOrEmpty(_groupName))
				{
					try
					{
						_groupName = ReplicationMapFamily.ReplicationGroupName;
					}
					catch
					{
					}
				}
			}
			if (string.IsNullOrEmpty(_groupName))
			{
				try
				{
					_groupName = ReplicationMapFamily.ReplicationGroupName;
				}
				catch
				{
				}
			}
			// Outbound packages record this publish server's RemoteID as their origin before
			// Update() saves the row.
			_originWebApplicationId = PublishServer.RemoteID;

			//  Set package properties
			Update();

		}

		/// <summary>
		/// processRuleStatusMessage runs for every event, then packaged events are marked saved
		/// (logEvent false passes true to MarkSaved). If no event is packaged, the package is
		/// marked not needed without being deleted.
		/// </summary>
		private void preProcessOutboundEvents(bool logEvent)
		{
			bool hasPackagedEvents = false;
			foreach (ReplicationPackageEvent Event in Events)
			{
				Event.processRuleStatusMessage();
				if (Event.IsPackaged)
				{
					Event.MarkSaved(!logEvent);
					hasPackagedEvents = true;
				}
			}
			if (!hasPackagedEvents)
				MarkReplicationNotNeeded(string.Empty, false);
		}

		/// <summary>
		/// Creates missing PackageConnection rows for the servers this package should reach.
		/// Servers come from the specific servers and specific group members, or else from the map;
		/// a TargetID narrows them to one server. Enabled map servers that are not the source, not
		/// already connected, allowed by the legacy flag and, for captured events, capturing on
		/// both sides get a new connection saved at once.
		/// </summary>
		internal void addConnections(bool IncludeLegacyConnections, bool RefreshMap)
		{
			
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackage::addConnections", "Start");



			// Not-needed packages and packages targeted at this publish server's own RemoteID get
			// no connections.
			if (State == InterfacePackageState.ReplicationNotNeeded)
				return;

			if (TargetID == PublishServer.RemoteID)
				return;

			if (RefreshMap)
				refreshReplicationMap();
            
			
			// Holds either Server objects or ReplicationMapServer objects depending on the branch,
			// which is why the loops below test the element type.
			IEnumerable servers = null;
			if (SpecificServerSet)
			{
				//  Get list of servers for the specific replication groups target.
				Dictionary<int, Server> specificServers = new Dictionary<int, Server>();
				// Keyed by ServerID to drop duplicates; explicit servers are added before group
				// members, so for a repeated id the explicit Server object is kept.
				foreach (Server s in SpecificServers)
				{
					if (!specificServers.ContainsKey(s.ServerID))
						specificServers[s.ServerID] = s;
				}
				foreach (ReplicationGroup g in SpecificReplicationGroups)
				{
					foreach (ReplicationGroupMember m in g.Members)
					{
						if (!specificServers.ContainsKey(m.ServerId))
							specificServers[m.ServerId] = m.Server;
					}
				}
				servers = specificServers.Values;
			}
			else
			{
				// Map lookup failures leave servers null, and then no connection is added.
				try
				{
					if (ReplicationMap != null)
						servers = ReplicationMap.Servers;
				}
				catch (KeyNotFoundException)
				{
				}
				catch (ReplicatorException)
				{
				}
			}

			if (servers != null)
			{
				// If no server matches TargetID, servers is left unchanged and the whole list is
				// used.
				if (TargetID != Guid.Empty)
				{
					//  This package is targeted a a specific web application so replication will only
					//  affect that single server.  Since this is specified, filter the set of servers
					//  to just the target server.
					foreach (object server in servers)
					{
						Server replicationServer = null;
						if (server is Server)
							replicationServer = (Server)server;
						else
							replicationServer = ((ReplicationMapServer)server).Server;
						if (replicationServer.RemoteVirtualServerID == TargetID)
						{
							servers = new List<Server>(new Server[] { replicationServer });
							break;
						}
					}
				}
				foreach (object o in servers)
				{
					ReplicationMapServer rMapServer = null;
					Server server = null;

					// For a bare Server, the map entry is looked up by ServerID. Without a map
					// entry rMapServer stays null and the server is skipped, so a specific server
					// still needs an enabled entry in the map.
					if (o is Server)
					{
						server = ((Server)o);
						try
						{
							if (ReplicationMap != null)
							{
								rMapServer = ReplicationMap.Servers.GetReplicationMapServerByServerID(server.ServerID);
							}
						}
						catch (KeyNotFoundException)
						{

						}
					}
					else
					{
						rMapServer = (ReplicationMapServer)o;
						server = rMapServer.Server;
					}

					if (rMapServer != null && rMapServer.Enabled)
					{
						// Legacy servers pass when IncludeLegacyConnections is true; non-legacy
						// servers pass either way.
						if (!server.LegacyConnection || (server.LegacyConnection && IncludeLegacyConnections))
						{
							PackageConnection Connection = PackageConnections.GetByServerId(server.ServerID);
							if (GeneralSettings.TraceVerbose)
							{
								GeneralSettings.TraceExecution("ReplicationPackage::addConnections", "SourceServerID = " + _sourceServerID);
								GeneralSettings.TraceExecution("ReplicationPackage::addConnections", "server.ServerID = " + server.ServerID);
							}
							// Existing connections and the source server are skipped, so repeated
							// calls do not duplicate connections or send the package back to its
							// origin.
							if (Connection == null && _sourceServerID != server.ServerID)
							{

								// Packages with captured events (first event not force-added) need
								// event capture enabled on both the publish server and the target
								// server; force-added packages skip this check.
								if (!ContainsCapturedEvents || (ContainsCapturedEvents && PublishServer.CaptureEvents && server.CaptureEvents))
								{
									if (GeneralSettings.TraceVerbose)
										GeneralSettings.TraceExecution("ReplicationPackage::addConnections",
																	   "Adding package connection for server '" +
																	   server.Name + "'");
									// New connections start with Unknown state, NotApplicable
									// status and Available connection status and are saved
									// immediately.
									Connection = PackageConnections.Add(server.ServerID, InterfacePackageState.Unknown, PackageStatus.NotApplicable,
										PackageDataState.Unknown, PackageConnection.PackageConnectionStatus.Available, string.Empty, false, string.Empty, Guid.Empty, Guid.Empty, false);
									Connection.Update();
								}
							}
						}
					}
				}
			}
			if (GeneralSettings.TraceInfo)
				GeneralSettings.TraceExecution("ReplicationPackage::addConnections", "End");
			
        }


		/// <summary>
		/// Contains the contents of the package (the events).  Contents are persisted to a file.
		/// </summary>
		public BitBucket BitBucket
		{
			// Created on first read with the FileIOChunkSizeInBytes setting, falling back to 4
			// when settings cannot be read, then filled from the manifest file if one exists.
			// loadBitBucketManifest runs after _bitBucket is assigned, so its reads of BitBucket
			// do not recurse.
			get
			{
				if (_bitBucket == null)
				{
					int sftpFileChunkBytes = 4;
					try
					{
						sftpFileChunkBytes = Replicator.Settings.GeneralSettings.FileIOChunkSizeInBytes;
					}
					catch
					{
					}
					_bitBucket = new BitBucket(sftpFileChunkBytes);
					loadBitBucketManifest();

				}
				return _bitBucket;
			}
			internal set { _bitBucket = value; }
		}

		/// <summary>
		/// Swaps the dynamic bitbucket for the seed bitbucket. This is required for
		/// rdc transfers to work.
		/// </summary>
		private void swapBitBucket()
		{
			// swapBitBucket and RestoreBitbucket have to be paired, as preProcessPackage does in
			// try/finally; a second swap before restoring would replace the parked reference.
			_swappedBitBucket = _bitBucket;
			_bitBucket = SeedBitBucket;
		}

		/// <summary>
		/// Restores the bitbucket after a swap has occurred
		/// </summary>
		private void RestoreBitbucket()
		{
			_bitBucket = _swappedBitBucket;
			_swappedBitBucket = null;
		}

		/// <summary>
		/// Stores the files contained in the package.  Currently cannot be used to replicate files.  
		/// </summary>
		internal BitBucket SeedBitBucket
		{
			// Created on first read like BitBucket, with the same chunk size fallback, but with
			// the .repSeed storage extension and without loading a manifest.
			get
			{
				if (_seedBitBucket == null)
				{
					int sftpFileChunkBytes = 4;
					try
					{
						sftpFileChunkBytes = Replicator.Settings.GeneralSettings.FileIOChunkSizeInBytes;
					}
					catch
					{
					}
					_seedBitBucket = new BitBucket(sftpFileChunkBytes);
					_seedBitBucket.StorageFileExtension = SERIALIZATION_SEED_FILE_EXT;

				}
				return _seedBitBucket;
			}
			set { _seedBitBucket = value; }
		}

		public bool LoadEventState
		{
			get { return _loadEventState; }
			set { _loadEventState = value; }
		}


		/// <summary>
		/// Id of the server where this replication was generated
		/// </summary>
		public int SourceServerID
		{
			get { return _sourceServerID; }
		}

		/// <summary>
		/// number of queue items allocated for this package
		/// </summary>
		public int QueueItemCount
		{
			get { return _queueItemCount; }
			internal set { _queueItemCount = value; }
		}

		/// <summary>
		/// the identifier of the site path used to attain the map used for the Replication Package uniquely identified by the package id.
		/// </summary>
		public Guid ReplicationObjectID
		{
			get { return _replicationObjectID; }
			internal set { _replicationObjectID = value; }
		}

		/// <summary>
		/// the identifier of the site path used to attain the map used for the Replication Package uniquely identified by the package id.
		/// </summary>
		public Guid SiteID
		{
			get { return _siteId; }
			internal set { _siteId = value; }
		}


		/// <summary>
		/// the identifier of the site path used to attain the map used for the Replication Package uniquely identified by the package id.
		/// </summary>
		public Guid WebID
		{
			get { return _webId; }
			internal set { _webId = value; }
		}

		public string RepositoryId
		{
			get { return _repositoryId; }
			set
			{
				// A change clears SiteID and WebID and parses them again: "guidA;guidB" gives site
				// guidA and web guidB, "guidA" alone gives a site only, and a part that is not a
				// Guid leaves that id empty. Assigning the current value again does nothing, so
				// ids set directly through SiteID or WebID survive.
				if (_repositoryId != value)
				{
					_repositoryId = value;

					//  If the repository id changes, reset the siteId and the webId.
					_siteId = Guid.Empty;
					_webId = Guid.Empty;
					if (!string.IsNullOrEmpty(_repositoryId))
					{
						string[] repyParts = _repositoryId.Split(';');
						if (repyParts.Length > 0)
						{
							try
							{
								_siteId = new Guid(repyParts[0]);
							}
							catch
							{
							}
						}
						if (repyParts.Length > 1)
						{
							try
							{
								_webId = new Guid(repyParts[1]);
							}
							catch
							{
							}
						}
					}
				}
			}
		}

		public Guid TargetID
		{
			get { return _targetID; }
			internal set { _targetID = value; }
		}




        /// <summary>
        /// the id of the local family on the originating Replicator.  This corresponds to a physical sharepoint rule.
        /// </summary>
        public Guid LocalFamilyId
        {
            get { return _localFamilyId; }
        }


        /// <summary>
        /// the id of the familiy on the destination Replicator.  This corresponds to a physical sharepoint rule.
        /// </summary>
        public Guid FamilyId
        {
            get { return _familyId; }
            set { _familyId = value; }
        }

        /// <summary>
        /// Resolved by _localFamilyId: the system family, the adaptive system family (matched on
        /// its LocalFamilyId), or the first family from GetMapFamilies with the same local id. An
        /// empty id or no match throws KeyNotFoundException without caching, so the next read
        /// searches again.
        /// </summary>
        public ReplicationMapFamily ReplicationMapFamily
        {
            get
            {
                if (_replicationMapFamily == null)
                {
                    if (_localFamilyId != Guid.Empty)
                    {
                        if (_localFamilyId == PublishServer.SystemMapFamily.Id)
                        {
                            _replicationMapFamily = (ReplicationMapFamily) PublishServer.SystemMapFamily;
                        }
                        else if(_localFamilyId == PublishServer.AdaptiveSystemMapFamily.LocalFamilyId)
                        {
                            _replicationMapFamily = (ReplicationMapFamily)PublishServer.AdaptiveSystemMapFamily;
                        }
                        else
                        {
                            IEnumerable<IReplicationMapFamily> mapFamilies =
                                PublishServer.GetMapFamilies(_familyId, _localFamilyId)
                                .Where(delegate(IReplicationMapFamily mapFamily) { return mapFamily.LocalFamilyId == _localFamilyId; });
                            if (mapFamilies.Count() > 0)
                                _replicationMapFamily = (ReplicationMapFamily) mapFamilies.First();
                            else
                                throw new KeyNotFoundException();
                        }    
                    }
                    else
                    {
                        throw new KeyNotFoundException();
                    }
                    
                }
                return _replicationMapFamily;
            }
        }

        /// <summary>
        /// Flags a new search only; the cached _replicationMap is kept, and the non-system branch
        /// of evaluateReplicationMap keeps a non-null cached map.
        /// </summary>
        internal void refreshReplicationMap()
        {
            _needToFindMap = true;
        }
        /// <summary>
        /// Evaluates on demand. For inbound packages a KeyNotFoundException is swallowed and the
        /// current, possibly null, map is returned so callers can use a default; outbound packages
        /// and other exceptions propagate.
        /// </summary>
        public ReplicationMap ReplicationMap
        {
            get
            {
                try
                {
                    evaluateReplicationMap();
                }
                catch (Exception exception)
                {
                    bool raiseException = true;
                    if (exception is KeyNotFoundException && Direction == ReplicationDirection.Inbound)
                    {
                        //  If the map is not found, we will try to use the default map by returning null. Otherwise,
                        //  we will raise the exception.
                        raiseException = false;
                    }
                    if (raiseException)
                        throw;
                }
                return _replicationMap;
            }
        }

        private void forceReplicationMapRefresh()
        {
            _needToFindMap = true;
        }

        /// <summary>
        /// Search order: the system family by ReplicationObjectID or FamilyId, then the adaptive
        /// system family, then the entity found by RepositoryId with its map for FamilyId or the
        /// family's root map, then the map by repository id and family id. If nothing is found,
        /// inbound packages use the root map of FamilyId's family and outbound ones throw the last
        /// KeyNotFoundException, or a new one carrying the family id.
        /// </summary>
        private void evaluateReplicationMap()
        {
            if (_needToFindMap)
            {
                // Stores the package id in the thread's named ContextId data slot before the
                // lookups run.
                LocalDataStoreSlot TaskMarker = Thread.GetNamedDataSlot("ContextId");
                //If the datastore slot wasn't null, lets update its value with the current packageid
                if(TaskMarker != null)
                {
                    Thread.SetData(TaskMarker, PackageID);
                }

                Exception ex = null;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap", "Start",
                                                   string.Format("{0} - {1} - {2} - {3} - {4}", ReplicationObjectID,
                                                                 LocalFamilyId, FamilyId, WebID, SiteID));
                if (ReplicationObjectID == PublishServer.SystemMapFamily.Id ||
                    FamilyId == PublishServer.SystemMapFamily.Id)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap",
                                                       "map is system map.");
                    _replicationMap = (ReplicationMap)PublishServer.SystemMapFamily.RootReplicationMap;
                }
                else if (ReplicationObjectID == PublishServer.AdaptiveSystemMapFamily.Id ||
                         FamilyId == PublishServer.AdaptiveSystemMapFamily.Id)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap",
                                                       "map is system map.");
                    _replicationMap = (ReplicationMap)PublishServer.AdaptiveSystemMapFamily.RootReplicationMap;
                }
                else
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap",
                                                       "map is not a system map");
                    if (RepositoryId != null)
                    {
                        if (_replicationMap == null)
                        {
                            IEntity entity = null;
                            try
                            {
                                entity = PublishServer.Connection.FetchEntityByRepositoryId(RepositoryId, true);
                            }
                            catch (KeyNotFoundException)
                            {

                            }
                            if (entity != null)
                            {

                                // Find map based on entity and familyid
                                try
                                {
                                    _replicationMap =
                                        (ReplicationMap)
                                        PublishServer.Connection.FetchMapByEntityContainer(entity, FamilyId, true, false);
                                }
                                catch (KeyNotFoundException eex)
                                {
                                    ex = eex;
                                }

                                // If not able to find then use top level replication map
                                if (_replicationMap == null)
                                    _replicationMap = (ReplicationMap)ReplicationMapFamily.RootReplicationMap;
                            }
                        }

                        // Fetch map from repository id and familyid
                        if (_replicationMap == null && _familyId != Guid.Empty)
                        {
                            try
                            {
                                
                                _replicationMap = (ReplicationMap)PublishServer.Connection.FetchMapByRepositoryId(RepositoryId, _familyId, true);
                            }
                            catch (KeyNotFoundException knE)
                            {
                                ex = knE;
                            }
                        }
                    }
					
                    //  If still not found, then we need to raise an exception or use the root map
                    if (_replicationMap == null)
                    {
                        if (Direction == ReplicationDirection.Inbound)
                        {
                            // Inbound with an empty family id leaves the map null, which the
                            // ReplicationMap getter returns as it is.
                            if (_familyId != Guid.Empty)
                                _replicationMap =
                                     (ReplicationMap)
                                     PublishServer.AllReplicationMapFamilies.GetMapFamily(FamilyId).RootReplicationMap;
                        }
                        else
                        {
                            if (ex == null)
                                throw (new KeyNotFoundException(_familyId.ToString()));
                            else
                                throw (ex);
                        }
                    }
                }


                // Copying the map's local family id, family id, resolved id and name keeps the
                // row, the XML and the binary stream in line with the map that was found.
                if (_replicationMap != null)
                {
                    _localFamilyId = _replicationMap.LocalFamilyId;
                    _familyId = _replicationMap.FamilyId;
                    _replicationObjectID = _replicationMap.ResolvedMapID;
                    _name = _replicationMap.Name;
                }
                // Reached only when no exception was thrown above, so a failed search is tried
                // again on the next read.
                _needToFindMap = false;
                if (GeneralSettings.TraceInfo)
                {
                    if (_replicationMap == null)
                        GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap", "Unable to find map.");
                    GeneralSettings.TraceExecution("ReplicationPackage::get_ReplicationMap", "End");
                }
            }
        }

        /// <summary>
        /// Performs post processing activities after the package is deserialized
        /// </summary>
        internal void PostDeserialize()
        {
            // Gives controller events their package reference after deserialization; other event
            // types are left as they are.
            foreach (ReplicationPackageEvent Event in Events)
            {
                if (Event is ControllerEvent)
                    ((ControllerEvent)Event).PostDeserialize(this);
            }
        }

        /// <summary>
        /// Contains the number of conflicts encountered
        /// </summary>
        public bool ContainsConflicts
        {
            get
            {
                return _conflictCount > 0;
            }
        }

        /// <summary>
        /// Associated queue work item for package
        /// </summary>
        internal Guid ProcessingQueueItemId
        {
            get
            {
                return _processingQueueItemId;
            }
        }

        /// <summary>
        /// If replication can proceed, calculate the ownership semaphore
        /// </summary>
        /// <param name="QueueItemId"></param>
        /// <param name="EngineName"></param>
        internal void attemptToTakeProcessingOwnership(Guid QueueItemId, String EngineName)
        {
            // The database decides ownership, given the package, queue item, publish server,
            // MaxPackageProcessingTime and engine name. On success the package is marked Building
            // in memory with this queue item and start time; nothing is written to the database
            // here, and on failure nothing changes locally.
            bool ownershipTaken = false;
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (rDAL)
            {
                ownershipTaken = rDAL.AttemptToTakeProcessingOwnership(PackageID, QueueItemId, PublishServer.ID,
                                                                     Replicator.Settings.GeneralSettings.
                                                                         MaxPackageProcessingTime, EngineName);
            }
            if (ownershipTaken)
            {
                _state = InterfacePackageState.Building;
                _processingQueueItemId = QueueItemId;
                _processingStartTime = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Update the package state using current data from the database
        /// </summary>
        internal void refreshState()
        {
            // Reloads state, owning queue item and start time from the database into the fields,
            // overwriting in-memory values.
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (rDAL)
            {
                InterfacePackageState pkgState;
                rDAL.RefeshState(PackageID, PublishServer.ID, out pkgState, out _processingQueueItemId, out _processingStartTime);
                _state = pkgState;
            }
        }

        /// <summary>
        /// When the processing state object was set
        /// </summary>
        internal DateTime ProcessingStartTime
        {
            get
            {
                return _processingStartTime;
            }
        }


        /// <summary>
        /// If the processing state is stale, indicates it can be taken over
        /// </summary>
        internal bool ProcessingStale
        {
            get
            {
                // Example: a start at 10:00 UTC with MaxPackageProcessingTime 30 becomes stale
                // after 10:30 UTC; the setting is read as minutes.
                DateTime thresholdTime = _processingStartTime.AddMinutes(Replicator.Settings.GeneralSettings.MaxPackageProcessingTime);
                return (thresholdTime < DateTime.UtcNow);
            }
        }
        #endregion members

        #region properties

        /// <summary>
        /// Date the package was created
        /// </summary>
        public DateTime CreatedDate
        {
            get { return _createdDate; }
            internal set { _createdDate = value; }
        }

        /// <summary>
        /// Date the package was created represented in local time.
        /// </summary>
        public DateTime LocalCreatedDate
        {
            get { return CreatedDate.ToLocalTime(); }
        }

        /// <summary>
        /// Date and time the package was last modified
        /// </summary>
        public DateTime Modified
        {
            get { return _modified; }
        }

        /// <summary>
        /// Date and time the package was last modified represented in local time.
        /// </summary>
        public DateTime LocalModifiedTime
        {
            get { return Modified.ToLocalTime(); }
        }

        #endregion properties

        #region methods

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Connection"></param>
        internal void PreQueueReplicationPackage(PackageConnection Connection)
        {


            //  Record the actual map used
            if (ReplicationMap != null)
                mapType = _replicationMap.Type;

            // The map check above records the map type actually used before the events prepare
            // themselves for this connection.
            ReplicationPackageEventCollection eventCollection = Events;

            eventCollection.PreQueueReplicationPackage(Connection);
            
        }



        #region serialization

        /// <summary>
        /// Set the path where files are stored
        /// </summary>
        internal void setBitBucketPath(String FilePrefix, String BitBucketPath, bool CreateIfMissing, FileAccess FileAccessMode)
        {
            // XML formats pass true as the last setFileLocation argument and binary passes false;
            // deserializeXML and deserializeBinary make the same choice.
            switch (Format)
            {
                case PackageFormat.XML_Full:
                case PackageFormat.XML_Minimal:
                    BitBucket.setFileLocation(FilePrefix, BitBucketPath, FileAccessMode, CreateIfMissing, true);
                    break;
                default:
                    BitBucket.setFileLocation(FilePrefix, BitBucketPath, FileAccessMode, CreateIfMissing, false);
                    break;
            }
        }


        internal void preSerialize(OutboundReplicationQueueItem QueueItem)
        {

            //  Record the actual map used
            if (ReplicationMap != null)
            {
                mapType = _replicationMap.Type;
                Destination = ReplicationMap.MapOwner.Url;

                // DestinationRootRelativeUrl strips the map family owner's URL, with an empty
                // owner URL treated as "/". Root "/sites/a" and destination "/sites/a/b" give
                // "/b"; a root of "/" keeps the whole destination; a destination outside the root
                // keeps the previous relative value; an empty result becomes "/".
                string queueRootUrl = ReplicationMap.Family.MapFamilyOwner.Url;
                if (string.IsNullOrEmpty(queueRootUrl)) queueRootUrl = "/";

                // Set DestinationRootRelativeUrl
                if (queueRootUrl.Length > 1)
                {
                    if (Destination.StartsWith(queueRootUrl))
                        DestinationRootRelativeUrl = Destination.Substring(queueRootUrl.Length);
                }
                else
                {
                    DestinationRootRelativeUrl = Destination;
                }
                if (string.IsNullOrEmpty(DestinationRootRelativeUrl))
                    DestinationRootRelativeUrl = "/";


                // With exactly one connection, a custom-bound first map server or an SFTP target
                // lets the queue item choose the destination, and the relative URL is recomputed
                // from it the same way. An empty DestUrl keeps the earlier Destination.
                if (PackageConnections.Count == 1)
                {
                    ReplicationMapServer rms = null;
                    try
                    {
                        // A failure reading Servers[0] leaves rms null, which counts as not custom
                        // bound.
                        rms = ReplicationMap.Servers[0];
                    }
                    catch
                    {
                    }

                    if ((rms != null && rms.CustomBound) || PackageConnections[0].Server.Transport == Server.TransportMode.SFTP)
                    {
                        Guid DestSiteId;
                        Guid DestWebId;
                        string DestUrl;

                        // Set destination using custom binding.
                        QueueItem.determineDestination(out DestSiteId, out DestWebId, out DestUrl);
                        
                        if (!string.IsNullOrEmpty(DestUrl))
                        Destination = DestUrl;

                        // Set DestinationRootRelativeUrl
                        if (queueRootUrl.Length > 1)
                        {
                            if (DestUrl.StartsWith(queueRootUrl))
                            {
                                DestinationRootRelativeUrl = DestUrl.Substring(queueRootUrl.Length);
                            }
                        }
                        else
                        {
                            DestinationRootRelativeUrl = DestUrl;
                        }

                        if (string.IsNullOrEmpty(DestinationRootRelativeUrl))
                            DestinationRootRelativeUrl = "/";
                    }
                }


            }
            this.BitBucket.Clear();



            // Temporarily update the thread culture to use the target
            // language.
            CultureInfo prevUiCulture = Thread.CurrentThread.CurrentUICulture;
            UILocale = ReplicationMap.MapOwner.UILocale;
            if (UILocale > 0)
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(UILocale, false);
            try
            {
                Events.Refresh();
                Events.loadControllers();
            }
            finally
            {
                // Reset the culture back to what it was prior to
                // sync'ing.
                Thread.CurrentThread.CurrentUICulture = prevUiCulture;
            }

            loadReplicationGroups();
            // True when the bit bucket lists at least one storage file; the value is saved to the
            // row and decides whether the zip builders include bit bucket data.
            BitBucketDataNeeded = BitBucket.PrefixedStorageFiles.Count > 0;

            // The manifest saved as <PackageID>.BitBucketManifest in PackageFolder is what
            // loadBitBucketManifest and the zip builders read back when the bit bucket must be
            // reloaded from disk.
            XmlDocument BitBucketManifzstDoc = new XmlDocument();
            XmlElement BitBucketManifzstElcm = BitBucket.saveToXml(BitBucketManifzstDoc, string.Empty, string.Empty);
            BitBucketManifzstDoc.AppendChild(BitBucketManifzstElcm);
            BitBucketManifzstDoc.Save(PackageFolder + BitBucketFileName);

        }

        internal void postSerialize()
        {
            Events.postSerializetEvent(CurrentPackageConnection);
         
        }

        #region XML

        /// <summary>
        /// Save the content to an XML document for transfer
        /// </summary>
        /// <returns>Document containing the xml representation</returns>
        internal XmlDocument saveToXml()
        {
            // Writes root attributes, then ReplicationDetails (map and source info), then files
            // and events; loadXML reads the same names. ReplicationMode is "0" for adaptive and
            // "1" for direct. The minimal format changes the element namespace and leaves out the
            // map type.
            XmlDocument XMLDoc = new XmlDocument();
            XmlAttribute attr = null;
            string xmlNamespace;
            if (Format == PackageFormat.XML_Minimal)
            {
                xmlNamespace = MIN_NAMESPACE;
            }
            else
            {
                xmlNamespace = BRABEFEN_REPLICATOR_NAMESPACE;
            }
            XmlElement Root = XMLDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "ReplicationPackage", xmlNamespace);
            XMLDoc.AppendChild(Root);

            // Add the namespace for the brabefen entities
            Root.SetAttribute("xmlns", BRABEFEN_ENTITIES_NAMESPACE);

            //  Get document level information
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("ID"));
            attr.Value = this.PackageID.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("AgentVersion"));
            attr.Value = Replicator.Version.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("RepositoryPlatform"));
            // RepositoryPlatform is a fixed value and TenantId is written as an empty Guid.
            attr.Value = "SharePoint";
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("RepositoryVersion"));
            attr.Value = WSSVersionHelper.SharePointVersionNumber.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("TenantId"));
            attr.Value = XmlConvert.ToString(Guid.Empty);
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("SequenceKey"));
            attr.Value = this.SequenceKey;
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("SequenceNumber"));
            attr.Value = this.SequenceNumber.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("PreviousID"));
            attr.Value = this.PrevPackageID.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("PreviousSequenceNumber"));
            attr.Value = this.PrevSequenceNumber.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("OriginConnectionId"));
            attr.Value = OriginWebApplicationId.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("OriginConnectionName"));
            attr.Value = OriginConnectionName;
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("ConnectionTag"));
            attr.Value = GroupName;
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("Classification"));
            // Reading Classification may fall back to the publish server's default classification
            // and caches the result.
            attr.Value = Classification.Id.ToString();
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("Created"));
            // Unspecified mode writes the date without a time-zone marker; loadXML reads it back
            // with DateTime.Parse.
            attr.Value = XmlConvert.ToString(CreatedDate, XmlDateTimeSerializationMode.Unspecified);
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("QueuesetName"));
            attr.Value = QueueSetName;
            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("Name"));
            attr.Value = Name;

            attr = Root.Attributes.Append(XMLDoc.CreateAttribute("ReplicationMode"));
            if (Adaptive)
                attr.Value = "0";
            else
                attr.Value = "1";



            XmlElement rep_ReplicationDetails = XMLDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "ReplicationDetails", xmlNamespace);
            Root.AppendChild(rep_ReplicationDetails);

            XmlElement rep_ReplicationMap = XMLDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "ReplicationMap", xmlNamespace);
            rep_ReplicationDetails.AppendChild(rep_ReplicationMap);
            attr = rep_ReplicationMap.Attributes.Append(XMLDoc.CreateAttribute("ID"));
            // ReplicationMap is dereferenced without a null check, so saveToXml needs a resolved
            // map.
            attr.Value = XmlConvert.ToString(ReplicationMap.ResolvedMapID);
            attr = rep_ReplicationMap.Attributes.Append(XMLDoc.CreateAttribute("FamilyID"));
            attr.Value = XmlConvert.ToString(FamilyId);

            XmlElement rep_SourceInfo = XMLDoc.CreateElement(BRABEFEN_REPLICATOR_NAMESPACE_PREFIX, "SourceInfo", xmlNamespace);
            rep_ReplicationDetails.AppendChild(rep_SourceInfo);
            attr = rep_SourceInfo.Attributes.Append(XMLDoc.CreateAttribute("ContainerPath"));
            attr.Value = Destination;
            if (Format != PackageFormat.XML_Minimal)
            {
                attr = rep_SourceInfo.Attributes.Append(XMLDoc.CreateAttribute("Type"));
                attr.Value = XmlConvert.ToString((Int16)mapType);
            }



            Root.AppendChild(BitBucket.saveToXml(XMLDoc, xmlNamespace, string.Empty));

            Root.AppendChild(Events.saveToXml(XMLDoc, xmlNamespace, string.Empty));

            return XMLDoc;
        }

        /// <summary>
        /// Accepts the full namespace alone. GetAttribute returns an empty string for a missing
        /// attribute, so Guid, Version and Int64 parsing of a missing ID, version or sequence
        /// attribute throws.
        /// </summary>
        internal void loadXML(XmlDocument XMLDoc)
        {
            XmlElement RootElement = XMLDoc.DocumentElement;
            if (RootElement.NamespaceURI != ReplicationPackage.BRABEFEN_REPLICATOR_NAMESPACE)
            {
                throw (new SerializationException(ResourceText.GetString("UNSUPPORTED_PACKAGE_FORMAT")));
            }

            //  Get document level information
            this.PackageID = new Guid(RootElement.GetAttribute("ID"));
            this.AgentVersion = new Version(RootElement.GetAttribute("AgentVersion"));
            this.RepositoryVersion = new Version(RootElement.GetAttribute("RepositoryVersion"));
            this.RepositoryPlatform = RootElement.GetAttribute("RepositoryPlatform");
            this.SequenceKey = RootElement.GetAttribute("SequenceKey");
            this.SequenceNumber = XmlConvert.ToInt64(RootElement.GetAttribute("SequenceNumber"));
            this.PrevPackageID = XmlConvert.ToGuid(RootElement.GetAttribute("PreviousID"));
            this.PrevSequenceNumber = XmlConvert.ToInt64(RootElement.GetAttribute("PreviousSequenceNumber"));
            this.OriginWebApplicationId = XmlConvert.ToGuid(RootElement.GetAttribute("OriginConnectionId"));
            this.OriginConnectionName = RootElement.GetAttribute("OriginConnectionName");
            // ConnectionTag is read through the Attributes indexer, so its absence throws instead
            // of yielding an empty string as GetAttribute would.
            this.GroupName = RootElement.Attributes["ConnectionTag"].Value;
            // An unparsable or unknown classification id falls back to the default classification.
            try
            {
                Int32 classId = Int32.Parse(RootElement.GetAttribute("Classification"));
                Classification = PublishServer.Classifications.GetClassificationById(classId);
            }
            catch
            {
                Classification = PublishServer.Classifications.DefaultClassification;
            }
            this.CreatedDate = DateTime.Parse(RootElement.GetAttribute("Created"));
            this.QueueSetName = RootElement.GetAttribute("QueuesetName");
            this.Name = RootElement.GetAttribute("Name");
            // Mirrors saveToXml: "0" means adaptive, while any other value, including a missing
            // attribute, means direct.
            if (RootElement.GetAttribute("ReplicationMode") == "0")
                _adaptive = true;
            else
                _adaptive = false;

            XmlElement ReplicationDetailsElement = null;

            //  Get replication details
            ReplicationDetailsElement = ReplicationPackage.GetElement(RootElement, "ReplicationDetails", ReplicationPackage.BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);

            if (ReplicationDetailsElement != null)
            {
                // A missing ReplicationMap element or FamilyID is ignored and FamilyId keeps its
                // value.
                try
                {
                    XmlElement ReplicationMapType = ReplicationPackage.GetElement(ReplicationDetailsElement, "ReplicationMap", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);
                    FamilyId = new Guid(ReplicationMapType.GetAttribute("FamilyID"));
                }
                catch { }

                XmlElement SourceInfoElement = ReplicationPackage.GetElement(ReplicationDetailsElement, "SourceInfo", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX);
                Destination = SourceInfoElement.GetAttribute("ContainerPath");
                // Minimal documents carry no Type, so they default to WebApplication maps.
                if (SourceInfoElement.Attributes["Type"] != null)
                    mapType = (ReplicationMap.ReplicationMapType)XmlConvert.ToInt16(SourceInfoElement.Attributes["Type"].Value);
                else
                    mapType = ReplicationMap.ReplicationMapType.WebApplication;
            }

            //  Get files
            BitBucket.loadXML(ReplicationPackage.GetElement(RootElement, "Files", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX));
            // Same rule as preSerialize: bit bucket data is needed when at least one storage file
            // is listed.
            BitBucketDataNeeded = BitBucket.PrefixedStorageFiles.Count > 0;

            //  Get events
            Events.loadXML(GetElement(RootElement, "Events", BRABEFEN_REPLICATOR_NAMESPACE_PREFIX));


        }

        /// <summary>
        /// Return - An XML element name combining the specified name and prefix
        /// </summary>
        /// <param name="ElementName"></param>
        /// <param name="XmlNamespacePrefix"></param>
        /// <returns></returns>
        internal static string GetElementName(string ElementName, string XmlNamespacePrefix)
        {
            // Example: ("Events", "rep") gives "rep:Events", and a null or empty prefix gives
            // plain "Events".
            string elcmName;
            if (String.IsNullOrEmpty(XmlNamespacePrefix))
                elcmName = ElementName;
            else
                elcmName = String.Format("{0}:{1}", XmlNamespacePrefix, ElementName);
            return elcmName;
        }

        /// <summary>
        /// Get the specified element for the package
        /// </summary>
        /// <param name="ParentElement"></param>
        /// <param name="ElementName"></param>
        /// <param name="XmlNamespacePrefix"></param>
        /// <returns></returns>
        internal static XmlElement GetElement(XmlElement ParentElement, string ElementName, string XmlNamespacePrefix)
        {
            string fullElementName = ReplicationPackage.GetElementName(ElementName, XmlNamespacePrefix);
            // XmlElement's string indexer returns the first child with that qualified name or
            // null, so lookups depend on the document using the same prefix.
            return ParentElement[fullElementName];
        }


        #endregion


        #endregion serialization


        #region states

        /// <summary>
        /// Mark the package ready for pre-process
        /// </summary>
        public void MarkPackagePreprocess()
        {
            // Deleted packages are left untouched; otherwise state, status and message reset and
            // are written without Force.
            if (!Deleted)
            {
                _state = InterfacePackageState.PreProcess;
                _status = PackageStatus.Unknown;
                _statusMessage = "";
                updatePackageState(true, false);
            }
        }

        /// <summary>
        /// Package has just been created by the snapshot poll event receiver
        /// </summary>
        internal void MarkPackageNew(bool Force)
        {
            // Does not check Deleted, and Force is passed through to the database update.
            _state = InterfacePackageState.New;
            _status = PackageStatus.Unknown;
            _statusMessage = "";
            updatePackageState(true, Force);
        }

        /// <summary>
        /// Package has been accepted by HTTP service
        /// </summary>
        internal void MarkPackageAccepted()
        {
            _state = InterfacePackageState.Accepted;
            _status = PackageStatus.Unknown;
            _statusMessage = "";
            updatePackageState(true, false);
        }

        /// <summary>
        /// Package has been loaded with detailed information from the server
        /// </summary>
        internal void MarkPackageBuilt()
        {
            // Outbound becomes Built with status Completed. Inbound becomes Received with status
            // Unknown and its packaged events are marked transferred. The state write is forced in
            // both cases.
            if (Direction == ReplicationDirection.Outbound)
            {
                //  The events are now part of the main blob that will gets passed around.
                _state = InterfacePackageState.Built;
            }
            else
            {

                _state = InterfacePackageState.Received;
                foreach (ReplicationPackageEvent Event in Events)
                {
                    if (Event.IsPackaged)
                        Event.MarkTransferred();
                }
            }

            if (Direction == ReplicationDirection.Outbound)
            {
                _status = PackageStatus.Completed;
            }
            else
            {
                _status = PackageStatus.Unknown;
            }
            
            updatePackageState(true, true);
        }


        /// <summary>
        /// Mark all events as transferred
        /// </summary>
        internal void MarkEventsTransferred()
        {
            // Marks every event, not just packaged ones, and saves the collection.
            foreach (ReplicationPackageEvent Event in Events)
            {
                Event.MarkTransferred();
            }
            Events.update(true, false,false);
        }


        /// <summary>
        /// Shorthand with MarkExceptionAsWarning false.
        /// </summary>
        internal void updatePackageState(bool RaiseExceptions, bool Force)
        {
            updatePackageState(RaiseExceptions, false, Force);
        }

        /// <summary>
        /// Save the state of the package to the database
        /// </summary>
        /// <param name="RaiseExceptions"></param>
        internal void updatePackageState(bool RaiseExceptions, bool MarkExceptionAsWarning, bool Force)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::updatePackageState", "Start");
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage", "updatePackageState state=" + State);
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage", "updatePackageState status=" + LocalStatus);

            // Writes state, status, data state, family ids, bit bucket flag, message and deleted
            // flag in one DAL call. A missing database or a false result throws
            // ReplicatorException, at Warning level when MarkExceptionAsWarning is set.
            bool UpdateStatus = false;
            // _stateDate goes out with the update and the date the database returns replaces it on
            // success, so the next update sends the latest server value.
            DateTime serverDate = _stateDate;
            if (ReplicatorDatabase == null)
                throw new ReplicatorException(ResourceText.GetString("UNABLE_SAVE_PACKAGE_STATE"), GetExceptionLevel(MarkExceptionAsWarning));

            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                UpdateStatus = rDAL.UpdatePackageStatus(PackageID, PublishServer.ID, LocalFamilyId, FamilyId, State, State.ToString(), LocalStatus, DataState, Force, BitBucketDataNeeded, _stateDate, StatusMessage, Deleted, out serverDate);
            }

            if (UpdateStatus)
            {
                _stateDate = serverDate;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationPackage::updatePackageState", "Update successful.");
            }
            else
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationPackage::updatePackageState", "Update unsuccessful.");
                throw new ReplicatorException(ResourceText.GetString("UNABLE_SAVE_PACKAGE_STATE"), GetExceptionLevel(MarkExceptionAsWarning));
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::updatePackageState", "End");
        }

        private ReplicatorException.Level GetExceptionLevel(bool MarkExceptionAsWarning)
        {
            ReplicatorException.Level level = ReplicatorException.Level.Error;
            if (MarkExceptionAsWarning)
                level = ReplicatorException.Level.Warning;
            return level;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="NewState"></param>
        /// <param name="NewStatus"></param>
        internal void ChangePackageState(InterfacePackageState NewState, PackageStatus NewStatus)
        {
            ChangePackageState(NewState, NewStatus, string.Empty);
        }


        internal void ChangePackageState(InterfacePackageState NewState, PackageStatus NewStatus, string NewStatusMessage)
        {

            // Writes only when state, status or a non-empty new message differs. An empty
            // NewStatusMessage keeps the current message instead of clearing it. Example: Restart
            // passes the current state and Unknown, so a package already at Unknown causes no
            // write.
            bool fireUpdate = false;
            if (_state != NewState)
            {
                fireUpdate = true;
                _state = NewState;
            }
            if (_status != NewStatus)
            {
                fireUpdate = true;
                _status = NewStatus;
            }

            if (!string.IsNullOrEmpty(NewStatusMessage))
            {
                if (!_statusMessage.Equals(NewStatusMessage))
                {
                    fireUpdate = true;
                    _statusMessage = NewStatusMessage;
                }
            }

            if (fireUpdate)
            {
                updatePackageState(true, false);
            }
        }

        public void ChangePackageDataState(PackageDataState NewDataState)
        {
            // Replaces the whole data state instead of adding flags, and writes it even if
            // unchanged.
            _dataState = NewDataState;
            updatePackageState(true, false);
        }


        /// <summary>
        /// 
        /// </summary>
        /// <param name="StatusMessage"></param>
        internal void MarkReplicationNotNeeded(string StatusMessage, bool DeletePackageInternal)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkReplicationNotNeeded", "Start", PackageID);
            // The owning queue item id is cleared in memory first. A package already not needed
            // with Completed or Error status is left as it is; otherwise it becomes not needed and
            // Completed and is either deleted through deleteInternal or saved with a forced write.
            _processingQueueItemId = Guid.Empty;
            if (_state != InterfacePackageState.ReplicationNotNeeded || (_status != PackageStatus.Completed && _status != PackageStatus.Error))
            {
                _state = InterfacePackageState.ReplicationNotNeeded;
                _status = PackageStatus.Completed;
                if (DeletePackageInternal)
                {
                    deleteInternal();
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicationPackage::MarkReplicationNotNeeded", "Package Deleted");
                }
                else
                {
                    // An event that failed on the outbound side turns the status into Error so the
                    // failure stays visible on a not-needed package.
                    foreach(ReplicationPackageEvent cEvent in Events)
                    { 
                        if(cEvent.Status == EventStatus.ErrorOnOutbound)
                        {
							_status = PackageStatus.Error;
                            break;
                        }
                    }

                    _statusMessage = StatusMessage;
                    // A nameless package takes the map's name, and a non-direct group mode marks
                    // it adaptive; a missing map is ignored.
                    if (string.IsNullOrEmpty(_name))
                    {
                        try
                        {
                            if (ReplicationMap != null)
                            {
                                _name = ReplicationMap.Name;

                                if (ReplicationGroupMode != ReplicationGroup.ReplicationMode.Direct)
                                    _adaptive = true;
                            }
                        }
                        catch (KeyNotFoundException)
                        {
                        }
                    }
                    updatePackageState(true, false, true);
                }
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkReplicationNotNeeded", "End", PackageID);
        }

        /// <summary>
        /// A not-needed package moves back to New with Unknown status; other states are saved
        /// unchanged.
        /// </summary>
        internal void MarkReplicationNeeded()
        {
            _processingQueueItemId = Guid.Empty;
            if (_state == InterfacePackageState.ReplicationNotNeeded)
            {
                _state = InterfacePackageState.New;
                _status = PackageStatus.Unknown;
            }
            updatePackageState(true, false);
        }

		/// <summary>
		/// Mark the package as applying - Not called for PTP
		/// </summary>
		internal void MarkPackageApplying()
		{
			// AcceptConflict calls this once the last conflict is accepted.
			_state = InterfacePackageState.Applying;
			_status = PackageStatus.Unknown;
			_statusMessage = "";
			updatePackageState(false, false);
		}
    
        /// <summary>
        /// Mark the package as complete and the files waiting for delivery by the client.
        /// </summary>
        public void MarkPackageApplied()
        {
            // Events are saved before the package state, then the state is written with Force.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageApplied", "Start");
            _state = InterfacePackageState.Applied;
            _status = PackageStatus.Completed;
            _statusMessage = string.Empty;
            updateEvents();
            
			updatePackageState(true, true, true);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageApplied", "End");
        }



        /// <summary>
        /// Package was not applicable for receiving end
        /// </summary>
        public void MarkPackageCompleteNotApplicable()
        {
            // Records Applied and Completed and, when a current connection is available, a history
            // entry with the TARGET_ID_MISMATCH_PACKAGE_NOT_FOR_DESTINATION text; without a
            // connection no history is logged.
            _state = InterfacePackageState.Applied;
            _status = PackageStatus.Completed;
            _statusMessage = string.Empty;
            updatePackageState(true, true, true);
            Server connectionServer = null;
            try
            {
                connectionServer = CurrentPackageConnection.Server;
            }
            catch
            {
            }
            if (connectionServer != null)
            {
                logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Completed, ResourceText.GetString("TARGET_ID_MISMATCH_PACKAGE_NOT_FOR_DESTINATION"), connectionServer);
            }

        }

        /// <summary>
        /// Mark the package complete if its status is still unknown
        /// </summary>
        public void MarkPackageComplete()
        {
            // Only Unknown is promoted, so Error, Warning, Conflict or Cancelled statuses are
            // kept.
            if (_status == PackageStatus.Unknown)
            {
                _status = PackageStatus.Completed;
                updatePackageState(true, true, true);
            }
        }

        private void updateEvents()
        {
            // Events are saved only when a database is set.
            if (ReplicatorDatabase != null)
                Events.update(true, false, false);
        }

        /// <summary>
        /// Marks deleted and Completed, saves, then cancels queue items that are Active or Waiting.
        /// Cancellation errors are ignored so one failing queue item does not stop the others.
        /// </summary>
        public void MarkForDeletion()
        {
            if (!Deleted)
            {
                _status = PackageStatus.Completed;
                Deleted = true;
                _statusMessage = string.Empty;
                updatePackageState(true, true, true);
                foreach (PackageConnection Connection in PackageConnections)
                {
                    if (Connection.QueueItem != null)
                    {
                        if (Connection.QueueItem.Status == ReplicationQueueItemStatus.Active ||
                            Connection.QueueItem.Status == ReplicationQueueItemStatus.Waiting)
                        {
                            try
                            {
                                Connection.QueueItem.MarkCancelled();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
        }

        public void MarkCancelled()
        {
            // Cancels every connection's queue item regardless of its status, ignoring failures;
            // already cancelled or deleted packages are skipped.
            if (_status != PackageStatus.Cancelled && !Deleted)
            {
                _status = PackageStatus.Cancelled;
                _statusMessage = string.Empty;
                updatePackageState(true, true, true);
                foreach (PackageConnection Connection in PackageConnections)
                {
                    if (Connection.QueueItem != null)
                    {
                        try
                        {
                            Connection.QueueItem.MarkCancelled();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }



        /// <summary>
        /// Mark the package as error
        /// </summary>
        /// <param name="ErrorMessage"></param>
        internal void MarkPackageAppliedWithErrors(string ErrorMessage)
        {
            // Events are saved first, then the package is written with Force.
            _state = InterfacePackageState.Applied;
            _status = PackageStatus.Error;
            _statusMessage = ErrorMessage;
            updateEvents();
            updatePackageState(true, true);
        }

        /// <summary>
        /// Mark the package as warning
        /// </summary>
        /// <param name="WarningMessage"></param>
        internal void MarkPackageAppliedWithWarnings(string WarningMessage)
        {
            _state = InterfacePackageState.Applied;
            _status = PackageStatus.Warning;
            _statusMessage = WarningMessage;
            updateEvents();
            updatePackageState(true, true);
        }

        /// <summary>
        /// Mark the package as conflict
        /// </summary>
        /// <param name="Message"></param>
        internal void MarkPackageAppliedWithConflicts(string Message)
        {
            _state = InterfacePackageState.Applied;
            _status = PackageStatus.Conflict;
            _statusMessage = Message;
            updateEvents();
            updatePackageState(true, true);
        }


        /// <summary>
        /// Mark the package as missing because the seed file was not found
        /// </summary>
        internal void MarkPackageMissing()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageMissing", "Start");
            _state = InterfacePackageState.Missing;
            _status = PackageStatus.Error;
            _statusMessage = string.Empty;
            updatePackageState(true, false);
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageMissing", "End");
        }

        /// <summary>
        /// Mark the package as error for the specified state
        /// </summary>
        /// <param name="ErrorMessage"></param>
        internal void MarkPackageError(string ErrorMessage, bool Retry)
        {
            if (GeneralSettings.TraceError)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageError", "Start");
            // With Retry the package state is left alone and only the history entry below is
            // written.
            if (Retry)
            {
                if (GeneralSettings.TraceError)
                    GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageError", "Retrying");
            }
            else
            {
                // Otherwise the first error wins: an existing Error status is not rewritten.
                // PreProcess is stored as Unknown and Applying as Applied. Events other than
                // Skipped or Rejected are marked with the error, and failures while doing so are
                // only traced.
                InterfacePackageState state = _state;

                if (_state == InterfacePackageState.PreProcess)
                {
                    //  When the replication map is missing the package will be in a PreProcess state.
                    state = InterfacePackageState.Unknown;
                }
                else if (_state == InterfacePackageState.Applying)
                {
                    state = InterfacePackageState.Applied;
                }
                if (_status != PackageStatus.Error)
                {
                    _state = state;
                    _status = PackageStatus.Error;
                    _statusMessage = ErrorMessage;
                    updatePackageState(true, true);
                    try
                    {
                        foreach (ReplicationPackageEvent Event in Events)
                        {
                            if (Event.Status != EventStatus.Skipped && Event.Status != EventStatus.Rejected)
                            {
                                Event.MarkError(ErrorMessage, true, Direction);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (GeneralSettings.TraceError)
                            ReplicatorException.LogException(ex, "ReplicationPackage");
                    }
                    updateEvents();
                    if (GeneralSettings.TraceError)
                        ReplicatorException.LogException("ReplicationPackage", ErrorMessage, PackageID.ToString(), Environment.StackTrace, ReplicatorException.Level.Error, true);
                }
            }

            // History is logged in both paths, with the current connection's server when one is
            // set, else as server id -1.
            Server PackageServer = null;
            try
            {
                PackageServer = CurrentPackageConnection.Server;
            }
            catch
            {
            }
            logHistoryEvent(PackageHistoryEvent.EventType.Error, PackageStatus.Error, ErrorMessage, PackageServer);
            if (GeneralSettings.TraceError)
                GeneralSettings.TraceExecution("ReplicationPackage::MarkPackageError", "End");
        }

        /// <summary>
        /// Logs a skipped event in the package history.  This logic was added to support a solution with NOC.
        /// </summary>
        /// <param name="ErrorMessage"></param>
        internal void MarkPackageSkipped(string ErrorMessage)
        {
            // An existing Error status is kept; otherwise status becomes Completed while the state
            // is unchanged. History records an Error event with Warning status.
            if (_status != PackageStatus.Error)
            {
                _status = PackageStatus.Completed;
            }
            _statusMessage = ErrorMessage;
            updatePackageState(true, true);
            Server PackageServer = null;
            try
            {
                PackageServer = CurrentPackageConnection.Server;
            }
            catch
            {
            }
            logHistoryEvent(PackageHistoryEvent.EventType.Error, PackageStatus.Warning, ErrorMessage, PackageServer);
        }

        internal void MarkExtractData()
        {
            _state = InterfacePackageState.Extract;
            _status = PackageStatus.Unknown;
            _statusMessage = string.Empty;
            updatePackageState(true, false);
        }
        #endregion states
        #endregion methods

        #region get/set parent/child

        internal override void rebuildParentChain(BaseCollection ParentCollection)
        {
            // The publish server is taken from a ReplicationQueue parent; other collection types
            // are ignored. Events are re-parented afterward.
            base.rebuildParentChain(ParentCollection);
            try
            {
                PublishServer = ((ReplicationQueue)ParentCollection).PublishServer;
            }
            catch
            {
            }
            Events.rebuildParentChain(this);
        }
        #endregion get/set parent/child

        #region inbound

        /// <summary>
        /// Accept the package event determined to be a conflict
        /// </summary>
        /// <param name="EventID"></param>
        /// <param name="User"></param>
        public void AcceptConflict(ReplicationQueueItem QueueItem, Guid EventID, string User)
        {
            // Resolves the destination, which can update RepositoryId, marks the event accepted
            // and decrements _conflictCount; reaching 0 moves the package to Applying. Site and
            // Web are passed to ProcessConflictResolution as null.
            Site Site = null;
            Web Web = null;
            resolveDestination(QueueItem.PublishServer.Connection, QueueItem);

            ReplicationPackageEvent Event = Events.GetEventByID(EventID);
            Event.SetSiteContext(QueueItem.PublishServer.Connection, null);
            Event.MarkConflictAccepted(User);
            Event.Update();
            _conflictCount = _conflictCount - 1;

            if (_conflictCount == 0)
            {
                MarkPackageApplying();
            }
            Update();

            QueueItem.Server.ProcessConflictResolution(Event, Site, Web);
        }

        /// <summary>
        /// Reject the package event determined to be a conflict
        /// </summary>
        /// <param name="EventID"></param>
        /// <param name="User"></param>
        public void RejectConflict(ReplicationQueueItem QueueItem, Guid EventID, string User)
        {
            // Same steps as AcceptConflict, but reaching 0 conflicts marks the package applied
            // with the ONE_OR_MORE_EVENTS_HAVE_WARNING message.
            Site Site = null;
            Web Web = null;
            IEntity container = resolveDestination(QueueItem.PublishServer.Connection, QueueItem); 

            ReplicationPackageEvent Event = Events.GetEventByID(EventID);
            Event.SetSiteContext(QueueItem.PublishServer.Connection, null);
            Event.MarkConflictRejected(User);
            Event.Update();
            _conflictCount = _conflictCount - 1;

            if (_conflictCount == 0)
            {
                MarkPackageAppliedWithWarnings(ResourceText.GetString("ONE_OR_MORE_EVENTS_HAVE_WARNING"));
            }
            Update();

            QueueItem.Server.ProcessConflictResolution(Event, Site, Web);
        }


        /// <summary>
        /// Find the destination location to replicate events
        /// </summary>
        /// <param name="Connection"></param>
        /// <param name="QueueItem"></param>
        /// <returns></returns>
        internal IEntity resolveDestination(IConnection Connection, ReplicationQueueItem QueueItem)
        {
            // Finds the container inbound events are applied to. The URL is Destination, or a
            // redirected connection's URL and repository id, rebased onto the connection's root
            // container URL. Web application and system maps use the publish server's entity;
            // other map types look up by repository id, then by URL with the expected container
            // type, and drop best-guess matches.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Inbound Work Item", "Start resolveDestination");
            bool flag = false;
            IEntity dstEntity = null;
            if (!_destinationResolved)
            {
                string destination = string.Empty;
                string repositoryId = null;
                destination = Destination;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Inbound Work Item", "resolveDestination Package.Destination=" + Destination);
                if (CurrentPackageConnection.Redirected)
                {
                    destination = CurrentPackageConnection.RedirectedUrl;
                    repositoryId = CurrentPackageConnection.RedirectedRepositoryId;

                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("Inbound Work Item", "resolveDestination PackageConnection.RedirectURL=" + destination);
                }

                string connectionString = string.Empty;
                // The connection server's own connection string is preferred; otherwise the queue
                // item's last transfer server supplies it.
                if(!String.IsNullOrEmpty(CurrentPackageConnection.Server.ConnectionString))
                    connectionString = CurrentPackageConnection.Server.ConnectionString;
                else if(QueueItem.LastTransferServer != null)
                    connectionString = QueueItem.LastTransferServer.ConnectionString;
                PublishServer.Connection.InitializeFromConnectionString(connectionString);
                string rootContainerUrl = PublishServer.Connection.RootContainerUrl;
                // Example: root "/sites/root/" and relative "/team/docs" give
                // "/sites/root/team/docs"; an empty root or "/" keeps the earlier destination.
                if (!string.IsNullOrEmpty(rootContainerUrl) && !rootContainerUrl.Equals("/"))
                {
                	destination = rootContainerUrl.TrimEnd(new[] { '/' }) + '/' +
						DestinationRootRelativeUrl.TrimStart(new[] { '/' });
                }

                LocalDataStoreSlot TaskMarker = Thread.GetNamedDataSlot("ContextId");
                //If the datastore slot wasn't null, lets update its value with the current packageid
                if (TaskMarker != null)
                {
                    Thread.SetData(TaskMarker, PackageID);
                }

                if (mapType != ReplicationMap.ReplicationMapType.WebApplication && _mapType != ReplicationMap.ReplicationMapType.System)
                {
                    Exception exception = null;
                    Brabefen.Entities.LogicalContainerType logicalContainerType =
                          Brabefen.Entities.LogicalContainerType.Unknown;
                    try
                    {
                        //Get by repository id
                        if (!string.IsNullOrEmpty(repositoryId))
                            dstEntity = PublishServer.Connection.FetchEntityByRepositoryId(repositoryId, false);

                        // The map type decides which container type is expected; types not listed
                        // default to SiteCollection.
                        switch (mapType)
                        {
                            case ReplicationMap.ReplicationMapType.Folder:
                                logicalContainerType = Brabefen.Entities.LogicalContainerType.Folder;
                                break;
                            case ReplicationMap.ReplicationMapType.List:
                                logicalContainerType = Brabefen.Entities.LogicalContainerType.List;
                                break;
                            case ReplicationMap.ReplicationMapType.WebSite:
                                logicalContainerType = Brabefen.Entities.LogicalContainerType.WebSite;
                                break;
                            default:
                                logicalContainerType = Brabefen.Entities.LogicalContainerType.SiteCollection;
                                break;

                        }

                        // A repository-id hit of the wrong container type is replaced by a URL
                        // lookup.
                        if (dstEntity == null || dstEntity.LogicalContainerType != logicalContainerType)
                            dstEntity = PublishServer.Connection.FetchEntityByURL(null, destination, logicalContainerType, false);

                        // Make sure that we were not given a best guess; if 
                        // we were, we return null instead.
                        if (dstEntity != null && !String.IsNullOrEmpty(dstEntity.Url) && !dstEntity.Url.TrimEnd(new[] { '/' }).Equals(destination.TrimEnd(new[] { '/' }), StringComparison.InvariantCultureIgnoreCase) && destination.ToLower().StartsWith("http") &&
                            !destination.TrimEnd(new[] { '/' }).ToLower().EndsWith(dstEntity.Url.TrimEnd(new[] {'/'}).ToLower()))
                        {
                        	// Best-guess check: for an absolute destination (starting with http)
                        	// ending in "/sites/a/b", an entity URL "/sites/a" differs and is not
                        	// a suffix, so it is dropped; an entity URL "/sites/a/b" is kept.
                        	dstEntity = null;
                        }

						if (dstEntity == null)
						{
							exception =
								new ReplicatorException(ResourceText.GetString("CANT_FIND_DESTINATION_CONTAINER",
									destination) + " RepositoryId=" + (repositoryId != null? repositoryId.ToString() : string.Empty));
						}
                    }
					catch (ReplicatorException err)
					{
						exception = err;
						// InvalidKey errors are rethrown at once; other ReplicatorExceptions are
						// kept and may be replaced by a parent-container fallback below.
						if (err.Number == ReplicatorException.ErrorNumber.InvalidKey)
						{
							throw (exception);
						}
					}


                    // If we were unable to find the destination container, try to resolve
                    // the parent of a container that is created by the first event.
                    if (dstEntity == null)
                    {
                        // Fallback when the container is missing and the first event has type 800,
                        // 803, 700, 100 or 5: a parent container is looked up, once until
                        // packageNeedsToBeReResolved is cleared.
                        if (packageNeedsToBeReResolved == false && Events.Count > 0 &&
                            ((Events[0].EventType == 800 ||
                              Events[0].EventType == 803 ||
                              Events[0].EventType == 700) ||
                             (Events[0].EventType == 100 ||
                              Events[0].EventType == 5)))
                        {
                            destination = destination.TrimEnd(new[] {'/'});

                            // we have a new Web, we should maybe grab the parent
                            if (Events[0].EventType == 700 &&
                                logicalContainerType == Brabefen.Entities.LogicalContainerType.WebSite)
                            {
                                // Example for event 700 with a WebSite map: "/sites/a/newweb"
                                // splits into "", "sites", "a", "newweb", so "/sites/a" is fetched
                                // and "newweb" becomes ParentRelativeUrl of both the old and new
                                // web entities.
                                string[] destParts = destination.Split('/');
                                string newDest = String.Join("/", destParts, 0, destParts.Length - 1);
                                if (String.IsNullOrEmpty(newDest)) newDest = "/";
                                try
                                {
                                    dstEntity = PublishServer.Connection.FetchEntityByURL(null, newDest,
                                                                                          Brabefen.Entities.
                                                                                              LogicalContainerType.
                                                                                              WebSite, true);
                                    IWebEntity oldWeb = (IWebEntity) ((ControllerEvent) Events[0]).OldEntity;
                                    IWebEntity newWeb = (IWebEntity) ((ControllerEvent) Events[0]).NewEntity;
                                    oldWeb.ParentRelativeUrl = destParts[destParts.Length - 1];
                                    newWeb.ParentRelativeUrl = destParts[destParts.Length - 1];
                                }
                                catch (ReplicatorException)
                                {
                                }
                            }
                                // we have a new web list, go for the web
                            else if (Events[0].EventType == 100 &&
                                     logicalContainerType == Brabefen.Entities.LogicalContainerType.List)
                            {
                                string[] destParts = destination.Split('/');
                                // Example for event 100 with a List map: "/sites/a/Lists/Tasks"
                                // contains "/Lists/" so two segments are dropped, giving
                                // "/sites/a"; "/sites/a/Docs" drops one segment and also gives
                                // "/sites/a".
                                int location = destination.Contains("/Lists/") ? destParts.Length - 2 : destParts.Length - 1;
                                string newDest = String.Join("/", destParts, 0, location);
                                if (String.IsNullOrEmpty(newDest)) newDest = "/";
                                try
                                {
                                    dstEntity = PublishServer.Connection.FetchEntityByURL(null, newDest,
                                                                                          Brabefen.Entities.
                                                                                              LogicalContainerType.
                                                                                              WebSite, true);
                                }
                                catch (ReplicatorException)
                                {
                                }
                            }
                                // we have a new folder - go for the list - don't sweat failure.
                            else if (Events[0].EventType == 5 &&
                                     logicalContainerType == Brabefen.Entities.LogicalContainerType.Folder)
                            {
                                try
                                {
                                    // For event 5 with a Folder map, the list at the destination
                                    // is fetched and its parent entity used; a missing list is
                                    // ignored.
                                    IEntity list = PublishServer.Connection.FetchEntityByURL(null, destination,
                                                                                             Brabefen.Entities.
                                                                                                 LogicalContainerType.
                                                                                                 List, true);
                                    if (list != null)
                                        dstEntity = list.ParentEntity;
                                }
                                catch (KeyNotFoundException)
                                {
                                }
                            }
                            else if (Events[0].EventType == 800 &&
                                     logicalContainerType == Brabefen.Entities.LogicalContainerType.SiteCollection)
                            {
                                // Event 800 with a SiteCollection map uses the publish server's
                                // entity.
                                dstEntity = PublishServer.Entity;
                            }

                            // in all cases, without a destination the package cannot be applied.
                            if (dstEntity == null)
                                throw exception;

                            // A fallback returns early without setting _destinationResolved or
                            // RepositoryId; the flag makes Apply resolve again after the current
                            // event.
                            packageNeedsToBeReResolved = true;
                            return dstEntity;
                        }
                        else
                            throw exception;
                    }
                }
                else
                {
                    dstEntity = PublishServer.Entity;
                }

                // Update our connections entities
                if (dstEntity != null)
                { RepositoryId = dstEntity.RepositoryId; }

                //  Reset the default map if necessary
                if (flag)
                    forceReplicationMapRefresh();

                // The resolved entity's repository id has just replaced RepositoryId, which also
                // re-parses SiteID and WebID when it differs; a redirected connection stores it
                // and is saved.
                if (CurrentPackageConnection.Redirected && RepositoryId != CurrentPackageConnection.RedirectedRepositoryId)
                {
                    CurrentPackageConnection.RedirectedRepositoryId = RepositoryId;
					CurrentPackageConnection.Update();
                }

                // Later calls skip the search and return null.
                _destinationResolved = true;
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Inbound Work Item", "End resolveDestination");

            return dstEntity;
        }



        internal void preProcessPackage(ReplicationQueueItem QueueItem, PublishServer PublishServer, IEntity ParentContainer, string BitBucketPath)
        {

            // The seed bit bucket stands in as BitBucket while it is pointed at <PackageID> files
            // in BitBucketPath (created if missing) and events preprocess; the dynamic bit bucket
            // is restored in finally even if preprocessing throws.
            swapBitBucket();
            try
            {
                SeedBitBucket.setFileLocation(PackageID.ToString(), BitBucketPath, FileAccess.ReadWrite, true, false);
                Events.preProcessEvents(PublishServer, QueueItem, ParentContainer);
            }
            finally
            {
                RestoreBitbucket();
            }
        }

        internal bool packageNeedsToBeReResolved
        {
            get { return _packageNeedsToBeReResolved; }
            set { _packageNeedsToBeReResolved = value; }
        }

        /// <summary>
        /// Apply each event in the replication package and update the state.
        /// </summary>
        /// <param name="PublishServer"></param>
        /// <param name="QueueItem"></param>
        /// <param name="DestinationContainer"></param>
		public virtual void Apply(PublishServer PublishServer, ReplicationQueueItem QueueItem, IEntity DestinationContainer)
		{
			// Applies events in order, each in a retry loop of up to MaxEventRetryCount passes;
			// error, warning and conflict collect outcomes across events. At the end an error or
			// warning throws ReplicatorException, conflicts mark the package applied with
			// conflicts and throw a warning, and a clean run marks it applied. With a
			// MaxEventRetryCount of 0 no event is attempted.
			bool warning = false;
            bool error = false;
            bool conflict = false;
            int maxRetryCount = Replicator.Settings.ReplicationEvents.MaxEventRetryCount;
            this.PublishServer = PublishServer;
			for (int i = 0; i < Events.Count; i++)
            {
               
                ControllerEvent Event = null;
                try
                {
                    // A non-controller event is marked error and skipped without setting the error
                    // flag.
                    Event = (ControllerEvent)Events[i];
                }
                catch (InvalidCastException)
                {
                    Events[i].MarkError(ResourceText.GetString("UNABLE_TO_DETERMINE_EVENT_TYPE"), true, ReplicationDirection.Inbound);
                    continue;
                }
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Event", "Start", Event.SequenceNumber.ToString(), Event.EventType);
                // The thread's ContextId slot holds the event id while the event is applied.
                LocalDataStoreSlot TaskMarker = Thread.GetNamedDataSlot("ContextId");
                //If the datastore slot wasn't null, lets update its value with the current event id
                if (TaskMarker != null)
                {
                    Thread.SetData(TaskMarker, Event.EventID);
                }

                IReplicatorEventController controller = null;
                for (int retryCount = 0; retryCount < maxRetryCount; retryCount++)
                {
                    try
                    {
                        ReplicatorEvent Type;
                        Type = Event.Type;
                        controller = Event.Controller;
                        controller.CurrentQueueItem = QueueItem;

                        bool Processing = false;
                        // Statuses from earlier runs: ErrorOnOutbound counts as an error and is
                        // not applied; Error and Warning count and stop unless the queue item
                        // ignores error events, in which case they are reset to Packaged and
                        // applied again; Skipped, Applied, Rejected and Conflict are treated as
                        // already handled.
                        switch (Event.Status)
                        {
                            case EventStatus.ErrorOnOutbound:   //  Not processed by the sending agent, do not handle event
                                error = true;
                                // continue advances the retry loop, not the event loop, so the
                                // status is checked again on each remaining pass and the event is
                                // not applied.
                                continue;
                            case EventStatus.Error:
								if (!QueueItem.IgnoreErrorEvents)
								{
									error = true;
									Processing = true;
								}
                                Event.Status = EventStatus.Packaged;
                                break;
                            case EventStatus.Warning:
								if (!QueueItem.IgnoreErrorEvents)
								{
									warning = true;
									Processing = true;
								}
	                            Event.Status = EventStatus.Packaged;
                                break;

                            case EventStatus.Skipped:
                                Processing = true;
                                break;
                            case EventStatus.Applied:
                                Processing = true;
                                break;
                            case EventStatus.Rejected:
                                Processing = true;
                                break;
                            case EventStatus.Conflict:
                                Processing = true;
                                break;
                        }
                        if (Processing)
                            break; //  already handled, break out of retry loop

                        CultureInfo originalCulture = Thread.CurrentThread.CurrentUICulture;
                        // The destination container's UI locale wins over the package's; when
                        // neither is above 0 the culture is unchanged.
                        int eventLocale = DestinationContainer.UILocale > 0 ? DestinationContainer.UILocale : UILocale;
                        if (eventLocale > 0)
                            Thread.CurrentThread.CurrentUICulture = new CultureInfo(eventLocale, false);

                        try
                        {
                            // Steps run in this order: entities are prepared and the licence
                            // checked, context is set, the event is preprocessed with that
                            // context, and parent, target, owner and conflict are found before the
                            // status is examined.
                            controller.PrepareEntities();
                            Event.CheckLicense();
                            EventStatus prevEventStatus = Event.Status;

                            controller.SetParentContext(PublishServer.Connection, DestinationContainer);
                            controller.SetUserContext();

                            //  Pre-process event to capture on outbound context if and data that needs to be evaluated
                            Event.PreProcessEvent(PublishServer, QueueItem, true, true);

                            controller.FindParent();
                            controller.FindTargetEntity(false);
                            controller.SetItemOwner();
                            controller.ProcessConflict(QueueItem);

                            // Conflict increases _conflictCount for AcceptConflict and
                            // RejectConflict to count down; Rejected counts as a warning; other
                            // statuses go through PreApplyCheck.
                            switch (Event.Status)
                            {
                                case EventStatus.Conflict:
                                    //  Processing of this event will resolve the conflict
                                    _conflictCount++;
                                    conflict = true;
                                    break;
                                case EventStatus.Rejected:
                                    //  The event was not eligible for replication
                                    warning = true;
                                    break;
                                default:
                                {
                                    bool eventProcessOutcome = true;
                                    string eventMessage = string.Empty;
                                    eventProcessOutcome = controller.PreApplyCheck(QueueItem, out eventMessage);

                                    if (eventProcessOutcome == true)
                                    {
                                        try
                                        {
                                            // The controller is locked during Apply when a queue
                                            // item is given, and Unlock runs in finally either
                                            // way.
                                            if (QueueItem != null)
                                                controller.Lock(false);

                                            Type.TestIfEventIsApplicable(Event.SourceSharePointVersion);
                                            if (GeneralSettings.TraceInfo)
                                                GeneralSettings.TraceExecution("Apply Event", "Start - ApplyEvent", Event.EventDescription,
                                                                               Event.EventID);
                                            controller.Apply(QueueItem);
                                            if (GeneralSettings.TraceInfo)
                                                GeneralSettings.TraceExecution("Apply Event", "End - ApplyEvent", Event.EventDescription,
                                                                               Event.EventID);
                                            // An event that was set aside as
                                            // UnappliedIgnoreConflict no longer counts as a
                                            // conflict once applied.
                                            if (prevEventStatus == EventStatus.UnappliedIgnoreConflict)
                                                _conflictCount--;
                                            // Statuses still in a pre-apply state after Apply
                                            // become Applied; a Warning set by the controller is
                                            // counted.
                                            if (Event.Status == EventStatus.Transferred || Event.Status == EventStatus.Packaged || Event.Status == EventStatus.Unapplied)
                                            {
	                                            Event.MarkApplied();
                                            }
                                            else if (Event.Status == EventStatus.Warning)
                                                warning = true;
                                        }
                                        finally
                                        {
                                            controller.Unlock();
                                        }
                                    }
                                    else
                                    {
                                        // A failed pre-apply check marks the event with a warning
                                        // but does not set the warning flag.
                                        Event.MarkWarning(eventMessage);
                                    }
                                    break;
                                }
                            }
                        }
                        finally
                        {
                            Thread.CurrentThread.CurrentUICulture = originalCulture;
                        }
                        // Success leaves the retry loop; the handlers below decide whether another
                        // pass runs.
                        break; //break out of retry loop.
                    }
                    catch (ReplicatorException repE)
                    {
                        // The exception's level chooses error or warning; another pass runs only
                        // when the exception allows retry, after the controller prepares for it.
                        if (repE.ExceptionLevel == ReplicatorException.Level.Error)
                            error = true;
                        else
                            warning = true;

                        if (Event != null)
                            Event.MarkError(repE, ReplicationDirection.Inbound);

                        if (repE.RetryAllowed)
                        {
                            controller.PrepareForRetry(QueueItem);
                        }
                        else
                        {
                            break;
                        }
                    }

                    catch (SPException Spe)
                    {
                        // This one SharePoint error code is retried; other SPExceptions mark the
                        // event and stop.
                        if (Spe.ErrorCode != -2130575305)
                        {
                            error = true;
                            if (Event != null)
                                Event.MarkError(Spe, ReplicationDirection.Inbound);
                            break;
                        }
                        controller.PrepareForRetry(QueueItem);                        
                    }
                    catch (Exception Err)
                    {
                        error = true;
                        if (Event != null)
                            Event.MarkError(Err, ReplicationDirection.Inbound);
                        break;
                    }
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("Event", "End", Event.SequenceNumber.ToString(), Event.EventType);

                }

				// The controller from the last pass is disposed once per event if it implements
				// IDisposable.
				if (controller is IDisposable)
				{
					((IDisposable)controller).Dispose();
				}

                // After a parent-container fallback, the destination is resolved again before the
                // next event; nothing happens after the last event.
                if (packageNeedsToBeReResolved && i < Events.Count - 1)
                {
                    DestinationContainer = resolveDestination(PublishServer.Connection, QueueItem);
                    packageNeedsToBeReResolved = false;
                }




            }

            // Error outranks warning, which outranks conflict; the error exception carries
            // _statusMessage.
            if (error || warning)
            {
                if (error)
                    throw (new ReplicatorException(_statusMessage, false, false));
                else
                    throw (new ReplicatorException(ResourceText.GetString("ONE_OR_MORE_EVENTS_HAVE_WARNING"), ReplicatorException.Level.Warning));
            }
            else
            {
                if (conflict || LocalStatus == PackageStatus.Conflict)
                {
                    MarkPackageAppliedWithConflicts(ResourceText.GetString("PACKAGE_CONFLICT_STATUS_MESSAGE"));
                    throw (new ReplicatorException(ResourceText.GetString("PACKAGE_CONFLICT_STATUS_MESSAGE"), ReplicatorException.Level.Warning));
                }
                else
                    MarkPackageApplied();
            }
            
		}

  

       
        #endregion inbound

        #region serialization

        /// <summary>
        /// Copies the mirrored columns into fields. RepositoryId goes through its setter after
        /// SiteID and WebID are set, so a repository id that differs from the current one replaces
        /// the row's site and web ids with the parsed values.
        /// </summary>
        internal override void loadDBState()
        {
            base.loadDBState();

            if (Row != null)
            {
                _virtualServerId = Row.VirtualServerID;
                _originWebApplicationId = Row.OriginalVirtualServerID;
                _direction = (ReplicationDirection)Row.Direction;
                _familyId = Row.FamilyId;
                _name = Row.MapName;
                _groupName = Row.GroupName;
                _localFamilyId = Row.LocalFamilyId;
                _replicationObjectID = Row.ReplicationObjectID;
                _conflictCount = Row.ConflictCount;
                _createdDate = Row.CreatedDate;
                _queueItemCount = Row.QueueItemCount;
                _sourceServerID = Row.SourceServerID;
                _siteId = Row.SiteID;
                _webId = Row.WebID;
                RepositoryId = Row.RepositoryId;
                _targetID = Row.TargetID;
                _packageID = Row.PackageID;
                _state = (InterfacePackageState)Row.State;
                _status = (PackageStatus)Row.Status;
                _stateChangeHistoryEventSequenceNumber = Row.StateChangeSequenceNumber;
                _stateDate = Row.StateDate;
                _classificationInternalId = Row.ClassificationId;
                _adaptive = Row.Adaptive;
                _statusMessage = Row.StatusMessage;
                _specificDestinationIds = Row.SpecificServer;
                _specificServerSet = Row.SpecificServerSet;
                _sequenceKey = Row.SequenceKey;
                _sequenceNumber = Row.SequenceNumber;
                _prevPackageID = Row.PrevPackageID;
                _prevSequenceNumber = Row.PrevSequenceNumber;
                _destination = Row.DestinationUrl;
                _queueSetName = Row.QueueSetName;
                _mapType = (ReplicationMap.ReplicationMapType)Row.MapType;
                _bitBucketDataNeeded = Row.BitBucketData;
                _forceAdded = Row.ForceAdded;
                _needsAttention = Row.NeedsAttention;
                _needsAttentionDate = Row.NeedsAttentionDate;
                _connectionsUpdated = Row.ConnectionsUpdated;
                _connectionsUpdatedDate = Row.ConnectionsUpdatedDate;
                _dataState = (PackageDataState)Row.DataState;
                _explicitlyNeededDataState = (PackageDataState)Row.NeededDataState;
                _connectionEventsLocation = Row.EventsLocation;
                _modified = Row.Modified;
                _eventCount = Row.EventCount;
                _deleted = Row.Deleted;
                _processingStartTime = Row.ProcessingStartTime;
                _processingQueueItemId = Row.ProcessingQueueItemId;

            }
        }

        /// <summary>
        /// Save all member variables to the persisted Row object
        /// </summary>
        internal override void saveDBState()
        {
            base.saveDBState();

            // Objects pending deletion are not written. A new (detached) row gets every listed
            // column; an existing row is assigned only where the value changed, so an unchanged
            // package does not dirty the row through these assignments.
            if (Row != null && !IsDeletePending)
            {
                ReplicationPackagesDS.ReplicationPackagesDataTable dt = (ReplicationPackagesDS.ReplicationPackagesDataTable)(Row.Table);
                bool IsRowNew = Row.RowState == DataRowState.Detached;


                // VirtualServerID comes from the current publish server, so PublishServer must be
                // resolvable.
                if (IsRowNew || Row.VirtualServerID != PublishServer.ID)
                    Row.VirtualServerID = PublishServer.ID;

                if (IsRowNew || Row.PackageID != _packageID)
                    Row.PackageID = _packageID;

                if (IsRowNew || Row.Direction != (Int16)_direction)
                    Row.Direction = (Int16)_direction;

                if (IsRowNew || Row.ReplicationObjectID != _replicationObjectID)
                    Row.ReplicationObjectID = _replicationObjectID;

                if (IsRowNew || Row.SiteID != SiteID)
                    Row.SiteID = SiteID;

                if (IsRowNew || Row.WebID != WebID)
                    Row.WebID = WebID;

                if (IsRowNew || Row.RepositoryId != RepositoryId)
                    Row.RepositoryId = RepositoryId;

                if (IsRowNew || Row.TargetID != _targetID)
                    Row.TargetID = _targetID;

                if (IsRowNew || Row.ConflictCount != _conflictCount)
                    Row.ConflictCount = _conflictCount;

                if (IsRowNew || Row.CreatedDate != _createdDate)
                    Row.CreatedDate = _createdDate;

                if (IsRowNew || Row.QueueItemCount != _queueItemCount)
                    Row.QueueItemCount = _queueItemCount;

                if (IsRowNew || Row.SourceServerID != _sourceServerID)
                    Row.SourceServerID = _sourceServerID;

                if (IsRowNew || Row.OriginalVirtualServerID != _originWebApplicationId)
                    Row.OriginalVirtualServerID = _originWebApplicationId;

                if (IsRowNew || Row.PackageID != _packageID)
                    Row.PackageID = _packageID;

                if (IsRowNew || Row.SpecificServerSet != _specificServerSet)
                    Row.SpecificServerSet = _specificServerSet;

                if (IsRowNew || Row.SpecificServer != _specificDestinationIds)
                    Row.SpecificServer = _specificDestinationIds;

                if (IsRowNew || Row.SequenceKey != _sequenceKey)
                    Row.SequenceKey = _sequenceKey;

                if (IsRowNew || Row.SequenceNumber != _sequenceNumber)
                    Row.SequenceNumber = _sequenceNumber;

                if (IsRowNew || Row.PrevPackageID != _prevPackageID)
                    Row.PrevPackageID = _prevPackageID;

                if (IsRowNew || Row.PrevSequenceNumber != _prevSequenceNumber)
                    Row.PrevSequenceNumber = _prevSequenceNumber;

                if (IsRowNew || Row.StatusMessage != _statusMessage)
                    Row.StatusMessage = _statusMessage;

                if (IsRowNew || Row.DestinationUrl != _destination)
                    Row.DestinationUrl = _destination;

                if (IsRowNew || Row.LocalFamilyId != _localFamilyId)
                    Row.LocalFamilyId = _localFamilyId;

                if (IsRowNew || Row.FamilyId != _familyId)
                    Row.FamilyId = _familyId;

                if (IsRowNew || Row.QueueSetName != _queueSetName)
                    Row.QueueSetName = _queueSetName;

                if (IsRowNew || Row.MapType != (Int16)_mapType)
                    Row.MapType = (Int16)_mapType;

                if (IsRowNew || Row.BitBucketData != _bitBucketDataNeeded)
                    Row.BitBucketData = _bitBucketDataNeeded;

                if (IsRowNew || Row.ForceAdded != _forceAdded)
                    Row.ForceAdded = _forceAdded;

                if (IsRowNew || Row.ClassificationId != _classificationInternalId)
                    Row.ClassificationId = _classificationInternalId;

                if (IsRowNew || Row.Adaptive != Adaptive)
                    Row.Adaptive = Adaptive;

                // Long map names are cut to the column length: with a MaxLength of 255, a
                // 300-character name stores its first 255 characters. For existing rows a null
                // _name leaves the column alone.
                if (IsRowNew || (Row.MapName != _name && _name != null))
                    Row.MapName = _name.Substring(0, Math.Min(_name.Length, dt.MapNameColumn.MaxLength));

                if (IsRowNew || Row.GroupName != _groupName)
                    Row.GroupName = _groupName;

                if (IsRowNew || Row.EventCount != _eventCount)
                    Row.EventCount = _eventCount;

                if (IsRowNew || Row.Deleted != _deleted)
                    Row.Deleted = _deleted;

                // New rows start flagged for attention with the current UTC time.
                if (IsRowNew)
                {
                    Row.NeedsAttention = true;
                    Row.NeedsAttentionDate = DateTime.UtcNow;
                }

                // NeededDataState is read to see whether the column holds a usable value; an
                // InvalidCastException resets it to 0. A known explicit needed state then
                // overwrites it.
                Int16 eventsLocation = Int16.MinValue;
                try
                {
                    eventsLocation = Row.NeededDataState;
                }
                catch (InvalidCastException)
                {
                    Row.NeededDataState = 0;
                }

                if (Row.NeededDataState != (Int16)_explicitlyNeededDataState && _explicitlyNeededDataState != PackageDataState.Unknown)
                    Row.NeededDataState = (Int16)_explicitlyNeededDataState;

                // The owning queue item id in the row is cleared on every save; a read failure
                // also ends in an empty id.
                try
                {
                    if (Row.ProcessingQueueItemId != Guid.Empty)
                        Row.ProcessingQueueItemId = Guid.Empty;
                }
                catch
                {
                    Row.ProcessingQueueItemId = Guid.Empty;
                }

                // ProcessingReplicationEngine gets an empty string when null or unreadable, and
                // ProcessingStartTime the current UTC time when unreadable, so these columns hold
                // values before the row is written.
                try
                {
                    if (Row.ProcessingReplicationEngine == null)
                        Row.ProcessingReplicationEngine = string.Empty;
                }
                catch
                {
                    Row.ProcessingReplicationEngine = string.Empty;
                }

                try
                {
                    DateTime tempDate = Row.ProcessingStartTime;
                }
                catch
                {
                    Row.ProcessingStartTime = DateTime.UtcNow;
                }
            }
        }

        internal override void HandlerRowErrors(bool ThrowExceptionOnError)
        {
            base.HandlerRowErrors(ThrowExceptionOnError);

            // Errors on an added row throw when ThrowExceptionOnError is set; otherwise the row's
            // changes are accepted unless it is detached.
            if ((Row.RowState == DataRowState.Added && Row.HasErrors) && ThrowExceptionOnError)
                throw (new ReplicatorException(ResourceText.GetString("ERROR_ADDING_PACKAGE", Row.PackageID, Row.RowError)));

            if (row.RowState != DataRowState.Detached)
                Row.AcceptChanges();
        }

        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            // Events are saved after the package row unless the package is being deleted.
            if (_replicationPackageEvents != null && !IsDeletePending)
            {
                _replicationPackageEvents.update(true, false, UpdateChildren);
            }
        }

        internal override void mergeWithExisting(BaseCollection ParentCollection, DatabaseBaseObject ObjectToMerge, bool ForceRowCopy)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::mergeWithExisting", "Start");
            // Merges another copy of the same package into this one. These fields are captured
            // before base.mergeWithExisting and written back after it, so the values this instance
            // held win over what the base merge leaves; the other package is then removed from the
            // parent collection and this one added.
            Guid repObjId = ReplicationObjectID;
            Guid famId = FamilyId;
            ReplicationMap.ReplicationMapType repMapType = mapType;
            Guid repoAppId = OriginWebApplicationId;
            string seqKey = SequenceKey;
            long seqNum = SequenceNumber;
            Guid PrevPkgId = PrevPackageID;
            long PreSeqNum = PrevSequenceNumber;
            bool bbDataNeeded = BitBucketDataNeeded;
            string dest = Destination;
            string queueSetName = QueueSetName;
            string name = Name;
            string grpName = GroupName;
            int evntCount = EventCount;
            var classificationId = Classification.InternalId;
            bool isAdaptive = Adaptive;
            Guid targId = TargetID;


            //  Make sure we are normalized correctly, at this point Events have not been retrieved and any 
            //  merging will not be performed correctly
            base.mergeWithExisting(ParentCollection, ObjectToMerge, ForceRowCopy);

            ReplicationPackage pkgToMerge = (ReplicationPackage)ObjectToMerge;
            // The other package's events are loaded before it is removed, so they can be merged
            // into this one.
            pkgToMerge.Events.Refresh();
            ParentCollection.deleteObject(ObjectToMerge);
            ((ReplicationPackageCollection)ParentCollection).addObject(this);

            // Database and publish server come from the other package.
            ReplicatorDatabase = pkgToMerge.ReplicatorDatabase;
            PublishServer = pkgToMerge.PublishServer;
            Events.mergeWithExisting(pkgToMerge.Events);
            Events.rebuildParentChain(this);
            pkgToMerge.Events.ReplicationPackage = this;

            ReplicationObjectID = repObjId;
            FamilyId = famId;
            mapType = repMapType;
            OriginWebApplicationId = repoAppId;
            SequenceKey = seqKey;
            // Sequence numbers merge by maximum, but the previous sequence number is set back to
            // the captured value if the merge raised it. Example: captured 7 and 10 after Math.Max
            // gives 10, then 7 < 10 restores 7 together with the captured previous package id.
            PrevSequenceNumber = Math.Max(PrevSequenceNumber, PreSeqNum);
            SequenceNumber = Math.Max(SequenceNumber, seqNum);
            // Data state and needed data states come from the other package.
            DataState = pkgToMerge.DataState;
            copyNeededDataState(pkgToMerge);
            BitBucketDataNeeded = bbDataNeeded;
            Destination = dest;
            QueueSetName = queueSetName;
            Name = name;
            GroupName = grpName;
            EventCount = evntCount;
            // The classification is looked up again by its captured internal id on the new publish
            // server.
            Classification = PublishServer.Classifications[classificationId];
            // Adaptive stays true if either side was adaptive.
            _adaptive |= isAdaptive;

            TargetID = targId;

            //  Use the lowest previous sequence number
            if (PrevPackageID == Guid.Empty)
            {
                // An empty previous package id takes the captured one.
                PrevPackageID = PrevPkgId;
            }
            if (PreSeqNum < PrevSequenceNumber)
            {
                PrevSequenceNumber = PreSeqNum;
                PrevPackageID = PrevPkgId;
            }


            //  Merge BitBucket
            BitBucket.merge(pkgToMerge.BitBucket);

            //  Merge events per controller
            for (int i = 0; i < Events.Count; i++)
            {
                // Events merge by position: event i merges with the other package's event i, or
                // with null when that list is shorter; this side's event type and sub-type are
                // restored afterward.
                ReplicationPackageEvent Event = Events[i];
                ReplicationPackageEvent MergeEvent = null;
                int eventType = Event.EventType;
                int subEventType = Event.SubEventType;
                try
                {
                    MergeEvent = pkgToMerge.Events[i];
                }
                catch (ArgumentOutOfRangeException)
                {
                }
                Event.mergeWithExisting(Events, MergeEvent, true);
                Event.EventType = eventType;
                Event.SubEventType = subEventType;
                Event.rebuildParentChain(pkgToMerge.Events);
            }

            // Ids with a server part but no group part get group ids appended after a semicolon:
            // "3,7" with groups G1 and G2 becomes "3,7;G1,G2," and then "3,7;G1,G2" once the
            // trailing comma is trimmed.
            if (!_specificDestinationIds.Contains(";") && SpecificReplicationGroups.Count > 0)
            {
                _specificDestinationIds += ";";

                foreach (ReplicationGroup replicationGroup in SpecificReplicationGroups)
                {
                    if (replicationGroup != null)
                    {
                        _specificDestinationIds += replicationGroup.Id + ",";
                    }

                }

                if (SpecificReplicationGroups != null && SpecificReplicationGroups.Count > 0 && _specificDestinationIds.Length <= 1)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("ReplicationPackage::mergeWithExisting", "Mark Replication Not Needed because of specific replication group.");
                    MarkReplicationNotNeeded(string.Empty, false);
                }

                _specificDestinationIds = _specificDestinationIds.TrimEnd(',');
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::mergeWithExisting", "End");
        }

        public void ProcessInboundReplicationRules(ReplicationQueueItem QueueItem)
        {
        }
       

        #endregion serialization
        #region new properties
        
        /// <summary>
        /// Send notifications for packages marked states that require user intervention
        /// </summary>
        public void ResendNotifications()
        {
            // Clears the alerted state with the given state, status and data values, then flags
            // the package for attention again.
            ClearPackageAlertedState(-3, -4, 0);
            MarkPackageAttentionNeeded(true, false);
        }
        #region currentConnection
        [NonSerialized]
        private PackageConnection _currentConnection;

        /// <summary>
        /// 
        /// </summary>
        public PackageConnection CurrentPackageConnection
        {
            // Set by setContext; reading it earlier throws QUEUE_ITEM_NOT_SET, which several
            // callers in this class catch and treat as no connection.
            get
            {
                if (_currentConnection == null)
                {
                    throw new ReplicatorException(ResourceText.GetString("QUEUE_ITEM_NOT_SET"));
                }

                return _currentConnection;
            }
        }
        #endregion currentConnection
        #region replicationGroupMode
        [NonSerialized]
        ReplicationGroup.ReplicationMode _replicationGroupMode = ReplicationGroup.ReplicationMode.Unknown;


        /// <summary>
        /// Cached once known; while Unknown it is recomputed on each read. The adaptive system
        /// family is Adaptive; otherwise the first map family with this local id names a group, and
        /// that group's mode is used when the group exists. A missing family or group leaves
        /// Unknown.
        /// </summary>
        public ReplicationGroup.ReplicationMode ReplicationGroupMode
        {
            get
            {
                if (_replicationGroupMode == ReplicationGroup.ReplicationMode.Unknown )
                {
                    IReplicationMapFamily mapFamily = null;
                    if (LocalFamilyId == PublishServer.ADAPTIVESYSTEMMAPFAMILYID)
                    {
                    	_replicationGroupMode = ReplicationGroup.ReplicationMode.Adaptive;
                    }
                    else
                    {
						try
						{
							IEnumerable<IReplicationMapFamily> mapFamilies =
								PublishServer.GetMapFamilies(_familyId, _localFamilyId)
								.Where(delegate(IReplicationMapFamily mF)
								{ return mF.LocalFamilyId == _localFamilyId; });
							if (mapFamilies.Count() > 0)
							{
								mapFamily = mapFamilies.First();
								//  We have a few packages that have gotten thru that have weird stuff going on,
                                //  to prevent problem, lets just make sure the group exists.
                                if (PublishServer.ReplicationGroups[mapFamily.ReplicationGroupName] != null)
                                {
                                    _replicationGroupMode =
                                        PublishServer.ReplicationGroups[mapFamily.ReplicationGroupName].Mode;
                                }
								
							}
						}
						catch (KeyNotFoundException)
						{
						}
                    }
                }
                return _replicationGroupMode;
            }
        }
        #endregion replicationGroupMode

        #region specificReplicationGroups

        /// <summary>
        /// Replaces the name list that loadReplicationGroups resolves.
        /// </summary>
        internal void setSpecificReplicationGroupNames(string[] GroupNames)
        {
            _specificReplicationGroupNames = new List<string>(GroupNames);
        }

        [NonSerialized]
        private List<IReplicationGroup> _replicationGroups = null;

        /// <summary>
        /// 
        /// </summary>
        public List<IReplicationGroup> SpecificReplicationGroups
        {
            // Built on first read; later reads return the same list.
            get
            {
                if (_replicationGroups == null)
                {
                    loadReplicationGroups();
                }
                return _replicationGroups;
            }
        }

        /// <summary>
        /// Names win over ids: each non-empty known name is resolved and unknown ones skipped.
        /// Without names, ids after the semicolon are parsed as Guids, so "3,7;guidA,guidB" gives
        /// groups guidA and guidB, whose names are added to the name list; unparsable or unknown
        /// ids are skipped.
        /// </summary>
        private void loadReplicationGroups()
        {
            if (!_groupsLoaded)
            {
                _replicationGroups = new List<IReplicationGroup>();
                if (_specificReplicationGroupNames.Count > 0 || !string.IsNullOrEmpty(_specificDestinationIds))
                {
                    if (_specificReplicationGroupNames.Count > 0)
                    {
                        foreach (string grpName in _specificReplicationGroupNames)
                        {
                            if(!string.IsNullOrEmpty(grpName))
                            {
                                try
                                {
                                    _replicationGroups.Add(PublishServer.ReplicationGroups[grpName]);
                                }
                                catch(KeyNotFoundException)
                                {
                                    
                                }
                            }
                        }
                    }
                    else
                    {
                        string[] groupIds = null;
                        try
                        {
                            groupIds = _specificDestinationIds.Split(';')[1].Split(',');
                        }
                        catch
                        {
                        }
                        if (groupIds != null && groupIds.Length > 0)
                        {
                            foreach (string gId in groupIds)
                            {
                                try
                                {
                                    ReplicationGroup g = PublishServer.ReplicationGroups[new Guid(gId)];
                                    _replicationGroups.Add(g);
                                    _specificReplicationGroupNames.Add(g.Name);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                _groupsLoaded = true;
            }
        }
        #endregion specificReplicationGroups
        #region packageConnections
        [NonSerialized]
        PackageConnectionsCollection _packageConnections;
        /// <summary>
        /// 
        /// </summary>
        public PackageConnectionsCollection PackageConnections
        {
            get
            {
                // Loaded from the database on first read and cached; the collection uses
                // _replicatorDatabase, so context must be set first.
                if (_packageConnections == null)
                {
                    _packageConnections = new PackageConnectionsCollection(Replicator, _replicatorDatabase, this);
                    _packageConnections.Refresh();
                }
                return _packageConnections;
            }
        }
        #endregion packageConnections
        #region packageHistory

        /// <summary>
        /// 
        /// </summary>
        [NonSerialized]
        PackageHistoryEvent _stateChangeHistoryEvent;
        /// <summary>
        /// 
        /// </summary>
        public PackageHistoryEvent LastStateChangeHistoryEvent
        {
            get
            {
                // Searches the full history for the stored sequence number; with no match null is
                // returned and the search repeats on the next read.
                if (_stateChangeHistoryEvent == null && _stateChangeHistoryEventSequenceNumber > 0)
                {
                    foreach (PackageHistoryEvent Event in PackageHistory)
                    {
                        if (Event.SequenceNumber == _stateChangeHistoryEventSequenceNumber)
                        {
                            _stateChangeHistoryEvent = Event;
                            break;
                        }
                    }
                }
                return _stateChangeHistoryEvent;
            }
        }
        /// <summary>
        /// 
        /// </summary>
        [NonSerialized]
        List<PackageHistoryEvent> _packageHistoryEvents;
        /// <summary>
        /// 
        /// </summary>
        public List<PackageHistoryEvent> PackageHistory
        {
            get
            {
                // Loaded once from the database and cached; history logged afterward is not added
                // to this list.
                if (_packageHistoryEvents == null)
                {
                    _packageHistoryEvents = new List<PackageHistoryEvent>();
                    ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
                    using (rDAL)
                    {
                        PackageHistoryDS historyDS = rDAL.GetPackageHistory(VirtualServerId, PackageID);
                        foreach (PackageHistoryDS.PackageHistoryRow historyRow in historyDS.PackageHistory)
                        {
                            PackageHistoryEvent Event = new PackageHistoryEvent(this, null, historyRow, false);
                            _packageHistoryEvents.Add(Event);
                        }
                    }
                }
                return _packageHistoryEvents;
            }
        }

        /// <summary>
        /// Not cached: each call queries the database. DateTime.MinValue returns the full history;
        /// other start dates are converted to UTC first.
        /// </summary>
        public List<PackageHistoryEvent> PackageHistoryByTime(DateTime startDate)
        {
            List<PackageHistoryEvent> eventLst = new List<PackageHistoryEvent>();
            
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                PackageHistoryDS historyDS = startDate != DateTime.MinValue ? rDAL.GetPackageHistory(VirtualServerId, PackageID, startDate.ToUniversalTime()) : rDAL.GetPackageHistory(VirtualServerId, PackageID);
                foreach (PackageHistoryDS.PackageHistoryRow historyRow in historyDS.PackageHistory)
                {
                    PackageHistoryEvent Event = new PackageHistoryEvent(this, null, historyRow, false);
                    eventLst.Add(Event);
                }
            }
            return eventLst;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="HistoryEvent"></param>
        internal void logHistoryEvent(PackageHistoryEvent HistoryEvent)
        {
            // Replays an existing history entry's fields, including its own date, server id and
            // data.
            logHistoryEvent(HistoryEvent.HistoryEventType, HistoryEvent.PackageStatus, HistoryEvent.PackageState,
                            HistoryEvent.DataState, HistoryEvent.HistoryEventDetails, HistoryEvent.ServerID,
                            HistoryEvent.HistoryEventData, HistoryEvent.HistoryEventDate);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, string HistoryEventDetails)
        {
            logHistoryEvent(HistoryEvent, Status, HistoryEventDetails, null);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, string HistoryEventDetails, PackageDataState DataState)
        {
            logHistoryEvent(HistoryEvent, Status, HistoryEventDetails, DataState, null);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, string HistoryEventDetails, Server Server)
        {
            // Null or hidden servers are logged as server id -1; this overload records state
            // Invalid while the others record Unknown.
            int ServerId = Server != null && !Server.Hidden ? Server.ServerID : -1;
            logHistoryEvent(HistoryEvent, Status, InterfacePackageState.Invalid, PackageDataState.Unknown, HistoryEventDetails, ServerId, 0, DateTime.UtcNow);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, string HistoryEventDetails, PackageDataState DataState, Server Server)
        {
            int ServerId = Server != null && !Server.Hidden ? Server.ServerID : -1;
            logHistoryEvent(HistoryEvent, Status, InterfacePackageState.Unknown, DataState, HistoryEventDetails, ServerId, 0, DateTime.UtcNow);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, PackageDataState DataState, Server Server)
        {
            int ServerId = Server != null && !Server.Hidden ? Server.ServerID : -1;
            logHistoryEvent(HistoryEvent, Status, InterfacePackageState.Unknown, DataState, StringEnum.GetStringValue(DataState), ServerId, 0, DateTime.UtcNow);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, PackageDataState DataState, Server Server, long HistoryEventData)
        {
            int ServerId = Server != null && !Server.Hidden ? Server.ServerID : -1;
            logHistoryEvent(HistoryEvent, Status, InterfacePackageState.Unknown, DataState, StringEnum.GetStringValue(DataState), ServerId, HistoryEventData, DateTime.UtcNow);
        }

        internal void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, string HistoryEventDetails, Server Server, long HistoryEventData)
        {
            int ServerId = Server != null && !Server.Hidden ? Server.ServerID : -1;
            logHistoryEvent(HistoryEvent, Status, InterfacePackageState.Unknown, DataState, HistoryEventDetails, ServerId, HistoryEventData, DateTime.UtcNow);
        }

        private void logHistoryEvent(PackageHistoryEvent.EventType HistoryEvent, PackageStatus Status, InterfacePackageState PackageState, PackageDataState DataState, string HistoryEventDetails, int ServerId, long HistoryEventData, DateTime EventDate)
        {
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                rDAL.LogPackageHistoryEvent(VirtualServerId, PackageID, ServerId, HistoryEvent,
                                            PackageState, Status, DataState, HistoryEventDetails, HistoryEventData, EventDate);
            }
        }

        #endregion packageHistory
        #endregion new properties
        #region new methods
        #region dataState
        /// <summary>
        /// Works out which data a transfer still needs. An explicit needed state, set for saved
        /// packages, wins. Otherwise the cached result is reused unless ResetNeeded is set or
        /// nothing is cached. Outbound maps the sender's data-state combination to the next piece
        /// to send; inbound maps it to the piece to request.
        /// </summary>
        internal PackageDataState determineDataStateNeeded(ReplicationDirection Direction, PackageConnection Connection, bool ResetNeeded)
        {
            //  Saved packages should remain constant.  NeededDataState will be 
            //  explicityly set for saved packages/
            if (_explicitlyNeededDataState != PackageDataState.Unknown)
            {
                return _explicitlyNeededDataState;
            }
            PackageDataState dataStateOnSender = DataState;
            if (ResetNeeded || (_calculatedDataStateNeeded == PackageDataState.Unknown))
            {
                if (Direction == ReplicationDirection.Outbound)
                {
                    switch (dataStateOnSender)
                    {
                        case PackageDataState.Attributes_LDC | PackageDataState.Attributes_RDC | PackageDataState.Attributes:
                            _calculatedDataStateNeeded = PackageDataState.Attributes_LDC;
                            break;
                        case PackageDataState.Attributes_LDC | PackageDataState.Attributes_RDC | PackageDataState.LDC | PackageDataState.Attributes:
                            _calculatedDataStateNeeded = PackageDataState.Blocks;
                            break;
                        case PackageDataState.Attributes_LDC | PackageDataState.Attributes_RDC | PackageDataState.LDC | PackageDataState.Blocks | PackageDataState.Attributes:
                            _calculatedDataStateNeeded = PackageDataState.Blocks;
                            break;
                        case PackageDataState.Adaptive_10_Local:
                            _calculatedDataStateNeeded = PackageDataState.Adaptive_10_Local;
                            break;
                        default:
                            _calculatedDataStateNeeded = PackageDataState.Attributes;
                            break;
                    }
                }
                else
                {
                    //  If the connection originated the package, all required state should have been populated.
                    if (Connection != null && Connection.QueueItem != null)
                    {
                        if (Connection.QueueItem.LogicalDirection == ReplicationDirection.Outbound)
                        {
                            // A connection whose queue item is logically outbound is treated as
                            // holding Attributes and RDC signatures, which leads to Attributes_LDC
                            // below.
                            dataStateOnSender = PackageDataState.Attributes_RDC | PackageDataState.Attributes;
                        }
                    }
                    switch (dataStateOnSender)
                    {
                        case PackageDataState.Adaptive_10_Local:
                            _calculatedDataStateNeeded = PackageDataState.Adaptive_10_Local;
                            break;
                        case PackageDataState.Unknown:
                            // Unknown on the sender: LDC_New in the remote data gives Attributes,
                            // Adaptive_10_Local gives Adaptive_10_Local, and anything else gives
                            // Attributes.
                            if (Connection != null && (((int)Connection.RemotePackageData & (int)PackageDataState.LDC_New) == (int)PackageDataState.LDC_New))
                            {
                                _calculatedDataStateNeeded = PackageDataState.Attributes;
                            }
                            else if (Connection != null && ((int)Connection.RemotePackageData & (int)PackageDataState.Adaptive_10_Local) == (int)PackageDataState.Adaptive_10_Local)
                            {
                                _calculatedDataStateNeeded = PackageDataState.Adaptive_10_Local;
                            }
                            else
                            {
                                _calculatedDataStateNeeded = PackageDataState.Attributes;
                            }
                            break;
                        case PackageDataState.LDC:
                            _calculatedDataStateNeeded = PackageDataState.Attributes;
                            break;
                        case PackageDataState.Attributes_RDC | PackageDataState.Attributes:
                        case PackageDataState.Attributes_RDC | PackageDataState.LDC | PackageDataState.Attributes:
                            _calculatedDataStateNeeded = PackageDataState.Attributes_LDC;
                            break;
                        case PackageDataState.Attributes_LDC | PackageDataState.Attributes_RDC | PackageDataState.Attributes:
                        case PackageDataState.Attributes_LDC | PackageDataState.Attributes_RDC | PackageDataState.Blocks | PackageDataState.Attributes:
                            _calculatedDataStateNeeded = PackageDataState.Blocks;
                            break;
                        case PackageDataState.Attributes_RDC:
                            _calculatedDataStateNeeded = PackageDataState.Blocks;
                            break;
                        case PackageDataState.Attributes:
                        case PackageDataState.LDC | PackageDataState.Attributes:
                        case PackageDataState.LDC_New | PackageDataState.Attributes:
                        case PackageDataState.LDC_New | PackageDataState.LDC | PackageDataState.Attributes:
                            // With attributes and bit bucket data, adaptive packages ask for LDC,
                            // or for LDC_New when the remote advertises it and RDCVersion is above
                            // 0; one remote combination falls back to Adaptive_10_Local when
                            // RDCVersion is 0. Non-adaptive packages or those without bit bucket
                            // data ask for Attributes.
                            if (BitBucketDataNeeded)
                            {
                                if (Adaptive)
                                {
                                    _calculatedDataStateNeeded = PackageDataState.LDC;
                                    if(Connection != null )
                                    {
                                        switch (Connection.RemotePackageData)
                                        {
                                            case PackageDataState.LDC | PackageDataState.Attributes:
                                                _calculatedDataStateNeeded = PackageDataState.LDC;
                                                break;
                                            case PackageDataState.Attributes_RDC | PackageDataState.LDC | PackageDataState.Attributes:
                                                _calculatedDataStateNeeded = PackageDataState.LDC;
                                                break;
                                            case PackageDataState.Adaptive_10_Local | PackageDataState.LDC_New | PackageDataState.LDC | PackageDataState.Attributes:
                                                if (Replicator.RDCVersion > 0)
                                                {
                                                    _calculatedDataStateNeeded = PackageDataState.LDC_New;
                                                }
                                                else
                                                {
                                                    _calculatedDataStateNeeded = PackageDataState.LDC;
                                                }
                                                break;
                                            case PackageDataState.Adaptive_10_Local | PackageDataState.LDC_New | PackageDataState.Attributes:
                                                if (Replicator.RDCVersion > 0)
                                                {
                                                    _calculatedDataStateNeeded = PackageDataState.LDC_New;
                                                }
                                                else
                                                {
                                                    _calculatedDataStateNeeded = PackageDataState.Adaptive_10_Local;
                                                }
                                                break;
                                            case PackageDataState.LDC_New | PackageDataState.Attributes:
                                            case PackageDataState.LDC_New | PackageDataState.LDC | PackageDataState.Attributes:
                                                if(Replicator.RDCVersion > 0)
                                                {
                                                    _calculatedDataStateNeeded = PackageDataState.LDC_New;
                                                }
                                                break;
                                        }
                                    }
                                    
                                }
                                else
                                {
                                    _calculatedDataStateNeeded = PackageDataState.Attributes;
                                }
                            }
                            else
                            {
                                _calculatedDataStateNeeded = PackageDataState.Attributes;
                            }
                            break;
                    }
                }
            }       
            return _calculatedDataStateNeeded;
        }
        #endregion dataState
        #region packageID
        /// <summary>
        /// Identifier of the package
        /// </summary>
        public Guid PackageID
        {
            get { return _packageID; }
            // Clears the cached uniquePackageId so it is rebuilt with the new id.
            internal set
            {
                _packageID = value;
                _uniquePackageId = string.Empty;
            }
        }
        #endregion packageID
        #region agentVersion
        /// <summary>
        /// 
        /// </summary>
        public Version AgentVersion  
        {
            get
            {
                // Defaults to this Replicator's version until loadXML sets the sender's version.
                if (_agentVersion == null)
                    _agentVersion = Replicator.Version;
                return _agentVersion;
            }
            set { _agentVersion = value; }
        }
        #endregion agentVersion

        #region queueSetName
        private string _queueSetName = string.Empty;

        /// <summary>
        /// 
        /// </summary>
        public string QueueSetName
        {
            get { return _queueSetName; }
            internal set { _queueSetName = value; }
        }
        #endregion queueSetName
        #region destination
        private string _destination = string.Empty;

        /// <summary>
        /// The destination location the package is targeted
        /// </summary>
        public string Destination
        {
            get { return _destination; }
            set { _destination = value; }
        }

        private string _destinationRootRelativeUrl = string.Empty;

        /// <summary>
        /// The relative destination location the package is targeted relative to the queuee
        /// </summary>
        public string DestinationRootRelativeUrl
        {
        	get { return _destinationRootRelativeUrl; }
			set {_destinationRootRelativeUrl = value; }
        }
        #endregion destination
        #region statusMessage
        /// <summary>
        /// Status message associated with the state of the package
        /// </summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
        }
        #endregion statusMessage
        #region mapType
        private ReplicationMap.ReplicationMapType _mapType = ReplicationMap.ReplicationMapType.WebSite;

        /// <summary>
        /// 
        /// </summary>
        internal ReplicationMap.ReplicationMapType mapType
        {
            get { return _mapType; }
            set { _mapType = value; }
        }
        #endregion mapType
        #region packageSize

        [NonSerialized()]
        private long _packageSize = -1;

        /// <summary>
        /// Aggregate size of the entire transfer from all connections in bytes 
        /// </summary>
        public long PackageSize
        {
            get
            {
                // Taken from the current queue item's total size when available. If that fails or
                // is not positive and the state is at or past Built, the metadata and .repSource
                // file sizes are added. Failures leave -1 or a partial sum, and -1 is tried again
                // on the next read.
                if (_packageSize == -1)
                {
                    try
                    {
                        _packageSize = CurrentPackageConnection.QueueItem.TotalPackageSize;
                    }
                    catch
                    {
                    }

                    if (_packageSize <= 0 && State >= InterfacePackageState.Built)
                    {
                        try
                        {
                            _packageSize = new FileInfo(PackageFolder + MetaDataFileName).Length;
                        }
                        catch
                        {
                        }
                        try
                        {
                            _packageSize += new FileInfo(PackageFolder + SourceFileName).Length;
                        }
                        catch
                        {
                        }
                    }
                }
                return _packageSize;
            }
            internal set { _packageSize = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public string FormattedPackageSize
        {
            get
            {
                return formatBytes(PackageSize);
            }
        }

        /// <summary>
        /// Formats a number of bytes using the largest fitting unit
        /// </summary>
        /// <param name="inputBytes"></param>
        /// <returns></returns>
        private string formatBytes(long inputBytes)
        {
            // Divides by 1024 until the whole part reaches zero: 1536 gives "1.5 KB" and 3145728
            // gives "3 MB". Exactly 1024 is not above the threshold and prints "1024 B", and the
            // -1 used for unknown sizes prints "-1 B".
            string[] sizeUnits = new string[] { "B", "KB", "MB", "GB", "TB" };
            int unitIndex = 0;
            double size = inputBytes;
            if (inputBytes > 1024)
            {
                while (inputBytes / 1024 > 0)
                {
                    size = inputBytes / 1024d;
                    unitIndex++;
                    inputBytes /= 1024;
                }
            }
            return string.Format("{0:0.##} {1}", size, sizeUnits[unitIndex]);
        }


        #endregion packageSize
        #region currentQueueItemId

        [NonSerialized]
        Guid _currentQueueItemId = Guid.Empty;

		/// <summary>
		/// 
		/// </summary>
		public Guid CurrentQueueItemId
		{
			get
			{
				// Cached once found; with no connection or queue item it stays empty and is looked
				// up again on the next read.
				if (_currentQueueItemId == Guid.Empty)
				{
					try
					{
						if (CurrentPackageConnection != null && CurrentPackageConnection.QueueItem != null)
						{
							_currentQueueItemId = CurrentPackageConnection.QueueItem.ID;
						}
					}
					catch
					{
					}
				}
				return _currentQueueItemId;
			}
		}
        #endregion currentQueueItemId
        #region totalTransferredSize

        [NonSerialized]
        private long _totalTransferredSize = -1;

        /// <summary>
        /// 
        /// </summary>
        public long TotalTransferredSize
        {
            get
            {
                // Sums DataTransferredSize over the connections on first read and caches it; an
                // exception stops the sum where it is.
                if (_totalTransferredSize == -1)
                {
                    try
                    {
                        _totalTransferredSize = 0;

                        foreach(PackageConnection conn in PackageConnections)
                        {
                            _totalTransferredSize += conn.DataTransferredSize;
                        }
                    }
                    catch
                    {
                    }
                }
                return _totalTransferredSize;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public string FormattedTotalTransferredSize
        {
            get
            {
                return formatBytes(TotalTransferredSize);
            }
        }
        #endregion totalTransferredSize

        #region originWebApplicationId
        private Guid _originWebApplicationId = Guid.Empty;

        /// <summary>
        /// The id of the web application corresponding to the replication map where the package originated.  This is only used for outbound packages.
        /// </summary>
        public Guid OriginWebApplicationId
        {
            get { return _originWebApplicationId; }
            internal set { _originWebApplicationId = value; }
        }
        #endregion originWebApplicationId
        #region originConnectionName
        /// <summary>
        /// 
        /// </summary>
        public string OriginConnectionName
        {
            get
            {
                // When unset, the publish server's name is used if this server is the origin, else
                // an empty string, which is recomputed on the next read.
                if (string.IsNullOrEmpty(_originConnectionName))
                {
                    if (PublishServer != null)
                        if (OriginLocation)
                            _originConnectionName = PublishServer.Name;
                        else
                            _originConnectionName = string.Empty;
                }
                return _originConnectionName;
            }
            internal set { _originConnectionName = value; }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool OriginLocation
        {
            get
            {
                // Compares the origin with the publish server's ID; SpecificServerSet accepts
                // either ID or RemoteID.
                return OriginWebApplicationId == PublishServer.ID;
            }
        }
        #endregion originConnectionName
        #region direction
        [NonSerialized]
        ReplicationDirection _direction = ReplicationDirection.Unknown;

        /// <summary>
        /// Whether the package is inbound or outbound
        /// </summary>
        public ReplicationDirection Direction
        {
            get { return _direction; }
        }
        #endregion direction
        #region eventCount
        private int _eventCount = -1;

        /// <summary>
        /// 
        /// </summary>
        public int EventCount
        {
            get { return _eventCount; }
            internal set { _eventCount = value; }
        }
        #endregion eventCount
        #region deleted
        /// <summary>
        /// 
        /// </summary>
        public bool Deleted
        {
            get
            {
                return _deleted;
            }
            set
            {
                _deleted = value;
            }
        }
        #endregion deleted
        #region prevPackageID

        [NonSerialized]
        IReplicationPackage _prevPackage;

        /// <summary>
        /// 
        /// </summary>
        public IReplicationPackage PreviousReplicationPackage
        {
            get
            {
                // Looked up by _prevPackageID on first read; an unknown id is reported as
                // CANT_FIND_REP_PACKAGE and nothing is cached.
                if (_prevPackage == null)
                {
                    try
                    {
                        _prevPackage = PublishServer.ReplicationPackages[_prevPackageID];
                    }
                    catch (KeyNotFoundException)
                    {
                        throw new ReplicatorException(ResourceText.GetString("CANT_FIND_REP_PACKAGE", _prevPackageID));
                    }
                }
                return _prevPackage;
            }
        }

        private Guid _prevPackageID = Guid.Empty;

        /// <summary>
        /// Identitifier of the package applied immediately prior to this one.  Can be used to perform proper filtering of earlier events.
        /// </summary>
        public Guid PrevPackageID
        {
            get { return _prevPackageID; }
            set { _prevPackageID = value; }
        }
        #endregion prevPackageID
        #region prevSequenceNumber
        /// <summary>
        /// SqlInt64.MinValue.Value equals long.MinValue and marks the sequence number as not set;
        /// mergeWithExisting combines sequence numbers with Math.Max, so an unset value loses.
        /// </summary>
        private long _prevSequenceNumber = SqlInt64.MinValue.Value;

        /// <summary>
        /// 
        /// </summary>
        public long PrevSequenceNumber
        {
            get { return _prevSequenceNumber; }
            set { _prevSequenceNumber = value; }
        }
        #endregion prevSequenceNumber
        #region format
        [NonSerialized]
        PackageFormat? _format = null;
        /// <summary>
        /// Xml or binary format
        /// </summary>
        public PackageFormat Format
        {
            get
            {
                // Decided once: a binary metadata file on disk means Binary, an XML one means
                // XML_Full (XML_Minimal is not detected from files), otherwise the map family's
                // format; if that fails UNABLE_TO_DETERMINE_PACKAGE_FORMAT is raised. The setter
                // fixes the value and skips detection.
                if (!_format.HasValue)
                {
                    if (File.Exists(PackageFolder + MetaDataBinaryFileName))
                    {
                        _format = PackageFormat.Binary;
                    }
                    else if (File.Exists(PackageFolder + MetaDataXMLFileName))
                    {
                        _format = PackageFormat.XML_Full;
                    }
                    if (!_format.HasValue)
                    {
                        try
                        {
                            _format = ReplicationMap.Family.PackageFileFormat;
                        }
                        catch
                        {
                            ReplicatorException.ThrowException(
                                ResourceText.GetString("UNABLE_TO_DETERMINE_PACKAGE_FORMAT"), false);
                        }
                    }
                }
                return _format.Value;
            }
            set
            {
                _format = new PackageFormat?(value);
            }
        }
        #endregion format

        private string _uniquePackageId = String.Empty;
        /// <summary>
        /// Composite of WebAppID and PackageID to uniquely identify a package in cnstr for instance.
        /// </summary>
        internal string uniquePackageId
        {
            get
            {
                // Concatenates the two Guid strings without a separator, 72 characters in all,
                // cached until PackageID changes.
                if (_uniquePackageId == string.Empty)
                {
                    _uniquePackageId = _virtualServerId.ToString() + _packageID.ToString();
                }
                return _uniquePackageId;
            }
        }

        private Guid _virtualServerId = Guid.Empty;
        /// <summary>
        /// 
        /// </summary>
        public Guid VirtualServerId
        {
            get
            {
                return _virtualServerId;
            }
        }
        #region sequenceKey
        private string _sequenceKey = String.Empty;

        /// <summary>
        /// 
        /// </summary>
        public string SequenceKey
        {
            get { return _sequenceKey; }
            internal set { _sequenceKey = value; }
        }
        #endregion sequenceKey
        #region sequenceNumber
        private long _sequenceNumber = SqlInt64.MinValue.Value;

        /// <summary>
        /// 
        /// </summary>
        public long SequenceNumber
        {
            get { return _sequenceNumber; }
            internal set { _sequenceNumber = value; }
        }
        #endregion sequenceNumber
        #region bitBucketData
        /// <summary>
        /// has the package accumulated bitbuket data 
        /// </summary>
		internal bool BitBucketDataNeeded
		{
			get { return _bitBucketDataNeeded; }
			set {_bitBucketDataNeeded = value; }
		}

        /// <summary>
        /// 
        /// </summary>
        public bool ForceAdded
        {
            get
            {
                return _forceAdded;
            }
            set
            {
                _forceAdded = value;
            }
        }

        private bool _bitBucketDataNeeded = false;

        #endregion bitBucketData
        #region dataState

        private bool _forceAdded = false;

        private PackageDataState _dataState = PackageDataState.Unknown;

        public PackageDataState DataState
        {
            get { return _dataState; }
            set { _dataState = value; }
        }

        [NonSerialized]
        PackageDataState _explicitlyNeededDataState = PackageDataState.Unknown;

        [NonSerialized]
        PackageDataState _calculatedDataStateNeeded = PackageDataState.Unknown;   

        [NonSerialized()]
        private Nullable<bool> _metadataAvailable = null;

        internal bool MetadataAvailable
        {
            get
            {
                // Cached after the first check of the metadata file for the current Format.
                if (!_metadataAvailable.HasValue)
                {
                    switch (Format)
                    {
                        case PackageFormat.Binary:
                            _metadataAvailable = File.Exists(PackageFolder + MetaDataBinaryFileName);
                            break;
                        case PackageFormat.XML_Full:
                        case PackageFormat.XML_Minimal:
                            _metadataAvailable = File.Exists(PackageFolder + MetaDataXMLFileName);
                            break;
                    }
                }
                return _metadataAvailable.Value;
            }
        }
        #endregion dataState
        #region adaptive
        bool _adaptive = false;

        /// <summary>
        /// 
        /// </summary>
        public bool Adaptive
        {
            get { return _adaptive; }
            internal set { _adaptive = value; }
        }



        #endregion adaptive
        #region classification
        int _classificationId = int.MinValue;
        Guid _classificationInternalId = Guid.Empty;

        IClassification _classification;

        public IClassification Classification
        {
            get
            {
                // Lookup order: internal id, then numeric id, then the publish server's default;
                // the chosen classification's internal id is kept so saveDBState writes it. With
                // neither id set it goes straight to the default.
                if (_classification == null)
                {
                    if (_classificationInternalId != Guid.Empty || _classificationId != int.MinValue)
                    {
                        try
                        {
                            _classification = PublishServer.Classifications[_classificationInternalId];
                        }
                        catch (KeyNotFoundException)
                        {
                            //Ignore, we want to try same way below.
                        }

                        if (_classification == null && _classificationId != int.MinValue)
                        {
                            try
                            {
                                _classification = PublishServer.Classifications[_classificationId];
                            }
                            catch (KeyNotFoundException)
                            {
                                //Ignore, we want to fall through to default if we don't find it.
                            }
                        }

                    }
                    if (_classification == null)
                    {
                        _classification = PublishServer.Classifications.DefaultClassification;
                    }
                    _classificationInternalId = _classification.InternalId;
                }
                return _classification;
            }
            // Updates both ids and writes the internal id to the row at once when a row exists.
            internal set
            {
                _classification = value;
                _classificationId = _classification.Id;
                _classificationInternalId = _classification.InternalId;
                if (Row != null) Row.ClassificationId = _classificationInternalId;
            }
        }

        #endregion classification


        #region connectionNames
        [NonSerialized]
        private string _connectionNames = string.Empty;

        /// <summary>
        /// 
        /// </summary>
        public string AssociatedConnections
        {
            get
            {
                // Lists server names as "'A' 'B' ", each quoted and followed by a space; once
                // non-empty the text is cached.
                if (string.IsNullOrEmpty(_connectionNames))
                {
                    foreach (PackageConnection pkgConn in PackageConnections)
                    {
                        _connectionNames += string.Format("'{0}' ", pkgConn.ServerName);
                    }
                }
                return _connectionNames;
            }
        }


        #endregion connectionNames
        #region groupName
        private string _groupName = String.Empty;
        /// <summary>
        /// 
        /// </summary>
        public string GroupName
        {
            get { return _groupName; }
            internal set { _groupName = value; }
        }

        public ReplicationGroup Group
        {
            get
            {
                // With no group name the publish server's system group is used.
                if (!string.IsNullOrEmpty(GroupName))
                    return PublishServer.ReplicationGroups[GroupName];
                return PublishServer.SystemReplicationGroup;
            }
        }
        #endregion groupName
        #region needsAttention
        DateTime _needsAttentionDate = DateTime.UtcNow;

        /// <summary>
        /// 
        /// </summary>
        internal bool NeedsAttention
        {
            get { return _needsAttention; }
        }

        /// <summary>
        /// 
        /// </summary>
        internal DateTime NeedsAttentionDate
        {
            get { return _needsAttentionDate; }
        }


        DateTime _connectionsUpdatedDate = DateTime.UtcNow;

        /// <summary>
        /// 
        /// </summary>
        internal bool ConnectionsUpdated
        {
            get { return _connectionsUpdated; }
        }

        /// <summary>
        /// 
        /// </summary>
        internal DateTime ConnectionsUpdatedDate
        {
            get { return _connectionsUpdatedDate; }
        }




        #endregion needsAttention
        #region neededDataState
        /// <summary>
        /// 
        /// </summary>
        public PackageDataState NeededDataState
        {
            get
            {
                // The public view applies the inbound rules.
                return NeededDataStateForDirection(ReplicationDirection.Inbound);
            }
        }

        internal PackageDataState NeededDataStateForDirection(ReplicationDirection Direction)
        {
            return NeededDataStateForDirection(Direction, null);
        }

        /// <summary>
        /// A known explicit needed state overwrites the calculated cache and is returned; otherwise
        /// the cached calculation is used or computed without a reset.
        /// </summary>
        internal PackageDataState NeededDataStateForDirection(ReplicationDirection Direction, PackageConnection Connection)
        {
            if (_explicitlyNeededDataState == PackageDataState.Unknown)
            {
                determineDataStateNeeded(Direction, Connection, false);
            }
            else
            {
                _calculatedDataStateNeeded = _explicitlyNeededDataState;
            }
            return _calculatedDataStateNeeded;

        }

        internal void setNeededDataState(PackageDataState DataState)
        {
            _explicitlyNeededDataState = DataState;
        }



        /// <summary>
        /// The name of the map used to create the replication package.
        /// </summary>
        public string Name
        {
            get 
            {
                // Returns the NOT_YET_AVAILABLE text while no map name is known; the field itself
                // stays empty.
                if (String.IsNullOrEmpty(_name))
                    return ResourceText.GetString("NOT_YET_AVAILABLE");

                return _name; 
            }
            internal set { _name = value; }
        }
        

        #endregion neededDataState
        #region copyNeededDataState
        internal void copyNeededDataState(ReplicationPackage Package)
        {
            // Copies both the explicit and the cached calculated needed state.
            _explicitlyNeededDataState = Package._explicitlyNeededDataState;
            _calculatedDataStateNeeded = Package._calculatedDataStateNeeded;
        }
        #endregion copyNeededDataState

        #region resetCalculatedDataStateNeeded
        internal void resetCalculatedDataStateNeeded(ReplicationDirection Direction, PackageConnection Connection)
        {
            // Forces determineDataStateNeeded to recompute and cache the result for this direction
            // and connection.
            determineDataStateNeeded(Direction, Connection, true);
        }
        #endregion resetCalculatedDataStateNeeded
        #region packageFolder

        /// <summary>
        /// 
        /// </summary>
        public string PackageFolder
        {
            get
            {
                // <PackageDataPath>PackageData\ is created on first use and seeded with template
                // files; a failed template copy is ignored and the folder is kept.
                string result = PublishServer.PackageDataPath + "PackageData\\";
                if (!System.IO.Directory.Exists(result))
                {
                    System.IO.Directory.CreateDirectory(result);
                    try
                    {
                        PublishServer.CopyTemplateFiles(result);
                    }
                    catch
                    {
                    }
                }
                return result;
            }
        }
        #endregion packageFolder
        #region isPackageBuilt
        private bool? _packageBuilt = null;
        /// <summary>
        /// Determine if the package has been built - Has the metadata and any
        /// neccessary bitbucket data arrived.
        /// </summary>
        internal bool IsPackageBuilt
        {
            get 
            {
                // Built means metadata is present and, when bit bucket data is needed, storage was
                // prepared. Success adds the LDC flag unless Adaptive_10_Local is already set;
                // failure removes it. The outcome is cached for this instance.
                if (!_packageBuilt.HasValue)
                {
                    _packageBuilt = MetadataAvailable;
                    if (_packageBuilt.Value && BitBucketDataNeeded)
                    {
                        _packageBuilt = BitBucket.PrepareStorage();
                        if (_packageBuilt == true)
                        {
                            if ((DataState & PackageDataState.Adaptive_10_Local) != PackageDataState.Adaptive_10_Local)
                            {
                                DataState = DataState | PackageDataState.LDC;
                            }
                        }
                        else
                        {
                            DataState = DataState & ~PackageDataState.LDC;
                        }
                    }
                }
                return _packageBuilt.Value;
            }
        }
        #endregion isPackageBuilt

        #region isPackageComplete
        private bool? _packageComplete = null;
        /// <summary>
        /// Determine if the package contains all the requested data
        /// </summary>
        internal bool IsPackageComplete
        {
            get 
            {
                // Complete when the package is Built or Applied and every connection's remote data
                // state equals this package's; zero connections count as complete. Example: three
                // connections with two matches leave one outstanding, so false is cached. In other
                // states false is returned without caching.
                if (!_packageComplete.HasValue)
                {
                    if (State == InterfacePackageState.Built || State == InterfacePackageState.Applied)
                    {
                        int totalPackages = PackageConnections.Count;

                        foreach (PackageConnection packageConnection in PackageConnections)
                        {
                            if (DataState == packageConnection.RemotePackageData)
                                totalPackages--;
                        }

                        _packageComplete = totalPackages == 0;
                    }
                }
                return _packageComplete.GetValueOrDefault();

            }
        }
        #endregion isPackageComplete
        #region captureEvents
        internal bool ContainsCapturedEvents
        {
            get
            {
                // Judged by the first event: an empty package or a first event that is not
                // force-added counts as captured.
                bool captureEvents = true;
                if (Events.Count > 0)
                    captureEvents = !Events[0].ForceAdd;
                return captureEvents;
            }
        }
        #endregion captureEvents
        #region state
        /// <summary>
        /// 
        /// </summary>
        public InterfacePackageState State
        {
            get { return _state; }
        }

        /// <summary>
        /// 
        /// </summary>
        public string StateAsString
        {
            get { return StringEnum.GetStringValue(State); }
        }

        #endregion state
        #region alertNeeded
        private bool isAlertNeeded
        {
            get
            {
                // True as soon as one connection needs an alert.
                foreach (PackageConnection pc in PackageConnections)
                {
                    if (pc.IsAlertNeeded)
                        return true;
                }
                return false;
            }
        }
        #endregion alertNeeded
        #region rollupStatus
        /// <summary>
        /// 
        /// </summary>
        public PackageStatus RollupStatus
        {
            // Combines the local status with remote connection statuses by enum order, keeping the
            // lower value. Cancelled counts as Completed; not-needed packages and NotApplicable
            // local status skip the connections. Connections with ServerId 0 are ignored, a remote
            // Unknown stops the scan, and a remote NotApplicable turns the rollup to Unknown.
            // Finally the local status wins if it is lower.
            get
            {
                PackageStatus status = PackageStatus.NotApplicable;
                PackageStatus rollup = PackageStatus.Completed;
                if (_status == PackageStatus.Cancelled)
                {
                    status = PackageStatus.Completed;
                }
                else
                {
                    status = _status;
                }
                if (State != InterfacePackageState.ReplicationNotNeeded && status != PackageStatus.NotApplicable)
                {
                    foreach (PackageConnection Connection in PackageConnections)
                    {
                        if (Connection.ServerId != 0)
                        {
                            if (Connection.RemoteStatus < rollup ||
                                Connection.RemoteStatus == PackageStatus.Unknown)
                            {
                                rollup = Connection.RemoteStatus;
                            }
                            if (rollup == PackageStatus.Unknown)
                            {
                                break;
                            }
                            if (Connection.RemoteStatus == PackageStatus.NotApplicable)
                            {
                                rollup = PackageStatus.Unknown;
                            }

                        }
                    }
                }
                if (status < rollup)
                {
                    rollup = status;
                }
                return rollup;
            }
        }
        #endregion rollupStatus

        #region rollupStatusDate

        /// <summary>
        /// 
        /// </summary>
        public DateTime RollupStatusDate
        {
            get
            {

                // Starts at the package's modified time. Adaptive packages move to the latest
                // Modified among connections whose remote status is below the local one; direct
                // packages take the Modified of the last connection with a queue item in iteration
                // order, even if it is older.
                DateTime rollupStatusDate = _modified;
                if(State != InterfacePackageState.ReplicationNotNeeded)
                {
                    foreach (PackageConnection Connection in PackageConnections)
                    {
                        if (Adaptive)
                        {
                            if (Connection.RemoteStatus < _status && Connection.Modified > rollupStatusDate)

                            {
                                rollupStatusDate = Connection.Modified;
                            }
                        }
                        else
                        {
                            if (Connection.QueueItem != null)
                            {
                                rollupStatusDate = Connection.Modified;
                            }
                        }
                    }
                }
                return rollupStatusDate;
            }
        }
        #endregion rollupStatusDate

        #region LocalStatus
        /// <summary>
        /// 
        /// </summary>
        public PackageStatus LocalStatus
        {
            get { return _status; }
        }

        /// <summary>
        /// 
        /// </summary>
        internal bool isPackageProcessingCompleted
        {
            get
            {
                return (LocalStatus == PackageStatus.Completed);
            }
        }
        #endregion LocalStatus
        #region publishServer
        private PublishServer _publishServer = null;

        /// <summary>
        /// 
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                // Looked up by _virtualServerId on first read; an empty id throws
                // KeyNotFoundException, which several callers here catch. The setter keeps the id
                // in step and a null value clears it.
                if (_publishServer == null)
                {
                    if (_virtualServerId != Guid.Empty)
						_publishServer = Replicator.PublishServers.GetPublishServerByID(_virtualServerId);
					else
						throw new KeyNotFoundException();
                }
                return _publishServer;
            }
            internal set 
            {
                _publishServer = value; 
                if (value != null)
                    _virtualServerId = value.ID;
                else
                    _virtualServerId = Guid.Empty;
            }
        }

        #endregion publishServer
        #region _destination

        #region target gateway file name
        internal string TargetFileNameTemp
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_TARGET_TEMP_FILE_EXT;
            }
        }
        #endregion target gateway file name
        #region rdc source file name
        internal string LocalRDCSignaturesFileName
        {
            get 
            {
                return PackageID.ToString() + SERIALIZATION_SOURCE_SIG_FILE_EXT;
            }
        }
        #endregion rdc source file name
        #region rdc seed file name
        internal string RemoteRDCSignaturesFileName
        {
            get
            {
                // Built from the first current queue item seen and then kept.
                if(string.IsNullOrEmpty(_remoteRDCSignaturesFileName))
                    _remoteRDCSignaturesFileName = CurrentPackageConnection.QueueItem.ID + SERIALIZATION_SOURCE_SIG_FILE_EXT;
                return _remoteRDCSignaturesFileName;
            }
        }
        #endregion rdc seed file name

        #region rdc source data file name
        internal string LocalSourceDataBlocksFileName
        {
            get
            {
                return CurrentPackageConnection.QueueItem.ID + SERIALIZATION_SOURCE_DATABLOCKS_FILE_EXT;
            }
        }
        #endregion rdc source data file name

        #region rdc remote source data file name
        internal string RemoteSourceDataBlocksFileName
        {
            get
            {
                if (string.IsNullOrEmpty(_remoteRemoteSourceDataBlocksFileName))
                    _remoteRemoteSourceDataBlocksFileName = CurrentPackageConnection.QueueItem.ID + SERIALIZATION_SOURCE_DATABLOCKS_FILE_EXT;
                return _remoteRemoteSourceDataBlocksFileName;
            }
        }
        #endregion rdc remote source data file name

        #region rdc need list file name
        internal string RDCNeedListFileName
        {
            get
            {
                // Outbound uses the current queue item id and inbound the package id, both with
                // .repNeedList; LDCNeedListFileName uses the package id in both directions.
                if (Direction == ReplicationDirection.Outbound)
                    return CurrentPackageConnection.QueueItem.ID + SERIALIZATION_NEED_LIST_FILE_EXT;
                return PackageID.ToString() + SERIALIZATION_NEED_LIST_FILE_EXT;
            }
        }
        #endregion rdc need list file name

        #region ldc need list file name
        internal string LDCNeedListFileName
        {
            get
            {
                if(string.IsNullOrEmpty(_ldcNeedListFileName))
                     _ldcNeedListFileName = PackageID + SERIALIZATION_NEED_LIST_FILE_EXT;
                
                return _ldcNeedListFileName;
            }
        }
        #endregion ldc need list file name

        #region ldc  data
        internal string LDCDataFileName
        {
            get
            {
                return PackageID + SERIALIZATION_LDC_DATA;
            }
        }
        #endregion ldc need list file name


        #region rdc bitbucket file name
        internal string RemoteBitBucketFileName
        {
            get 
            {
                if (string.IsNullOrEmpty(_remoteBitBucketFileName))
                {
                    // Adaptive packages on non-legacy connections use <PackageID>.repTarget,
                    // others <QueueItemId>.repTarget; the first value is cached.
                    if (Adaptive && !CurrentPackageConnection.LegacyConnection)
                        _remoteBitBucketFileName = PackageID.ToString() + SERIALIZATION_TARGET_FILE_EXT;
                    else
                        _remoteBitBucketFileName = CurrentPackageConnection.QueueItem.ID.ToString() + SERIALIZATION_TARGET_FILE_EXT;
                }

                return _remoteBitBucketFileName;
            }
        }
        #endregion rdc bitbucket file name
        #region metadata file name
        internal string MetaDataFileName
        {
            get
            {
                string fileName = string.Empty;
                // Follows Format, so reading it can trigger format detection; a format not listed
                // gives an empty string.
                switch (Format)
                {
                    case PackageFormat.Binary:
                        fileName = MetaDataBinaryFileName;
                        break;
                    case PackageFormat.XML_Full:
                    case PackageFormat.XML_Minimal:
                        fileName = MetaDataXMLFileName;
                        break;
                }
                return fileName;
            }
        }
        #endregion metadata file name
        #region metadata xml file name
        internal string MetaDataXMLFileName
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_XML_FILE_EXT;
            }
        }
        #endregion metadata xml file name

        #region bitbucket file name
        internal string BitBucketFileName
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_BB_MANIFEST_FILE_EXT;
            }
        }
        #endregion bitbucket file name
        #region metadata binary file name
        internal string MetaDataBinaryFileName
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_BINARY_FILE_EXT;
            }
        }

        internal string DirectMetaDataFileName
        {
            get
            {
                string fileName = string.Empty;
                // Like MetaDataFileName but named by the current queue item id; createPtPZipFiles
                // stores the metadata under this name inside the zip.
                switch (Format)
                {
                    case PackageFormat.Binary:
                        fileName = CurrentPackageConnection.QueueItem.ID + SERIALIZATION_BINARY_FILE_EXT;
                        break;
                    case PackageFormat.XML_Full:
                    case PackageFormat.XML_Minimal:
                        fileName = CurrentPackageConnection.QueueItem.ID +  SERIALIZATION_XML_FILE_EXT;
                        break;
                }
                return fileName;
            }
        }
        #endregion metadata xml file name
        #region target file name for binary files.
        internal string TargetFileName
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_TARGET_FILE_EXT;
            }
        }
        #endregion target file name for binary files.
        #region source file name for binary files.
        internal string SourceFileName
        {
            get
            {
                return PackageID.ToString() + SERIALIZATION_SOURCE_FILE_EXT;
            }
        }
        #endregion source file name for binary files.

        internal bool isLegacyPackage
        {
            get
            {
                // Blocks, Attributes_RDC and Attributes_LDC are the legacy data pieces for this
                // direction.
                switch (NeededDataStateForDirection(Direction))
                {
                    case PackageDataState.Blocks:
                    case PackageDataState.Attributes_RDC:
                    case PackageDataState.Attributes_LDC:
                        return true;
                    default:
                        return false;
                }
            }
        }
        /// <summary>
        /// File identifier to use for zip file of signatures for ftp
        /// </summary>
        public virtual string TransferFileName(ReplicationQueueItem QueueItem)
        {
            return TransferFileName(QueueItem, PackageDataState.Unknown);
        }

        /// <summary>
        /// Adaptive packages are named by package id, others by queue item id. The needed data
        /// state is appended as a number except for Adaptive_10_Local, and except for Unknown,
        /// Attributes and Attributes_LDC when the package is not adaptive or the server is legacy.
        /// Example: a direct package needing Attributes gives just the queue item id, while one
        /// needing Blocks gets Blocks' number appended.
        /// </summary>
        public virtual string TransferFileName(ReplicationQueueItem QueueItem, PackageDataState ForceDataState)
        {
            string transferFileName = string.Empty;

            if (Adaptive)
                transferFileName = PackageID.ToString();
            else
                transferFileName = QueueItem.ID.ToString();

            PackageDataState packageData = ForceDataState;

            if (ForceDataState == PackageDataState.Unknown)
            {
                packageData = NeededDataStateForDirection(QueueItem.ReplicationDirection, QueueItem.ReplicationPackage.CurrentPackageConnection);
            }

            bool appendDataState = true;
            if (!Adaptive || QueueItem.Server.LegacyConnection)
            {
                switch (packageData)
                {
                    case PackageDataState.Unknown:
                    case PackageDataState.Attributes:
                    case PackageDataState.Attributes_LDC:
                        appendDataState = false;
                        break;
                }
            }
            if (appendDataState && packageData != PackageDataState.Adaptive_10_Local)
            {
                transferFileName = transferFileName + ((short)packageData);
            }
            return transferFileName;
        }

        #endregion _destination
        #region specificDestinationIds
        /// <summary>
        /// 
        /// </summary>
        public List<Server> SpecificServers
        {
            get
            {
                // Ids before the semicolon are server numbers: "3,7;..." gives servers 3 and 7.
                // Entries that do not parse or are unknown are skipped; the list is built once.
                if (_specificServers == null)
                {
                    _specificServers = new List<Server>();
                    if (!string.IsNullOrEmpty(_specificDestinationIds))
                    {
                        string[] serverIds = null;
                        try
                        {
                            serverIds = _specificDestinationIds.Split(';')[0].Split(',');
                        }
                        catch
                        {
                        }
                        if (serverIds != null && serverIds.Length > 0)
                        {
                            foreach (string id in serverIds)
                            {
                                try
                                {
                                    _specificServers.Add(PublishServer.Servers[Int32.Parse(id)]);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                return _specificServers;
            }
        }

        /// <summary>
        /// Format "&lt;serverIds&gt;;&lt;groupIds&gt;", each part comma separated, or the
        /// SKIP_ALL_CONNECTIONS sentinel; saved to the SpecificServer column.
        /// </summary>
        protected string _specificDestinationIds = string.Empty;

        /// <summary>
        /// Site and web ids representing the specific target of the replication task.  This value is delimited by semi colons. The delimeter will be present even if there is only a site id present.
        /// </summary>
        public string SpecificDestinationIds
        {
            get { return _specificDestinationIds; }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool CascadeAllowed
        {
            get
            {
                // Allowed when no specific destinations are set or when this publish server's
                // RemoteID is the origin.
                return string.IsNullOrEmpty(_specificDestinationIds) || OriginWebApplicationId == PublishServer.RemoteID;
            }
        }
        #endregion specificDestinationIds
        #region specificServerSet
        /// <summary>
        /// 
        /// </summary>
        public bool SpecificServerSet
        {
            get
            {
                // When this publish server originated the package (by RemoteID or ID), a non-empty
                // id string also counts; for packages from elsewhere the stored flag alone counts.
                if (OriginWebApplicationId == PublishServer.RemoteID || OriginWebApplicationId == PublishServer.ID)
                {
                    return !string.IsNullOrEmpty(_specificDestinationIds) || _specificServerSet;
                }
                return _specificServerSet;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        public bool ExplicitlySkipAllConnection
        {
            get { return SpecificServerSet && _specificDestinationIds == SKIP_ALL_CONNECTIONS; }
        }
        #endregion specificServerSet

        [NonSerialized]
        private ReplicatorDatabase _replicatorDatabase = null;

        /// <summary>
        /// 
        /// </summary>
        internal ReplicatorDatabase ReplicatorDatabase
        {
            get { return _replicatorDatabase; }
            set { _replicatorDatabase = value; }
        }

        [NonSerialized]
        private string _connectionEventsLocation = String.Empty;

        /// <summary>
        /// 
        /// </summary>
        internal string ConnectionEventsLocation
        {
            get
            {
                return _connectionEventsLocation;
            }
        }

        [NonSerialized]
        private ReplicatorDatabase _eventsDatabase;

        /// <summary>
        /// 
        /// </summary>
        internal ReplicatorDatabase EventsDatabase
        {
            get
            {
                // A location naming the config database resolves to it, another name is looked up
                // among the publish server's SharePoint databases, and an empty location or a null
                // result falls back to ReplicatorDatabase.
                if (_eventsDatabase == null)
                {
                    if (!string.IsNullOrEmpty(_connectionEventsLocation))
                    {
                        if (_connectionEventsLocation == Replicator.ReplicatorConnection.ReplicatorConfigDatabase.Name)
                            _eventsDatabase = Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
                        else
                            _eventsDatabase =
                                PublishServer.ReplicatorSharePointDatabases[_connectionEventsLocation];
                    }
                    if (_eventsDatabase == null)
                    {
                        _eventsDatabase = ReplicatorDatabase;
                    }
                }
                return _eventsDatabase;
            }
            set { _eventsDatabase = value; }
        }




        /// <summary>
        /// Confirms that the persisted files reflect the correct state for adaptive packages
        /// </summary>
        public void ConfirmPackageState()
        {
            // Applies to adaptive packages at or past Built that are not cancelled. Missing local
            // zip files are recreated; pieces that still cannot be built are checked against the
            // connections, and if one is held by no connection the package becomes Missing with
            // Error, otherwise Accepted with Unknown.
            if (!Adaptive || State < InterfacePackageState.Built || LocalStatus == PackageStatus.Cancelled)
                return;

            string password = string.Empty;
            ReplicationGroup RG = null;
            // Password and compression come from the group's template server; failures leave an
            // empty password, and without a group compression is off.
            try
            {
                RG = PublishServer.ReplicationGroups[ReplicationMapFamily.ReplicationGroupName];
                password = RG.TemplateServer.PackagePassword;
            }
            catch
            {
            }

            PackageDataState NewDataState = PackageDataState.Unknown;
            List<PackageDataState> missingStates = retrieveMissingDataStates(out NewDataState);
            if (missingStates.Count > 0)
            {
				missingStates = createAdaptiveZipFiles(missingStates, RG != null && RG.TemplateServer.Compression != Server.CompressionScheme.None, password, false);
                InterfacePackageState NewState = State;
                PackageStatus NewStatus = LocalStatus;
                // The data state returned by retrieveMissingDataStates is saved here.
                ChangePackageDataState(NewDataState);


                if (missingStates.Count > 0)
                {
                    // Starts at the number of missing pieces and drops by one for each piece that
                    // some connection reports in its RemotePackageData. Example: two missing
                    // pieces with one held remotely leaves 1, so the package becomes Missing with
                    // Error.
                    int missingAtDestination = missingStates.Count;
                    foreach (PackageDataState missingState in missingStates)
                    {
                        foreach (PackageConnection connection in PackageConnections)
                        {
                            if (((int)connection.RemotePackageData & (int)missingState) == (int)missingState)
                            {
                                missingAtDestination--;
                                break;
                            }
                        }

                    }
                    if (missingAtDestination > 0)
                    {
                        NewState = InterfacePackageState.Missing;
                        NewStatus = PackageStatus.Error;
                    }
                    else
                    {
                        NewState = InterfacePackageState.Accepted;
                        NewStatus = PackageStatus.Unknown;
                    }
                    ChangePackageState(NewState, NewStatus);
                }
            }
        }
        /// <summary>
        /// For each enum value set in the data state (skipping Unknown, Attributes_RDC,
        /// Attributes_LDC and Blocks), checks the expected zip in PackageDataPath: adaptive
        /// packages use &lt;PackageID&gt;&lt;state number&gt;&lt;ext&gt;, or
        /// &lt;PackageID&gt;&lt;ext&gt; for Adaptive_10_Local; others use the current queue item
        /// id. A missing file removes the flag from NewDataState and lists the state.
        /// </summary>
        private List<PackageDataState> retrieveMissingDataStates(out PackageDataState NewDataState)
        {
            NewDataState = DataState;
            List<PackageDataState> missingStates = new List<PackageDataState>();
            if (NewDataState != PackageDataState.Unknown)
            {
                foreach (PackageDataState state in Enum.GetValues(typeof(PackageDataState)))
                {
                    switch (state)
                    {
                        case PackageDataState.Unknown:
                        case PackageDataState.Attributes_RDC:
                        case PackageDataState.Attributes_LDC:
                        case PackageDataState.Blocks:
                            continue;
                    }

                    if ((NewDataState & state) == state)
                    {
                        string file = string.Empty;
                        if (Adaptive)
                        {
                            file = PublishServer.PackageDataPath + PackageID;
                            if ((state & PackageDataState.Adaptive_10_Local) != PackageDataState.Adaptive_10_Local)
                                file = file + (short)state;
                
                            file = file + Replicator.Settings.GeneralSettings.QueueItemExtension;
                        }
                        else
                        {
                            try
                            {
                                file = PublishServer.PackageDataPath + CurrentPackageConnection.QueueItem.ID;
                                file = file + Replicator.Settings.GeneralSettings.QueueItemExtension;
                            }
                            catch
                            {
                            }                                    
                        }
                        if (!string.IsNullOrEmpty(file))
                        {

                            if (!File.Exists(file))
                            {
                                NewDataState = NewDataState & ~state;
                                missingStates.Add(state);
                            }
                        }
                    }

                    if (DataState == PackageDataState.Unknown)
                        break;
                }
                
            }
            return missingStates;
        }

        internal void transitionState(ReplicationQueueItem QueueItem, string FileName, bool LogHistory)
        {
            transitionState(QueueItem, FileName, 0, LogHistory);
        }

        /// <summary>
        /// Records pieces that have newly arrived. Non-adaptive packages infer flags from files in
        /// PackageFolder, and any of the RDC, block, source, target or need-list files also sets
        /// BitBucketDataNeeded. Exceptions are swallowed, keeping the flags found so far.
        /// </summary>
        internal void transitionState(ReplicationQueueItem QueueItem, string FileName, long DataTransferredSize, bool LogHistory)
        {
            PackageDataState newState = PackageDataState.Unknown;
            PackageDataState historyState = PackageDataState.Attributes;
            try
            {
                if (!Adaptive)
                {
                    if (File.Exists(PackageFolder + MetaDataFileName))
                    {
                        newState = PackageDataState.Attributes;
                    }
                    if (File.Exists(PackageFolder + LocalRDCSignaturesFileName))
                    {
                        newState = newState | PackageDataState.Attributes_RDC;
                        BitBucketDataNeeded = true;
                    }
                    if (File.Exists(PackageFolder + LocalSourceDataBlocksFileName))
                    {
                        newState = newState | PackageDataState.Blocks;
                        BitBucketDataNeeded = true;
                    }
                    if (File.Exists(PackageFolder + SourceFileName))
                    {
                        newState = newState | PackageDataState.LDC;
                        BitBucketDataNeeded = true;
                    }
                    if (File.Exists(PackageFolder + TargetFileName))
                    {
                        BitBucketDataNeeded = true;
                    }
                    if (File.Exists(PackageFolder + RDCNeedListFileName))
                    {
                        newState = newState | PackageDataState.Attributes_LDC;
                        BitBucketDataNeeded = true;
                    }
                }
                else
                {
                    // Adaptive: the file name without extension minus the package id, e.g.
                    // "<PackageID><n>", leaves "<n>", which Enum.Parse reads as a numeric value;
                    // no suffix means Adaptive_10_Local.
                    string extension = Path.GetFileNameWithoutExtension(FileName).Replace(PackageID.ToString(), string.Empty);
                    if (string.IsNullOrEmpty(extension))
                    {
                        extension = PackageDataState.Adaptive_10_Local.ToString();
                    }
                    newState = newState | (PackageDataState)Enum.Parse(typeof(PackageDataState), extension);
                    historyState = newState;
                }


            }
            catch 
            {
            }
            // When the found flags are already set nothing is written; otherwise the state is
            // saved, the transferred bytes are added to the connection and, if asked, history is
            // logged.
            if ((DataState & newState) != newState)
            {
                DataState = DataState | newState;
                updatePackageState(true, false);
                try
                {
                    PackageConnection Conn = PackageConnections.GetByServerId(CurrentPackageConnection.Server.ServerID);
                    Conn.DataTransferredSize = Conn.DataTransferredSize + DataTransferredSize;
                    Conn.Update();
                }
                catch
                {
                }

                if (LogHistory)
                {
                    logHistoryEvent(PackageHistoryEvent.EventType.CompleteTransfer, PackageStatus.Completed,
                                    historyState, CurrentPackageConnection.Server, DataTransferredSize);
                }
            }
            
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="Package"></param>
        /// <param name="Connections"></param>
        public void MarkPackageAttentionNeeded(bool Package, bool Connections)
        {
            // Sets the package and/or connection attention flags in the database; the in-memory
            // NeedsAttention is not refreshed.
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                rDAL.MarkAttentionNeeded(PackageID, PublishServer.ID, Package, Connections);
            }
        }

        internal void MarkPackageAttentionCompleted()
        {
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                rDAL.MarkAttentionCompleted(PackageID, PublishServer.ID, NeedsAttentionDate);
            }
        }

        internal void MarkConnectionsUpdatedCompleted(bool ConnectionsUpdated)
        {
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                rDAL.MarkConnectionsUpdatedCompleted(PackageID, PublishServer.ID, ConnectionsUpdatedDate, ConnectionsUpdated);
            }
        }

		/// <summary>
		/// 
		/// </summary>
		/// <param name="CurrentPublishServer"></param>
		/// <param name="CurrentConnection"></param>
		internal void setContext(PublishServer CurrentPublishServer, PackageConnection CurrentConnection)
		{
			// Sets replicator, publish server (and its id), the config database when none is set,
			// and the current connection; CurrentPackageConnection and the queue-item file names
			// depend on this.
			Replicator = CurrentPublishServer.Replicator;
			PublishServer = CurrentPublishServer;
		    if (_replicatorDatabase == null)
				_replicatorDatabase = Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
			_currentConnection = CurrentConnection;
		}

        /// <summary>
        /// 
        /// </summary>
        /// <param name="CurrentPublishServer"></param>
        /// <param name="Server"></param>
        internal void setContext(PublishServer CurrentPublishServer, Server Server)
        {
			// Looks up the connection by server id and does not set a database; a null server
			// keeps the previous connection.
			Replicator = CurrentPublishServer.Replicator;
			PublishServer = CurrentPublishServer;
			if (Server != null)
                _currentConnection = PackageConnections.GetByServerId(Server.ServerID);
        }

        internal bool isDeleteOK(bool ConsiderErrors, DateTime CompletedThreshold)
        {
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::isDeleteOk", "Start");
            // Deletable rollup statuses are Completed, Warning, NotApplicable, Cancelled, and
            // Error when ConsiderErrors is set. Otherwise connections needing confirmation are
            // reset. A Completed local status older than CompletedThreshold is deletable whatever
            // the rollup says.
            PackageStatus status = RollupStatus;
            bool deleteOK = (status == PackageStatus.Completed ||
                             status == PackageStatus.Warning ||
                             status == PackageStatus.NotApplicable ||
                             status == PackageStatus.Cancelled ||
                             (status == PackageStatus.Error && ConsiderErrors));
            if (!deleteOK)
            {
                foreach (PackageConnection Connection in PackageConnections)
                {
                    if (Connection.IsAlertNeeded)
                        if (GeneralSettings.TraceVerbose)
                            GeneralSettings.TraceExecution("ReplicationPackage::isDeleteOk",
                                                           Connection.ServerName + ": Alert Needed",
                                                           string.Format("{0}/{1}-{2}/{3}-{4}/{5}", State, LocalStatus,
                                                                         Connection.AlertState, Connection.AlertStatus,
                                                                         Connection.RemoteState,
                                                                         Connection.RemoteStatus));
                    // Clears the confirmation-needed flag on connections that still request it.
                    if (Connection.IsConfirmationNeeded)
                        Connection.MarkConfirmationNeeded(false);
                }
            }


            // This is what makes the packages that we imported and didn't replicate past completed.
            if (LocalStatus == PackageStatus.Completed && _stateDate < CompletedThreshold)
			{
                deleteOK = true;
            }

            if (GeneralSettings.TraceVerbose)
            {
                if (deleteOK)
                    GeneralSettings.TraceExecution("ReplicationPackage::isDeleteOK", "Yes", RollupStatus.ToString());
                else
                    GeneralSettings.TraceExecution("ReplicationPackage::isDeleteOK", "No", RollupStatus.ToString());
            }
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::isDeleteOk", "End");

            return deleteOK;
        }

        internal bool isPurgeOK()
        {
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::isPurgeOK", "Start");

            // Purge needs the package deleted or cancelled and IsPurgeOk on every connection; a
            // blocking connection may also raise the connection attention flag or clear
            // confirmation needed.
            bool purgeOK = (Deleted == true || LocalStatus == PackageStatus.Cancelled);
            if (purgeOK)
            {
                ReplicationGroup.ReplicationMode replicationGroupMode = ReplicationGroupMode;
                if (replicationGroupMode == ReplicationGroup.ReplicationMode.Unknown)
                {
                    if (Adaptive)
                        replicationGroupMode = ReplicationGroup.ReplicationMode.Adaptive;
                    else
                        replicationGroupMode = ReplicationGroup.ReplicationMode.Direct;
                }
                foreach (PackageConnection Connection in PackageConnections)
                {

                    if (!Connection.IsPurgeOk)
                    {
                        if (GeneralSettings.TraceVerbose)
                            GeneralSettings.TraceExecution("ReplicationPackage::isPurgeOk",
                                                           Connection.ServerName + ": PurgeNotOK",
                                                           string.Format("{0}/{1}-{2}/{3}-{4}/{5}", State, LocalStatus,
                                                                         Connection.AlertState, Connection.AlertStatus,
                                                                         Connection.RemoteState,
                                                                         Connection.RemoteStatus));
                        purgeOK = false;
                        if (Connection.IsAlertNeeded)
                            MarkPackageAttentionNeeded(false, true);
                        if (Connection.IsConfirmationNeeded)
                            Connection.MarkConfirmationNeeded(false);
                    }
                }
            }
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::isPurgeOK", "End");
            return (purgeOK);
        }

        internal bool isDeleteOK(List<PackageStatus> FilteredGlobalStatuses)
        {
            return FilteredGlobalStatuses.Contains(RollupStatus);
        }

        /// <summary>
        /// Removes files and queue items first; when events live in a different database than the
        /// package, the copy there is deleted with errors ignored; then the base row is deleted.
        /// </summary>
        internal override void deleteInternal()
        {
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::deleteInternal", "Start");
            deleteFiles();
            string EventsName = string.Empty;
            try
            {
                EventsName = EventsDatabase.Name;
            }
            catch (KeyNotFoundException)
            {
            }
            if (!string.IsNullOrEmpty(_connectionEventsLocation) &&
                EventsName != ReplicatorDatabase.Name)
            {
                try
                {
                    EventsDatabase.ReplicationPackages[PackageID].Delete();
                }
                catch
                {
                }
            }
            base.deleteInternal();
            if (GeneralSettings.TraceVerbose)
                GeneralSettings.TraceExecution("ReplicationPackage::deleteInternal", "End");
        }

        /// <summary>
        /// Deletes the connections' queue items, then files named &lt;PackageID&gt;* in the
        /// PackageData folder and &lt;PackageID&gt;*&lt;QueueItemExtension&gt; zips in
        /// PackageDataPath; failures are ignored so cleanup continues.
        /// </summary>
        internal void deleteFiles()
        {
            string[] files = null;

            foreach (PackageConnection Connection in PackageConnections)
            {
                if (Connection.QueueItem != null)
                {
                    try
                    {
                        Connection.QueueItem.Delete();
                    }
                    catch
                    {
                    }
                }
            }

            try
            {
                files = System.IO.Directory.GetFiles(PublishServer.PackageDataPath + "PackageData", PackageID + "*.*");
            }
            catch
            {
            }
            if (files != null)
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }

            try
            {
                files = System.IO.Directory.GetFiles(PublishServer.PackageDataPath,
                                           PackageID + "*" + Replicator.Settings.GeneralSettings.QueueItemExtension);
            }
            catch
            {
            }
            if (files != null)
                foreach (string file in files)
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch
                    {
                    }
                }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="AlertState"></param>
        /// <param name="AlertStatus"></param>
        /// <param name="AlertPackageData"></param>
        public void ClearPackageAlertedState(short AlertState, short AlertStatus, short AlertPackageData)
        {
            ReplicationPackagesDAL rDAL = new ReplicationPackagesDAL(Replicator, ReplicatorDatabase);
            using (rDAL)
            {
                rDAL.ClearPackageAlertStatus(VirtualServerId, PackageID, AlertState, AlertStatus, AlertPackageData);
            }
        }

        /// <summary>
        /// The package is passed to ReplicationBinaryFormatter.Create as its construction argument,
        /// and the streaming context is Persistence.
        /// </summary>
        private static IFormatter createFormatter(ReplicationPackage Package)
        {
            IFormatter Formatter = ReplicationBinaryFormatter.Create(new object[] { Package });
            Formatter.Context = new StreamingContext(StreamingContextStates.Persistence);
            return Formatter;
        }

        internal static ReplicationPackage deserializeBinary(string PackageFolder, ReplicationPackage Package)
        {
            ReplicationPackage deserializedPackage = null;
            // Runs under SPSecurity.RunWithElevatedPrivileges, so the file is read with the
            // application pool identity's rights.
            SPSecurity.RunWithElevatedPrivileges(
                delegate()
                    {
                        FileStream Reader = null;
                        Exception fileOpenException = null;
                        for (int ioRetryCount = 0; ioRetryCount < MAX_RETRY_COUNT; ioRetryCount++)
                        {
                            fileOpenException = null;
                            try
                            {
                                Reader = new FileStream(PackageFolder + Package.MetaDataFileName, FileMode.Open);
                                IFormatter Formatter = createFormatter(Package);
                                // After deserializing, the bit bucket is pointed at <PackageID>
                                // files in PackageFolder and controller events get their package
                                // reference.
                                deserializedPackage = (ReplicationPackage)Formatter.Deserialize(Reader);
                                deserializedPackage.BitBucket.setFileLocation(Package.PackageID.ToString(), PackageFolder, FileAccess.ReadWrite, true, false);
                                deserializedPackage.PostDeserialize();
                                break;
                            }
                            catch (IOException Fnfe)
                            {
                                fileOpenException = Fnfe;
                            }
                            finally
                            {
                                if (Reader != null)
                                    Reader.Close();
                            }
                            Thread.Sleep(5000);
                        }
                        if (fileOpenException != null)
                            throw fileOpenException;
                    }
                    );
            return deserializedPackage;
        }

		/// <summary>
		/// Loads and possibly validates the XML, picks the minimal or full surrogate from the root
		/// namespace, then sets the file location, publish server, replicator and the caller
		/// package's Format on the new instance.
		/// </summary>
		internal static ReplicationPackage deserializeXML(PublishServer PublishServer, string PackageFolder, ReplicationPackage ReplicationPackage)
		{
		    ReplicationPackage Package = new ReplicationPackage();

            XmlDocument XmlDoc = loadPackageXML(PackageFolder, ReplicationPackage);

			IEntityXmlSerilizationSurrogate xmlSurrogate = null;
			if (XmlDoc.DocumentElement.NamespaceURI == MIN_NAMESPACE)
			{
				xmlSurrogate = new ReplicationPackageXmlMinimalSurrogate(); 
			}
			else if (XmlDoc.DocumentElement.NamespaceURI == ReplicationPackage.BRABEFEN_REPLICATOR_NAMESPACE)
			{
				xmlSurrogate = new ReplicationPackageXmlFullSurrogate();
			}

			Package = (ReplicationPackage)xmlSurrogate.loadXML(XmlDoc.DocumentElement, true, null);

			Package.BitBucket.setFileLocation(ReplicationPackage.PackageID.ToString(), PackageFolder, FileAccess.ReadWrite, true, true);
			Package.PublishServer = PublishServer;
            Package.Replicator = PublishServer.Replicator;
            Package.Format = ReplicationPackage.Format;

            Package.Events.rebuildParentChain(Package);

			return Package;
		}


        internal static XmlDocument loadPackageXML(string PackageFolder, ReplicationPackage ReplicationPackage)
        {
			//  Load the entire XML Field
        	XmlDocument XmlDoc = new XmlDocument();

			XmlReaderSettings settings = new XmlReaderSettings();
			// Outbound packages are validated always; inbound ones when
			// InboundFileFormatValidation is on. Validation happens while reading through
			// XmlReaderSettings and again on the loaded document with the surrogate's schema
			// added.
			bool validateSchema = ReplicationPackage.Direction == ReplicationDirection.Outbound || ReplicationPackage.Replicator.Settings.GeneralSettings.InboundFileFormatValidation;
			if (validateSchema)
			{
				settings.ValidationType = ValidationType.Schema;
				settings.Schemas = ReplicationPackage.XmlSchema;
			}
			settings.IgnoreWhitespace = true;
			using (XmlReader reader = XmlReader.Create(PackageFolder + ReplicationPackage.MetaDataFileName, settings))
            {
				XmlDoc.Load(reader);
				if (validateSchema)
				{
					if (XmlDoc.DocumentElement.NamespaceURI == BRABEFEN_REPLICATOR_NAMESPACE)
					{
						ReplicationPackageXmlFullSurrogate fullSurrogate = new ReplicationPackageXmlFullSurrogate();
						XmlDoc.Schemas.Add(fullSurrogate.XmlSchema);
					}
					else if (XmlDoc.DocumentElement.NamespaceURI == MIN_NAMESPACE)
					{
						ReplicationPackageXmlMinimalSurrogate minimalSurrogate = new  ReplicationPackageXmlMinimalSurrogate();
						XmlDoc.Schemas.Add(minimalSurrogate.XmlSchema);
					}
					XmlDoc.Validate(ValidationEventHandler);
				}
			}
			return XmlDoc;
        }

        private static void ValidationEventHandler(object sender, ValidationEventArgs args)
        {
            // Warnings are fatal too, so a schema warning fails the load.
            if (args.Severity == XmlSeverityType.Warning || args.Severity == XmlSeverityType.Error)
				ReplicatorException.ThrowException(ResourceText.GetString("PACKAGE_VALIDATION_ERROR", args.Message), false);
        }

        // <summary>
        // Create a zip file containing the specified files
        // </summary>
        internal List<PackageDataState> createAdaptiveZipFiles(Server AdaptiveServerTemplate, bool CompressZips, string Password, bool Recreate)
        {
            // Requests every PackageDataState value, so each case of the worker is tried.
            return createAdaptiveZipFiles(Enum.GetValues(typeof(PackageDataState)), CompressZips, Password, Recreate);
        }

        // <summary>
        // Create a zip file containing the specified files
        // </summary>
		internal List<PackageDataState> createAdaptiveZipFiles(IEnumerable RequestedPackageDataStates, bool CompressZips, string Password, bool Recreate)
        {
            // Builds one zip per requested piece in PackageDataPath: LDC, Attributes and LDC_New
            // as <PackageID><state number><ext>, Adaptive_10_Local as <PackageID><ext>. An
            // existing zip is kept unless Recreate is set. A built or existing piece adds its flag
            // to DataState; pieces that cannot be built are returned as missing, and other values
            // are ignored.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createAdaptiveZipFiles", "Start");

            List<PackageDataState> missingStates = new List<PackageDataState>();

            bool stateChanged = false;
            string outFile = string.Empty;

			foreach (PackageDataState state in RequestedPackageDataStates)
            {
                switch (state)
                {
                    case PackageDataState.LDC:
                        outFile = PublishServer.PackageDataPath + PackageID + ((short)PackageDataState.LDC);
                        stateChanged = File.Exists(outFile + Replicator.Settings.GeneralSettings.QueueItemExtension);
                        // LDC zips the bit bucket's storage files after loading the manifest; a
                        // missing manifest or file leaves it missing. Binary packages store the
                        // files under TargetFileName inside the zip.
                        if (Recreate || !stateChanged)
                        {
                            if (BitBucketDataNeeded)
                            {
                                List<ZipFileDetails> sourceFiles = new List<ZipFileDetails>();
                                bool everythingIsReady = loadBitBucketManifest();

                                if (BitBucket.PrefixedStorageFiles.Count > 0)
                                {
                                    foreach (string s in BitBucket.PrefixedStorageFiles)
                                    {
                                        if (!File.Exists(PackageFolder + s))
                                        {
                                            everythingIsReady = false;
                                            break;
                                        }

                                        ZipFileDetails zf = new ZipFileDetails();
                                        if (ReplicationMap.Family.PackageFileFormat == PackageFormat.Binary)
                                        {
                                            zf.TargetName = TargetFileName;
                                        }
                                        else
                                        {
                                            zf.TargetName = s;
                                        }
                                        zf.FilePath = PackageFolder + s;
                                        sourceFiles.Add(zf);
                                    }
                                }
                                if (everythingIsReady)
                                {
                                    ZipHelper.zipFiles(sourceFiles, outFile, Password,
                                                       Replicator.Settings.GeneralSettings.QueueItemExtension, CompressZips, true);
                                    stateChanged = true;
                                }
                            }
						} 
                        if (stateChanged)
                        {
                            DataState = DataState | PackageDataState.LDC;
                        }
                        else
                        {
                            missingStates.Add(PackageDataState.LDC);
                        }
                        break;
                    case PackageDataState.Attributes:
                        outFile = PublishServer.PackageDataPath + PackageID + ((short)PackageDataState.Attributes);
                        stateChanged = File.Exists(outFile + Replicator.Settings.GeneralSettings.QueueItemExtension);
                        if (Recreate || !stateChanged)
                        {
                            // An empty metadata file throws instead of counting as missing.
                            if (File.Exists(PackageFolder + MetaDataFileName))
                            {
                                FileInfo fi = new FileInfo(PackageFolder + MetaDataFileName);
								if (fi.Length == 0)
								{
								    throw new ReplicatorException(string.Format("Unable to create Package file '{0}'", MetaDataFileName));
								}
                                ZipHelper.zipFile(MetaDataFileName, PackageFolder + MetaDataFileName, outFile, Password, Replicator.Settings.GeneralSettings.QueueItemExtension, CompressZips, true);
                                stateChanged = true;
                            }
                        }
                        if (stateChanged)
                        {
                            DataState = DataState | PackageDataState.Attributes;
                        }
                        else
                        {
                            missingStates.Add(PackageDataState.Attributes);
                        }
                        break;
                    case PackageDataState.LDC_New:
                        outFile = PublishServer.PackageDataPath + PackageID + ((short)PackageDataState.LDC_New);
                        stateChanged = File.Exists(outFile + Replicator.Settings.GeneralSettings.QueueItemExtension);
                        if (Recreate || !stateChanged)
                        {
                            // LDC_New needs the need-list file and adds the LDC data file when
                            // present; an empty file of either kind throws.
                            if (File.Exists(PackageFolder + LDCNeedListFileName))
                            {
                                List<ZipFileDetails> attrBlocks = new List<ZipFileDetails>();
                                FileInfo fi = new FileInfo(PackageFolder + LDCNeedListFileName);
								if (fi.Length == 0)
								{
									throw new ReplicatorException(string.Format("Unable to create Package file '{0}'", LDCNeedListFileName));
								}
								ZipFileDetails attrFld = new ZipFileDetails();
                                attrFld.TargetName = LDCNeedListFileName;
                                attrFld.FilePath = PackageFolder + LDCNeedListFileName;
                                attrBlocks.Add(attrFld);
                                if (File.Exists(PackageFolder + LDCDataFileName))
                                {
                                    fi = new FileInfo(PackageFolder + LDCDataFileName);
									if (fi.Length == 0)
									{
										throw new ReplicatorException(string.Format("Unable to create Package file '{0}'", LDCDataFileName));
									}
									ZipFileDetails dataFld = new ZipFileDetails();
                                    dataFld.TargetName = LDCDataFileName;
                                    dataFld.FilePath = PackageFolder + LDCDataFileName;
                                    attrBlocks.Add(dataFld);
                                }
                                ZipHelper.zipFiles(attrBlocks, outFile,
                                                   Password,
                                                   Replicator.Settings.GeneralSettings.QueueItemExtension, CompressZips, true);
                                stateChanged = true;
                            }
                        }
                        if (stateChanged)
                        {
                            DataState = DataState | PackageDataState.LDC_New;
                        }
                        else
                        {
                            missingStates.Add(PackageDataState.LDC_New);
                        }
                        break;
                    case PackageDataState.Adaptive_10_Local:
                        outFile = PublishServer.PackageDataPath + PackageID;
                        stateChanged = File.Exists(outFile + Replicator.Settings.GeneralSettings.QueueItemExtension);
                        if (Recreate || !stateChanged)
                        {
                            // Bundles the metadata with the bit bucket files; when bit bucket data
                            // is needed but no file is listed or a listed file is absent, the zip
                            // is not built and the piece is reported missing.
                            List<ZipFileDetails> sourceFiles = new List<ZipFileDetails>();

                            // Only add metadata and remote bitbucket if remote has loaded
                            // the local bitbucket.
                            if (File.Exists(PackageFolder + MetaDataFileName))
                            {
                                ZipFileDetails metaDataFileDetails = new ZipFileDetails();
                                metaDataFileDetails.TargetName = MetaDataFileName;
                                metaDataFileDetails.FilePath = PackageFolder + MetaDataFileName;
                                sourceFiles.Add(metaDataFileDetails);
                                bool everythingIsReady = true;

                                if (BitBucketDataNeeded)
                                {
                                    if (BitBucket.IsLoadingNeeded)
                                    {
                                        FileInfo fi = new FileInfo(PackageFolder + BitBucketFileName);
                                        if (fi.Exists)
                                        {
                                            XmlDocument xmlBB = new XmlDocument();
                                            xmlBB.XmlResolver = null;
                                            xmlBB.Load(PackageFolder + BitBucketFileName);
                                            BitBucket.loadXML(xmlBB.DocumentElement);
                                        }
                                    }
                                    if (BitBucket.PrefixedStorageFiles.Count > 0)
                                    {
                                        foreach (string s in BitBucket.PrefixedStorageFiles)
                                        {
                                            if (!File.Exists(PackageFolder + s))
                                            {
                                                everythingIsReady = false;
                                                break;
                                            }

                                            metaDataFileDetails = new ZipFileDetails();
                                            if (ReplicationMap.Family.PackageFileFormat == PackageFormat.Binary)
                                            {
                                                metaDataFileDetails.TargetName = TargetFileName;
                                            }
                                            else
                                            {
                                                metaDataFileDetails.TargetName = s;
                                            }
                                            metaDataFileDetails.FilePath = PackageFolder + s;
                                            sourceFiles.Add(metaDataFileDetails);
                                        }
                                    }
                                    else
                                        everythingIsReady = false;
                                }

                                if (everythingIsReady)
                                {
                                    ZipHelper.zipFiles(sourceFiles, outFile,
                                                       Password,
                                                       Replicator.Settings.GeneralSettings.QueueItemExtension, CompressZips, true);
                                    stateChanged = true;
                                }
                            }
                        }
                        if (stateChanged)
                        {
                            DataState = DataState | PackageDataState.Adaptive_10_Local;
                        }
                        else
                        {
                            missingStates.Add(PackageDataState.Adaptive_10_Local);
                        }
                        break;
                }
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createAdaptiveZipFiles", "End");
            return missingStates;
        }

        /// <summary>
        /// Loads the manifest when the bit bucket reports loading is needed; a missing file or a
        /// KeyNotFoundException returns false, while other load errors propagate. When no loading
        /// is needed it returns true.
        /// </summary>
        private bool loadBitBucketManifest()
        {
            bool isLoaded = true;
            if (BitBucket.IsLoadingNeeded)
            {
                try
                {
                    FileInfo fi = new FileInfo(PackageFolder + BitBucketFileName);
                    if (fi.Exists)
                    {
                        XmlDocument xmlBB = new XmlDocument();
                        xmlBB.XmlResolver = null;
                        xmlBB.Load(PackageFolder + BitBucketFileName);
                        BitBucket.loadXML(xmlBB.DocumentElement);
                    }
                    else
                    {
                        isLoaded = false;
                    }
                }
                catch (KeyNotFoundException)
                {
                    isLoaded = false;
                }
            }
            return isLoaded;
        }

        /// <summary>
        /// Builds the point-to-point zip named by the current queue item id. The metadata goes in
        /// under DirectMetaDataFileName and sets Attributes. With bit bucket files LDC is set: a DC
        /// server with local signatures sends the signatures instead of the files, uncompressed;
        /// other compressions send the files; no compression sends them uncompressed.
        /// </summary>
        internal void createPtPZipFiles(string Password)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createPtPZipFiles", "Start");

            ReplicationQueueItem QueueItem = CurrentPackageConnection.QueueItem;
            string zipFile = PublishServer.PackageDataPath + QueueItem.ID;

            bool compressZip = true;
            // Retry is allowed for infinite-retry servers or while RetryCount is below
            // MaxRetryCount: 2 of 5 allows it, 5 of 5 does not.
            bool allowRetry = QueueItem.Server.MaxRetryCount == Server.INFINITERETRYCOUNT || QueueItem.RetryCount < QueueItem.Server.MaxRetryCount;
            int totalFiles = 1;
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createPtPZipFiles", "BitBucketNeeded",
                                               BitBucketDataNeeded.ToString());
            if (BitBucketDataNeeded)
            {
                if (BitBucket.IsLoadingNeeded)
                {
                    XmlDocument BitBucketManifzstDoc = new XmlDocument();
                    BitBucketManifzstDoc.XmlResolver = null;
                    // When loading is needed the manifest must exist here; a missing file throws
                    // from Load.
                    BitBucketManifzstDoc.Load(PackageFolder + BitBucketFileName);
                    BitBucket.loadXML(BitBucketManifzstDoc.DocumentElement);
                }

                totalFiles += BitBucket.PrefixedStorageFiles.Count;
            }
            
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createPtPZipFiles", "BitBucketFileCound",
                                               BitBucket.PrefixedStorageFiles.Count);


            List<ZipFileDetails> sourceFiles = new List<ZipFileDetails>();
            ZipFileDetails transmissionFiles;


            transmissionFiles = new ZipFileDetails();
            transmissionFiles.TargetName = DirectMetaDataFileName;
            transmissionFiles.FilePath = PackageFolder + MetaDataFileName;
            sourceFiles.Add(transmissionFiles);
            DataState = DataState | PackageDataState.Attributes;

            if (totalFiles > 1)
            {
                DataState = DataState | PackageDataState.LDC;

                bool addBitBucketFiles = true;
                Server.CompressionScheme compression = QueueItem.Server.Compression;
                if (compression != Server.CompressionScheme.None)
                {
                    if (compression == Server.CompressionScheme.DC && File.Exists(PackageFolder + LocalRDCSignaturesFileName))
                    {
                        transmissionFiles = new ZipFileDetails();
                        transmissionFiles.TargetName = RemoteRDCSignaturesFileName;
                        transmissionFiles.FilePath = PackageFolder + LocalRDCSignaturesFileName;
                        sourceFiles.Add(transmissionFiles);
                        compressZip = false;
                        DataState = DataState | PackageDataState.Attributes_RDC;

                        //Set the package size
                        long transmissionPkgSize = 0;
                        foreach (ZipFileDetails sourceFile in sourceFiles)
                        {
                            if (File.Exists(sourceFile.FilePath))
                                transmissionPkgSize = transmissionPkgSize + new FileInfo(sourceFile.FilePath).Length;
                        }

                        PackageSize = transmissionPkgSize;
                        addBitBucketFiles = false;
                    }
                }
                else
                {
                    compressZip = false;
                }

                if (addBitBucketFiles)
                {
                    foreach (string filename in BitBucket.PrefixedStorageFiles)
                    {
                        transmissionFiles = new ZipFileDetails();
                        if (ReplicationMap.Family.PackageFileFormat == PackageFormat.Binary)
                        {
                            transmissionFiles.TargetName = RemoteBitBucketFileName;
                        }
                        else
                        {
                            // Non-binary files are renamed by replacing their first 36 characters,
                            // the length of Guid.ToString(), with the queue item id.
                            transmissionFiles.TargetName =  CurrentPackageConnection.QueueItem.ID.ToString() + filename.Substring(36);
                        }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("ReplicationPackage::createPtPZipFiles", "File To Zip",
                                                           string.Format("{0} - {1}", filename,
                                                                         sourceFiles[sourceFiles.Count - 1].TargetName));
                        transmissionFiles.FilePath = PackageFolder + filename;
                        sourceFiles.Add(transmissionFiles);
                    }
					// Package size is set to the bit bucket's total storage size, without the
					// metadata.
					PackageSize = BitBucket.TotalStorageSize;
                }
            }

            ZipHelper.zipFiles(sourceFiles, zipFile, Password,
                               Replicator.Settings.GeneralSettings.QueueItemExtension, compressZip, allowRetry);
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationPackage::createPtPZipFiles", "End");
        }



        public XmlSchemaSet XmlSchema
        {
            get
            {
                // Built on first read from the Format at that time and cached.
                if (_xmlSchemaSet == null)
                {
                    _xmlSchemaSet = new XmlSchemaSet();
                    if (Format == PackageFormat.XML_Minimal)
                    {
                        addNamespace(MIN_NAMESPACE, ReplicationPackage.REPLICATOR_PACKAGE_MIN_XSD);
                    }
                    else
                    {
                        addNamespace(ReplicationPackage.BRABEFEN_ENTITIES_NAMESPACE, ReplicationPackage.REPLICATOR_PACKAGE_FULL_XSD);
                        addNamespace(ReplicationPackage.BRABEFEN_REPLICATOR_NAMESPACE, ReplicationPackage.BRABEFEN_REPLICATOR_XSD);
                    }
                }
                return _xmlSchemaSet;
            }
        }

        public Version RepositoryVersion { get; internal set; }

        public string RepositoryPlatform { get; internal set; }

        private void addNamespace(string namespcace, string xsdName)
        {
            try
            {
                // Looks next to the executing assembly, then in its "XML Schemas" subfolder; a
                // FileNotFoundException becomes REPLICATOR_PACKAGE_SCHEMA_FILE_MISSING.
                string xsdFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), xsdName);
                if (!File.Exists(xsdFilename))
                {
                    xsdFilename = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "XML Schemas");
                    xsdFilename = Path.Combine(xsdFilename, xsdName);
                }
                _xmlSchemaSet.Add(namespcace, xsdFilename);
            }
            catch (FileNotFoundException fnfe)
            {
                ReplicatorException.ThrowException(ResourceText.GetString("REPLICATOR_PACKAGE_SCHEMA_FILE_MISSING", fnfe.Message), ReplicatorException.Level.Error);
            }
        }

		public string Url
		{
			get;
			set;
		}

	    [NonSerialized]
	    private IEntity[] _childContainers;

		public IEntity[] ChildContainers
		{
			get
			{
			    return _childContainers;
			}
			set
		    {
		        _childContainers = value;
			}
		}

		/// <summary>
		/// Int32.MinValue means no locale; the checks for values above 0 in preSerialize and Apply
		/// skip culture changes for it.
		/// </summary>
		private int _uiLocale = Int32.MinValue;

		/// <summary>
		/// UI locale used while processing the package.
		/// </summary>
		public int UILocale
		{
			get { return _uiLocale; }
			set { _uiLocale = value; }
		}

        /// <summary>
        /// Runs after binary deserialization and re-parents the restored events to this instance;
        /// reading Events creates a collection if the stream carried none.
        /// </summary>
        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            Events.rebuildParentChain(this);
        }

		#endregion new methods
		#region enums
		/// <summary>
		/// 
		/// </summary>
		public enum PackageState
        {
            /// <summary>
            /// 
            /// </summary>
            Invalid = -100,
            /// <summary>
            /// 
            /// </summary>
            PreProcess = -4,
            /// <summary>
            /// 
            /// </summary>
            Unknown = -3,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Replication Not Needed")]
            ReplicationNotNeeded = -2,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Missing Package")]
            Missing = -1,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("New Package")]
            New = 0,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Waiting to Extract")]
            Extract = 1,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Accepted Package")]
            Accepted = 2,
            /// <summary>
            /// This nested enum is the type GetObjectData writes for _state and the deserialization
            /// constructor reads back, both through numeric casts to and from the interface state.
            /// </summary>
            [StringValue("Building Package")]
            Building = 3,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Package Built")]
            Built = 4,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Received Package")]
            Received = 5,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Applying Package")]
            Applying = 6,
            /// <summary>
            /// 
            /// </summary>
            [StringValue("Package Applied")]
            Applied = 7,
        }
        #endregion enums
	}
}
