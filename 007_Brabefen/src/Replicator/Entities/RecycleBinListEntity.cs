/*
 * Declares a list entity type that adds no members to ReplicatorListEntity.
 */
namespace Brabefen.Replicator.Entities
{
    public class RecycleBinListEntity : ReplicatorListEntity
    {
    }
}
