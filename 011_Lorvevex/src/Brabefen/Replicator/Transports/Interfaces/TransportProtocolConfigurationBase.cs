/*
 * Verbosity and priority levels for transport protocol settings, numbered implicitly from zero.
 */
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Transports.Interfaces
{
    public enum VerbosityLevel
    {
        Minimal,
        Normal
    }

    public enum TransportPriority
    {
        High, 
        Normal, 
        Low
    }   
}
