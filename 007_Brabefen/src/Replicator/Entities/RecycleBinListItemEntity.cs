/*
 * Declares a list item type adding nothing to ReplicatorListItemEntity.
 */
namespace Brabefen.Replicator.Entities
{
	public class RecycleBinListItemEntity : ReplicatorListItemEntity
	{

	}
}
