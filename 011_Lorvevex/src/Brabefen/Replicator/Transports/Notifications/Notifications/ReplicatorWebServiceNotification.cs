using System;

namespace Brabefen.Replicator.Transports.Notifications.Notifications
{
    /// <summary>
    /// Notification handler for a destination server that is not Adaptive: the replication web
    /// service notification itself, as the replicator creates it for NotificationType.WebService
    /// (the Adaptive one derives from the same base).
    /// </summary>
    public class ReplicatorWebServiceNotification : WebServiceNotification
    {
    }
}
