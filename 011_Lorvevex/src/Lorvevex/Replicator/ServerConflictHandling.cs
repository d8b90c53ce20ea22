/*
 * How a server handles a conflicting event: generate a conflict, apply it, or skip it.
 */
using Lorvevex.Common;
using System.Xml.Serialization;
using Lorvevex.Replicator.EventHandlers;

namespace Lorvevex.Replicator
{
    public enum ServerConflictHandling
    {
        GenerateConflict = 0,
        ApplyEvent = 1,
        SkipEvent = 2
    }
}
