/*
 * BITS transfer direction, with Download at 0 and Upload at 1.
 */
using System.Security.Principal;

namespace Lorvevex.Replicator
{
    public enum ReplicationBITSType
    {
        Download = 0,
        Upload = 1
    }
}
