using System;
using Brabefen.Replicator.Interfaces;
using Lorvevex.Replicator;
using Lorvevex.Replicator.Remote;
using Lorvevex.Replicator.Utilities;

namespace Brabefen.Replicator.Transports.Notifications.Notifications
{
    /// <summary>
    /// Notification handler for a destination server that is not Adaptive.
    /// This connects to the remote Virtual Server replication web service and reports the local
    /// state of the package to it.
    /// </summary>
    public class WebServiceNotification : Interfaces.INotification
    {
        /// <summary>
        /// Method to update a Package with the destination server hosting the subscriber to the replication event
        /// </summary>
        /// <param name="Package">Package to be updated</param>
        /// <param name="PackageConnection">PackageConnection to be updated</param>
        /// <returns>True if successfully updated package otherwise false.</returns>
        public virtual bool UpdatePackage(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("WebServiceNotification::UpdatePackage", "Start");

            Server server = PackageConnection.Server;
            bool connectionUpdated = false;
            try
            {
                ReplicationHandler handler = server.GetReplicationHandler();
                // The remote replication web service knows the package by its ID; the local status
                // chooses which of its calls is made.
                switch (Package.LocalStatus)
                {
                    case PackageStatus.Completed:
                        connectionUpdated = handler.PackageApplied(Package.PackageID, DateTime.UtcNow, false, Package.LocalStatus.ToString());
                        break;
                    case PackageStatus.Warning:
                    case PackageStatus.Conflict:
                        connectionUpdated = handler.PackageAppliedWithErrors(Package.PackageID, DateTime.UtcNow, Package.LocalStatus == PackageStatus.Conflict, Package.LocalStatus.ToString());
                        break;
                    case PackageStatus.Error:
                        connectionUpdated = handler.PackageError(Package.PackageID, Package.LocalStatus.ToString());
                        break;
                    case PackageStatus.Waiting:
                        connectionUpdated = handler.PackageWaiting(Package.PackageID, DateTime.UtcNow, Package.LocalStatus.ToString());
                        break;
                    case PackageStatus.Active:
                        connectionUpdated = handler.ApplyingPackage(Package.PackageID, DateTime.UtcNow);
                        break;
                    default:
                        // Nothing to report for the other states, so the alert counts as sent.
                        connectionUpdated = true;
                        break;
                }
            }
            catch (System.Net.WebException wex)
            {
                Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, wex.Message, server);
                throw new ReplicatorException(wex.Message);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                SoapExceptionHelper helper = new SoapExceptionHelper(soapEx);
                Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, helper.Message, server);
                throw new ReplicatorException(helper.Message, helper.ErrorNumber);
            }

            if (connectionUpdated)
                markConnectionUpdated(Package, PackageConnection);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("WebServiceNotification::UpdatePackage", "End");

            return connectionUpdated;
        }

        /// <summary>
        /// Method to cascade a Package update to the destination server IF necessary: the remote
        /// replication web service is told that a new package waits for it.
        /// </summary>
        /// <param name="Package">Package Object</param>
        /// <param name="PackageConnection">PackageConnection Object</param>
        /// <returns>True if successfully cascased otherwise false.</returns>
        public virtual bool CascadePackage(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("WebServiceNotification::CascadePackage", "Start");

            Server server = PackageConnection.Server;
            try
            {
                ReplicationHandler handler = server.GetReplicationHandler();
                handler.NewReplicationPackage(server.Name, Package.Destination, PackageConnection.PackageId, Package.SiteID, Package.WebID, PackageConnection.PackageId,
                    server.Name, Package.PublishServer.RemoteID, Lorvevex.Replicator.Replicator.ReplicatorVersion.ToString(), server.ServerReplicationMode == ReplicationMode.FirewalledSender,
                    (ReplicationPackageState)Package.State, Package.PackageSize, 0, Package.QueueSetName, Package.Classification.Id, Package.SequenceKey, Package.SequenceNumber);
            }
            catch (System.Net.WebException wex)
            {
                Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, wex.Message, server);
                throw new ReplicatorException(wex.Message);
            }
            catch (System.Web.Services.Protocols.SoapException soapEx)
            {
                SoapExceptionHelper helper = new SoapExceptionHelper(soapEx);
                Package.logHistoryEvent(PackageHistoryEvent.EventType.SendNotification, PackageStatus.Error, helper.Message, server);
                throw new ReplicatorException(helper.Message, helper.ErrorNumber);
            }

            markConnectionUpdated(Package, PackageConnection);

            if (GeneralSettings.TraceInfo)
                GeneralSettings.TraceExecution("WebServiceNotification::CascadePackage", "End");

            return true;
        }

        /// <summary>
        /// Records on the package connection that the remote side has been told the package's
        /// current state.
        /// </summary>
        private void markConnectionUpdated(ReplicationPackage Package, PackageConnection PackageConnection)
        {
            PackageConnection.AlertState = Package.State;
            PackageConnection.AlertStatus = Package.LocalStatus;
            PackageConnection.AlertPackageData = Package.DataState;
            PackageConnection.resetConnectionAttempt();
            PackageConnection.Update();
            PackageConnection.LogSendNotification(Package.LocalStatus, Package.DataState, string.Empty);
        }
    }
}
