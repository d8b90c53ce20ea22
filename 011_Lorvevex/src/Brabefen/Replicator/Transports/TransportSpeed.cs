namespace Brabefen.Replicator.Transports
{
    /// <summary>
    /// Speed a transport is expected to reach; stored as an int with the transport.
    /// </summary>
    public enum TransportSpeed
    {
        Slow = 0,
        Medium = 1,
        Fast = 2
    }

    /// <summary>
    /// Speed a transport was measured at; Unknown until a transfer has been timed.
    /// </summary>
    public enum ActualTransportSpeed
    {
        Unknown = -1,
        Slow = 0,
        Medium = 1,
        Fast = 2
    }
}
