namespace Brabefen.Events.Interfaces.ReplicationMaps
{
    /// <summary>
    /// The way a location takes part in a replication map.
    /// </summary>
    public enum Direction
    {
        Bidirectional,
        Publish,
        FromMapping,
        TargetFarmMigration
    }
}
