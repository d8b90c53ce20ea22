/*
 * Holds one replication queue entry: a data row that tracks one package's transfer to or from one
 * server, plus the files, need lists and archives that transfer uses. Subclasses chosen by Create
 * drive the work through Process and Restart, and call the Mark methods here to move the row's
 * State and Status and to save it. Each Mark method changes the row, then calls Update, which
 * reaches saveState, updateDataRepository, HandlerRowErrors and postUpdate to write the row and
 * refresh the cached status date. Lazy caches for the server, package connection, publish server,
 * package location and need list are filled on first access, and some retry paths clear the server
 * cache so it is rebuilt. Files live under the publish server's package data path; the package
 * metadata is written under a named mutex per package and direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using Brabefen;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Transports;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Replicator.XmlSerialization.XmlFull;
using Brabefen.Replicator.XmlSerialization.XmlMinimal;
using Microsoft.SharePoint;
using Microsoft.RDC;
using Microsoft.Win32;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.Serialization;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.Databases;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Abstract base for outbound and inbound queue items; row access goes through the typed Row
    /// property, which casts the inherited row field.
    /// </summary>
    public abstract class ReplicationQueueItem : DatabaseBaseObject
    {
        #region private & protected member declarations

        /// <summary>
        /// Built on first read of PackageInfo from this item and its package connection; it is not
        /// serialized with the item.
        /// </summary>
        [NonSerialized]
        private PackageInfo _packageInfo;

        /// <summary>
        /// When true, saveState stamps a fresh UTC StatusDate on every modified save. saveState
        /// sets it back to true after each save, so clearing it affects only the next save.
        /// </summary>
        [NonSerialized]
        private bool _autoModifyStatusDate = true;

        /// <summary>
        /// Read by HandlerRowErrors: when true, row errors on a Modified row throw; when false they
        /// are accepted silently. Errors on Added rows throw either way.
        /// </summary>
        [NonSerialized]
        private bool _failOnUpdate = true;

        /// <summary>
        /// Cached by PackageConnection from the package's connections, looked up by this item's
        /// ServerID.
        /// </summary>
        private PackageConnection _packageConnection;
        /// <summary>
        /// Cached server for this item. MarkError, the waiting methods and MarkDownloadRetry set it
        /// to null so the next Server read rebuilds it from PublishServer.Servers with fresh
        /// settings.
        /// </summary>
        protected Server _server;
        /// <summary>
        /// Cached database that holds the package; see PackageLocation for how the row value picks
        /// it.
        /// </summary>
        private ReplicatorDatabase _packageLocation = null;
        protected PublishServer _publishServer = null;
        /// <summary>
        /// Cache for FileNameFull; the FileName setter empties it so the extension is joined to the
        /// new name on the next read.
        /// </summary>
        private string _fileNameFull = string.Empty;
        /// <summary>
        /// State the row had when this object was built. MarkError with Retry writes it back to the
        /// row, so a retried item returns to the state it was loaded in.
        /// </summary>
        private ReplicationQueueItemState _previousState = ReplicationQueueItemState.Invalid;
        /// <summary>
        /// Status date as loaded, or as saved by the last successful update (see postUpdate).
        /// saveState copies it into Row.ExistingStatusDate, so the row carries the previous date
        /// next to the new one.
        /// </summary>
        private DateTime _existingStatusDate = DateTime.MinValue;
        protected ReplicationPackage _replicationPackage;
        /// <summary>
        /// Lazily loaded need list; clearRDCNeedList disposes it and sets it to null.
        /// </summary>
        protected ReplicatorNeedList _rdcNeedList;
        /// <summary>
        /// Named mutex built by SerializationMutex on first use and kept for the item's lifetime.
        /// </summary>
        private Mutex _serializationMutex;
        /// <summary>
        /// A server MaxRetryCount equal to this value means no retry limit; each retry check
        /// accepts it next to RetryCount &lt;= MaxRetryCount.
        /// </summary>
        internal const int INFINITERETRYCOUNT = -1;
        /// <summary>
        /// One archive entry for zipFiles: TargetName is the entry name inside the zip, FilePath
        /// the file on disk whose bytes are written.
        /// </summary>
        protected internal struct ZipFileDetails
        {
            public string TargetName;
            public string FilePath;
        }

        #endregion

        #region Constructor

        /// <summary>
        /// Each subclass supplies its package. Many members here read it, and Server and
        /// setTemplateServer catch KeyNotFoundException from it.
        /// </summary>
        public abstract ReplicationPackage ReplicationPackage { get; }

        #region Constructor/Destructors

        /// <summary>
        /// Records the status date and state the row had when loaded. The date goes both to the
        /// field and back into the row's ExistingStatusDate column, so a save made before any
        /// update still carries the loaded date.
        /// </summary>
        public ReplicationQueueItem(BaseCollection ParentCollection, DataRow Row, bool bNewDSRow) : base(ParentCollection, Row, bNewDSRow)
        {
            _existingStatusDate = this.Row.StatusDate;
            this.Row.ExistingStatusDate = _existingStatusDate;

            _previousState = (ReplicationQueueItemState)this.Row.State;
        }

        bool _disposed = false;

        /// <summary>
        /// Only drops the package reference; the need list and mutex are not touched here. The
        /// guard makes a second call do nothing beyond setting the flag again.
        /// </summary>
        protected override void Dispose(bool Disposing)
        {
            if (!_disposed)
            {
                if (Disposing)
                {
                    if (_replicationPackage != null)
                        _replicationPackage = null;
                }
            }
            _disposed = true;
        }
        #endregion

        #endregion

        #region Internal Properties

        internal Lorvevex.Replicator.BusinessEntities.ReplicationQueueItemsDS.ReplicationQueueItemsRow Row
        {
            get
            {
                return (Lorvevex.Replicator.BusinessEntities.ReplicationQueueItemsDS.ReplicationQueueItemsRow)this.row;
            }
        }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Runs the base save, then for modified rows writes the previous status date next to a new
        /// UTC StatusDate. Unmodified or added rows keep their dates. The auto flag is reset after
        /// each modified save, so a suppressed stamp lasts for one save only.
        /// </summary>
        internal override void saveState(bool UpdateChildren)
        {
            base.saveState(UpdateChildren);

            if (Row.RowState == DataRowState.Modified)
            {
                Row.ExistingStatusDate = _existingStatusDate;
                if (_autoModifyStatusDate)
                {
                    Row.StatusDate = DateTime.UtcNow;
                }
                _autoModifyStatusDate = true;
            }
        }

        internal bool FailOnUpdate
        {
            get
            {
                return _failOnUpdate;
            }
            set
            {
                _failOnUpdate = value;
            }
        }

        /// <summary>
        /// Called by updateDataRepository with true once the data layer reports success. An added
        /// row with errors always throws; a modified row throws only when FailOnUpdate is set.
        /// Otherwise the row's changes are accepted, except on a detached row. When the exception
        /// is thrown, AcceptChanges is not reached and the row keeps its pending changes.
        /// </summary>
        internal override void HandlerRowErrors(bool ThrowExceptionOnError)
        {
            base.HandlerRowErrors(ThrowExceptionOnError);

            if (Row.HasErrors && ThrowExceptionOnError)
            {
                if (Row.RowState == DataRowState.Added || (Row.RowState == DataRowState.Modified && FailOnUpdate))
                    throw new ReplicatorException(ResourceText.GetString("ERROR_ADDING_QUEUEITEM", Row.ID, Row.RowError));
            }
            if (row.RowState != DataRowState.Detached)
            {
                Row.AcceptChanges();
            }
        }

        /// <summary>
        /// After a save that is not a delete, the date just written becomes the previous date for
        /// the next save, so successive saves chain their status dates.
        /// </summary>
        internal override void postUpdate(bool UpdateChildren)
        {
            base.postUpdate(UpdateChildren);

            if (!this.IsDeletePending)
            {
                _existingStatusDate = StatusDate;
            }
        }

        #endregion

        #region Public Properties 

        public Guid ID
        {
            get { return this.Row.ID; }
        }

        public Guid PackageID
        {
            get { return this.Row.PackageID; }
        }

        /// <summary>
        /// Built on first read and cached; it also reads PackageConnection, which in turn needs
        /// ReplicationPackage.
        /// </summary>
        public PackageInfo PackageInfo
        {
            get
            {
                if (_packageInfo == null)
                    _packageInfo = new PackageInfo(this, this.PackageConnection);
                return _packageInfo;
            }
        }

        public Guid VirtualServerID
        {
            get { return this.Row.VirtualServerID; }
            set { this.Row.VirtualServerID = value; }
        }

        /// <summary>
        /// Looks up the connection for this item's server in the package's connections on first
        /// read. MarkError, MarkWaitingForData and others test for null, so a missing connection is
        /// expected.
        /// </summary>
        public PackageConnection PackageConnection
        {
            get
            {
                if (_packageConnection == null)
                    _packageConnection = this.ReplicationPackage.PackageConnections.GetByServerId(this.ServerID);
                return _packageConnection;
            }
        }

        public int ServerID
        {
            get { return this.Row.ServerID; }
        }

        public string ServerName
        {
            get { return this.Server.Name; }
        }

        /// <summary>
        /// The first read takes the server from the publish server's list by ServerID, attaches the
        /// group's template server, and copies the classification's UseSecondaryUrl onto it. A
        /// package without a classification (KeyNotFoundException) leaves UseSecondaryUrl as the
        /// server list had it. The setter writes the new server's ID into the row and reapplies the
        /// template.
        /// </summary>
        public Server Server
        {
            get
            {
                if (_server == null)
                {
                    _server = PublishServer.Servers[ServerID];
                    setTemplateServer();
                    IClassification classification = null;
                    try { classification = ReplicationPackage.Classification; }
                    catch (KeyNotFoundException) { }
                    if (classification != null)
                    {
                        _server.UseSecondaryUrl = classification.UseSecondaryUrl;
                    }
                }
                return _server;
            }
            internal set
            {
                _server = value;
                Row.ServerID = value.ServerID;
                setTemplateServer();
            }
        }

        /// <summary>
        /// Walks the package history in order and keeps the server of the last CompleteTransfer
        /// event. With no such event, the item's own server is returned. Example: events
        /// CompleteTransfer(A), Error(B), CompleteTransfer(C) give C.
        /// </summary>
        public Server LastTransferServer
        {
            get
            {
                Server server = Server;

                foreach (PackageHistoryEvent historyEvent in this.ReplicationPackage.PackageHistory)
                {
                    if (historyEvent.HistoryEventType == PackageHistoryEvent.EventType.CompleteTransfer)
                    {
                        server = historyEvent.Server;
                    }
                }

                return server;
            }
        }

        /// <summary>
        /// Attaches the replication group's template server to the cached server, and skips it when
        /// the template is the server itself. Nothing happens when the server is not cached or the
        /// package is missing. Any failure finding the group is swallowed, so the server then keeps
        /// whatever template it already had.
        /// </summary>
        private void setTemplateServer()
        {
            ReplicationPackage package = null;
            try { package = this.ReplicationPackage; }
            catch (KeyNotFoundException) { }

            if ((_server != null) && (package != null))
            {
                try
                {
                    ReplicationGroup replicationGroup = this.PublishServer.ReplicationGroups[this.ReplicationPackage.ReplicationMapFamily.ReplicationGroupName];
                    Server templateServer = replicationGroup.TemplateServer;
                    if (templateServer != null && templateServer.ServerID != this.Server.ServerID)
                    {
                        _server.TemplateServer = templateServer;
                    }
                }
                catch { }
            }
        }

        public Guid SiteID
        {
            get { return this.Row.SiteID; }
        }

        public Guid WebID
        {
            get { return this.Row.WebID; }
        }

        /// <summary>
        /// The setter writes only when the value changes, so the row is not marked modified by a
        /// no-op set; Priority does the same.
        /// </summary>
        public ReplicationDirection ReplicationDirection
        {
            get
            {
                return (ReplicationDirection)this.Row.ReplicationDirection;
            }
            internal set
            {
                if (this.Row.ReplicationDirection != (short)value)
                    this.Row.ReplicationDirection = (short)value;
            }
        }

        /// <summary>
        /// Read-only; it can differ from ReplicationDirection. MarkDownloadComplete flips the
        /// physical direction to Inbound when the logical direction is already Inbound.
        /// </summary>
        public ReplicationDirection LogicalDirection
        {
            get
            {
                return (ReplicationDirection)this.Row.LogicalDirection;
            }
        }

        public QueueItemPriority Priority
        {
            get
            {
                return (QueueItemPriority)this.Row.Priority;
            }
            internal set
            {
                if (this.Row.Priority != (short)value)
                    this.Row.Priority = (short)value;
            }
        }

        public long TotalPackageSize
        {
            get { return this.Row.TotalPackageSize; }
        }

        private void setFileCRC(long FileCRC)
        {
            this.Row.FileCRC = FileCRC;
        }

        public long FileCRC
        {
            get { return this.Row.FileCRC; }
        }

        /// <summary>
        /// Reading before a name is set throws a ReplicatorException. AcceptQueueItem,
        /// MarkReadyForExport, MarkExported and MarkDataBlockTransfer are the paths here that
        /// assign it.
        /// </summary>
        public string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(Row.FileName))
                    throw new ReplicatorException("Transfer filename has not been set.");
                return this.Row.FileName;
            }
            set
            {
                Row.FileName = value;
                _fileNameFull = string.Empty;
            }
        }

        /// <summary>
        /// FileName plus the configured queue item extension, cached until FileName changes.
        /// zipFiles appends the same extension to its target, so an archive written to
        /// PackageDataPath + FileName is found at PackageDataPath + FileNameFull.
        /// </summary>
        public string FileNameFull
        {
            get
            {
                if (string.IsNullOrEmpty(_fileNameFull))
                {
                    _fileNameFull = FileName + this.Replicator.Settings.GeneralSettings.QueueItemExtension;
                }
                return _fileNameFull;
            }
        }

        public long CurrentSize
        {
            get { return this.Row.CurrentSize; }
        }

        /// <summary>
        /// Requires an active transport connection. Then a FirewalledSender server qualifies in
        /// either direction, a FirewalledReceiver server never does, and any other mode qualifies
        /// only for Inbound items. Example: mode FirewalledReceiver with Inbound direction gives
        /// false.
        /// </summary>
        public bool IsActiveTransport
        {
            get
            {
                return Server.IsActiveTransportConnection
                    && (Server.ServerReplicationMode == ReplicationMode.FirewalledSender
                        || (Server.ServerReplicationMode != ReplicationMode.FirewalledSender
                            && Server.ServerReplicationMode != ReplicationMode.FirewalledReceiver
                            && ReplicationDirection == ReplicationDirection.Inbound));
            }
        }

        public long TotalTransferredSize
        {
            get { return this.Row.TotalTransferredSize; }
        }

        public short PercentTransfer
        {
            get { return this.Row.PercentTransfer; }
        }

        public ReplicationBITSType BITSJobType
        {
            get { return (ReplicationBITSType)this.Row.BITSJobType; }
        }

        public int BITSTimeRemaining
        {
            get { return this.Row.BITSTimeRemaining; }
        }

        public string EngineName
        {
            get { return this.Row.EngineName; }
            internal set { this.Row.EngineName = value; }
        }

        /// <summary>
        /// Joins the server's export URL and FileNameFull with a slash; UploadURL does the same
        /// with the import URL.
        /// </summary>
        public string DownloadURL
        {
            get
            {
                string tmpURL = string.Empty;
                return (Server.ExportUrl + "/" + FileNameFull);
            }
        }

        public string UploadURL
        {
            get { return Server.ImportUrl + "/" + FileNameFull; }
        }

        /// <summary>
        /// Both directions resolve to PackageFolder, so reading this may create that folder.
        /// </summary>
        public string SerializationLocation
        {
            get
            {
                string location = string.Empty;
                if (ReplicationDirection == ReplicationDirection.Inbound)
                {
                    location = PackageFolder;
                }
                else
                {
                    location = PackageFolder;
                }
                return location;
            }
        }

        public DateTime SerializationDate
        {
            get { return Row.SerializationDate; }
            set { Row.SerializationDate = value; }
        }

        public DateTime AcceptedDate
        {
            get { return Row.AcceptedDate; }
        }

        public ReplicationQueueItemState State
        {
            get { return (ReplicationQueueItemState)Row.State; }
        }

        public bool ContainsConflict
        {
            get { return Row.ContainsConflict; }
        }

        public string QueueSetName
        {
            get
            {
                return Row.QueueSetName;
            }
        }

        public short RetryCount
        {
            get { return Row.RetryCount; }
        }

        public ReplicationQueueItemStatus Status
        {
            get { return (ReplicationQueueItemStatus)Row.Status; }
        }

        /// <summary>
        /// Writes unless the current and new messages are both empty, so clearing an already empty
        /// message leaves the row unmodified. Any non-empty message is written, even if unchanged.
        /// </summary>
        protected void setStatusMessage(string StatusMessage)
        {
            if (Row.StatusMessage != StatusMessage || StatusMessage != string.Empty)
                Row.StatusMessage = StatusMessage;
        }

        public string StatusMessage
        {
            get { return Row.StatusMessage; }
        }

        public DateTime ExistingStatusDate
        {
            get { return _existingStatusDate; }
        }

        public DateTime StatusDate
        {
            get { return Row.StatusDate; }
        }

        public string PackageSequenceKey
        {
            get { return Row.PackageSequenceKey; }
            internal set { Row.PackageSequenceKey = value; }
        }

        public long PackageSequenceNumber
        {
            get { return Row.PackageSequenceNumber; }
            internal set { Row.PackageSequenceNumber = value; }
        }

        public string Name
        {
            get { return Row.Name; }
        }

        public Guid BITSJobID
        {
            get { return Row.BITSJobID; }
            set { Row.BITSJobID = value; }
        }

        public DateTime DownloadStartedDate
        {
            get { return Row.DownloadStartedDate; }
        }

        public DateTime DownloadCompletionDate
        {
            get { return Row.DownloadCompletionDate; }
        }

        public DateTime ApplyingDate
        {
            get { return Row.ApplyingDate; }
        }

        public DateTime AppliedDate
        {
            get { return Row.AppliedDate; }
        }

        public int EventCount
        {
            get { return Row.EventCount; }
        }

        public DateTime CreatedDate
        {
            get { return Row.CreatedDate; }
        }

        /// <summary>
        /// An empty or unreadable PackageLocation column selects the replicator config database. A
        /// non-empty value is looked up by ID among the publish server's databases; if that lookup
        /// fails the result is null and is not cached, so the lookup runs again on the next read.
        /// </summary>
        internal ReplicatorDatabase PackageLocation
        {
            get
            {
                if (_packageLocation == null)
                {
                    string databaseID = string.Empty;
                    try { databaseID = Row.PackageLocation; }
                    catch { }
                    if (databaseID.Length > 0)
                    {
                        try { _packageLocation = PublishServer.ReplicatorSharePointDatabases[databaseID]; }
                        catch { }
                    }
                    else
                    {
                        _packageLocation = this.Replicator.ReplicatorConnection.ReplicatorConfigDatabase;
                    }
                }
                return _packageLocation;
            }
        }

        protected void setIgnoreErrorEvents()
        {
            Row.IgnoreErrorEvents = true;
        }

        public bool IgnoreErrorEvents
        {
            get { return Row.IgnoreErrorEvents; }
        }

        public ReplicationQueue ReplicationQueue
        {
            get { return (ReplicationQueue)parentCollection; }
        }

        /// <summary>
        /// Taken from the owning queue on first read unless set; ReplicationQueue casts the parent
        /// collection, so the item must belong to a ReplicationQueue.
        /// </summary>
        public PublishServer PublishServer
        {
            get
            {
                if (_publishServer == null)
                    _publishServer = this.ReplicationQueue.PublishServer;
                return _publishServer;
            }
            internal set { _publishServer = value; }
        }

        /// <summary>
        /// PackageDataPath is joined by plain concatenation, so it must end in a separator. The
        /// folder is created on demand. An IOException is wrapped in a ReplicatorException with
        /// RetryAllowed set, so callers treat a missing or locked share as retryable.
        /// </summary>
        public string PackageFolder
        {
            get
            {
                string path = this.PublishServer.PackageDataPath + "PackageData\\";
                if (!System.IO.Directory.Exists(path))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    catch (IOException ex)
                    {
                        ReplicatorException ex2 = new ReplicatorException(string.Format("Unable to access path. '{0}'", path), ex);
                        ex2.RetryAllowed = true;
                        throw ex2;
                    }
                }
                return path;
            }
        }

        /// <summary>
        /// Seed file names are keyed by the queue item ID, not the package ID. Example: ID 1234...
        /// gives "1234....repSeed" and "1234....repSeedSig".
        /// </summary>
        protected string SeedFileName
        {
            get { return ID.ToString() + ".repSeed"; }
        }

        protected string SeedSigFileName
        {
            get { return ID.ToString() + ".repSeedSig"; }
        }

        /// <summary>
        /// Loaded on first read from the package's need list file in PackageFolder, or an empty
        /// list when that file is missing. A deserialize failure surfaces here. The setter replaces
        /// the cache without disposing the old list.
        /// </summary>
        public ReplicatorNeedList RDCNeedList
        {
            get
            {
                if (_rdcNeedList == null)
                {
                    if (File.Exists(PackageFolder + this.ReplicationPackage.RDCNeedListFileName))
                    {
                        _rdcNeedList = deserializeRDCNeedList(PackageFolder + this.ReplicationPackage.RDCNeedListFileName);
                    }
                    else
                    {
                        _rdcNeedList = new ReplicatorNeedList();
                    }
                }
                return _rdcNeedList;
            }
            set { _rdcNeedList = value; }
        }

        /// <summary>
        /// The mutex name combines a fixed prefix, the package ID and the replication direction. Only one thread
        /// at a time serializes a given package in a given direction, while outbound and inbound items of the same
        /// package, or items of different packages, can still be serialized at the same time.
        /// </summary>
        internal Mutex SerializationMutex
        {
            get
            {
                // The named mutex is a system object, so items in other processes on the same
                // machine that build the same name share it. It is created under the admin
                // identity, and the previous identity is restored in the finally block whether or
                // not creation succeeds.
                if (_serializationMutex == null)
                {
                    try
                    {
                        Replicator.Impersonator.ImpersonateAdmin();
                        _serializationMutex = new Mutex(false, "LorvevexReplicatorSerializationMutex" + PackageID.ToString() + ReplicationDirection);
                    }
                    catch { throw new ReplicatorException(ResourceText.GetString("ERR_CREATING_SERIALIZATION_MUTEX_PLZ_VERIFY_REP_SERVICE_CREDENTIALS")); }
                    finally { Replicator.Impersonator.RevertToPreviousIdentity(); }
                }
                return _serializationMutex;
            }
        }
        #endregion

        #region ReplicatorNeedList functions

        /// <summary>
        /// Overload that is not package focused: needs get no package IDs.
        /// </summary>
        protected ReplicatorNeedList generateNewNeedList(ReplicatorNeedList NeedList, SignatureManifest firstManifest, SignatureManifest secondManifest, bool AbsolutePath, bool DCCache)
        {
            return generateNewNeedList(NeedList, firstManifest, secondManifest, AbsolutePath, false, Guid.Empty, Guid.Empty, DCCache);
        }

        /// <summary>
        /// Builds a need list from two manifests and combines it with NeedList. A failure leaves
        /// the original list returned unchanged. A new list with a positive SourceByteCount is
        /// merged into an existing one; otherwise it replaces it. Whichever of the two inputs is
        /// not returned is disposed, so the caller must use only the result. Example: when
        /// mergeNeedList returns the new list itself (single Seed need), only the original is
        /// disposed.
        /// </summary>
        protected ReplicatorNeedList generateNewNeedList(ReplicatorNeedList NeedList, SignatureManifest firstManifest, SignatureManifest secondManifest, bool AbsolutePath, bool PackageFocused, Guid SourcePackageId, Guid SeedPackageId, bool DCCache)
        {
            ReplicatorNeedList origNeedList = NeedList;
            ReplicatorNeedList newNeedList = null;
            try
            {
                newNeedList = generateRDCNeedList(firstManifest, secondManifest, AbsolutePath, PackageFocused, SourcePackageId, SeedPackageId, DCCache);
            }
            catch (Exception ex)
            {
                NeedList = origNeedList;
                ReplicatorException.LogErrorException(ex);
                return NeedList;
            }

            if (newNeedList.SourceByteCount > 0 && origNeedList != null)
            {
                NeedList = mergeNeedList(origNeedList, newNeedList);
                if (!ReferenceEquals(NeedList, newNeedList))
                    newNeedList.Dispose();
            }
            else
            {
                NeedList = newNeedList;
            }

            if (origNeedList != null && !ReferenceEquals(origNeedList, NeedList))
                origNeedList.Dispose();

            return NeedList;
        }

        /// <summary>
        /// Disposes the cached need list and sets it to null; the next RDCNeedList read reloads it
        /// from disk.
        /// </summary>
        protected void clearRDCNeedList()
        {
            if (_rdcNeedList != null)
            {
                _rdcNeedList.Dispose();
                _rdcNeedList = null;
            }
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Picks the subclass from the row's direction: Outbound gives an outbound item, Inbound
        /// gives a ready-to-apply item when ReadyToApplyOnly is set and a full inbound item
        /// otherwise. Any other direction value returns null.
        /// </summary>
        internal static ReplicationQueueItem Create(
            BaseCollection ParentCollection,
            Lorvevex.Replicator.BusinessEntities.ReplicationQueueItemsDS.ReplicationQueueItemsRow Row,
            bool ForceProcessAllowed,
            bool ReadyToApplyOnly,
            bool bNewDSRow
            )
        {
            ReplicationQueueItem item = null;
            ReplicationDirection direction = (ReplicationDirection)Row.ReplicationDirection;

            if (direction == ReplicationDirection.Outbound)
            {
                item = new OutboundReplicationQueueItem(ParentCollection, Row, bNewDSRow);
            }
            else if (direction == ReplicationDirection.Inbound)
            {
                if (ReadyToApplyOnly)
                    item = new InboundReadyToApplyQueueItem(ForceProcessAllowed, ParentCollection, Row, bNewDSRow);
                else
                    item = new InboundReplicationQueueItem(ForceProcessAllowed, ParentCollection, Row, bNewDSRow);
            }
            return item;
        }

        /// <summary>
        /// Signs the package's data stream; the manifest is named after the package ID with a
        /// .repsource suffix.
        /// </summary>
        protected SignatureManifest generateRDCSignatures(string RootPath, ReplicationPackage Package, short RDCRecursionDepth, bool StoreAbsolutePath)
        {
            return generateRDCSignatures(RootPath, Package.BitBucket.DataStream, string.Format("{0}.repsource", PackageID), RDCRecursionDepth, StoreAbsolutePath);
        }

        /// <summary>
        /// An empty stream yields a null manifest and only a trace line, so callers must handle
        /// null. A non-empty stream is signed by the publish server, and a result with zero
        /// signatures throws an RdcException rather than being returned.
        /// </summary>
        protected SignatureManifest generateRDCSignatures(string RootPath, Stream PackageStream, string ManifestName, short RDCRecursionDepth, bool StoreAbsolutePath)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::generateRDCSignatures", "Start");
            SignatureManifest sourceManifest = null;

            if (PackageStream.Length > 0)
            {
                sourceManifest = new SignatureManifest();
                sourceManifest.Signatures = new SignatureCollection();

                sourceManifest = PublishServer.generateRDCSignatures(RootPath, PackageStream, ManifestName, RDCRecursionDepth, StoreAbsolutePath);

                if (sourceManifest.Signatures.Count < 1)
                {
                    throw new RdcException("Failed to generate the signatures.", new object[0]);
                }
            }
            else
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationQueueItem::generateRDCSignatures", "Unable to get signatures. File does not exist.");
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::generateRDCSignatures", "End");

            return sourceManifest;
        }

        /// <summary>
        /// Writes with a plain BinaryFormatter. OpenOrCreate opens an existing file without
        /// truncating it before the new bytes are written.
        /// </summary>
        protected void serializeSignatures(SignatureManifest Manifest, string FileName)
        {
            IFormatter formatter = new BinaryFormatter();

            FileStream stream = null;
            try
            {
                stream = new FileStream(FileName, FileMode.OpenOrCreate);
                formatter.Serialize(stream, Manifest);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Reads a manifest with the package's formatter, then rebuilds the data file path,
        /// replacing each part that is given. Example: stored file D:\old\pkg.repsource with
        /// NewDataPath E:\new and the other two empty gives E:\new\pkg.repsource.
        /// </summary>
        protected SignatureManifest deserializeSignatures(string FileName, string NewDataPath, string NewDataFile, string NewDataFileExtension)
        {
            IFormatter formatter = createFormatter(this.ReplicationPackage);

            FileStream stream = null;
            SignatureManifest manifest = null;
            try
            {
                stream = new FileStream(FileName, FileMode.Open);
                manifest = (SignatureManifest)formatter.Deserialize(stream);
                string dataPath = Path.GetDirectoryName(manifest.File);
                string dataFile = Path.GetFileNameWithoutExtension(manifest.File);
                string dataExtension = Path.GetExtension(manifest.File);
                if (NewDataPath != string.Empty) dataPath = NewDataPath;
                if (NewDataFile != string.Empty) dataFile = NewDataFile;
                if (NewDataFileExtension != string.Empty) dataExtension = NewDataFileExtension;
                manifest.File = Path.Combine(dataPath, dataFile + dataExtension);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return manifest;
        }

        protected SignatureManifest deserializeSignatures(string FileName)
        {
            return deserializeSignatures(FileName, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Uses the same package formatter as deserializeSignatures; a missing file or a bad stream
        /// throws to the caller.
        /// </summary>
        protected ReplicatorNeedList deserializeRDCNeedList(string FileName)
        {
            IFormatter formatter = createFormatter(this.ReplicationPackage);

            FileStream stream = null;
            ReplicatorNeedList needList = null;
            try
            {
                stream = new FileStream(FileName, FileMode.Open);
                needList = (ReplicatorNeedList)formatter.Deserialize(stream);
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
            return needList;
        }

        /// <summary>
        /// Serializes the list into memory, copies the bytes out, and hands them to the byte
        /// overload that writes them in chunks.
        /// </summary>
        protected void saveRDCNeedList(string FileName, ReplicatorNeedList RDCNeedList)
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                IFormatter formatter = new BinaryFormatter();
                formatter.Serialize(memoryStream, RDCNeedList);
                byte[] data = new byte[memoryStream.Length];
                memoryStream.Position = 0;
                memoryStream.Read(data, 0, (int)memoryStream.Length);
                saveRDCNeedList(FileName, data);
            }
        }

        /// <summary>
        /// Writes the bytes in chunks of FileIOChunkSizeInBytes until none remain. Example: 10,000
        /// bytes with a 4,096 chunk size write 4,096, 4,096 and 1,808, then the zero length ends
        /// the loop. An empty array creates an empty file.
        /// </summary>
        protected void saveRDCNeedList(string FileName, byte[] RDCNeedList)
        {
            FileStream stream = null;

            try
            {
                stream = new FileStream(FileName, FileMode.Create);
                int offset = 0;
                while (true)
                {
                    int length = Math.Min(this.Replicator.Settings.GeneralSettings.FileIOChunkSizeInBytes, RDCNeedList.Length - offset);
                    if (length == 0)
                        break;
                    stream.Write(RDCNeedList, offset, length);
                    offset += length;
                }
            }
            finally
            {
                if (stream != null)
                    stream.Close();
            }
        }

        /// <summary>
        /// Overload that is not package focused; needs keep their default IDs.
        /// </summary>
        protected ReplicatorNeedList generateRDCNeedList(SignatureManifest SourceManifest, SignatureManifest SeedManifest, bool AbsolutePath, bool DCCache)
        {
            return generateRDCNeedList(SourceManifest, SeedManifest, AbsolutePath, false, Guid.Empty, Guid.Empty, DCCache);
        }

        /// <summary>
        /// Compares seed and source signatures through the RDC service. If that call fails or
        /// returns no needs, one literal need covering the whole source replaces it, so the whole
        /// file is sent. Example: FileLength 1,048,576 gives one need at offset 0 with length
        /// 1,048,576. Without AbsolutePath only the file names are kept.
        /// </summary>
        protected ReplicatorNeedList generateRDCNeedList(SignatureManifest SourceManifest, SignatureManifest SeedManifest, bool AbsolutePath, bool PackageFocused, Guid SourcePackageId, Guid SeedPackageId, bool DCCache)
        {
            RdcServices rdcService = new RdcServices();

            ArrayList needList = null;

            try
            {
                needList = rdcService.CreateNeedsList(SeedManifest.Signatures, SourceManifest.Signatures);
            }
            catch (Exception ex)
            {
                ReplicatorException.LogErrorException(ex);
                needList = new ArrayList();
            }
            if (needList.Count == 0)
            {
                RdcNeed need = new RdcNeed();
                need.blockType = RdcNeedType.literal;
                need.fileOffset = 0;
                need.blockLength = (ulong)SourceManifest.FileLength;
                needList.Add(need);
            }

            string sourceName = SourceManifest.File;
            string seedName = SeedManifest.File;
            if (!AbsolutePath)
            {
                sourceName = Path.GetFileName(sourceName);
                seedName = Path.GetFileName(seedName);
            }

            ReplicatorNeedList repNeedList = new ReplicatorNeedList((ulong)SourceManifest.FileLength, needList, sourceName, seedName);
            repNeedList.PackageFocused = PackageFocused;

            // Add dummy id to needs.  
            // This is necessary for operations on the package using the needs
            // class, like the intersect operator.
            foreach (ReplicatorNeed need in repNeedList.NeedList)
            {
                // Package-focused lists tag seed needs with the seed package ID and all other
                // needs with the source package ID; DCCache marks seed needs as cache needs.
                if (PackageFocused)
                {
                    if (need.NeedType == ReplicatorNeed.ReplicatorNeedType.Seed)
                        need.Id = SeedPackageId;
                    else
                        need.Id = SourcePackageId;
                }
                if (DCCache && need.NeedType == ReplicatorNeed.ReplicatorNeedType.Seed)
                    need.CacheNeed = true;
            }

            // Appends this list to the package's dump file on every call, independent of the
            // CreateNeedListCopy setting that guards the dump in mergeNeedList.
            GenerateRDCNeedListFile(repNeedList);

            return repNeedList;
        }

        /// <summary>
        /// Appends to a text file named after the package ID inside PackageFolder, so every need
        /// list built for the package collects in one file, each followed by a blank line.
        /// </summary>
        private void GenerateRDCNeedListFile(string content)
        {
            string packageName = string.Empty;
            packageName = PackageID.ToString() + "-NeedListDump.txt";
            using (StreamWriter stream = new StreamWriter((PackageFolder + packageName), true))
            {
                stream.WriteLine(content);
                stream.WriteLine();
            }
        }

        /// <summary>
        /// Writes one tab-separated line per need (type, offset, length, data file) and a closing
        /// source byte count line.
        /// </summary>
        private void GenerateRDCNeedListFile(ReplicatorNeedList repNeedList)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ReplicatorNeed need in repNeedList.NeedList)
            {
                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", need.NeedType, need.FileOffset, need.BlockLength, need.DataFile));
            }
            sb.AppendLine(string.Format("Source Byte Count\t{0}", repNeedList.SourceByteCount));

            GenerateRDCNeedListFile(sb.ToString());
        }
        #endregion

        #region Replication Package Serialization

        protected void SerializePackage(string ExportPath)
        {
            SerializePackage(ReplicationPackage, ExportPath);
        }

        /// <summary>
        /// Runs under SharePoint elevated privileges. Binary packages are written to the metadata
        /// file while holding the serialization mutex, and the mutex is released in finally; a
        /// release failure, such as when WaitOne was never reached, is swallowed. XML formats go
        /// through the matching surrogate and are written indented without the mutex. A format
        /// matching no case writes nothing.
        /// </summary>
        protected void SerializePackage(ReplicationPackage ReplicationPackage, string SerializationPath)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                switch (ReplicationPackage.Format)
                {
                    case PackageFormat.Binary:
                        {
                            IFormatter formatter = createFormatter(ReplicationPackage);

                            FileStream stream = null;
                            try
                            {
                                SerializationMutex.WaitOne();
                                stream = new FileStream(SerializationPath + ReplicationPackage.MetaDataFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                                formatter.Serialize(stream, ReplicationPackage);
                                // Switches to the admin identity after the write; the finally
                                // block reverts it along with closing the stream.
                                Replicator.Impersonator.ImpersonateAdmin();
                            }
                            finally
                            {
                                if (stream != null)
                                {
                                    stream.Flush();
                                    stream.Close();
                                    stream = null;
                                }
                                try { SerializationMutex.ReleaseMutex(); }
                                catch { }
                                Replicator.Impersonator.RevertToPreviousIdentity();
                            }
                            break;
                        }

                    case PackageFormat.XML_Minimal:
                    case PackageFormat.XML_Full:
                        {
                            XmlDocument document = new XmlDocument();

                            // Minimal and full XML use different surrogates and namespace strings,
                            // so a reader must expect the namespace that matches the package's
                            // format.
                            if (ReplicationPackage.Format == PackageFormat.XML_Minimal)
                            {
                                ReplicationPackageXmlMinimalSurrogate replication = new ReplicationPackageXmlMinimalSurrogate();
                                document.AppendChild(replication.saveToXml(ReplicationPackage, document, "urn:Brabefen-ReplicatorPackage", "ReplicationPackage", true));
                            }
                            else if (ReplicationPackage.Format == PackageFormat.XML_Full)
                            {
                                ReplicationPackageXmlFullSurrogate replication = new ReplicationPackageXmlFullSurrogate();
                                document.AppendChild(replication.saveToXml(ReplicationPackage, document, "urn:Brabefen-Replicator/1", "ReplicationPackage", true));
                            }

                            XmlWriterSettings writerSettings = new XmlWriterSettings();
                            writerSettings.Indent = true;

                            using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(SerializationPath + ReplicationPackage.MetaDataFileName, writerSettings))
                            {
                                document.Save(writer);
                            }
                            break;
                        }
                }
            });
        }

        /// <summary>
        /// Chooses binary or XML loading by the format of the package passed in, then attaches the
        /// replicator and publish server, which the loaded object does not carry. Any failure,
        /// including a format that matches no case, is rethrown as a ReplicatorException with the
        /// same message and the original inside.
        /// </summary>
        protected ReplicationPackage DeserializePackage(PublishServer PublishServer, string PackageFolder, ReplicationPackage ReplicationPackage)
        {
            ReplicationPackage package = null;
            try
            {
                switch (ReplicationPackage.Format)
                {
                    case PackageFormat.Binary:
                        package = ReplicationPackage.deserializeBinary(PackageFolder, ReplicationPackage);
                        break;

                    case PackageFormat.XML_Minimal:
                    case PackageFormat.XML_Full:
                        package = ReplicationPackage.deserializeXML(PublishServer, PackageFolder, ReplicationPackage);
                        break;
                }

                package.Replicator = PublishServer.Replicator;
                package.PublishServer = PublishServer;
            }
            catch (Exception ex)
            {
                throw new ReplicatorException(ex.Message, ex);
            }
            return package;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Builds the package-specific formatter with a Persistence streaming context, which
        /// serialization callbacks can read.
        /// </summary>
        private static IFormatter createFormatter(ReplicationPackage Package)
        {
            IFormatter formatter = ReplicationBinaryFormatter.Create(Package);
            formatter.Context = new StreamingContext(StreamingContextStates.Persistence);
            return formatter;
        }

        /// <summary>
        /// Single-file wrapper around zipFiles.
        /// </summary>
        protected void zipFile(string targetName, string Password, string filePath, string zipFileName, bool Compresss)
        {
            ZipFileDetails[] fileDetails = new ZipFileDetails[1];
            fileDetails[0].TargetName = targetName;
            fileDetails[0].FilePath = filePath;

            zipFiles(fileDetails, Password, zipFileName, Compresss);
        }

        /// <summary>
        /// The target name gets the queue item extension appended, so callers pass the name without
        /// it. Level 9 is SharpZipLib's highest compression; 0 is used when compression is not
        /// requested or the server's scheme is None. With a password set, 256 is passed to the
        /// entry writer, otherwise 0.
        /// </summary>
        protected void zipFiles(ZipFileDetails[] FileNames, string Password, string ZipFileName, bool Compresss)
        {
            ZipFileName += Replicator.Settings.GeneralSettings.QueueItemExtension;
            int compression = 9;
            if (!Compresss || this.Server.Compression == Server.CompressionScheme.None)
            {
                compression = 0;
            }

            using (FileStream stream = new FileStream(ZipFileName, FileMode.Create))
            {
                using (ZipOutputStream zipOutputStream = new ZipOutputStream(stream))
                {
                    int aes256 = 0;
                    if (!string.IsNullOrEmpty(Password))
                    {
                        zipOutputStream.Password = Password;
                        aes256 = 256;
                    }

                    zipOutputStream.SetLevel(compression);

                    foreach (ZipFileDetails fileInfo in FileNames)
                    {
                        ZipHelper.writeFileToStream(fileInfo.FilePath, aes256, fileInfo.TargetName, zipOutputStream);
                    }
                }
            }
        }

        /// <summary>
        /// When a CRC is stored (greater than -1) and checks are enabled, the archive's CRC must
        /// match or a retryable error is raised before extraction. Each entry is checked against
        /// DestFolder and copied there in 4 KB buffers. The archive size is recorded as the
        /// transferred size and the archive is deleted, with delete failures ignored. Extraction
        /// errors go to ReplicatorException.ThrowException and the size lines are not reached.
        /// </summary>
        protected void unZipFiles(string ZipFile, string Password, string DestFolder, bool UpdateFileNameWithPackageId, out long TransferredDataSize)
        {
            long dataSize = Row.TotalTransferredSize;

            if (FileCRC > -1 && !this.Replicator.Settings.GeneralSettings.SkipFileCRCCheck)
            {
                //CRC check
                bool verifyCrc = false;
                long crcFromFile = GenerateCRC(ZipFile);
                verifyCrc = (crcFromFile == FileCRC);

                if (!verifyCrc)
                {
                    string exMsg = ResourceText.GetString("INVALID_CRC", FileCRC, crcFromFile);
                    throw new ReplicatorException(exMsg, true);
                }
            }

            using (FileStream stream = new FileStream(ZipFile, FileMode.Open))
            {
                dataSize = new FileInfo(ZipFile).Length;

                ICSharpCode.SharpZipLib.Zip.ZipFile zipFile = null;
                try
                {
                    zipFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(stream);
                    if (!string.IsNullOrEmpty(Password))
                    {
                        zipFile.Password = Password;
                    }

                    foreach (ZipEntry entry in zipFile)
                    {
                        string tempFile = entry.Name;
                        // An entry whose base name parses as a GUID is renamed to this item's
                        // package ID with the same extension; other entries keep their names.
                        // Example: "<some guid>.xml" becomes "<PackageID>.xml".
                        if (UpdateFileNameWithPackageId)
                        {
                            string extractedFileName = Path.GetFileNameWithoutExtension(tempFile);
                            Guid PackageId = Guid.Empty;
                            try
                            {
                                PackageId = new Guid(extractedFileName);
                                tempFile = PackageID.ToString() + Path.GetExtension(tempFile);
                            }
                            catch { }
                        }
                        ensureWithinFolder(DestFolder, tempFile);
                        using (FileStream outStream = new FileStream(DestFolder + tempFile, FileMode.Create))
                        {
                            int size = 4096;
                            byte[] data = new byte[size];

                            Stream inStream = zipFile.GetInputStream(entry);
                            StreamUtils.Copy(inStream, outStream, data);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ReplicatorException.ThrowException(ex);
                }
                finally
                {
                    if (zipFile != null)
                    {
                        // The zip must not close the stream, because the outer using block owns
                        // and closes it.
                        zipFile.IsStreamOwner = false;
                        zipFile.Close();
                    }
                }

                Row.TotalTransferredSize = dataSize;

                try { File.Delete(ZipFile); }
                catch { }
            }

            TransferredDataSize = dataSize;
        }

        /// <summary>
        /// Resolves DestFolder + "_" and takes its directory, which gives the destination folder
        /// itself as an absolute path, then adds a trailing separator. The entry's resolved path
        /// must start with that prefix, ignoring case. Example: DestFolder C:\Data\PackageData\
        /// with entry ..\x.txt resolves to C:\Data\x.txt, which lacks the prefix, so it throws.
        /// </summary>
        private static void ensureWithinFolder(string DestFolder, string EntryName)
        {
            string basePath = Path.GetDirectoryName(Path.GetFullPath(DestFolder + "_"));
            basePath = basePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(DestFolder + EntryName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                throw new ReplicatorException(string.Format("Invalid entry name in package archive. '{0}'", EntryName));
        }
        #endregion

        #region Protected Methods
        /// <summary>
        /// Reads the whole file into one buffer and returns its CRC-32. It returns -1 when CRC
        /// checks are switched off or any read fails, and unZipFiles skips its check for -1.
        /// </summary>
        internal long GenerateCRC(string FilePath)
        {
            long crc = -1;

            if (!this.Replicator.Settings.GeneralSettings.SkipFileCRCCheck)
            {
                try
                {
                    using (FileStream fileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read))
                    {
                        byte[] buffer = new byte[fileStream.Length];
                        fileStream.Read(buffer, 0, (int)fileStream.Length);
                        Crc32 crc32 = new Crc32();
                        crc32.Update(buffer);
                        crc = crc32.Value;
                    }
                }
                catch { }
            }

            return crc;
        }

        /// <summary>
        /// Marks the item as ready for the remote server to pull, already Completed on this side,
        /// and stores the CRC of the transfer file so the pulling side can verify it.
        /// </summary>
        protected void setPullOnlyPackage()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::setPullOnlyPackage", "Start");

            Row.State = (short)ReplicationQueueItemState.ReadyForTransfer;
            Row.Status = (short)ReplicationQueueItemStatus.Completed;
            setStatusMessage(ResourceText.GetString("WAITING_FOR_REMOTE_SERV_TO_DL"));

            long crc = GenerateCRC(this.PublishServer.PackageDataPath + FileNameFull);
            setFileCRC(crc);

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::updateQueueItem", "End");
        }

        /// <summary>
        /// Deletes the item's files and unlocks its cache entry under the admin identity, ignoring
        /// unlock failures, then reverts the identity before the base delete removes the row.
        /// </summary>
        public override void Delete()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::Delete", "Start", this.ID);

            this.Replicator.Impersonator.ImpersonateAdmin();

            deleteFiles();

            try
            {
                PublishServer.unlockCache(ID);
            }
            catch { }

            this.Replicator.Impersonator.RevertToPreviousIdentity();

            base.Delete();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::Delete", "End", this.ID);
        }

        /// <summary>
        /// Deletes archives matching the item ID plus the queue item extension in the package data
        /// path, then any file starting with the item ID in its PackageData folder. Listing and
        /// delete errors are swallowed one by one, so a locked file stays without stopping the
        /// rest.
        /// </summary>
        internal void deleteFiles()
        {
            string[] fileList = null;
            try
            {
                fileList = Directory.GetFiles(this.PublishServer.PackageDataPath, ID + "*" + Replicator.Settings.GeneralSettings.QueueItemExtension);
            }
            catch { }
            if (fileList != null)
            {
                foreach (string pkgFile in fileList)
                {
                    try
                    {
                        File.Delete(pkgFile);
                    }
                    catch { }
                }
            }

            try
            {
                fileList = Directory.GetFiles(this.PublishServer.PackageDataPath + "PackageData", ID + "*.*");
            }
            catch { }
            if (fileList != null)
            {
                foreach (string pkgFile in fileList)
                {
                    try
                    {
                        File.Delete(pkgFile);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// A missing previous item, or a deleted one, never counts as a conflict; otherwise its
        /// ContainsConflict flag decides.
        /// </summary>
        protected bool isThereAConflict(ReplicationQueueItem PreviousItem)
        {
            if (PreviousItem == null)
                return false;

            if (PreviousItem.CurrentObjectState != ObjectState.Deleted && PreviousItem.ContainsConflict)
                return true;

            return false;
        }

        /// <summary>
        /// The list with fewer needs is the source, the other the seed; on a tie the second list is
        /// the source. If the source is one Seed need, it is returned as is. Otherwise Seed needs
        /// of the larger list are copied, and each other need is rebuilt from the smaller list's
        /// needs that cover the same running output range.
        /// </summary>
        protected ReplicatorNeedList mergeNeedList(ReplicatorNeedList FirstNeedList, ReplicatorNeedList SecondNeedList)
        {
            ReplicatorNeedList sourceNeedList = null;
            ReplicatorNeedList seedNeedList = null;
            if (FirstNeedList.NeedList.Count < SecondNeedList.NeedList.Count)
            {
                sourceNeedList = FirstNeedList;
                seedNeedList = SecondNeedList;
            }
            else
            {
                sourceNeedList = SecondNeedList;
                seedNeedList = FirstNeedList;
            }

            ReplicatorNeedList mergedNeedList = null;
            if (sourceNeedList.NeedList.Count == 1)
            {
                ReplicatorNeed need = (ReplicatorNeed)sourceNeedList.NeedList[0];
                if (need.NeedType == ReplicatorNeed.ReplicatorNeedType.Seed)
                {
                    mergedNeedList = sourceNeedList;
                }
            }

            if (mergedNeedList == null)
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Merged Need List:");
                mergedNeedList = new ReplicatorNeedList(FirstNeedList.FileSize);
                mergedNeedList.PackageFocused = FirstNeedList.PackageFocused;
                ulong offset = 0;
                foreach (ReplicatorNeed seedNeed in seedNeedList.NeedList)
                {
                    if (seedNeed.NeedType == ReplicatorNeed.ReplicatorNeedType.Seed)
                    {
                        mergedNeedList.AddNeed(seedNeed);
                        sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", seedNeed.NeedType, seedNeed.FileOffset, seedNeed.BlockLength, seedNeed.DataFile));
                    }
                    else
                    {
                        ulong nextOffset = offset;
                        ulong seedRemainder = seedNeed.BlockLength;
                        ulong locOffset = 0;
                        foreach (ReplicatorNeed need in sourceNeedList.NeedList)
                        {
                            // Example: smaller list A (Seed, offset 100, length 50), B (Source,
                            // offset 0, length 50); the larger list's need at running offset 30
                            // with length 40 takes A from offset 130 for 20 bytes, then B from
                            // offset 0 for 20 bytes, and stops when the remainder reaches 0.
                            if (locOffset + need.BlockLength > nextOffset)
                            {
                                ulong seedOffset = need.FileOffset;
                                ulong blockLength = need.BlockLength;
                                if (nextOffset > locOffset)
                                {
                                    blockLength = blockLength - (nextOffset - locOffset);
                                    seedOffset = seedOffset + (nextOffset - locOffset);
                                }
                                if (seedRemainder < blockLength)
                                {
                                    blockLength = seedRemainder;
                                }
                                ReplicatorNeed newNeed = mergedNeedList.AddNeed(need.NeedType, seedOffset, blockLength, need.DataFile, need.Id);
                                sb.AppendLine(string.Format("{0}\t{1}\t{2}\t{3}", newNeed.NeedType, newNeed.FileOffset, newNeed.BlockLength, newNeed.DataFile));

                                seedRemainder -= blockLength;

                                if (seedRemainder == 0)
                                    break;
                            }
                            locOffset += need.BlockLength;
                        }
                    }

                    // The running offset grows by each need of the larger list, Seed or not, so it
                    // tracks the output position that the smaller list is searched against.
                    offset += seedNeed.BlockLength;
                }
                sb.AppendLine(string.Format("Merged Source Byte Count\t{0}", mergedNeedList.SourceByteCount));

                if (Replicator.Settings.RDCSettings.CreateNeedListCopy)
                    GenerateRDCNeedListFile(sb.ToString());
            }

            return mergedNeedList;
        }

        /// <summary>
        /// Subclasses can override this to refuse processing; the base allows it.
        /// </summary>
        internal virtual bool ProcessingAllowed { get { return true; } }
        #endregion

        #region Public Methods

        #region Restart Methods

        public abstract void Process(ReplicationQueueItem PreviousItem);
        public abstract void Restart(bool Force, bool ResetErrors);

        #endregion Restart Methods

        #region setState Methods

        /// <summary>
        /// False only when the item is in Error and errors are not accepted by the caller.
        /// </summary>
        public virtual bool validateState(bool ErrorIsValid)
        {
            if (Status == ReplicationQueueItemStatus.Error && !ErrorIsValid)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the acceptance under the current Windows identity, refreshes the row's conflict
        /// flag from the package, then forces a restart without resetting errors, which is how the
        /// item moves on after the conflict.
        /// </summary>
        public void AccepctConflict(Guid EventID)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::AccepctConflict", "Start");
            string userName = string.Empty;
            using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
            {
                userName = wi.Name;
            }
            ReplicationPackage.AcceptConflict(this, EventID, userName);

            Row.ContainsConflict = ReplicationPackage.ContainsConflicts;

            Restart(true, false);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::AccepctConflict", "End");
        }

        /// <summary>
        /// Unlike accepting, this writes the package back to PackageFolder and saves the row
        /// without restarting the item.
        /// </summary>
        public void RejectConflict(Guid EventID)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::RejectConflict", "Start");

            string userName = string.Empty;
            using (WindowsIdentity wi = WindowsIdentity.GetCurrent())
            {
                userName = wi.Name;
            }
            ReplicationPackage.RejectConflict(this, EventID, userName);

            Row.ContainsConflict = ReplicationPackage.ContainsConflicts;

            SerializePackage(ReplicationPackage, PackageFolder);
            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::RejectConflict", "End");
        }

        /// <summary>
        /// Package marking failures are ignored. For outbound items of non-adaptive packages, the
        /// remote connection is set Active with the message unless the server is an
        /// ApplyAdaptiveServer; then the item is completed with the message as its status text.
        /// </summary>
        public void MarkReplicationNotNeeded(string ErrorMessage)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReplicationNotNeeded", "Start");

            try
            {
                ReplicationPackage.MarkReplicationNotNeeded(ErrorMessage, false);
            }
            catch { }

            if (LogicalDirection == ReplicationDirection.Outbound && !ReplicationPackage.Adaptive)
            {
                try
                {
                    if (PackageConnection != null && !(Server is ApplyAdaptiveServer))
                    {
                        PackageConnection.RemoteStatus = PackageStatus.Active;
                        PackageConnection.ConnectionStatusMessage = ErrorMessage;
                        PackageConnection.Update();
                    }
                }
                catch { }
            }

            Row.Status = (short)ReplicationQueueItemStatus.Completed;
            setStatusMessage(ErrorMessage);
            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReplicationNotNeeded", "End");
        }

        /// <summary>
        /// Same pattern as MarkReplicationNotNeeded but marks the package skipped.
        /// </summary>
        public void MarkSkipped(string ErrorMessage)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkSkipped", "Start");

            try
            {
                ReplicationPackage.MarkPackageSkipped(ErrorMessage);
            }
            catch { }

            if (LogicalDirection == ReplicationDirection.Outbound && !ReplicationPackage.Adaptive)
            {
                try
                {
                    if (PackageConnection != null && !(Server is ApplyAdaptiveServer))
                    {
                        PackageConnection.RemoteStatus = PackageStatus.Active;
                        PackageConnection.ConnectionStatusMessage = ErrorMessage;
                        PackageConnection.Update();
                    }
                }
                catch { }
            }

            Row.Status = (short)ReplicationQueueItemStatus.Completed;
            setStatusMessage(ErrorMessage);
            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkSkipped", "End");
        }

        public void MarkError(string ErrorMessage, bool Retry)
        {
            MarkError(ErrorMessage, Retry, false, null);
        }

        /// <summary>
        /// Besides the error, a TargetNotReachable code logs a history event and clears the cached
        /// server so the next access rebuilds it.
        /// </summary>
        public void MarkError(SoapExceptionHelper ErrorMessage, bool Retry)
        {
            MarkError(ErrorMessage.Message, Retry, false, null);

            // Force recreation of this server
            if (ErrorMessage.ErrorNumber == ReplicatorException.ErrorNumber.TargetNotReachable)
            {
                SetErrorMessage("TARGET_NOT_REACHABLE");
                _server = null;
            }
        }

        /// <summary>
        /// With Retry, the row goes back to the state it was loaded in, stays Active and counts one
        /// more retry. Without it, an item caught while applying is moved to Applied, set to Error,
        /// and the package is refreshed and marked failed. For non-adaptive packages the connection
        /// alert then copies the package state on Offline transport, or is cleared otherwise. The
        /// exception is logged only when error tracing is on.
        /// </summary>
        public void MarkError(string ErrorMessage, bool Retry, bool UpdateFromRemote, Exception Ex)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkError", "Start");

            if (Retry)
            {
                Row.State = (short)_previousState;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
                Row.RetryCount++;
                setStatusMessage(ErrorMessage);
                Update();
                ReplicationPackage.MarkPackageAttentionNeeded(true, false);
            }
            else
            {
                if (State == ReplicationQueueItemState.ApplyingPackage)
                {
                    Row.State = (short)ReplicationQueueItemState.Applied;
                }
                Row.Status = (short)ReplicationQueueItemStatus.Error;
                setStatusMessage(ErrorMessage);
                Update();
                ReplicationPackage.refreshState();
                ReplicationPackage.MarkPackageError(ErrorMessage, Retry);

                if (!ReplicationPackage.Adaptive && PackageConnection != null)
                {
                    if (Server.Transport == Server.TransportMode.Offline)
                    {
                        PackageConnection.AlertState = ReplicationPackage.State;
                        PackageConnection.AlertStatus = ReplicationPackage.LocalStatus;
                    }
                    else
                    {
                        PackageConnection.AlertState = PackageState.Unknown;
                    }
                    PackageConnection.Update();
                    ReplicationPackage.MarkPackageAttentionNeeded(false, true);
                }
            }

            if (Ex != null)
                if (GeneralSettings.TraceError)
                    ReplicatorException.LogException("Lorvevex Replicator", ResourceText.GetString("ERR_REPLICATION_PACKAGE_ERROR", ID, Ex.Message, Ex.StackTrace), ReplicatorException.Level.Error, true);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkError", "End");
        }

        public void MarkReadyForTransfer()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReadyForTransfer", "Start");

            Row.State = (short)ReplicationQueueItemState.ReadyForTransfer;
            Row.Status = (short)ReplicationQueueItemStatus.Active;
            setStatusMessage(string.Empty);
            Row.SerializationDate = System.DateTime.UtcNow;

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReadyForTransfer", "End");
        }

        /// <summary>
        /// A retry is allowed while RetryCount is at most MaxRetryCount, or always with -1.
        /// Example: MaxRetryCount 5 lets RetryCount 5 through and stores 6. With pausing enabled,
        /// every multiple of MaxRetryCountBeforePause pauses the server; with it disabled, each
        /// retry logs an unreachable event instead. Past the limit this throws only when pausing is
        /// enabled, otherwise it returns without changes.
        /// </summary>
        public void MarkWaitingForServer(string Message)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForServer", "Start");

            if (RetryCount <= Server.MaxRetryCount || Server.MaxRetryCount == INFINITERETRYCOUNT)
            {
                setStatusMessage(ResourceText.GetString("RETRY_COUNT", RetryCount, Message));
                Row.State = (short)ReplicationQueueItemState.ReadyForTransfer;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
                Row.RetryCount++;
                Update();

                ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, Message, Server);

                if (_server.EnablePauseConnection)
                {
                    // Example: MaxRetryCountBeforePause 3 pauses the server after the stored count
                    // reaches 3, 6, 9 and so on.
                    if ((RetryCount % Server.MaxRetryCountBeforePause) == 0)
                    {
                        Server.PauseServer();
                        // Force recreation of this server
                        _server = null;
                        SetErrorMessage("MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED");
                    }
                }
                else
                { // Force recreation of this server
                    SetErrorMessage("TARGET_NOT_REACHABLE");
                    _server = null;
                }
            }
            else if (Server.EnablePauseConnection)
            {
                ReplicatorException reEx = new ReplicatorException(ResourceText.GetString("MAX_RETRY_COUNT_REACHED", Message));
                throw reEx;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForServer", "End");
        }

        /// <summary>
        /// Logs an error history event from the named resource text, filled with the server's name
        /// and its pause-until time in local time.
        /// </summary>
        private void SetErrorMessage(string messageType)
        {
            ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Error, ResourceText.GetString(messageType, Server.Name, Server.PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt")), Server);
        }

        /// <summary>
        /// Unlike MarkWaitingForServer, the pause check runs whether or not pausing is enabled, and
        /// exceeding the retry limit always throws.
        /// </summary>
        public void MarkWaitingForBITSServer(string Message)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForBITSServer", "Start");

            if (RetryCount <= Server.MaxRetryCount || Server.MaxRetryCount == INFINITERETRYCOUNT)
            {
                setStatusMessage(ResourceText.GetString("RETRY_COUNT", RetryCount, Message));
                Row.State = (short)ReplicationQueueItemState.ReadyForTransfer;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
                Row.RetryCount++;
                Update();

                ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, Message, Server);

                if ((RetryCount % Server.MaxRetryCountBeforePause) == 0)
                {
                    Server.PauseServer();
                    // Force recreation of this server
                    _server = null;
                    ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Error, ResourceText.GetString("MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED", new object[] { Server.Name, Server.PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt") }), Server);
                }
            }
            else
            {
                ReplicatorException reEx = new ReplicatorException(ResourceText.GetString("MAX_RETRY_COUNT_REACHED", Message));
                throw reEx;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForBITSServer", "End");
        }

        /// <summary>
        /// Clears the transfer job ID so a new job is created, and counts the retry without
        /// changing State or Status. A pause happens only for inbound items when the caller allows
        /// it.
        /// </summary>
        public void MarkWaitingToDownload(string Message, bool PauseServerIfNeeded)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingToDownload", "Start");

            if (RetryCount <= Server.MaxRetryCount || Server.MaxRetryCount == INFINITERETRYCOUNT)
            {
                BITSJobID = Guid.Empty;
                setStatusMessage(ResourceText.GetString("RETRY_COUNT", RetryCount, Message));
                Row.RetryCount++;
                Update();

                if ((RetryCount % Server.MaxRetryCountBeforePause) == 0 && LogicalDirection == ReplicationDirection.Inbound && PauseServerIfNeeded)
                {
                    Server.PauseServer();
                    // Force recreation of this server
                    _server = null;
                    ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Error, ResourceText.GetString("MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED", new object[] { Server.Name, Server.PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt") }), Server);
                }
            }
            else
            {
                ReplicatorException reEx = new ReplicatorException(ResourceText.GetString("MAX_RETRY_COUNT_REACHED", Message));
                throw reEx;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingToDownload", "End");
        }

        /// <summary>
        /// With UpdateAllServers, server ID -1 is passed to the data layer and a non-empty message
        /// gets the server name appended, e.g. "Paused" becomes "Paused : " plus the name. The
        /// message is written straight through the data layer rather than through Update.
        /// </summary>
        protected void updateStatusMessage(string StatusMessage, bool UpdateAllServers)
        {
            int serverId = ServerID;

            if (UpdateAllServers)
            {
                serverId = -1;

                if (!string.IsNullOrEmpty(StatusMessage))
                {
                    StatusMessage += string.Format(" : {0}", Server.Name);
                }
            }

            setStatusMessage(StatusMessage);

            ReplicationQueueItemsDAL queueItemDataAccessLayer = new ReplicationQueueItemsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (queueItemDataAccessLayer)
            {
                queueItemDataAccessLayer.UpdateReplicationQueueItemStatusMessage(this, serverId, this.StatusMessage);
            }
        }

        /// <summary>
        /// Does nothing when the row is already Accepted. A missing file name becomes the package
        /// ID for adaptive packages and the item ID otherwise. Inbound items take the package's
        /// needed data state as the message. With ChangeLocalState, a FirewalledReceiver server
        /// keeps the current state and inbound items wait; other modes accept, inbound items stay
        /// Active, outbound ones complete.
        /// </summary>
        public void AcceptQueueItem(bool ChangeLocalState, long FileCRC)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::AcceptQueueItem", "Start");

            if (Row.State != (short)ReplicationQueueItemState.Accepted)
            {
                Row.AcceptedDate = System.DateTime.UtcNow;
                if (string.IsNullOrEmpty(Row.FileName))
                {
                    bool isAdaptive = false;
                    try { isAdaptive = ReplicationPackage.Adaptive; }
                    catch { }
                    if (isAdaptive)
                        Row.FileName = PackageID.ToString();
                    else
                        Row.FileName = ID.ToString();
                }
                string statusMessage = string.Empty;
                if (LogicalDirection == ReplicationDirection.Inbound)
                {
                    try { statusMessage = ReplicationPackage.NeededDataState.ToString(); }
                    catch { statusMessage = PackageDataState.NoDataRequired.ToString(); }
                }
                if (ChangeLocalState)
                {
                    setStatusMessage(statusMessage);
                    if (Server.ServerReplicationMode != ReplicationMode.FirewalledReceiver)
                        Row.State = (short)ReplicationQueueItemState.Accepted;
                    setFileCRC(FileCRC);
                    if (ReplicationDirection == ReplicationDirection.Inbound)
                    {
                        if (Server.ServerReplicationMode == ReplicationMode.FirewalledReceiver)
                            Row.Status = (short)ReplicationQueueItemStatus.Waiting;
                        else
                            Row.Status = (short)ReplicationQueueItemStatus.Active;
                    }
                    else
                    {
                        Row.Status = (short)ReplicationQueueItemStatus.Completed;
                    }
                }
                Update();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::AcceptQueueItem", "End");
        }

        /// <summary>
        /// Records an offline import: the item goes straight to TransferComplete with the given
        /// CRC, and the connection is marked Received and Active with a receive notification.
        /// </summary>
        public void ImportQueueItem(long FileCRC)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::ImportQueueItem", "Start");

            if (Row.State != (short)ReplicationQueueItemState.Accepted)
            {
                Row.AcceptedDate = System.DateTime.UtcNow;

                setStatusMessage(ResourceText.GetString("IMPORTED"));
                Row.State = (short)ReplicationQueueItemState.TransferComplete;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
                setFileCRC(FileCRC);
                Update();

                if (PackageConnection != null)
                {
                    PackageConnection.RemoteState = PackageState.Received;
                    PackageConnection.RemoteStatus = PackageStatus.Active;
                    PackageConnection.ConnectionStatusMessage = string.Empty;

                    PackageConnection.Update();
                    PackageConnection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, ResourceText.GetString("IMPORTED"));
                }
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::ImportQueueItem", "End");
        }

        public void MarkNewPackage()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkNewPackage", "Start");

            Row.State = (short)ReplicationQueueItemState.NewPackage;
            Row.Status = (short)ReplicationQueueItemStatus.Active;
            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkNewPackage", "End");
        }

        /// <summary>
        /// Assigns the transfer file name from the package, which also clears the cached full name.
        /// </summary>
        public void MarkReadyForExport()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReadyForExport", "Start");

            Row.Status = (short)ReplicationQueueItemStatus.Waiting;
            setStatusMessage(ResourceText.GetString("WAITING_FOR_EXPORT"));
            FileName = ReplicationPackage.TransferFileName(this);

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkReadyForExport", "End");
        }

        /// <summary>
        /// Completes an export: Applied and Completed with a fresh transfer file name and an empty
        /// message.
        /// </summary>
        public void MarkExported()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkExported", "Start");

            Row.State = (short)ReplicationQueueItemState.Applied;
            Row.Status = (short)ReplicationQueueItemStatus.Completed;
            FileName = ReplicationPackage.TransferFileName(this);
            setStatusMessage("");

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkExported", "End");
        }

        public void MarkDownloading(string StatusMessage, DateTime DownloadingStartDateTime)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloading", "Start");

            Row.DownloadStartedDate = DownloadingStartDateTime;
            Row.State = (short)ReplicationQueueItemState.Transferring;
            Row.Status = (short)ReplicationQueueItemStatus.Waiting;
            setStatusMessage(StatusMessage);

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloading", "End");
        }

        /// <summary>
        /// Runs only when not already Waiting. Inbound items of adaptive packages are moved to the
        /// adaptive server, which through the Server setter also rewrites ServerID and the
        /// template.
        /// </summary>
        public void MarkWaiting(DateTime WaitingDateTime, string StatusMessage)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaiting", "Start");

            if (State != ReplicationQueueItemState.Waiting)
            {
                Row.State = (short)ReplicationQueueItemState.Waiting;
                setStatusMessage(StatusMessage);

                if (LogicalDirection == ReplicationDirection.Inbound && ReplicationPackage.Adaptive)
                {
                    Server = PublishServer.Servers.AdaptiveServer;
                }

                Update();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaiting", "End");
        }
        /// <summary>
        /// Accepted only when the item is Completed. It then becomes a high-priority inbound item
        /// in Accepted with the new CRC, and the old transfer file is deleted so a fresh one
        /// replaces it. In any other status the item is busy; the second argument to ThrowException
        /// is true unless the status is Error.
        /// </summary>
        public void MarkRetrieveDataBlocks(string StatusMessage, long FileCRC)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkRetrieveDataBlocks", "Start");

            if (Row.Status == (short)ReplicationQueueItemStatus.Completed)
            {
                Row.ReplicationDirection = (short)ReplicationDirection.Inbound;
                Row.State = (short)ReplicationQueueItemState.Accepted;
                Priority = QueueItemPriority.High;
                Row.Status = (short)ReplicationQueueItemStatus.Active;

                setStatusMessage(StatusMessage);

                setFileCRC(FileCRC);

                if (File.Exists(this.PublishServer.PackageDataPath + FileNameFull))
                {
                    try
                    {
                        File.Delete(this.PublishServer.PackageDataPath + FileNameFull);
                    }
                    catch { }
                }

                Update();
            }
            else
            {
                ReplicatorException.ThrowException(ResourceText.GetString("UNABLE_TO_ACCEPT_NOTIFICATION_PACKAGE_IS_BUSY", "MarkRetrieveDataBlocks", State, Status), (Status != ReplicationQueueItemStatus.Error));
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkRetrieveDataBlocks", "End");
        }

        /// <summary>
        /// Uploading moves the item to Transferring/Waiting under a new file name. Otherwise the
        /// current connection is flagged as having its required package generated, and the item
        /// goes back to Accepted/Active.
        /// </summary>
        public void MarkDataBlockTransfer(bool UploadPackage, long FileCRC)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDataBlockTransfer", "Start");

            if (UploadPackage)
            {
                Row.State = (short)ReplicationQueueItemState.Transferring;
                Row.Status = (short)ReplicationQueueItemStatus.Waiting;
                FileName = ReplicationPackage.TransferFileName(this);
            }
            else
            {
                PackageConnection connection = ReplicationPackage.CurrentPackageConnection;
                connection.RemotePackageData |= PackageDataState.RequiredPackageGenerated;
                ReplicationPackage.CurrentPackageConnection.Update();
                Row.State = (short)ReplicationQueueItemState.Accepted;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
            }
            setStatusMessage("");
            setFileCRC(FileCRC);
            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDataBlockTransfer", "End");
        }

        public void MarkPackageBuilt()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkPackageBuilt", "Start");

            Update(false);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkPackageBuilt", "End");
        }

        /// <summary>
        /// With BuildPackagePart, the package gets the data part flag and the item waits for data
        /// blocks. The need list file is zipped to PackageDataPath + FileName, and its CRC is read
        /// from FileNameFull, the same file once the extension is added. The package is marked as
        /// needing attention in any case.
        /// </summary>
        public void MarkWaitingForData(string StatusMessage, bool BuildPackagePart)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForData", "Start");

            if (BuildPackagePart)
            {
                ReplicationPackage.DataState |= PackageDataState.RequiredDataPartGenerated;
                ReplicationPackage.updatePackageState(false, true);

                Row.State = (short)ReplicationQueueItemState.WaitingForDataBlocks;
                Row.Status = (short)ReplicationQueueItemStatus.Active;
                setStatusMessage(StatusMessage);

                ZipFileDetails[] fileDetails = new ZipFileDetails[1];
                fileDetails[0].TargetName = ReplicationPackage.RDCNeedListFileName;
                fileDetails[0].FilePath = PackageFolder + ReplicationPackage.RDCNeedListFileName;

                if (!System.IO.Directory.Exists(this.PublishServer.PackageDataPath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(this.PublishServer.PackageDataPath);
                    }
                    catch { }
                }
                zipFiles(fileDetails, Server.PackagePassword, this.PublishServer.PackageDataPath + FileName, true);

                long crc = GenerateCRC(this.PublishServer.PackageDataPath + FileNameFull);
                setFileCRC(crc);

                Update();
            }

            if (!ReplicationPackage.Adaptive && PackageConnection != null)
            {
                PackageConnection.AlertState = PackageState.Unknown;
                PackageConnection.Update();
                ReplicationPackage.MarkPackageAttentionNeeded(false, true);
            }
            ReplicationPackage.MarkPackageAttentionNeeded(false, true);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingForData", "End");
        }

        /// <summary>
        /// Below the retry limit and without FailIfError, the item is set back for another download
        /// and may pause an inbound server, returning early without the history event. Otherwise,
        /// for adaptive packages with several connections on a non-legacy server, only this
        /// connection is failed or errored, and the item is re-accepted while any connection is not
        /// in Failure. In every other case the item errors out and each of the server's transports
        /// is asked to cancel the job.
        /// </summary>
        public void MarkDownloadRetry(string Error, bool FailIfError)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloadRetry", "Start");

            if (!FailIfError && (RetryCount <= Server.MaxRetryCount || Server.MaxRetryCount == INFINITERETRYCOUNT))
            {
                setStatusMessage(ResourceText.GetString("RETRY_COUNT_ERR_DLING_PACKAGE", RetryCount, Error));
                // A FirewalledSender server with an outbound item goes back to ReadyForTransfer
                // for the sender to retry; every other case returns to Accepted for another
                // download.
                if (Server.ServerReplicationMode == ReplicationMode.FirewalledSender && LogicalDirection == ReplicationDirection.Outbound)
                    Row.State = (short)ReplicationQueueItemState.ReadyForTransfer;
                else
                    Row.State = (short)ReplicationQueueItemState.Accepted;

                Row.Status = (short)ReplicationQueueItemStatus.Active;
                Row.RetryCount++;
                Update();

                if ((RetryCount % Server.MaxRetryCountBeforePause) == 0 && LogicalDirection == ReplicationDirection.Inbound)
                {
                    Server.PauseServer();
                    // Force recreation of this server
                    _server = null;
                    ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, PackageStatus.Error, ResourceText.GetString("MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED", new object[] { Server.Name, Server.PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt") }), Server);
                    return;
                }
            }
            else
            {
                bool PackageConnectionUpdated = false;

                //Iterate across the connections and the specific Server to ensure that we failed one but not the other
                if ((!Server.LegacyConnection) && (ReplicationPackage.PackageConnections.Count > 1) && (ReplicationPackage.Adaptive))
                {
                    PackageConnectionsCollection packageConnections = ReplicationPackage.PackageConnections;
                    PackageConnection ThisPackageConnection = packageConnections.GetByServerId(Server.ServerID);
                    ThisPackageConnection.ConnectionStatusMessage = Error;
                    if (FailIfError)
                    {
                        ThisPackageConnection.ConnectionStatus = PackageConnection.PackageConnectionStatus.Failure;
                        ThisPackageConnection.RemoteState = PackageState.Unknown;
                        ThisPackageConnection.RemoteStatus = PackageStatus.Warning;
                        ThisPackageConnection.RemotePackageData = PackageDataState.None;

                        ThisPackageConnection.MarkConfirmationNeeded(false);
                    }
                    else
                    {
                        ThisPackageConnection.ConnectionStatus = PackageConnection.PackageConnectionStatus.Error;
                    }

                    ThisPackageConnection.Update();

                    //Verify that any of the connections are not failure
                    PackageConnectionUpdated = packageConnections.Cast<PackageConnection>().Any(connection => connection.ConnectionStatus != PackageConnection.PackageConnectionStatus.Failure);
                }
                if (PackageConnectionUpdated)
                {
                    AcceptQueueItem(true, FileCRC);
                }
                else
                {
                    MarkError((ResourceText.GetString("MAX_RETRY_COUNT_REACHED", new object[] { Error })), false);

                    foreach (TransportConfiguration transportConfiguration in Server.Transports)
                    {
                        // Converts the configuration's transport mode to TransportMode by its
                        // numeric value, so both enums must keep matching numbers.
                        TransportMode mode = (TransportMode)(Enum.Parse(typeof(TransportMode), ((int)transportConfiguration.TransportMode).ToString()));
                        ITransport transport = Replicator.GetTransportForTransportMode(mode);

                        try
                        {
                            transport.CancelTransfer(BITSJobID);
                        }
                        catch { }
                    }
                }
            }
            if (Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
            {
                Error = ResourceText.GetString("UPLOAD_ERROR_TIP", Error);
            }

            if (FailIfError)
            {
                BITSJobID = Guid.Empty;
            }

            ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.CompleteTransfer, PackageStatus.Error, Error, ReplicationPackage.NeededDataState, Server);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloadRetry", "End");
        }

        /// <summary>
        /// Skips the state change when already Completed but still saves. The job ID is captured
        /// before it may be cleared so the transport job can still be closed. PreStateChange leaves
        /// the item Waiting; otherwise outbound completes and inbound stays Active. For a
        /// FirewalledSender, an item that is logically inbound but still physically outbound is
        /// flipped to inbound and prepares its need list archive through MarkWaitingForData.
        /// </summary>
        public void MarkDownloadComplete(DateTime DownloadCompleteDateTime, bool PreStateChange, bool UpdateFromRemote)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloadComplete", "Start", string.Format("{0}/{1}", State, Status), ID);

            if (Status != ReplicationQueueItemStatus.Completed)
            {
                Guid transferEngineJobId = BITSJobID;

                Row.DownloadCompletionDate = DownloadCompleteDateTime;
                Row.State = (short)ReplicationQueueItemState.TransferComplete;

                if (PreStateChange)
                {
                    Row.Status = (short)ReplicationQueueItemStatus.Waiting;
                }
                else
                {
                    if (ReplicationDirection == ReplicationDirection.Outbound)
                        Row.Status = (short)ReplicationQueueItemStatus.Completed;
                    else
                        Row.Status = (short)ReplicationQueueItemStatus.Active;
                }

                long fileSize = 0;
                // The file size defaults to 0 when the transfer file cannot be read, and that size
                // goes to the history event and the transport job completion.
                ReplicationPackage.MarkPackageAttentionNeeded(false, true);
                try
                {
                    FileInfo info = new FileInfo(this.PublishServer.PackageDataPath + FileNameFull);
                    fileSize = info.Length;
                }
                catch { }

                if (!PreStateChange && Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
                {
                    clearConnectionAlert(ReplicationPackage.CurrentPackageConnection);

                    try
                    {
                        ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.CompleteTransfer, PackageStatus.Active, ReplicationPackage.NeededDataState, Server, fileSize);
                    }
                    catch (Exception ex)
                    {
                        Brabefen.Replicator.ReplicatorException.LogErrorException(ex);
                    }

                    if (LogicalDirection == ReplicationDirection.Inbound && ReplicationDirection == ReplicationDirection.Outbound)
                    {
                        ReplicationDirection = ReplicationDirection.Inbound;
                        Priority = QueueItemPriority.Normal;
                        MarkWaitingForData(string.Empty, true);
                    }
                }
                if (!PreStateChange)
                {
                    BITSJobID = Guid.Empty;
                }

                BITSHelpers helpers = new BITSHelpers();
                helpers.MarkTransportJobComplete(ReplicationPackage, EngineName, transferEngineJobId, fileSize);
            }

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkDownloadComplete", "End", string.Format("{0}/{1}", State, Status), ID);
        }

        /// <summary>
        /// Resets the connection alert to Unknown with Warning status and saves the connection.
        /// </summary>
        private void clearConnectionAlert(PackageConnection PackageConnection)
        {
            PackageConnection.AlertState = PackageState.Unknown;
            PackageConnection.AlertStatus = PackageStatus.Warning;

            PackageConnection.Update();
        }

        /// <summary>
        /// Inbound items also mark the package as applying; outbound items change only the row.
        /// </summary>
        public void MarkApplying(DateTime Time)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkApplying", "Start");

            Row.ApplyingDate = Time;
            Row.State = (short)ReplicationQueueItemState.ApplyingPackage;
            setStatusMessage(string.Empty);

            if (ReplicationDirection == ReplicationDirection.Inbound)
            {
                ReplicationPackage.MarkPackageApplying();
            }

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkApplying", "End");
        }

        /// <summary>
        /// The connection is set Active with the orphan message unless it belongs to an
        /// ApplyAdaptiveServer; connection failures are ignored.
        /// </summary>
        public void MarkOrphaned()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkOrphaned", "Start");

            Row.Status = (short)ReplicationQueueItemStatus.Completed;
            Row.StatusMessage = ResourceText.GetString("PACKAGE_HAS_BEEN_ORPHANED");
            Update();

            try
            {
                PackageConnection connection = ReplicationPackage.CurrentPackageConnection;

                if (connection != null && !(connection.Server is ApplyAdaptiveServer))
                {
                    connection.RemoteStatus = PackageStatus.Active;
                    connection.ConnectionStatusMessage = ResourceText.GetString("PACKAGE_HAS_BEEN_ORPHANED");
                    connection.Update();
                }
            }
            catch { }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkOrphaned", "End");
        }

        /// <summary>
        /// The row is only rewritten when not already cancelled, but the package is asked to cancel
        /// on every call, with failures ignored.
        /// </summary>
        public void MarkCancelled()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkCancelled", "Start");

            if (Status != ReplicationQueueItemStatus.Cancelled)
            {
                Row.Status = (short)ReplicationQueueItemStatus.Cancelled;
                Row.StatusMessage = string.Empty;
                Update();
            }

            try
            {
                ReplicationPackage.MarkCancelled();
            }
            catch { }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkCancelled", "End");
        }

        /// <summary>
        /// Mirrors MarkApplied but leaves the item in Error status. It returns without changes
        /// while the package's local status is Unknown, Cancelled or Warning. A remote update
        /// changes no row fields and only marks events transferred on a FirewalledSender server.
        /// </summary>
        public void MarkAppliedWithErrors(DateTime CompletionDateTime, bool ContainsConflict, bool UpdateFromRemote, string Status)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkAppliedWithErrors", "Start");

            if (!IsPackageCompleted())
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationQueueItem::MarkAppliedWithErrors", "Package status does not match.  Queue item not applied.");
                return;
            }

            if (UpdateFromRemote)
            {
                if (this.Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
                {
                    ReplicationPackage.MarkEventsTransferred();
                }
            }
            else
            {
                Row.AppliedDate = CompletionDateTime;
                Row.State = (short)ReplicationQueueItemState.Applied;
                Row.Status = (short)ReplicationQueueItemStatus.Error;
                setStatusMessage(Status);
                Row.ContainsConflict = ContainsConflict;
                Row.IgnoreErrorEvents = false;

                Row.EventCount = ReplicationPackage.EventCount;

                if (ReplicationDirection == ReplicationDirection.Inbound)
                {
                    Row.Status = (short)ReplicationQueueItemStatus.Error;
                }
            }

            if (!ReplicationPackage.Adaptive && PackageConnection != null)
            {
                if (Server.Transport == Server.TransportMode.Offline)
                {
                    PackageConnection.AlertState = ReplicationPackage.State;
                    PackageConnection.AlertStatus = ReplicationPackage.LocalStatus;
                }
                else
                {
                    PackageConnection.AlertState = PackageState.Unknown;
                }
                PackageConnection.Update();
                ReplicationPackage.MarkPackageAttentionNeeded(false, true);
            }

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkAppliedWithErrors", "End");
        }

        /// <summary>
        /// Clears the connection alert only when the remote side has not yet been told; already
        /// completed items are left untouched.
        /// </summary>
        public void MarkCompleteStatus(bool RemoteNotified)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkCompleteStatus", "Start");

            if (Row.Status != (short)ReplicationQueueItemStatus.Completed)
            {
                Row.Status = (short)ReplicationQueueItemStatus.Completed;
                setStatusMessage(string.Empty);

                if (!RemoteNotified)
                {
                    PackageConnection.AlertState = PackageState.Unknown;
                    PackageConnection.Update();
                }

                Update();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkCompleteStatus", "End");
        }

        public void MarkWaitingStatus(bool RemoteNotified)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingStatus", "Start");

            if (Row.Status != (short)ReplicationQueueItemStatus.Waiting)
            {
                Row.Status = (short)ReplicationQueueItemStatus.Waiting;
                Update();
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkWaitingStatus", "End");
        }

        /// <summary>
        /// A package counts as completed unless its local status is Unknown, Cancelled or Warning.
        /// </summary>
        private bool IsPackageCompleted()
        {
            if (ReplicationPackage.LocalStatus == PackageStatus.Unknown
                || ReplicationPackage.LocalStatus == PackageStatus.Cancelled
                || ReplicationPackage.LocalStatus == PackageStatus.Warning)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A local completion stamps the applied date, state, message, conflict flag and event
        /// count, and re-enables error events. A remote update changes no row fields and only marks
        /// events transferred on a FirewalledSender server. For non-adaptive packages the
        /// connection alert copies the package state on Offline transport and is cleared otherwise.
        /// </summary>
        public void MarkApplied(DateTime CompletionDateTime, bool ContainsConflict, bool UpdateFromRemote, string Status)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkApplied", "Start");

            if (!IsPackageCompleted())
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("ReplicationQueueItem::MarkApplied", "Package status does not match.  Queue item not applied.");
                return;
            }

            if (UpdateFromRemote)
            {
                if (this.Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
                {
                    ReplicationPackage.MarkEventsTransferred();
                }
            }
            else
            {
                Row.AppliedDate = CompletionDateTime;
                Row.State = (short)ReplicationQueueItemState.Applied;
                Row.Status = (short)ReplicationQueueItemStatus.Completed;
                setStatusMessage(Status);
                Row.ContainsConflict = ContainsConflict;
                Row.IgnoreErrorEvents = false;

                Row.EventCount = ReplicationPackage.EventCount;
            }

            if (!ReplicationPackage.Adaptive && PackageConnection != null)
            {
                if (Server.Transport == Server.TransportMode.Offline)
                {
                    PackageConnection.AlertState = ReplicationPackage.State;
                    PackageConnection.AlertStatus = ReplicationPackage.LocalStatus;
                }
                else
                {
                    PackageConnection.AlertState = PackageState.Unknown;
                }
                PackageConnection.Update();
                ReplicationPackage.MarkPackageAttentionNeeded(false, true);
            }

            Update();

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::MarkApplied", "End");
        }

        /// <summary>
        /// Uses the passed item's replicator and config database, not this item's, to rewrite the
        /// server ID.
        /// </summary>
        internal void UpdateServerIDForAdapted(ReplicationQueueItem QueueItem, int ServerID, int AdapterServerId)
        {
            ReplicationQueueItemsDAL queueItemDataAccessLayer = new ReplicationQueueItemsDAL(QueueItem.Replicator, QueueItem.Replicator.ReplicatorConnection.ReplicatorConfigDatabase);
            using (queueItemDataAccessLayer)
            {
                queueItemDataAccessLayer.UpdateServerIDForAdapted(QueueItem, ServerID, AdapterServerId);
            }
        }

        /// <summary>
        /// Applies pulled remote status only when the local State value is at most the remote one,
        /// or the remote is ReadyForTransfer, so it relies on the enum's numeric order. An item
        /// with ServerID 0 finds its connection through the given server. Completed/Applied and
        /// Applied/Error update the item and connection, and other errors go through MarkError.
        /// Outbound items waiting for data blocks are sent to MarkRetrieveDataBlocks. Failures are
        /// logged as history events and rethrown.
        /// </summary>
        internal void updateQueueItem(PackageInfo PackageInfo, Server Server, bool UpdateStatus)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::updateQueueItem", "Start");

            try
            {
                if (Row.State <= (short)PackageInfo.State || PackageInfo.State == ReplicationQueueItemState.ReadyForTransfer)
                {
                    PackageConnection connection = this.PackageConnection;
                    if (ServerID == 0)
                    {
                        connection = this.ReplicationPackage.PackageConnections.GetByServerId(Server.ServerID);
                    }
                    if (UpdateStatus || PackageInfo.Status == ReplicationQueueItemStatus.Completed || PackageInfo.Status == ReplicationQueueItemStatus.Error)
                    {
                        if (PackageInfo.Status == ReplicationQueueItemStatus.Completed)
                        {
                            if (PackageInfo.State == ReplicationQueueItemState.Applied)
                            {
                                MarkApplied(System.DateTime.UtcNow, false, true, PackageInfo.StatusMessage);
                            }

                            if (connection != null)
                            {
                                connection.RemoteState = PackageState.Applied;
                                connection.RemoteStatus = PackageStatus.Active;
                                connection.ConnectionStatusMessage = PackageInfo.StatusMessage;
                                connection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "Applied - Pulled");
                            }
                        }
                        else if (PackageInfo.State == ReplicationQueueItemState.Applied && PackageInfo.Status == ReplicationQueueItemStatus.Error)
                        {
                            MarkAppliedWithErrors(System.DateTime.UtcNow, false, true, PackageInfo.StatusMessage);
                            if (connection != null)
                            {
                                connection.RemoteState = PackageState.Applied;
                                connection.RemoteStatus = PackageStatus.Error;
                                connection.ConnectionStatusMessage = PackageInfo.StatusMessage;
                                connection.LogReceiveNotification(PackageStatus.Error, PackageDataState.None, "AppliedWithErrors - Pulled");
                            }
                        }
                        else if (PackageInfo.Status == ReplicationQueueItemStatus.Error)
                        {
                            MarkError(PackageInfo.StatusMessage, false, true, null);
                            if (connection != null)
                            {
                                connection.RemoteStatus = PackageStatus.Error;
                                connection.ConnectionStatusMessage = PackageInfo.StatusMessage;
                                connection.LogReceiveNotification(PackageStatus.Error, PackageDataState.None, "Error - Pulled");
                            }
                        }

                        if (connection != null)
                        {
                            connection.AlertState = PackageState.Unknown;
                            connection.Update();
                            ReplicationPackage.MarkPackageAttentionNeeded(false, true);
                        }
                    }
                    if (LogicalDirection == ReplicationDirection.Outbound
                        && PackageInfo.State == ReplicationQueueItemState.WaitingForDataBlocks)
                    {
                        MarkRetrieveDataBlocks(PackageInfo.StatusMessage, PackageInfo.FileCRC);
                        if (connection != null)
                            connection.LogReceiveNotification(PackageStatus.Active, PackageDataState.None, "WaitingForDataBlocks - Pulled");
                    }
                }
            }
            catch (Exception ex)
            {
                ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.Error, PackageStatus.Error, ex.Message, Server);
                throw;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("ReplicationQueueItem::updateQueueItem", "End");
        }

        /// <summary>
        /// When the queue permits another transfer, a send job is created with the current job ID,
        /// and the item is saved as Transferring before the job starts. A failure in any of these
        /// steps is passed to MarkWaitingForServer, which may throw once retries run out. Without a
        /// free transfer slot the item waits through MarkWaitingForBITSServer.
        /// </summary>
        protected void queueBITSUpload()
        {
            if (ReplicationQueue.IsTransferPermitted)
            {
                ITransport transport = null;
                try
                {
                    Guid newBitsJobId = Server.Transports.CreateSendPackage(PackageID, ID, this.PublishServer.PackageDataPath + FileNameFull, FileNameFull, this.Replicator.Settings.GeneralSettings.AuthenticationMode, BITSJobID, out transport);
                    BITSJobID = newBitsJobId;

                    MarkDownloading(string.Empty, System.DateTime.UtcNow);
                    transport.StartTransfer(newBitsJobId);
                    ReplicationQueue.incrementDownloadCount();
                    ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.WaitingForTransfer, PackageStatus.Active, PackageDataState.NoDataRequired, Server);
                }
                catch (Exception ex)
                {
                    MarkWaitingForServer(ex.Message);
                    ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.WaitingForTransfer, PackageStatus.Error, ex.Message, ReplicationPackage.NeededDataStateForDirection(ReplicationDirection.Outbound), Server);
                }
            }
            else
            {
                MarkWaitingForBITSServer(ResourceText.GetString("MAX_BITS_TRANSFER_LIMIT_REACHED"));
            }
        }

        #endregion

        #endregion

        #region Serialized Methods

        /// <summary>
        /// Writes the row through the queue item data layer, and checks row errors, with throwing
        /// allowed, only when the data layer reports success.
        /// </summary>
        protected override void updateDataRepository()
        {
            if (Row != null)
            {
                bool retVal = false;
                ReplicationQueueItemsDAL queueItemsDataAccessLayer = new ReplicationQueueItemsDAL(Replicator, Replicator.ReplicatorConnection.ReplicatorConfigDatabase);

                using (queueItemsDataAccessLayer)
                {
                    retVal = queueItemsDataAccessLayer.UpdateReplicationQueueItem(Row);
                }

                if (retVal)
                {
                    HandlerRowErrors(true);
                }
            }
        }

        #endregion

    }
}
