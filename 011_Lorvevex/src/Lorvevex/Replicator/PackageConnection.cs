/*
 * Tracks one replication package's link to one remote server, backed by a row in a
 * package-connections typed dataset. It records what the remote side last reported (remote state,
 * status and data) next to what was last alerted to it, and the package's own current values.
 * loadDBState copies row columns into fields, and saveDBState writes back only changed values, or
 * every value when the row is detached, stamping the remote and alert dates whenever those values
 * change. The package, server, queue item and publish server are resolved lazily and cached.
 * UpdateConnection sends notifications through the Server with retry counting and pausing, while
 * ConfirmConnection and confirmRemotePackage query the remote through an adaptive handler and
 * persist the reply via Update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;

using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;

using Microsoft.SharePoint;

using Brabefen.Replicator.Interfaces;

using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.AdaptiveHandler;
using Lorvevex.Replicator.Data;
using Lorvevex.Replicator.BusinessEntities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// The type is serializable, but the package, queue item and publish server fields are excluded
    /// from serialization; their getters test for null and resolve them again on first use.
    /// </summary>
    [Serializable]
    public class PackageConnection : DatabaseBaseObject
    {
        /// <summary>
        /// Describes the status of a package connection
        /// </summary>
        public enum PackageConnectionStatus : int
        {
            /// <summary>
            /// These values are written to the row as a short in saveDBState, so every member fits
            /// that column. The failure-like members are negative, and Available is zero.
            /// </summary>
            Cancelled = -1000,
            Failure = -2,
            Error = -1,
            Available = 0,
            None = 50
        }

        #region Member Variables

        /// <summary>
        /// Cache filled by the Package getter from the parent collection; it is not serialized.
        /// </summary>
        [NonSerialized]
        private ReplicationPackage _package = null;
        private Guid _webApplicationId = Guid.Empty;
        private Guid _packageId = Guid.Empty;
        /// <summary>
        /// Cache for the Server getter. It is set back to null after the server is paused in
        /// UpdateConnection, so the next access looks the server up again.
        /// </summary>
        private Server _server = null;
        /// <summary>
        /// Stays -1 until loadDBState copies ServerId from the row; the Server getter uses it as
        /// the key into the publish server's server list.
        /// </summary>
        private int _serverId = -1;

        /// <summary>
        /// saveDBState sets this to UtcNow whenever any of the three remote values differs from the
        /// row, then writes it to the RemoteDate column in the same pass.
        /// </summary>
        private DateTime _remoteDate = DateTime.MinValue;
        /// <summary>
        /// An empty value means the URL has not been built yet. RemotePackageUrl keeps trying while
        /// it is empty and returns the cached value once set.
        /// </summary>
        private string _remotePackageUrl = string.Empty;

        [NonSerialized]
        private ReplicationQueueItem _queueItem = null;

        private DateTime _modified = DateTime.MinValue;
        private DateTime _created = DateTime.MinValue;

        /// <summary>
        /// The remote triple holds what the remote server last reported. confirmRemotePackage,
        /// ConfirmConnection or UpdateRemoteStateStatus set it, and saveDBState persists it.
        /// </summary>
        private Brabefen.Replicator.Interfaces.PackageState _remoteState;
        private Brabefen.Replicator.Interfaces.PackageStatus _remoteStatus;
        private Brabefen.Replicator.Interfaces.PackageDataState _remotePackageData;

        /// <summary>
        /// The alert triple holds the package values last notified to this server. IsAlertNeeded
        /// compares it with the package's current values, and any difference means another
        /// notification is due.
        /// </summary>
        private Brabefen.Replicator.Interfaces.PackageState _alertState = Brabefen.Replicator.Interfaces.PackageState.NotSent;
        private Brabefen.Replicator.Interfaces.PackageStatus _alertStatus = Brabefen.Replicator.Interfaces.PackageStatus.NotSent;
        private DateTime _alertDate = DateTime.MinValue;
        private Brabefen.Replicator.Interfaces.PackageDataState _alertPackageData;

        /// <summary>
        /// Loaded from the row's short column by a direct cast, so a stored number outside the enum
        /// still becomes a value of this type.
        /// </summary>
        private PackageConnectionStatus _connectionStatus;
        private string _connectionStatusMessage = string.Empty;

        /// <summary>
        /// Counts failed UpdateConnection attempts. It is compared with the server's MaxRetryCount
        /// and MaxRetryCountBeforePause, and resetConnectionAttempt sets it back to zero.
        /// </summary>
        private int _connectionUpdateAttempts = 0;
        /// <summary>
        /// Together with the PackageConnectionRetyWait setting, this spaces retries in
        /// UpdateConnection. UpdateConnectionAttempt stamps it on each counted or uncounted
        /// attempt.
        /// </summary>
        private DateTime _lastConnectionUpdateAttempt = DateTime.UtcNow;

        /// <summary>
        /// Set by MarkConfirmationNeeded and read back in loadDBState. saveDBState never writes it;
        /// the flag reaches the database only through PackageConnectionsDAL.
        /// </summary>
        private bool _connectionConfirmationNeeded = false;
        private DateTime _lastConnectionConfirmationAttempt = DateTime.UtcNow;

        /// <summary>
        /// Persisted by saveDBState; only code inside the assembly can change it, through the
        /// internal setter.
        /// </summary>
        private long _dataTransferredSize = 0;

        /// <summary>
        /// Redirect details loaded from and saved to the row; the repository id is held as a single
        /// string joined from two GUID columns.
        /// </summary>
        private bool _redirected = false;
        private string _redirectedUrl;
        /// <summary>
        /// Kept in the form "siteId;webId". loadDBState builds it from RedirectedSiteId and
        /// RedirectedWebId, and saveDBState splits it back.
        /// </summary>
        private string _redirectedRepositoryId;

        #endregion

        #region Constructors

        /// <summary>
        /// All state comes from the supplied data row; the base class receives the parent
        /// collection, the row and the new-row flag.
        /// </summary>
        public PackageConnection(BaseCollection ParentCollection, System.Data.DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
        }

        #endregion

        #region Member Properties

        /// <summary>
        /// Gets the row.
        /// </summary>
        /// <value>The row.</value>
        internal Lorvevex.Replicator.BusinessEntities.PackageConnectionsDS.PackageConnectionsRow Row
        {
            // Casts the base row to the typed PackageConnectionsRow, so this throws
            // InvalidCastException if the object was built over a row from a different table type.
            get { return (Lorvevex.Replicator.BusinessEntities.PackageConnectionsDS.PackageConnectionsRow)row; }
        }

        public Guid WebApplicationId { get { return this._webApplicationId; } }
        public Guid PackageId { get { return this._packageId; } }

        /// <summary>
        /// Gets the package.
        /// </summary>
        /// <value>The package.</value>
        public ReplicationPackage Package
        {
            get
            {
                if (this._package == null)
                {
                    // The parent collection must be a PackageConnectionsCollection; its
                    // ReplicationPackage is cached here and reused for every later access.
                    this._package = ((PackageConnectionsCollection)this.parentCollection).ReplicationPackage;
                }
                return this._package;
            }
        }
        public int ServerId { get { return this._serverId; } }
        public string ServerName
        {
            get
            {
                // Falls back to the CONNECTION_MISSING resource text when the server cannot be
                // resolved or when reading its name throws a ReplicatorException.
                string serverName = ResourceText.GetString("CONNECTION_MISSING");
                if (this.Server != null)
                {
                    try { serverName = this.Server.Name; }
                    catch (Brabefen.Replicator.ReplicatorException) { }
                }
                return serverName;
            }
        }
        public bool LegacyConnection { get { return this.Server.LegacyConnection; } }

        /// <summary>
        /// Gets the server.
        /// </summary>
        /// <value>The server.</value>
        public Server Server
        {
            get
            {
                // While the cache is null, each access repeats the lookup, so a server that was
                // missing can be found later.
                if (this._server == null)
                {
                    try
                    {
                        // The server is looked up in the publish server's Servers by _serverId. A
                        // KeyNotFoundException leaves the cache null, and callers such as
                        // ServerName and QueueItem treat that as a missing server.
                        this._server = this.Package.PublishServer.Servers[this._serverId];
                    }
                    catch (KeyNotFoundException) { }
                    if(this._server != null) 
                    {
                        // For adaptive packages, the template server of the map family's
                        // replication group is attached to the server. The nested this.Server call
                        // returns the instance just cached, and the template is skipped when it is
                        // that same server.
                        if (this.Package.Adaptive)
                        {
                            try
                            {
                                ReplicationGroup rg = this.Package.PublishServer.ReplicationGroups[this.Package.ReplicationMapFamily.ReplicationGroupName];
                                Server templateSvr = rg.TemplateServer;
                                if (templateSvr != null && templateSvr.ServerID != this.Server.ServerID)
                                {
                                    this._server.TemplateServer = templateSvr;
                                }
                            }
                            catch { /* The server no longer exists - caught in Server */ }
                        }
                        // The package classification decides whether the server should use its
                        // secondary URL; it is applied each time the server is resolved into the
                        // cache.
                        if (this.Package.Classification != null)
                        {
                            this._server.UseSecondaryUrl = this.Package.Classification.UseSecondaryUrl;
                        }
                    }
                }
                return this._server;
            }
        }
        internal bool ServerExists
        {
            get
            {
                bool serverExists = false;
                try
                {
                    // ServerExists turns a ReplicatorException thrown while resolving the server
                    // into false, rather than letting it reach the caller.
                    serverExists = this.Server != null;
                }
                catch (Brabefen.Replicator.ReplicatorException) { }
                
                return serverExists;
            }
        }
        /// <summary>
        /// Gets the queue item.
        /// </summary>
        /// <value>The queue item.</value>
        public ReplicationQueueItem QueueItem
        {
            get
            {
                if (this._queueItem == null)
                {
                    try
                    {
                        // Outbound packages, and adaptive packages whose server works as a
                        // FirewalledSender, look up the item for this server and package. Any
                        // other case, including an outbound package whose server is missing, takes
                        // the first queue item for the package on any server.
                        if (((this.Package.Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound) ||
                            ((this.Package.Adaptive) && (this.Server?.ServerReplicationMode == ReplicationMode.FirewalledSender))) &&
                            (this.Server != null))
                        {
                            this._queueItem = this.PublishServer.ReplicationQueue.GetQueueItemByPackageID(this.Server.ServerID, this.Package.PackageID);
                        }
                        else
                        {
                            // If the package-wide list is empty, the cache stays null and the
                            // lookup runs again on the next access.
                            List<ReplicationQueueItem> queueItems = this.PublishServer.ReplicationQueue.GetQueueItemByPackageID(this.Package.PackageID);
                            if (queueItems.Count > 0)
                            {
                                this._queueItem = queueItems[0];
                            }

                        }
                    }

                    catch (KeyNotFoundException) { }
                }
                return this._queueItem;
            }
            // addInboundQueueItem and addOutboundQueueItem store newly created items here, and
            // resetConnection clears it after deleting an item so it is looked up afresh.
            internal set
            {
                this._queueItem = value;
            }
        }
        /// <summary>
        /// Gets the queue item ID.
        /// </summary>
        /// <value>The queue item ID.</value>
        public Guid QueueItemID
        {
            get
            {
                Guid queueItemId = Guid.Empty;
                // The package-wide lookup can return an item that belongs to another server; in
                // that case the ID is reported as Guid.Empty, so confirmRemotePackage does not
                // query with a foreign item.
                if((this.QueueItem != null) && (this.QueueItem.ServerID == this.ServerId))
                {
                    queueItemId = this.QueueItem.ID;
                }
                return queueItemId;
            }
        }
        /// <summary>
        /// Gets the queue item state.
        /// </summary>
        /// <value>The state of the queue item.</value>
        public ReplicationQueueItemState QueueItemState
        {
            get
            {
                // Reports Invalid when no queue item could be resolved.
                ReplicationQueueItemState queueItemState = ReplicationQueueItemState.Invalid;
                if (this.QueueItem != null)
                {
                    queueItemState = this.QueueItem.State;
                }
                return queueItemState;
            }
        }
        /// <summary>
        /// Gets the queue item status.
        /// </summary>
        /// <value>The queue item status.</value>
        public ReplicationQueueItemStatus QueueItemStatus
        {
            get
            {
                // Reports Invalid when no queue item could be resolved.
                ReplicationQueueItemStatus queueItemStatus = ReplicationQueueItemStatus.Invalid;
                if (this.QueueItem != null)
                {
                    queueItemStatus = this.QueueItem.Status;
                }
                return queueItemStatus;
            }
        }
        public bool OriginPoint
        {
            get
            {
                // True when the remote server's virtual server ID equals the package's origin web
                // application, meaning this connection points back at the package's source.
                // UpdateConnection never cascades to such a server.
                return (this.Server != null) &&
                    (this.Package.OriginWebApplicationId == this.Server.RemoteVirtualServerID);
            }
        }

        /// <summary>
        /// Gets the queue item status date.
        /// </summary>
        /// <value>The queue item status date.</value>
        public DateTime QueueItemStatusDate
        {
            get
            {
                // Reports DateTime.MinValue when no queue item exists.
                DateTime queueItemStatusDate = DateTime.MinValue;
                if (this.QueueItem != null)
                {
                    queueItemStatusDate = this.QueueItem.StatusDate;
                }
                return queueItemStatusDate;
            }
        }

        /// <summary>
        /// Gets the modified.
        /// </summary>
        /// <value>The modified.</value>
        public DateTime Modified { get { return this._modified; } }
        /// <summary>
        /// ToLocalTime treats a value of Unspecified kind as UTC, so the stored Modified value is
        /// shown as local time either way.
        /// </summary>
        public DateTime LocalModified { get { return this.Modified.ToLocalTime(); } }
        /// <summary>
        /// Gets the created.
        /// </summary>
        /// <value>The created.</value>
        public DateTime Created { get { return this._created; } }

        /// <summary>
        /// Gets or sets the state of the remote.
        /// </summary>
        /// <value>The remote state.</value>
        public Brabefen.Replicator.Interfaces.PackageState RemoteState
        {
            get { return this._remoteState; }
            set { this._remoteState = value; }
        }
        /// <summary>
        /// Gets or sets the remote status.
        /// </summary>
        /// <value>The remote status.</value>
        public Brabefen.Replicator.Interfaces.PackageStatus RemoteStatus
        {
            get { return this._remoteStatus; }
            set { this._remoteStatus = value; }
        }
        public Brabefen.Replicator.Interfaces.PackageDataState RemotePackageData
        {
            get { return this._remotePackageData; }
            set { this._remotePackageData = value; }
        }
        /// <summary>
        /// Only saveDBState changes this, by stamping UtcNow when a remote value changes;
        /// loadDBState restores it from the row.
        /// </summary>
        public DateTime RemoteDate { get { return this._remoteDate; } }
        public string RemotePackageUrl
        {
            get
            {
                // Built on first successful use and then cached. It stays empty, and is retried on
                // later reads, while the server is missing or no package or queue ID is known.
                if (string.IsNullOrEmpty(this._remotePackageUrl))
                {
                    string subDir = string.Empty;
                    Server remoteServer = null;
                    try { remoteServer = this.Server; }
                    catch (Brabefen.Replicator.ReplicatorException) { }
                    if(remoteServer != null)
                    {
                        // WSS3 maps to the sub-directory WSS30, and WSS4, MSF15 and WSS16 all map
                        // to WSS40. Any other version leaves the sub-directory empty.
                        switch(remoteServer.SharePointMajorVersion)
                        {
                            case SharePointMajorVersion.WSS3:
                                subDir = "WSS30";
                                break;
                            case SharePointMajorVersion.WSS4:
                            case SharePointMajorVersion.MSF15:
                            case SharePointMajorVersion.WSS16:
                                subDir = "WSS40";
                                break;
                        }
                        Guid packageId = Guid.Empty;
                        Guid qId = Guid.Empty;
                        // Adaptive packages are addressed by package ID. Otherwise the queue item
                        // ID is passed as the package ID for outbound packages and as the queue ID
                        // for inbound ones, and both remain empty when there is no queue item.
                        if (this.Package.Adaptive)
                        {
                            packageId = this.Package.PackageID;
                        }
                        else if (this.QueueItem != null)
                        {
                            if (this.Package.Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound)
                            {
                                packageId = this.QueueItem.ID;
                            }
                            else
                            {
                                qId = this.QueueItem.ID;
                            }
                        }
                        if((packageId != Guid.Empty) || (qId != Guid.Empty))
                        {
                            // The direction is inverted because the remote side holds an outbound
                            // package as inbound, and the other way round. This temporary value is
                            // only an argument for DetermineRemoteUrlForPackage, whose result
                            // replaces it.
                            switch(this.Package.Direction)
                            {
                                case Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound:
                                    this._remotePackageUrl = "Inbound";
                                    break;
                                case Brabefen.Replicator.Interfaces.ReplicationDirection.Inbound:
                                    this._remotePackageUrl = "Outbound";
                                    break;
                            }
                            // The remote server builds the final URL from the sub-directory, the
                            // inverted direction name and the chosen IDs; the result is cached in
                            // the same field.
                            this._remotePackageUrl = remoteServer.DetermineRemoteUrlForPackage(subDir, this._remotePackageUrl, packageId, qId);
                        }

                    }
                }
                return this._remotePackageUrl;
            }
        }
        /// <summary>
        /// Gets or sets the state of the alert.
        /// </summary>
        /// <value>The state of the alert.</value>
        public Brabefen.Replicator.Interfaces.PackageState AlertState
        {
            get { return this._alertState; }
            set { this._alertState = value; }
        }
        /// <summary>
        /// Gets or sets the alert status.
        /// </summary>
        /// <value>The alert status.</value>
        public Brabefen.Replicator.Interfaces.PackageStatus AlertStatus
        {
            get { return this._alertStatus; }
            set { this._alertStatus = value; }
        }
        public Brabefen.Replicator.Interfaces.PackageDataState AlertPackageData
        {
            get { return this._alertPackageData; }
            set { this._alertPackageData = value; }
        }
        /// <summary>
        /// Persisted as a short by saveDBState. ConfirmConnection sets it to Error when the remote
        /// reports the package Missing.
        /// </summary>
        public PackageConnectionStatus ConnectionStatus
        {
            get { return this._connectionStatus; }
            set { this._connectionStatus = value; }
        }
        /// <summary>
        /// Gets or sets the connection status message.
        /// </summary>
        /// <value>The connection status message.</value>
        public string ConnectionStatusMessage
        {
            get { return this._connectionStatusMessage; }
            set { this._connectionStatusMessage = value; }
        }

        /// <summary>
        /// These counters are read-only here. UpdateConnectionAttempt, resetConnectionAttempt and
        /// the MarkConfirmation methods change the underlying fields.
        /// </summary>
        public int ConnectionUpdateAttempts { get { return this._connectionUpdateAttempts; } }
        public bool ConnectionConfirmationNeeded { get { return this._connectionConfirmationNeeded; } }
        public DateTime LastConnectionUpdateAttempt { get { return this._lastConnectionUpdateAttempt; } }
        public DateTime LastConnectionConfirmationAttempt { get { return this._lastConnectionConfirmationAttempt; } }

        public long DataTransferredSize 
        {
            get { return this._dataTransferredSize; }
            internal set { this._dataTransferredSize = value; } 
        }

        public bool Redirected
        {
            get
            {
                return this._redirected;
            }
            set
            {
                this._redirected = value;
            }
        }
        public string RedirectedUrl
        {
            get
            {
                return this._redirectedUrl;
            }
            set
            {
                this._redirectedUrl = value;
            }
        }
        public string RedirectedRepositoryId
        {
            get
            {
                return this._redirectedRepositoryId;
            }
            set
            {
                this._redirectedRepositoryId = value;
            }
        }

        [NonSerialized]
        private PublishServer _publishServer = null;
        protected PublishServer PublishServer
        {
            get
            {
                // The publish server is taken once from the package and cached; it is not
                // serialized.
                if(this._publishServer == null)
                {
                    this._publishServer = this.Package.PublishServer;
                }
                return this._publishServer;
            }
        }

        /// <summary>
        /// Sets the force notification.
        /// </summary>
        /// <value>The force notification.</value>
        internal bool Force
        {
            // Writes straight to the row's Force column and keeps no field, so the value is not
            // part of loadDBState or saveDBState.
            set { this.Row.Force = value; }
        }

        #endregion

        #region Member Methods

        /// <summary>
        /// Only the fields are changed, and Force goes to the row at once. The remote values reach
        /// the database, and restamp RemoteDate if they changed, only when Update later runs
        /// saveDBState.
        /// </summary>
        public void UpdateRemoteStateStatus(Brabefen.Replicator.Interfaces.PackageState RemoteState,
                                            Brabefen.Replicator.Interfaces.PackageStatus RemoteStatus,
                                            Brabefen.Replicator.Interfaces.PackageDataState RemotePackageData,
                                            bool Force = false)
        {
            this.RemoteState = RemoteState;
            this.RemoteStatus = RemoteStatus;
            this.RemotePackageData = RemotePackageData;
            this.Force = Force;
        }

        public override void Delete()
        {
            base.Delete();
        }

        #endregion

        #region DatabaseBaseObject Methods

        /// <summary>
        /// The base state is loaded first. The remote, alert and status columns are stored as
        /// numbers and cast straight to their enums.
        /// </summary>
        internal override void loadDBState()
        {
            base.loadDBState();

            this._webApplicationId = this.Row.WebApplicationId;
            this._packageId = this.Row.PackageId;
            this._serverId = this.Row.ServerId;

            this._remoteState = (Brabefen.Replicator.Interfaces.PackageState)this.Row.RemoteState;
            this._remoteStatus = (Brabefen.Replicator.Interfaces.PackageStatus)this.Row.RemoteStatus;
            this._remotePackageData = (Brabefen.Replicator.Interfaces.PackageDataState)this.Row.RemotePackageData;
            this._remoteDate = this.Row.RemoteDate;

            this._alertState = (Brabefen.Replicator.Interfaces.PackageState)this.Row.AlertState;
            this._alertStatus = (Brabefen.Replicator.Interfaces.PackageStatus)this.Row.AlertStatus;
            this._alertPackageData = (Brabefen.Replicator.Interfaces.PackageDataState)this.Row.AlertPackageData;
            this._alertDate = this.Row.AlertDate;

            this._modified = this.Row.Modified;
            this._created = this.Row.Created;

            this._connectionStatus = (PackageConnectionStatus)this.Row.ConnectionStatus;
            this._connectionStatusMessage = this.Row.ConnectionStatusMessage;

            this._connectionUpdateAttempts = this.Row.ConnectionUpdateAttempts;
            this._lastConnectionUpdateAttempt = this.Row.LastConnectionUpdateAttempt;

            this._connectionConfirmationNeeded = this.Row.ConnectionConfirmationNeeded;
            this._lastConnectionConfirmationAttempt = this.Row.LastConnectionConfirmationAttempt;

            this._dataTransferredSize = this.Row.DataTransferredSize;

            this._redirected = this.Row.Redirected;
            this._redirectedUrl = this.Row.RedirectedUrl;
            // The repository id is rebuilt only when a site id is stored; otherwise the field
            // keeps whatever value it already had.
            if (this.Row.RedirectedSiteId != Guid.Empty)
            {
                // For example, site and web GUIDs S and W are joined as "S;W", which saveDBState
                // splits back on the semicolon.
                this._redirectedRepositoryId = string.Join(";",
                    this.Row.RedirectedSiteId.ToString(),
                    this.Row.RedirectedWebId.ToString());
            }
        }
        internal override void saveDBState()
        {
            base.saveDBState();

            // A detached row has not been added to a table yet, so every column is assigned. For
            // an attached row, only columns whose stored value differs from the field are
            // assigned.
            bool saveAll = this.Row.RowState == System.Data.DataRowState.Detached;

            if (saveAll || (this.Row.WebApplicationId != this._webApplicationId)) { this.Row.WebApplicationId = this._webApplicationId; }
            if (saveAll || (this.Row.PackageId != this._packageId)) { this.Row.PackageId = this._packageId; }
            if (saveAll || (this.Row.ServerId != this._serverId)) { this.Row.ServerId = this._serverId; }

            if (saveAll || (this.Row.ConnectionStatus != (short)this._connectionStatus)) { this.Row.ConnectionStatus = (short)this._connectionStatus; }
            if (saveAll || (this.Row.ConnectionStatusMessage != this._connectionStatusMessage)) { this.Row.ConnectionStatusMessage = this._connectionStatusMessage; }

            // Any change to the remote state, status or data stamps _remoteDate. The RemoteDate
            // check below must stay after these three, so the new stamp is saved in the same pass.
            if (saveAll || (this.Row.RemoteState != (short)this._remoteState)) 
            {
                this.Row.RemoteState = (short)this._remoteState; 
                this._remoteDate = DateTime.UtcNow;
            }
            if (saveAll || (this.Row.RemoteStatus != (short)this._remoteStatus)) 
            {
                this.Row.RemoteStatus = (short)this._remoteStatus; 
                this._remoteDate = DateTime.UtcNow;
            }
            if (saveAll || (this.Row.RemotePackageData != (short)this._remotePackageData)) 
            {
                this.Row.RemotePackageData = (short)this._remotePackageData; 
                this._remoteDate = DateTime.UtcNow;
            }
            // On a detached row the three checks above have already restamped _remoteDate to now,
            // so the first save records the creation time rather than the loaded value.
            if (saveAll || (this.Row.RemoteDate != this._remoteDate)) { this.Row.RemoteDate = this._remoteDate; }
            
            // Alert values follow the same pattern: a change stamps _alertDate, and the AlertDate
            // column is written after the three checks.
            if (saveAll || (this.Row.AlertState != (short)this._alertState)) 
            {
                this.Row.AlertState = (short)this._alertState; 
                this._alertDate = DateTime.UtcNow;
            }
            if (saveAll || (this.Row.AlertStatus != (short)this._alertStatus)) 
            {
                this.Row.AlertStatus = (short)this._alertStatus;
                this._alertDate = DateTime.UtcNow;
            }
            if (saveAll || (this.Row.AlertPackageData != (short)this._alertPackageData)) 
            {
                this.Row.AlertPackageData = (short)this._alertPackageData; 
                this._alertDate = DateTime.UtcNow;
            }
            if (saveAll || (this.Row.AlertDate != this._alertDate)) { this.Row.AlertDate = this._alertDate; }

            if (saveAll || (this.Row.DataTransferredSize != this._dataTransferredSize)) { this.Row.DataTransferredSize = this._dataTransferredSize; }

            // Attempt counters and timestamps are saved here. The ConnectionConfirmationNeeded
            // flag is not; PackageConnectionsDAL writes it directly.
            if (saveAll || (this.Row.ConnectionUpdateAttempts != this._connectionUpdateAttempts)) { this.Row.ConnectionUpdateAttempts = this._connectionUpdateAttempts; }
            if (saveAll || (this.Row.LastConnectionUpdateAttempt != this._lastConnectionUpdateAttempt)) { this.Row.LastConnectionUpdateAttempt = this._lastConnectionUpdateAttempt; }

            if (saveAll || (this.Row.LastConnectionConfirmationAttempt != this._lastConnectionConfirmationAttempt)) { this.Row.LastConnectionConfirmationAttempt = this._lastConnectionConfirmationAttempt; }

            if (saveAll || (this.Row.Redirected != this._redirected)) { this.Row.Redirected = this._redirected; }
            if (saveAll || (this.Row.RedirectedUrl != this._redirectedUrl)) { this.Row.RedirectedUrl = this._redirectedUrl; }

            // The "site;web" string is split back into two GUIDs. A part that fails to parse, or
            // is absent, becomes Guid.Empty; for example a value with no semicolon sets only the
            // site id.
            Guid redirectedSiteID = Guid.Empty;
            Guid redirectedWebId = Guid.Empty;
            if (!string.IsNullOrEmpty(this.RedirectedRepositoryId))
            {
                string[] parts = this.RedirectedRepositoryId.Split(';');
                if (parts.Length > 0)
                {
                    try { redirectedSiteID = new Guid(parts[0]); }
                    catch { }
                    if (parts.Length > 1)
                    {
                        try { redirectedWebId = new Guid(parts[1]); }
                        catch { }
                    }
                }
            }
            // When RedirectedRepositoryId is empty, both columns are cleared to Guid.Empty.
            if (saveAll || (this.Row.RedirectedSiteId != redirectedSiteID)) { this.Row.RedirectedSiteId = redirectedSiteID; }
            if (saveAll || (this.Row.RedirectedWebId != redirectedWebId)) { this.Row.RedirectedWebId = redirectedWebId; }
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Updates the connection.
        /// </summary>
        /// <returns>True of the connection succeeded.</returns>
        internal bool UpdateConnection()
        {
            // Returns true when there is nothing to send, or when the failure should not block the
            // next package. It returns false while paused, while waiting to retry, or after a
            // retryable failure.
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "Start", this.ServerName); }
            bool result = false;
            bool cancelTermination = false;

            // With no difference between the alert values and the package, the method returns at
            // once, and the attempt counter and timestamp are left untouched.
            if (!this.IsAlertNeeded)
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "No Alert Needed");
                    GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "End", this.ServerName);
                }
                return true;
            }

            // A paused server skips all work; result stays false.
            if (!this.Server.IsPaused)
            {

                // The first attempt runs immediately. Later ones wait PackageConnectionRetyWait
                // milliseconds after the last attempt: a last attempt at time T with a wait of
                // 60000 runs no earlier than T plus 60 seconds.
                if ((this.ConnectionUpdateAttempts == 0) ||
                    (this.LastConnectionUpdateAttempt.AddMilliseconds(this.Replicator.Settings.GeneralSettings.PackageConnectionRetyWait) <= DateTime.UtcNow))
                {

                    try
                    {
                        // Cascade when nothing has been alerted yet, the package is not deleted,
                        // this server is not the origin, the package is locally Completed or
                        // Cancelled, and the remote has not got it (NotSent or Missing).
                        // cancelTermination records that this branch was taken, for the
                        // retry-limit handling below.
                        if ((this.AlertState == Brabefen.Replicator.Interfaces.PackageState.NotSent) &&
                            (!this.Package.Deleted) && (!this.OriginPoint) &&
                            ((this.Package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Completed) || (this.Package.LocalStatus == Brabefen.Replicator.Interfaces.PackageStatus.Cancelled)) &&
                            ((this.RemoteState == Brabefen.Replicator.Interfaces.PackageState.NotSent) || (this.RemoteState == Brabefen.Replicator.Interfaces.PackageState.Missing)))
                        {
                            cancelTermination = true;
                            result = this.cascadePackage(false);
                        }
                        else
                        {
                            result = this.updateConnectionInternal();
                            // After a successful update to a server that is not accessible, the
                            // package's current values are recorded as alerted, so IsAlertNeeded
                            // reports no difference until the package changes again.
                            if (result && (!this.Server.IsAccessible))
                            {
                                this.AlertState = this.Package.State;
                                this.AlertStatus = this.Package.LocalStatus;
                                this.AlertPackageData = this.Package.DataState;
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                        // By default every exception may be retried and its own message is logged.
                        // For SOAP faults, SoapExceptionHelper decides both instead.
                        string exMsg = ex.Message;
                        bool retryAllowed = true;

                        //Handle the SoapExceptions
                        if (ex is System.Web.Services.Protocols.SoapException)
                        {
                            SoapExceptionHelper sEx = new SoapExceptionHelper((System.Web.Services.Protocols.SoapException)ex);

                            retryAllowed = sEx.RetryAllowed;
                            exMsg = sEx.Message;
                        }

                        //The UpdateConnectionAttempts increased by 1
                        this.UpdateConnectionAttempt(true);

                        // Every failure is written to the package history against this server,
                        // whether or not a retry is allowed.
                        this.Package.logHistoryEvent(PackageHistoryEvent.EventType.Error,
                            Brabefen.Replicator.Interfaces.PackageStatus.Error,
                            exMsg,
                            this.Server);

                        // Some exceptions are unrecoverable, so log and end the retry process.
                        if (retryAllowed)
                        {
                            // A retryable failure returns false; the branches below decide whether
                            // to pause the server or give up on a cascade.
                            result = false;

                            // With MaxRetryCount 10 and MaxRetryCountBeforePause 3, attempts 3, 6
                            // and 9 pause the server. At attempt 10 the limit is reached and the
                            // else-if branch applies instead.
                            if ((this.Server.MaxRetryCount == Server.INFINITERETRYCOUNT) || (this.ConnectionUpdateAttempts < this.Server.MaxRetryCount))
                            {
                                // If the process hasn't surpassed its retry limit, pause the server connection if the number of retries
                                // is a multiple of the server's MaxRetryCountBeforePause

                                if (this.Server.EnablePauseConnection && ((this.ConnectionUpdateAttempts % this.Server.MaxRetryCountBeforePause) == 0))
                                {
                                    // After pausing, the cached server is dropped, so the next
                                    // this.Server, including the one in the message below,
                                    // resolves the server again from the publish server.
                                    this.Server.PauseServer();
                                    this._server = null;

                                    //Events that says: MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED
                                    this.Package.logHistoryEvent(PackageHistoryEvent.EventType.EventStatus, Brabefen.Replicator.Interfaces.PackageStatus.Error,
                                        ResourceText.GetString("MAX_RETRY_COUNT_BEFORE_PAUSE_REACHED", this.Server.Name, this.Server.PauseRetriesUntilInLocalTime.ToString("MM-dd-yyyy h:mm tt")),
                                        this.Server);
                                }
                            }
                            else if (cancelTermination)
                            {
                                //Maximum ConnectionUpdateAttempts (Retries) Reached. The queue item is mark as Error in the next line, 
                                //so the termination is not longer needed to be sending
                                this.QueueItem.MarkError(exMsg, false);
                                // The cascade is abandoned once the retry limit is reached: the
                                // queue item is marked as an error and true lets processing move
                                // on. Without cancelTermination, a reached limit leaves result
                                // false.
                                result = true;
                            }
                        }
                        else
                        {
                            //if retryAllowed is False, I'll set result to True, so it keep working with 
                            //the next Packages and Connections
                            result = true;
                        }
                        // Only the failure path saves here, persisting the incremented attempt
                        // count and timestamp; the successful paths leave saving to their callers
                        // or to the server.
                        this.Update();
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "Update Failed", exMsg); }

                    }

                }
                else
                {
                    // The trace shows when the next retry becomes allowed.
                    if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "Waiting to Retry", this.LastConnectionUpdateAttempt.AddMilliseconds(this.Replicator.Settings.GeneralSettings.PackageConnectionRetyWait)); }
                }
            }
            else
            {
                if (GeneralSettings.TraceInfo)
                {
                    GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "Connection Paused");
                }
            }

            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::UpdateConnection", "End", this.ServerName); }
            return result;
        }
        /// <summary>
        /// Marks the confirmation needed.
        /// </summary>
        /// <param name="Force">if set to <c>true</c> [force].</param>
        public void MarkConfirmationNeeded(bool Force)
        {
            // In the DAL call below, the threshold is the configured PackageConfirmationThreshold,
            // in minutes, or zero when Force is set.
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::MarkConfirmationNeeded", string.Format("PackageConfirmationThreshold: Next Confirmation '{0}' ", this.LastConnectionConfirmationAttempt.AddMinutes(this.Replicator.Settings.GeneralSettings.PackageConfirmationThreshold)), this.ServerName); }

            PackageConnectionsDAL adapter = new PackageConnectionsDAL(this.Replicator, this.PublishServer.ReplicatorConfigDatabase);
            int threshold = 0;
            if (!Force)
            {
                threshold = this.Replicator.Settings.GeneralSettings.PackageConfirmationThreshold;
            }
            
            using (adapter)
            {
                adapter.MarkConfirmationNeeded(this.PackageId, this.PublishServer.ID, this.ServerId, threshold);
                // The local flag is set only after the DAL call returns. If the call throws, the
                // flag keeps its previous value, and the using block still disposes the adapter.
                this._connectionConfirmationNeeded = true;
            }
        }
        /// <summary>
        /// Marks the confirmation completed.
        /// </summary>
        public void MarkConfirmationCompleted()
        {
            // The timestamp is set in memory before the DAL call; saveDBState writes it to the row
            // on the next Update.
            this._lastConnectionConfirmationAttempt = DateTime.UtcNow;
            PackageConnectionsDAL adapter = new PackageConnectionsDAL(this.Replicator, this.PublishServer.ReplicatorConfigDatabase);
            
            using (adapter)
            {
                adapter.MarkConfirmationCompleted(this.PackageId, this.PublishServer.ID, this.ServerId);
            }
        }

        /// <summary>
        /// Confirms the connection.
        /// </summary>
        public void ConfirmConnection()
        {
            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("PC Remote Date: {0}", this.RemoteDate));
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("RemoteState: {0}", this.RemoteState));
            }

            // An inaccessible server leaves every field unchanged, and nothing is saved.
            if (!this.Server.IsAccessible)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", "Connection not accessible"); }
                return;
            }

            bool result = true;
            try
            {
                // confirmRemotePackage takes the ConfirmPackageState path, fills the remote
                // fields, stamps the attempt time and saves. An exception here returns without the
                // handling below.
                result = this.confirmRemotePackage(false, true);
            }
            catch(Exception ex)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("Error verifying Connection. '{0}'", ex.Message)); }
                return;
            }

            if (GeneralSettings.TraceInfo)
            {
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("Package exists on '{0}': {1}", this.ServerName, result));
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("RemoteState: {0}", this.RemoteState));
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("RemoteStatus: {0}", this.RemoteStatus));
                GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("RemotePackageData: {0}", this.RemotePackageData));
            }

            if (result)
            {
                // A remote Cancelled status cancels the local package too.
                if (this.RemoteStatus == Brabefen.Replicator.Interfaces.PackageStatus.Cancelled)
                {
                    this.Package.MarkCancelled();
                }

                // ReplicationNotNeeded reported by the remote is copied onto the package, and a
                // Missing package turns this connection's status to Error. Other states need no
                // action here.
                switch (this.RemoteState)
                {
                    case Brabefen.Replicator.Interfaces.PackageState.ReplicationNotNeeded:
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("Replication not needed from {0}.", this.ServerName)); }
                        this.Package.MarkReplicationNotNeeded(string.Empty, false);
                        break;

                    case Brabefen.Replicator.Interfaces.PackageState.Missing:
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::ConfirmConnection", string.Format("Package does not exist on. '{0}'", this.ServerName)); }
                        this.ConnectionStatus = PackageConnectionStatus.Error;
                        break;
                }
            }
            else
            {
                // The package is marked missing only when no alert is pending, it is locally
                // Completed, and this server is its origin, so the source no longer holds the
                // package.
                if ((!this.IsAlertNeeded) &&
                    (this.Package.LocalStatus == PackageStatus.Completed) &&
                    (this.Package.OriginWebApplicationId == this.Server.RemoteVirtualServerID))
                {
                    this.Package.MarkPackageMissing();
                }
                //if the package did not receive any response,
                // mark it as none existing
                this.RemoteState = Brabefen.Replicator.Interfaces.PackageState.Missing;
                this.RemoteStatus = Brabefen.Replicator.Interfaces.PackageStatus.NotFound;
            }
            // The save below persists the remote values and connection status. Changed remote
            // values also restamp RemoteDate.
            this.Update();
        }

        /// <summary>
        /// Logs the send notification.
        /// </summary>
        /// <param name="SentStatus">The sent status.</param>
        /// <param name="DataState">State of the data.</param>
        /// <param name="EventDetails">The event details.</param>
        public void LogSendNotification(Brabefen.Replicator.Interfaces.PackageStatus SentStatus, Brabefen.Replicator.Interfaces.PackageDataState DataState, string EventDetails)
        {
            // The event is recorded in the package history with this connection's server attached.
            this.Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, SentStatus,
                EventDetails, DataState, this.Server);
        }
        /// <summary>
        /// Logs the receive notification.
        /// </summary>
        /// <param name="ReceivedStatus">The received status.</param>
        /// <param name="DataState">State of the data.</param>
        /// <param name="EventDetails">The event details.</param>
        public void LogReceiveNotification(Brabefen.Replicator.Interfaces.PackageStatus ReceivedStatus, Brabefen.Replicator.Interfaces.PackageDataState DataState, string EventDetails)
        {
            // The event is recorded in the package history with this connection's server attached,
            // just as for send notifications.
            this.Package.logHistoryEvent(PackageHistoryEvent.EventType.ReceiveNotification, ReceivedStatus,
                EventDetails, DataState, this.Server);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Always stamps the attempt time. The counter grows only when asked, so
        /// confirmRemotePackage can record contact without counting toward the retry limit.
        /// </summary>
        public void UpdateConnectionAttempt(bool IncrementAttempt)
        {
            this._lastConnectionUpdateAttempt = DateTime.UtcNow;
            if (IncrementAttempt)
            {
                this._connectionUpdateAttempts++;
            }
        }
        /// <summary>
        /// Only the counter is cleared. A zero count lets the next UpdateConnection run without
        /// waiting for the retry interval.
        /// </summary>
        internal void resetConnectionAttempt()
        {
            this._connectionUpdateAttempts = 0;
        }

        /// <summary>
        /// Updates the connection internal.
        /// </summary>
        /// <returns></returns>
        private bool updateConnectionInternal()
        {
            // The server performs the actual notification for this connection, and its boolean
            // result is passed back as the success flag.
            return this.Server.updatePackage(this);
        }

        /// <summary>
        /// Resets the connection. Resetting the connection causes 
        /// everything to be started from scratch.
        /// </summary>
        internal void resetConnection(bool DeleteIfCompleted)
        {
            if (this.QueueItem != null)
            {
                // When DeleteIfCompleted is set, a queue item whose status is not the default is
                // deleted and dropped from the cache, so a new one can be created. Any other item
                // is restarted in place.
                if (DeleteIfCompleted && (this.QueueItem.Status != default(ReplicationQueueItemStatus)))
                {
                    this.QueueItem.Delete();
                    this.QueueItem = null;
                }
                else
                {
                    this.QueueItem.Restart(true, false);
                }
            }
        }
        /// <summary>
        /// Cascades the package.
        /// </summary>
        /// <returns></returns>
        internal bool cascadePackage(bool ForceAdaptiveNotificationType)
        {
            // Without the flag, the single-argument overload is used; otherwise the flag is passed
            // on to the server.
            if (!ForceAdaptiveNotificationType)
            {
                return this.Server.cascadePackage(this);
            }
            else
            {
                return this.Server.cascadePackage(this, ForceAdaptiveNotificationType);
            }
        }
        /// <summary>
        /// Gets a value indicating whether this instance is alert needed.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is alert needed; otherwise, <c>false</c>.
        /// </value>
        internal bool IsAlertNeeded
        {
            get
            {
                bool alertNeeded = false;
                // A non-adaptive package that needs no replication and has never been alerted
                // never needs an alert.
                if ((!this.Package.Adaptive) &&
                    (this.Package.State == PackageState.ReplicationNotNeeded) &&
                    (this.AlertState == PackageState.NotSent))
                {
                    if (GeneralSettings.TraceVerbose) { GeneralSettings.TraceExecution("PackageConnection::IsAlertNeeded", "Replication Not Needed"); }
                    alertNeeded = false;
                    return alertNeeded;
                }
                try
                {
                    // Any difference in data state, state or local status between the alert values
                    // and the package means an alert is due. For example, local status Completed
                    // against alert status NotSent gives true. Any exception here leaves the
                    // result false.
                    alertNeeded = ((this.AlertPackageData != this.Package.DataState) ||
                        (this.AlertState != this.Package.State) ||
                        (this.AlertStatus != this.Package.LocalStatus));
                }
                catch { }
                return alertNeeded;
            }
        }
        internal bool IsConfirmationNeeded
        {
            get
            {
                // A remote Completed or NotSent status calls for confirmation; every other remote
                // status does not.
                return (this.RemoteStatus == Brabefen.Replicator.Interfaces.PackageStatus.Completed) ||
                    (this.RemoteStatus == Brabefen.Replicator.Interfaces.PackageStatus.NotSent);
            }
        }
        internal bool IsPurgeOk
        {
            get
            {
                // Purging is allowed for non-adaptive packages that need no replication, or when
                // neither an alert nor a confirmation is pending.
                return ((!this.Package.Adaptive) &&
                    (this.Package.State == PackageState.ReplicationNotNeeded))
                    ||
                    (((!this.IsAlertNeeded) && (
                        !this.IsConfirmationNeeded)));
            }
        }

        /// <summary>
        /// Adds the inbound queue item. Trys to find the name of the map for the queue item.
        /// </summary>
        internal void addInboundQueueItem()
        {
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::AddInboundQueueItem", "Start"); }

            // Only creates an item when none can be resolved; an existing item is left as it is.
            if (this.QueueItem == null)
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::AddInboundQueueItem", "No Queue Item"); }
                //Need to get the map name
                string replicationMapName = this.PublishServer.Name;
                // The first argument for the new item is the package ID, whether or not a map
                // family is found.
                Guid mapFamilyId = this.Package.PackageID;

                Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily mapFamily = null;
                try
                {
                    // Map families are requested for the package's family and local family, then
                    // filtered on the local family ID. The first match supplies the map name; with
                    // none, the publish server's name is kept.
                    var mapFamilies = this.PublishServer.GetMapFamilies(this.Package.FamilyId, this.Package.LocalFamilyId)
                        .Where(family => family.LocalFamilyId == this.Package.LocalFamilyId);

                    if (mapFamilies.Count() > 0)
                    {
                        mapFamily = (Lorvevex.Replicator.ReplicationMaps.ReplicationMapFamily)mapFamilies.First();
                        replicationMapName = mapFamily.Name;
                    }
                }
                catch (KeyNotFoundException) { }

                if (mapFamily == null)
                {
                    mapFamilyId = this.Package.PackageID;
                }

                Server server = null;
                // A ReplicatorException while resolving the server marks the package in error, and
                // no queue item is created.
                try { server = this.Server; }
                catch (Brabefen.Replicator.ReplicatorException error) { this.Package.MarkPackageError(error.Message, false); }

                if (server != null)
                {
                    // The new inbound item is cached on this connection, then accepted at once.
                    this.QueueItem = this.PublishServer.ReplicationQueue.AddInboundQueueItem(
                        mapFamilyId, server, Guid.Empty, Guid.Empty, this.Package.PackageID, this.Package.FamilyId,
                        this.Package.ReplicationObjectID, this.Package.SequenceKey, this.Package.SequenceNumber, replicationMapName, false, 0,
                        this.Package.QueueSetName);

                    this.QueueItem.AcceptQueueItem(true, -1);
                }
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::AddInboundQueueItem", "Queue Item Added"); }
            }
            else
            {
                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::AddInboundQueueItem", "Queue Item Already Exists"); }
            }
            if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("PackageConnection::AddInboundQueueItem", "End"); }
        }
        /// <summary>
        /// Adds the outbound queue item.
        /// </summary>
        internal void addOutboundQueueItem()
        {
            // A SourceServerID above -1 names the server the package came from, and no outbound
            // item is queued back to that server.
            if (this.Package.SourceServerID > -1)
            {
                if (this.Package.SourceServerID == this.Server.ServerID)
                    return;
            }

            // When either this server or the publish server does not capture events, a force-added
            // package is marked as needing replication, so it is queued below.
            if ((!this.Server.CaptureEvents) ||
                (!this.PublishServer.CaptureEvents))
            {
                if (this.Package.ForceAdded)
                {
                    this.Package.MarkReplicationNeeded();
                }
               
            }
            // An item is created only when replication is needed and no item exists yet. An
            // existing item in Error is restarted instead.
            if (((this.Package.State != PackageState.ReplicationNotNeeded))
                && (this.QueueItem == null))
            {
                // The package is queued, so add the queue item if no
                // queue item exists.
                if (this.Package.Direction == Brabefen.Replicator.Interfaces.ReplicationDirection.Outbound)
                {
                    // Outbound packages are prepared for queuing first, with this connection
                    // passed in.
                    this.Package.PreQueueReplicationPackage(this);
                }

                if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Queue Packages", "Package Processed", this.Package.PackageID.ToString()); }
                // If the package is still in the Created local status, it 
                // has not been put into the replication folder, so a 
                // queue item cannot be created.
                bool cascadePackage = ((this.Package.LocalStatus == PackageStatus.Completed) && (this.Package.State != PackageState.ReplicationNotNeeded)) ||
                                     ((this.Package.Adaptive) && (this.Server.ServerReplicationMode == ReplicationMode.FirewalledSender));
                if (cascadePackage)
                {
                    // We need to queue this package now, so that the state
                    // isn't determined to be completed when the status
                    // is determined to be Waiting.
                    this.QueueItem = this.PublishServer.AddOutboundQueueItem(this.PublishServer.ReplicatorConfigDatabase,this.Package, this.Server);
                    // When the queue item is initially created, it sets the
                    // state to Invalid. Since we just set the value to
                    // Invalid from the database, we need to suspend the
                    // applycounters login for the next update.
                    this.StateLoaded = true;
                    // Now we can update the queue item to queue the item
                    try
                    {
                        // If saving the new item throws, the error is logged to the package
                        // history and rethrown; QueueItem stays set to the unsaved item.
                        this.QueueItem.Update();
                    }
                    catch (Exception ex)
                    {
                        if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Queue Packages", "Package Queued Error", ex.Message, this.Package.PackageID.ToString()); }
                        this.Package.logHistoryEvent(PackageHistoryEvent.EventType.Error,
                            Brabefen.Replicator.Interfaces.PackageStatus.Error, ex.Message, this.Server);
                        throw;
                    }
                    if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Queue Packages", "Package Queued", this.Package.PackageID.ToString()); }
                }
                else
                {
                    if (GeneralSettings.TraceInfo) { GeneralSettings.TraceExecution("Queue Packages", "Package Not Queued", this.Package.PackageID.ToString()); }
                }
            }
            else if ((this.QueueItem != null) && (this.QueueItem.Status == ReplicationQueueItemStatus.Error))
            {
                // An item that ended in Error is restarted rather than replaced.
                this.QueueItem.Restart(true, false);
            }
        }

        /// <summary>
        /// Returns whether the remote answered. RetrieveFullState also copies family and sequence
        /// data onto the package and saves it; otherwise only the state triple is confirmed.
        /// </summary>
        internal bool confirmRemotePackage(bool RetrieveFullState, bool ConfirmPackageState)
        {
            bool result = false;
            AdaptiveHandler.AdaptiveHandler amHandler = this.Server.GetAdaptiveHandler();
            // Adaptive packages are identified remotely by package ID, others by this server's
            // queue item ID, which is Guid.Empty when there is none.
            Guid id = (this.Package.Adaptive ? this.PackageId : this.QueueItemID);
            Guid familyId = Guid.Empty;
            string sequenceKey = string.Empty;
            long sn = long.MinValue;
            Guid prevId = Guid.Empty;
            long psn = long.MinValue;

            // These defaults are replaced by the handler's out parameters on any normal return;
            // they are never read when no handler exists.
            short remoteState = -1;
            short remoteStatus = -2;
            short remotePackageData = -1;

            // Without an adaptive handler nothing is queried and result stays false, but the
            // attempt time is still stamped and saved below.
            if (amHandler != null)
            {
                if (RetrieveFullState)
                {
                    result = amHandler.RetrieveFullPackageDetails(this.PublishServer.ID, id,
                        out familyId, out sequenceKey, out sn, out prevId, out psn,
                        out remoteState, out remoteStatus, out remotePackageData);
                    if (result)
                    {
                        this.Package.FamilyId = familyId;
                        this.Package.SequenceKey = sequenceKey;
                        this.Package.SequenceNumber = sn;
                        this.Package.PrevPackageID = prevId;
                        this.Package.PrevSequenceNumber = psn;

                        this.Package.Update();
                    }
                }
                else
                {
                    result = amHandler.ConfirmPackageState(this.PublishServer.ID, id, ConfirmPackageState, 
                        out remoteState, out remoteStatus, out remotePackageData);
                }
                if (result)
                {
                    // The remote replies arrive as shorts and are cast straight to their enums; a
                    // Cancelled status also cancels the local package.
                    this.RemoteState = (Brabefen.Replicator.Interfaces.PackageState)remoteState;
                    this.RemoteStatus = (Brabefen.Replicator.Interfaces.PackageStatus)remoteStatus;
                    this.RemotePackageData = (Brabefen.Replicator.Interfaces.PackageDataState)remotePackageData;

                    if (this.RemoteStatus == Brabefen.Replicator.Interfaces.PackageStatus.Cancelled)
                    {
                        this.Package.MarkCancelled();
                    }
                }
                else if (!this.IsAlertNeeded)
                {
                    this.RemoteState = Brabefen.Replicator.Interfaces.PackageState.Missing;
                    this.RemoteStatus = Brabefen.Replicator.Interfaces.PackageStatus.NotFound;
                }
            }

            // Stamps the attempt time without counting it, then saves, so remote changes also
            // restamp RemoteDate.
            this.UpdateConnectionAttempt(false);
            this.Update();

            return result;
        }

        #endregion
    }
}
