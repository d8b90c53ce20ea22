/*
 * Counter periods numbered 0 to 3, with Custom last.
 */
using Brabefen.Replicator.Transports;

namespace Lorvevex.Replicator.PerformanceCounters
{
    public enum PerformanceCounterTypes
    {
        Current = 0,
        Hourly = 1,
        Daily = 2,
        Custom = 3
    }
}
