/*
 * Moves an inbound replication package through its queue states, one step per call to Process. On
 * Accepted it picks a connection to a publishing server and starts a background transfer of the
 * package file. On TransferComplete it unzips the transfer, moves the package to its new data
 * state and builds it, either from seed and cached blocks listed in a differential-compression
 * need list or by asking for the whole source. On the waiting and apply states it applies the
 * package once the previous package in the sequence no longer holds it back. The item keeps lazily
 * loaded state that these steps share: the package, a deserialized copy that replaces it,
 * signature manifests and the resolved destination container. Restart rewrites State and Status so
 * that the next Process call resumes at the chosen step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.RDC;
using Brabefen.Replicator;
using Brabefen.Replicator.Interfaces;
using Brabefen.Replicator.Transports.Interfaces;
using Brabefen.Entities;
using Lorvevex.Replicator.Utilities;

namespace Lorvevex.Replicator
{
    /// <summary>
    /// Queue item for a package coming in to this server. Most package access goes through the
    /// lazily loaded ReplicationPackage property, which SerializedReplicationPackage can later swap
    /// for a deserialized and merged copy.
    /// </summary>
    public class InboundReplicationQueueItem : ReplicationQueueItem
    {
        #region GetOptimizedServer

        /// <summary>
        /// Walks the package's viable connections in array order and returns the server of the
        /// first connection that meets all of these: it is allowed, its server has a positive
        /// priority, it can supply the needed data state, and its communication test passes.
        /// Connected ends up holding the result of the last test that ran, or true if no test ran.
        /// The method returns null when no connection qualifies or when a connection reports the
        /// package cancelled. It throws after marking the package missing when there are no viable
        /// connections at all.
        /// </summary>
        private Server GetOptimizedServer(bool AllowAdapt, ref bool Connected)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "GetOptimizedServer Start");

            // Starts as true so the caller sees a connected result when no candidate reaches a
            // communication test; each test below overwrites it.
            Connected = true;
            Server BestServer = null;            
            // Make sure we have a connection.
            PackageConnection[] Connections = this.ReplicationPackage.PackageConnections.GetViableConnections();

            PackageConnection PackageConnectionCurrent = null;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", string.Format("Viable package Connection Count: {0}", Connections.Length));

            // Find the connection closest to the data source.
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "Start Connection loop");
            foreach (PackageConnection PackageConnectionInstance in Connections)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", string.Format("Name: {0}, RemoteState: {1}, RemoteStatus: {2}, RemotePackageData: {3}"
                                                                                    , PackageConnectionInstance.ServerName
                                                                                    , PackageConnectionInstance.RemoteState
                                                                                    , PackageConnectionInstance.RemoteStatus
                                                                                    , PackageConnectionInstance.RemotePackageData));

                // A Cancelled remote status on any connection ends the search at once. The item is
                // cancelled and null is returned before the connection update, history logging and
                // missing-package check that follow the loop.
                if (PackageConnectionInstance.RemoteStatus == PackageStatus.Cancelled)
                {
                    MarkCancelled();
                    return null;
                }

                bool Connect = false;
                // When adaptation is not allowed, only the connection to the server this item is
                // queued against can be chosen; connections to every other server are skipped.
                if (!AllowAdapt && PackageConnectionInstance.ServerId != Server.ServerID)
                {
                    if (GeneralSettings.TraceInfo)
                        GeneralSettings.TraceExecution("Create BITS Job", "Adaption not permitted.");                    
                    continue;
                }

                Server CurrentOption = PackageConnectionInstance.Server;
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", string.Format("{0} priority is {1}.", PackageConnectionInstance.ServerName, CurrentOption.Priority));

                // Look for the most local communication path available.
                if (CurrentOption.Priority > 0)
                {
                    // Only servers with a priority above zero get here. The needed state and
                    // RemotePackageData are flag sets, and the connection can serve the request
                    // when they share at least one flag. For example, a needed Metadata against a
                    // remote Metadata|Source gives a non-None intersection, so the connection
                    // qualifies.
                    PackageDataState CurrentDataState = this.ReplicationPackage.determineDataStateNeeded(LogicalDirection, PackageConnectionInstance, true);
                    if (GeneralSettings.TraceInfo)
                    {
                        GeneralSettings.TraceExecution("Create BITS Job", string.Format("State needed is {0}.", CurrentDataState));
                        GeneralSettings.TraceExecution("Create BITS Job", string.Format("RemotePackageData: {0}", PackageConnectionInstance.RemotePackageData));
                    }

                    if ((PackageConnectionInstance.RemotePackageData & CurrentDataState) != PackageDataState.None)
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Connection can satisfy the needed data.");
                    }
                    else
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Connection cannot satisfy the needed data. May be able to verify.");

                        // Special check for the scenario where a non-adaptive package that needs metadata.
                        // This will normally fail since a remote server may not have metadata available.
                        // This is because in the non-adaptive package scenario, the source will not retain
                        // any local package data since the origin is always capable of satisfying the request.
                        if (!this.ReplicationPackage.Adaptive)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", "Package isn't adaptive, so always request Metadata");
                            // A non-adaptive package whose source lacks the needed part can still
                            // proceed when only Metadata is needed: that need is recorded on the
                            // package and the connection stays a candidate. Any other missing part
                            // is reported through ReplicatorException.ThrowException.
                            if (CurrentDataState == PackageDataState.Metadata)
                                this.ReplicationPackage.setNeededDataState(PackageDataState.Metadata);
                            else
                                ReplicatorException.ThrowException(ResourceText.GetString("SOURCE_MISSING_PACKAGE_PART", CurrentDataState), false);
                        }
                        else
                        {
                            // Adaption is allowed, so set flag to force that the next connection must be 
                            // confirmed by a call to adapt() at the target.
                            PackageConnectionInstance.MarkConfirmationNeeded(false);
                            // An adaptive package passes over this connection after flagging it
                            // for confirmation, so a later connection in the array gets its
                            // chance.
                            continue;
                        }
                    }

                    bool Update = false;
                    // A lower Priority value counts as better here, and the candidate must also be
                    // a different server. The first candidate is always taken while no best server
                    // has been chosen.
                    if (BestServer == null || (CurrentOption.Priority < BestServer.Priority
                        && CurrentOption.ServerID != BestServer.ServerID))
                    {
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Updating connection");
                        Update = true;
                    }

                    if (Update)
                    {
                        string Error = String.Empty;
                        // Test the connection before taking it if it hasn't already been tested.
                        if (!Connect)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", string.Format("Testing connection '{0}'.", CurrentOption.Name));
                            // The test returns the error text and overwrites the caller's
                            // Connected flag, so a failure followed by a later success still ends
                            // with Connected true.
                            CurrentOption.TestCommunication(false, out Error, out Connected, false);
                        }

                        if (Connected)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", string.Format("Connection test passed. '{0}'.", CurrentOption.Name));

                            // The first connection whose test passes is final; the break leaves
                            // the rest of the array unexamined.
                            BestServer = CurrentOption;
                            PackageConnectionCurrent = PackageConnectionInstance;
                            break;
                            
                        }
                        else
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", string.Format("Connection test failed. '{0}'.", CurrentOption.Name));
                            
                            // The failure text is written only when it differs from the stored
                            // message. The connections are then updated together after the loop.
                            if (PackageConnectionInstance.ConnectionStatusMessage != Error)
                                PackageConnectionInstance.ConnectionStatusMessage = Error;
                        }
                    }
                }
            } // end foreach

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "End Connection loop");
            // Runs after every completed pass through the loop, whether or not a server was
            // chosen, so the confirmation flags and status messages set above are applied through
            // the collection.
            this.ReplicationPackage.PackageConnections.update(true, false, false);

            if (BestServer != null)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", string.Format("Best connection is {0}.", BestServer.Name));
                // Once a connection is chosen, the package's calculated needed data state is reset
                // for this direction and connection.
                this.ReplicationPackage.resetCalculatedDataStateNeeded(LogicalDirection, PackageConnectionCurrent);

            }
            else if (this.ReplicationPackage.State != PackageState.Applied)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", "No connection available yet.");

                // Logging the waiting history entry is best effort; any exception is swallowed so
                // that a lack of connections still ends as a null result. The entry is skipped
                // when the package has already been applied.
                try
                {
                    this.ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.WaitingForTransfer,
                                                            PackageStatus.Waiting,
                                                            ResourceText.GetString("UNABLE_TO_CONNECT_TO_CONNECTION"),
                                                            this.ReplicationPackage.NeededDataState);
                }
                catch
                {
                }
            }
            // With no viable connections the loop never ran, so the history entry above has
            // already been logged. The package is then marked missing and an exception is thrown,
            // so in this case the caller never receives null.
            if (Connections.Length == 0)
            {
                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", "The package is missing or in error on all connections.");

                this.ReplicationPackage.MarkPackageMissing();

                throw new ReplicatorException(ResourceText.GetString("PACKAGE_MISSING_ALL_CONNECTIONS"));
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "GetOptimizedServer End");

            return BestServer;
        }

        #endregion

        #region DetermineBestConnection

        /// <summary>
        /// This determines if/when better ways to communicate with a given package are 
        /// available. If available, the has the effect of switching the route/server
        /// configured for the associated package.
        /// </summary>
        /// <returns>Returns True if still connected to the source, False otherwise.</returns>
        internal bool DetermineBestConnection(ref bool Connected)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::DetermineBestConnection", "Start");
            bool Reconnected = false;

            Server BestServer = null;
            // The threshold that the chosen server's priority is compared against, taken from the
            // publish server's server list.
            int ConnectionPriority = PublishServer.Servers.HighestPriority;
            // See if there is a better connection to the selected publish server.
            BestServer = this.GetOptimizedServer(ReplicationPackage.Adaptive, ref Connected);

            // No connection is available, but keep the one you've got.
            if (BestServer != null)
            {
                // A server whose priority value is above the threshold is used only once the
                // package is old enough, and only when the publish server has more than one
                // server. For example, with a wait time of 60000 ms and a package created 20
                // seconds ago, 20000 is less than 60000, so BestServer is cleared. The method then
                // returns false without marking the item waiting.
                if (BestServer.Priority > ConnectionPriority)
                {
                    // When using an adaptble package, make sure to allow time for all servers
                    // to become connecteable.
                    bool ProceedFromBlocking = true;
                    if (this.ReplicationPackage.PublishServer.Servers.Count > 1)
                    {
                        TimeSpan TimeSinceCreation = DateTime.UtcNow.Subtract(this.ReplicationPackage.CreatedDate);
                        if (TimeSinceCreation.TotalMilliseconds < this.Replicator.Settings.GeneralSettings.AdaptivePackagConnectionWaitTime)
                            ProceedFromBlocking = false;
                    }

                    if (!ProceedFromBlocking && BestServer.Priority > ConnectionPriority)
                        BestServer = null;
                }

                if (BestServer != null)
                {
                    // The console lines print the publish server URL, the connection URL and the
                    // package ID around the adaptation call.
                    Console.WriteLine("PUBLISHSERVER=" + PublishServer.Url + "   CONNECTION=" + BestServer.URL + "   PACKAGEID=" + ReplicationPackage.PackageID.ToString());
                    // The adaptation call receives both the current and the new server ID, so it
                    // has to run before Server is replaced below.
                    UpdateServerIDForAdapted(this, Server.ServerID, BestServer.ServerID);
                    Console.WriteLine("ADAPTED  PUBLISHSERVER=" + PublishServer.Url + "   CONNECTION=" + BestServer.URL + "   PACKAGEID=" + ReplicationPackage.PackageID.ToString());


                    Server = BestServer;
                    Reconnected = true;
                }
            }
            else
            {
                // When there is no usable server, the item is marked waiting to download. The flag
                // passed along is true only for non-adaptive packages.
                Reconnected = false;
                // Unavailable, set to waiting.
                MarkWaitingToDownload(string.Empty, !ReplicationPackage.Adaptive);
            }

            // Check whether the package has completed, because it may well have.
            if (!Reconnected && this.ReplicationPackage.State == PackageState.Applied)
            {
                // The package may have reached Applied while no new connection was taken; in that
                // case the item is marked as not needing replication instead of waiting.
                MarkReplicationNotNeeded(ResourceText.GetString("REPLICATION_NOT_NEEDED_PACKAGE"));
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::DetermineBestConnection", "End");
            // DownloadPackage uses this result and skips the transfer when it is false.
            return Reconnected;
        }

        #endregion

        #region ReplicationPackage Propery

        /// <summary>
        /// On first access the package is looked up by PackageID in the publish server's collection
        /// and cached. OnlyBaseEventTypes is then set, and a connection for this item's ServerID is
        /// found or created with this item attached to it. Finally the package context is set to
        /// the publish server and that connection. A null lookup result throws, while an exception
        /// thrown by the lookup itself passes up to the caller; Process treats a
        /// KeyNotFoundException as a package to create.
        /// </summary>
        public override ReplicationPackage ReplicationPackage
        {
            get
            {
                if (_replicationPackage == null)
                {
                    _replicationPackage = (ReplicationPackage)PublishServer.ReplicationPackages[this.PackageID];
                    if (_replicationPackage != null)
                    {
                        _replicationPackage.OnlyBaseEventTypes = true;

                        PackageConnection Connection = _replicationPackage.PackageConnections.GetByServerId(this.ServerID);
                        if (Connection == null)
                        {
                            Connection = _replicationPackage.PackageConnections.Add(this.ServerID, false);
                            Connection.QueueItem = this;
                            // A newly added connection is updated only when the item's server is
                            // not an ApplyAdaptiveServer.
                            if (!(this.Server is ApplyAdaptiveServer)) // Save lot of time in apply adaptive servers
                                Connection.Update();
                        }

                        _replicationPackage.setContext(this.PublishServer, Connection);
                    }
                    else
                        throw new ReplicatorException(ResourceText.GetString("REP_PACKAGE_HAS_BEEN_DELETED"), false, false);

                }

                return _replicationPackage;
            }
        }
        #endregion

        #region SerializedReplicationPackage Property

        /// <summary>
        /// Holds the deserialized and merged package. It is also stored in _replicationPackage, so
        /// both properties return the same object until applyPackage or Dispose clears it.
        /// </summary>
        protected ReplicationPackage _serializedReplicationPackage = null;

        /// <summary>
        /// Built once from the current package by mergeSerializedReplicationPackage. The data state
        /// is captured before the merge so that a change can be saved. For example, Metadata before
        /// and Metadata|Source after triggers updatePackageState.
        /// </summary>
        public ReplicationPackage SerializedReplicationPackage
        {
            get
            {
                if (_serializedReplicationPackage == null)
                {
                    ReplicationPackage Package = null;
                    try
                    {
                        Package = this.ReplicationPackage;
                    }
                    catch { }

                    PackageDataState DataState = Package.DataState;
                    _serializedReplicationPackage = mergeSerializedReplicationPackage(Package);
                    // From here on the ReplicationPackage property returns the merged object, so
                    // later state transitions in this item act on it.
                    _replicationPackage = _serializedReplicationPackage;

                    // Save the updated package state when the loaded data state differs
                    // from the requested state.
                    if (DataState != _replicationPackage.DataState)
                        _replicationPackage.updatePackageState(false, false);

                }
                return _serializedReplicationPackage;
            }
        }

        /// <summary>
        /// The package is deserialized from the package folder when it is non-adaptive, or when its
        /// data state includes the Metadata or System flag. Otherwise the same object is returned
        /// unchanged. For example, an adaptive package whose state is only RDCSignatures is handed
        /// back as is.
        /// </summary>
        private ReplicationPackage mergeSerializedReplicationPackage(ReplicationPackage package)
        {
            // Deserialize.
            ReplicationPackage SerializedPackage = package;

            // Do not need to deserialize package if only need signature file.
            if (!package.Adaptive ||
                package == null ||
                ((package.DataState & PackageDataState.Metadata) == PackageDataState.Metadata) ||
                ((package.DataState & PackageDataState.System) == PackageDataState.System))
            {
                // After deserializing, the bit bucket of the database-loaded copy is unlocked, and
                // the deserialized copy takes that copy's current connection as its context.
                SerializedPackage = DeserializePackage(PublishServer, PackageFolder, package);

                // Disassociate.
                package.BitBucket.UnlockBitBucket();
                SerializedPackage.setContext(PublishServer, package.CurrentPackageConnection);

                // Keep serialized package attached.
                if (package == null)
                {
                    SerializedPackage.PackageID = PackageID;
                    SerializedPackage.ReplicatorDatabase = PublishServer.ReplicatorConfigDatabase;
                    ((ReplicationPackageCollection)PackageLocation.ReplicationPackages).addExistingObject(SerializedPackage);
                    SerializedPackage.rebuildParentChain(ReplicationQueue);
                    SerializedPackage.Update(false);
                }
                else // Merge updates from database with serialized package.
                {
                    // Database-side changes are merged into the deserialized package through the
                    // publish server's package collection.
                    SerializedPackage.mergeWithExisting(PublishServer.ReplicationPackages, package, false);
                }

                // Merge inner mapping object state back into the package.

                Row.ContainsConflict = SerializedPackage.ContainsConflicts;
                // The queue row takes its conflict flag and queue set name from the merged
                // package.
                Row.QueueSetName = SerializedPackage.QueueSetName;
            }
            return SerializedPackage;
        }

        #endregion

        #region SourceSignatureManifest Property

        private SignatureManifest _sourceSignatureManifest = null;

        /// <summary>
        /// Read once from the local differential-compression signatures file in the package folder,
        /// and throws when that file is absent. buildPackage, buildNeedList,
        /// retrieveEntireSourceData and buildRDCTarget all use its FileLength as the expected size
        /// of the rebuilt source.
        /// </summary>
        public SignatureManifest SourceSignatureManifest
        {
            get
            {
                if (_sourceSignatureManifest == null)
                {
                    if (!File.Exists(PackageFolder + ReplicationPackage.LocalRDCSignaturesFileName))
                        throw new ReplicatorException(ResourceText.GetString("SOURCE_SIGNATURE_MANIFEST_MISSING"));

                    _sourceSignatureManifest = deserializeSignatures(PackageFolder + ReplicationPackage.LocalRDCSignaturesFileName, PackageFolder, PackageID.ToString(), ".repSourceDataBlocks");
                }
                return _sourceSignatureManifest;
            }
        }

        #endregion

        #region SourceManifest Property

        private SignatureManifest _seedSignatureManifest = null;

        /// <summary>
        /// Read lazily from the seed signature file. The file's existence is not checked here, so a
        /// missing file surfaces as whatever deserializeSignatures does.
        /// </summary>
        public SignatureManifest SeedSignatureManifest
        {
            get
            {
                if (_seedSignatureManifest == null)
                {
                    _seedSignatureManifest = deserializeSignatures(PackageFolder + SeedSigFileName);
                }
                return _seedSignatureManifest;
            }
        }

        #endregion

        #region ProcessingAllowed

        bool _forceProcessAllowed = false;
        /// <summary>
        /// True when the constructor forced processing, or when State is ordered below Applied in
        /// the enumeration.
        /// </summary>
        internal override bool ProcessingAllowed
        {
            get
            {
                return _forceProcessAllowed || this.State < ReplicationQueueItemState.Applied;
            }
        }

        #endregion

        #region Process Method

        /// <summary>
        /// The whole step runs inside this call. First the package and its replication map are
        /// loaded, and a placeholder package is created if the package is missing. Cancelled and
        /// deleted packages end the call. Otherwise the method dispatches on State. A
        /// ReplicatorException at Warning level marks the item skipped; any other
        /// ReplicatorException marks it in error, with retry as the exception allows. Any other
        /// exception marks it in error with retry and is rethrown.
        /// </summary>
        public override void Process(ReplicationQueueItem PreviousItem)
        {
            ReplicationQueueItemState PreviousState = ReplicationQueueItemState.Invalid;
            ReplicationQueueItem ParentPackageQueueItem = null;
            Lorvevex.Replicator.ReplicationMaps.ReplicationMap CurrentReplicationMap;
            if (PreviousItem != null)
            {
                PreviousState = PreviousItem.State;
                ParentPackageQueueItem = PreviousItem;
            }

            ReplicationPackage CurrentPackage = null;

            try
            {
                // A KeyNotFoundException leaves CurrentPackage null, so a placeholder is created
                // below. Any other loading failure marks the item in error, with retry allowed,
                // and ends the call.
                CurrentPackage = this.ReplicationPackage;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
            }
            catch (Exception ex)
            {
                MarkError(ex.Message, true, false, ex);
                return;
            }

            CurrentReplicationMap = null;
            if (CurrentPackage != null)
            {
                try
                {
                    // Loading the replication map is a precondition here: a missing key is
                    // ignored, and any other failure marks the item in error and returns.
                    CurrentReplicationMap = CurrentPackage.ReplicationMap;
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                }
                catch (Exception ex)
                {
                    MarkError(ex.Message, true, false, ex);
                    return;
                }
            }

            try
            {
                // Make sure the package was found.
                if (CurrentPackage == null)
                {
                    bool LPackagedAdaptive = false;
                    List<Server> LSpecificServersQueue = null;
                    Guid LPrevPackageId = Guid.Empty;
                    if (PreviousItem != null)
                    {
                        // The previous item's values are read on a best-effort basis. Any failure
                        // leaves the defaults: not adaptive, no specific servers and an empty
                        // previous package ID.
                        try
                        {
                            LPackagedAdaptive = PreviousItem.ReplicationPackage.Adaptive;
                            LSpecificServersQueue = PreviousItem.ReplicationPackage.SpecificServers;
                            LPrevPackageId = PreviousItem.ReplicationPackage.PackageID;
                        }
                        catch { }
                    }

                    CurrentPackage = createMissingPackage(LPrevPackageId, LSpecificServersQueue, LPackagedAdaptive);
                }

                // Cancellation is checked before deletion, and both only mark this item cancelled
                // and stop.
                if (CurrentPackage.LocalStatus == PackageStatus.Cancelled)
                {
                    MarkCancelled();
                    return;
                }

                if (CurrentPackage.Deleted)
                {
                    MarkCancelled();
                    return;
                }

                // Skip item as the corresponding package has encountered an error.
                if (CurrentPackage.LocalStatus != PackageStatus.Unknown && this.LogicalDirection != ReplicationDirection.Outbound)
                {
                    // Any local status other than Unknown (errors included) ends processing for
                    // items that are not logically outbound: the item is marked complete.
                    MarkCompleteStatus(true);
                    return;
                }

                // Get Package from server.
                switch (State)
                {
                    case ReplicationQueueItemState.Accepted:
                        // In the Accepted state, a firewalled sender whose current connection
                        // already reports the package applied is marked in error. When the
                        // connections say replication is not needed, the package and item are
                        // completed. Otherwise the download starts if the queue permits transfers,
                        // and the package is then updated with any failure ignored.
                        if (this.Server.ServerReplicationMode == ReplicationMode.FirewalledSender &&
                            this.ReplicationPackage.CurrentPackageConnection != null &&
                            this.ReplicationPackage.CurrentPackageConnection.RemoteState == PackageState.Applied)
                        {
                            MarkError(ResourceText.GetString("PACKAGE_HAS_ALREADY_BEEN_PROCESSED"), false);
                        }
                        else if (ReplicationPackage.PackageConnections.IsReplicationNotNeeded)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("InboundReplicationQueueItem::Process", "Mark Replication Not Needed");
                            this.ReplicationPackage.MarkReplicationNotNeeded(string.Empty, false);
                            MarkCompleteStatus(true);
                        }
                        else
                        {
                            if (ReplicationQueue.IsTransferPermitted)
                                DownloadPackage(PreviousItem);

                            try
                            {
                                this.ReplicationPackage.Update();
                            }
                            catch { }
                        }
                        break;
                    case ReplicationQueueItemState.TransferComplete:

                        // Unzip transfer and send package for further processing.
                        long TransferredDataSize = 0L;
                        // The downloaded file is unzipped into the package folder. The number of
                        // bytes extracted is passed to transitionState along with the file name
                        // and whether the server has an active transport connection.
                        UnzipTransfer(PackageFolder, out TransferredDataSize);

                        // Move package to correct data state.
                        this.ReplicationPackage.transitionState(
                            this,
                            FileNameFull,
                            TransferredDataSize,
                            Server.IsActiveTransportConnection);

                        // F004.1 Fire pre replication process for inbound package. True if exception occured.
                        bool IsExceptionOccured = preProcessPackage();
                        // Building is attempted only when preprocessing reports no exception. The
                        // package is updated afterwards in every case that does not throw.
                        if (!IsExceptionOccured)
                        {
                            // Advance to applying state.
                            bool IsPackageBuilt = buildPackage();
                            // After a successful build, an adaptive package first rebuilds its
                            // connections, and then the package is marked built. The item is
                            // complete when the package is adaptive and originated at this publish
                            // server's remote ID; otherwise it waits to be applied. When the build
                            // returns false, the item keeps whatever state buildPackage gave it.
                            if (IsPackageBuilt)
                            {
                                if (this.ReplicationPackage.Adaptive)
                                {
                                    // Start with a clean set of connections. We delete all connections prior to calling adaptforformat.
                                    // We then use adaptforformats response to add connections from the original existing connection pool. 
                                    // Those connections that are still valid are added to the new PackageConnections objedct.
                                    this.ReplicationPackage.addConnections(false, true);
                                }

                                this.ReplicationPackage.MarkPackageBuilt();

                                if (this.ReplicationPackage.OriginWebApplicationId == PublishServer.RemoteID && this.ReplicationPackage.Adaptive)
                                {
                                    MarkCompleteStatus(true);
                                }
                                else
                                {
                                    MarkWaiting(DateTime.UtcNow, string.Empty);
                                }
                            }
                        }
                        this.ReplicationPackage.Update();
                        break;
                    case ReplicationQueueItemState.Waiting:
                    case ReplicationQueueItemState.ReadyToApply:
                    case ReplicationQueueItemState.ApplyingPackage:
                        // The checks run in order. A conflict in the previous item puts this item
                        // in waiting. A previous package that is still pending keeps it waiting,
                        // and it is re-marked only when it is not already in Waiting. A package
                        // addressed to a different target is recorded as applied with a mismatch
                        // message; an empty TargetID means no specific target. Only when none of
                        // these hold is the package applied.
                        if (isThereAConflict(ParentPackageQueueItem))
                        {
                            // Status messaging.
                            MarkWaiting(DateTime.UtcNow, ResourceText.GetString("PREV_REP_PACKAGE_CONTAINS_CONFLICT"));
                        }
                        else if (isWaitingToApply(ParentPackageQueueItem))
                        {
                            // Status messaging.
                            if (this.State != ReplicationQueueItemState.Waiting)
                                MarkWaiting(DateTime.UtcNow, ResourceText.GetString("PREV_REP_PACKAGE_CONTAINS_CONFLICT"));
                        }
                        else if ((this.ReplicationPackage.TargetID != Guid.Empty) &&
                            (this.ReplicationPackage.TargetID != this.Replicator.FarmID) &&
                            (this.ReplicationPackage.TargetID != this.ReplicationPackage.PublishServer.RemoteID))
                        {
                            MarkApplied(DateTime.UtcNow, false, false, ResourceText.GetString("TARGET_ID_MISMATCH_PACKAGE_NOT_FOR_DESTINATION"));

                            // This package has been do destined to a particular server that we are not. Mark it complete.
                            this.ReplicationPackage.MarkPackageCompleteNotApplicable();

                        }
                        else
                        {
                            applyPackage();
                            // After applying, signatures for the local source file are generated
                            // when the data state contains the Source flag, so that later
                            // transfers can use it.
                            if ((this.ReplicationPackage.DataState & PackageDataState.Source) == PackageDataState.Source)
                                generateInboundSignatureFile();
                        }

                        break;
                    case ReplicationQueueItemState.WaitingForDataBlocks:

                        // Automatic retry. Remote server must be accessible
                        // but this really shouldn't be a concern since we force the
                        // the package into the correct state prior to queueing
                        // the item on the source server queue.

                        bool SourceServerContactable = true;
                        // The source counts as reachable only when a connection exists, its remote
                        // state is Extract, and its remote status is neither Error nor Cancelled.
                        if (this.PackageConnection == null ||
                            this.PackageConnection.RemoteState != PackageState.Extract ||
                            (this.PackageConnection.RemoteStatus == PackageStatus.Error || this.PackageConnection.RemoteStatus == PackageStatus.Cancelled))
                        {
                            SourceServerContactable = false;
                        }

                        // The retry fires once WaitingForDataBlocksRetryWaitTime minutes have
                        // passed since StatusDate. For example, with a 15-minute wait, an item
                        // whose status was set 20 minutes ago is moved back to waiting for data.
                        if (SourceServerContactable)
                        {
                            // If we've waited long enough to check, move back into active processing queue.
                            if (this.StatusDate.AddMinutes(this.Replicator.Settings.RDCSettings.WaitingForDataBlocksRetryWaitTime) <
                                DateTime.UtcNow)
                                MarkWaitingForData("Retry WaitingForDataBlocks", false);
                        }
                        else
                        {
                            // The source server is not contactable, so the missing data blocks cannot be retrieved.
                            this.ReplicationPackage.MarkPackageError(ResourceText.GetString("SOURCE_MISSING_PACKAGE_PART", PackageDataState.SourceDataBlocksFile), false);
                            // The package is marked in error first; the reported exception then
                            // reaches the catch below, which updates this item.
                            ReplicatorException.ThrowException(ResourceText.GetString("SOURCE_MISSING_PACKAGE_PART"));
                        }
                        break;
                }
            }
            catch (ReplicatorException ex)
            {
                // Errors already logged. Don't log again or issue event, but do update local queue item.
                if (ex.ExceptionLevel == ReplicatorException.Level.Warning)
                    MarkSkipped(ex.Message);
                else
                {
                    // Errors are not logged again here; only the queue item is updated, with retry
                    // as the exception permits.
                    MarkError(ex.Message, ex.RetryAllowed, false, ex);
                }
            }
            catch (Exception ex)
            {
                // Non-replicator exceptions are recorded on the item with retry allowed and then
                // passed to the caller.
                MarkError(ex.Message, true, false, ex);
                throw ex;
            }
        }

        /// <summary>
        /// Creates a placeholder for the package that precedes the given one. The placeholder
        /// copies the given package's connections, origin, family IDs, sequence key, previous
        /// sequence number, classification and adaptiveness, with an empty previous ID. A
        /// state-change history entry is logged on both packages.
        /// </summary>
        private void createMissingPreviousPackage(ReplicationPackage package)
        {
            ReplicationPackage missingPackage =
                createMissingPackage(package.PrevPackageID, null, package.PackageConnections, Guid.Empty, package.OriginWebApplicationId, package.FamilyId, package.LocalFamilyId, package.SequenceKey, package.PrevSequenceNumber, Guid.Empty, package.Classification.InternalId, package.Adaptive);

            missingPackage.logHistoryEvent(PackageHistoryEvent.EventType.StateChange,
                missingPackage.LocalStatus,
                ResourceText.GetString("PACKAGE_HISTORY_CREATE_PREV_MISSING_PACKAGE_MISSING_PACKAGE_DETAILS"),
                this.Server);

            package.logHistoryEvent(PackageHistoryEvent.EventType.StateChange,
                package.LocalStatus,
                ResourceText.GetString("PACKAGE_HISTORY_CREATE_PREV_MISSING_PACKAGE_CURRENT_PACKAGE_DETAILS"),
                this.Server);
        }

        /// <summary>
        /// Creates a placeholder for this item's own package, using the item's PackageID, SiteID,
        /// sequence key and number, and the publish server's default classification. It has no
        /// connections, and its origin and family IDs are empty.
        /// </summary>
        private ReplicationPackage createMissingPackage(Guid PreviousPackageId, List<Server> SpecificServersQueue, bool Adaptive)
        {
            return createMissingPackage(
                PackageID,
                SpecificServersQueue,
                null,
                SiteID,
                Guid.Empty,
                Guid.Empty,
                Guid.Empty,
                PackageSequenceKey,
                PackageSequenceNumber,
                PreviousPackageId,
                PublishServer.Classifications.DefaultClassification.InternalId,
                Adaptive);
        }

        private ReplicationPackage createMissingPackage(
            Guid MissingPackageId,
            List<Server> SpecificServersQueue,
            PackageConnectionsCollection PackageConnections,
            Guid SiteId,
            Guid OrigWAId,
            Guid FamilyId,
            Guid LocalFamilyId,
            string SequenceKey,
            long SequenceNumber,
            Guid PrevPackageId,
            Guid ClassificationId,
            bool Adaptive)
        {
            // Replacing null with an empty list means the Count check below, which decides the
            // specific-servers flag, never sees null.
            if (SpecificServersQueue == null) // Prevents a store of empty collections.
                SpecificServersQueue = new List<Server>();

            // Create new Package.
            ReplicationPackage CurrentPackage = ((ReplicationPackageCollection)PackageLocation.ReplicationPackages).Add(PublishServer, MissingPackageId, ReplicationDirection.Inbound,
                    PackageState.New, SpecificServersQueue, (SpecificServersQueue.Count > 0), SiteId,
                    Guid.Empty /*no family id*/, null /*no friendly name*/, OrigWAId, SequenceKey, SequenceNumber, PrevPackageId, FamilyId, LocalFamilyId, System.Guid.Empty, ClassificationId, Adaptive, -1);

            try
            {
                // A failed first save is rethrown with RetryAllowed set, so Process records an
                // error that can be retried.
                CurrentPackage.Update();
            }
            catch (ReplicatorException e)
            {

                // Retry is likely never needed as this is a new package.
                e.RetryAllowed = true;
                throw;
            }
            CurrentPackage.setContext(this.PublishServer, this.Server);

            // If no connections were provided create connections for all queued servers.
            if (PackageConnections != null && PackageConnections.Count > 0)
            {
                foreach (PackageConnection Connection in PackageConnections)
                {
                    if (Connection.ServerId != 0)
                    {
                        PackageConnection NewConnection = CurrentPackage.PackageConnections.Add(Connection.ServerId, true);
                        NewConnection.RemoteState = PackageState.Invalid;
                        NewConnection.RemoteStatus = PackageStatus.NotFound;
                        NewConnection.RemotePackageData = PackageDataState.None;
                        NewConnection.Update();
                        NewConnection.MarkConfirmationNeeded(true);
                    }
                }
            }

            return CurrentPackage;
        }

        #endregion

        #region DownloadPackage

        /// <summary>
        /// Inbound items first pick the best connection, and when that returns false nothing more
        /// happens. Next the connection is tested if needed. A file already present locally
        /// completes the download at once. Otherwise a receive job is created, logged and recorded,
        /// the download count is raised, the item is marked downloading and the transfer is
        /// started. Any failure logs an error history entry and marks the item waiting to download.
        /// </summary>
        public void DownloadPackage(ReplicationQueueItem PreviousItem)
        {
            string Error = string.Empty;
            bool Connected = false;

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "Start");

            // Determine and switch to the quickest connection if possible.
            // Test Communication
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Create BITS Job", "Test Communication Start");

            bool Still_connected = false;
            if (this.LogicalDirection == ReplicationDirection.Inbound)
            {
                Still_connected = DetermineBestConnection(ref Connected);
            }
            else
            {
                Still_connected = true;
            }
            if (Still_connected)
            {
                // Connected may already be true from DetermineBestConnection; a test is made only
                // when it is not, and always for outbound items.
                if (!Connected)
                    Server.TestCommunication(false, out Error, out Connected, false);

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", "Test Communication End");

                if (!Directory.Exists(PublishServer.PackageDataPath))
                {
                    PublishServer.PackageDataPath = PublishServer.PackageDataPath;
                }
                
                if (Connected)
                {
                    try
                    {
                        ITransport IncomingTransportJob = null;

                        Guid BITSJobGuid = Guid.Empty;

                        // Create Job
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Create Job Start");
                        try
                        {
                            // If the package cannot produce a transfer file name, the item's ID
                            // string is used instead.
                            FileName = this.ReplicationPackage.TransferFileName(this);
                        }
                        catch
                        {
                            FileName = this.ID.ToString();
                        }

                        // Outbound items that need an RDC need list delete any earlier local file
                        // first, so the existing-file shortcut below does not reuse it.
                        if (LogicalDirection == ReplicationDirection.Outbound && this.ReplicationPackage.NeededDataState == PackageDataState.RDCNeedList)
                        {
                            try { File.Delete(Path.Combine(PublishServer.PackageDataPath, this.FileNameFull)); }
                            catch { }
                        }

                        // Check to see if the file already exists as this allows us to
                        // skip the download step, saving considerable time.
                        string LocalFileTestPath = Path.Combine(PublishServer.PackageDataPath, FileNameFull);
                        if (File.Exists(LocalFileTestPath))
                        {
                            MarkDownloadComplete(DateTime.UtcNow, false, false);
                            return;
                        }

                        bool Disconnected = false;
                        // The receive job is named by concatenating the publish server ID with
                        // FileNameFull. It also reports through Disconnected whether the transfer
                        // continues without a live connection.
                        BITSJobGuid = Server.Transports.CreateReceivePackage(		// create job
                                ID,
                            PublishServer.ID + FileNameFull,
                                DownloadURL,                         // package URL
                                            this.Replicator.Settings.GeneralSettings.AuthenticationMode,
                                            this.Replicator.Settings.ServiceSettings.TempPath,
                                out IncomingTransportJob,                       // backgrounded job reference
                                out Disconnected);                              // whether instance is still connected.


                        // Start
                        ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.WaitingForTransfer,
                            PackageStatus.Active,
                            ReplicationPackage.NeededDataState,
                            Server);

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Create Job End");

                        // The job ID is recorded on the item before the item is marked downloading
                        // and the transfer started.
                        BITSJobID = BITSJobGuid;

                        ReplicationQueue.incrementDownloadCount();

                        // Mark Downloading
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Mark Downloading Start");
                        // If the needed state cannot be read, an empty string is passed on.
                        string NeededDataState = string.Empty;
                        try
                        {
                            NeededDataState = this.ReplicationPackage.NeededDataState.ToString();
                        }
                        catch { }

                        MarkDownloading(NeededDataState, DateTime.UtcNow);
                        
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Mark Downloading End");


                        // Start Job
                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Start Job Start");
                        // The transfer starts only after the item is marked downloading. The job's
                        // status is then registered under this engine's name when the transport
                        // returns one.
                        IncomingTransportJob.StartTransfer(BITSJobGuid);

                        TransportJob CurrentJob = IncomingTransportJob.AddTransportJobStatus(this.EngineName, BITSJobGuid);
                        if (null != CurrentJob)
                        {
                            BITSHelpers BH = new BITSHelpers();
                            BH.AddTransportJobStatusByTransportJob(this.EngineName, CurrentJob);

                        }

                        if (GeneralSettings.TraceInfo)
                            GeneralSettings.TraceExecution("Create BITS Job", "Start Job End");

                        // When the transport reports disconnected operation, the item is marked
                        // download complete right after the job starts.
                        if (Disconnected)
                        {
                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", "Mark Download Complete Start");

                            MarkDownloadComplete(DateTime.UtcNow, false, false);

                            if (GeneralSettings.TraceInfo)
                                GeneralSettings.TraceExecution("Create BITS Job", "Mark Download Complete End");
                        }

                    }
                    catch (Exception ex)
                    {
                        ReplicationPackage.logHistoryEvent(PackageHistoryEvent.EventType.WaitingForTransfer,
                            PackageStatus.Error,
                            ex.Message,
                            ReplicationPackage.NeededDataState,
                            Server);

                        // The exception message becomes the waiting reason, and the item is left
                        // so it can retry.
                        MarkWaitingToDownload(ex.Message, true);
                    }
                }
                else
                {
                    // The text of the failed communication test becomes the waiting reason.
                    MarkWaitingToDownload(Error, true);
                }

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Create BITS Job", "End");
            }
        }

        /// <summary>
        /// Extracts the downloaded file, found by concatenating PackageDataPath and FileNameFull,
        /// into DestFolder using the server's package password. The size reported stays 0 when the
        /// file is absent.
        /// </summary>
        public void UnzipTransfer(string DestFolder, out long TransferredDataSize)
        {
            TransferredDataSize = 0L;
            if (File.Exists(PublishServer.PackageDataPath + FileNameFull))
            {
                unZipFiles(PublishServer.PackageDataPath + FileNameFull, Server.PackagePassword, DestFolder, false, out TransferredDataSize);
            }
        }

        #endregion

        #region Restart Method
        /// <summary>
        /// Cancelled items never restart. Other items change only when they are neither in error
        /// nor applied, or when Force is set. Each state then decides between resetting to
        /// Accepted, reactivating in place, or returning to ReadyToApply.
        /// </summary>
        public override void Restart(bool Force, bool ResetErrors)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::Restart", "Start");

            if (this.Status == ReplicationQueueItemStatus.Cancelled)
            {
                return;
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::Restart", "Current State/Status", string.Format("{0}/{1}", State, Status));

            // For example, an item in error with Force false keeps its state and status, although
            // both trace lines still run.
            if ((this.Status != ReplicationQueueItemStatus.Error && this.State != ReplicationQueueItemState.Applied) || Force)
            {
                bool ResetToAccepted = false;
                switch (this.State)
                {
                    // In Accepted, only items in error or completed go back through the reset
                    // below.
                    case ReplicationQueueItemState.Accepted:
                        if (this.Status == ReplicationQueueItemStatus.Error || this.Status == ReplicationQueueItemStatus.Completed)
                            ResetToAccepted = true;
                        break;
                    case ReplicationQueueItemState.TransferComplete:
                        // With ResetErrors, a TransferComplete item in error or waiting is reset
                        // to Accepted when the server has an active transport connection;
                        // otherwise it is made active in place to reprocess the transfer. Without
                        // ResetErrors, only waiting items are reset.
                        if (ResetErrors)
                        {
                            if (this.Status == ReplicationQueueItemStatus.Error || this.Status == ReplicationQueueItemStatus.Waiting)
                            {
                                if (this.Server.IsActiveTransportConnection)
                                    ResetToAccepted = true;
                                else
                                {
                                    Row.Status = (int)ReplicationQueueItemStatus.Active;
                                    Update();
                                }
                            }
                        }
                        else if (this.Status == ReplicationQueueItemStatus.Waiting)
                            ResetToAccepted = true;
                        break;
                    case ReplicationQueueItemState.ReadyToApply:
                        Row.Status = (int)ReplicationQueueItemStatus.Active;
                        Update();
                        break;
                    case ReplicationQueueItemState.Waiting:
                    case ReplicationQueueItemState.ApplyingPackage:
                    case ReplicationQueueItemState.Applied:
                        // The waiting and apply states, Applied included, return to ReadyToApply
                        // and active, so the next Process call applies the package again.
                        // ResetErrors also sets the item to ignore error events.
                        Row.State = (int)ReplicationQueueItemState.ReadyToApply;
                        Row.Status = (int)ReplicationQueueItemStatus.Active;
                        if (ResetErrors)
                            setIgnoreErrorEvents();
                        Update();
                        break;
                    case ReplicationQueueItemState.WaitingForDataBlocks:
                        Row.Status = (int)ReplicationQueueItemStatus.Active;
                        if (ResetErrors)
                            setIgnoreErrorEvents();
                        Update();
                        break;
                    case ReplicationQueueItemState.Transferring:
                        // An interrupted transfer always starts over from Accepted.
                        ResetToAccepted = true;
                        break;
                }

                // When the server cannot be reached, Update still runs but State and Status stay
                // as they were, so the reset waits for a later Restart.
                if (ResetToAccepted)
                {
                    // Start the transfer over when the server can be reached.
                    if (this.Server.IsAccessible)
                    {
                        Row.State = (int)ReplicationQueueItemState.Accepted;
                        Row.Status = (int)ReplicationQueueItemStatus.Active;
                    }
                    Update();
                }
            }
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::Restart", "Updated State/Status", string.Format("{0}/{1}", State, Status));

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("InboundReplicationQueueItem::Restart", "End");
        }

        #endregion

        #region buildPackage

        // Attempt to find matching blocks from an old source to scrape together a new target.
        // Failing that, try to find a matching seed.
        // Outcomes:
        //	If there is no source, create the list of objects to transfer.
        //	If the source file exists, start building the target after verifying the source file size, and possibly restart generating the need list.
        //	Eventually the package is built, and may or may not have the source file available for archival or seeding.
        protected bool buildPackage()
        {
            // Returns true when an inbound package is already built or is completed by this call.
            // Each case below handles one exact flag combination of the package's data state; any
            // other combination changes nothing. On every path that does not throw, the need list
            // is cleared and, if built, the sequence values are synchronized.
            bool PackageBuilt = false;

            // We don't need to build this package if this is an inbound package that is already built.
            if (this.LogicalDirection == ReplicationDirection.Inbound && this.ReplicationPackage.IsPackageBuilt)
                PackageBuilt = true;

            if (!PackageBuilt)
            {
                // Gateways can not locally instigate inbound replication. No replication package is present.
                if (Server.Transport == Server.TransportMode.Gateway || Server.Transport == Server.TransportMode.Unknown)
                    throw new ReplicatorException("Unable to Build Offline package.", false);
                // Gateway and Unknown transports always throw here when the package is not yet
                // built.
                PackageDataState DataState = ReplicationPackage.DataState;
                switch (DataState)
                {
                    // Without signature data, an adaptive package is accepted again with
                    // AcceptQueueItem(true, -1L) to fetch more data. A non-adaptive package
                    // reports a corrupt package, naming Source.
                    case PackageDataState.None:
                    case PackageDataState.Metadata:
                    case PackageDataState.Source:
                        if (this.ReplicationPackage.Adaptive)
                        {
                            this.AcceptQueueItem(true, -1L);
                        }
                        else
                        {
                            string ExceptionMessage = "CORRUPT_PACKAGE";

                            ExceptionMessage = ResourceText.GetString(ExceptionMessage, PackageDataState.Source.ToString());
                            ReplicatorException.ThrowException(ExceptionMessage, false);
                        }
                        break;
                    case (PackageDataState.RDCSignatures | PackageDataState.Metadata):
                    case (PackageDataState.RDCNeedList | PackageDataState.RDCSignatures | PackageDataState.Metadata):
                        // Building from signatures is refused in both firewalled modes, and a
                        // signatures file with zero length counts as corrupt.
                        if (this.Server.ServerReplicationMode == ReplicationMode.FirewalledReceiver ||
                            this.Server.ServerReplicationMode == ReplicationMode.FirewalledSender)
                            ReplicatorException.ThrowException(ResourceText.GetString("RDC_NOT_SUPPORTED_IN_FIREWALLED_MODE"), false);

                        if (SourceSignatureManifest.FileLength == 0)
                            ReplicatorException.ThrowException(ResourceText.GetString("CORRUPT_RDC_SIGNATURES"), false);

                        // The cache is locked for this item while blocks are read from it, and
                        // unlocked when the build ends, even after an exception.
                        PublishServer.lockCache(ID);
                        try
                        {

                        SignatureManifest Manifest = SourceSignatureManifest;

                        // Start simply by sending requests directly with seed sig.
                        bool canceling = false;
                        bool retry = true;
                        // With no saved needs, a new list is built and retry is set to false. A
                        // list that is still incomplete is then saved so the data blocks can be
                        // requested; a list that was loaded rather than built is not saved again.
                        if (RDCNeedList.NeedList.Count == 0)
                        {
                            RDCNeedList = buildNeedList(Manifest, DestinationContainer);
                            retry = false;
                        }
                        try
                        {
                            // The seed pass copies only Seed needs and seeks past Source needs.
                            // Any failure causes the seed data to be dropped and the full source
                            // to be requested.
                            buildRDCTarget(RDCNeedList, ReplicatorNeed.ReplicatorNeedType.Seed);
                        }
                        catch (Exception ex)
                        {
                            // Usually this means that a different kind of seed file was used, so try the direct route.
                            ReplicatorException.LogErrorException(ex);
                            canceling = true;
                        }
                        // There are three outcomes: a failed seed pass requests the whole source,
                        // a complete need list finishes the build, and otherwise the item waits
                        // for the missing data blocks.
                        if (canceling)
                            retrieveEntireSourceData();
                        else if (RDCNeedList.TargetComplete)
                        {
                            // Trim any data obfuscation and then this is all done.
                            ReplicationPackage.BitBucket.UnobfuscateNames();

                            MarkPackageBuilt();
                            PackageBuilt = true;
                        }
                        else
                        {
                            if (!retry)
                                saveRDCNeedList(PackageFolder + ReplicationPackage.RDCNeedListFileName, RDCNeedList);
                            MarkWaitingForData(string.Empty, true);
                        }

                        }
                        finally
                        {
                            PublishServer.unlockCache(ID);
                        }
                        break;
                    case (PackageDataState.RDCNeedList | PackageDataState.RDCSignatures | PackageDataState.SourceDataBlocksFile | PackageDataState.Metadata):
                        // With the data blocks file present, the Source pass fills the remaining
                        // gaps. On failure, the data state returns to signatures plus metadata,
                        // the blocks file is deleted, the bit bucket is unlocked and the full
                        // source is requested.
                        bool thisIsWrong = false;
                        try
                        {
                            buildRDCTarget(RDCNeedList, ReplicatorNeed.ReplicatorNeedType.Source);
                        }
                        catch
                        {
                            thisIsWrong = true;
                            ReplicationPackage.DataState = PackageDataState.RDCSignatures | PackageDataState.Metadata;
                            try { File.Delete(PackageFolder + ReplicationPackage.LocalSourceDataBlocksFileName); }
                            catch { }
                            ReplicationPackage.BitBucket.UnlockBitBucket();
                        }
                        if (thisIsWrong)
                        {
                            retrieveEntireSourceData();
                        }
                        else
                        {
                            // Trim any data obfuscation and then this is all done.
                            ReplicationPackage.BitBucket.UnobfuscateNames();

                            MarkPackageBuilt();
                            PackageBuilt = true;

                            // Archive immediately to smooth out disk usage, instead of performing all the work at the end.
                            PublishServer.ArchiveSeedDataAndSignatures(ID, PackageFolder + ReplicationPackage.LocalRDCSignaturesFileName, PackageFolder + ReplicationPackage.SourceFileName);
                        }
                        break;
                    case (PackageDataState.RDCNeedList | PackageDataState.RDCSignatures | PackageDataState.Source | PackageDataState.Metadata):
                    case (PackageDataState.RDCNeedList | PackageDataState.RDCSignatures | PackageDataState.Source | PackageDataState.SourceDataBlocksFile | PackageDataState.Metadata):
                        // Send the package back out: switch the item to outbound and restart the transfer.
                        Row.ReplicationDirection = (short)ReplicationDirection.Outbound;
                        Row.State = (int)ReplicationQueueItemState.Transferring;
                        Row.Priority = 0;
                        Update();
                        break;
                    case (PackageDataState.RDCSignatures | PackageDataState.Source | PackageDataState.Metadata):
                        // Signatures with source and metadata send the item back to Accepted, and
                        // PackageBuilt stays false.
                        Row.State = (int)ReplicationQueueItemState.Accepted;
                        Update();
                        break;
                    case (PackageDataState.LDCNeedList | PackageDataState.Metadata):
                        bool SawDatabaseChange = false;
                        bool RebuildRequested = true;
                        // A local need list is loaded from the package folder. When it is not
                        // package-focused, ValidateDataFiles decides whether a rebuild can go
                        // ahead and lists the other packages whose data files it depends on.
                        ReplicatorNeedList ThisRDCNeedList = deserializeRDCNeedList(PackageFolder + ReplicationPackage.LDCNeedListFileName);
                        ThisRDCNeedList.DataFolder = PackageFolder;

                        List<Guid> otherPackages = null;
                        if (!ThisRDCNeedList.PackageFocused)
                        {
                            RebuildRequested = ThisRDCNeedList.ValidateDataFiles(out otherPackages);
                        }
                        if (RebuildRequested)
                        {
                            try
                            {
                                // The rebuild copies both Seed and Source needs. A non-adaptive
                                // package then zips its source file into PackageDataPath, under
                                // the package ID followed by the numeric value of the Source flag,
                                // and the package moves to that file. Any failure is logged and
                                // leads to requesting Source data.
                                buildRDCTarget(ThisRDCNeedList, ReplicatorNeed.ReplicatorNeedType.Both);
                                PackageBuilt = true;
                                // Trim any data obfuscation and then this is all done.
                                ReplicationPackage.BitBucket.UnobfuscateNames();

                                if (!this.ReplicationPackage.Adaptive)
                                {
                                    ReplicationQueueItem.ZipFileDetails[] ZipFiles = new ReplicationQueueItem.ZipFileDetails[1];
                                    ZipFiles[0].TargetName = ReplicationPackage.SourceFileName;
                                    ZipFiles[0].FilePath = PackageFolder + ReplicationPackage.SourceFileName;
                                    zipFiles(ZipFiles, Server.PackagePassword, PublishServer.PackageDataPath + ReplicationPackage.PackageID + ((short)PackageDataState.Source).ToString(), true);
                                }

                                this.ReplicationPackage.transitionState(this, ReplicationPackage.PackageID.ToString() + ((short)PackageDataState.Source).ToString(), false);
                            }
                            catch (Exception ex)
                            {
                                ReplicatorException.LogErrorException(ex);
                                SawDatabaseChange = false;
                                RebuildRequested = false;
                            }
                        }
                        else
                        {
                            // With no rebuild, LockedCount counts the other packages and is
                            // decremented for each one whose queue item has a state from Waiting
                            // through Skipped. For example, 3 packages with 2 in that range leave
                            // 1, so SawDatabaseChange stays false and Source data is requested
                            // with the item accepted again.
                            int LockedCount = otherPackages.Count;
                            foreach (Guid TestPackageGuid in otherPackages)
                            {
                                foreach (ReplicationQueueItem OtherPackageQueueItem in ReplicationQueue)
                                {
                                    if (OtherPackageQueueItem.PackageID == TestPackageGuid)
                                    {
                                        if (OtherPackageQueueItem.State >= ReplicationQueueItemState.Waiting &&
                                            OtherPackageQueueItem.State <= ReplicationQueueItemState.Skipped)
                                        {
                                            --LockedCount;
                                        }
                                        break;
                                    }
                                }
                            }
                            if (LockedCount == 0)
                                SawDatabaseChange = true;
                        }
                        if (!RebuildRequested && !SawDatabaseChange)
                        {
                            this.ReplicationPackage.setNeededDataState(PackageDataState.Source);
                            AcceptQueueItem(true, -1L);
                        }
                        break;
                }
            }

            // Clearing happens on every path that does not throw, whether or not the package was
            // built.
            clearRDCNeedList();
            if (PackageBuilt)
            {
                // A built package's sequence key and number are copied onto the queue item
                // whenever they differ.
                if (this.PackageSequenceKey!=this.ReplicationPackage.SequenceKey)
                {
                    this.PackageSequenceKey = this.ReplicationPackage.SequenceKey;
                }
                if (this.PackageSequenceNumber!=this.ReplicationPackage.SequenceNumber)
                {
                    this.PackageSequenceNumber = this.ReplicationPackage.SequenceNumber;
                }
            }
            return PackageBuilt;
        }

        // Requests the whole source data file when the target could not be built from blocks.
        private void retrieveEntireSourceData()
        {
            // Seeding was canceled, or it didn't make the target grow to the sourcefile size.
            // Remove seed files.
            try
            {
                // The seed and temporary target files are removed, and so is every file in
                // PackageDataPath whose name starts with this item's ID. Each deletion ignores
                // errors.
                File.Delete(PackageFolder + ReplicationPackage.SourceFileName);
            }
            catch { }
            try
            {
                File.Delete(PackageFolder + ReplicationPackage.TargetFileNameTemp);
            }
            catch { }

            string TestPath = Path.Combine(PublishServer.PackageDataPath, FileName);
            try
            {
                DirectoryInfo di = new DirectoryInfo(PublishServer.PackageDataPath);
                foreach (FileInfo fi in di.GetFiles(String.Format("{0}*", this.ID)))
                {
                    fi.Delete();
                }
            }
            catch { }

            // The new need list has a single Source need covering the whole source, from byte 0 to
            // FileLength, stored in the local data blocks file. For example, a 5000000-byte source
            // gives one 5000000-byte need at offset 0. FileName then resets to the item ID before
            // the item waits for data.
            ReplicatorNeedList NeedList = new ReplicatorNeedList((ulong)SourceSignatureManifest.FileLength);
            NeedList.AddNeed(ReplicatorNeed.ReplicatorNeedType.Source, 0, (ulong)SourceSignatureManifest.FileLength, this.PackageFolder + ReplicationPackage.LocalSourceDataBlocksFileName, this.PackageID);
            saveRDCNeedList(PackageFolder + ReplicationPackage.RDCNeedListFileName, NeedList);
            this.FileName = this.ID.ToString();
            MarkWaitingForData(@"Target file is not the same size as the Source file. Requesting full file.", true);
        }

        #endregion

        #region isWaitingToApply

        // Return false if processing should continue and Waiting status should be cleared.
        protected bool isWaitingToApply(ReplicationQueueItem PreviousItem)
        {
            // ShouldProceed is built up below and returned negated, so true means keep waiting.
            // Any path that sets nothing leaves the item waiting.
            bool ShouldProceed = false;

            // The previous package is only checked for adaptive packages when at least one
            // connection uses a known transport.
            bool AllConnectionsUnknownTransport = true;
            foreach (PackageConnection LPackageConnection in this.ReplicationPackage.PackageConnections)
            {
                if (LPackageConnection.Server.Transport != Server.TransportMode.Unknown)
                {
                    AllConnectionsUnknownTransport = false;
                    break;
                }
            }

            // Adaptive packages with at least one known transport are gated by their previous
            // package. No previous ID means proceed. A previous package that is applied, removed,
            // rolled back or cancelled means proceed. Otherwise the item proceeds only when none
            // of the previous package's queue items is active or waiting. Any exception in this
            // branch is swallowed and leaves the decision as it stood.
            if (this.ReplicationPackage.Adaptive && !AllConnectionsUnknownTransport)
            {
                Brabefen.Replicator.Interfaces.IReplicationPackage LPackageLocation = null;
                try
                {
                    try
                    {
                        if (this.ReplicationPackage.PrevPackageID == Guid.Empty)
                            ShouldProceed = true;
                        else
                            LPackageLocation = PublishServer.ReplicationPackages[this.ReplicationPackage.PrevPackageID];
                    }
                    catch (KeyNotFoundException)
                    {
                    }

                    if (!ShouldProceed)
                    {
                        if (LPackageLocation != null)
                        {
                            if (LPackageLocation.State == PackageState.Applied ||
                                LPackageLocation.State == PackageState.Removed ||
                                LPackageLocation.State == PackageState.Rollback ||
                                LPackageLocation.LocalStatus == PackageStatus.Cancelled)
                            {
                                ShouldProceed = true;
                            }
                            else
                            {
                                List<ReplicationQueueItem> LReplicationItems = null;

                                try
                                {
                                    LReplicationItems = PublishServer.ReplicationQueue.GetQueueItemByPackageID(this.ReplicationPackage.PrevPackageID);
                                    if (LReplicationItems.Count == 0)
                                    {
                                        ShouldProceed = true;
                                    }
                                    else
                                    {
                                        ShouldProceed = true;
                                        foreach (ReplicationQueueItem LTargetReplicationItem in LReplicationItems)
                                        {
                                            if (LTargetReplicationItem.Status == ReplicationQueueItemStatus.Active || LTargetReplicationItem.Status == ReplicationQueueItemStatus.Waiting)
                                            {
                                                ShouldProceed = false;
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch (ReplicatorException)
                                {
                                }

                                // When the previous package has no queue items, or the lookup
                                // threw, the previous package is marked new, even though an empty
                                // list has already allowed this item to proceed.
                                if (LReplicationItems == null || LReplicationItems.Count == 0)
                                {
                                    (LPackageLocation as ReplicationPackage).MarkPackageNew(true);
                                }
                            }
                        }
                        else
                        {
                            // Inconsistency detected...
                            Guid LastProcessedPackage = Guid.Empty;
                            long LastProcessedPackageSeqNo = long.MinValue;

                            // With the previous package missing, the last processed sequence
                            // number for this origin, family and sequence key decides. For
                            // example, a last processed number of 41 against a previous sequence
                            // number of 42 creates a placeholder for the previous package and
                            // keeps waiting, while 42 or more lets this item proceed.
                            PublishServer.GetLastProcessedPackageDetails(this.ReplicationPackage.OriginWebApplicationId, this.ReplicationPackage.LocalFamilyId, this.ReplicationPackage.SequenceKey,
                                out LastProcessedPackage, out LastProcessedPackageSeqNo);

                            if (LastProcessedPackageSeqNo >= this.ReplicationPackage.PrevSequenceNumber)
                                ShouldProceed = true;
                            else
                            {
                                createMissingPreviousPackage(this.ReplicationPackage);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            else
            {
                // Non-adaptive items follow the previous queue item instead. They proceed when
                // there is none, or when it is deleted, has a negative status, is completed or is
                // applied.
                if (PreviousItem == null ||
                    PreviousItem.CurrentObjectState == BaseObject.ObjectState.Deleted)
                {
                    ShouldProceed = true;
                }
                else if (PreviousItem.Status < 0 ||
                    PreviousItem.Status == ReplicationQueueItemStatus.Completed ||
                    PreviousItem.State == ReplicationQueueItemState.Applied)
                {
                    ShouldProceed = true;
                }
                else
                    ShouldProceed = false;
            }

            return !ShouldProceed;
        }

        #endregion

        #region applyPackage

        /// <summary>
        /// Applies the deserialized package to the destination container and records the result on
        /// the item. ReplicatorExceptions are turned into applied-with-errors or
        /// applied-with-warnings, and other exceptions pass to Process. Whatever the result, the
        /// finally block updates and disposes the serialized package and clears the field, so the
        /// next access rebuilds it.
        /// </summary>
        protected void applyPackage()
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("Apply Package", "Start - Apply", this.Name, this.PackageID);

            // The ReplicationPackage state is already complete.The below code must be executed to mark the queue item status.In  ReplicationQueueItemState.ReadyToApply State when the package has been constructed without errors in post preprocessing.So it is safe to return.
            if (this.ReplicationPackage.isPackageProcessingCompleted)
            {
                // A package whose processing has already completed is marked applied at once,
                // keeping the current status message.
                MarkApplied(DateTime.UtcNow, SerializedReplicationPackage.ContainsConflicts, false, StatusMessage);
                return;
            }

            MarkApplying(DateTime.UtcNow);
            // Resolve destination site, list or object. CAN RETURN NULL!
            resolveDestination(false);
            try
            {
                SerializedReplicationPackage.Apply(PublishServer, this, DestinationContainer);
                string Message = string.Empty;
                // An apply that produced no events is recorded with the replication-not-needed
                // message.
                if (SerializedReplicationPackage.EventCount == 0)
                    Message = ResourceText.GetString("REPLICATION_NOT_NEEDED_PACKAGE");

                MarkApplied(DateTime.UtcNow, SerializedReplicationPackage.ContainsConflicts, false, Message);

                if (GeneralSettings.TraceInfo)
                    GeneralSettings.TraceExecution("Apply Package", "End - Apply", this.Name, this.PackageID);
            }
            catch (ReplicatorException ex)
            {
                // Error-level exceptions mark both the package and the item as applied with
                // errors. Lower levels mark the package as having warnings (unless it already
                // does) and the item as applied, carrying the exception message.
                if (ex.ExceptionLevel == ReplicatorException.Level.Error)
                {
                    this.ReplicationPackage.MarkPackageAppliedWithErrors(ResourceText.GetString("ONE_OR_MORE_EVENTS_FAILED_TO_REP"));
                    MarkAppliedWithErrors(DateTime.UtcNow, SerializedReplicationPackage.ContainsConflicts, false, ex.Message);
                }
                else
                {
                    if (ReplicationPackage.LocalStatus != PackageStatus.Warning)
                        ReplicationPackage.MarkPackageAppliedWithWarnings(ResourceText.GetString("ONE_OR_MORE_EVENTS_HAVE_WARNING"));
                    MarkApplied(DateTime.UtcNow, SerializedReplicationPackage.ContainsConflicts, false, ex.Message);
                }
                if (ex.LogError)
                    ex.LogException();
            }
            // Always serialize package since RepMap download may occur.
            finally
            {
                SerializedReplicationPackage.Update(false);
                SerializedReplicationPackage.Dispose();
                _serializedReplicationPackage = null;
            }
        }
        #endregion

        #region validateState

        public override bool validateState(bool ErrorIsValid)
        {
            bool Result = base.validateState(ErrorIsValid);

            // An applied item that is still in progress, or a cancelled item, is not valid.
            if ((this.State == ReplicationQueueItemState.Applied && this.Status == ReplicationQueueItemStatus.Active) ||
                this.Status == ReplicationQueueItemStatus.Cancelled)
                Result = false;
            return Result;
        }

        #endregion

        #region Dispose

        /// <summary>
        /// After the base dispose, the need list and any deserialized package held by this item are
        /// disposed too.
        /// </summary>
        protected override void Dispose(bool Disposing)
        {
            base.Dispose(Disposing);

            if (_rdcNeedList != null)
                _rdcNeedList.Dispose();

            if (_serializedReplicationPackage != null)
            {
                _serializedReplicationPackage.Dispose();
                _serializedReplicationPackage = null;
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// ForceProcessAllowed lets ProcessingAllowed return true even for items at or past
        /// Applied.
        /// </summary>
        public InboundReplicationQueueItem(bool ForceProcessAllowed, BaseCollection ParentCollection, DataRow Row, bool bNewDSRow)
            : base(ParentCollection, Row, bNewDSRow)
        {
            _forceProcessAllowed = ForceProcessAllowed;
        }

        #endregion

        #region RDC Specific Helper Methods

        /// <summary>
        /// Deletes the need-list dump file, named after PackageID, in the package folder, ignoring
        /// any error.
        /// </summary>
        private void DeleteRDCNeedListFile()
        {
            try
            {
                File.Delete(PackageFolder + PackageID.ToString() + "-NeedListDump.txt");
            }
            catch { }
        }

        /// <summary>
        /// Starts from the publish server's cache signatures and refines the list with cached
        /// signature files one at a time. When the cache is disabled or coverage stays below
        /// GenerateSeedThreshold percent, it generates a seed from the package's own seed data. The
        /// result can be null when the cache is disabled and seed generation fails.
        /// </summary>
        private ReplicatorNeedList buildNeedList(SignatureManifest SourceManifest, IEntity ParentContainer)
        {
            if (this.Replicator.Settings.RDCSettings.CreateNeedListCopy)
                DeleteRDCNeedListFile(); ;

            // Build Best Seed for destination. 
            ReplicatorNeedList NewNeedList = null;
            NewNeedList = null;
            if (!this.Replicator.Settings.RDCSettings.DisableRDCCache)
            {
                NewNeedList = generateRDCNeedList(SourceManifest, PublishServer.CacheSignatureManifest, true, true);
                if (!NewNeedList.TargetComplete)
                {
                    // Get a limited number of signatures and test them...
                    int NumberOfSignatureTests = 0;

                    string[] CacheSigFiles = Directory.GetFiles(PublishServer.CachePathDynamic, "*.sig");
                    foreach (string CacheSigFile in CacheSigFiles)
                    {
                        // Don't try more than the maximum here!
                        if (NewNeedList.TargetComplete || (NumberOfSignatureTests > this.Replicator.Settings.RDCSettings.MaxNumberOfCachedSignaturesToTest))
                            break;

                        // Use seed with this need list and make a new list from the result.
                        try
                        {
                            // Each cached signature file points to a .dat data file. It refines
                            // the list only when that data file exists; errors are ignored, and
                            // the attempt still counts.
                            SignatureManifest Manifest = deserializeSignatures(CacheSigFile, PublishServer.CachePathDynamic, string.Empty, ".dat");
                            if (File.Exists(Manifest.File))
                                NewNeedList = generateNewNeedList(NewNeedList, this.SourceSignatureManifest, Manifest, true, true);
                        }
                        catch { }

                        NumberOfSignatureTests++;
                    }
                }
            }


            // If the need list is not complete enough, generate a new seed.
            if (NewNeedList == null || NewNeedList.PercentageComplete < this.Replicator.Settings.RDCSettings.GenerateSeedThreshold)
            {
                // make sure the package is serialized out and the datastream is not in use.
                SerializedReplicationPackage.preProcessPackage(this, this.PublishServer, this.DestinationContainer, this.PackageFolder);

                // The seed signatures use as many streams as the source manifest has signatures,
                // so the two can be compared when refining the list.
                short SignatureSteamNumber = (short)SourceManifest.Signatures.Count;
                SignatureManifest Seed = null;
                try
                {
                    Seed = generateRDCSignatures(PackageFolder, SerializedReplicationPackage.SeedBitBucket.DataStream, SerializedReplicationPackage.PackageID + ".repSeed", SignatureSteamNumber, true);
                }
                catch (Exception ex)
                {
                    ReplicatorException.LogErrorException(ex);
                }

                if (Seed != null)
                {
                    serializeSignatures(Seed, PackageFolder + SeedSigFileName);
                    // The seed's signatures are saved first, then they refine the list. A fully
                    // covered list archives the seed data and its signatures.
                    NewNeedList = generateNewNeedList(NewNeedList, SourceManifest, Seed, true, false);

                    // Archive if it was used up... Lets not leave a huge seed out there. :-)
                    if (NewNeedList.PercentageComplete == 100)
                        PublishServer.ArchiveSeedDataAndSignatures(ID, PackageFolder + SeedSigFileName, PackageFolder + SeedFileName);
                }
            }
            return NewNeedList;
        }

        /// <summary>
        /// Writes every need, in list order, into the package bit bucket's data stream. Needs of
        /// the type being built are copied in, and other needs are skipped by seeking, so that each
        /// block lands at its offset. Each read must return exactly the bytes requested. A short
        /// read throws, and so does a final size that differs from the source manifest, in the
        /// cases checked at the end.
        /// </summary>
        private void buildRDCTarget(ReplicatorNeedList ReplicatorNeedList, ReplicatorNeed.ReplicatorNeedType NeedType)
        {
           
            Dictionary<Guid, ReplicationPackage> CacheReplicationPackages = new Dictionary<Guid, ReplicationPackage>();

            // Start building the target file and the source string.
            long FileSize = long.MinValue;
            // The buffer size comes from FileIOChunkSizeInBytes. For example, with a 65536-byte
            // buffer and a first need of 100000 bytes, reads of 65536 and then 34464 bytes are
            // made.
            byte[] CopyBuffer = new byte[this.Replicator.Settings.GeneralSettings.FileIOChunkSizeInBytes];
            int StreamReadBytes = 0, Read = 0, StreamReadRemaining = CopyBuffer.Length;
            Stream SourceDataFile = this.ReplicationPackage.BitBucket.DataStream;
            Stream ALSourceFile = null;
            // An adaptive package with an incomplete need list requires the local data file, which
            // package-focused Source needs read from.
            if (this.ReplicationPackage.Adaptive && !ReplicatorNeedList.TargetComplete)
            {
                if (!File.Exists(PackageFolder  + this.ReplicationPackage.LDCDataFileName))
                    throw new ReplicatorException(ResourceText.GetString("LDC_DATA_FILE_MISSING"));
                ALSourceFile = new FileStream(PackageFolder + this.ReplicationPackage.LDCDataFileName, FileMode.Open, FileAccess.Read);
            }
            try
            {
                foreach (ReplicatorNeed Need in ReplicatorNeedList.NeedList)
                {
                    StreamReadBytes = 0;
                    Read = 0;
                    switch (Need.NeedType)
                    {
                        case (ReplicatorNeed.ReplicatorNeedType.Seed):
                            if (NeedType == ReplicatorNeed.ReplicatorNeedType.Seed || NeedType == ReplicatorNeed.ReplicatorNeedType.Both)
                            {
                                Stream CurrentNeedStream = null;
                                ReplicationPackage CurrentNeedPackage = null;
                                if (ReplicatorNeedList.PackageFocused)
                                {
                                    // For package-focused lists, seed blocks come from other
                                    // packages. Each is deserialized once per ID, cached in the
                                    // dictionary and disposed in the finally block.
                                    if (!CacheReplicationPackages.ContainsKey(Need.Id))
                                    {
                                        // This runs once per package that happens to exist in the cache.
                                        CurrentNeedPackage = DeserializePackage(PublishServer, PackageFolder, (ReplicationPackage)PublishServer.ReplicationPackages[Need.Id]);
                                        CacheReplicationPackages[Need.Id] = CurrentNeedPackage;
                                    }
                                    else
                                        CurrentNeedPackage = CacheReplicationPackages[Need.Id];
                                    CurrentNeedStream = CurrentNeedPackage.BitBucket.DataStream;
                                }
                                else
                                {
                                    if (Need.CacheNeed)
                                        CurrentNeedStream = Need.DataFileStream;
                                    else
                                        CurrentNeedStream = ReplicationPackage.SeedBitBucket.DataStream;
                                }
                                // Seed streams are positioned at each need's offset. Source
                                // streams are not, so Source needs are read in sequence.
                                CurrentNeedStream.Position = (long)Need.FileOffset;
                                Read = int.MaxValue;
                                while (StreamReadBytes < (int)Need.BlockLength && Read > 0)
                                {
                                    // Don't read past the end.
                                    if ((StreamReadBytes + CopyBuffer.Length) > (int)Need.BlockLength)
                                        StreamReadRemaining = (int)Need.BlockLength - StreamReadBytes;

                                    Read = CurrentNeedStream.Read(CopyBuffer, 0, StreamReadRemaining);
                                    if (Read != StreamReadRemaining)
                                        throw (new ReplicatorException(ResourceText.GetString("DC_READ_TOO_SHORT")));
                                    SourceDataFile.Write(CopyBuffer, 0, Read);

                                    StreamReadBytes += Read;
                                }
                            }
                            else
                                SourceDataFile.Seek((long)Need.BlockLength, SeekOrigin.Current);
                            break;
                        case (ReplicatorNeed.ReplicatorNeedType.Source):
                            if (NeedType == ReplicatorNeed.ReplicatorNeedType.Source || NeedType == ReplicatorNeed.ReplicatorNeedType.Both)
                            {
                                Read = int.MaxValue;
                                while (StreamReadBytes < (int)Need.BlockLength && Read > 0)
                                {
                                    // Don't read past the end.
                                    if ((StreamReadBytes + CopyBuffer.Length) > (int)Need.BlockLength)
                                        StreamReadRemaining = (int)Need.BlockLength - StreamReadBytes;

                                    Stream ReadStream = null;
                                    if (ReplicatorNeedList.PackageFocused)
                                        ReadStream = ALSourceFile;
                                    else
                                        ReadStream = Need.DataFileStream;

                                    Read = ReadStream.Read(CopyBuffer, 0, StreamReadRemaining);
                                    if (Read != StreamReadRemaining)
                                        throw (new ReplicatorException(ResourceText.GetString("DC_READ_TOO_SHORT")));
                                    SourceDataFile.Write(CopyBuffer, 0, Read);

                                    StreamReadBytes += Read;
                                }
                            }
                            else
                                SourceDataFile.Seek((long)Need.BlockLength, SeekOrigin.Current);
                            break;
                    }
                }
                // The stream length after the last write or seek becomes the built size that is
                // checked below.
                FileSize = SourceDataFile.Length;
            }
            finally
            {
                // The bit bucket stream is closed only when it is a FileStream, and the local data
                // file is closed when it was opened.
                if (SourceDataFile is FileStream)
                    ((FileStream)SourceDataFile).Close();
                if (ALSourceFile != null)
                    ALSourceFile.Close();
                if (CacheReplicationPackages != null)
                {
                    foreach (ReplicationPackage	SerialRepPackage in CacheReplicationPackages.Values)
                        SerialRepPackage.Dispose();
                }
            }

            // Was the requested Target filesize reached?
            long ExpectedSourceFileSize = -1L;
            // If the manifest cannot be loaded, the expected size stays -1 and the size check is
            // skipped.
            try
            {
                ExpectedSourceFileSize = this.SourceSignatureManifest.FileLength;
            }
            catch { }

            // A wrong target size fails the build only for a source pass, or when the passed need
            // list claims the target is complete. A partial seed build may still be short.
            if (ExpectedSourceFileSize != -1L && FileSize != SourceSignatureManifest.FileLength)
            {
                if (NeedType == ReplicatorNeed.ReplicatorNeedType.Source ||
                    ReplicatorNeedList.TargetComplete)
                {
                    throw (new ReplicatorException(ResourceText.GetString("RDC_TARGET_SIZE_INCORRECT")));
                }
            }
        }

        /// <summary>
        /// The destination is resolved at most once. The getter resolves it on demand without
        /// catching errors, and a resolution that throws leaves it unresolved, so the next access
        /// tries again.
        /// </summary>
        private bool _destinationResolved = false;
        private IEntity _destinationContainer = null;

        private IEntity DestinationContainer
        {
            get
            {
                if (!_destinationResolved)
                    resolveDestination(false);

                return _destinationContainer;
            }
            set
            {
                _destinationContainer = value;
            }
        }

        /// <summary>
        /// Runs only when metadata is available: it resolves the destination with errors caught,
        /// then applies the inbound replication rules to the serialized package, which loads and
        /// merges that package if it is not loaded yet.
        /// </summary>
        protected bool preProcessPackage()
        {
            // F004.1 Fire pre replication process for inbound package.
            // If metadata is not available skip resolve destination.
            // True if exception occured.
            bool isExceptionOccured = false;

            if (ReplicationPackage.MetadataAvailable)
            {
                isExceptionOccured = resolveDestination(true);

                // Resolve inbound filter and modify package.
                SerializedReplicationPackage.ProcessInboundReplicationRules(this);
            }

            return isExceptionOccured;
        }

        /// <summary>
        /// F004.1 Resolve destination site|list|object
        /// </summary>
        /// <param name="CatchErrors">Whether to catch an exception or not</param>
        /// <returns>True if exception occured</returns>
        private bool resolveDestination(bool CatchErrors)
        {
            bool isExceptionOccured = false;
            try
            {
                // When CatchErrors is true, failures are swallowed and the container is left
                // unchanged but still marked resolved. Otherwise the exception is rethrown before
                // that flag is set.
                DestinationContainer = SerializedReplicationPackage.resolveDestination(this.PublishServer.Connection, this);
            }
            catch
            {
                if (!CatchErrors)
                    throw;
            }
            _destinationResolved = true;

            return isExceptionOccured;
        }

        private void generateInboundSignatureFile()
        {
            try
            {
                // Signatures are produced only for DC compression, and only when no signatures
                // file exists yet; every exception is swallowed.
                if (Server.Compression == Server.CompressionScheme.DC)
                {
                    Int64 LPackageLength = 0;
                    try
                    {
                        LPackageLength = new FileInfo(PackageFolder + this.ReplicationPackage.SourceFileName).Length;
                    }
                    catch
                    {
                    }

                    // Do not need signature file for less than threshold.
                    if (LPackageLength >= ((float)Server.RDCSizeThreshold * 1000000))
                    {
                        short signatureStreams = 1;

                        if (!File.Exists(PackageFolder + this.ReplicationPackage.LocalRDCSignaturesFileName))
                        {
                            SignatureManifest Manifest = null;
                            using (FileStream SourceStream = File.OpenRead(PackageFolder + this.ReplicationPackage.SourceFileName))
                            {
                                try
                                {
                                    // One signature stream is generated from the source file;
                                    // failures are logged and leave Manifest null, so nothing is
                                    // written.
                                    Manifest = generateRDCSignatures(PackageFolder, SourceStream, SourceStream.Name, signatureStreams, true);
                                }
                                catch (Exception ex)
                                {
                                    ReplicatorException.LogErrorException(ex);
                                }
                            }
                            if (Manifest != null && Manifest.Signatures.GetHashCode() != 0)
                                serializeSignatures(Manifest, PackageFolder + this.ReplicationPackage.LocalRDCSignaturesFileName);
                        }
                    }
                }
            }
            catch
            {
            }
        }
        #endregion
    }
}
