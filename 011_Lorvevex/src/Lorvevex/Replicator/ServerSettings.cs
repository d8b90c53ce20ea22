/*
 * Keys for per-server settings, of which only one is defined.
 */
namespace Lorvevex.Replicator
{
    internal enum ServerSettings
    {
        LastRemotePackageStatusUpdateTime = 0
    }
}
