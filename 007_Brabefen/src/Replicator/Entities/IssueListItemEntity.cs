/*
 * List item entity that adds nothing to ReplicatorListItemEntity, so all its behaviour is
 * inherited.
 */
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Entities
{
    public class IssueListItemEntity : ReplicatorListItemEntity
    {
    }
}
