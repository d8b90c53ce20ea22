namespace Brabefen.Connections
{
    /// <summary>
    /// Status that an entity operation reports on the event it works on, through
    /// <see cref="IEntityOperationHost.MarkStatus"/>.
    /// </summary>
    public enum Status
    {
        Informational,
        Warning,
        Error,
        Skipped
    }
}
