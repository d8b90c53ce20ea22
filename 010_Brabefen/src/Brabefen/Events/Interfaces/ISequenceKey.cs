namespace Brabefen.Events.Interfaces
{
    /// <summary>
    /// The replication progress kept for one connection under one sequence key.
    /// </summary>
    public interface ISequenceKey
    {
        string FriendlyName { get; }

        string SequenceKey { get; }
    }
}
