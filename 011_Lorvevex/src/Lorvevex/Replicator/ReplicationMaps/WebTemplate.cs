/*
 * Numeric web template ids, with STS at 1 and the SPS templates numbered from 20 upward in gapped
 * groups.
 */
namespace Lorvevex.Replicator.ReplicationMaps
{
    public enum WebTemplate
    {
        STS = 1,
        SPS = 20,
        SPSPERS = 21,
        SPSMSITE = 22,
        SPSTOC = 30,
        SPSTOPIC = 31,
        SPSNEWS = 32,
        SPSNHOME = 33,
        SPSSITES = 34,
        SPSBWEB = 35,
        SPSCOMMU = 36
    }
}
