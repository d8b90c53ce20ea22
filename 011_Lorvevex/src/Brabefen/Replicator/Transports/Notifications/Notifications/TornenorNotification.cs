using System;
using Lorvevex.Replicator;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;


namespace Brabefen.Replicator.Transports.Notifications.Notifications
{
    /// <summary>
    /// Handler for a destination publish server hosted in this farm; it writes package state
    /// straight into the local replicator store instead of calling a web service.
    /// </summary>
    public class TornenorNotification : Interfaces.INotification
    {
        /// <summary>
        /// Method to update a Package with the destination server hosting the subscriber to the replication event
        /// </summary>
        /// <param name="Package">Package to be updated</param>
        /// <param name="PackageConnection">PackageConnection to be updated</param>
        /// <returns>True if successfully updated package otherwise false.</returns>
        public bool UpdatePackage(Lorvevex.Replicator.ReplicationPackage Package, Lorvevex.Replicator.PackageConnection PackageConnection)
        {
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("TornenorNotification::UpdatePackage", "Start");

            bool returnValue = true;
            Lorvevex.Replicator.PublishServer publishServer = null;
            Lorvevex.Replicator.Server server = null;
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            //Get the Publish Server from the ID
            try
            {
                // The fixed local publish server is looked up by its own ID; any other is matched
                // on its external ID, so the same remote virtual server ID resolves either way.
                if (PackageConnection.Server.RemoteVirtualServerID == TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID)
                    publishServer = replicator.PublishServers.GetPublishServerByID(PackageConnection.Server.RemoteVirtualServerID);
                else
                    publishServer = replicator.PublishServers.GetPublishServerByExternalID(PackageConnection.Server.RemoteVirtualServerID);

            }
            catch (Exception ex)
            {
                // Lookup failures are rethrown as SOAP faults so callers see the same error form
                // as from a remote web service call.
                throw SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
            }

            //Find the relevant Server object
            try
            {
                // For the fixed local publish server the package's own publish server ID is what
                // the destination stores as the remote ID; otherwise its RemoteID is used.
                if (Package.PublishServer.ID == TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID)
                    server = publishServer.Servers.GetServerByRemoteVirtualServerID(Package.PublishServer.ID);
                else
                    server = publishServer.Servers.GetServerByRemoteVirtualServerID(Package.PublishServer.RemoteID);
            }
            catch (Exception ex)
            {
                throw SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
            }

            // Checked before any package lookup so a server with inbound replication turned off
            // never has its packages touched.
            if (!server.EnableInbound)
                throw SoapExceptionEngine.GetSoapException(ResourceText.GetString("INBOUND_REP_IS_DISABLED"), string.Empty, null, "", true);

            //check whether package exists on destination
            ReplicationPackage packageDestination = null;
            // Adaptive packages are keyed on the package ID; others are found through their queue
            // item ID, so this one value serves both branches below.
            Guid queueID = Package.Adaptive ? Package.PackageID : PackageConnection.QueueItemID;

            try
            {
                try
                {
                    // Only non-adaptive packages go through the replication queue, which also
                    // searches the inbound queue.
                    if (Package.Adaptive == true)
                    {
                        packageDestination = (ReplicationPackage)publishServer.ReplicationPackages[queueID];
                    }
                    else
                    {
                        //Get the queue item from the publish server
                        ReplicationQueueItem queueItem = this.getReplicationQueueItem(queueID, publishServer, true);
                        packageDestination = queueItem.ReplicationPackage;
                    }
                    // Set on the destination copy before its connection is updated below.
                    packageDestination.OnlyBaseEventTypes = true;
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                    //throw a Replicator Exception object with the
                    //Entity Not Found error number
                    throw new ReplicatorException(ResourceText.GetString("PACKAGE_MISSING", queueID), ReplicatorException.ErrorNumber.EntityNotFound);
                }

                //update the connection details for the package
                updatePackageConnection(queueID, packageDestination, publishServer, server, Package.State, Package.LocalStatus, Package.DataState);
                
            }
            catch (Exception ex)
            {
                //bubble any errors to the calling code
                throw SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
            }

            // Alert values record what was last sent, so they mirror the source package rather
            // than the destination.
            PackageConnection.AlertState = Package.State;
            PackageConnection.AlertStatus = Package.LocalStatus;
            PackageConnection.AlertPackageData = Package.DataState;

            //Reset/initialize our connection attempts on the PC
            PackageConnection.resetConnectionAttempt();

            // A cancelled source package is also recorded as cancelled on the remote side without
            // waiting for a reply.
            if (Package.LocalStatus == PackageStatus.Cancelled)
                PackageConnection.RemoteStatus = PackageStatus.Cancelled;

            // Persisted before the send is logged so the log never describes an unsaved
            // connection.
            PackageConnection.Update();

            PackageConnection.LogSendNotification(Package.LocalStatus, Package.DataState, string.Empty);


            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("TornenorNotification::UpdatePackage", "End");

            // Disposed only on the normal path; every throw above leaves this method before
            // reaching here.
            if (replicator != null)
                replicator.Dispose();

            return returnValue;
        }

        /// <summary>
        /// Helper method to retrieve the 'queued' item from local queue based on ID
        /// </summary>
        /// <param name="ID">ID to be looked for.</param>
        /// <param name="PublishServer">PublishServer providing the reference to the queue.</param>
        /// <param name="CheckInboundQueue">boolean is the inbound queue to be checked as well.</param>
        /// <returns>ReplicationQueueItem found.</returns>
        /// <exception cref="Lorvevex.Replicator.ReplicatorException">Thrown where package can't be found.</exception>
        private Lorvevex.Replicator.ReplicationQueueItem getReplicationQueueItem(Guid ID, Lorvevex.Replicator.PublishServer PublishServer, bool CheckInboundQueue)
        {
            // Searches the outbound queue first and, when CheckInboundQueue is true, the inbound
            // queue; only a miss in the last queue searched raises an error.
            Lorvevex.Replicator.ReplicationQueueItem queueItem = null;

            //check the publish server is enabled
            if (PublishServer.Enabled == false)
                throw new ReplicatorException(ResourceText.GetString("REMOTE_WEB_APP_IS_DISABLED"));


            Exception exception = null;

            try
            {
                queueItem = PublishServer.ReplicationQueue.GetOutBoundReplicationQueueItemByID(ID);
            }
            catch (System.Collections.Generic.KeyNotFoundException e)
            {
                exception = e;
            }

            if ((queueItem == null) && CheckInboundQueue == true)
            {
                // The outbound miss is cleared so that an item found in the inbound queue counts
                // as success.
                exception = null;

                try
                {
                    queueItem = PublishServer.ReplicationQueue.GetInBoundReplicationQueueItemByID(ID);
                }
                catch (System.Collections.Generic.KeyNotFoundException e)
                {
                    exception = e;
                }
            }

            //if problems - chuck an appropriate exception
            if (exception != null)
            {
                //Now need to error appropriately.
                //Is the package there, but state is not available
                ReplicationPackage package = null;
                //Check for this in case the item has been removed from the queue, in which case we
                //need to ensure we don't revert back to this package state.
                //if there is a package - reflect the state.
                try
                {
                    package = (ReplicationPackage)PublishServer.AllReplicationPackages[ID];
                }
                catch (System.Collections.Generic.KeyNotFoundException)
                {
                }

                // The package may still exist after leaving the queue; a Ready package reports
                // ItemNotInProcession instead of EntityNotFound so callers do not reset it to an
                // earlier state.
                ReplicatorException exp = new ReplicatorException(exception.Message, false);
                exp.Number = ReplicatorException.ErrorNumber.EntityNotFound;

                if ((package != null) && (package.State == PackageState.Built))
                {
                    exp.Number = ReplicatorException.ErrorNumber.ItemNotInProcession;
                }

                throw exp;
            }

            return queueItem;
        }

        /// <summary>
        /// Method to cascade a Package update to the destination server IF necessary
        /// </summary>
        /// <param name="Package">Package Object</param>
        /// <param name="PackageConnection">PackageConnection Object</param>
        /// <returns>True if successfully cascased otherwise false.</returns>
        public bool CascadePackage(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            // Creates the destination package and its connection when missing, otherwise updates
            // the existing connection the same way UpdatePackage does.
            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("TornenorNotification::CascadePackage", "Start");

            bool returnValue = true;
            Lorvevex.Replicator.PublishServer publishServer = null;
            Lorvevex.Replicator.Server server = null;
            Lorvevex.Replicator.Replicator replicator = new Lorvevex.Replicator.Replicator();

            //Get the publish server ouff the connection as it will drill back to origin
            try
            {
                if (PackageConnection.Server.RemoteVirtualServerID == TornenorPublishServer.TORNENOR_PUBLISHSERVER_ID)
                    publishServer = replicator.PublishServers.GetPublishServerByID(PackageConnection.Server.RemoteVirtualServerID);
                else
                    publishServer = replicator.PublishServers.GetPublishServerByExternalID(PackageConnection.Server.RemoteVirtualServerID);
            }
            catch (Exception ex)
            {
                throw SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
            }

            //Find the relevant Server object
            try
            {
                // Unlike UpdatePackage, this always matches on RemoteID, with no special case for
                // the fixed local publish server.
                server = publishServer.Servers.GetServerByRemoteVirtualServerID(Package.PublishServer.RemoteID);
            }
            catch (Exception ex)
            {
                throw SoapExceptionEngine.GetSoapException(ex.Message, "", ex, "", true);
            }

            //Update so that a Start or an update to a Start can use the PrevPackageID / PrevSequenceNumber that
            //is stored at origin and pushed through to here.
            try
            {
                // A start package whose previous package was cancelled takes over that package's
                // predecessor, so the sequence chain skips the cancelled entry. Any failure here
                // is ignored and the package is sent unchanged.
                if (Package.OriginWebApplicationId == Package.PublishServer.RemoteID &&
                    Package.PrevPackageID != System.Guid.Empty &&
                    Package.PreviousReplicationPackage.State == PackageState.Cancelled)
                {
                    Package.PrevPackageID = Package.PreviousReplicationPackage.PrevPackageID;
                    Package.PrevSequenceNumber = Package.PreviousReplicationPackage.PrevSequenceNumber;
                    PackageConnection.Update();
                }
            }
            catch { }

            // Left empty when the map lookup misses; a missing key is not an error.
            string replicationMap = string.Empty;
            try
            {
                if (Package.ReplicationMap != null)
                    replicationMap = Package.ReplicationMap.Name;
            }
            catch (System.Collections.Generic.KeyNotFoundException) { }


            if (!server.EnableInbound)
                throw SoapExceptionEngine.GetSoapException(ResourceText.GetString("INBOUND_REP_IS_DISABLED"), string.Empty, null, "", true);


            //check whether package exists on destination
            ReplicationPackage packageDestination = null;

            try
            {
                // A missing key means the package does not exist here yet and is created below;
                // any other failure is rethrown as a SOAP fault.
                packageDestination = (ReplicationPackage)publishServer.ReplicationPackages[PackageConnection.PackageId];
                packageDestination.OnlyBaseEventTypes = true;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
            }
            catch (Exception ex)
            {
                throw SoapExceptionEngine.GetSoapException(ex.Message, string.Empty, null, "", true);
            }

            if (packageDestination == null)
            {
                System.Collections.Generic.List<Server> requiredServers = new System.Collections.Generic.List<Server>();

                // The server list is filled only when the package targets specific servers;
                // otherwise an empty list goes to Add.
                if (Package.SpecificServerSet)
                    requiredServers.Add(server);

                try
                {
                    Classification classification = null;

                    try
                    {
                        // An unknown classification falls back to the default rather than failing
                        // the cascade.
                        classification = publishServer.Classifications[Package.Classification.Id];
                    }
                    catch
                    {
                        classification = publishServer.Classifications.DefaultClassification;
                    }

                    ReplicationDirection direction = ReplicationDirection.Outbound;

                    // A package that started at the remote web application arrives here as
                    // inbound; otherwise it is recorded as outbound.
                    if (Package.OriginWebApplicationId == publishServer.RemoteID)
                        direction = ReplicationDirection.Inbound;

                    Guid id = Package.Adaptive ? PackageConnection.PackageId : PackageConnection.QueueItemID;

                    //package doesn't exist, need to create a local package
                    packageDestination = publishServer.ReplicationPackages.Add(publishServer, id, direction, PackageState.Built, classification, Package.Adaptive,
                                                                                requiredServers, Package.SpecificServerSet, Package.TargetID, Package.OriginWebApplicationId,
                                                                                Package.SequenceKey, Package.SequenceNumber, Package.PrevPackageID, Package.PrevSequenceNumber, Package.FamilyId, Guid.Empty, Package.ReplicationObjectID,
                                                                                Package.QueueSetName, classification.InternalId, -1);

                    // Saved before a connection is attached, so the connection refers to a stored
                    // package.
                    packageDestination.Update();

                    //attach the server to the package
                    Lorvevex.Replicator.PackageConnection packageConnection = packageDestination.PackageConnections.Add(server.ServerID, Package.State,
                                            Package.LocalStatus, Package.DataState, Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available,
                                            string.Empty, false, string.Empty, Guid.Empty, Guid.Empty, false);

                    packageConnection.AlertState = packageDestination.State;
                    packageConnection.AlertStatus = packageDestination.LocalStatus;
                    packageConnection.AlertPackageData = packageDestination.DataState;

                    packageConnection.Update();
                    packageConnection.LogReceiveNotification(Package.LocalStatus, Package.DataState, string.Empty);
                }
                catch (Exception ex)
                {
                    throw SoapExceptionEngine.GetSoapException(ex.Message, "CascadePackage", ex, "", true);
                }
            }
            else
            {
                //update the connection details for the package
                updatePackageConnection(PackageConnection.PackageId, packageDestination, publishServer,
                      server, Package.State, Package.LocalStatus, Package.DataState);
            }

            // Firewalled senders get an Error alert state, whatever the package state is.
            PackageConnection.AlertState = PackageConnection.Server.ServerReplicationMode == ReplicationMode.FirewalledSender ? PackageState.Invalid : Package.State;
            PackageConnection.AlertStatus = Package.LocalStatus;
            PackageConnection.AlertPackageData = Package.DataState;
            PackageConnection.resetConnectionAttempt();

            PackageConnection.Update();

            PackageConnection.LogSendNotification(Package.LocalStatus, Package.DataState, string.Empty);

            if (Lorvevex.Replicator.Utilities.GeneralSettings.TraceInfo)
                Lorvevex.Replicator.Utilities.GeneralSettings.TraceExecution("TornenorNotification::CascadePackage", "End");

            if (replicator != null)
                replicator.Dispose();

            return returnValue;
        }

        /// <summary>
        /// Helper method to check & Push the destination Package, and if required its connection, to force its state 
        /// to the state that the originating Package for this InboundReplicationEvent is in
        /// </summary>
        private void updatePackageConnection(Guid PackageId, Lorvevex.Replicator.ReplicationPackage Package, Lorvevex.Replicator.PublishServer PublishServer, Server Server,
        PackageState RemoteState, PackageStatus RemoteStatus, PackageDataState RemoteDataState)
        {
            Lorvevex.Replicator.PackageConnection currentConnection = null;

            // At most one connection per server; an existing one is overwritten, not duplicated.
            currentConnection = Package.PackageConnections.GetByServerId(Server.ServerID);

            if (currentConnection == null)
            {
                //package connection doesn't exist, need to create a local package connection
                currentConnection = Package.PackageConnections.Add(Server.ServerID, RemoteState, RemoteStatus, RemoteDataState, Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available,
                        string.Empty, false, string.Empty, Guid.Empty, Guid.Empty, false);

            }
            else
            {
                currentConnection.RemoteState = RemoteState;
                currentConnection.RemoteStatus = RemoteStatus;
                currentConnection.RemotePackageData = RemoteDataState;
            }

            //connection doesn't need retrying if we got a response.
            currentConnection.ConnectionStatus = Lorvevex.Replicator.PackageConnection.PackageConnectionStatus.Available;
            currentConnection.ConnectionStatusMessage = string.Empty;

            currentConnection.Update();

            // Cancellation wins over every state, Transferred included.
            if (RemoteStatus == PackageStatus.Cancelled)
            {
                Package.MarkCancelled();
            }
            else if (RemoteState == PackageState.Received)
            {
                //check to see whether we are the last package to complete
                bool transferredState = true;

                // Events are marked transferred only when every connection reports Transferred;
                // one lagging connection stops the loop. With no connections the flag stays true.
                foreach (Lorvevex.Replicator.PackageConnection pc in Package.PackageConnections)
                {
                    transferredState = pc.RemoteState == PackageState.Received;
                    if (!transferredState) break;
                }

                //mark the events as transfered
                if (transferredState)
                {
                    foreach (Lorvevex.Replicator.EventHandlers.ReplicationPackageEvent evt in Package.Events)
                    {
                        evt.MarkTransferred();
                    }
                }

                // The package is saved on every Transferred notification, even when not all
                // connections are done yet.
                Package.Update();
            }

            currentConnection.LogReceiveNotification(RemoteStatus, RemoteDataState, "");
        }
    }
}
