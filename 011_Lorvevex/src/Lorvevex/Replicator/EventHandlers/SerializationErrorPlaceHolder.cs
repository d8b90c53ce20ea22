using System;

namespace Lorvevex.Replicator.EventHandlers
{
    /// <summary>
    /// Stands in a package's event list for an event that could not be read back; it is not a
    /// <see cref="ReplicationPackageEvent"/>, so the collection skips it when it rebuilds the
    /// parent chain.
    /// </summary>
    [Serializable]
    public class SerializationErrorPlaceHolder
    {
    }
}
