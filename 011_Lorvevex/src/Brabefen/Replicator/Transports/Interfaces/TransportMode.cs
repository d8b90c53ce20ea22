/*
 * Transport kinds with fixed numbers, from Offline at 0 to FileCopy at 4.
 */
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Interfaces
{
    public enum TransportMode
    {
        Offline=0,
        BITS=1,
        Gateway=2,
        SFTP=3,
        FileCopy=4
    }
}
