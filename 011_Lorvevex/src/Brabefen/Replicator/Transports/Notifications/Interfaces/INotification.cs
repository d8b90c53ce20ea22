/*
 * Notification type codes and a contract for updating or cascading a package over a package
 * connection, each with a boolean result.
 */
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Notifications.Interfaces
{
    public enum NotificationType { None = -1, WebService = 0, Tornenor = 1 }

    public interface INotification
    {
        bool UpdatePackage(ReplicationPackage Package, PackageConnection PackageConnection);
        bool CascadePackage(ReplicationPackage Package, PackageConnection PackageConnection);
    }
}
