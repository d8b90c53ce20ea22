using System;
using Lorvevex.Replicator.AdaptiveHandler;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Notifications.Notifications
{
    /// <summary>
    /// Notification handler for when the destination server is Adaptive.
    /// This connects to the remote Virtual Server Adaptive web service.
    /// </summary>
    public class AdaptiveWebServiceNotification : Brabefen.Replicator.Transports.Notifications.Notifications.WebServiceNotification
    {
        /// <summary>
        /// Method to update a Package with the destination server hosting the subscriber to the replication event
        /// </summary>
        /// <param name="Package">Package to be updated</param>
        /// <param name="PackageConnection">PackageConnection to be updated</param>
        /// <returns>True if successfully updated package otherwise false.</returns>
        public override bool UpdatePackage(Lorvevex.Replicator.ReplicationPackage Package, Lorvevex.Replicator.PackageConnection PackageConnection)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("AdaptiveWebServiceNotification::UpdatePackage", "Start");

            Lorvevex.Replicator.Server server = PackageConnection.Server;
            AdaptiveHandler handler = server.GetAdaptiveHandler();
            bool connectionUpdated = false;

            // Handler for a destination reached through the remote virtual server's Adaptive web
            // service.
            if (handler != null)
            {
                try
                {
                    //Just call back to the virtual server that the package is on
                    handler.UpdatePackageConnection(Package.PublishServer.RemoteID, Package.PackageID, (short)Package.State, (short)Package.LocalStatus, (short)Package.DataState);
                    connectionUpdated = true;
                }
                catch (System.Net.WebException wex)
                {
                    Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, wex.Message, server);
                    throw new ReplicatorException(wex.Message);
                }
                catch (System.InvalidOperationException)
                {
                    // An InvalidOperationException usually means the URL did not answer as a
                    // replication web service, so the message names that URL.
                    string message = ResourceText.GetString("REMOTE_VS_DOESNT_APPEAR_TO_BE_REP_ENABLED", handler.Url);
                    Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, message, server);
                    throw new ReplicatorException(message);
                }
                catch (System.Web.Services.Protocols.SoapException soapEx)
                {
                    SoapExceptionHelper helper = new SoapExceptionHelper(soapEx);

                    // SSL-required, shared-mode and not-found faults count as delivered; any other
                    // fault is rethrown with its error number.
                    bool exceptionError = helper.ErrorNumber != ReplicatorException.ErrorNumber.AdaptiveHandlerSSLRequired
                                            && helper.ErrorNumber != ReplicatorException.ErrorNumber.ProvisioningSharedModeError
                                            && helper.ErrorNumber != ReplicatorException.ErrorNumber.EntityNotFound;

                    if (exceptionError == true)
                        throw new ReplicatorException(helper.Message, helper.ErrorNumber);

                    connectionUpdated = true;
                }
            }
            else
            {
                //Could not find handler - this can be because we don't need to send a notification to this server 
                connectionUpdated = true;
            }

            //if either successful or no need to send, then update package connection etc.
            if (connectionUpdated == true)
            {
                PackageConnection.AlertState = Package.State;
                PackageConnection.AlertStatus = Package.LocalStatus;
                PackageConnection.AlertPackageData = Package.DataState;

                //Reset/initialize our connection attempts on the PC
                PackageConnection.resetConnectionAttempt();

                // A cancelled source is recorded as cancelled remotely without waiting for a
                // reply.
                if (Package.LocalStatus == PackageStatus.Cancelled)
                    PackageConnection.RemoteStatus = PackageStatus.Cancelled;

                PackageConnection.Update();

                PackageConnection.LogSendNotification(Package.LocalStatus, Package.DataState, string.Empty);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("AdaptiveWebServiceNotification::UpdatePackage", "End");

            return connectionUpdated;
        }

        /// <summary>
        /// Method to cascade a Package update to the destination server IF necessary
        /// </summary>
        /// <param name="Package">Package Object</param>
        /// <param name="PackageConnection">PackageConnection Object</param>
        /// <returns>True if successfully cascased otherwise false.</returns>
        public override bool CascadePackage(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("AdaptiveWebServiceNotification::CascadePackage", "Start");

            bool returnValue = true;
            bool connectionUpdated = false;
            Server server = PackageConnection.Server;
            AdaptiveHandler handler = server.GetAdaptiveHandler();


            if (handler != null)
            {
                //Update so that a Start or an update to a Start can use the PrevPackageID / PrevSequenceNumber that
                //is stored at origin and pushed through to here.
                try
                {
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

                string replicationMap = string.Empty;
                try
                {
                    if (Package.ReplicationMap != null)
                        replicationMap = Package.ReplicationMap.Name;
                }
                catch (System.Collections.Generic.KeyNotFoundException) { }

                bool retryWithPreviousCall = false;
                // Servers below AdaptiveCascadePackage2Version get only the older call, which has
                // no TargetID parameter.
                bool useNewCall = server.ReplicatorVersion >= Versions.AdaptiveCascadePackage2Version;

                if (useNewCall == true)
                {
                    try
                    {
                        //call the remote Virtual Server Adaptive Web Services to attempt to create the package
                        handler.CascadePackage(Package.OriginWebApplicationId, Package.PublishServer.RemoteID, PackageConnection.PackageId, 
                            Package.FamilyId, Package.ReplicationObjectID, Package.SequenceKey, Package.SequenceNumber, Package.PrevPackageID,
                            Package.PrevSequenceNumber, (short)Package.State,
                            (short)Package.LocalStatus, (short)Package.DataState, Package.Classification.Id,
                            replicationMap, Package.QueueSetName, Package.PackageSize, Package.SpecificServerSet, Package.TargetID);

                        connectionUpdated = true;
                    }
                    catch (System.Net.WebException wex)
                    {
                        Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, wex.Message, server);
                        throw new ReplicatorException(wex.Message);
                    }
                    catch (System.InvalidOperationException)
                    {
                        string message = ResourceText.GetString("REMOTE_VS_DOESNT_APPEAR_TO_BE_REP_ENABLED", handler.Url);
                        Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, message, server);
                        throw new ReplicatorException(message);
                    }
                    catch (System.Web.Services.Protocols.SoapException soapEx)
                    {
                        //we only want to retry with the previous call after a soap exception from the new call
                        retryWithPreviousCall = true;

                        SoapExceptionHelper helper = new SoapExceptionHelper(soapEx);

                        //ensure that we don't add in an unnecessary history record here
                        if (helper.ErrorNumber != ReplicatorException.ErrorNumber.ProvisioningSharedModeError)
                            Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, helper.Message, server);

                        //set the error that has been returned in the exception
                        bool exceptionError = helper.ErrorNumber != ReplicatorException.ErrorNumber.AdaptiveHandlerSSLRequired
                                                    && helper.ErrorNumber != ReplicatorException.ErrorNumber.ProvisioningSharedModeError;

                        if (exceptionError == true)
                            throw new ReplicatorException(helper.Message, helper.ErrorNumber);

                        connectionUpdated = true;
                    }
                }

                // Runs for older servers, and for newer ones only after a SOAP fault; network and
                // protocol errors have already thrown.
                if (retryWithPreviousCall == true || useNewCall == false)
                {
                    //call the remote Virtual Server Adaptive Web Services to attempt to create the package
                    try
                    {
                        //call the remote vs and pass package to it for creating.
                        handler.CascadePackage(Package.OriginWebApplicationId, Package.PublishServer.RemoteID, PackageConnection.PackageId, 
                            Package.FamilyId, Package.ReplicationObjectID, Package.SequenceKey, Package.SequenceNumber, Package.PrevPackageID,
                            Package.PrevSequenceNumber, (short)Package.State,
                            (short)Package.LocalStatus, (short)Package.DataState, Package.Classification.Id,
                            replicationMap, Package.QueueSetName, Package.PackageSize, Package.SpecificServerSet);

                        connectionUpdated = true;
                    }
                    catch (System.Net.WebException wex)
                    {
                        Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, wex.Message, server);
                        throw new ReplicatorException(wex.Message);
                    }
                    catch (System.InvalidOperationException)
                    {
                        string message = ResourceText.GetString("REMOTE_VS_DOESNT_APPEAR_TO_BE_REP_ENABLED", handler.Url);
                        Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, message, server);
                        throw new ReplicatorException(message);
                    }
                    catch (System.Web.Services.Protocols.SoapException soapEx)
                    {
                        SoapExceptionHelper helper = new SoapExceptionHelper(soapEx);

                        //ensure that we don't add in an unnecessary history record here
                        if (helper.ErrorNumber != ReplicatorException.ErrorNumber.ProvisioningSharedModeError)
                            Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, helper.Message, server);

                        //set the error that has been returned in the exception
                        bool exceptionError = helper.ErrorNumber != ReplicatorException.ErrorNumber.AdaptiveHandlerSSLRequired
                                                    && helper.ErrorNumber != ReplicatorException.ErrorNumber.ProvisioningSharedModeError;

                        if (exceptionError == true)
                            throw new ReplicatorException(helper.Message, helper.ErrorNumber);

                        connectionUpdated = true;
                    }
                }
                
            }
            else
            {
                //Could not find handler - this can be because we don't need to send a notification to this server 
                connectionUpdated = true;
            }

            if (connectionUpdated == true)
            {
                // Firewalled senders get an Error alert state, as in the local handler.
                PackageConnection.AlertState = PackageConnection.Server.ServerReplicationMode == ReplicationMode.FirewalledSender ? PackageState.Invalid : Package.State;
                PackageConnection.AlertStatus = Package.LocalStatus;
                PackageConnection.AlertPackageData = Package.DataState;

                //Reset/initialize our connection attempts on the PC
                PackageConnection.resetConnectionAttempt();
                PackageConnection.Update();

                PackageConnection.LogSendNotification(Package.LocalStatus, Package.DataState, string.Empty);
            }

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("AdaptiveWebServiceNotification::CascadePackage", "End");

            // Always true: failures surface as exceptions, never as a false return.
            return returnValue;
        }
    }
}
